/*
 * Drives a checkout dialog for one session. Initialize must run first: it loads the session by id,
 * fills the header, keeps the rate and pause state, sets the end time to now and computes the room
 * charge, products and default cashier. Editing EndTime recomputes the elapsed text and room
 * charge through BillingCalculator, and Subtotal, DiscountAmount and Total are derived from those
 * values. Print sends the session with the current figures to the printer, and Complete checks the
 * session out and then raises RequestClose with true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Core.Services;
using Calvonix.Desktop.Services;
using System.Collections.ObjectModel;
using System.Windows;

namespace Calvonix.Desktop.ViewModels;

public partial class CheckoutViewModel : ObservableObject
{
    private readonly SessionService _sessions;
    private readonly StaffService _staff;
    private readonly PrintService _printer;
    private readonly DialogService _dlg;

    // Header
    [ObservableProperty] private string roomNumber = "";
    [ObservableProperty] private string roomTitle = "";
    [ObservableProperty] private string rateName = "";
    [ObservableProperty] private string customerName = "散客";
    /// <summary>
    /// Set to the current time in Initialize, which also uses it as the starting EndTime.
    /// </summary>
    [ObservableProperty] private DateTime maxAllowedEndTime = DateTime.Now;
    [ObservableProperty] private string elapsedText = "";

    // Editable times
    [ObservableProperty] private DateTime startTime;
    [ObservableProperty] private DateTime endTime;

    partial void OnEndTimeChanged(DateTime value) => RecomputeFromTimes();

    // Room charge — recomputed from the editable times (includes pauses).
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Subtotal))]
    [NotifyPropertyChangedFor(nameof(Total))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    private decimal roomCharge;

    // Product total — fixed by snapshot
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Subtotal))]
    [NotifyPropertyChangedFor(nameof(Total))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    private decimal productTotal;

    /// <summary>
    /// Room charge plus product total, before any discount or adjustment.
    /// </summary>
    public decimal Subtotal => RoomCharge + ProductTotal;

    // Discount (input 0–10, default 10 = no discount)
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    [NotifyPropertyChangedFor(nameof(Total))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    private decimal discountInput = 10m;

    /// <summary>
    /// Turns the 0–10 input into a factor: 8 gives 0.8, and 12 is clamped to 10, giving 1.
    /// </summary>
    public decimal DiscountMultiplier => Math.Clamp(DiscountInput, 0, 10m) / 10m;

    /// <summary>
    /// With Subtotal 123.45 and input 8 this is 123.45 × 0.2 = 24.69.
    /// </summary>
    public decimal DiscountAmount => Math.Round(Subtotal * (1m - DiscountMultiplier), 2);

    // Adjustment (手動調整額) — subtracted after discount (default 0).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total))]
    private decimal adjustment;

    // Final (應收金額)
    public decimal Total => Math.Round(Subtotal * DiscountMultiplier - Adjustment,
        2, MidpointRounding.AwayFromZero);

    // Cashier
    public ObservableCollection<Staff> CashierOptions { get; } = new();

    [ObservableProperty]
    private Staff? selectedCashier;

    public ObservableCollection<SessionProduct> Products { get; } = new();

    public CheckoutViewModel(SessionService sessions, StaffService staff,
                             PrintService printer, DialogService dlg)
    {
        _sessions = sessions;
        _staff = staff;
        _printer = printer;
        _dlg = dlg;
    }

    // ---- Init ----
    private int _sessionId;

    // Needed to recompute the room charge while the operator edits the times.
    private Rate? _rate;
    /// <summary>
    /// Pauses already recorded on the session; an open pause is added later, measured up to the
    /// chosen end time.
    /// </summary>
    private int _basePausedSeconds;
    private bool _sessionIsPaused;
    private DateTime? _sessionPausedAt;

    public void Initialize(int sessionId)
    {
        _sessionId = sessionId;
        var session = _sessions.GetById(sessionId);
        // An unknown id leaves every field at its previous or default value, but _sessionId is
        // still kept for later commands.
        if (session == null) return;

        RoomNumber = session.Room?.Number ?? "";
        var name = session.Room?.DisplayName ?? "";
        RoomTitle = string.IsNullOrWhiteSpace(name)
            ? RoomNumber
            : RoomNumber + " " + name;
        RateName = session.Rate?.Name ?? "";
        CustomerName = session.Customer?.Name ?? "散客";
        StartTime = session.StartTime;

        _rate = session.Rate;
        _basePausedSeconds = session.PausedSeconds;
        _sessionIsPaused = session.IsPaused;
        _sessionPausedAt = session.PausedAt;

        // The rate and pause fields above are set first because assigning EndTime triggers
        // RecomputeFromTimes. The explicit call still recomputes when EndTime keeps the same
        // value, since an unchanged value raises no change callback.
        MaxAllowedEndTime = DateTime.Now;
        EndTime = MaxAllowedEndTime;
        RecomputeFromTimes();

        Products.Clear();
        foreach (var p in session.Products) Products.Add(p);
        ProductTotal = session.Products.Sum(p => p.Subtotal);

        // Discount and adjustment start at their defaults (no discount / no adjustment).
        DiscountInput = 10m;
        Adjustment = 0m;

        // Cashiers
        CashierOptions.Clear();
        var staff = _staff.GetAll(activeOnly: true);
        foreach (var s in staff) CashierOptions.Add(s);
        // Prefers the session's own cashier, then a staff member with a fixed name, then the first
        // active staff member, and otherwise null.
        SelectedCashier = staff.FirstOrDefault(s => s.Id == session.CashierId)
                       ?? staff.FirstOrDefault(s => s.Name == "管理员")
                       ?? staff.FirstOrDefault();

        // Raised so the bindings reread these derived totals after loading.
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(Total));
    }

    private void RecomputeFromTimes()
    {
        try
        {
            // An end before the start is treated as the start, so elapsed time and charge never go
            // negative.
            var end = EndTime < StartTime ? StartTime : EndTime;

            var pausedSeconds = _basePausedSeconds;
            if (_sessionIsPaused && _sessionPausedAt.HasValue)
            {
                // If the session is still paused, time from the pause start to the end is added.
                // For example, 600 stored seconds with a pause open for five minutes gives 900.
                var currentPause =
                    (int)Math.Round((end - _sessionPausedAt.Value).TotalSeconds);
                if (currentPause > 0) pausedSeconds += currentPause;
            }

            ElapsedText = BillingCalculator.FormatElapsed(StartTime, end, pausedSeconds);

            // Without a rate the previous RoomCharge stays as it is.
            if (_rate != null)
            {
                RoomCharge = BillingCalculator.CalculateRoomCharge(
                    _rate, StartTime, end, pausedSeconds);
            }
        }
        catch
        {
            // ignore transient invalid date conversions
        }
    }

    // ---- Commands ----
    [RelayCommand]
    private void RoundDown()
    {
        // Keeps the discounted amount down to a multiple of ten. For example, 98.76 floors to 90,
        // so Adjustment becomes 8.76 and Total becomes 90.00.
        var target = Subtotal * DiscountMultiplier;
        var rounded = Math.Floor(target / 10m) * 10m;
        Adjustment = Math.Round(target - rounded, 2);
    }

    [RelayCommand]
    private void Print()
    {
        var session = _sessions.GetById(_sessionId);
        if (session == null) { _dlg.Warn("找不到会话。", "警告"); return; }
        // The reloaded session gets the on-screen charge and end time, so the receipt shows what
        // the operator sees.
        session.RoomCharge = RoomCharge;
        session.ProductTotal = ProductTotal;
        session.EndTime = EndTime;
        try
        {
            _printer.PrintReceipt(session, DiscountMultiplier, Adjustment, Total);
        }
        catch (Exception ex)
        {
            _dlg.Warn("打印失败：" + ex.Message, "警告");
        }
    }

    [RelayCommand]
    private void Complete()
    {
        // The multiplier is passed as the discount, not the raw 0–10 input.
        _sessions.Checkout(_sessionId, EndTime,
                           discount: DiscountMultiplier,
                           adjustment: Adjustment,
                           cashierId: SelectedCashier?.Id);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// Carries true after a completed checkout and false on cancel.
    /// </summary>
    public event Action<bool>? RequestClose;
}
