/*
 * Backs a rate list and its edit form. Reload fills Rates from RateService, inactive rates
 * included, and resets the form. Selecting a row copies it into a fresh Editing object, so changes
 * stay off the listed item until Save. Save validates, then either drops or checks the time-band
 * fields depending on UseTimeBand, calls Update or Add based on IsEditingExisting, reloads and
 * reselects by Id. Delete confirms with the user, asks the service, and shows its reason when
 * refused.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// 价格管理 ViewModel。这里只负责列表 / 编辑 / 增删。
/// </summary>
public partial class RatesManagementViewModel : ObservableObject, IRefreshable
{
    private readonly RateService _rates;
    private readonly DialogService _dlg;

    public ObservableCollection<Rate> Rates { get; } = new();

    [ObservableProperty] private Rate? selected;
    [ObservableProperty] private Rate editing = NewEmpty();
    [ObservableProperty] private bool isEditingExisting;   // false = 新建
    [ObservableProperty] private bool useTimeBand;         // 是否启用阶梯时段计费

    public RatesManagementViewModel(RateService rates, DialogService dlg)
    {
        _rates = rates;
        _dlg = dlg;
    }

    public void OnAppear() => Reload();

    /// <summary>
    /// Defaults for a new rate: 100 for 4 base hours, then 20 per extra hour, active.
    /// </summary>
    private static Rate NewEmpty() => new Rate
    {
        Name = "",
        BasePrice = 100m,
        BaseHours = 4,
        OvertimePerHour = 20m,
        IsActive = true
    };

    private void Reload()
    {
        Rates.Clear();
        foreach (var r in _rates.GetAll(activeOnly: false)) Rates.Add(r);
        ClearForm();
    }

    partial void OnSelectedChanged(Rate? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }
        // Field-by-field copy, so form edits do not change the Rate object shown in the list.
        Editing = new Rate
        {
            Id = value.Id,
            Name = value.Name,
            BasePrice = value.BasePrice,
            BaseHours = value.BaseHours,
            OvertimePerHour = value.OvertimePerHour,
            GraceMinutes = value.GraceMinutes,
            TimeBandStartHour = value.TimeBandStartHour,
            TimeBandRate = value.TimeBandRate,
            IsActive = value.IsActive
        };
        // The time-band switch is on exactly when the stored rate has a start hour.
        UseTimeBand = value.TimeBandStartHour is not null;
        IsEditingExisting = true;
    }

    [RelayCommand]
    private void New()
    {
        // Setting Selected to null fires OnSelectedChanged, which also clears the form.
        Selected = null;
        Editing = NewEmpty();
        UseTimeBand = false;
        IsEditingExisting = false;
    }

    [RelayCommand]
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(Editing.Name))
        {
            _dlg.Warn("请输入价格名称。");
            return;
        }
        if (Editing.BaseHours <= 0)
        {
            _dlg.Warn("基础时长必须大于 0。");
            return;
        }
        if (Editing.BasePrice < 0 || Editing.OvertimePerHour < 0)
        {
            _dlg.Warn("价格不能为负。");
            return;
        }

        if (!UseTimeBand)
        {
            Editing.TimeBandStartHour = null;
            Editing.TimeBandRate = null;
        }
        else
        {
            // The band must start after the base period: with BaseHours 4, a start of 4 is
            // rejected and 5 passes.
            if (Editing.TimeBandStartHour is null || Editing.TimeBandStartHour <= Editing.BaseHours)
            {
                _dlg.Warn("切换小时数必须大于基础时长。");
                return;
            }
            if (Editing.TimeBandRate is null || Editing.TimeBandRate < 0)
            {
                _dlg.Warn("切换后的小时费率不能为负。");
                return;
            }
        }

        if (IsEditingExisting) _rates.Update(Editing);
        else _rates.Add(Editing);

        // 保留刚才的选中项
        int savedId = Editing.Id;
        // Reload replaces Editing and clears the form, so the Id is read beforehand.
        Reload();
        // Reselecting copies the saved row back into the form; if no row has that Id, Selected
        // stays null and the form stays empty.
        Selected = Rates.FirstOrDefault(r => r.Id == savedId);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null) return;
        if (!_dlg.Confirm($"确定删除价格 {Selected.Name}？")) return;
        if (!_rates.TryDelete(Selected.Id, out var reason))
        {
            // The service may give no reason, so a generic message is used instead.
            _dlg.Warn(reason ?? "删除失败");
            return;
        }
        Reload();
    }

    private void ClearForm()
    {
        Editing = NewEmpty();
        UseTimeBand = false;
        IsEditingExisting = false;
    }
}
