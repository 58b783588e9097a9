/*
 * Drives a customer list plus one edit form. Reload refills Customers from CustomerService and
 * blanks the form. Picking a row copies that customer into Editing. Save writes Editing back as an
 * update or an add, depending on IsEditingExisting. Because Editing is a separate object, typing
 * in the form leaves list items unchanged until Save reloads the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Core.Models;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class CustomersManagementViewModel : ObservableObject, IRefreshable
{
    private readonly CustomerService _customers;
    private readonly DialogService _dlg;

    public ObservableCollection<Customer> Customers { get; } = new();

    [ObservableProperty]
    private Customer? selected;

    [ObservableProperty]
    private Customer editing = NewEmpty();  // the form's current contents — bound directly,
                                            // never an entity from the DB until Save is clicked

    [ObservableProperty]
    private bool isEditingExisting;          // false = adding new, true = editing selected

    public CustomersManagementViewModel(CustomerService customers, DialogService dlg)
    {
        _customers = customers;
        _dlg = dlg;
    }

    public void OnAppear() => Reload();

    private static Customer NewEmpty() => new() { Name = "", IsActive = true };

    private void Reload()
    {
        // The collection is cleared and refilled in place rather than replaced, since Customers is
        // get-only and the view stays bound to this one instance.
        Customers.Clear();
        foreach (var c in _customers.GetAll(false))
            Customers.Add(c);

        // Every reload ends in blank add mode, so a caller that wants a row reselected must do it
        // afterwards, as Save does.
        ClearForm();
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        Editing = NewEmpty();
        IsEditingExisting = false;
    }

    [RelayCommand]
    private void Save()
    {
        // Names that are empty or only whitespace are rejected before any write, and the form
        // keeps its contents.
        if (string.IsNullOrWhiteSpace(Editing.Name))
        {
            _dlg.Warn("请输入顾客姓名。", "警告");
            return;
        }

        if (IsEditingExisting)
            _customers.Update(Editing);
        else
            _customers.Add(Editing);

        // The Id is captured before Reload, because Reload swaps Editing for a new blank object.
        // Setting Selected then runs OnSelectedChanged, which refills the form from the reloaded
        // row. If no row matches, Selected becomes null and the form clears.
        var savedId = Editing.Id;
        Reload();
        Selected = Customers.FirstOrDefault(c => c.Id == savedId);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        if (!_dlg.Confirm($"确定删除顾客 {Selected.Name}？\n（历史账单仍会保留，只是不再关联此顾客）", "确认"))
            return;

        // There is no separate form reset here, because Reload already returns the form to add
        // mode.
        _customers.Delete(Selected.Id);
        Reload();
    }

    /// <summary>Wipes the form back to a blank new customer.</summary>
    private void ClearForm()
    {
        Editing = NewEmpty();
        IsEditingExisting = false;
    }

    // Loads the chosen customer's existing values into the form for editing.
    partial void OnSelectedChanged(Customer? value)
    {
        // A null selection, as set by New, switches the form back to adding a new customer.
        if (value == null) { ClearForm(); return; }
        // Fields are copied into a new Customer so that form edits never touch the instance held
        // in Customers.
        Editing = new Customer
        {
            Id = value.Id,
            Name = value.Name,
            Phone = value.Phone,
            Notes = value.Notes,
            IsActive = value.IsActive,
            CreatedAt = value.CreatedAt,
        };
        IsEditingExisting = true;
    }
}
