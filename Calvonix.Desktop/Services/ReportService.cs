/*
 * Builds a sales report for a time window from closed sessions read through Entity Framework Core.
 * GetSummary queries the matching sessions once. It then derives the grand totals and the
 * per-room, per-session and per-product rows from that one in-memory list, so every breakdown
 * covers the same sessions. The result is plain data classes that hold no link to the database
 * context.
 */
using Calvonix.Data;
using Microsoft.EntityFrameworkCore;

namespace Calvonix.Desktop.Services;

public class ReportService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public ReportService(IDbContextFactory<CalvonixDbContext> dbf) { _dbf = dbf; }

    public ReportSummary GetSummary(DateTime from, DateTime to)
    {
        // Each call uses its own context, which is disposed on return; the returned rows are built
        // from already loaded data.
        using var c = _dbf.CreateDbContext();
        // The window is half-open, so a session ending exactly at to is left out and back-to-back
        // windows never count it twice. Room and Products are loaded eagerly because the code
        // below reads them after the query has run.
        var q = c.Sessions
            .Include(s=>s.Room)
            .Include(s=>s.Products)
            .Where(s=>s.IsClosed && s.EndTime!=null && s.EndTime>=from && s.EndTime<to)
            .ToList();
        // Grouping on RoomId keeps rooms that share a number apart; a session with no loaded room
        // is shown as "?".
        var byRoom = q.GroupBy(s=>new{s.RoomId, RoomNumber = s.Room?.Number ?? "?"})
            .Select(g=>new RoomRow{
                RoomNumber=g.Key.RoomNumber,
                SessionCount=g.Count(),
                RoomCharge=g.Sum(x=>x.RoomCharge),
                ProductTotal=g.Sum(x=>x.ProductTotal),
                Total=g.Sum(x=>x.Total) })
            .OrderByDescending(r=>r.Total).ToList();
        var bySession = q.OrderByDescending(s=>s.EndTime).Select(s=>{
            // Discount works as a multiplier on gross. Room charge 100 plus products 50 with
            // Discount 0.8 gives 150 - 120 = 30 off. Adjustment is not part of this amount.
            var gross = s.RoomCharge + s.ProductTotal;
            return new SessionRow{
                SessionId = s.Id,
                RoomNumber = s.Room?.Number ?? "?",
                RoomTitle = string.IsNullOrWhiteSpace(s.Room?.DisplayName)
                    ? (s.Room?.Number ?? "?")
                    : (s.Room!.Number + " " + s.Room.DisplayName),
                EndTime = s.EndTime ?? s.StartTime,
                RoomCharge = s.RoomCharge,
                ProductTotal = s.ProductTotal,
                Discount = s.Discount,
                DiscountAmount = Math.Round(gross - gross * s.Discount, 2),
                Adjustment = s.Adjustment,
                Total = s.Total,
                IsQuickSale = s.IsQuickSale
            };
        }).ToList();
        // Lines are merged by product name across all sessions, so different products that share a
        // name fall into one row.
        var byProduct = q.SelectMany(s=>s.Products)
            .GroupBy(p=>p.ProductName)
            .Select(g=>new ProductRow{ ProductName=g.Key, Quantity=g.Sum(x=>x.Quantity), Revenue=g.Sum(x=>x.Subtotal) })
            .OrderByDescending(p=>p.Revenue).ToList();
        // DiscountTotal adds up the rounded per-session amounts rather than recomputing a discount
        // from the grand totals.
        return new ReportSummary{
            From=from, To=to, SessionCount=q.Count,
            RoomChargeTotal=q.Sum(s=>s.RoomCharge),
            ProductTotal=q.Sum(s=>s.ProductTotal),
            GrossTotal=q.Sum(s=>s.RoomCharge+s.ProductTotal),
            NetTotal=q.Sum(s=>s.Total),
            DiscountTotal=bySession.Sum(s=>s.DiscountAmount),
            ByRoom=byRoom, BySession=bySession, ByProduct=byProduct };
    }
}

/// <summary>
/// The lists are sorted by net total, end time and revenue, largest or newest first.
/// </summary>
public class ReportSummary
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int SessionCount { get; set; }
    public decimal RoomChargeTotal { get; set; }
    public decimal ProductTotal { get; set; }
    /// <summary>折前合计（台费 + 商品）。</summary>
    public decimal GrossTotal { get; set; }
    /// <summary>实收合计。</summary>
    public decimal NetTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public List<RoomRow> ByRoom { get; set; } = new();
    public List<SessionRow> BySession { get; set; } = new();
    public List<ProductRow> ByProduct { get; set; } = new();
}

public class RoomRow
{
    public string RoomNumber { get; set; } = "";
    public int SessionCount { get; set; }
    public decimal RoomCharge { get; set; }
    public decimal ProductTotal { get; set; }
    public decimal Total { get; set; }
}

public class SessionRow
{
    public int SessionId { get; set; }
    public string RoomNumber { get; set; } = "";
    public string RoomTitle { get; set; } = "";
    public DateTime EndTime { get; set; }
    public decimal RoomCharge { get; set; }
    public decimal ProductTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Adjustment { get; set; }
    public decimal Total { get; set; }
    public bool IsQuickSale { get; set; }
}

public class ProductRow
{
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal Revenue { get; set; }
}
