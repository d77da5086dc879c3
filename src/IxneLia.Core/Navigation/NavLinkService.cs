/*
 * Fetches the navigation list by downloading a site script and extracting links from it with
 * regular expressions, and keeps the last good result in the app config. Startup code can render
 * LoadCachedOrBuiltIn immediately and check IsCacheFresh. It can then call FetchAsync and pass any
 * non-null result to SaveCache. Each public instance method swallows its errors, so a failed step
 * leaves the caller with the list it already has. The service owns its HttpClient and releases it
 * in Dispose.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using IxneLia.Core.Config;

namespace IxneLia.Core.Navigation;

/// <summary>
/// 导航清单（NAV_DROPDOWN / KOOK / QQ 群）的**拉取与缓存**。
///
/// 清单来自官网 <c>assets/js/data.js</c>，客户端按 6 小时缓存自动跟随更新；
/// 无网络时回退到上一次缓存；首次无缓存则用内置清单。
/// </summary>
public sealed class NavLinkService : IDisposable
{
    public const string SourceUrl = "https://almevo.example/assets/js/data.js";
    /// <summary>设置了 IXNELIA_SERVER 时从该站点拉取清单，否则用军团官网。</summary>
    private static string FetchUrl => Environment.GetEnvironmentVariable("IXNELIA_SERVER") is { Length: > 0 } server
        ? server.TrimEnd('/') + "/assets/js/data.js"
        : SourceUrl;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(6);

    private readonly ConfigService _config;
    private readonly HttpClient _http;
    private bool _disposed;

    /// <summary>
    /// The block is matched lazily up to a newline followed by eight whitespace characters and '}',
    /// so its end depends on the script's indentation. Singleline lets the body span lines.
    /// </summary>
    private static readonly Regex NavBlockRe = new(@"NAV_DROPDOWN\s*:\s*\{(?<body>.*?)\n\s{8}\}", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Each item must give label before href, both in single quotes. Any other order or quoting is
    /// not matched.
    /// </summary>
    private static readonly Regex ItemRe = new(@"label\s*:\s*'(?<title>[^']*)'\s*,\s*href\s*:\s*'(?<url>[^']*)'", RegexOptions.Compiled);
    private static readonly Regex KookRe = new(@"kook\s*:\s*\{\s*url\s*:\s*'(?<url>[^']*)'", RegexOptions.Compiled);
    private static readonly Regex QqGroupRe = new(@"qqGroup\s*:\s*\{\s*num\s*:\s*'(?<num>[^']*)'\s*,\s*url\s*:\s*'(?<url>[^']*)'", RegexOptions.Compiled);

    public NavLinkService(ConfigService config)
    {
        _config = config;
        // With the proxy disabled, an 8 s connect timeout and a 12 s overall timeout bound how
        // long one fetch can wait.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
    }

    /// <summary>**快速返回**本地可用的清单（缓存 → 内置），供启动时立即渲染用。</summary>
    public NavLinkSet LoadCachedOrBuiltIn()
    {
        try
        {
            var cache = _config.Load().Navigation?.Cache;
            // An empty cached set counts as absent, so a blank cache never hides the built-in
            // list.
            if (cache is { IsEmpty: false })
            {
                // Source is relabelled on the loaded object so the UI shows the cache text, not
                // the "online" tag that Parse stored.
                cache.Source = NavLinkSet.SourceCache;
                return cache;
            }
        }
        catch { /* 忽略 */ }
        return NavigationCatalog.BuiltIn();
    }

    /// <summary>缓存仍新鲜（6 小时内）时为 true — 此时无需联网刷新。</summary>
    public bool IsCacheFresh()
    {
        try
        {
            var cache = _config.Load().Navigation?.Cache;
            // Fresh means saved less than 6 hours ago, measured in UTC. For example, UpdatedAt
            // 10:00 is fresh at 15:59 and stale at 16:00.
            return cache is { IsEmpty: false } && DateTime.UtcNow - cache.UpdatedAt < CacheTtl;
        }
        catch { return false; }
    }

    /// <summary>拉取官网清单；失败返回 <c>null</c>（不抛异常，调用方保留旧清单）。</summary>
    public async Task<NavLinkSet?> FetchAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, FetchUrl);
            req.Headers.UserAgent.ParseAdd("IxneLia/1.0 (+https://almevo.example)");
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(ct);
            var set = Parse(json);
            // An empty parse counts as failure, so a changed page or a non-script response never
            // reaches SaveCache as a valid list.
            return set.IsEmpty ? null : set;
        }
        catch
        {
            // 网络/解析失败：保留旧清单（不抛）
            return null;
        }
    }

    /// <summary>把在线拉取成功的清单写入本地缓存（配合缓存过期策略）。</summary>
    public void SaveCache(NavLinkSet set)
    {
        try
        {
            // Loads the current config and replaces only Navigation.Cache before saving.
            var cfg = _config.Load();
            cfg.Navigation.Cache = set;
            _config.Save(cfg);
        }
        catch { /* 保存失败不影响主流程 */ }
    }

    /// <summary>解析 data.js 中的 NAV_DROPDOWN 与 KOOK / QQ 群信息。</summary>
    public static NavLinkSet Parse(string? js)
    {
        // UpdatedAt is the parse time, and IsCacheFresh later measures the cache age from it.
        var set = new NavLinkSet { Source = NavLinkSet.SourceOnline, UpdatedAt = DateTime.UtcNow };
        if (string.IsNullOrWhiteSpace(js)) return set;

        var auth = new List<NavLink>();
        var tools = new List<NavLink>();

        // NAV_DROPDOWN：authLinks 归入军团，toolLinks 归入工具。
        var navMatch = NavBlockRe.Match(js);
        if (navMatch.Success)
        {
            var body = navMatch.Groups["body"].Value;
            auth = ParseArray(body, "authLinks");
            tools = ParseArray(body, "toolLinks");
        }
        // 一条链接都没解析出来（官网改版 / 返回的不是 data.js）：返回空清单，调用方按拉取失败保留旧清单。
        if (auth.Count == 0 && tools.Count == 0) return set;

        var kookMatch = KookRe.Match(js);
        var qqMatch = QqGroupRe.Match(js);

        // The corp group is built in a fixed order: home link, then authLinks, then the KOOK
        // entry, then the QQ entry. The last two fall back to catalog constants when their
        // patterns are absent.
        set.Corp.Add(new NavLink("军团官网", NavigationCatalog.CorpHome, "almevo.example"));
        set.Corp.AddRange(auth);
        set.Corp.Add(new NavLink(
            "KOOK", kookMatch.Success ? kookMatch.Groups["url"].Value : NavigationCatalog.KookUrl,
            "军团主要沟通工具"));
        set.Corp.Add(new NavLink(
            "QQ 群",
            qqMatch.Success ? qqMatch.Groups["url"].Value : NavigationCatalog.QqGroupUrl,
            qqMatch.Success ? qqMatch.Groups["num"].Value : NavigationCatalog.QqGroupNumber));

        set.Tools.AddRange(tools);
        return set;
    }

    private static List<NavLink> ParseArray(string body, string key)
    {
        var list = new List<NavLink>();
        // The key is inserted into the pattern as-is, and the array ends at the first ']' after
        // it.
        var m = Regex.Match(body, key + @"\s*:\s*\[(?<items>.*?)\]", RegexOptions.Singleline);
        if (!m.Success) return list;
        foreach (Match im in ItemRe.Matches(m.Groups["items"].Value))
        {
            var title = im.Groups["title"].Value.Trim();
            var url = im.Groups["url"].Value.Trim();
            // Items whose label or href is blank after trimming are dropped.
            if (title.Length == 0 || url.Length == 0) continue;
            list.Add(new NavLink(title, url, ShortHost(url)));
        }
        return list;
    }

    private static string? ShortHost(string url)
    {
        try
        {
            var h = new Uri(url).Host;
            return h.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? h.Substring(4) : h;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        // Later calls return early, so the client is disposed only once.
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
    }
}
