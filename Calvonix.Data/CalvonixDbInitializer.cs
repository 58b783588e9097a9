/*
 * Brings a SQLite database up to the current schema and seeds default data, and it can be rerun on
 * every start. EnsureCreated builds the full model only for a new file. For an existing file,
 * ALTER TABLE ADD COLUMN and CREATE TABLE/INDEX IF NOT EXISTS statements add later columns and
 * tables, and their errors are swallowed. Each seeding step first checks for existing rows, so
 * later runs add nothing. Order matters: a table must exist before its DbSet is queried,
 * categories are saved before products use their ids, and the retail rate is saved before the room
 * that points to it.
 */
using Calvonix.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Calvonix.Data;

public static class CalvonixDbInitializer
{
    /// <summary>
    /// On a fresh database the model already contains every column and table, so the statements
    /// below either fail quietly (duplicate columns) or are skipped by IF NOT EXISTS.
    /// </summary>
    public static void EnsureCreatedAndSeed(CalvonixDbContext db)
    {
        // EnsureCreated 仅在数据库不存在时创建表，不处理已有数据库的 schema 变更。
        // 对已存在的数据库（旧版本升级），用 ALTER TABLE 补充新列。
        db.Database.EnsureCreated();

        // 对已有数据库补充在开发中新增的列（忽略重复列错误）
        AddColumnIfNotExists(db, "Sessions", "Discount", "TEXT NOT NULL DEFAULT '1'");
        // Existing rows take these defaults. Decimals are given as TEXT literals, matching how the
        // SQLite provider stores decimal.
        AddColumnIfNotExists(db, "Sessions", "Adjustment", "TEXT NOT NULL DEFAULT '0'");
        AddColumnIfNotExists(db, "Sessions", "IsPaused", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfNotExists(db, "Sessions", "PausedAt", "TEXT NULL");
        AddColumnIfNotExists(db, "Sessions", "PausedSeconds", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfNotExists(db, "Sessions", "IsQuickSale", "INTEGER NOT NULL DEFAULT 0");
        // Existing rate rows get a GraceMinutes of 10.
        AddColumnIfNotExists(db, "Rates", "GraceMinutes", "INTEGER NOT NULL DEFAULT 10");
        // 会话事件流水表
        TryExecuteSql(db, """
            CREATE TABLE IF NOT EXISTS SessionEvents (
                Id INTEGER NOT NULL CONSTRAINT PK_SessionEvents PRIMARY KEY AUTOINCREMENT,
                SessionId INTEGER NOT NULL REFERENCES Sessions(Id) ON DELETE CASCADE,
                Timestamp TEXT NOT NULL DEFAULT (datetime('now')),
                EventType INTEGER NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                StaffId INTEGER NULL REFERENCES Staff(Id) ON DELETE SET NULL
            );
            """);
        // The name follows EF's index naming convention, so on a fresh database IF NOT EXISTS
        // finds the index HasIndex already created.
        TryExecuteSql(db, "CREATE INDEX IF NOT EXISTS IX_SessionEvents_SessionId ON SessionEvents (SessionId);");

        // 店家信息（收据页头）表
        TryExecuteSql(db, """
            CREATE TABLE IF NOT EXISTS ShopSettings (
                Id INTEGER NOT NULL CONSTRAINT PK_ShopSettings PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Phone TEXT NULL,
                Address TEXT NULL
            );
            """);
        // This has to come after the CREATE TABLE above, or on an old database the query fails on
        // the missing table. The seed row gets Id 1 and an empty Name because the column is NOT
        // NULL.
        if (!db.ShopSettings.Any())
        {
            db.ShopSettings.Add(new ShopSettings { Id = 1, Name = "" });
            db.SaveChanges();
        }

        // 客户表
        TryExecuteSql(db, """
            CREATE TABLE IF NOT EXISTS Customers (
                Id INTEGER NOT NULL CONSTRAINT PK_Customers PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Phone TEXT NULL,
                Notes TEXT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """);

        // 会话增加 CustomerId 外键
        AddColumnIfNotExists(db, "Sessions", "CustomerId", "INTEGER NULL REFERENCES Customers(Id) ON DELETE SET NULL");

        // 收银员表
        TryExecuteSql(db, """
            CREATE TABLE IF NOT EXISTS Staff (
                Id INTEGER NOT NULL CONSTRAINT PK_Staff PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Role TEXT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """);
        // 会话增加 CashierId 外键
        AddColumnIfNotExists(db, "Sessions", "CashierId", "INTEGER NULL REFERENCES Staff(Id) ON DELETE SET NULL");
        // 种子：默认收银员
        if (!db.Staff.Any())
        {
            // Runs only when Staff is empty, so if every staff row is removed, this default is
            // added again on the next start.
            db.Staff.Add(new Staff { Name = "管理员", Role = "老板", IsActive = true });
            db.SaveChanges();
        }

        // 进销存相关列与表
        AddColumnIfNotExists(db, "Products", "TrackInventory", "INTEGER NOT NULL DEFAULT 0");
        // Existing products start with a stock count of 0 and, from the default above, with
        // tracking off.
        AddColumnIfNotExists(db, "Products", "StockQuantity", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfNotExists(db, "Products", "LowStockThreshold", "INTEGER NULL");
        AddColumnIfNotExists(db, "Products", "IsManualEntry", "INTEGER NOT NULL DEFAULT 0");
        TryExecuteSql(db, """
            CREATE TABLE IF NOT EXISTS StockMovements (
                Id INTEGER NOT NULL CONSTRAINT PK_StockMovements PRIMARY KEY AUTOINCREMENT,
                ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE,
                Delta INTEGER NOT NULL,
                BalanceAfter INTEGER NOT NULL,
                Reason INTEGER NOT NULL,
                Note TEXT NULL,
                SessionId INTEGER NULL,
                StaffId INTEGER NULL REFERENCES Staff(Id) ON DELETE SET NULL,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """);
        // Index names follow EF conventions, matching what the context's HasIndex calls create on
        // a fresh database.
        TryExecuteSql(db, "CREATE INDEX IF NOT EXISTS IX_StockMovements_ProductId ON StockMovements (ProductId);");
        TryExecuteSql(db, "CREATE INDEX IF NOT EXISTS IX_StockMovements_CreatedAt ON StockMovements (CreatedAt);");

        // 首次创建时写入 AppMeta.InstalledAt（后续升级不覆盖）
        TryExecuteSql(db, """
            CREATE TABLE IF NOT EXISTS AppMeta (
                Id INTEGER NOT NULL CONSTRAINT PK_AppMeta PRIMARY KEY AUTOINCREMENT,
                InstalledAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """);
        // The timestamp is written once on the first run; later runs find the row and leave it
        // unchanged.
        if (!db.AppMeta.Any())
        {
            db.AppMeta.Add(new AppMeta { Id = 1, InstalledAt = DateTime.Now });
            db.SaveChanges();
        }

        // On a fresh database this runs before the retail rate is added, so Rates is still empty.
        // Once any rate exists, including the inactive retail one, this seeding never repeats.
        if (!db.Rates.Any())
        {
            var r1 = new Rate { Name = "标准价", BasePrice = 100, BaseHours = 4, OvertimePerHour = 20, IsActive = true };
            var r2 = new Rate { Name = "通宵价", BasePrice = 150, BaseHours = 4, OvertimePerHour = 25, TimeBandStartHour = 8, TimeBandRate = 15, IsActive = true };
            db.Rates.AddRange(r1, r2);
            db.SaveChanges();
        }

        if (!db.ProductCategories.Any())
        {
            var c1 = new ProductCategory { Name = "饮料", DisplayOrder = 1 };
            var c2 = new ProductCategory { Name = "小吃", DisplayOrder = 2 };
            var c3 = new ProductCategory { Name = "香烟", DisplayOrder = 3 };
            db.ProductCategories.AddRange(c1, c2, c3);
            // Saving here fills in c1.Id, c2.Id and c3.Id, which the products below need as
            // CategoryId.
            db.SaveChanges();

            db.Products.AddRange(
                new Product { Name = "矿泉水", Price = 3, CategoryId = c1.Id, DisplayOrder = 1 },
                new Product { Name = "可乐", Price = 5, CategoryId = c1.Id, DisplayOrder = 2 },
                new Product { Name = "茶水", Price = 8, CategoryId = c1.Id, DisplayOrder = 3 },
                new Product { Name = "瓜子", Price = 10, CategoryId = c2.Id, DisplayOrder = 1 },
                new Product { Name = "花生", Price = 10, CategoryId = c2.Id, DisplayOrder = 2 },
                new Product { Name = "泡面", Price = 15, CategoryId = c2.Id, DisplayOrder = 3 },
                new Product { Name = "中华", Price = 60, CategoryId = c3.Id, DisplayOrder = 1 },
                new Product { Name = "黄鹤楼", Price = 25, CategoryId = c3.Id, DisplayOrder = 2 });
            db.SaveChanges();
        }

        // 老数据库升级：没有“无码商品”/“零售房间”的情况下补建
        if (!db.Products.Any(p => p.IsManualEntry))
        {
            // The manual-entry product goes into the category with the lowest DisplayOrder. If no
            // category exists, the step is skipped and tried again on the next start.
            var firstCategory = db.ProductCategories.OrderBy(c => c.DisplayOrder).FirstOrDefault();
            if (firstCategory is not null)
            {
                db.Products.Add(new Product
                {
                    Name = "无码商品",
                    Price = 0m,
                    CategoryId = firstCategory.Id,
                    DisplayOrder = 99,
                    IsActive = true,
                    IsManualEntry = true
                });
                db.SaveChanges();
            }
        }
        // The retail rate is found by exact name, so if it is renamed, a new one is created on the
        // next start. IsActive false keeps it out of the active-rate lookup below.
        var retailRate = db.Rates.FirstOrDefault(r => r.Name == "零售（不计时）");
        if (retailRate is null)
        {
            retailRate = new Rate
            {
                Name = "零售（不计时）",
                BasePrice = 0m,
                BaseHours = 0,
                OvertimePerHour = 0m,
                IsActive = false
            };
            db.Rates.Add(retailRate);
            db.SaveChanges();
        }
        // Found by Number, which the unique index keeps to one row. IsActive false means this room
        // does not count in the active-room check below.
        var retailRoom = db.Rooms.FirstOrDefault(r => r.Number == "零售");
        if (retailRoom is null)
        {
            retailRoom = new Room
            {
                Number = "零售",
                DisplayName = "外卖/零售",
                Type = RoomType.Retail,
                DefaultRateId = retailRate.Id,
                DisplayOrder = 999,
                Status = RoomStatus.Idle,
                IsActive = false
            };
            db.Rooms.Add(retailRoom);
            db.SaveChanges();
        }

        // Only active rooms are counted, so the inactive retail room alone still triggers seeding
        // of six rooms.
        if (!db.Rooms.Any(r => r.IsActive))
        {
            // Picks the lowest-Id active rate; the retail rate is inactive and is never chosen.
            // First() throws if no rate is active.
            var defaultRateId = db.Rates.Where(r => r.IsActive).OrderBy(r => r.Id).First().Id;
            // Creates rooms numbered "1" to "6", each with DisplayOrder equal to its number.
            for (var i = 1; i <= 6; i++)
            {
                db.Rooms.Add(new Room
                {
                    Number = i.ToString(),
                    Type = RoomType.Mahjong,
                    DefaultRateId = defaultRateId,
                    DisplayOrder = i,
                    Status = RoomStatus.Idle
                });
            }
            db.SaveChanges();
        }
    }

    /// <summary>
    /// SQLite has no ADD COLUMN IF NOT EXISTS, so the ALTER is simply attempted and any exception
    /// is swallowed, which also silences errors that are not duplicate columns. Table and column
    /// names are placed straight into the SQL text and are only passed as constants.
    /// </summary>
    internal static void AddColumnIfNotExists(CalvonixDbContext db, string table, string column, string columnDef)
    {
        try
        {
            db.Database.ExecuteSqlRaw($"ALTER TABLE {table} ADD COLUMN {column} {columnDef};");
        }
        catch
        {
            // 列已存在或其他原因跳过
        }
    }

    /// <summary>
    /// Runs any statement and swallows every exception, so a failed CREATE here surfaces only
    /// later, when its table is queried.
    /// </summary>
    internal static void TryExecuteSql(CalvonixDbContext db, string sql)
    {
        try
        {
            db.Database.ExecuteSqlRaw(sql);
        }
        catch
        {
            // 忽略已存在等错误（CREATE TABLE IF NOT EXISTS / CREATE INDEX IF NOT EXISTS）
        }
    }
}
