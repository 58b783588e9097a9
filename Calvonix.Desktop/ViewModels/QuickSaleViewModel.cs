/*
 * Runs a retail checkout window in which products are sold straight into a session, with no room
 * charge and no timing. Initialize must run first. It creates a quick-sale session whose id every
 * later command uses, builds the category tabs and cashier choices, and resets the pricing inputs.
 * Each cart change goes through SessionService, and then ReloadCart reads the session again, so
 * CartItems and ProductTotal always mirror stored data. The pricing properties are computed from
 * ProductTotal, DiscountInput and Adjustment, and Complete or Cancel ends the window through
 * RequestClose.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Calvonix.Desktop.ViewModels;

// 零售：直接销售商品，不开包厢/台球桌，无计时计费。
public partial class QuickSaleViewModel : ObservableObject
{
    private readonly SessionService _sessions;
    private readonly ProductService _products;
    private readonly StaffService _staff;
    private readonly PrintService _printer;
    private readonly DialogService _dlg;
    /// <summary>
    /// Holds the default 0 until Initialize assigns the id of the newly created session.
    /// </summary>
    private int _sessionId;

    // ── 商品目录 ─────────────────────────────────────────────
    public ObservableCollection<CategoryTabViewModel> CategoryTabs { get; } = new();

    // ── 购物车 ───────────────────────────────────────────────
    public ObservableCollection<SessionProduct> CartItems { get; } = new();

    [ObservableProperty] private CategoryTabViewModel? selectedCategoryTab;
    [ObservableProperty] private Staff? selectedCashier;

    public ObservableCollection<Staff> CashierOptions { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    [NotifyPropertyChangedFor(nameof(Total))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    private decimal productTotal;

    /// <summary>
    /// Uses a 0–10 scale, so 8 means paying 80%. Out-of-range values are kept here and only clamped
    /// in DiscountMultiplier.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    [NotifyPropertyChangedFor(nameof(Total))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    private decimal discountInput = 10m;   // 折扣倍数，10 = 不打折

    /// <summary>
    /// Subtracted after the discount, so a positive value lowers Total. It has no effect on
    /// DiscountAmount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total))]
    private decimal adjustment;

    /// <summary>小计 = 商品总额（零售无房费）。</summary>
    public decimal Subtotal => ProductTotal;

    /// <summary>折扣倍数（clamp 0~10）/ 10。</summary>
    public decimal DiscountMultiplier =>
        Math.Clamp(DiscountInput, 0m, 10m) / 10m;

    /// <summary>折扣金额（展示用）= 小计 × (1 - 折扣倍数)。</summary>
    public decimal DiscountAmount =>
        Math.Round(Subtotal * (1m - DiscountMultiplier), 2);

    /// <summary>最终应收 = 小计 × 折扣倍数 - 调整，保留两位小数。</summary>
    public decimal Total =>
        Math.Round(Subtotal * DiscountMultiplier - Adjustment, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Raised with true after checkout and with false after cancel, and the owning view decides how
    /// to close.
    /// </summary>
    public event Action<bool>? RequestClose;

    public QuickSaleViewModel(SessionService sessions, ProductService products,
                              StaffService staff, PrintService printer, DialogService dlg)
    {
        _sessions = sessions; _products = products; _staff = staff;
        _printer = printer; _dlg = dlg;
    }

    public void Initialize()
    {
        // Each call creates a new session, and the cart, print, checkout and cancel commands all
        // act on this id.
        _sessionId = _sessions.CreateQuickSale();

        CategoryTabs.Clear();
        var categories = _products.GetCategoriesWithProducts(true);
        // Keeps only active products, ordered by category order and then by product order, to feed
        // the combined tab.
        var all = categories.SelectMany(c => c.Products.Where(p => p.IsActive))
                            .OrderBy(p => p.Category.DisplayOrder)
                            .ThenBy(p => p.DisplayOrder)
                            .ToList();
        var manual = all.Where(p => p.IsManualEntry).ToList();

        // Tab order is the combined tab, then one tab per category, then a manual-entry tab that
        // is added only when such products exist.
        CategoryTabs.Add(CategoryTabViewModel.ForAll(all, AddProductFromCard));
        foreach (var cat in categories)
            CategoryTabs.Add(new CategoryTabViewModel(cat, AddProductFromCard));
        if (manual.Count > 0)
            CategoryTabs.Add(CategoryTabViewModel.ForManual(manual, AddProductFromCard));

        SelectedCategoryTab = CategoryTabs.FirstOrDefault();
        // The toolkit setter raises the change only when the value differs, so the filter is
        // reapplied only if earlier text was non-empty.
        SearchText = "";

        CashierOptions.Clear();
        var staffs = _staff.GetAll(true);
        foreach (var s in staffs) CashierOptions.Add(s);
        // Prefers the staff member named 管理员, otherwise the first in the list, and null when there
        // is no staff.
        SelectedCashier = staffs.FirstOrDefault(x => x.Name == "管理员") ?? staffs.FirstOrDefault();

        DiscountInput = 10m;
        Adjustment = 0;

        ReloadCart();
    }

    private void ReloadCart()
    {
        var session = _sessions.GetById(_sessionId);
        CartItems.Clear();
        // A missing session leaves an empty cart and a total of zero.
        if (session == null) { ProductTotal = 0; return; }
        foreach (var sp in session.Products) CartItems.Add(sp);
        // Setting ProductTotal also raises change notifications for Subtotal, Total and
        // DiscountAmount.
        ProductTotal = session.Products.Sum(p => p.Subtotal);
    }

    private void AddProductFromCard(Product p)
    {
        // Manual-entry products ask for a price and quantity in a modal dialog, and nothing is
        // added unless it returns true.
        if (p.IsManualEntry)
        {
            var vm = App.Services.GetRequiredService<ManualEntryViewModel>();
            vm.Initialize(p.Name);
            var view = new Views.ManualEntryDialog
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.MainWindow
            };
            // The dialog's view model closes the window through this handler, and DialogResult
            // becomes the value that ShowDialog returns.
            vm.RequestClose += ok => { view.DialogResult = ok; view.Close(); };
            if (view.ShowDialog() == true)
            {
                _sessions.AddManualSessionProduct(_sessionId, p.Id, p.Name, vm.UnitPrice, vm.Quantity);
                ReloadCart();
            }
        }
        else
        {
            // Ordinary products add one unit per click.
            _sessions.AddProductToSession(_sessionId, p.Id, 1);
            ReloadCart();
        }
    }

    [RelayCommand]
    private void IncreaseQuantity(SessionProduct sp)
    {
        if (sp == null) return;
        _sessions.AdjustSessionProductQuantity(sp.Id, 1);
        ReloadCart();
    }

    [RelayCommand]
    private void DecreaseQuantity(SessionProduct sp)
    {
        if (sp == null) return;
        _sessions.AdjustSessionProductQuantity(sp.Id, -1);
        ReloadCart();
    }

    [RelayCommand]
    private void RemoveProduct(SessionProduct sp)
    {
        if (sp == null) return;
        // Nothing is removed unless the user confirms.
        if (!_dlg.Confirm($"移除 {sp.ProductName}？", "确认")) return;
        _sessions.RemoveSessionProduct(sp.Id);
        ReloadCart();
    }

    /// <summary>一键调整到末尾为整十数（最终价 = 原始总 - 调整，如原始 99 → 调整 9 → 90）。</summary>
    [RelayCommand]
    private void RoundDown()
    {
        // For example, Subtotal 108 with DiscountInput 9 gives 97.2 here, target 90 and Adjustment
        // 7.2, so Total becomes 90.
        var original = Subtotal * DiscountMultiplier;
        var target = Math.Floor(original / 10m) * 10m;   // 调整后为整十数，如 99 → 90
        Adjustment = Math.Round(original - target, 2);   // 调整 = 原始总 - 整十数
    }

    [ObservableProperty] private string searchText = "";

    partial void OnSearchTextChanged(string value)
    {
        // Every tab is filtered with the same text, including tabs that are not selected.
        foreach (var tab in CategoryTabs) tab.ApplySearch(value);
    }

    [RelayCommand]
    private void Print()
    {
        var session = _sessions.GetById(_sessionId);
        if (session == null) { _dlg.Warn("找不到会话。", "警告"); return; }
        // These values are set on the loaded object so the receipt shows them. A printer exception
        // is shown as a warning instead of being thrown on.
        session.ProductTotal = ProductTotal;
        session.RoomCharge = 0;          // 零售无房费
        session.EndTime = DateTime.Now;
        try { _printer.PrintReceipt(session, DiscountMultiplier, Adjustment, Total); }
        catch (Exception ex) { _dlg.Warn("打印失败：" + ex.Message, "警告"); }
    }

    [RelayCommand]
    private void Complete()
    {
        // Checkout receives the multiplier and the adjustment rather than Total, and the cashier
        // id may be null.
        if (CartItems.Count == 0) { _dlg.Warn("购物车为空。", "警告"); return; }
        _sessions.Checkout(_sessionId, DateTime.Now, DiscountMultiplier, Adjustment,
                           SelectedCashier?.Id);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // A confirmation is asked only when the cart has items, so an empty sale is cancelled at
        // once.
        if (CartItems.Count > 0 && !_dlg.Confirm("撤销零售（清空购物车）？", "确认"))
            return;
        _sessions.CancelSession(_sessionId);
        RequestClose?.Invoke(false);
    }
}
