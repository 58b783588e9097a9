/*
 * Manages the room list and a side form for adding or editing one room at a time. Selecting a room
 * copies its fields into a separate Editing object, so form edits leave the listed item untouched
 * until Save. Save checks that the number and name are filled in and that the number is unique,
 * then adds or updates the room. It reloads and reselects the saved room by id. Reload refills the
 * rooms and the active rates and always resets the form, so each save or delete ends with a fresh
 * list and form state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

/// <summary>
/// 台桌管理：列表 + 右侧表单 / 新增、编辑台桌。
/// 台号名称、台桌类型、默认费率方案、状态、显示顺序、是否启用。
/// </summary>
public partial class RoomsManagementViewModel : ObservableObject, IRefreshable
{
    private readonly RoomService _rooms;
    private readonly RateService _rates;
    private readonly DialogService _dlg;

    public ObservableCollection<Room> Rooms { get; } = new();
    public ObservableCollection<Rate> Rates { get; } = new();
    /// <summary>
    /// Supplies every RoomType value for the type picker, creating a new array on each access.
    /// </summary>
    public Array RoomTypes => Enum.GetValues(typeof(RoomType));

    [ObservableProperty] private Room? selected;
    [ObservableProperty] private bool isEditingExisting;
    /// <summary>
    /// The form is bound to this copy, never to the selected list item.
    /// </summary>
    [ObservableProperty] private Room editing = NewEmpty();

    public RoomsManagementViewModel(RoomService rooms, RateService rates, DialogService dlg)
    {
        _rooms = rooms;
        _rates = rates;
        _dlg = dlg;
    }

    public void OnAppear() => Reload();

    private static Room NewEmpty() => new()
    {
        Number = "",
        Type = RoomType.Mahjong,
        IsActive = true,
        Status = RoomStatus.Idle
    };

    private void Reload()
    {
        Rooms.Clear();
        foreach (var r in _rooms.GetAll()) Rooms.Add(r);

        Rates.Clear();
        // Only active rates are offered as choices for a room's default rate.
        foreach (var r in _rates.GetAll(activeOnly: true)) Rates.Add(r);

        ClearForm();
    }

    [RelayCommand]
    private void New()
    {
        // Clearing Selected triggers OnSelectedChanged, which already resets the form. The next
        // two lines repeat that reset for the case where Selected was already null and no change
        // event fires.
        Selected = null;
        Editing = NewEmpty();
        IsEditingExisting = false;
    }

    [RelayCommand]
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(Editing.Number))
        {
            _dlg.Warn("请输入台号。", "警告");
            return;
        }
        if (string.IsNullOrWhiteSpace(Editing.DisplayName))
        {
            _dlg.Warn("请填写名称（如 小包 / 中包 / 大包 / 豪华，或自定义）。", "警告");
            return;
        }

        // When editing, the room's own id is excluded so that keeping its current number does not
        // count as a clash.
        int? excludeId = IsEditingExisting ? Editing.Id : null;
        if (_rooms.IsNumberTaken(Editing.Number, excludeId))
        {
            _dlg.Warn($"台号 “{Editing.Number.Trim()}” 已被占用，请换一个。", "警告");
            return;
        }

        try
        {
            if (IsEditingExisting) _rooms.Update(Editing);
            else _rooms.Add(Editing);
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost cause, while Delete shows only the outer
            // message.
            _dlg.Warn("保存失败：" + ex.GetBaseException().Message, "警告");
            return;
        }

        // The id is read before Reload, because Reload's ClearForm replaces Editing with a blank
        // room.
        var savedId = Editing.Id;
        Reload();
        // Reselecting the room goes through OnSelectedChanged, which copies it back into the form.
        // If no room matches, Selected stays null and the form stays blank.
        Selected = Rooms.FirstOrDefault(r => r.Id == savedId);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        if (!_dlg.Confirm($"确定删除台桌 {Selected.Number}？", "确认")) return;

        try
        {
            _rooms.Delete(Selected.Id);
        }
        catch (Exception ex)
        {
            _dlg.Warn("删除失败：" + ex.Message, "警告");
            return;
        }

        Reload();
    }

    partial void OnSelectedChanged(Room? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }

        // Only the listed properties are copied. Any other Room property keeps its default value
        // in the form copy.
        Editing = new Room
        {
            Id = value.Id,
            Number = value.Number,
            DisplayName = value.DisplayName,
            Type = value.Type,
            DefaultRateId = value.DefaultRateId,
            Status = value.Status,
            DisplayOrder = value.DisplayOrder,
            IsActive = value.IsActive
        };
        IsEditingExisting = true;
    }

    private void ClearForm()
    {
        Editing = NewEmpty();
        IsEditingExisting = false;
    }
}
