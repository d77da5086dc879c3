/*
 * Covers NavLinkService and NavigationCatalog: the built-in list until a fetched list is cached,
 * the six-hour freshness window, parsing the site's script data with fallbacks for KOOK and QQ,
 * and role links that depend on which ids exist.
 */
using IxneLia.Core.Config;
using IxneLia.Core.Navigation;

namespace IxneLia.Tests;

public class NavigationTests
{
    [Fact]
    public async Task BuiltInListUntilAFetchedListIsCachedForSixHours()
    {
        var path = Servers.NewConfigPath();
        _ = Servers.Base;
        using var service = new NavLinkService(new ConfigService(path));
        // A new config file has no cache, so the built-in list is served and nothing is fresh.
        Assert.Equal(NavLinkSet.SourceBuiltin, service.LoadCachedOrBuiltIn().Source);
        Assert.False(service.IsCacheFresh());

        var fetched = await service.FetchAsync();
        Assert.NotNull(fetched);
        Assert.Contains(fetched.Corp, l => l.Title == "军团 Wiki");
        Assert.Contains(fetched.Corp, l => l.Title == "KOOK" && l.Url == "https://kook.vip/standin");
        service.SaveCache(fetched);

        // A second service on the same path reads the cache that SaveCache wrote into the config.
        using var later = new NavLinkService(new ConfigService(path));
        Assert.True(later.IsCacheFresh());
        var cached = later.LoadCachedOrBuiltIn();
        Assert.Equal(NavLinkSet.SourceCache, cached.Source);
        Assert.Contains(cached.Tools, l => l.Title == "D-Scan 敌对汇报");

        // 超过 6 小时：仍先显示缓存，但不再算新鲜。
        cached.UpdatedAt = DateTime.UtcNow.AddHours(-7);
        Assert.False(later.IsCacheFresh());
        Assert.Equal(NavLinkSet.SourceCache, later.LoadCachedOrBuiltIn().Source);
    }

    [Fact]
    public void ParseReadsTheDropdownAndFallsBackForKookAndQq()
    {
        // The second auth link has an empty label and is left out of the parsed list.
        const string js = """
            window.SITE_DATA = {
                contact: { kook: { url: 'https://kook.vip/abc' } },
                layout: {
                    NAV_DROPDOWN: {
                        authLinks: [ { label: 'SeAT', href: 'https://www.seat.test/x' }, { label: '', href: 'https://skip.test' } ],
                        toolLinks: [ { label: 'Janice', href: 'https://janice.test/' } ],
                    }
                },
            };
            """;

        var set = NavLinkService.Parse(js);

        // Order: the site entry first, then the parsed auth links, then KOOK from contact, then QQ
        // from the catalog constants.
        Assert.Equal(new[] { "军团官网", "SeAT", "KOOK", "QQ 群" }, set.Corp.Select(l => l.Title));
        // The subtitle is the link's host without its www prefix.
        Assert.Equal("seat.test", set.Corp[1].Subtitle);
        Assert.Equal("https://kook.vip/abc", set.Corp[2].Url);
        Assert.Equal(NavigationCatalog.QqGroupUrl, set.Corp[3].Url);
        Assert.Equal(NavigationCatalog.QqGroupNumber, set.Corp[3].Subtitle);
        Assert.Equal("Janice", Assert.Single(set.Tools).Title);
        // Whitespace and an HTML page both parse to an empty set, which the service treats as a
        // failed fetch.
        Assert.True(NavLinkService.Parse("  ").IsEmpty);
        // 返回的不是清单（官网改版 / 维护页）：解析为空，拉取算失败，旧清单保留。
        Assert.True(NavLinkService.Parse("<html><body>站点维护中</body></html>").IsEmpty);
    }

    [Fact]
    public void RoleLinksSkipWhatLacksAnId()
    {
        // With only one id, only the two links that id supports are produced.
        var charOnly = NavigationCatalog.ResolveRoleLinks(5, null);
        var corpOnly = NavigationCatalog.ResolveRoleLinks(null, 7);

        Assert.Equal(new[] { "https://zkillboard.com/character/5/", "https://evewho.com/character/5/" }, charOnly.Select(l => l.Url));
        Assert.Equal(new[] { "https://zkillboard.com/corporation/7/", "https://evemaps.dotlan.net/corp/7" }, corpOnly.Select(l => l.Url));
        Assert.Equal(4, NavigationCatalog.ResolveRoleLinks(5, 7).Count);
    }
}
