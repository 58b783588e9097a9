/*
 * Drives a dialog that opens a session on one room. Initialize must run first: it stores the room
 * id, fills the rate and customer lists and picks defaults. Confirm then passes the room, the
 * selected rate, the start time and an optional customer to the session service before raising
 * RequestClose with true. Cancel raises false and opens nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class OpenSessionViewModel : ObservableObject
{
    private readonly RoomService _rooms;
    private readonly RateService _rates;
    private readonly CustomerService _customers;
    private readonly SessionService _sessions;
    private readonly DialogService _dlg;

    /// <summary>
    /// Set only by Initialize; Confirm uses it even when the room lookup returned nothing.
    /// </summary>
    private int _roomId;

    [ObservableProperty]
    private string roomNumber = "";

    public ObservableCollection<Rate> Rates { get; } = new();
    public ObservableCollection<Customer> Customers { get; } = new();

    [ObservableProperty]
    private Rate? selectedRate;

    [ObservableProperty]
    private Customer? selectedCustomer;

    [ObservableProperty]
    private DateTime startTime = DateTime.Now;

    public event Action<bool>? RequestClose;

    public OpenSessionViewModel(
        RoomService rooms,
        RateService rates,
        CustomerService customers,
        SessionService sessions,
        DialogService dlg)
    {
        _rooms = rooms;
        _rates = rates;
        _customers = customers;
        _sessions = sessions;
        _dlg = dlg;
    }

    public void Initialize(int roomId)
    {
        _roomId = roomId;
        var room = _rooms.Get(roomId);
        RoomNumber = room?.Number ?? "";

        Rates.Clear();
        foreach (var r in _rates.GetAll(activeOnly: false)) Rates.Add(r);
        // The rate matching the room's default is chosen first. If none matches or the room was
        // not found, the first listed rate is used, so the selection is null only when the list is
        // empty.
        SelectedRate = Rates.FirstOrDefault(r => r.Id == room?.DefaultRateId) ?? Rates.FirstOrDefault();

        Customers.Clear();
        foreach (var c in _customers.GetAll(activeOnly: false)) Customers.Add(c);
        SelectedCustomer = null;

        StartTime = DateTime.Now;
    }

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedRate is null)
        {
            _dlg.Warn("请选择价格。", "警告");
            return;
        }
        _sessions.OpenSession(_roomId, SelectedRate.Id, StartTime, SelectedCustomer?.Id);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void ClearCustomer() => SelectedCustomer = null;

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
