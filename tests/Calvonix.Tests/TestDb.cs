using Calvonix.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Calvonix.Tests;

/// <summary>A SQLite file in its own temp folder, seeded as App does at start.</summary>
public sealed class TestDb : IDbContextFactory<CalvonixDbContext>, IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("calvonix-").FullName;
    public string DbPath => Path.Combine(Dir, "calvonix.db");

    public TestDb(bool seed = true)
    {
        if (!seed) return;
        using var db = CreateDbContext();
        CalvonixDbInitializer.EnsureCreatedAndSeed(db);
    }

    public CalvonixDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<CalvonixDbContext>().UseSqlite($"Data Source={DbPath}").Options);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}
