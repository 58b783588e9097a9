/*
 * Maps the domain model onto an EF Core context, with one DbSet per entity, money columns fixed at
 * decimal(10,2), and foreign keys with explicit delete rules plus unique and lookup indexes. The
 * delete rules fall into three groups. Required links from sessions and sale lines to rooms, rates
 * and products are restricted. Optional links to customers, staff and a room's default rate are
 * set to null. Child rows (sale lines, session events, stock movements) are deleted with their
 * parent.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;

namespace Calvonix.Data;

public class CalvonixDbContext : DbContext
{
    public CalvonixDbContext(DbContextOptions<CalvonixDbContext> options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access rather than holding a field, so all of
    /// them share the context's single change tracker.
    /// </summary>
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<Rate> Rates => Set<Rate>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<SessionProduct> SessionProducts => Set<SessionProduct>();
    public DbSet<ShopSettings> ShopSettings => Set<ShopSettings>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Staff> Staff => Set<Staff>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<SessionEvent> SessionEvents => Set<SessionEvent>();
    public DbSet<AppMeta> AppMeta => Set<AppMeta>();

    protected override void OnModelCreating(ModelBuilder mb)
    {
        // 金额全部 decimal(10,2)
        mb.Entity<Rate>().Property(r => r.BasePrice).HasPrecision(10, 2);
        mb.Entity<Rate>().Property(r => r.OvertimePerHour).HasPrecision(10, 2);
        mb.Entity<Rate>().Property(r => r.TimeBandRate).HasPrecision(10, 2);
        mb.Entity<Product>().Property(p => p.Price).HasPrecision(10, 2);
        mb.Entity<Session>().Property(s => s.RoomCharge).HasPrecision(10, 2);
        mb.Entity<Session>().Property(s => s.ProductTotal).HasPrecision(10, 2);
        mb.Entity<Session>().Property(s => s.Total).HasPrecision(10, 2);
        mb.Entity<SessionProduct>().Property(p => p.UnitPrice).HasPrecision(10, 2);
        mb.Entity<SessionProduct>().Property(p => p.Subtotal).HasPrecision(10, 2);

        // WithMany() with no argument means Rate has no collection of rooms; deleting a rate
        // clears DefaultRateId on its rooms.
        mb.Entity<Room>().HasOne(r => r.DefaultRate).WithMany().HasForeignKey(r => r.DefaultRateId).OnDelete(DeleteBehavior.SetNull);
        // Restrict makes deleting a category that still has products fail when changes are saved.
        mb.Entity<Product>().HasOne(p => p.Category).WithMany(c => c.Products).HasForeignKey(p => p.CategoryId).OnDelete(DeleteBehavior.Restrict);
        mb.Entity<Session>().HasOne(s => s.Room).WithMany().HasForeignKey(s => s.RoomId).OnDelete(DeleteBehavior.Restrict);
        mb.Entity<Session>().HasOne(s => s.Rate).WithMany().HasForeignKey(s => s.RateId).OnDelete(DeleteBehavior.Restrict);
        mb.Entity<Session>().HasOne(s => s.Customer).WithMany().HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<Session>().HasOne(s => s.Cashier).WithMany().HasForeignKey(s => s.CashierId).OnDelete(DeleteBehavior.SetNull);
        // Deleting a session removes its sale lines with it.
        mb.Entity<SessionProduct>().HasOne(sp => sp.Session).WithMany(s => s.Products).HasForeignKey(sp => sp.SessionId).OnDelete(DeleteBehavior.Cascade);
        // Because of this Restrict, a product with any sale line cannot be deleted, so the
        // stock-movement cascade below only applies to products that were never sold.
        mb.Entity<SessionProduct>().HasOne(sp => sp.Product).WithMany().HasForeignKey(sp => sp.ProductId).OnDelete(DeleteBehavior.Restrict);

        // The initializer finds the retail room by Number, and this unique index keeps that lookup
        // to at most one row.
        mb.Entity<Room>().HasIndex(r => r.Number).IsUnique();
        mb.Entity<ProductCategory>().HasIndex(c => c.Name).IsUnique();

        // 进销存
        mb.Entity<StockMovement>().HasOne(m => m.Product).WithMany().HasForeignKey(m => m.ProductId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<StockMovement>().HasOne(m => m.Staff).WithMany().HasForeignKey(m => m.StaffId).OnDelete(DeleteBehavior.SetNull);
        // Separate indexes support filtering movements by product and by time range.
        mb.Entity<StockMovement>().HasIndex(m => m.ProductId);
        mb.Entity<StockMovement>().HasIndex(m => m.CreatedAt);

        mb.Entity<SessionEvent>().HasOne(e => e.Session).WithMany().HasForeignKey(e => e.SessionId).OnDelete(DeleteBehavior.Cascade);
        mb.Entity<SessionEvent>().HasOne(e => e.Staff).WithMany().HasForeignKey(e => e.StaffId).OnDelete(DeleteBehavior.SetNull);
        mb.Entity<SessionEvent>().HasIndex(e => e.SessionId);
    }
}
