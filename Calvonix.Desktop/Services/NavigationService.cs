/*
 * Holds the page shown in the main window's content area and swaps it, telling pages that
 * implement IRefreshable when they leave and when they appear.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Calvonix.Desktop.Services;

/// <summary>主窗口内容区的页面切换。</summary>
public partial class NavigationService : ObservableObject
{
    private readonly IServiceProvider _services;

    [ObservableProperty] private object? currentViewModel;
    [ObservableProperty] private string currentKey = "";

    public NavigationService(IServiceProvider services) => _services = services;

    public void NavigateTo<T>(string key) where T : notnull
        => NavigateTo(_services.GetRequiredService<T>(), key);

    /// <summary>离开的页面收到 OnDisappear，新页面收到 OnAppear。</summary>
    public void NavigateTo(object viewModel, string key)
    {
        (CurrentViewModel as IRefreshable)?.OnDisappear();
        // The old page is notified before the swap and the new one after, so navigating to the
        // page already shown still gets OnDisappear then OnAppear.
        CurrentViewModel = viewModel;
        CurrentKey = key;
        (viewModel as IRefreshable)?.OnAppear();
    }
}
