/*
 * Tests the session lifecycle against a fresh seeded database for each test: opening, product
 * lines with their stock movements, pause and resume, rate and start-time edits, checkout,
 * cancellation, quick sales and cleanup. The helpers open sessions on the 标准价 rate, read a room's
 * status straight from the database, and list a session's event types in the order
 * GetSessionEvents returns them. Several tests use TestDb.Write between service calls to back-date
 * PausedAt or change a price, which fixes times and prices without waiting.
 */
using Calvonix.Core.Models;
using Calvonix.Core.Services;
using Calvonix.Desktop.Services;

namespace Calvonix.Tests;

/// <summary>SessionService joined with InventoryService, as App registers them.</summary>
public sealed class SessionServiceTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly SessionService _sessions;

    public SessionServiceTests() => _sessions = new SessionService(_db, new InventoryService(_db));

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Defaults to room 1 and the current time, and start lets billing tests use a fixed clock.
    /// </summary>
    private Session Open(string room = "1", DateTime? start = null) =>
        _sessions.OpenSession(_db.RoomId(room), _db.RateId("标准价"), start ?? DateTime.Now);

    private RoomStatus StatusOf(string room) => _db.Read(db => db.Rooms.Single(r => r.Number == room).Status);

    private List<SessionEventType> Events(int sessionId) =>
        _sessions.GetSessionEvents(sessionId).Select(e => e.EventType).ToList();

    [Fact]
    public void OpenSession_MarksRoomActiveAndLogsCreated()
    {
        var s = Open();

        Assert.Equal(RoomStatus.Active, StatusOf("1"));
        Assert.Equal(s.Id, _sessions.GetActiveSessionForRoom(_db.RoomId("1"))!.Id);
        Assert.Equal(new[] { SessionEventType.Created }, Events(s.Id));
    }

    [Fact]
    public void ProductLines_MergeAndMoveTrackedStock()
    {
        var cola = _db.Track("可乐", 10);
        var s = Open();

        // Two adds of the same product at the same price merge into one line of 2 (subtotal 10 at
        // 5 each), and each add books its own -1 movement.
        _sessions.AddProductToSession(s.Id, cola, 1);
        _sessions.AddProductToSession(s.Id, cola, 1);
        var line = Assert.Single(_sessions.GetById(s.Id)!.Products);
        Assert.Equal(2, line.Quantity);
        Assert.Equal(10m, line.Subtotal);
        Assert.Equal(8, _db.Stock("可乐"));

        // AdjustSessionProductQuantity takes a delta and returns the new quantity. Going 2+3=5
        // books -3 and 5-1=4 books +1, which leaves 6 in stock.
        Assert.Equal(5, _sessions.AdjustSessionProductQuantity(line.Id, 3));
        Assert.Equal(4, _sessions.AdjustSessionProductQuantity(line.Id, -1));
        Assert.Equal(6, _db.Stock("可乐"));

        // Removing the line returns its remaining 4, which brings stock back to 10. Each movement
        // carries the session id.
        _sessions.RemoveSessionProduct(line.Id);
        Assert.Empty(_sessions.GetById(s.Id)!.Products);
        Assert.Equal(10, _db.Stock("可乐"));
        var moves = _db.Read(db => db.StockMovements.OrderBy(m => m.Id).ToList());
        Assert.Equal(new[] { -1, -1, -3, 1, 4 }, moves.Select(m => m.Delta));
        Assert.Equal(10, moves[^1].BalanceAfter);
        Assert.All(moves, m => Assert.Equal(s.Id, m.SessionId));
    }

    [Fact]
    public void ProductLines_SplitOnPriceChange_AndDroppingToZeroRefundsTheWholeLine()
    {
        var cola = _db.Track("可乐", 10);
        var water = _db.ProductId("矿泉水");
        var s = Open();
        _sessions.AddProductToSession(s.Id, cola, 2);
        // After the price change, a further add opens a new line at 6 instead of merging. Water,
        // which is not tracked, adds a line at 3 with no movements.
        _db.Write(db => db.Products.Find(cola)!.Price = 6);
        _sessions.AddProductToSession(s.Id, cola, 1);
        _sessions.AddProductToSession(s.Id, water, 1);
        Assert.Equal(new[] { 5m, 6m, 3m }, _sessions.GetById(s.Id)!.Products.OrderBy(p => p.Id).Select(p => p.UnitPrice));

        var first = _sessions.GetById(s.Id)!.Products.OrderBy(p => p.Id).First();
        // A delta of -5 on a line of 2 returns 0 and removes the line, refunding only the 2 taken,
        // so stock goes from 7 to 9.
        Assert.Equal(0, _sessions.AdjustSessionProductQuantity(first.Id, -5));
        Assert.Equal(9, _db.Stock("可乐"));
        Assert.Equal(2, _sessions.GetById(s.Id)!.Products.Count);
        Assert.Equal(0, _db.Read(db => db.StockMovements.Count(m => m.ProductId == water)));
    }

    [Fact]
    public void PauseAndResume_AccumulatePausedSeconds()
    {
        var s = Open();
        // The second pause adds no event, as the event list shows. PausedAt is then set ten
        // minutes back so that resume has a pause to add.
        _sessions.PauseSession(s.Id);
        _sessions.PauseSession(s.Id);
        _db.Write(db => db.Sessions.Find(s.Id)!.PausedAt = DateTime.Now.AddMinutes(-10));
        _sessions.ResumeSession(s.Id);

        var after = _sessions.GetById(s.Id)!;
        Assert.False(after.IsPaused);
        Assert.Null(after.PausedAt);
        // About 600 seconds are added, and the range allows for the time between the write and the
        // resume.
        Assert.InRange(after.PausedSeconds, 599, 602);
        Assert.Equal(new[] { SessionEventType.Created, SessionEventType.Paused, SessionEventType.Resumed }, Events(s.Id));
    }

    [Fact]
    public void RateAndStartTimeChanges_AreLogged()
    {
        var s = Open();
        var newStart = DateTime.Now.AddHours(-2);

        // Both changes return true and log an event, while an unknown rate id returns false and
        // logs nothing.
        Assert.True(_sessions.UpdateRate(s.Id, _db.RateId("通宵价")));
        Assert.True(_sessions.UpdateStartTime(s.Id, newStart));
        Assert.False(_sessions.UpdateRate(s.Id, 9999));

        var after = _sessions.GetById(s.Id)!;
        Assert.Equal("通宵价", after.Rate.Name);
        Assert.Equal(newStart, after.StartTime);
        var events = _sessions.GetSessionEvents(s.Id);
        Assert.Equal(new[] { SessionEventType.Created, SessionEventType.RateChanged, SessionEventType.StartTimeChanged },
            events.Select(e => e.EventType));
        // The description names the old rate and the new one.
        Assert.Equal("计费 标准价 → 通宵价", events[1].Description);
    }

    [Fact]
    public void Checkout_BillsByRate_DiscountsBeforeAdjustment_AndLeavesRoomToClean()
    {
        var start = new DateTime(2026, 6, 1, 12, 0, 0);
        var s = Open(start: start);
        _sessions.AddProductToSession(s.Id, _db.ProductId("可乐"), 2);
        var cashier = _db.Read(db => db.Staff.Single().Id);

        // 300 minutes give a room charge of 120 by the calculator. Adding 10 for two colas gives
        // 130, times 0.9 is 117, and minus the 3 adjustment gives 114, so the discount is applied
        // before the adjustment.
        var done = _sessions.Checkout(s.Id, start.AddMinutes(300), discount: 0.9m, adjustment: 3m, cashierId: cashier);

        var rate = _db.Read(db => db.Rates.Single(r => r.Name == "标准价"));
        Assert.Equal(BillingCalculator.CalculateRoomCharge(rate, start, start.AddMinutes(300)), done.RoomCharge);
        Assert.Equal(120m, done.RoomCharge);
        Assert.Equal(10m, done.ProductTotal);
        Assert.Equal(114m, done.Total);
        // Once the session is closed the room waits for cleaning rather than going idle, the
        // checkout event records the cashier, and the start time can no longer be changed.
        Assert.True(_sessions.GetById(s.Id)!.IsClosed);
        Assert.Null(_sessions.GetActiveSessionForRoom(_db.RoomId("1")));
        Assert.Equal(RoomStatus.AwaitingCleaning, StatusOf("1"));
        var checkout = _sessions.GetSessionEvents(s.Id).Last();
        Assert.Equal(SessionEventType.Checkout, checkout.EventType);
        Assert.Equal(cashier, checkout.StaffId);
        Assert.False(_sessions.UpdateStartTime(s.Id, start));
    }

    [Fact]
    public void Checkout_WhilePaused_CountsThePauseUpToTheEndTime()
    {
        var start = new DateTime(2026, 6, 1, 12, 0, 0);
        var s = Open(start: start);
        _sessions.PauseSession(s.Id);
        // The pause is back-dated to 200 minutes after start. At checkout, 400 minutes after
        // start, the open pause counts as 200 minutes (12000 s), and only the other 200 minutes
        // are billed, at 100.
        _db.Write(db => db.Sessions.Find(s.Id)!.PausedAt = start.AddMinutes(200));

        var done = _sessions.Checkout(s.Id, start.AddMinutes(400));

        Assert.Equal(12000, done.PausedSeconds);
        Assert.Equal(100m, done.RoomCharge);
    }

    [Fact]
    public void CancelSession_FreesRoomAndReturnsStock()
    {
        var cola = _db.Track("可乐", 10);
        var s = Open();
        _sessions.AddProductToSession(s.Id, cola, 3);

        // Cancelling deletes the session outright, returns the 3 colas and sets the room to Idle.
        _sessions.CancelSession(s.Id);

        Assert.Null(_sessions.GetById(s.Id));
        Assert.Equal(RoomStatus.Idle, StatusOf("1"));
        Assert.Equal(10, _db.Stock("可乐"));
    }

    [Fact]
    public void ManualEntryLines_TakeAndReturnNoStock()
    {
        var manual = _db.Track("无码商品", 10);
        var s = Open();
        // Each manual add makes its own line even for the same product and price: lines[0] holds 2
        // and lines[1] holds 1.
        foreach (var qty in new[] { 2, 1, 1 }) _sessions.AddManualSessionProduct(s.Id, manual, "果盘", 20m, qty);
        var lines = _sessions.GetById(s.Id)!.Products.OrderBy(p => p.Id).ToList();

        // Manual lines change quantity like other lines, but the tracked product stays at 10 and
        // no movement is written through adjust, remove or cancel.
        Assert.Equal(3, _sessions.AdjustSessionProductQuantity(lines[0].Id, 1));
        Assert.Equal(2, _sessions.AdjustSessionProductQuantity(lines[0].Id, -1));
        Assert.Equal(0, _sessions.AdjustSessionProductQuantity(lines[1].Id, -1));
        _sessions.RemoveSessionProduct(lines[0].Id);
        _sessions.CancelSession(s.Id);

        Assert.Equal(10, _db.Stock("无码商品"));
        Assert.Equal(0, _db.Read(db => db.StockMovements.Count()));
    }

    [Fact]
    public void QuickSale_BillsGoodsOnlyOnTheRetailCounter()
    {
        var id = _sessions.CreateQuickSale();
        _sessions.AddProductToSession(id, _db.ProductId("瓜子"), 2);
        // A blank name falls back to the product name, as the 无码商品 check below shows.
        _sessions.AddManualSessionProduct(id, _db.ProductId("无码商品"), " ", 7.5m, 2);

        // Even five hours later the quick sale bills no room charge. Its total is the goods less
        // the 5 adjustment, and a discount of 1 leaves them unchanged.
        var done = _sessions.Checkout(id, DateTime.Now.AddHours(5), 1m, 5m);

        var s = _sessions.GetById(id)!;
        Assert.True(s.IsQuickSale);
        // Quick sales hang off the retail room numbered 零售.
        Assert.Equal("零售", s.Room.Number);
        Assert.Contains(s.Products, p => p.ProductName == "无码商品" && p.Subtotal == 15m);
        Assert.Equal(0m, done.RoomCharge);
        Assert.Equal(30m, done.Total);
    }

    [Fact]
    public void CleanupInconsistencies_RemovesOrphansAndResetsStaleRooms()
    {
        // Room 1 gets a session but is marked Idle, and room 2 is marked Active with no session;
        // these are the two inconsistencies expected.
        var orphan = Open("1");
        _db.Write(db => db.Rooms.Single(r => r.Number == "1").Status = RoomStatus.Idle);
        _db.Write(db => db.Rooms.Single(r => r.Number == "2").Status = RoomStatus.Active);
        var kept = Open("3");
        var quick = _sessions.CreateQuickSale();

        // The orphan session is deleted and room 2 is reset, while the consistent room 3 session
        // and the quick sale stay. A second run finds nothing.
        Assert.Equal(2, _sessions.CleanupInconsistencies());

        Assert.Null(_sessions.GetById(orphan.Id));
        Assert.Equal(RoomStatus.Idle, StatusOf("2"));
        Assert.NotNull(_sessions.GetById(kept.Id));
        Assert.NotNull(_sessions.GetById(quick));
        Assert.Equal(0, _sessions.CleanupInconsistencies());
    }
}
