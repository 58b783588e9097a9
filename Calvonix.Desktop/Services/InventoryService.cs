/*
 * Two paths share the private Move step. OnSold and OnRefunded work inside a context the caller
 * owns and never save, so the stock change and its movement row commit together with the caller's
 * other changes. Purchase and AdjustTo go through Change, which opens, loads and saves its own
 * context. A product id that finds nothing reaches Move as null and is skipped.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

/// <summary>
/// 进销存：每次库存变动都写一条 StockMovement。只有 TrackInventory 的商品才记库存。
/// </summary>
public class InventoryService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public InventoryService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    /// <summary>售出扣减；写入调用方的 context，由调用方保存。</summary>
    public void OnSold(CalvonixDbContext db, int productId, int qty, int? sessionId)
        => Move(db, SessionLineProduct(db, productId), -qty, StockMovementReason.Sale, sessionId);

    /// <summary>退回加回；写入调用方的 context，由调用方保存。</summary>
    public void OnRefunded(CalvonixDbContext db, int productId, int qty, int? sessionId)
        => Move(db, SessionLineProduct(db, productId), qty, StockMovementReason.Refund, sessionId);

    /// <summary>场次商品行的库存商品；无码商品的行添加时不扣库存，所以增减、删除、撤销时也不动库存。</summary>
    private static Product? SessionLineProduct(CalvonixDbContext db, int productId)
        => db.Products.Find(productId) is { IsManualEntry: false } p ? p : null;

    /// <summary>
    /// The quantity is added as given, so buying 6 onto a stock of 4 leaves 10.
    /// </summary>
    public void Purchase(int productId, int qty, string? note, int? staffId)
        => Change(productId, _ => qty, StockMovementReason.Purchase, note, staffId);

    /// <summary>盘点：把库存改成 newQty，差额记为一条调整流水。</summary>
    public void AdjustTo(int productId, int newQty, string? note, int? staffId)
        => Change(productId, p => newQty - p.StockQuantity, StockMovementReason.Adjustment, note, staffId);

    public List<Product> GetTrackedProducts()
    {
        using var db = _dbf.CreateDbContext();
        return db.Products.Include(p => p.Category).Where(p => p.TrackInventory)
            .OrderBy(p => p.Category.DisplayOrder).ThenBy(p => p.DisplayOrder).ToList();
    }

    /// <summary>最近的流水，新的在前；productId 为 null 时取全部商品。</summary>
    public List<StockMovement> GetRecentMovements(int? productId, int take)
    {
        using var db = _dbf.CreateDbContext();
        return db.StockMovements.Include(m => m.Product)
            .Where(m => productId == null || m.ProductId == productId)
            .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id)
            .Take(take).ToList();
    }

    /// <summary>
    /// Throws when the product is gone. The delta is computed from the loaded stock, so AdjustTo
    /// with a stock of 12 and newQty 10 gives -2; for an untracked product Move returns early and
    /// SaveChanges writes nothing.
    /// </summary>
    private void Change(int productId, Func<Product, int> delta, StockMovementReason reason, string? note, int? staffId)
    {
        using var db = _dbf.CreateDbContext();
        var p = db.Products.Find(productId) ?? throw new InvalidOperationException("找不到该商品。");
        Move(db, p, delta(p), reason, null, note, staffId);
        db.SaveChanges();
    }

    private static void Move(CalvonixDbContext db, Product? p, int delta, StockMovementReason reason,
        int? sessionId, string? note = null, int? staffId = null)
    {
        if (p is null || !p.TrackInventory) return;
        // BalanceAfter is read after the change: selling 3 from a stock of 5 records delta -3 and
        // balance 2.
        p.StockQuantity += delta;
        db.StockMovements.Add(new StockMovement
        {
            ProductId = p.Id, Delta = delta, BalanceAfter = p.StockQuantity, Reason = reason,
            SessionId = sessionId, Note = note, StaffId = staffId,
        });
    }
}
