/*
 * Exercises the management services (rooms, rates, products, customers, staff, shop settings,
 * inventory and reports) against a seeded SQLite database. xUnit builds a new instance for each
 * test, so the constructor gives every test its own TestDb and a SessionService wired with an
 * InventoryService, and Dispose deletes that database afterwards. Most tests first open or check
 * out sessions through the shared SessionService, so the delete guards and reports have bills to
 * look at.
 */
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Tests;

public sealed class ManagementServicesTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly SessionService _sessions;

    public ManagementServicesTests() => _sessions = new SessionService(_db, new InventoryService(_db));

    public void Dispose() => _db.Dispose();

    [Fact]
    public void RoomNumberTaken_IsTrimmedAndSkipsTheRoomBeingEdited()
    {
        var rooms = new RoomService(_db);

        // Surrounding spaces are trimmed before comparing, so " 1 " clashes with room "1". Passing
        // that room's own id as excludeId lets an edit keep its number, and a blank number is not
        // reported as taken.
        Assert.True(rooms.IsNumberTaken(" 1 "));
        Assert.False(rooms.IsNumberTaken("1", excludeId: _db.RoomId("1")));
        Assert.False(rooms.IsNumberTaken("99"));
        Assert.False(rooms.IsNumberTaken("  "));
    }

    [Fact]
    public void DeleteGuards_KeepRatesProductsAndCategoriesThatAreInUse()
    {
        var rates = new RateService(_db);
        var products = new ProductService(_db);
        // The open session and its 可乐 line put the 通宵价 rate and the 可乐 product in use, while the
        // new rate and category are created unused.
        var s = _sessions.OpenSession(_db.RoomId("1"), _db.RateId("通宵价"), DateTime.Now);
        _sessions.AddProductToSession(s.Id, _db.ProductId("可乐"), 1);
        var unused = new Rate { Name = "临时", BaseHours = 1 };
        rates.Add(unused);
        var emptyCategory = new ProductCategory { Name = "空分类" };
        products.AddCategory(emptyCategory);

        // Refusals are told apart by message text. 标准价 is refused with a message mentioning 台桌
        // even though no session here uses it, and 通宵价, now on a session, is refused with one
        // mentioning 历史.
        Assert.False(rates.TryDelete(_db.RateId("标准价"), out var roomErr));
        Assert.Contains("台桌", roomErr);
        Assert.False(rates.TryDelete(_db.RateId("通宵价"), out var historyErr));
        Assert.Contains("历史", historyErr);
        Assert.True(rates.TryDelete(unused.Id, out _));
        // A product on a session line cannot be deleted but an unused one can. A category holding
        // products is refused, and an empty one is removed.
        Assert.False(products.TryDeleteProduct(_db.ProductId("可乐"), out _));
        Assert.True(products.TryDeleteProduct(_db.ProductId("花生"), out _));
        Assert.False(products.TryDeleteCategory(_db.Read(db => db.ProductCategories.Single(c => c.Name == "饮料").Id), out _));
        Assert.True(products.TryDeleteCategory(emptyCategory.Id, out _));
        // Only the two seeded rates remain active afterwards, so the deleted 临时 rate is gone and
        // the refused deletes changed nothing.
        Assert.Equal(new[] { "标准价", "通宵价" }, rates.GetAll(activeOnly: true).Select(r => r.Name));
    }

    [Fact]
    public void Customers_AddUpdateDelete_KeepTheirBills()
    {
        var customers = new CustomerService(_db);
        var c = new Customer { Name = "张三", Phone = "123" };
        customers.Add(c);
        customers.Add(new Customer { Name = "李四", IsActive = false });
        // The session is linked to the customer so that deleting the customer can be checked
        // against an existing bill.
        var s = _sessions.OpenSession(_db.RoomId("1"), _db.RateId("标准价"), DateTime.Now, c.Id);

        // Update replaces the stored fields, with CreatedAt copied from the original. The inactive
        // 李四 is left out of the active-only list but still counted by GetAll.
        customers.Update(new Customer { Id = c.Id, Name = "张三丰", Phone = "456", CreatedAt = c.CreatedAt });
        Assert.Equal(new[] { "张三丰" }, customers.GetAll(activeOnly: true).Select(x => x.Name));
        Assert.Equal(2, customers.GetAll().Count);

        // Deleting the customer keeps the bill and clears only its CustomerId.
        customers.Delete(c.Id);
        Assert.Single(customers.GetAll());
        var bill = _sessions.GetById(s.Id)!;
        Assert.Null(bill.CustomerId);
    }

    [Fact]
    public void Staff_AddUpdateDelete_KeepTheirBills()
    {
        var staff = new StaffService(_db);
        var cashier = new Staff { Name = "小王", Role = "收银" };
        staff.Add(cashier);
        var s = _sessions.OpenSession(_db.RoomId("1"), _db.RateId("标准价"), DateTime.Now);
        // Checkout records the cashier on the session and on its checkout event, and the later
        // delete has to clear both.
        _sessions.Checkout(s.Id, DateTime.Now, cashierId: cashier.Id);

        // Setting IsActive to false drops the cashier from the active list, leaving only the
        // seeded 管理员, while the role change is still stored.
        staff.Update(new Staff { Id = cashier.Id, Name = "小王", Role = "店长", IsActive = false });
        Assert.Equal(new[] { "管理员" }, staff.GetAll(activeOnly: true).Select(x => x.Name));
        Assert.Equal("店长", staff.GetAll().Single(x => x.Id == cashier.Id).Role);

        // After deletion only the seeded staff member is left. The bill and each of its events
        // still exist, with CashierId and StaffId set to null.
        staff.Delete(cashier.Id);
        Assert.Single(staff.GetAll());
        Assert.Null(_sessions.GetById(s.Id)!.CashierId);
        Assert.All(_sessions.GetSessionEvents(s.Id), e => Assert.Null(e.StaffId));
    }

    [Fact]
    public void ShopSettings_SaveStoresTheSingleRowAndRaisesSaved()
    {
        var shop = new ShopSettingsService(_db);
        ShopSettings? raised = null;
        // The handler captures whichever settings object Saved passes out.
        shop.Saved += s => raised = s;

        shop.Save(new ShopSettings { Name = "乐乐棋牌", Phone = "0571-000", Address = "文一路 1 号" });

        Assert.Equal("乐乐棋牌", raised?.Name);
        var stored = shop.Get();
        // The stored row gets Id 1, and the table holds exactly one row after the save.
        Assert.Equal((1, "乐乐棋牌", "0571-000", "文一路 1 号"), (stored.Id, stored.Name, stored.Phone, stored.Address));
        Assert.Equal(1, _db.Read(db => db.ShopSettings.Count()));
    }

    [Fact]
    public void Inventory_PurchaseAndStocktake_AreBookedAsMovements()
    {
        var inv = new InventoryService(_db);
        var cola = _db.Track("可乐", 10);

        // Starting from 10, the purchase books +5 (balance 15), and the stocktake to 12 books the
        // difference of -3 (balance 12).
        inv.Purchase(cola, 5, "进货", null);
        inv.AdjustTo(cola, 12, "盘点", null);

        Assert.Equal(12, _db.Stock("可乐"));
        // After Track only 可乐 is tracked, and its Category is loaded with it.
        var tracked = Assert.Single(inv.GetTrackedProducts());
        Assert.Equal("饮料", tracked.Category.Name);
        // Movements come back newest first with Product loaded, and a purchase for an unknown
        // product id throws.
        var moves = inv.GetRecentMovements(cola, 10);
        Assert.Equal(new[] { (StockMovementReason.Adjustment, -3, 12), (StockMovementReason.Purchase, 5, 15) },
            moves.Select(m => (m.Reason, m.Delta, m.BalanceAfter)));
        Assert.Equal("可乐", moves[0].Product.Name);
        Assert.Throws<InvalidOperationException>(() => inv.Purchase(9999, 1, "", null));
    }

    [Fact]
    public void ReportSummary_TotalsClosedSessionsInRange_WithDiscountTotal()
    {
        var reports = new ReportService(_db);
        var day = new DateTime(2026, 6, 1);
        var a = _sessions.OpenSession(_db.RoomId("1"), _db.RateId("标准价"), day.AddHours(10));
        _sessions.AddProductToSession(a.Id, _db.ProductId("可乐"), 2);
        _sessions.Checkout(a.Id, day.AddHours(12), discount: 0.8m, adjustment: 2m);
        var b = _sessions.CreateQuickSale();
        _sessions.AddProductToSession(b, _db.ProductId("可乐"), 1);
        _sessions.Checkout(b, day.AddHours(13));
        // This session starts inside the day but checks out at 01:00 the next day, and the
        // expected count of 2 shows it is left out of the range.
        var late = _sessions.OpenSession(_db.RoomId("2"), _db.RateId("标准价"), day.AddHours(23));
        _sessions.Checkout(late.Id, day.AddHours(25));

        // Traced: a bills 100 for the room plus 2 colas at 5, and b bills one cola at 5, so gross
        // is 115. The 0.8 discount takes 22 off a's 110 and its adjustment takes off 2 more,
        // giving a net of 91.
        var sum = reports.GetSummary(day, day.AddDays(1));

        Assert.Equal(2, sum.SessionCount);
        Assert.Equal(100m, sum.RoomChargeTotal);
        Assert.Equal(15m, sum.ProductTotal);
        Assert.Equal(115m, sum.GrossTotal);
        Assert.Equal(22m, sum.DiscountTotal);
        Assert.Equal(91m, sum.NetTotal);
        var cola = Assert.Single(sum.ByProduct);
        Assert.Equal((3, 15m), (cola.Quantity, cola.Revenue));
        // Rows by session list the quick sale b ahead of a, and the first row by room is room 1.
        Assert.Equal(new[] { b, a.Id }, sum.BySession.Select(r => r.SessionId));
        Assert.Equal("1", sum.ByRoom[0].RoomNumber);
    }
}
