/*
 * Backs the screen for one room's running session: Initialize loads the room's active session,
 * builds the product category tabs and the list of ordered products, and a timer keeps the elapsed
 * time and projected charges current while the view is shown. Each command asks SessionService to
 * change the session, then re-reads the session by room id and refreshes the bound properties from
 * that fresh copy. The session object is only read here, never edited. Initialize must run before
 * OnAppear, and when no active session exists every method returns early. Leaving the screen goes
 * through the callback passed to Initialize, and every exit path stops the timer first.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Core.Services;
using Calvonix.Desktop.Services;
using Calvonix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Calvonix.Desktop.ViewModels;

public partial class ActiveRoomViewModel : ObservableObject, IRefreshable
{
    private readonly SessionService _sessions;
    private readonly ProductService _products;
    private readonly RoomService _rooms;
    private readonly DialogService _dlg;
    /// <summary>
    /// Ticks every 20 seconds, so the elapsed text and projected charge can lag by up to that long.
    /// It runs only between OnAppear and OnDisappear, or until the screen is left.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Snapshot of the active session, replaced by a fresh read after every write. Null means there
    /// is no active session, and every method then does nothing.
    /// </summary>
    private Session? _session;
    private Action? _returnToDashboard;

    // ── 頭部顯示 ──────────────────────────────────
    [ObservableProperty] private string roomNumber = "";
    [ObservableProperty] private string roomTitle = "";
    [ObservableProperty] private string rateName = "";
    /// <summary>
    /// Default label, also restored by Initialize when the session has no customer.
    /// </summary>
    [ObservableProperty] private string customerName = "散客";
    [ObservableProperty] private DateTime startTime;

    // ── 即時計時 ──────────────────────────────────
    [ObservableProperty] private string elapsedText = "";

    // ── 即時費用 ──────────────────────────────────
    [ObservableProperty] private decimal projectedRoomCharge;
    [ObservableProperty] private decimal productTotal;
    [ObservableProperty] private decimal projectedTotal;

    // ── 暫停狀態 ──────────────────────────────────
    [ObservableProperty] private bool isPaused;
    /// <summary>
    /// Kept in step with IsPaused by RefreshElapsed.
    /// </summary>
    [ObservableProperty] private string pauseLabel = "⏸ 暂停计时";

    // ── 商品分類與搜尋 ────────────────────────────
    public ObservableCollection<CategoryTabViewModel> CategoryTabs { get; } = new();

    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private CategoryTabViewModel? selectedCategoryTab;

    /// <summary>
    /// The filter is pushed to every tab, not only the selected one, so switching tabs keeps the
    /// current search.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        foreach (var tab in CategoryTabs)
            tab.ApplySearch(value);
    }

    // ── 已订商品清單 ───────────────────────────────
    public ObservableCollection<SessionProduct> SessionProducts { get; } = new();

    public ActiveRoomViewModel(
        SessionService sessions,
        ProductService products,
        RoomService rooms,
        DialogService dlg)
    {
        _sessions = sessions;
        _products = products;
        _rooms = rooms;
        _dlg = dlg;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _timer.Tick += (_, _) => RefreshElapsed();
    }

    /// <summary>
    /// If no session is found, the method warns and invokes the return callback before any header
    /// field is set, so values from a previously shown room remain.
    /// </summary>
    public void Initialize(int roomId, Action returnToDashboard)
    {
        _returnToDashboard = returnToDashboard;
        _session = _sessions.GetActiveSessionForRoom(roomId);

        if (_session == null)
        {
            _dlg.Warn("该台桌没有进行中的消费。", "警告");
            _returnToDashboard?.Invoke();
            return;
        }

        RoomNumber = _session.Room?.Number ?? "";
        // For example, number "A3" with display name "VIP" gives "A3 VIP", and a blank display
        // name gives just "A3".
        RoomTitle = string.IsNullOrWhiteSpace(_session.Room?.DisplayName)
            ? RoomNumber
            : $"{RoomNumber} {_session.Room!.DisplayName}";
        RateName = _session.Rate?.Name ?? "";
        CustomerName = _session.Customer?.Name ?? "散客";
        StartTime = _session.StartTime;

        // ── 建立分類 Tabs ──────────────────────────
        CategoryTabs.Clear();
        var cats = _products.GetCategoriesWithProducts(activeOnly: true);
        // The "all" tab lists active products from every category, ordered by category
        // DisplayOrder and then by product DisplayOrder.
        var allProducts = cats
            .SelectMany(c => c.Products.Where(p => p.IsActive))
            .OrderBy(p => p.Category.DisplayOrder).ThenBy(p => p.DisplayOrder)
            .ToList();

        CategoryTabs.Add(CategoryTabViewModel.ForAll(allProducts, AddProductFromCard));
        foreach (var cat in cats)
            CategoryTabs.Add(new CategoryTabViewModel(cat, AddProductFromCard));

        // The manual tab is added only when at least one manual-entry product exists. Those
        // products still also appear in the "all" tab and in their own category.
        var manualProducts = allProducts.Where(p => p.IsManualEntry).ToList();
        if (manualProducts.Count > 0)
            CategoryTabs.Add(CategoryTabViewModel.ForManual(manualProducts, AddProductFromCard));

        SelectedCategoryTab = CategoryTabs.FirstOrDefault();
        // Clears a search left over from the previous room. The generated setter runs
        // OnSearchTextChanged only when the value actually differs.
        SearchText = "";

        ReloadProducts();

        // Runs last so the pause state, elapsed text and charges all reflect the freshly loaded
        // session.
        RefreshElapsed();
    }

    public void OnAppear()
    {
        _timer.Start();
    }

    public void OnDisappear() => _timer.Stop();

    // ReloadProducts 不自行呼叫 RefreshElapsed，讓呼叫端決定要不要刷新計時
    private void ReloadProducts()
    {
        if (_session == null) return;
        // Re-reads the session so totals include the write that was just made. If the session has
        // ended elsewhere, _session becomes null and the list is left as it was.
        _session = _sessions.GetActiveSessionForRoom(_session.RoomId);
        if (_session == null) return;

        SessionProducts.Clear();
        foreach (var sp in _session.Products)
            SessionProducts.Add(sp);

        // For example, lines with subtotals 30 and 45 give a ProductTotal of 75.
        ProductTotal = _session.Products.Sum(p => p.Subtotal);
        RefreshCharges();
    }

    private void RefreshElapsed()
    {
        if (_session == null) return;

        IsPaused = _session.IsPaused;
        PauseLabel = IsPaused ? "▶ 恢复计时" : "⏸ 暂停计时";

        // While paused, the clock is frozen at PausedAt, so neither the elapsed time nor the room
        // charge grows. The accumulated PausedSeconds is passed along with the start time.
        var now = IsPaused && _session.PausedAt.HasValue ? _session.PausedAt.Value : DateTime.Now;
        ElapsedText = BillingCalculator.FormatElapsed(_session.StartTime, now, _session.PausedSeconds);
        RefreshCharges(now);
    }

    private void RefreshCharges()
    {
        // Uses the same instant rule as RefreshElapsed, based on the cached IsPaused value.
        var now = IsPaused && _session?.PausedAt is { } p ? p : DateTime.Now;
        RefreshCharges(now);
    }

    private void RefreshCharges(DateTime now)
    {
        // Without a rate, the projected values keep whatever they held before.
        if (_session == null || _session.Rate == null) return;
        ProjectedRoomCharge = BillingCalculator.CalculateRoomCharge(_session.Rate, _session.StartTime, now, _session.PausedSeconds);
        // For example, a room charge of 120 plus products of 75 gives 195.
        ProjectedTotal = ProjectedRoomCharge + ProductTotal;
    }

    // ── 點擊商品卡：一鍵添加 ──────────────────────
    private void AddProductFromCard(Product p)
    {
        // Callback given to every tab. A normal product adds a quantity of 1, while a manual-entry
        // product first asks for its price and quantity.
        if (_session == null) return;

        if (p.IsManualEntry)
        {
            var vm = App.Services.GetRequiredService<ManualEntryViewModel>();
            vm.Initialize(p.Name);
            var dialog = new ManualEntryDialog
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.MainWindow
            };
            // Setting DialogResult closes the modal dialog, and ShowDialog then returns that
            // value. Only an OK result writes the line.
            vm.RequestClose += ok => { dialog.DialogResult = ok; dialog.Close(); };
            if (dialog.ShowDialog() == true)
            {
                _sessions.AddManualSessionProduct(_session.Id, p.Id, p.Name, vm.UnitPrice, vm.Quantity);
                ReloadProducts();
            }
            return;
        }

        _sessions.AddProductToSession(_session.Id, p.Id, 1);
        ReloadProducts();
    }

    // ── 已订商品操作 ──────────────────────────────
    [RelayCommand]
    private void RemoveProduct(SessionProduct sp)
    {
        // Guards against a null command parameter from the binding.
        if (sp == null) return;
        if (!_dlg.Confirm($"移除 {sp.ProductName}？", "确认")) return;
        _sessions.RemoveSessionProduct(sp.Id);
        ReloadProducts();
    }

    [RelayCommand]
    private void IncreaseQuantity(SessionProduct sp)
    {
        if (sp == null) return;
        // Steps by one. What happens when the quantity reaches zero is left to SessionService.
        _sessions.AdjustSessionProductQuantity(sp.Id, 1);
        ReloadProducts();
    }

    [RelayCommand]
    private void DecreaseQuantity(SessionProduct sp)
    {
        if (sp == null) return;
        _sessions.AdjustSessionProductQuantity(sp.Id, -1);
        ReloadProducts();
    }

    // ── 暫停 / 恢復 ──────────────────────────────
    [RelayCommand]
    private void TogglePause()
    {
        if (_session == null) return;
        // The choice is made from the cached snapshot's IsPaused value, which decides whether to
        // pause or resume.
        if (_session.IsPaused)
            _sessions.ResumeSession(_session.Id);
        else
            _sessions.PauseSession(_session.Id);
        // If this read returns null, RefreshElapsed returns early and the screen keeps its old
        // values.
        _session = _sessions.GetActiveSessionForRoom(_session.RoomId);
        RefreshElapsed();
    }

    // ── 編輯計費方案 ──────────────────────────────
    [RelayCommand]
    private void EditRate()
    {
        if (_session == null) return;

        var vm = App.Services.GetRequiredService<EditRateViewModel>();
        // The dialog opens with the current rate preselected. Cancelling, or closing with no
        // selection, changes nothing.
        vm.Initialize(_session.RateId);

        var dialog = new EditRateDialog { DataContext = vm, Owner = System.Windows.Application.Current.MainWindow };
        vm.RequestClose += ok => { dialog.DialogResult = ok; dialog.Close(); };
        if (dialog.ShowDialog() != true) return;
        if (vm.SelectedRate == null) return;

        // On failure, the old snapshot and display are kept.
        if (!_sessions.UpdateRate(_session.Id, vm.SelectedRate.Id))
        {
            _dlg.Warn("切换失败。", "警告");
            return;
        }
        _session = _sessions.GetActiveSessionForRoom(_session.RoomId);
        if (_session != null)
        {
            // RateName is set here because RefreshElapsed does not touch it. RefreshElapsed then
            // recomputes the charge with the new rate.
            RateName = _session.Rate?.Name ?? "";
            RefreshElapsed();
        }
    }

    // ── 修改開台時间 ──────────────────────────────
    [RelayCommand]
    private void EditStartTime()
    {
        if (_session == null) return;

        // Built directly rather than from the service container, and seeded with the current start
        // time.
        var vm = new EditStartTimeViewModel(_dlg) { NewStartTime = _session.StartTime };
        var dialog = new EditStartTimeDialog { DataContext = vm, Owner = System.Windows.Application.Current.MainWindow };
        vm.RequestClose += ok => { dialog.DialogResult = ok; dialog.Close(); };
        if (dialog.ShowDialog() != true) return;

        if (!_sessions.UpdateStartTime(_session.Id, vm.NewStartTime))
        {
            _dlg.Warn("修改失败。", "警告");
            return;
        }

        _session = _sessions.GetActiveSessionForRoom(_session.RoomId);
        if (_session != null)
        {
            // Elapsed time and charge are recomputed from the new start by RefreshElapsed.
            StartTime = _session.StartTime;
            RefreshElapsed();
        }
    }

    // ── 打開結帳視窗 ──────────────────────────────
    // 結帳成功後才回 Dashboard；取消則回到原本 ActiveRoom
    [RelayCommand]
    private void Checkout()
    {
        if (_session == null) return;

        var vm = App.Services.GetRequiredService<CheckoutViewModel>();
        vm.Initialize(_session.Id);

        var dialog = new CheckoutDialog { DataContext = vm, Owner = System.Windows.Application.Current.MainWindow };
        vm.RequestClose += completed => { dialog.DialogResult = completed; dialog.Close(); };
        if (dialog.ShowDialog() == true)
        {
            // The timer is stopped before the callback so it cannot tick for a session that has
            // been checked out.
            _timer.Stop();
            _returnToDashboard?.Invoke();
        }
    }

    // 取消開台：直接詢問確認
    [RelayCommand]
    private void CancelSession()
    {
        if (_session == null) return;
        // Both the confirmation and the cancellation are irreversible from this screen. After
        // cancelling, the method leaves just as checkout does.
        if (!_dlg.Confirm("撤销开台（清除本次消费记录）？", "确认")) return;

        _sessions.CancelSession(_session.Id);
        _timer.Stop();
        _returnToDashboard?.Invoke();
    }

    [RelayCommand]
    private void BackToDashboard()
    {
        // Only leaves the screen, and the session keeps running. OnAppear restarts the timer when
        // the view is shown again.
        _timer.Stop();
        _returnToDashboard?.Invoke();
    }
}
