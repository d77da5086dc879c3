/*
 * Persisted login state, which RemoteAuthService restores at construction, rewrites on login and
 * clears on logout or rejection.
 */
namespace IxneLia.Core.Config;

public sealed class AuthConfig
{
    public string Mode { get; set; } = "AlmevoSso";
    public string? CharacterName { get; set; }
    public string? Token { get; set; }
    public DateTime? ExpiresAt { get; set; }
}
