/*
 * Drives the product management page with two parallel editors, one for categories and one for
 * products. Picking an item in a list copies it into a separate editing object bound to the form;
 * Save writes that copy through ProductService, reloads both lists and reselects the saved item by
 * id. With the matching IsEditingExisting flag false, Save adds a new row instead of updating.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// 商品管理 ViewModel：分类与商品的列表 / 编辑 / 增删。库存数量在库存页调整。
/// </summary>
public partial class ProductsManagementViewModel : ObservableObject, IRefreshable
{
    private readonly ProductService _products;
    private readonly DialogService _dlg;

    public ObservableCollection<ProductCategory> Categories { get; } = new();
    public ObservableCollection<Product> Products { get; } = new();

    [ObservableProperty] private ProductCategory? selectedCategory;
    [ObservableProperty] private ProductCategory editingCategory = EmptyCategory();
    /// <summary>
    /// Set true only when a listed category is picked, and it decides between update and add on
    /// save.
    /// </summary>
    [ObservableProperty] private bool isEditingExistingCategory;   // false = 新建

    [ObservableProperty] private Product? selectedProduct;
    [ObservableProperty] private Product editingProduct = EmptyProduct();
    [ObservableProperty] private bool isEditingExistingProduct;    // false = 新建

    public ProductsManagementViewModel(ProductService products, DialogService dlg)
    {
        _products = products;
        _dlg = dlg;
    }

    /// <summary>
    /// Each time the page is shown the lists are read afresh and both forms are cleared.
    /// </summary>
    public void OnAppear() => Reload();

    private static ProductCategory EmptyCategory() => new() { Name = "", IsActive = true };
    private static Product EmptyProduct() => new() { Name = "", IsActive = true };

    /// <summary>
    /// Clearing the forms here resets both IsEditing flags, which is why the save commands reselect
    /// the item afterwards.
    /// </summary>
    private void Reload()
    {
        Categories.Clear();
        foreach (var c in _products.GetCategories()) Categories.Add(c);
        Products.Clear();
        foreach (var p in _products.GetAllProducts()) Products.Add(p);
        ClearCategoryForm();
        ClearProductForm();
    }

    // ── 分类 ──────────────────────────────────
    partial void OnSelectedCategoryChanged(ProductCategory? value)
    {
        if (value is null) { ClearCategoryForm(); return; }
        // Edit a copy, so the listed category stays unchanged until Save.
        EditingCategory = new ProductCategory
        {
            Id = value.Id,
            Name = value.Name,
            DisplayOrder = value.DisplayOrder,
            IsActive = value.IsActive
        };
        IsEditingExistingCategory = true;
    }

    [RelayCommand]
    private void NewCategory()
    {
        // Setting the selection to null clears the form through OnSelectedCategoryChanged only
        // when the value changes; the explicit clear covers a selection that was already null.
        SelectedCategory = null;
        ClearCategoryForm();
    }

    [RelayCommand]
    private void SaveCategory()
    {
        // A name of only spaces counts as empty.
        if (string.IsNullOrWhiteSpace(EditingCategory.Name))
        {
            _dlg.Warn("请输入分类名称。");
            return;
        }
        try
        {
            if (IsEditingExistingCategory) _products.UpdateCategory(EditingCategory);
            else _products.AddCategory(EditingCategory);
        }
        catch (Exception ex)
        {
            // Category names are unique, so a duplicate fails here.
            _dlg.Warn("保存失败：" + ex.GetBaseException().Message);
            return;
        }
        // Reload replaces EditingCategory, so the id is read beforehand.
        int savedId = EditingCategory.Id;
        Reload();
        // If no loaded category has the saved id, the selection stays empty and the form stays
        // blank.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == savedId);
    }

    [RelayCommand]
    private void DeleteCategory()
    {
        if (SelectedCategory is null) return;
        if (!_dlg.Confirm($"确定删除分类 {SelectedCategory.Name}？")) return;
        // When the service refuses without a reason, the generic failure text is shown; the lists
        // are reloaded only after a successful delete.
        if (!_products.TryDeleteCategory(SelectedCategory.Id, out var reason))
        {
            _dlg.Warn(reason ?? "删除失败");
            return;
        }
        Reload();
    }

    private void ClearCategoryForm()
    {
        EditingCategory = EmptyCategory();
        IsEditingExistingCategory = false;
    }

    // ── 商品 ──────────────────────────────────
    partial void OnSelectedProductChanged(Product? value)
    {
        if (value is null) { ClearProductForm(); return; }
        // UpdateProduct writes every column, so the copy keeps them all.
        EditingProduct = new Product
        {
            Id = value.Id,
            Name = value.Name,
            Price = value.Price,
            CategoryId = value.CategoryId,
            DisplayOrder = value.DisplayOrder,
            IsActive = value.IsActive,
            IsManualEntry = value.IsManualEntry,
            TrackInventory = value.TrackInventory,
            StockQuantity = value.StockQuantity,
            LowStockThreshold = value.LowStockThreshold
        };
        IsEditingExistingProduct = true;
    }

    [RelayCommand]
    private void NewProduct()
    {
        SelectedProduct = null;
        ClearProductForm();
    }

    [RelayCommand]
    private void SaveProduct()
    {
        if (string.IsNullOrWhiteSpace(EditingProduct.Name))
        {
            _dlg.Warn("请输入商品名称。");
            return;
        }
        // A price of 0 is accepted; only negatives are refused.
        if (EditingProduct.Price < 0)
        {
            _dlg.Warn("价格不能为负。");
            return;
        }
        // The category must be among the loaded ones; a new product keeps CategoryId 0 until one
        // is chosen.
        if (Categories.All(c => c.Id != EditingProduct.CategoryId))
        {
            _dlg.Warn("请选择分类。");
            return;
        }

        if (IsEditingExistingProduct) _products.UpdateProduct(EditingProduct);
        else _products.AddProduct(EditingProduct);

        int savedId = EditingProduct.Id;
        Reload();
        // Reselecting loads the saved product back into the form as an existing product, ready for
        // further edits.
        SelectedProduct = Products.FirstOrDefault(p => p.Id == savedId);
    }

    [RelayCommand]
    private void DeleteProduct()
    {
        if (SelectedProduct is null) return;
        if (!_dlg.Confirm($"确定删除商品 {SelectedProduct.Name}？")) return;
        if (!_products.TryDeleteProduct(SelectedProduct.Id, out var reason))
        {
            _dlg.Warn(reason ?? "删除失败");
            return;
        }
        Reload();
    }

    private void ClearProductForm()
    {
        EditingProduct = EmptyProduct();
        IsEditingExistingProduct = false;
    }
}
