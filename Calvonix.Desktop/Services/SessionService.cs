/*
 * Runs the lifecycle of billed room sessions: opening a timed session or a quick sale, adding and
 * changing product lines, pausing and resuming, changing rate or start time, checking out,
 * cancelling, and repairing room/session mismatches. Each public method creates its own
 * short-lived context from the injected factory, applies its changes and saves, so nothing is
 * shared between calls except the factory and the inventory service. Stock changes go through
 * InventoryService on the same context, so they commit in the same SaveChanges as the product
 * line. Events are queued by LogEvent and written by the caller's save. Paused time builds up in
 * PausedSeconds and is passed to BillingCalculator at checkout.
 */
using Calvonix.Core.Models;
using Calvonix.Core.Services;
using Calvonix.Data;
using Microsoft.EntityFrameworkCore;

namespace Calvonix.Desktop.Services;

/// <summary>开台 / 续时 / 改费率 / 加商品 / 结账 / 取消 的会话业务逻辑。</summary>
public class SessionService
{
    /// <summary>
    /// Every method disposes its context before returning, so returned entities are no longer
    /// tracked and later edits to them are not saved.
    /// </summary>
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    /// <summary>
    /// The stock hooks get the caller's context, so a stock change and its line change are saved or
    /// lost together.
    /// </summary>
    private readonly InventoryService _inventory;

    public SessionService(IDbContextFactory<CalvonixDbContext> dbf, InventoryService inventory)
    {
        _dbf = dbf;
        _inventory = inventory;
    }

    /// <summary>
    /// Loads the open session for the room with rate, room, customer, cashier and product lines, or
    /// null if there is none; the query has no ordering, so if several sessions are open one of
    /// them is returned.
    /// </summary>
    public Session? GetActiveSessionForRoom(int roomId)
    {
        using var db = _dbf.CreateDbContext();
        return db.Sessions
            .Include(s => s.Rate).Include(s => s.Room).Include(s => s.Customer).Include(s => s.Cashier)
            .Include(s => s.Products).ThenInclude(p => p.Product)
            .FirstOrDefault(s => s.RoomId == roomId && !s.IsClosed);
    }

    /// <summary>
    /// Uses the same includes but matches by Id, whether or not the session is closed.
    /// </summary>
    public Session? GetById(int sessionId)
    {
        using var db = _dbf.CreateDbContext();
        return db.Sessions
            .Include(s => s.Rate).Include(s => s.Room).Include(s => s.Customer).Include(s => s.Cashier)
            .Include(s => s.Products).ThenInclude(p => p.Product)
            .FirstOrDefault(s => s.Id == sessionId);
    }

    /// <summary>
    /// If the room id is not found, the session is still saved and no room status changes.
    /// </summary>
    public Session OpenSession(int roomId, int rateId, DateTime startTime, int? customerId = null)
    {
        using var db = _dbf.CreateDbContext();

        var session = new Session
        {
            RoomId = roomId, RateId = rateId, CustomerId = customerId,
            StartTime = startTime, IsClosed = false
        };
        db.Sessions.Add(session);
        var room = db.Rooms.Find(roomId);
        if (room != null) room.Status = RoomStatus.Active;
        // Save first so the database assigns session.Id. The Created event below needs that Id, so
        // this save must come before LogEvent.
        db.SaveChanges();

        // A missing rate shows as "?", and the customer part is appended only when a name was
        // found.
        var rate = db.Rates.Find(rateId);
        var customerName = customerId != null ? db.Customers.Find(customerId.Value)?.Name : null;
        var desc = $"开台 计费={rate?.Name ?? "?"}" + (customerName != null ? $", 顾客={customerName}" : "");
        LogEvent(db, session.Id, SessionEventType.Created, desc);
        db.SaveChanges();

        return session;
    }

    /// <summary>
    /// Only adds the event; nothing is written until the caller saves, and the timestamp is local
    /// time.
    /// </summary>
    private static void LogEvent(CalvonixDbContext db, int sessionId, SessionEventType type, string description,
        int? staffId = null)
    {
        db.SessionEvents.Add(new SessionEvent
        {
            SessionId = sessionId, Timestamp = DateTime.Now,
            EventType = type, Description = description, StaffId = staffId,
        });
    }

    /// <summary>
    /// Ordering by Id returns events in the order they were inserted.
    /// </summary>
    public List<SessionEvent> GetSessionEvents(int sessionId)
    {
        using var db = _dbf.CreateDbContext();
        return db.SessionEvents.Include(e => e.Staff).Where(e => e.SessionId == sessionId)
            .OrderBy(e => e.Id).ToList();
    }

    /// <summary>
    /// A non-positive quantity or an unknown product returns without any change.
    /// </summary>
    public void AddProductToSession(int sessionId, int productId, int quantity)
    {
        if (quantity <= 0) return;
        using var db = _dbf.CreateDbContext();
        var prod = db.Products.Find(productId);
        if (prod == null) return;

        var existing = db.SessionProducts.FirstOrDefault(sp =>
            sp.SessionId == sessionId && sp.ProductId == productId && sp.UnitPrice == prod.Price);
        if (existing != null)
        {
            existing.Quantity += quantity;
            // The subtotal is recomputed from the whole quantity: 2 plus 3 at 5 gives 25.
            existing.Subtotal = existing.UnitPrice * existing.Quantity;
        }
        else
        {
            db.SessionProducts.Add(new SessionProduct
            {
                SessionId = sessionId, ProductId = productId, ProductName = prod.Name,
                UnitPrice = prod.Price, Quantity = quantity, Subtotal = prod.Price * quantity,
                AddedAt = DateTime.Now
            });
        }

        _inventory.OnSold(db, productId, quantity, sessionId);
        db.SaveChanges();
    }

    /// <summary>
    /// A zero price is allowed and a blank name gets a default label. A new line is always added
    /// with no merge, and unlike AddProductToSession no InventoryService call is made.
    /// </summary>
    public void AddManualSessionProduct(int sessionId, int productId, string name, decimal unitPrice, int quantity)
    {
        if (quantity <= 0 || unitPrice < 0) return;
        using var db = _dbf.CreateDbContext();
        db.SessionProducts.Add(new SessionProduct
        {
            SessionId = sessionId, ProductId = productId,
            ProductName = string.IsNullOrWhiteSpace(name) ? "无码商品" : name.Trim(),
            UnitPrice = unitPrice, Quantity = quantity, Subtotal = unitPrice * quantity,
            AddedAt = DateTime.Now
        });
        db.SaveChanges();
    }

    /// <summary>
    /// Returns the new quantity, or 0 when the line is missing or removed.
    /// </summary>
    public int AdjustSessionProductQuantity(int sessionProductId, int delta)
    {
        using var db = _dbf.CreateDbContext();
        var sp = db.SessionProducts.Find(sessionProductId);
        if (sp == null) return 0;
        var newQty = sp.Quantity + delta;
        // When the result drops to zero or below, the full current quantity is refunded rather
        // than the delta: quantity 3 with delta -5 refunds 3 and deletes the line.
        if (newQty <= 0)
        {
            _inventory.OnRefunded(db, sp.ProductId, sp.Quantity, sp.SessionId);
            db.SessionProducts.Remove(sp);
            db.SaveChanges();
            return 0;
        }

        // A positive delta is recorded as sold and a negative one as refunded by its size; a zero
        // delta only rewrites the subtotal.
        if (delta > 0) _inventory.OnSold(db, sp.ProductId, delta, sp.SessionId);
        else if (delta < 0) _inventory.OnRefunded(db, sp.ProductId, -delta, sp.SessionId);

        sp.Quantity = newQty;
        sp.Subtotal = sp.UnitPrice * newQty;
        db.SaveChanges();
        return newQty;
    }

    public void RemoveSessionProduct(int sessionProductId)
    {
        using var db = _dbf.CreateDbContext();
        var sp = db.SessionProducts.Find(sessionProductId);
        if (sp == null) return;
        _inventory.OnRefunded(db, sp.ProductId, sp.Quantity, sp.SessionId);
        db.SessionProducts.Remove(sp);
        db.SaveChanges();
    }

    public void PauseSession(int sessionId)
    {
        using var db = _dbf.CreateDbContext();
        var session = db.Sessions.Find(sessionId);
        // Does nothing for a missing, closed or already paused session.
        if (session == null || session.IsClosed || session.IsPaused) return;
        session.IsPaused = true;
        session.PausedAt = DateTime.Now;
        LogEvent(db, session.Id, SessionEventType.Paused, "暂停计时");
        db.SaveChanges();
    }

    public void ResumeSession(int sessionId)
    {
        using var db = _dbf.CreateDbContext();
        var session = db.Sessions.Find(sessionId);
        if (session == null || session.IsClosed || !session.IsPaused || session.PausedAt == null) return;
        // Rounded to whole seconds and clamped at zero if the clock went back: paused at 10:00:00
        // and resumed at 10:05:29.6 adds 330 seconds.
        var seconds = (int)Math.Round((DateTime.Now - session.PausedAt.Value).TotalSeconds);
        if (seconds < 0) seconds = 0;
        session.PausedSeconds += seconds;
        session.PausedAt = null;
        session.IsPaused = false;
        // Minutes are truncated in the log, so 330 seconds reads as 5.
        var elapsed = TimeSpan.FromSeconds(seconds);
        LogEvent(db, session.Id, SessionEventType.Resumed, $"恢复计时（暂停了 {(int)elapsed.TotalMinutes} 分钟）");
        db.SaveChanges();
    }

    /// <summary>清理不一致数据：孤儿记录、有 session 但房间仍空闲等。返回修复项数。</summary>
    public int CleanupInconsistencies()
    {
        // All repairs share one context and one save, and the return value counts both kinds of
        // repair.
        using var db = _dbf.CreateDbContext();
        // An orphan is an open, non-quick-sale session whose room is not marked Active. It is
        // deleted together with its product lines.
        var orphans = db.Sessions
            .Include(s => s.Products)
            .Include(s => s.Room)
            .Where(s => !s.IsClosed && !s.IsQuickSale && s.Room != null && s.Room.Status != RoomStatus.Active)
            .ToList();
        // Product lines are removed explicitly; no inventory refund is made on this path.
        foreach (var session in orphans)
        {
            db.SessionProducts.RemoveRange(session.Products);
            db.Sessions.Remove(session);
        }
        var fixedCount = orphans.Count;

        // A room marked Active with no open session is reset to Idle. Each room adds one to
        // the returned count.
        var roomsWithStaleStatus = db.Rooms
            .Where(r => r.Status == RoomStatus.Active
                        && !db.Sessions.Any(s => s.RoomId == r.Id && !s.IsClosed))
            .ToList();
        foreach (var room in roomsWithStaleStatus)
        {
            room.Status = RoomStatus.Idle;
            fixedCount++;
        }

        // Saves only when something changed.
        if (fixedCount > 0) db.SaveChanges();
        return fixedCount;
    }

    /// <summary>
    /// Finds the retail room and rate by fixed names and throws InvalidOperationException if either
    /// is missing. Returns the new session Id. The room status is not changed; the IsQuickSale flag
    /// keeps the session out of orphan cleanup and makes its room charge zero.
    /// </summary>
    public int CreateQuickSale()
    {
        using var db = _dbf.CreateDbContext();
        var room = db.Rooms.FirstOrDefault(r => r.Number == "零售")
                   ?? throw new InvalidOperationException("零售房间未初始化。请重启应用。");
        var rate = db.Rates.FirstOrDefault(r => r.Name == "零售（不计时）")
                   ?? throw new InvalidOperationException("零售费率未初始化。请重启应用。");

        var now = DateTime.Now;
        var session = new Session
        {
            RoomId = room.Id, RateId = rate.Id, CustomerId = null,
            StartTime = now, IsClosed = false, IsQuickSale = true
        };
        db.Sessions.Add(session);
        // This first save assigns the Id that the Created event needs.
        db.SaveChanges();
        LogEvent(db, session.Id, SessionEventType.Created, "新建零售订单");
        db.SaveChanges();
        return session.Id;
    }

    public bool UpdateRate(int sessionId, int newRateId)
    {
        using var db = _dbf.CreateDbContext();
        // The rate is included so the old rate name can be logged. Returns false for a missing or
        // closed session or an unknown rate.
        var session = db.Sessions.Include(x => x.Rate).FirstOrDefault(x => x.Id == sessionId);
        if (session == null || session.IsClosed) return false;
        var newRate = db.Rates.Find(newRateId);
        if (newRate == null) return false;

        var oldRateName = session.Rate?.Name ?? "?";
        session.RateId = newRateId;
        LogEvent(db, session.Id, SessionEventType.RateChanged, $"计费 {oldRateName} → {newRate.Name}");
        db.SaveChanges();
        return true;
    }

    /// <summary>
    /// Returns false for a missing or closed session; any new start time is accepted, and the log
    /// shows month-day hour:minute.
    /// </summary>
    public bool UpdateStartTime(int sessionId, DateTime newStart)
    {
        using var db = _dbf.CreateDbContext();
        var session = db.Sessions.Find(sessionId);
        if (session == null || session.IsClosed) return false;
        var oldStart = session.StartTime;
        session.StartTime = newStart;
        LogEvent(db, session.Id, SessionEventType.StartTimeChanged,
            $"开台时间 {oldStart:MM-dd HH:mm} → {newStart:MM-dd HH:mm}");
        db.SaveChanges();
        return true;
    }

    public Session Checkout(int sessionId, DateTime endTime, decimal discount = 1m, decimal adjustment = 0m,
        int? cashierId = null)
    {
        using var db = _dbf.CreateDbContext();
        // First throws InvalidOperationException when the id does not exist.
        var session = db.Sessions.Include(x => x.Rate).Include(x => x.Products).First(x => x.Id == sessionId);

        // Checking out while paused counts the pause up to endTime, not the current time, before
        // billing.
        if (session.IsPaused && session.PausedAt != null)
        {
            var pausedSec = (int)Math.Round((endTime - session.PausedAt.Value).TotalSeconds);
            if (pausedSec < 0) pausedSec = 0;
            session.PausedSeconds += pausedSec;
            session.PausedAt = null;
            session.IsPaused = false;
        }

        session.EndTime = endTime;
        // Quick sales have no room charge; timed sessions pass the accumulated pause so that time
        // is not billed.
        session.RoomCharge = session.IsQuickSale
            ? 0m
            : BillingCalculator.CalculateRoomCharge(session.Rate, session.StartTime, endTime, session.PausedSeconds);
        session.ProductTotal = session.Products.Sum(p => p.Subtotal);
        session.Discount = discount;
        session.Adjustment = adjustment;
        session.CashierId = cashierId;

        var subtotal = session.RoomCharge + session.ProductTotal;
        // Discount is a multiplier and the adjustment is subtracted, then rounded half away from
        // zero: 30 + 12.5 = 42.5, times 0.9 is 38.25, minus 0.25 is 38.00.
        session.Total = Math.Round(subtotal * discount - adjustment, 2, MidpointRounding.AwayFromZero);
        session.IsClosed = true;

        var room = db.Rooms.Find(session.RoomId);
        // The room goes to AwaitingCleaning rather than Idle.
        if (room != null) room.Status = RoomStatus.AwaitingCleaning;

        var cashierName = cashierId != null ? db.Staff.Find(cashierId.Value)?.Name : null;
        // Discount 0.85 gives 15, shown as 8.5 with an amount of 42.5 × 0.15 = 6.375, printed as
        // 6.38. The discount and adjustment parts appear only when positive.
        var discountPct = (int)Math.Round((1 - discount) * 100);
        var desc = $"结账 合计 ¥{session.Total:0.##}" +
                   (discountPct > 0 ? $", 打{10 - discountPct / 10m:0.#}折(-¥{Math.Round((session.RoomCharge + session.ProductTotal) * (1 - discount), 2):0.##})" : "") +
                   (adjustment > 0 ? $", 抹零 -¥{adjustment:0.##}" : "") +
                   (cashierName != null ? $", 收银员={cashierName}" : "");
        LogEvent(db, session.Id, SessionEventType.Checkout, desc, cashierId);
        db.SaveChanges();
        return session;
    }

    public void CancelSession(int sessionId)
    {
        using var db = _dbf.CreateDbContext();
        // Does nothing if the session is missing. Otherwise it refunds every line's quantity,
        // deletes the lines and the session, and sets the room to Idle in one save.
        var session = db.Sessions.Include(x => x.Products).FirstOrDefault(x => x.Id == sessionId);
        if (session == null) return;
        foreach (var p in session.Products)
            _inventory.OnRefunded(db, p.ProductId, p.Quantity, sessionId);
        db.SessionProducts.RemoveRange(session.Products);
        var room = db.Rooms.Find(session.RoomId);
        db.Sessions.Remove(session);
        if (room != null) room.Status = RoomStatus.Idle;
        db.SaveChanges();
    }
}
