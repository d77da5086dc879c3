/*
 * Holds one navigation list split into corp and tool groups, with a source tag and a UTC
 * timestamp. The UI reads the tag through SourceText, and IsCacheFresh reads the timestamp. The
 * service and the cache loader treat a set with both groups empty as no list at all.
 */
using System.Collections.Generic;

namespace IxneLia.Core.Navigation;

/// <summary>一份导航清单（军团 / 工具两组）及其来源。</summary>
public sealed class NavLinkSet
{
    public const string SourceOnline = "online";
    public const string SourceCache = "cache";
    public const string SourceBuiltin = "builtin";

    public List<NavLink> Corp  { get; set; } = new();
    public List<NavLink> Tools { get; set; } = new();
    public string Source       { get; set; } = SourceBuiltin;
    public DateTime UpdatedAt  { get; set; }

    /// <summary>界面上展示的清单来源说明。</summary>
    public string SourceText => Source switch
    {
        SourceOnline => "来自军团官网",
        SourceCache  => "军团官网清单（本地缓存）",
        _            => "内置清单（离线）",
    };

    public bool IsEmpty => Corp.Count == 0 && Tools.Count == 0;
}
