/*
 * Owns the shell's navigation and the window title and shop name shown in it. Both are computed
 * from shop settings at construction and again on every ShopSettingsService.Saved event. The
 * constructor opens the Dashboard page before any command runs. Each Nav command passes a view
 * model type and a key string to NavigationService.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly ShopSettingsService _shop;

    public NavigationService Navigation { get; }

    [ObservableProperty]
    private string title = "示例";

    [ObservableProperty]
    private string shopName = "示例";

    public MainWindowViewModel(NavigationService nav, ShopSettingsService shop)
    {
        Navigation = nav;
        _shop = shop;

        RefreshTitle();
        // The handler ignores the event argument and reads the settings again through Get.
        _shop.Saved += _ => RefreshTitle();

        Navigation.NavigateTo<DashboardViewModel>("Dashboard");
    }

    private void RefreshTitle()
    {
        // A null, empty or whitespace-only name falls back to the plain title. For example, " Shop
        // " trims to "Shop", which gives the title "示例 — Shop".
        string name = _shop.Get().Name?.Trim() ?? "";
        Title     = string.IsNullOrEmpty(name) ? "示例"   : "示例 — " + name;
        ShopName  = string.IsNullOrEmpty(name) ? "示例"   : name;
    }

    [RelayCommand] private void NavDashboard()  => Navigation.NavigateTo<DashboardViewModel>("Dashboard");
    [RelayCommand] private void NavRooms()      => Navigation.NavigateTo<RoomsManagementViewModel>("Rooms");
    [RelayCommand] private void NavRates()      => Navigation.NavigateTo<RatesManagementViewModel>("Rates");
    [RelayCommand] private void NavProducts()   => Navigation.NavigateTo<ProductsManagementViewModel>("Products");
    [RelayCommand] private void NavReports()    => Navigation.NavigateTo<ReportsViewModel>("Reports");
    [RelayCommand] private void NavSettings()   => Navigation.NavigateTo<ShopSettingsViewModel>("Settings");
    [RelayCommand] private void NavCustomers()  => Navigation.NavigateTo<CustomersManagementViewModel>("Customers");
    [RelayCommand] private void NavStaff()      => Navigation.NavigateTo<StaffManagementViewModel>("Staff");
    [RelayCommand] private void NavInventory()  => Navigation.NavigateTo<InventoryManagementViewModel>("Inventory");
}
