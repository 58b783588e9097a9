/*
 * Turns one session snapshot into a read-only bill detail view. The constructor copies the room,
 * customer, cashier, rate, times, amounts, products and optional events into get-only properties
 * and collections. Nothing afterwards refreshes them from the session. The discount amount is
 * derived from the pre-discount sum and the multiplier. Quick sales show a dash for elapsed time
 * and get their own window title.
 */
using Calvonix.Core.Models;
using Calvonix.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// 账单明细只读 VM —— 呈现单个 Session 的计时 / 产品 / 折扣等。
///
/// 不继承 ObservableValidator：纯展示，没有用户输入框。
/// 用一份 session 快照构造，整面板数据用此快照（不会反向更新）。
/// </summary>
public class SessionDetailViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string RoomTitle { get; }
    public string CustomerName { get; }
    public string CashierName { get; }
    public string RateName { get; }
    public DateTime StartTime { get; }
    public DateTime EndTime { get; }
    public string ElapsedText { get; }
    public ObservableCollection<SessionProduct> Products { get; } = new();
    public ObservableCollection<SessionEvent> Events { get; } = new();
    /// <summary>
    /// HasEvents raises no change notification of its own, so a binding sees Events as it stood
    /// once the constructor filled it.
    /// </summary>
    public bool HasEvents => Events.Count > 0;

    /// <summary>房费。</summary>
    public decimal RoomCharge { get; }

    /// <summary>产品合计。</summary>
    public decimal ProductTotal { get; }

    /// <summary>折扣系数（1.0=无）；= Session.Discount。</summary>
    public decimal DiscountMultiplier { get; }

    /// <summary>由折扣造成的金额，= (RoomCharge+ProductTotal) − (RoomCharge+ProductTotal) × 折扣系数。</summary>
    public decimal DiscountAmount { get; }

    /// <summary>手工调整。</summary>
    public decimal Adjustment { get; }

    /// <summary>最终应收。</summary>
    public decimal Total { get; }

    public bool IsQuickSale { get; }

    /// <summary>窗口标题：零售显示「零售明细」，其余显示「账单明细 — {房间}」。</summary>
    public string TitleText { get; }

    public SessionDetailViewModel(Session s, IEnumerable<SessionEvent>? events = null)
    {
        if (events != null)
            foreach (var e in events) Events.Add(e);
        // A room with a display name gives "Number DisplayName", a room without one gives just
        // Number, and no room gives "?".
        RoomTitle = !string.IsNullOrWhiteSpace(s.Room?.DisplayName)
            ? $"{s.Room!.Number} {s.Room!.DisplayName}"
            : s.Room?.Number ?? "?";
        CustomerName = s.Customer?.Name ?? "散客";
        CashierName = s.Cashier?.Name ?? "（未记录）";
        RateName = s.Rate?.Name ?? "";
        StartTime = s.StartTime;
        // An unset EndTime falls back to StartTime, so the elapsed text measures up to the start
        // rather than to the current time.
        EndTime = s.EndTime ?? s.StartTime;
        ElapsedText = s.IsQuickSale ? "—" : BillingCalculator.FormatElapsed(s.StartTime, EndTime, s.PausedSeconds);
        RoomCharge = s.RoomCharge;
        ProductTotal = s.ProductTotal;
        DiscountMultiplier = s.Discount;
        var preDiscount = s.RoomCharge + s.ProductTotal;
        // Example: room 80 plus products 20 gives 100. With a multiplier of 0.9 that is 100 − 90 =
        // 10.00, rounded to two decimals.
        DiscountAmount   = Math.Round(preDiscount - preDiscount * s.Discount, 2);
        Adjustment       = s.Adjustment;
        // Total is taken from the session as stored, not recomputed from the charge, discount and
        // adjustment shown above.
        Total            = s.Total;
        IsQuickSale      = s.IsQuickSale;
        TitleText        = s.IsQuickSale ? "零售明细" : $"账单明细 — {RoomTitle}";
        foreach (var p in s.Products) Products.Add(p);
    }
}
