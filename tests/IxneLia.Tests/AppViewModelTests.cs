/*
 * Exercises the app's view models against real RemoteAuthService, ConfigService and
 * JanicePricingService instances that talk to the local server started through Servers, plus one
 * hand-written IAuthService double. Each test gets its own config file from Servers.NewConfig or
 * NewConfigPath, so settings and sessions start empty per test. Login tests drive LoginCommand and
 * watch LoginSucceeded. Main-window tests plant a session in the loaded config before the auth
 * service is built. Navigation and appraisal tests check the bound text and collections, including
 * choices written back to the config.
 */
using System.Globalization;
using IxneLia.App.ViewModels;
using IxneLia.Core.Auth;
using IxneLia.Core.Config;
using IxneLia.Core.Services;

namespace IxneLia.Tests;

public class LoginViewModelTests
{
    [Fact]
    public async Task SignInThroughTheCorpSiteRaisesLoginSucceeded()
    {
        // Servers.Base starts the shared server on first read and points the sign-in flow at it,
        // so this is a real login round trip.
        var auth = new RemoteAuthService(Servers.NewConfig(), Servers.Base);
        var viewModel = new LoginViewModel(auth);
        var succeeded = false;
        viewModel.LoginSucceeded += (_, _) => succeeded = true;

        // ExecuteAsync awaits the whole login, so the assertions below see the finished state,
        // including CanLogin turned back on.
        await viewModel.LoginCommand.ExecuteAsync(null);

        Assert.True(succeeded);
        Assert.False(viewModel.HasError);
        Assert.True(viewModel.CanLogin);
        Assert.Equal(Servers.CharacterName, auth.CurrentSession?.CharacterName);
    }

    [Fact]
    public async Task FailedOrThrowingSignInShowsTheErrorAndFreesTheButton()
    {
        var auth = new RefusingAuth();
        var viewModel = new LoginViewModel(auth);
        var succeeded = false;
        viewModel.LoginSucceeded += (_, _) => succeeded = true;

        // First pass: LoginAsync returns a refused AuthResult, and its Error text becomes the
        // status unchanged, with no prefix.
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.HasError);
        Assert.Equal("换取登录态失败：ticket 无效", viewModel.StatusText);

        // Second pass: LoginAsync throws instead of returning a result, and the view model shows
        // the exception message after its login-failed prefix.
        auth.Throw = true;
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.Equal("登录失败：网络不可用", viewModel.StatusText);
        Assert.False(succeeded);
        // The button label is back to the sign-in text, so the busy state was cleared even after
        // the exception.
        Assert.Equal("EVE 登录", viewModel.LoginButtonText);
    }

    /// <summary>
    /// IAuthService double with no session: depending on Throw it refuses or throws, and its
    /// SessionChanged accessors drop every subscriber, so the event never fires.
    /// </summary>
    private sealed class RefusingAuth : IAuthService
    {
        public bool Throw { get; set; }
        public AuthMode Mode => AuthMode.AlmevoSso;
        public AuthSession? CurrentSession => null;
        public event EventHandler SessionChanged { add { } remove { } }

        /// <summary>
        /// The throw expression throws at call time, before any Task exists, so callers must catch
        /// a synchronous exception as well as a faulted task.
        /// </summary>
        public Task<AuthResult> LoginAsync(CancellationToken ct = default) => Throw
            ? throw new HttpRequestException("网络不可用")
            : Task.FromResult(new AuthResult(false, null, "换取登录态失败：ticket 无效"));

        public Task<bool> ValidateAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task LogoutAsync() => Task.CompletedTask;
    }
}

public class MainViewModelTests
{
    /// <summary>
    /// Edits the loaded config without saving it. This works because Load hands out one shared
    /// instance, as ConfigServiceTests checks, so the service built next restores this session.
    /// </summary>
    private static RemoteAuthService RestoredSession(string token, double lifetimeSeconds = 86400)
    {
        var config = Servers.NewConfig();
        var saved = config.Load();
        saved.Auth.CharacterName = Servers.CharacterName;
        saved.Auth.Token = token;
        // Expiry is relative to now. The default 86400 seconds is one day, and a short value lets
        // a test watch the session expire while it runs.
        saved.Auth.ExpiresAt = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
        return new RemoteAuthService(config, Servers.Base);
    }

    [Fact]
    public async Task LogoutLosesTheSession()
    {
        var auth = RestoredSession("some-token");
        var viewModel = new MainViewModel(auth);
        // While signed in, AuthStatus joins the character name with the SSO mode label, and the
        // button offers logout.
        Assert.Equal($"{Servers.CharacterName} · 官网 SSO", viewModel.AuthStatus);
        Assert.Equal("退出登录", viewModel.LoginButtonText);
        var lost = false;
        viewModel.AuthenticationLost += (_, _) => lost = true;

        // 与「退出登录」按钮（ToggleLoginCommand）同一条路；该命令的另一分支会弹 MessageBox，这里跑不了 WPF。
        await auth.LogoutAsync();

        // A logout made on the service alone raises AuthenticationLost and resets both labels, so
        // the view model follows the service's change notification.
        Assert.True(lost);
        Assert.Equal("未登录", viewModel.AuthStatus);
        Assert.Equal("EVE 登录", viewModel.LoginButtonText);
    }

    [Fact]
    public async Task ASessionTheServerRefusesIsLostOnValidation()
    {
        // The server does not know this token, so validation fails even though the local expiry is
        // a day away.
        var viewModel = new MainViewModel(RestoredSession("revoked-or-unknown"));
        var lost = false;
        viewModel.AuthenticationLost += (_, _) => lost = true;

        await viewModel.ValidateSessionAsync();

        Assert.True(lost);
        Assert.False(viewModel.IsAuthenticated);

        // 程序运行期间到期的会话：复核时同样失去，而不是继续显示已登录。
        var expiring = new MainViewModel(RestoredSession("expiring", 0.3));
        // Waiting 400 ms outlasts the 0.3 second lifetime, so this case covers a session that
        // expired after the view model was built.
        await Task.Delay(400);
        await expiring.ValidateSessionAsync();
        Assert.False(expiring.IsAuthenticated);
    }
}

public class NavigationViewModelTests
{
    [Fact]
    public async Task IdentityAndRoleLinksComeFromTheSessionAndRefreshFetchesTheCorpList()
    {
        var config = Servers.NewConfig();
        var auth = new RemoteAuthService(config, Servers.Base);
        // A real login first, so NavigationViewModel is built with a session whose claims carry
        // both ids.
        Assert.True((await auth.LoginAsync()).Success);

        var viewModel = new NavigationViewModel(config, auth);

        Assert.Equal("I", viewModel.IdentityInitial);
        Assert.Equal($"军团 ID {Servers.CorporationId} · 角色 ID {Servers.CharacterId} · 登录态有效 7 天", viewModel.IdentityDetail);
        // Four role links need both the character id and the corporation id, as
        // NavigationTests.RoleLinksSkipWhatLacksAnId shows.
        Assert.Equal(4, viewModel.RoleLinks.Count);
        Assert.False(viewModel.ShowRoleFallback);
        // The new config file holds no fetched list yet, so the cache does not count as fresh.
        Assert.False(viewModel.IsCacheFresh);

        await viewModel.RefreshAsync();

        Assert.Equal("来自军团官网", viewModel.SourceText);
        Assert.Contains(viewModel.CorpLinks, l => l.Title == "军团 Wiki");
        Assert.True(viewModel.IsCacheFresh);
    }

    [Fact]
    public void WithoutASessionTheRoleLinksGiveWayToTheFallback()
    {
        var config = Servers.NewConfig();
        // No login took place and the config is new, so the service has no session.
        var viewModel = new NavigationViewModel(config, new RemoteAuthService(config, Servers.Base));

        Assert.Equal("未登录", viewModel.IdentityName);
        Assert.Empty(viewModel.RoleLinks);
        Assert.True(viewModel.ShowRoleFallback);
    }
}

public class AppraisalViewModelTests
{
    /// <summary>
    /// Formats in the current culture, so the expected text matches whatever locale the machine
    /// uses.
    /// </summary>
    private static string Isk(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ISK";

    [Fact]
    public async Task AppraisalShowsRowsAndSwitchesPricingAndPercentageWithoutAppraisingAgain()
    {
        // Read only for its side effect: starting the server and setting IXNELIA_JANICE before the
        // pricing service is created.
        _ = Servers.Base;
        var path = Servers.NewConfigPath();
        // Three lines: a tab-separated quantity, a bare name priced as one unit, and an unknown
        // item that ends up in the status text.
        var viewModel = new AppraisalViewModel(new ConfigService(path)) { InputText = "Tritanium\t1000\nRifter\nNo Such Item" };

        await viewModel.AppraiseCommand.ExecuteAsync(null);

        Assert.Equal(2, viewModel.Rows.Count);
        Assert.Equal("共 2 项 · 有内容未识别：No Such Item", viewModel.StatusText);
        // Split pricing is the default: 1000 × 4.1 for Tritanium plus 457500 for one Rifter gives
        // 461,600.00 ISK.
        Assert.Equal(Isk(1000 * 4.1m + 457500m), viewModel.TotalText);
        Assert.True(viewModel.CanOperate);
        var result = viewModel.Result;

        viewModel.SelectedPricingLabel = viewModel.PricingOptions.Single(o => o.Key == "buy").Label;
        // Assert.Same shows the new pricing is applied to the stored result, not fetched again.
        Assert.Same(result, viewModel.Result);
        Assert.Equal(Isk(1000 * 3.9m + 420000m), viewModel.TotalText);
        Assert.Equal((3.9m).ToString("N2", CultureInfo.CurrentCulture), viewModel.Rows[0].UnitText);

        // 50 percent halves the buy total: (3900 + 420000) / 2 = 211,950.00 ISK. Text that is not
        // a number falls back to the full total.
        viewModel.PercentageText = "50";
        Assert.Equal(Isk((1000 * 3.9m + 420000m) / 2), viewModel.TotalText);
        viewModel.PercentageText = "abc";
        Assert.Equal(Isk(1000 * 3.9m + 420000m), viewModel.TotalText);

        // Picking a market saves the pricing, percentage and market id together. Amarr is id 115,
        // as JaniceMarkets.Find confirms.
        viewModel.SelectedMarketName = "Amarr";
        var saved = new ConfigService(path).Load().Appraisal;
        Assert.Equal(("buy", 50m, 115), (saved.Pricing, saved.Percentage, saved.MarketId));
    }

    [Fact]
    public async Task EmptyInputAndARefusedKeyAreReported()
    {
        _ = Servers.Base;
        var config = Servers.NewConfig();
        // The unsaved key still reaches AppraisalViewModel through the shared loaded config.
        config.Load().Appraisal.ApiKey = "wrong-key";
        var viewModel = new AppraisalViewModel(config) { InputText = "  " };
        // Whitespace-only input disables CanAppraise, but running the command directly still
        // reports the empty list.
        Assert.False(viewModel.CanAppraise);

        await viewModel.AppraiseCommand.ExecuteAsync(null);
        Assert.Equal("请先在左侧粘贴要估价的物品清单。", viewModel.StatusText);

        viewModel.InputText = "Tritanium";
        await viewModel.AppraiseCommand.ExecuteAsync(null);
        Assert.Contains("API Key", viewModel.StatusText);
        Assert.False(viewModel.HasResult);
        // A refused key leaves no result, and the total falls back to the dash placeholder.
        Assert.Equal("—", viewModel.TotalText);
    }
}
