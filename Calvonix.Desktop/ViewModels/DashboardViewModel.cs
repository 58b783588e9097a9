/*
 * Shows one card for each active room together with that room's current session. Reload rebuilds
 * every card, and a timer refreshes elapsed times every 30 seconds while the view is shown. A card
 * click is routed by room status: idle rooms open a session dialog, active rooms navigate to an
 * ActiveRoomViewModel, and rooms awaiting cleaning can be confirmed back to idle. OnAppear and
 * OnDisappear start and stop the timer, so it ticks only between them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;
using Calvonix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Calvonix.Desktop.ViewModels;

public partial class DashboardViewModel : ObservableObject, IRefreshable
{
    private readonly RoomService _rooms;
    private readonly SessionService _sessions;
    private readonly NavigationService _nav;
    private readonly DialogService _dlg;
    /// <summary>
    /// DispatcherTimer raises Tick on the UI thread, so RefreshElapsed can update the bound cards
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public ObservableCollection<RoomCardViewModel> Cards { get; } = new();

    public DashboardViewModel(RoomService rooms, SessionService sessions,
        NavigationService nav, DialogService dlg)
    {
        _rooms = rooms;
        _sessions = sessions;
        _nav = nav;
        _dlg = dlg;

        // The timer is created stopped here, and OnAppear starts it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // A tick only updates elapsed times on the existing cards. A status change shows up only
        // after Reload.
        _timer.Tick += (_, _) => RefreshElapsed();
    }

    public void OnAppear()
    {
        Reload();
        _timer.Start();
    }

    public void OnDisappear()
    {
        _timer.Stop();
    }

    [RelayCommand]
    public void Reload()
    {
        // Cleanup runs before any session lookup, so the cards are built from the state left after
        // cleanup.
        _sessions.CleanupInconsistencies();
        Cards.Clear();
        foreach (var room in _rooms.GetAll().Where(r => r.IsActive))
        {
            var session = _sessions.GetActiveSessionForRoom(room.Id);
            // Each card gets OnCardClicked as a callback, so its clicks are routed back through
            // the status switch below.
            Cards.Add(new RoomCardViewModel(room, session, OnCardClicked));
        }
    }

    private void RefreshElapsed()
    {
        foreach (var card in Cards)
            card.RefreshElapsed();
    }

    private void OnCardClicked(RoomCardViewModel card)
    {
        // Any status not listed here is ignored.
        switch (card.Status)
        {
            case RoomStatus.Idle:
                ShowOpenSessionDialog(card.RoomId);
                break;
            case RoomStatus.Active:
                ShowActiveRoom(card.RoomId);
                break;
            case RoomStatus.AwaitingCleaning:
                if (_dlg.Confirm($"台桌 {card.RoomNumber} 已清洁完毕，标为空闲？", "确认"))
                {
                    // Reload follows so the card is rebuilt with the new status.
                    _rooms.SetStatus(card.RoomId, RoomStatus.Idle);
                    Reload();
                }
                break;
        }
    }

    /// <summary>Opens a standalone quick-sale dialog, then reloads the dashboard.</summary>
    [RelayCommand]
    private void OpenQuickSale()
    {
        // A fresh view model is resolved for each dialog and must be initialized before the dialog
        // is shown.
        var vm = App.Services.GetRequiredService<QuickSaleViewModel>();
        vm.Initialize();

        var dlg = new QuickSaleDialog
        {
            DataContext = vm,
            Owner = Application.Current.MainWindow,
        };
        vm.RequestClose += completed =>
        {
            dlg.DialogResult = completed;
            dlg.Close();
        };
        dlg.ShowDialog();

        // The dashboard reloads whatever the dialog result was, unlike ShowOpenSessionDialog,
        // which reloads only on a true result.
        Reload();
    }

    private void ShowOpenSessionDialog(int roomId)
    {
        var vm = App.Services.GetRequiredService<OpenSessionViewModel>();
        vm.Initialize(roomId);

        var dlg = new OpenSessionDialog
        {
            DataContext = vm,
            Owner = Application.Current.MainWindow,
        };
        vm.RequestClose += result =>
        {
            dlg.DialogResult = result;
            dlg.Close();
        };

        if (dlg.ShowDialog() == true)
            Reload();
    }

    private void ShowActiveRoom(int roomId)
    {
        var activeRoom = App.Services.GetRequiredService<ActiveRoomViewModel>();
        // The callback lets the active-room view return to the dashboard. It is set before
        // navigating.
        activeRoom.Initialize(roomId, () => _nav.NavigateTo<DashboardViewModel>("Dashboard"));
        _nav.NavigateTo(activeRoom, "ActiveRoom");
    }
}
