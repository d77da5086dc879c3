/*
 * Main window behind the login gate. It binds MainViewModel and checks the session on a timer and
 * once after loading, then runs the startup update check. Losing the session reopens the login
 * gate, and refusing it exits. OnClosing chooses between exit, tray and an ask dialog from the
 * saved CloseBehavior. _exiting marks a real exit so that those choices are skipped.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using IxneLia.App.Services;
using IxneLia.App.ViewModels;
using IxneLia.Core.Config;

namespace IxneLia.App;

/// <summary>主界面：模块卡片墙。关闭时按设置退出、收进托盘或先询问。</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new(App.Auth);
    private readonly TrayIconService _tray = new();
    private readonly DispatcherTimer _revalidate = new() { Interval = LoginGate.RevalidateInterval };
    /// <summary>
    /// Set only just before a real close. While it is false, OnClosing may cancel the close to hide
    /// the window or ask the user.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        // 会话失效：重新登录；放弃登录则退出。
        _viewModel.AuthenticationLost += (_, _) =>
        {
            if (!LoginGate.Demand(this))
            {
                ExitApp();
            }
        };
        _tray.RestoreRequested = RestoreFromTray;
        _tray.ExitRequested = ExitApp;
        _revalidate.Tick += async (_, _) => await _viewModel.ValidateSessionAsync();

        // The session is checked right after the timer starts, so the first check does not wait a
        // full interval. The update check runs only after that check finishes.
        Loaded += async (_, _) =>
        {
            _revalidate.Start();
            await _viewModel.ValidateSessionAsync();
            await StartupUpdateCoordinator.RunAsync(this);
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_exiting)
        {
            return;
        }

        var behavior = App.Config.Load().CloseBehavior;
        if (behavior != AppConfig.CloseExit && behavior != AppConfig.CloseToTray)
        {
            CloseChoice? choice = CloseAskDialog.Ask(this);
            if (choice is null)
            {
                e.Cancel = true;
                return;
            }
            // This answer applies to the current close only and is not written to the config.
            behavior = choice == CloseChoice.Tray ? AppConfig.CloseToTray : AppConfig.CloseExit;
        }

        if (behavior == AppConfig.CloseToTray)
        {
            // Cancelling keeps the window object alive, so RestoreFromTray can show it again.
            e.Cancel = true;
            _tray.EnsureCreated();
            Hide();
            _tray.ShowBalloonOnce();
            return;
        }

        _exiting = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _revalidate.Stop();
        _tray.Dispose();
        // Closing this window ends the whole application, not only the window.
        Application.Current.Shutdown();
    }

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Every restore from the tray runs the update coordinator again, without awaiting it.
        _ = StartupUpdateCoordinator.RunAsync(this);
    }

    private void ExitApp()
    {
        _exiting = true;
        Close();
    }
}
