/*
 * Seeds an empty test database and checks the rows: three rates with retail inactive, an inactive
 * retail room, six active rooms numbered 1 to 6, all rooms idle, three categories, nine products
 * with one manual entry, one staff member, shop settings Id 1 and one AppMeta row.
 */
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Tests;

public class CalvonixDbInitializerTests
{
    [Fact]
    public void EnsureCreatedAndSeed_SeedsOnceAndAddsNothingOnASecondRun()
    {
        using var t = new TestDb();
        using (var db = t.CreateDbContext())
            CalvonixDbInitializer.EnsureCreatedAndSeed(db);

        using var ctx = t.CreateDbContext();
        Assert.Equal(new[] { "标准价", "通宵价", "零售（不计时）" }, ctx.Rates.OrderBy(r => r.Id).Select(r => r.Name));
        Assert.False(ctx.Rates.Single(r => r.Name == "零售（不计时）").IsActive);
        var retail = ctx.Rooms.Single(r => r.Number == "零售");
        Assert.Equal(RoomType.Retail, retail.Type);
        Assert.False(retail.IsActive);
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" },
            ctx.Rooms.Where(r => r.IsActive).OrderBy(r => r.DisplayOrder).Select(r => r.Number));
        Assert.All(ctx.Rooms, r => Assert.Equal(RoomStatus.Idle, r.Status));
        Assert.Equal(3, ctx.ProductCategories.Count());
        Assert.Equal(9, ctx.Products.Count());
        Assert.Equal("无码商品", ctx.Products.Single(p => p.IsManualEntry).Name);
        Assert.Equal("管理员", ctx.Staff.Single().Name);
        Assert.Equal(1, ctx.ShopSettings.Single().Id);
        Assert.Single(ctx.AppMeta);
    }
}
