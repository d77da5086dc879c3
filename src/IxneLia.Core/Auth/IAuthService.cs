/*
 * Defines the authentication contract the app works against. An implementation reports its mode
 * and exposes the current session. It raises SessionChanged when the session changes, and it
 * offers login, validation and logout. AuthSession holds the token and its expiry, and it reads
 * numeric IDs by decoding the token's middle segment.
 */
namespace IxneLia.Core.Auth;

public enum AuthMode
{
    AlmevoSso,
    LocalDebug
}

public sealed record AuthSession(string CharacterName, string Token, DateTime ExpiresAt)
{
    /// <summary>令牌（JWT）载荷中的角色 ID；令牌不是 JWT 或缺少该声明时为 null。</summary>
    public long? CharacterId => ReadClaim("characterId");

    /// <summary>令牌（JWT）载荷中的军团 ID；令牌不是 JWT 或缺少该声明时为 null。</summary>
    public long? CorporationId => ReadClaim("corporationId");

    private long? ReadClaim(string name)
    {
        // A JWT has exactly three dot-separated segments and the payload is the second one, so any
        // other count gives null.
        var parts = Token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]));
            // The payload is base64url-encoded JSON. A missing claim gives null, and so does a
            // number too large for Int64. A string-valued claim throws inside TryGetInt64, and the
            // catch below turns that into null.
            return doc.RootElement.TryGetProperty(name, out var claim) && claim.TryGetInt64(out var id) ? id : null;
        }
        catch
        {
            // Malformed base64url or JSON also ends here, so reading CharacterId or CorporationId
            // never throws.
            return null;
        }
    }
}

public sealed record AuthResult(bool Success, string? CharacterName, string? Error);

public interface IAuthService
{
    AuthMode Mode { get; }
    AuthSession? CurrentSession { get; }
    event EventHandler SessionChanged;

    Task<AuthResult> LoginAsync(CancellationToken ct = default);
    Task<bool> ValidateAsync(CancellationToken ct = default);
    Task LogoutAsync();
}
