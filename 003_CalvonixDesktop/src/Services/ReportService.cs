using Calvonix.Data;
using Microsoft.EntityFrameworkCore;

namespace Calvonix.Desktop.Services;

public class ReportService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public ReportService(IDbContextFactory<CalvonixDbContext> dbf) { _dbf = dbf; }

    public ReportSummary GetSummary(DateTime from, DateTime to)
    {
        using var c = _dbf.CreateDbContext();
        var q = c.Sessions
            .Include(s=>s.Room)
            .Include(s=>s.Products)
            .Where(s=>s.IsClosed && s.EndTime!=null && s.EndTime>=from && s.EndTime<to)
            .ToList();
        // Grouping by RoomId as well keeps rooms that share a number apart, and a missing Room
        // shows as "?".
        var byRoom = q.GroupBy(s=>new{s.RoomId, RoomNumber = s.Room?.Number ?? "?"})
            .Select(g=>new RoomRow{
                RoomNumber=g.Key.RoomNumber,
                SessionCount=g.Count(),
                RoomCharge=g.Sum(x=>x.RoomCharge),
                ProductTotal=g.Sum(x=>x.ProductTotal),
                Total=g.Sum(x=>x.Total) })
            .OrderByDescending(r=>r.Total).ToList();
        var bySession = q.OrderByDescending(s=>s.EndTime).Select(s=>{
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
        // Product lines are grouped by name alone, so the same name across sessions or rooms sums
        // into one row.
        var byProduct = q.SelectMany(s=>s.Products)
            .GroupBy(p=>p.ProductName)
            .Select(g=>new ProductRow{ ProductName=g.Key, Quantity=g.Sum(x=>x.Quantity), Revenue=g.Sum(x=>x.Subtotal) })
            .OrderByDescending(p=>p.Revenue).ToList();
        return new ReportSummary{
            From=from, To=to, SessionCount=q.Count,
            RoomChargeTotal=q.Sum(s=>s.RoomCharge),
            ProductTotal=q.Sum(s=>s.ProductTotal),
            GrossTotal=q.Sum(s=>s.RoomCharge+s.ProductTotal),
            NetTotal=q.Sum(s=>s.Total),
            ByRoom=byRoom, BySession=bySession, ByProduct=byProduct };
    }
}
