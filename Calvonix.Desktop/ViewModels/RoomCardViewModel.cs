/*
 * Turns a room and its optional session into what one card shows: labels, status text, elapsed
 * time, product spend and brushes. The constructor picks the colors once and fills the timer
 * texts. Callers re-run RefreshElapsed to advance the clock, while the colors stay as first
 * chosen. A click passes this card back through the constructor's callback.
 */
using Calvonix.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// Represents a single room card.
/// </summary>
public partial class RoomCardViewModel : ObservableObject
{
    private readonly Room _room;
    private readonly Session? _session;
    /// <summary>
    /// Invoked by the Click command with this instance, so one shared handler can tell which card
    /// was pressed.
    /// </summary>
    private readonly Action<RoomCardViewModel> _onClick;

    public int RoomId => _room.Id;
    public string RoomNumber => _room.Number;
    /// <summary>
    /// Shows only the number when DisplayName is null, empty or whitespace; otherwise number, a
    /// space, then the name.
    /// </summary>
    public string TitleText => string.IsNullOrWhiteSpace(_room.DisplayName)
        ? _room.Number
        : $"{_room.Number} {_room.DisplayName}";
    public string TypeLabel => _room.Type switch
    {
        RoomType.Mahjong  => "麻将",
        RoomType.Billiards => "桌球",
        _                 => "其他"
    };
    public RoomStatus Status => _room.Status;
    /// <summary>
    /// True when any product line exists, even if the subtotals add to zero; ApplyColors uses it to
    /// choose the spending palette.
    /// </summary>
    public bool HasSpending => _session != null && _session.Products.Any();

    public bool IsPaused => _session != null && !_session.IsClosed && _session.IsPaused;

    public string StatusLabel => Status switch
    {
        RoomStatus.Idle     => "空闲",
        RoomStatus.Active   => "营业中",
        RoomStatus.AwaitingCleaning => "待清洁",
        _                   => ""
    };

    public string PausedText => IsPaused ? " ⏸ 已暂停" : "";

    [ObservableProperty] private string elapsedText = "";
    [ObservableProperty] private string productTotalText = "";
    [ObservableProperty] private System.Windows.Media.Brush background = System.Windows.Media.Brushes.White;
    [ObservableProperty] private System.Windows.Media.Brush borderBrush = System.Windows.Media.Brushes.Gray;
    [ObservableProperty] private System.Windows.Media.Brush foreground = System.Windows.Media.Brushes.Black;

    public RoomCardViewModel(Room room, Session? session, Action<RoomCardViewModel> onClick)
    {
        _room = room;
        _session = session;
        _onClick = onClick;
        // ApplyColors is called only here, so a later status or spending change does not recolor
        // this card.
        ApplyColors();
        RefreshElapsed();
    }

    public void RefreshElapsed()
    {
        // Non-Active rooms and closed or missing sessions clear both texts.
        if (Status != RoomStatus.Active || _session == null || _session.IsClosed)
        {
            ElapsedText = "";
            ProductTotalText = "";
            return;
        }
        // While paused with a recorded PausedAt, the clock is frozen at that moment, so repeated
        // refreshes show the same time; paused without PausedAt falls back to the current time.
        var now = (_session.IsPaused && _session.PausedAt.HasValue) ? _session.PausedAt.Value : DateTime.Now;
        ElapsedText = BillingCalculator.FormatElapsed(_session.StartTime, now, _session.PausedSeconds);
        var prod = _session.Products.Sum(p => p.Subtotal);
        // The 0.## format drops trailing zeros: 30 shows as 30, 12.5 as 12.5, and 12.345 rounds to
        // 12.35; a total of zero or less hides the text.
        ProductTotalText = prod > 0 ? $"消费 ¥{prod:0.##}" : "";
    }

    private void ApplyColors()
    {
        var res = System.Windows.Application.Current.Resources;
        // Statuses outside these three keep the field defaults of white background, gray border
        // and black text.
        switch (Status)
        {
            case RoomStatus.Idle:
                Background = (System.Windows.Media.Brush)res["StatusIdleBrush"];
                BorderBrush = (System.Windows.Media.Brush)res["StatusIdleBorderBrush"];
                Foreground = System.Windows.Media.Brushes.Black;
                break;
            case RoomStatus.Active:
                // With product lines, the card uses the spending brushes and black text; without
                // any, the active brushes and white text.
                if (HasSpending)
                {
                    Background = (System.Windows.Media.Brush)res["StatusSpendingBrush"];
                    BorderBrush = (System.Windows.Media.Brush)res["StatusSpendingBorderBrush"];
                    Foreground = System.Windows.Media.Brushes.Black;
                }
                else
                {
                    Background = (System.Windows.Media.Brush)res["StatusActiveBrush"];
                    BorderBrush = (System.Windows.Media.Brush)res["StatusActiveBorderBrush"];
                    Foreground = System.Windows.Media.Brushes.White;
                }
                break;
            case RoomStatus.AwaitingCleaning:
                Background = (System.Windows.Media.Brush)res["StatusCleaningBrush"];
                BorderBrush = (System.Windows.Media.Brush)res["StatusCleaningBorderBrush"];
                Foreground = System.Windows.Media.Brushes.White;
                break;
        }
    }

    /// <summary>
    /// Generates ClickCommand for binding.
    /// </summary>
    [RelayCommand]
    private void Click() => _onClick(this);
}
