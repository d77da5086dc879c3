/*
 * Starts the program. Main lets Velopack run first, with a locator from UpdateSourceGuard when one
 * is returned, and only then builds the WPF application. OnStartup asks LoginGate for a login
 * before it creates the main window, and shuts down if the login is refused. Config and Auth are
 * shared statics created with the class, while Update is created lazily on first use.
 */
using System.Windows;
using IxneLia.App.Services;
using IxneLia.Core.Config;
using IxneLia.Core.Services;
using Velopack;

namespace IxneLia.App;

/// <summary>
/// 程序入口：先交给 Velopack 处理安装 / 更新钩子，再要求登录，登录成功才进入主界面；
/// 登录窗口里选择退出则程序结束。
/// </summary>
public partial class App : Application
{
    /// <summary>Velopack 更新源。</summary>
    private const string UpdateFeedUrl = "https://almevo.example/releases/ixnelia";

    private static UpdateService? _update;

    /// <summary>
    /// The single ConfigService instance that Auth and the Update prerelease check both read.
    /// </summary>
    public static ConfigService Config { get; } = new();

    /// <summary>设置了 IXNELIA_SERVER 时连接该站点，否则连接军团官网。</summary>
    public static RemoteAuthService Auth { get; } = new(Config, Environment.GetEnvironmentVariable("IXNELIA_SERVER"));

    /// <summary>首次用到时才创建：UpdateManager 要求 Main 里先运行过 Velopack。</summary>
    public static UpdateService Update => _update ??= new UpdateService(UpdateFeedUrl, () => Config.Load().AllowPrerelease);

    [STAThread]
    public static void Main()
    {
        var velopack = VelopackApp.Build();
        // When this returns null, Velopack keeps its default locator.
        var locator = UpdateSourceGuard.CreateSanitizedLocator();
        if (locator is not null)
        {
            velopack.SetLocator(locator);
        }
        velopack.Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Passes null because no window exists yet to own the login dialog.
        if (!LoginGate.Demand(null))
        {
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
