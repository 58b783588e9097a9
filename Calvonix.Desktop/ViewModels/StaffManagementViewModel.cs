/*
 * Backs a staff list with an edit form. The list is refilled from StaffService on each appearance
 * and after every save or delete. The form edits a separate Staff copy; selecting a row loads that
 * copy and flags it as an existing record, which Save uses to choose Update or Add.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class StaffManagementViewModel : ObservableObject, IRefreshable
{
    private readonly StaffService _staff;
    private readonly DialogService _dlg;
    public ObservableCollection<Staff> StaffList { get; } = new();

    [ObservableProperty] private Staff? selected;
    /// <summary>
    /// Editing is either a blank entry or a copy of the selection, so typing in the form leaves
    /// list items unchanged until Save.
    /// </summary>
    [ObservableProperty] private Staff editing = NewEmpty();
    [ObservableProperty] private bool isEditingExisting;

    public StaffManagementViewModel(StaffService staff, DialogService dlg)
    {
        _staff = staff; _dlg = dlg;
    }

    public void OnAppear()
    {
        Reload();
    }

    private static Staff NewEmpty()
        => new() { Name = "", IsActive = true };

    private void Reload()
    {
        StaffList.Clear();
        foreach (var s in _staff.GetAll(false)) StaffList.Add(s);
        ClearForm();
    }

    [RelayCommand] private void New()
    {
        Selected = null;
        Editing = NewEmpty();
        IsEditingExisting = false;
    }

    [RelayCommand] private void Save()
    {
        if (string.IsNullOrWhiteSpace(Editing.Name))
        {
            _dlg.Warn("请输入工作人员姓名。", "警告");
            return;
        }

        if (IsEditingExisting) _staff.Update(Editing);
        else _staff.Add(Editing);

        // The Id is read before Reload, because Reload's ClearForm replaces Editing with a blank
        // entry.
        var savedId = Editing.Id;
        Reload();
        // Reselecting raises OnSelectedChanged, which copies the matched record back into the
        // form; with no match the form stays blank.
        Selected = StaffList.FirstOrDefault(s => s.Id == savedId);
    }

    [RelayCommand] private void Delete()
    {
        if (Selected is null) return;
        if (!_dlg.Confirm($"确定删除工作人员 {Selected.Name}？\n（历史账单仍会保留）", "确认"))
            return;
        _staff.Delete(Selected.Id);
        Reload();
    }

    partial void OnSelectedChanged(Staff? value)
    {
        if (value is null) { ClearForm(); return; }
        // Only these five fields are copied into the form.
        Editing = new Staff
        {
            Id = value.Id,
            Name = value.Name,
            Role = value.Role,
            IsActive = value.IsActive,
            CreatedAt = value.CreatedAt
        };
        IsEditingExisting = true;
    }

    private void ClearForm()
    {
        Editing = NewEmpty();
        IsEditingExisting = false;
    }
}
