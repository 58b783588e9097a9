/*
 * Sellable item tied to one category through CategoryId, sorted within it by DisplayOrder; the
 * stock fields matter only to code that checks TrackInventory.
 */
namespace Calvonix.Core.Models;

/// <summary>
/// 商品。
/// </summary>
public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int CategoryId { get; set; }
    public ProductCategory Category { get; set; } = null!;
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>无码商品：单价在添加时手动输入。</summary>
    public bool IsManualEntry { get; set; }

    /// <summary>是否跟踪库存。</summary>
    public bool TrackInventory { get; set; }
    public int StockQuantity { get; set; }

    /// <summary>低库存提醒阈值；null 表示不提醒。</summary>
    public int? LowStockThreshold { get; set; }
}
