/*
 * Records one change to a product's stock: a signed Delta, the balance after it and a
 * StockMovementReason. SessionId links a session by key only, with no navigation property, and
 * CreatedAt defaults to local time at construction.
 */
namespace Calvonix.Core.Models;

public enum StockMovementReason
{
    Purchase = 0,
    Sale = 1,
    Refund = 2,
    Adjustment = 3,
    Initial = 4,
}

public class StockMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    /// <summary>变动量（正=入账，负=扣减）。</summary>
    public int Delta { get; set; }

    /// <summary>变动后余额快照，便于审计。</summary>
    public int BalanceAfter { get; set; }

    public StockMovementReason Reason { get; set; }

    /// <summary>备注（人工调整时填写）。</summary>
    public string? Note { get; set; }

    /// <summary>关联场次（销售/退换货时填写）。</summary>
    public int? SessionId { get; set; }

    public int? StaffId { get; set; }
    public Staff? Staff { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
