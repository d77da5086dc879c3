/*
 * Starts one in-process server for the whole test run, lazily on the first read of Base, and gives
 * each test a config path in its own temp folder.
 */
using IxneLia.Core.Config;

namespace IxneLia.Tests;

/// <summary>
/// 整个测试进程共用一台替身服务器（stubs/StandInServer），监听本机空闲端口；
/// 程序经 IXNELIA_SERVER / IXNELIA_JANICE 指向它，浏览器替身 stubs/browser 放在 PATH 最前。
/// </summary>
internal static class Servers
{
    public const string CharacterName = "Ixne Lia";
    public const long CharacterId = 2112000001;
    public const long CorporationId = 98000001;
    public const string OwnJaniceKey = "own-janice-key";

    /// <summary>
    /// Lazy's default thread-safe mode runs Start once even when tests in parallel touch Base
    /// together.
    /// </summary>
    private static readonly Lazy<string> Started = new(Start);

    public static string Base => Started.Value;

    /// <summary>每个测试一份独立的配置文件。</summary>
    public static string NewConfigPath() =>
        Path.Combine(Path.GetTempPath(), "ixnelia-tests", Guid.NewGuid().ToString("N"), "config.json");

    public static ConfigService NewConfig() => new(NewConfigPath());

    private static string Start()
    {
        // Port 0 lets the OS choose a free port, read back from app.Urls. JaniceKeys is a
        // comma-separated list, so both the corp key and OwnJaniceKey are accepted.
        var app = StandIn.Create(new[]
        {
            "--urls", "http://127.0.0.1:0",
            "--CharacterName", CharacterName,
            "--CharacterId", CharacterId.ToString(),
            "--CorporationId", CorporationId.ToString(),
            "--JaniceKeys", "almevo-corp-janice-key," + OwnJaniceKey,
            "--Logging:LogLevel:Default", "Warning",
        });
        // Blocks on startup because the Lazy factory must return a plain string.
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Urls.First();

        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "browser"))) root = root.Parent!;
        // Putting the stub browser folder first in PATH means it is found before any installed
        // browser.
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(root.FullName, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Both variables are set before Base returns, so services must be created after Base is
        // first read.
        Environment.SetEnvironmentVariable("IXNELIA_SERVER", url);
        Environment.SetEnvironmentVariable("IXNELIA_JANICE", url);
        return url;
    }
}
