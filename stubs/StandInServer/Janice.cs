// 替身（stand-in）：代替 Janice 的估价接口（POST /api/rest/v2/appraisal）与估价分享页（GET /a/{code}）。
// 按自带物品表 data/items.tsv（英文名、中文名、单件体积、买入价、卖出价）解析粘贴的文本并计价：
// 游戏内复制的制表符文本、"名称 xN"、EFT 配装，英文或中文名；认不出的行记入 failures。
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class Janice
{
    private static readonly Dictionary<int, string> Markets = new()
    {
        [2] = "Jita 4-4", [3] = "R1O-GN", [4] = "Perimeter TTT", [5] = "Jita 4-4 + Perimeter TTT", [6] = "NPC",
        [114] = "MJ-5F9", [115] = "Amarr", [116] = "Rens", [117] = "Dodixie", [118] = "Hek",
    };

    private static readonly Regex AmountSuffix = new(@"^(?<name>.+?)\s+x\s*(?<amount>[\d,.\s]+)$", RegexOptions.IgnoreCase);

    private sealed record ItemType(string Name, decimal Volume, decimal Buy, decimal Sell)
    {
        public decimal Split => (Buy + Sell) / 2;
    }

    private sealed record Line(ItemType Type, long Amount);

    public static void Map(WebApplication app, string itemFile, string[] keys)
    {
        var items = new Dictionary<string, ItemType>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in File.ReadLines(itemFile).Skip(1).Where(r => r.Length > 0))
        {
            var c = row.Split('\t');
            var type = new ItemType(c[0], Num(c[2]), Num(c[3]), Num(c[4]));
            items[c[0]] = type;
            items[c[1]] = type;
        }
        // datasetTime is the stub's start time, whereas Janice reports the time of its market
        // data.
        var datasetTime = DateTime.UtcNow;
        var saved = new ConcurrentDictionary<string, (string Market, List<Line> Lines)>();

        // Prices come from the fixed item table whatever market is asked for, and only names in
        // that table are recognised. Janice itself prices each appraisal from the chosen market's
        // data across all item types.
        app.MapPost("/api/rest/v2/appraisal", async (HttpRequest req, int market) =>
        {
            if (!keys.Contains(req.Headers["X-ApiKey"].ToString()))
                return Results.Json(new { error = "Invalid API key" }, statusCode: 401);
            if (!Markets.TryGetValue(market, out var marketName))
                return Results.BadRequest(new { error = "Unknown market" });

            var text = await new StreamReader(req.Body).ReadToEndAsync();
            var (lines, failures) = Parse(text, items);
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
            saved[code] = (marketName, lines);
            return Results.Ok(new
            {
                code,
                datasetTime,
                market = new { id = market, name = marketName },
                failures = string.Join("\n", failures),
                totalVolume = lines.Sum(l => l.Type.Volume * l.Amount),
                effectivePrices = new
                {
                    totalBuyPrice = lines.Sum(l => l.Type.Buy * l.Amount),
                    totalSplitPrice = lines.Sum(l => l.Type.Split * l.Amount),
                    totalSellPrice = lines.Sum(l => l.Type.Sell * l.Amount),
                },
                items = lines.Select(l => new
                {
                    amount = l.Amount,
                    itemType = new { name = l.Type.Name, volume = l.Type.Volume },
                    effectivePrices = new
                    {
                        buyPrice = l.Type.Buy, splitPrice = l.Type.Split, sellPrice = l.Type.Sell,
                        buyPriceTotal = l.Type.Buy * l.Amount,
                        splitPriceTotal = l.Type.Split * l.Amount,
                        sellPriceTotal = l.Type.Sell * l.Amount,
                    },
                }),
            });
        });

        // Saved appraisals live only in memory until the stub stops, and this page lists split
        // totals only, unlike Janice's persisted full appraisal pages.
        app.MapGet("/a/{code}", (string code) =>
        {
            if (!saved.TryGetValue(code, out var a)) return Results.NotFound();
            var html = new StringBuilder($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Appraisal {code}</title></head><body>");
            html.Append($"<h1>Appraisal {code} · {WebUtility.HtmlEncode(a.Market)}</h1><table><tr><th>Item</th><th>Amount</th><th>Split</th></tr>");
            foreach (var l in a.Lines)
                html.Append($"<tr><td>{WebUtility.HtmlEncode(l.Type.Name)}</td><td>{l.Amount}</td><td>{l.Type.Split * l.Amount:N2}</td></tr>");
            html.Append($"</table><p>Total split: {a.Lines.Sum(l => l.Type.Split * l.Amount):N2} ISK</p></body></html>");
            return Results.Content(html.ToString(), "text/html; charset=utf-8");
        });
    }

    /// <summary>逐行识别物品与数量，同名物品合并（保持首次出现的顺序）。</summary>
    private static (List<Line>, List<string>) Parse(string text, Dictionary<string, ItemType> items)
    {
        var lines = new List<Line>();
        var failures = new List<string>();

        void Add(string name, long amount, string source)
        {
            if (!items.TryGetValue(name.Trim(), out var type))
            {
                if (!failures.Contains(source)) failures.Add(source);
                return;
            }
            var i = lines.FindIndex(l => l.Type == type);
            if (i >= 0) lines[i] = lines[i] with { Amount = lines[i].Amount + amount };
            else lines.Add(new Line(type, amount));
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // EFT 标题 [舰船, 配装名]；空槽位 [Empty High slot] 跳过。
                var ship = line[1..^1].Split(',')[0].Trim();
                if (!(ship.StartsWith("Empty ", StringComparison.OrdinalIgnoreCase) && ship.EndsWith(" slot", StringComparison.OrdinalIgnoreCase)))
                    Add(ship, 1, line);
                continue;
            }
            if (line.Contains('\t'))
            {
                var cols = line.Split('\t');
                Add(cols[0], cols.Length > 1 ? Amount(cols[1]) : 1, line);
                continue;
            }
            var m = AmountSuffix.Match(line);
            if (m.Success)
            {
                Add(m.Groups["name"].Value, Amount(m.Groups["amount"].Value), line);
                continue;
            }
            // EFT 装备行："装备, 弹药"
            foreach (var part in line.Split(", ")) Add(part, 1, line);
        }
        return (lines, failures);
    }

    private static long Amount(string text)
    {
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? 1 : long.Parse(digits, CultureInfo.InvariantCulture);
    }

    private static decimal Num(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
}
