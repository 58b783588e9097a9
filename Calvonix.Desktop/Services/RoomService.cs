/*
 * Manages rooms (tables) with one short-lived context per call. Room lists include the default
 * rate and are sorted by display order, then by number. IsNumberTaken is the duplicate-number
 * check before saving, and SetStatus changes only the status.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

public class RoomService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public RoomService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    public List<Room> GetAll()
    {
        using var db = _dbf.CreateDbContext();
        return db.Rooms.Include(r => r.DefaultRate)
                       .OrderBy(r => r.DisplayOrder).ThenBy(r => r.Number).ToList();
    }
    public Room? Get(int id)
    {
        using var db = _dbf.CreateDbContext();
        return db.Rooms.Include(r => r.DefaultRate).FirstOrDefault(r => r.Id == id);
    }
    public void Add(Room r) { using var db = _dbf.CreateDbContext(); db.Rooms.Add(r); db.SaveChanges(); }
    public void Update(Room r) { using var db = _dbf.CreateDbContext(); db.Rooms.Update(r); db.SaveChanges(); }
    public bool IsNumberTaken(string number, int? excludeId = null)
    {
        // Blank or whitespace numbers are reported as free without querying.
        if (string.IsNullOrWhiteSpace(number)) return false;
        using var db = _dbf.CreateDbContext();
        var trimmed = number.Trim();
        // Compares against the trimmed input, so " 8 " matches a stored "8". Passing the edited
        // room's id as excludeId keeps a room from clashing with itself.
        return db.Rooms.Any(r => r.Number == trimmed && (excludeId == null || r.Id != excludeId.Value));
    }
    public void Delete(int id)
    {
        using var db = _dbf.CreateDbContext();
        var r = db.Rooms.Find(id);
        // An unknown id is ignored silently.
        if (r != null) { db.Rooms.Remove(r); db.SaveChanges(); }
    }
    /// <summary>改台桌状态。不动未结束的牌局。</summary>
    public void SetStatus(int roomId, RoomStatus status)
    {
        using var db = _dbf.CreateDbContext();
        var r = db.Rooms.Find(roomId);
        // A missing room is ignored with no error.
        if (r == null) return;
        // Only this property changes on the tracked entity, so the save updates just the status
        // column.
        r.Status = status;
        db.SaveChanges();
    }
}
