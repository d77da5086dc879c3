/*
 * Posts pasted item text to Janice's v2 appraisal endpoint and maps the JSON reply to
 * AppraisalResult and AppraisalLine, keeping the buy, split and sell figures side by side.
 * AppraiseAsync turns auth, rate-limit, other HTTP, connection, timeout and JSON failures into
 * JanicePricingException, while a cancellation by the caller propagates unchanged.
 * JanicePricing.Pick picks one figure by pricing string, and anything other than "buy" or "sell"
 * means split. JaniceMarkets lists market ids with names and falls back to its first entry.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace IxneLia.Core.Services;

/// <summary>
/// Janice 估价（v2 appraisal 接口）：把粘贴的物品清单原样提交，取回逐项与合计的买入 / 中间 / 卖出价。
/// 三种口径都保留，界面切换口径时无需重新估价。设置了 IXNELIA_JANICE 时改用该地址。
/// </summary>
public sealed class JanicePricingService
{
    private const string DefaultBase = "https://janice.e-351.com";

    /// <summary>军团内置 Key：玩家未在设置里填写自己的 Key 时使用。</summary>
    private const string CorpApiKey = "almevo-corp-janice-key";

    /// <summary>
    /// Web defaults give case-insensitive, camelCase names, so the PascalCase records below bind to
    /// camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _base;

    public JanicePricingService()
    {
        // An empty IXNELIA_JANICE counts as unset. The trailing slash is trimmed so that "base/"
        // plus "/api/..." does not produce a double slash.
        _base = (Environment.GetEnvironmentVariable("IXNELIA_JANICE") is { Length: > 0 } custom ? custom : DefaultBase).TrimEnd('/');
        // UseProxy = false connects directly, ignoring any system proxy. PooledConnectionLifetime
        // recycles pooled connections every five minutes, which lets DNS changes take effect in
        // this long-lived client.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // When the 30 s timeout expires, it surfaces as a TaskCanceledException while ct is not
        // cancelled, and the catch below reports it as a connection failure.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<AppraisalResult> AppraiseAsync(string input, int marketId, string pricing, string? apiKey, CancellationToken ct = default)
    {
        // Only market and pricing vary per call, and every other query flag is fixed.
        var url = $"{_base}/api/rest/v2/appraisal?market={marketId}&designation=appraisal&pricing={pricing}" +
                  "&pricingVariant=immediate&persist=true&compactize=true&pricePercentage=1";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(input, Encoding.UTF8, "text/plain"),
        };
        // A null, empty or whitespace-only key falls back to the built-in key. A user's key is
        // trimmed first.
        req.Headers.Add("X-ApiKey", string.IsNullOrWhiteSpace(apiKey) ? CorpApiKey : apiKey.Trim());

        Response? body;
        try
        {
            using var resp = await _http.SendAsync(req, ct);
            // These exceptions are thrown inside the try, but the catch filter does not match
            // JanicePricingException, so their messages reach the caller as written.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new JanicePricingException("Janice 拒绝了 API Key，请到设置里检查或清空自己的 Key。");
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new JanicePricingException("Janice 请求过于频繁，请稍后再试。");
            if (!resp.IsSuccessStatusCode)
                throw new JanicePricingException($"Janice 估价失败（HTTP {(int)resp.StatusCode}）。");
            body = await resp.Content.ReadFromJsonAsync<Response>(JsonOptions, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new JanicePricingException("无法连接 Janice：" + ex.Message);
        }
        // ReadFromJsonAsync gives null when the body is the JSON literal null.
        if (body is null) throw new JanicePricingException("Janice 返回了空结果。");

        // Missing items give an empty list, a missing name becomes "?" and missing prices become
        // 0, so one incomplete entry does not fail the whole appraisal.
        var lines = (body.Items ?? new()).Select(i => new AppraisalLine(
            i.ItemType?.Name ?? "?", i.Amount,
            i.EffectivePrices?.BuyPrice ?? 0, i.EffectivePrices?.SplitPrice ?? 0, i.EffectivePrices?.SellPrice ?? 0,
            i.EffectivePrices?.BuyPriceTotal ?? 0, i.EffectivePrices?.SplitPriceTotal ?? 0, i.EffectivePrices?.SellPriceTotal ?? 0)).ToList();

        // ShareUrl uses the same base as the request and is null when no code came back.
        return new AppraisalResult
        {
            Lines = lines,
            MarketName = body.Market?.Name,
            Failures = body.Failures?.Trim(),
            ShareUrl = string.IsNullOrEmpty(body.Code) ? null : $"{_base}/a/{body.Code}",
            DatasetTime = body.DatasetTime,
            TotalVolume = body.TotalVolume,
            TotalBuy = body.EffectivePrices?.TotalBuyPrice ?? 0,
            TotalSplit = body.EffectivePrices?.TotalSplitPrice ?? 0,
            TotalSell = body.EffectivePrices?.TotalSellPrice ?? 0,
        };
    }

    /// <summary>
    /// Positional records bind through their constructor parameters, and any missing decimal or
    /// long field becomes 0.
    /// </summary>
    private sealed record Response(string? Code, DateTime? DatasetTime, NamedValue? Market, string? Failures,
        decimal TotalVolume, TotalPrices? EffectivePrices, List<Item>? Items);
    private sealed record NamedValue(string? Name);
    private sealed record TotalPrices(decimal TotalBuyPrice, decimal TotalSplitPrice, decimal TotalSellPrice);
    private sealed record Item(long Amount, NamedValue? ItemType, ItemPrices? EffectivePrices);
    private sealed record ItemPrices(decimal BuyPrice, decimal SplitPrice, decimal SellPrice,
        decimal BuyPriceTotal, decimal SplitPriceTotal, decimal SellPriceTotal);
}

/// <summary>一次估价的结果：逐项明细 + 三种口径的合计。</summary>
public sealed class AppraisalResult
{
    public IReadOnlyList<AppraisalLine> Lines { get; init; } = Array.Empty<AppraisalLine>();
    public string? MarketName { get; init; }
    /// <summary>Janice 未能识别的内容（原文），全部识别时为空。</summary>
    public string? Failures { get; init; }
    public string? ShareUrl { get; init; }
    public DateTime? DatasetTime { get; init; }
    public decimal TotalVolume { get; init; }
    public decimal TotalBuy { get; init; }
    public decimal TotalSplit { get; init; }
    public decimal TotalSell { get; init; }

    public decimal Total(string pricing) => JanicePricing.Pick(pricing, TotalBuy, TotalSplit, TotalSell);
}

/// <summary>估价结果中的一项物品。</summary>
public sealed record AppraisalLine(string Name, long Quantity,
    decimal BuyPrice, decimal SplitPrice, decimal SellPrice,
    decimal BuyTotal, decimal SplitTotal, decimal SellTotal)
{
    public decimal UnitPrice(string pricing) => JanicePricing.Pick(pricing, BuyPrice, SplitPrice, SellPrice);
    public decimal Total(string pricing) => JanicePricing.Pick(pricing, BuyTotal, SplitTotal, SellTotal);
}

/// <summary>价格口径："buy" | "split" | "sell"。</summary>
public static class JanicePricing
{
    /// <summary>
    /// Label and Pick share one fallback: any value other than "buy" or "sell", including null or
    /// other casing, is treated as split.
    /// </summary>
    public static string Label(string pricing) => pricing switch
    {
        "buy" => "买入价",
        "sell" => "卖出价",
        _ => "中间价",
    };

    /// <summary>
    /// Matching is case-sensitive. Pick("sell", 10, 12, 14) returns 14, but Pick("Sell", 10, 12,
    /// 14) returns 12.
    /// </summary>
    internal static decimal Pick(string pricing, decimal buy, decimal split, decimal sell) => pricing switch
    {
        "buy" => buy,
        "sell" => sell,
        _ => split,
    };
}

/// <summary>Janice 支持的市场。</summary>
public sealed record JaniceMarket(int Id, string Name);

public static class JaniceMarkets
{
    /// <summary>
    /// The ids are sent as the market query parameter. Order matters, because both lookups fall
    /// back to All[0].
    /// </summary>
    public static readonly IReadOnlyList<JaniceMarket> All = new JaniceMarket[]
    {
        new(2, "Jita 4-4"),
        new(3, "R1O-GN"),
        new(4, "Perimeter TTT"),
        new(5, "Jita 4-4 + Perimeter TTT"),
        new(6, "NPC"),
        new(114, "MJ-5F9"),
        new(115, "Amarr"),
        new(116, "Rens"),
        new(117, "Dodixie"),
        new(118, "Hek"),
    };

    /// <summary>按 ID 查找，找不到时退回第一个（Jita 4-4）。</summary>
    public static JaniceMarket Find(int id) => All.FirstOrDefault(m => m.Id == id) ?? All[0];

    /// <summary>按名称查找，找不到时退回第一个（Jita 4-4）。</summary>
    public static JaniceMarket FindByName(string? name) => All.FirstOrDefault(m => m.Name == name) ?? All[0];
}

/// <summary>估价失败；消息可直接展示给玩家。</summary>
public sealed class JanicePricingException : Exception
{
    public JanicePricingException(string message) : base(message) { }
}
