/*
 * Lists stock-tracked products as StockRow entries with a computed status, along with recent stock
 * movements. It lets the user record a purchase or set a counted quantity for the selected row.
 * Both actions validate the form, call InventoryService, reload everything, and then reselect the
 * same product by Id, because Reload replaces every row object. Selecting a row resets both forms
 * and seeds the count field with that row's current stock.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// 一行库存，对应一个 Product 外加计算好的状态。
/// </summary>
public class StockRow
{
    public int    Id              { get; }
    public string Name            { get; }
    public string CategoryName    { get; }
    public int    Stock           { get; }
    public int?   Threshold       { get; }
    public string StatusText      { get; }
    public Brush  StatusBrush     { get; }

    /// <summary>
    /// Out of stock is checked first, so stock 0 with threshold 5 shows 缺货, not 低库存. Stock 3 with
    /// threshold 5 shows low, and a null threshold never gives low.
    /// </summary>
    public StockRow(Product p)
    {
        Id           = p.Id;
        Name         = p.Name;
        CategoryName = p.Category?.Name ?? "";
        Stock        = p.StockQuantity;
        Threshold    = p.LowStockThreshold;

        if (Stock <= 0)
        {
            StatusText  = "缺货";
            StatusBrush = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
        }
        else if (Threshold is { } th && Stock <= th)
        {
            StatusText  = "低库存";
            StatusBrush = new SolidColorBrush(Color.FromRgb(0xF9, 0xA8, 0x25));
        }
        else
        {
            StatusText  = "正常";
            StatusBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
        }
        // Freezing makes the brush immutable, so WPF can share it and skip change tracking.
        StatusBrush.Freeze();
    }
}

/// <summary>
/// 库存管理。
/// <para>
/// 数据流：上方表格拉取全部跟踪库存的商品 → 选中一行填进下方两个表单 →
/// 通过 InventoryService 落库 → Reload 全表 + 选回原商品。
/// </para>
/// </summary>
public partial class InventoryManagementViewModel : ObservableObject, IRefreshable
{
    private readonly InventoryService _inv;
    private readonly DialogService    _dlg;

    public ObservableCollection<StockRow>      Rows          { get; } = [];
    public ObservableCollection<StockMovement> RecentMovements { get; } = [];

    [ObservableProperty] private StockRow? selectedRow;

    [ObservableProperty] private int    purchaseQty   = 1;
    [ObservableProperty] private string purchaseNote  = "";
    [ObservableProperty] private int    adjustNewQty;
    [ObservableProperty] private string adjustNote    = "";

    public InventoryManagementViewModel(InventoryService inv, DialogService dlg)
    {
        _inv = inv;
        _dlg = dlg;
    }

    public void OnAppear() => Reload();

    [RelayCommand]
    private void Reload()
    {
        Rows.Clear();
        foreach (var p in _inv.GetTrackedProducts())
            Rows.Add(new StockRow(p));

        RecentMovements.Clear();
        foreach (var m in _inv.GetRecentMovements(null, 50))
            RecentMovements.Add(m);
    }

    [RelayCommand]
    private void Purchase()
    {
        if (SelectedRow is null)        { _dlg.Warn("请先在上方表格选择一个商品。", "警告"); return; }
        if (PurchaseQty <= 0)           { _dlg.Warn("进货数量必须为正。", "警告");            return; }
        // The Id is captured before Reload, because Reload clears Rows and the current StockRow
        // instance will no longer be in the collection.
        var keepId = SelectedRow.Id;
        // Any exception from the service is shown as a warning and leaves the grid and selection
        // untouched.
        try
        {
            _inv.Purchase(keepId, PurchaseQty, PurchaseNote, null);
        }
        catch (Exception ex) { _dlg.Warn(ex.Message, "警告"); return; }

        Reload();
        // Reselecting by Id fires OnSelectedRowChanged, so the forms reset and the count field
        // picks up the new stock. If the product is no longer listed, the selection becomes null.
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keepId);
    }

    [RelayCommand]
    private void Adjust()
    {
        if (SelectedRow is null)           { _dlg.Warn("请先在上方表格选择一个商品。", "警告"); return; }
        if (AdjustNewQty < 0)               { _dlg.Warn("盘点后库存不能为负。", "警告");         return; }
        if (AdjustNewQty == SelectedRow.Stock) return;  // 不变直接退出，避免产生 delta=0 的噪声流水
        var keepId = SelectedRow.Id;
        try
        {
            _inv.AdjustTo(keepId, AdjustNewQty, AdjustNote, null);
        }
        catch (Exception ex) { _dlg.Warn(ex.Message, "警告"); return; }

        Reload();
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keepId);
    }

    partial void OnSelectedRowChanged(StockRow? value)
    {
        // A null selection leaves the form values as they are.
        if (value is null) return;
        // 选中新行时把两个表单重置成合理默认值（当前库存作起点等），
        // 避免上一行残留的进货数量/盘点值带到下一行造成误操作。
        PurchaseQty  = 1;
        PurchaseNote = "";
        AdjustNewQty = value.Stock;
        AdjustNote   = "";
    }
}
