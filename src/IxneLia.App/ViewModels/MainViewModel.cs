/*
 * Backs the post-login home screen as a fixed list of module cards whose commands open modal
 * dialogs owned by the main window, start the multi-client host or show a placeholder message.
 * Authentication state is mirrored from IAuthService by RefreshAuthState. That method runs at
 * construction, on every SessionChanged event and after ValidateSessionAsync. When it sees a
 * change from authenticated to unauthenticated, it raises AuthenticationLost so the window can
 * return to the login gate. ModuleCard passes its own title to its handler, so one handler can
 * serve several cards.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneLia.Core.Auth;
using IxneLia.Core.Navigation;

namespace IxneLia.App.ViewModels;

/// <summary>
/// 登录后的主界面视图模型：首页模块卡片墙。
/// 模块卡片在此作为数据驱动集合，便于「多开管理」「速发板」等新模块后续挂载。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IAuthService _auth;

    public ObservableCollection<ModuleCard> Modules { get; }

    /// <summary>底栏/关于所示构建标识（优先 InformationalVersion，否则回落程序集版本）。</summary>
    public string AppVersionText
    {
        get
        {
            // 先读构建标识（InformationalVersion），读不到才回落程序集版本。
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The informational version may carry build metadata after a '+', which is stripped
            // below.
            string? version = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrWhiteSpace(version))
            {
                Version? v = assembly.GetName().Version;
                version = v == null ? "0.0.0" : v.ToString(3);
            }

            // Cuts at the first '+', so "1.4.0+abc" becomes "1.4.0". A string without '+' is kept
            // whole.
            int plus = version.IndexOf('+');
            if (plus >= 0)
            {
                version = version.Substring(0, plus);
            }

            return $"v{version} · 内部测试版 · 仅限 ALMEVO 军团成员使用";
        }
    }

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private string _authStatus = "未登录";

    /// <summary>会话失效（会话过期/他处登出）时触发，主窗口据此退回登录门面。</summary>
    public event EventHandler? AuthenticationLost;

    public MainViewModel(IAuthService auth)
    {
        _auth = auth;
        // The service holds a reference to this instance through this handler for as long as the
        // subscription lasts.
        _auth.SessionChanged += (_, _) => RefreshAuthState();
        // The first sync starts with IsAuthenticated false, so AuthenticationLost cannot fire
        // during construction.
        RefreshAuthState();

        // Cards using ShowPlaceholder get their own title in the message, because ModuleCard
        // passes the title to onOpen.
        Modules = new ObservableCollection<ModuleCard>
        {
            new(
                icon: "\uF2D2",
                title: "多开管理",
                description: "EVE 多客户端缩略图墙，点击即切换",
                onOpen: OpenMultiClient),
            new(
                icon: "\uF14E",
                title: "快捷导航",
                description: "军团站点与「我的」直达",
                onOpen: OpenNavigation),
            new(
                icon: "\uF155",
                title: "估价台",
                description: "粘贴物品清单，一键估算 ISK",
                onOpen: OpenAppraisal),
            new(
                icon: "\uF0E7",
                title: "速发板",
                description: "报点 / 集结 / SRP 快捷模板",
                onOpen: ShowPlaceholder),
            new(
                icon: "\uF7C0",
                title: "预警联动",
                description: "红名检测 / 刷怪登记 / FC 看板",
                onOpen: ShowPlaceholder),
            new(
                icon: "\uF013",
                title: "设置",
                description: "版本信息 / 自动更新 / 个性化",
                onOpen: OpenSettings),
        };
    }

    /// <summary>
    /// The string parameter only fits Action&lt;string&gt;; these handlers ignore the title.
    /// </summary>
    private static void OpenNavigation(string _)
    {
        Window owner = Application.Current.MainWindow;
        // ShowDialog blocks until the window closes, and it stays modal over the main window.
        new NavigationWindow { Owner = owner }.ShowDialog();
    }

    private static void OpenSettings(string _)
    {
        Window owner = Application.Current.MainWindow;
        new SettingsWindow(App.Update, App.Config) { Owner = owner }.ShowDialog();
    }

    private static void OpenMultiClient(string _)
    {
        MultiClient.MultiClientHost.Start();
    }

    private static void OpenAppraisal(string _)
    {
        Window owner = Application.Current.MainWindow;
        new AppraisalWindow(App.Config) { Owner = owner }.ShowDialog();
    }

    [RelayCommand]
    private async Task ToggleLoginAsync()
    {
        // This command does not refresh state itself; the display changes only through the
        // SessionChanged handler.
        if (IsAuthenticated)
        {
            await _auth.LogoutAsync();
        }
        else
        {
            AuthResult result = await _auth.LoginAsync();
            if (!result.Success)
            {
                MessageBox.Show(result.Error ?? "登录失败", "狐火 FOXFIRE");
            }
        }
    }

    /// <summary>启动/唤起时校验服务端会话（官网改过密钥或档未同步则自动失效）。</summary>
    public async Task ValidateSessionAsync()
    {
        // Skips the server check when no session is mirrored.
        if (!IsAuthenticated)
        {
            return;
        }

        await _auth.ValidateAsync();
        // Refreshing after validation lets a session the service dropped raise AuthenticationLost.
        RefreshAuthState();
    }

    public string LoginButtonText => IsAuthenticated ? "退出登录" : "EVE 登录";

    private void RefreshAuthState()
    {
        bool wasAuthenticated = IsAuthenticated;
        var session = _auth.CurrentSession;
        IsAuthenticated = session != null;
        AuthStatus = session == null
            ? "未登录"
            : $"{session.CharacterName} · {(_auth.Mode == AuthMode.AlmevoSso ? "官网 SSO" : "本地调试")}";
        // LoginButtonText is a plain computed property, so it needs this manual notification.
        OnPropertyChanged(nameof(LoginButtonText));

        // Only a change from true to false raises the event; logging in or refreshing while
        // already logged out raises nothing.
        if (wasAuthenticated && !IsAuthenticated)
        {
            AuthenticationLost?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void ShowPlaceholder(string title)
    {
        MessageBox.Show($"[{title}] 模块开发中，敬请期待。", "狐火 FOXFIRE");
    }
}

/// <summary>首页模块卡片数据项。</summary>
public class ModuleCard : ObservableObject
{
    public ModuleCard(string icon, string title, string description, Action<string> onOpen)
    {
        Icon = icon;
        Title = title;
        Description = description;
        // The title is captured so the shared handler knows which card was opened.
        OpenCommand = new RelayCommand(() => onOpen(title));
    }

    public string Icon { get; }

    public string Title { get; }

    public string Description { get; }

    public IRelayCommand OpenCommand { get; }
}
