/*
 * Manages rates with one short-lived context per call. A rate can be deleted only when no room
 * uses it as its default rate and no session was billed with it.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

public class RateService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public RateService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    public List<Rate> GetAll(bool activeOnly = false)
    {
        using var db = _dbf.CreateDbContext();
        var q = db.Rates.AsQueryable();
        // Without activeOnly, inactive rates are included too; both cases are sorted by name.
        if (activeOnly) q = q.Where(r => r.IsActive);
        return q.OrderBy(r => r.Name).ToList();
    }
    public Rate? Get(int id) { using var db = _dbf.CreateDbContext(); return db.Rates.Find(id); }
    public void Add(Rate r) { using var db = _dbf.CreateDbContext(); db.Rates.Add(r); db.SaveChanges(); }
    public void Update(Rate r) { using var db = _dbf.CreateDbContext(); db.Rates.Update(r); db.SaveChanges(); }
    /// <summary>删除价格。被台桌/历史牌局引用则拒绝。</summary>
    public bool TryDelete(int id, out string err)
    {
        err = null;
        using var db = _dbf.CreateDbContext();
        // The room check runs first, so a rate referenced by both rooms and sessions reports the
        // room message.
        if (db.Rooms.Any(r => r.DefaultRateId == id)) { err = "该价格仍被台桌引用，不能删除。"; return false; }
        if (db.Sessions.Any(s => s.RateId == id)) { err = "该价格存在历史账单，不能删除。可改为停用。"; return false; }
        // An unknown id still returns true with no error.
        var e = db.Rates.Find(id); if (e != null) { db.Rates.Remove(e); db.SaveChanges(); }
        return true;
    }
}
