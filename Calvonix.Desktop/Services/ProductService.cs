/*
 * Provides product-category and product lookups, edits and deletes. Every method opens its own
 * short-lived context from the factory, does one query or save, and disposes it, so returned
 * entities are not tracked afterwards. Update methods therefore attach the passed object and mark
 * all of its fields modified. Deletes are refused while other rows still reference the item.
 */
using Microsoft.EntityFrameworkCore;
using Calvonix.Core.Models;
using Calvonix.Data;

namespace Calvonix.Desktop.Services;

public class ProductService
{
    private readonly IDbContextFactory<CalvonixDbContext> _dbf;
    public ProductService(IDbContextFactory<CalvonixDbContext> dbf) => _dbf = dbf;

    public List<ProductCategory> GetCategoriesWithProducts(bool activeOnly = true)
    {
        using var db = _dbf.CreateDbContext();
        // The filtered Include decides which products fill each category: when activeOnly is true
        // only active products load; when false, the condition is true for every product, so all
        // of them load.
        var q = db.ProductCategories.Include(c => c.Products.Where(p => !activeOnly || p.IsActive)).AsQueryable();
        // Category filtering is separate from product filtering, so an inactive category is
        // dropped only in active-only mode.
        if (activeOnly) q = q.Where(c => c.IsActive);
        return q.OrderBy(c => c.DisplayOrder).ToList();
    }
    public List<ProductCategory> GetCategories()
    {
        using var db = _dbf.CreateDbContext();
        return db.ProductCategories.OrderBy(c => c.DisplayOrder).ToList();
    }
    public List<Product> GetAllProducts()
    {
        using var db = _dbf.CreateDbContext();
        // Sorts by the category's order first, then by the product's own order inside each
        // category.
        return db.Products.Include(p => p.Category).OrderBy(p => p.Category.DisplayOrder).ThenBy(p => p.DisplayOrder).ToList();
    }
    public void AddCategory(ProductCategory c) { using var db = _dbf.CreateDbContext(); db.ProductCategories.Add(c); db.SaveChanges(); }
    public void UpdateCategory(ProductCategory c) { using var db = _dbf.CreateDbContext(); db.ProductCategories.Update(c); db.SaveChanges(); }
    public bool TryDeleteCategory(int id, out string err)
    {
        err = null;
        using var db = _dbf.CreateDbContext();
        // Any product in the category blocks the delete, including deactivated ones.
        if (db.Products.Any(p => p.CategoryId == id)) { err = "该分类下还有商品，不能删除。"; return false; }
        // An unknown id still returns true with no error.
        var c = db.ProductCategories.Find(id); if (c != null) { db.ProductCategories.Remove(c); db.SaveChanges(); }
        return true;
    }
    public void AddProduct(Product p) { using var db = _dbf.CreateDbContext(); db.Products.Add(p); db.SaveChanges(); }
    public void UpdateProduct(Product p) { using var db = _dbf.CreateDbContext(); db.Products.Update(p); db.SaveChanges(); }
    public bool TryDeleteProduct(int id, out string err)
    {
        err = null;
        using var db = _dbf.CreateDbContext();
        // Any past consumption record blocks deletion; the message suggests deactivating the
        // product instead.
        if (db.SessionProducts.Any(sp => sp.ProductId == id)) { err = "该商品已有历史消费记录，不能删除。可改为停用。"; return false; }
        var p = db.Products.Find(id); if (p != null) { db.Products.Remove(p); db.SaveChanges(); }
        return true;
    }
}
