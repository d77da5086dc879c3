namespace IxneLia.Core.Auth;

public enum AuthMode
{
    AlmevoSso,
    LocalDebug
}

public sealed record AuthSession(string CharacterName, string Token, DateTime ExpiresAt);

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
