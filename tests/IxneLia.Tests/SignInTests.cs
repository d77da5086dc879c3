/*
 * Follows a sign-in from login through saving, restoring from the file, server validation and
 * logout, and checks that AuthSession reads ids only from a JWT-shaped token's payload claims.
 */
using System.Buffers.Text;
using System.Text;
using IxneLia.Core.Auth;
using IxneLia.Core.Config;
using IxneLia.Core.Services;

namespace IxneLia.Tests;

public class SignInTests
{
    [Fact]
    public async Task LoginIsPersistedRestoredValidatedAndEndedByLogout()
    {
        var path = Servers.NewConfigPath();
        var auth = new RemoteAuthService(new ConfigService(path), Servers.Base);

        var result = await auth.LoginAsync();

        Assert.True(result.Success, result.Error);
        Assert.Equal(Servers.CharacterName, result.CharacterName);
        Assert.Equal(Servers.CharacterId, auth.CurrentSession!.CharacterId);
        Assert.Equal(Servers.CorporationId, auth.CurrentSession.CorporationId);

        // 下次启动：从配置文件恢复会话，并由服务端确认仍然有效。
        var restored = new RemoteAuthService(new ConfigService(path), Servers.Base);
        // A second service on the same file restores the same token without logging in again.
        Assert.Equal(auth.CurrentSession.Token, restored.CurrentSession?.Token);
        Assert.True(await restored.ValidateAsync());

        await restored.LogoutAsync();
        Assert.Null(restored.CurrentSession);
        // Logout clears the token from the saved file as well as from memory.
        Assert.Null(new ConfigService(path).Load().Auth.Token);

        // 登出后服务端不再认这个令牌：仍持有它的一方复核时失去会话。
        Assert.False(await auth.ValidateAsync());
        Assert.Null(auth.CurrentSession);
    }

    [Fact]
    public void IdsComeFromTheTokensClaimsOnly()
    {
        // A token of three dot-separated parts whose middle part is base64url JSON carrying only
        // characterId.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"characterId\":90000042}"));
        var jwt = new AuthSession("x", "e30." + payload + ".sig", DateTime.UtcNow);
        var opaque = new AuthSession("x", "opaque-token", DateTime.UtcNow);

        Assert.Equal(90000042, jwt.CharacterId);
        // The payload has no corporation claim, so CorporationId is null.
        Assert.Null(jwt.CorporationId);
        Assert.Null(opaque.CharacterId);
        // A middle part that is not valid base64url gives a null id rather than an exception.
        Assert.Null(new AuthSession("x", "a.!!.c", DateTime.UtcNow).CharacterId);
    }
}
