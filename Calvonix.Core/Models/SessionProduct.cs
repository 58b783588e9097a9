/*
 * One sold line of a session: ProductName and UnitPrice are copied at sale time, so later product
 * edits leave the bill unchanged, and Subtotal is stored alongside them.
 */
namespace Calvonix.Core.Models;

/// <summary>
/// 场次里的一行商品；名称与单价为售出时的快照。
/// </summary>
public class SessionProduct
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public Session Session { get; set; } = null!;
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string ProductName { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Subtotal { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.Now;
}
