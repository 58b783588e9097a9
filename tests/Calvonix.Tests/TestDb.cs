/*
 * Implements IDbContextFactory over a SQLite file in a temp folder of its own, so each test class
 * instance gets a separate database. Read and Write open a short-lived context for each call, with
 * Write saving its changes. The lookup helpers find seeded rows by name or number with Single, so
 * they throw when the name is missing or appears twice.
 */
using Calvonix.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Calvonix.Tests;

/// <summary>A SQLite file in its own temp folder, seeded as App does at start.</summary>
public sealed class TestDb : IDbContextFactory<CalvonixDbContext>, IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("calvonix-").FullName;
    public string DbPath => Path.Combine(Dir, "calvonix.db");

    /// <summary>
    /// Pass false to get an empty folder with no database created or seeded.
    /// </summary>
    public TestDb(bool seed = true)
    {
        if (!seed) return;
        using var db = CreateDbContext();
        CalvonixDbInitializer.EnsureCreatedAndSeed(db);
    }

    public CalvonixDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<CalvonixDbContext>().UseSqlite($"Data Source={DbPath}").Options);

    public T Read<T>(Func<CalvonixDbContext, T> query)
    {
        using var db = CreateDbContext();
        return query(db);
    }

    public void Write(Action<CalvonixDbContext> change)
    {
        using var db = CreateDbContext();
        change(db);
        db.SaveChanges();
    }

    public int RoomId(string number) => Read(db => db.Rooms.Single(r => r.Number == number).Id);
    public int RateId(string name) => Read(db => db.Rates.Single(r => r.Name == name).Id);
    public int ProductId(string name) => Read(db => db.Products.Single(p => p.Name == name).Id);
    public int Stock(string product) => Read(db => db.Products.Single(p => p.Name == product).StockQuantity);

    /// <summary>Turns stock tracking on for a seeded product.</summary>
    public int Track(string product, int quantity)
    {
        // Marks the product as tracked and sets its starting stock in one save, then returns its
        // id.
        Write(db =>
        {
            var p = db.Products.Single(x => x.Name == product);
            p.TrackInventory = true;
            p.StockQuantity = quantity;
        });
        return ProductId(product);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}
