/*
 * Navigation window over a NavigationViewModel. It shows the data it already has at once and
 * refreshes on load only when the cache is not fresh. It calls SyncIdentity each time the window
 * is activated.
 */
using System.Windows;
using IxneLia.App.ViewModels;

namespace IxneLia.App;

/// <summary>快捷导航：打开即显示缓存 / 内置清单，缓存过期时自动从官网刷新。</summary>
public partial class NavigationWindow : Window
{
    private readonly NavigationViewModel _viewModel = new(App.Config, App.Auth);

    public NavigationWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        Activated += (_, _) => _viewModel.SyncIdentity();
        Loaded += async (_, _) =>
        {
            if (!_viewModel.IsCacheFresh)
            {
                await _viewModel.RefreshAsync();
            }
        };
    }

    /// <summary>
    /// async void, because WPF click handlers must return void.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await _viewModel.RefreshAsync();
}
