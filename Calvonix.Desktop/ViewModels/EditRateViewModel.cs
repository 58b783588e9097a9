/*
 * Backs a rate-picking dialog. Initialize fills Rates and preselects one rate. Confirm or Cancel
 * then raise RequestClose with true or false, and the hosting window closes itself.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class EditRateViewModel : ObservableObject
{
    private readonly RateService _rates;
    private readonly DialogService _dlg;

    /// <summary>
    /// The hosting window subscribes to this event. Raising it with no subscriber does nothing.
    /// </summary>
    public event Action<bool>? RequestClose;

    public ObservableCollection<Rate> Rates { get; } = new();

    [ObservableProperty]
    private Rate? selectedRate;

    public EditRateViewModel(RateService rates, DialogService dlg)
    {
        _rates = rates;
        _dlg = dlg;
    }

    /// <summary>Loads the rates and preselects the one with
    /// <paramref name="currentRateId"/>, falling back to the first.</summary>
    public void Initialize(int currentRateId)
    {
        Rates.Clear();
        foreach (var r in _rates.GetAll(true))
            Rates.Add(r);

        // With currentRateId 5 and no rate 5 in the list, the first rate is chosen instead. With
        // an empty list the selection is null.
        SelectedRate = Rates.FirstOrDefault(r => r.Id == currentRateId)
            ?? Rates.FirstOrDefault();
    }

    [RelayCommand]
    private void Confirm()
    {
        // Without a selection the dialog warns and stays open, and no close request is raised.
        if (SelectedRate == null) { _dlg.Warn("请选择计费。", "警告"); return; }
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
