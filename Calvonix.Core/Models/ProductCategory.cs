/*
 * Product category; DisplayOrder sorts categories, and Products holds the items that point back
 * through CategoryId.
 */
namespace Calvonix.Core.Models;

/// <summary>
/// 商品分类。
/// </summary>
public class ProductCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public List<Product> Products { get; set; } = new();
}
