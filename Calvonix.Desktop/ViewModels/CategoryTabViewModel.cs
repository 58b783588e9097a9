/*
 * Builds one tab of product tiles, either from a category or from a given product list, and
 * reorders the tiles in place when a search query is applied. Each tile records its insertion
 * position as OriginalIndex, and ApplySearch uses it to restore the base order behind the
 * highlighted matches. Every tile shares the add callback passed in.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Linq; using Calvonix.Core.Models;
namespace Calvonix.Desktop.ViewModels { public class CategoryTabViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject { private readonly Action<Product> _onAdd; public string Header { get; } public ObservableCollection<ProductTileViewModel> Items { get; } = new();
public CategoryTabViewModel(ProductCategory cat, Action<Product> onAdd) { Header = cat.Name; _onAdd = onAdd;
    // Only active products are kept, sorted by DisplayOrder, so OriginalIndex numbers this
    // filtered order from 0.
    int idx = 0; foreach (var p in cat.Products.Where(p => p.IsActive).OrderBy(p => p.DisplayOrder)) Items.Add(new ProductTileViewModel(p, onAdd) { OriginalIndex = idx++ });
}
private CategoryTabViewModel(string header, Action<Product> onAdd) { Header = header; _onAdd = onAdd; }
/// <summary>
/// The products are taken unfiltered, in the order given.
/// </summary>
public static CategoryTabViewModel ForAll(IEnumerable<Product> allProducts, Action<Product> onAdd)
{ var vm = new CategoryTabViewModel("全部商品", onAdd); int idx = 0; foreach (var p in allProducts) vm.Items.Add(new ProductTileViewModel(p, onAdd) { OriginalIndex = idx++ }); return vm; }
public static CategoryTabViewModel ForManual(IEnumerable<Product> manualProducts, Action<Product> onAdd)
{ var vm = new CategoryTabViewModel("无码商品", onAdd); int idx = 0; foreach (var p in manualProducts) vm.Items.Add(new ProductTileViewModel(p, onAdd) { OriginalIndex = idx++ }); return vm; }
public void ApplySearch(string query)
{ var q = (query ?? "").Trim();
    // An empty or whitespace query clears every highlight, which brings back the original order.
    foreach (var i in Items) i.IsHighlighted = !string.IsNullOrEmpty(q) && i.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
    var sorted = Items.OrderByDescending(i => i.IsHighlighted).ThenBy(i => i.OriginalIndex).ToList();
    // Moving items in place keeps the same tile objects; for A,B,C with only C matching, sorted is
    // C,A,B, and C moves from 2 to 0.
    for (int i = 0; i < sorted.Count; i++) { int cur = Items.IndexOf(sorted[i]); if (cur != i) Items.Move(cur, i); }    
}
} }
