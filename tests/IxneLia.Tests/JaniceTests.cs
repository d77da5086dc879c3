/*
 * Runs JanicePricingService against the local server: merging input lines, totals for all three
 * pricings, the share page, a refused key, and the market lookup fallback.
 */
using IxneLia.Core.Services;

namespace IxneLia.Tests;

public class JaniceTests
{
    [Fact]
    public async Task AppraisalMergesLinesKeepsEveryPricingAndLinksTheSharePage()
    {
        _ = Servers.Base;
        var service = new JanicePricingService();

        // The first two lines name Tritanium in English and Chinese and merge into one line of
        // 1500. The bracketed fitting header yields a Rifter. Market id 2 is Jita.
        var result = await service.AppraiseAsync("Tritanium\t1,000\n三钛合金 x500\n[Rifter, 测试]\nNo Such Item", 2, "split", null);

        Assert.Equal("Jita 4-4", result.MarketName);
        Assert.Equal("No Such Item", result.Failures);
        var tritanium = result.Lines[0];
        Assert.Equal(("Tritanium", 1500L), (tritanium.Name, tritanium.Quantity));
        Assert.Equal(4.3m, tritanium.UnitPrice("sell"));
        Assert.Equal(1500 * 3.9m, tritanium.Total("buy"));
        // Every pricing is kept on the result. For example, buy gives 1500 × 3.9 + 420000 =
        // 425,850.
        Assert.Equal(1500 * 3.9m + 420000m, result.Total("buy"));
        Assert.Equal(1500 * 4.1m + 457500m, result.Total("split"));
        Assert.Equal(1500 * 4.3m + 495000m, result.Total("sell"));

        // The share link points at the same server, and fetching it returns a page that names the
        // Rifter.
        Assert.StartsWith(Servers.Base + "/a/", result.ShareUrl);
        using var http = new HttpClient();
        Assert.Contains("Rifter", await http.GetStringAsync(result.ShareUrl));
    }

    [Fact]
    public async Task RefusedKeyIsReportedAsJanicePricingException()
    {
        _ = Servers.Base;
        var error = await Assert.ThrowsAsync<JanicePricingException>(
            () => new JanicePricingService().AppraiseAsync("Tritanium", 2, "split", "wrong-key"));
        Assert.Contains("API Key", error.Message);
    }

    [Fact]
    public void UnknownMarketsFallBackToTheFirst()
    {
        // Unknown ids such as 999 and unknown names both fall back to the first market, id 2.
        Assert.Equal("Amarr", JaniceMarkets.Find(115).Name);
        Assert.Equal(2, JaniceMarkets.Find(999).Id);
        Assert.Equal(2, JaniceMarkets.FindByName("Nowhere").Id);
    }
}
