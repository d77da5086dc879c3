/*
 * Provides fixed link data: constants that Parse reuses as fallbacks, role shortcut templates, and
 * the built-in list used when there is no cache or fetch result. ResolveRoleLinks turns the
 * templates into concrete links by filling {id} and {corp} with the IDs that AuthSession reads
 * from its token. NavLink is the row type shared by every list, and RoleShortcut is the template
 * shape.
 */
using System.Collections.Generic;

namespace IxneLia.Core.Navigation;

/// <summary>
/// 常规导航的**权威目录**：与各 HTML 页顶栏的下拉菜单保持同一份链接。
/// </summary>
public static class NavigationCatalog
{
    // —— 狐火 ——
    public const string CorpHome   = "https://almevo.example";
    public const string SeatHome   = "https://seat.almevo.example/";
    public const string KookUrl    = "https://kook.vip/example";
    public const string QqGroupNumber = "100000000";
    public const string QqGroupUrl = "https://qm.qq.com/q/example";

    // —— 角色快捷入口（RoleShortcut）―― 用 {id} / {corp} 占位 ——
    public static readonly IReadOnlyList<RoleShortcut> RoleShortcuts = new[]
    {
        new RoleShortcut
        {
            // Icon is a single private-use code point, copied unchanged into NavLink.Icon.
            Icon = "\uF54C",
            Title = "我的 zKill",
            Subtitle = "击杀 / 损失",
            UrlTemplate = "https://zkillboard.com/character/{id}/",
        },
        new RoleShortcut
        {
            Icon = "\uF201",
            Title = "军团战报",
            Subtitle = "全团近况",
            UrlTemplate = "https://zkillboard.com/corporation/{corp}/",
        },
        new RoleShortcut
        {
            Icon = "\uF279",
            Title = "军团星图",
            Subtitle = "Dotlan 势力范围",
            UrlTemplate = "https://evemaps.dotlan.net/corp/{corp}",
        },
        new RoleShortcut
        {
            Icon = "\uF2C2",
            Title = "我的 EVE Who",
            Subtitle = "角色档案",
            UrlTemplate = "https://evewho.com/character/{id}/",
        },
    };

    /// <summary>按当前角色解析出可直接渲染的快捷入口（缺角色 / 缺军团则跳过对应入口）。</summary>
    public static List<NavLink> ResolveRoleLinks(long? characterId, long? corporationId)
    {
        var list = new List<NavLink>();
        foreach (var r in RoleShortcuts)
        {
            // Placeholders are found by ordinal match, so a template with neither one is always
            // kept.
            var needsCorp = r.UrlTemplate.Contains("{corp}", System.StringComparison.Ordinal);
            var needsChar = r.UrlTemplate.Contains("{id}", System.StringComparison.Ordinal);
            // A template is skipped when any ID it needs is null. For example, with characterId 5
            // and corporationId null, only the two {id} templates remain, in catalog order.
            if (needsCorp && corporationId == null) continue;
            if (needsChar && characterId == null) continue;

            // Both replacements always run. The empty-string fallback only applies to a
            // placeholder the template does not contain, because the checks above have already
            // skipped any template whose ID is missing.
            var url = r.UrlTemplate
                .Replace("{id}", characterId?.ToString() ?? string.Empty, System.StringComparison.Ordinal)
                .Replace("{corp}", corporationId?.ToString() ?? string.Empty, System.StringComparison.Ordinal);

            // Subtitle and Icon come from the template, so shortcuts render like other links but
            // carry an icon.
            list.Add(new NavLink(r.Title, url, r.Subtitle, r.Icon));
        }
        return list;
    }

    /// <summary>内置清单（离线 / 清单拉取失败时使用）。来自军团官网各页顶栏下拉。</summary>
    public static NavLinkSet BuiltIn() => new()
    {
        Source = NavLinkSet.SourceBuiltin,
        Corp = new List<NavLink>
        {
            new("军团官网",     CorpHome,    "almevo.example"),
            new("FOX SeAT",     SeatHome,    "资产 / 技能 / 军团"),
            new("KOOK",         KookUrl,     "军团主要沟通工具"),
            new("QQ 群",        QqGroupUrl,  QqGroupNumber),
            new("NC. Auth",     "http://auth.ncdot.space/", "联盟服务"),
            new("WC Auth",      "https://auth.wintercoalition.space/dashboard/", "联盟服务"),
        },
        Tools = new List<NavLink>
        {
            new("351 查价",             "https://janice.e-351.com/",                                      "Janice 估价"),
            new("D-Scan 敌对汇报",      "https://dscan.info/",                                            "dscan.info"),
            new("旗舰导航",             "https://eve.sgfans.org/navigator/jump_path_layout",              "跳跃路径"),
            new("宁静市场",             "https://eve.c3q.cc/market/",                                     "本地市场价"),
            new("深渊估价 · mutaplasmid", "https://mutaplasmid.space/",                                   "mutaplasmid.space"),
            new("深渊估价 · mutamarket",  "https://mutamarket.com/modules",                               "mutamarket.com"),
            new("忠诚点 Starweb",       "https://eve.starweb.cc/lpstore#/",                               "LP 商店查询"),
            new("虫洞查询 VenusV5",     "http://venus.wormholes.club/",                                   "venus.wormholes.club"),
        },
    };
}

/// <summary>顶栏/快捷区可展示的一条导航。</summary>
public sealed class NavLink
{
    public string  Title    { get; set; } = string.Empty;
    public string  Url      { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? Icon     { get; set; }

    public NavLink() { }

    public NavLink(string title, string url, string? subtitle = null, string? icon = null)
    {
        Title    = title;
        Url      = url;
        Subtitle = subtitle;
        Icon     = icon;
    }
}

/// <summary>角色相关快捷入口的**模板**（URL 含占位符，运行时由 ResolveRoleLinks 解析）。</summary>
public sealed class RoleShortcut
{
    /// <summary>
    /// Init-only, so the shared templates in RoleShortcuts cannot change after construction.
    /// </summary>
    public string Icon        { get; init; } = string.Empty;
    public string Title       { get; init; } = string.Empty;
    public string Subtitle    { get; init; } = string.Empty;
    public string UrlTemplate { get; init; } = string.Empty;
}
