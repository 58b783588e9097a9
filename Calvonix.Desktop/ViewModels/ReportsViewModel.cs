/*
 * Shows sales summaries for a chosen period and opens the details of a single session. Each
 * Select/Apply command sets Period and then calls Reload. Reload turns Period into a date range
 * and label through ResolveRange, asks ReportService for the summary, copies its totals into
 * observable properties and refills the three row collections. OnAppear also reloads. Clicking a
 * session row loads the session and its events from SessionService and shows them in a modal
 * dialog owned by the main window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// 报表页：在「今日 / 本周 / 本月 / 自定义 日期范围」之间查看营销汇总。
/// </summary>
public partial class ReportsViewModel : ObservableObject, IRefreshable
{
    private readonly ReportService _reports;
    private readonly SessionService _sessions;
    private readonly DialogService _dlg;

    /// <summary>当前选中的快捷周期。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsToday))]
    [NotifyPropertyChangedFor(nameof(IsWeek))]
    [NotifyPropertyChangedFor(nameof(IsMonth))]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private ReportPeriod period;

    /// <summary>
    /// These flags are recomputed from Period, and the NotifyPropertyChangedFor attributes on the
    /// period field raise change events for all four whenever Period is set.
    /// </summary>
    public bool IsToday => Period == ReportPeriod.Today;
    public bool IsWeek => Period == ReportPeriod.Week;
    public bool IsMonth => Period == ReportPeriod.Month;
    public bool IsCustom => Period == ReportPeriod.Custom;

    /// <summary>
    /// The custom dates take effect only when ApplyCustom runs, since that command sets Period to
    /// Custom and reloads.
    /// </summary>
    [ObservableProperty] private DateTime customFrom = DateTime.Today;
    [ObservableProperty] private DateTime customTo = DateTime.Today;
    [ObservableProperty] private string rangeText = "";

    // 汇总区
    [ObservableProperty] private int sessionCount;
    [ObservableProperty] private decimal grossTotal;
    [ObservableProperty] private decimal netTotal;
    [ObservableProperty] private decimal roomChargeTotal;
    [ObservableProperty] private decimal productTotal;
    [ObservableProperty] private decimal discountTotal;

    /// <summary>
    /// These collections are read-only references that are refilled in place, so bindings stay
    /// attached across reloads.
    /// </summary>
    public ObservableCollection<RoomRow> ByRoom { get; } = new();
    public ObservableCollection<SessionRow> BySession { get; } = new();
    public ObservableCollection<ProductRow> ByProduct { get; } = new();

    public ReportsViewModel(ReportService reports, SessionService sessions, DialogService dlg)
    {
        _reports = reports;
        _sessions = sessions;
        _dlg = dlg;
    }

    /// <summary>单击场次明细行：打开场次明细弹窗。</summary>
    [RelayCommand]
    private void ShowSessionDetail(SessionRow? row)
    {
        // A null row, such as an empty selection, is ignored. A session id that no longer resolves
        // shows a warning instead of an empty dialog.
        if (row == null) return;
        var session = _sessions.GetById(row.SessionId);
        if (session == null)
        {
            _dlg.Warn("找不到该结账记录。", "警告");
            return;
        }
        var events = _sessions.GetSessionEvents(row.SessionId);
        var vm = new SessionDetailViewModel(session, events);
        new Views.SessionDetailDialog
        {
            DataContext = vm,
            Owner = Application.Current.MainWindow
        }.ShowDialog();
    }

    public void OnAppear() => Reload();

    [RelayCommand]
    private void SelectToday()
    {
        Period = ReportPeriod.Today;
        Reload();
    }

    [RelayCommand]
    private void SelectWeek()
    {
        Period = ReportPeriod.Week;
        Reload();
    }

    [RelayCommand]
    private void SelectMonth()
    {
        Period = ReportPeriod.Month;
        Reload();
    }

    [RelayCommand]
    private void ApplyCustom()
    {
        // Choosing Custom reads CustomFrom and CustomTo inside ResolveRange, so editing the dates
        // alone does not refresh the totals.
        Period = ReportPeriod.Custom;
        Reload();
    }

    [RelayCommand]
    private void Reload()
    {
        var (from, to, text) = ResolveRange();
        var sum = _reports.GetSummary(from, to);

        // Every summary field is overwritten on each reload, so no value from the previous period
        // is kept.
        RangeText = text;
        SessionCount = sum.SessionCount;
        GrossTotal = sum.GrossTotal;
        NetTotal = sum.NetTotal;
        RoomChargeTotal = sum.RoomChargeTotal;
        ProductTotal = sum.ProductTotal;
        DiscountTotal = sum.DiscountTotal;

        // Each list is cleared and then refilled, so the rows match the new summary exactly and
        // nothing is duplicated on repeated reloads.
        ByRoom.Clear();
        foreach (var r in sum.ByRoom) ByRoom.Add(r);
        BySession.Clear();
        foreach (var r in sum.BySession) BySession.Add(r);
        ByProduct.Clear();
        foreach (var r in sum.ByProduct) ByProduct.Add(r);
    }

    /// <summary>
    /// Returns a start day, an end that is the day after the last included day, and a display
    /// label.
    /// </summary>
    private (DateTime from, DateTime to, string text) ResolveRange()
    {
        var today = DateTime.Today;
        switch (Period)
        {
            case ReportPeriod.Today:
                // For example, on 2024-05-10 this gives from 05-10 and to 05-11, so only one
                // calendar day is covered.
                return (today, today.AddDays(1), $"今日 ({today:yyyy-MM-dd})");
            case ReportPeriod.Week:
            {
                // 本周：以周一作为一周的开始(中国习惯)。
                var offset = ((int)today.DayOfWeek + 6) % 7;
                // offset is the number of days back to Monday. Sunday has DayOfWeek 0, so (0+6)%7
                // gives 6. Wednesday has 3, which gives 2.
                var from = today.AddDays(-offset);
                var to = from.AddDays(7);
                return (from, to,
                    $"本周 ({from:MM-dd} ~ {to.AddDays(-1):MM-dd})");
            }
            case ReportPeriod.Month:
            {
                var from = new DateTime(today.Year, today.Month, 1);
                // AddMonths rolls over correctly at year end, so December 1 yields January 1 of
                // the next year.
                var to = from.AddMonths(1);
                return (from, to, $"本月 ({from:yyyy-MM})");
            }
            case ReportPeriod.Custom:
            {
                var from = CustomFrom.Date;
                // Dates are truncated to midnight and the end is pushed one day forward, so the
                // CustomTo day is included in full. If CustomFrom is later than CustomTo, the
                // range is passed on unchanged.
                var to = CustomTo.Date.AddDays(1);
                return (from, to, $"自定义 ({CustomFrom:yyyy-MM-dd} ~ {CustomTo:yyyy-MM-dd})");
            }
            default:
                // Any other Period value falls back to today's range with an empty label.
                return (today, today.AddDays(1), "");
        }
    }
}
