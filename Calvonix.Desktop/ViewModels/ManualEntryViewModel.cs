/*
 * Collects a label, unit price and quantity for an item entered by hand and reports the outcome
 * through RequestClose: Initialize resets the fields, Confirm checks price and quantity before
 * raising true, and Cancel raises false.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class ManualEntryViewModel : ObservableObject
{
    private readonly DialogService _dlg;

    [ObservableProperty]
    private string productLabel = "无码商品";

    [ObservableProperty]
    private decimal unitPrice;

    [ObservableProperty]
    private int quantity = 1;

    public event Action<bool>? RequestClose;

    public ManualEntryViewModel(DialogService dlg)
    {
        _dlg = dlg;
    }

    public void Initialize(string productLabel)
    {
        ProductLabel = string.IsNullOrEmpty(productLabel) ? "无码商品" : productLabel;
        UnitPrice = 0;
        Quantity = 1;
    }

    [RelayCommand]
    private void Confirm()
    {
        // A price of zero passes and only a negative one is rejected; a rejected entry shows a
        // warning and leaves the dialog open.
        if (UnitPrice < 0)
        {
            _dlg.Warn("单价不能为负。", "警告");
            return;
        }
        if (Quantity <= 0)
        {
            _dlg.Warn("数量必须大于 0。", "警告");
            return;
        }
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
