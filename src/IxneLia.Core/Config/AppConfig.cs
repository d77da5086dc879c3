/*
 * Holds the settings object that ConfigService loads and saves: auth state, mode, prerelease flag,
 * window-close choice, appraisal options and the cached navigation list. Each property has an
 * initializer, so a new instance starts with usable defaults.
 */
using IxneLia.Core.Navigation;

namespace IxneLia.Core.Config;

public sealed class AppConfig
{
    public const string ModeAlmevoSso = "almevo-sso";
    public const string ModeLocalDebug = "local-debug";

    public AuthConfig Auth { get; set; } = new();
    /// <summary>
    /// Compared against ModeAlmevoSso or ModeLocalDebug. It is kept apart from Auth.Mode, which
    /// stores the name "AlmevoSso" instead.
    /// </summary>
    public string Mode { get; set; } = ModeAlmevoSso;
    public bool AllowPrerelease { get; set; } = true;

    /// <summary>关闭窗口行为："ask" | "exit" | "tray"</summary>
    public string CloseBehavior { get; set; } = CloseAsk;
    public const string CloseAsk = "ask";
    public const string CloseExit = "exit";
    public const string CloseToTray = "tray";

    public AppraisalConfig Appraisal { get; set; } = new();

    /// <summary>常规导航清单（顶栏下拉 / 快捷入口）的**本地缓存**。
    /// 缓存超过 6 小时视为过期；字段为空时退回内置清单。</summary>
    public NavigationConfig Navigation { get; set; } = new();

    public sealed class NavigationConfig
    {
        /// <summary>上一次成功拉取的导航清单。</summary>
        public NavLinkSet? Cache { get; set; }
    }
}

public sealed class AppraisalConfig
{
    public string? ApiKey { get; set; }
    public int MarketId { get; set; } = 2;
    public string Pricing { get; set; } = "split";
    public decimal Percentage { get; set; } = 100m;
}
