/*
 * Backs a start-time dialog: NewStartTime starts at the moment the view model is created, and
 * Confirm or Cancel raise RequestClose with true or false for the owning view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class EditStartTimeViewModel : ObservableObject
{
    private readonly DialogService _dlg;

    [ObservableProperty] private DateTime newStartTime = DateTime.Now;

    public event Action<bool>? RequestClose;

    public EditStartTimeViewModel(DialogService dlg) { _dlg = dlg; }

    [RelayCommand] private void Confirm() => RequestClose?.Invoke(true);
    [RelayCommand] private void Cancel()  => RequestClose?.Invoke(false);
}
