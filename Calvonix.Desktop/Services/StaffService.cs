/*
 * Staff CRUD with a fresh context per call; entities come back detached, and GetAll lists staff in
 * Id order, optionally only the active ones.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

public class StaffService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public StaffService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    public List<Staff> GetAll(bool activeOnly = false)
    {
        using var db = _dbf.CreateDbContext();
        return db.Staff.Where(s => !activeOnly || s.IsActive).OrderBy(s => s.Id).ToList();
    }
    public void Add(Staff s) { using var db = _dbf.CreateDbContext(); db.Staff.Add(s); db.SaveChanges(); }
    /// <summary>
    /// Update writes every column of the passed object, so it must carry all current values.
    /// </summary>
    public void Update(Staff s) { using var db = _dbf.CreateDbContext(); db.Staff.Update(s); db.SaveChanges(); }
    /// <summary>
    /// Past sessions, events and stock movements keep their rows; the database clears the link.
    /// </summary>
    public void Delete(int id)
    {
        using var db = _dbf.CreateDbContext();
        // Deleting an id that no longer exists does nothing and raises no error.
        var s = db.Staff.Find(id);
        if (s != null) { db.Staff.Remove(s); db.SaveChanges(); }
    }
}
