/*
 * Customer CRUD where each call opens its own short-lived context from the factory, so returned
 * entities are detached and changes reach the database only through Add, Update or Delete.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

public class CustomerService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public CustomerService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    public List<Customer> GetAll(bool activeOnly = false)
    {
        using var db = _dbf.CreateDbContext();
        // With activeOnly false the filter is always true and every customer is returned; the list
        // is sorted by name either way.
        return db.Customers.Where(c => !activeOnly || c.IsActive).OrderBy(c => c.Name).ToList();
    }
    public void Add(Customer c) { using var db = _dbf.CreateDbContext(); db.Customers.Add(c); db.SaveChanges(); }
    public void Update(Customer c) { using var db = _dbf.CreateDbContext(); db.Customers.Update(c); db.SaveChanges(); }
    /// <summary>
    /// Past sessions keep their bills; the database clears their CustomerId.
    /// </summary>
    public void Delete(int id)
    {
        using var db = _dbf.CreateDbContext();
        var c = db.Customers.Find(id);
        if (c != null) { db.Customers.Remove(c); db.SaveChanges(); }
    }
}
