/*
 * Record of one room occupancy, tying together a room, a rate and optionally a customer and a
 * cashier. StartTime, EndTime and PausedSeconds are the inputs that BillingCalculator takes as
 * start, end and pausedSeconds. Discount defaults to 1m rather than 0, and Products starts as an
 * empty list of line items.
 */
namespace Calvonix.Core.Models;

public class Session
{
    public int Id { get; set; }
    public int RoomId { get; set; }
    public Room Room { get; set; } = null!;
    public int RateId { get; set; }
    public Rate Rate { get; set; } = null!;
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? CashierId { get; set; }
    public Staff? Cashier { get; set; }

    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    public decimal RoomCharge { get; set; }
    public decimal ProductTotal { get; set; }
    public decimal Discount { get; set; } = 1m;
    public decimal Adjustment { get; set; }
    public decimal Total { get; set; }
    public bool IsClosed { get; set; }

    public bool IsQuickSale { get; set; }
    public bool IsPaused { get; set; }
    public DateTime? PausedAt { get; set; }
    public int PausedSeconds { get; set; }

    public List<SessionProduct> Products { get; set; } = new();
}
