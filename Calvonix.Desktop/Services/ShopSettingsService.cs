/*
 * Reads and writes the single shop profile row, raising Saved only after a write has succeeded.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

/// <summary>门店档案（唯一行 Id=1）。</summary>
public class ShopSettingsService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public ShopSettingsService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    /// <summary>保存后触发，参数为刚保存的档案。</summary>
    public event Action<ShopSettings>? Saved;

    public ShopSettings Get()
    {
        using var db = _dbf.CreateDbContext();
        // When the row is missing, a blank profile is returned but not stored.
        return db.ShopSettings.Find(1) ?? new ShopSettings();
    }

    public void Save(ShopSettings s)
    {
        using (var db = _dbf.CreateDbContext())
        {
            // Id is forced to 1, so the update always targets the single row.
            s.Id = 1;
            db.ShopSettings.Update(s);
            db.SaveChanges();
        }
        Saved?.Invoke(s);
    }
}
