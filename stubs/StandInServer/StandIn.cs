// 替身（stand-in）服务器：在本机一个回环端口上代替两台本机连不上的外部服务器——
// 军团官网（客户端 SSO、会话校验、登出、assets/js/data.js）与 Janice 估价接口（见 Janice.cs）。
// 启动参数：--urls http://127.0.0.1:5080 --CharacterName 名字 --CharacterId 角色ID --CorporationId 军团ID
//          --JaniceKeys key1,key2（接受的 Janice API Key）
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

StandIn.Create(args).Run();

public static class StandIn
{
    private const int TokenLifetimeSeconds = 7 * 24 * 3600;

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var cfg = app.Configuration;
        var characterName = cfg["CharacterName"] ?? "Stand-in Pilot";
        var characterId = long.Parse(cfg["CharacterId"] ?? "90000001");
        var corporationId = long.Parse(cfg["CorporationId"] ?? "98000001");
        var janiceKeys = (cfg["JaniceKeys"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var dataDir = Path.Combine(AppContext.BaseDirectory, "data");

        var signingKey = RandomNumberGenerator.GetBytes(32);
        var tickets = new ConcurrentDictionary<string, byte>();
        var revoked = new ConcurrentDictionary<string, byte>();

        // —— 军团官网 ——
        app.MapGet("/sso/client-login", (string cb) =>
        {
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tickets[ticket] = 0;
            return Results.Redirect(cb + (cb.Contains('?') ? '&' : '?') + "ticket=" + ticket);
        });

        app.MapPost("/sso/client-ticket", (TicketRequest body) =>
        {
            if (body.Ticket is null || !tickets.TryRemove(body.Ticket, out _))
                return Results.BadRequest(new { error = "ticket 无效或已被使用" });
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = Sign(signingKey, new
            {
                sub = characterId.ToString(),
                characterId,
                corporationId,
                name = characterName,
                jti = Guid.NewGuid().ToString("N"),
                iat = now,
                exp = now + TokenLifetimeSeconds,
            });
            return Results.Ok(new { clientToken = token, characterName, expiresIn = TokenLifetimeSeconds });
        });

        app.MapGet("/api/client/me", (HttpRequest req) =>
            Verify(signingKey, revoked, req) is null
                ? Results.Unauthorized()
                : Results.Ok(new { loggedIn = true, characterName }));

        app.MapPost("/sso/client-logout", (HttpRequest req) =>
        {
            if (Verify(signingKey, revoked, req) is { } jti) revoked[jti] = 0;
            return Results.Ok(new { loggedIn = false });
        });

        app.MapGet("/assets/js/data.js", () =>
            Results.File(Path.Combine(dataDir, "data.js"), "text/javascript; charset=utf-8"));

        Janice.Map(app, Path.Combine(dataDir, "items.tsv"), janiceKeys);
        return app;
    }

    private static string Sign(byte[] key, object payload)
    {
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return head + "." + body + "." + SignatureOf(key, head + "." + body);
    }

    private static string SignatureOf(byte[] key, string signedPart) =>
        Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(signedPart)));

    /// <summary>校验 Bearer 令牌的签名、有效期与是否已登出；有效时返回其 jti。</summary>
    private static string? Verify(byte[] key, ConcurrentDictionary<string, byte> revoked, HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var parts = auth[7..].Trim().Split('.');
        if (parts.Length != 3) return null;
        var expected = SignatureOf(key, parts[0] + "." + parts[1]);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
        var jti = doc.RootElement.GetProperty("jti").GetString()!;
        var expired = doc.RootElement.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return expired || revoked.ContainsKey(jti) ? null : jti;
    }

    private sealed record TicketRequest(string? Ticket);
}
