/*
 * Tests the settings and update view models with UpdateService pointed at an unreachable feed, so
 * update checks and downloads fail locally. Also covers UpdateNoticeStore's one-time notice per
 * version and UpdateSourceGuard's prerelease filter and URL redaction. A module initializer runs
 * Velopack first, since UpdateManager needs it to have run.
 */
using System.Runtime.CompilerServices;
using IxneLia.App.Services;
using IxneLia.App.ViewModels;
using IxneLia.Core.Config;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace IxneLia.Tests;

internal static class VelopackStartup
{
    /// <summary>与程序的 Main 一样：UpdateManager 之前先运行 Velopack。</summary>
    [ModuleInitializer]
    internal static void Run() => VelopackApp.Build().Run();
}

public class SettingsViewModelTests
{
    [Fact]
    public async Task ChoicesAreSavedAndUpdatesNeedAnInstalledCopy()
    {
        var path = Servers.NewConfigPath();
        var config = new ConfigService(path);
        // Port 9 on localhost gives an unreachable feed. The prerelease flag is read from the
        // config on each call.
        var viewModel = new SettingsViewModel(new UpdateService("http://127.0.0.1:9/feed", () => config.Load().AllowPrerelease), config);
        // A new config defaults to asking on close.
        Assert.True(viewModel.IsCloseAsk);

        viewModel.IsCloseTray = true;
        Assert.Equal("关闭行为已保存，下次关闭主界面时生效。", viewModel.StatusText);
        viewModel.AllowPrerelease = false;
        // The key is trimmed before it is saved, and the hint switches to the own-key message.
        viewModel.JaniceApiKey = "  my-key ";
        Assert.Equal("已改为使用你自己的 Key", viewModel.AppraisalKeyHint);

        var saved = new ConfigService(path).Load();
        Assert.Equal((AppConfig.CloseToTray, false, "my-key"), (saved.CloseBehavior, saved.AllowPrerelease, saved.Appraisal.ApiKey));

        // The test host is not an installed copy, so the update check stops at the
        // development-mode message.
        await viewModel.CheckUpdateCommand.ExecuteAsync(null);
        Assert.StartsWith("当前为开发模式（未安装）", viewModel.StatusText);
    }

    [Fact]
    public void AFailedSaveIsReported()
    {
        // Same blocker trick as in ConfigServiceTests: the parent path is a file, so every save
        // fails.
        var config = new ConfigService(Path.Combine(Path.GetTempFileName(), "config.json"));
        var viewModel = new SettingsViewModel(new UpdateService("http://127.0.0.1:9/feed", () => true), config);

        viewModel.IsCloseExit = true;

        Assert.StartsWith("关闭行为保存失败：", viewModel.StatusText);
        viewModel.AllowPrerelease = false;
        Assert.StartsWith("预发布开关保存失败：", viewModel.StatusText);
    }
}

public class UpdateTests
{
    [Fact]
    public void ANoticeIsShownOnlyForTheVersionItWasRecordedFor()
    {
        // Remember stores the target version, the previous version and the notes. TakeFor with
        // another version returns null and drops the notice, which is why the next TakeFor for
        // 1.2.0 also returns null.
        var store = new UpdateNoticeStore(Path.Combine(Path.GetTempPath(), "ixnelia-tests", Guid.NewGuid().ToString("N"), "pending.json"));
        store.Remember("1.2.0", "1.1.0", "- 修复");
        Assert.Null(store.TakeFor("1.3.0"));
        Assert.Null(store.TakeFor("1.2.0"));

        store.Remember("1.2.0", "1.1.0", "- 修复");
        // A null version returns nothing but keeps the notice, so the following TakeFor for 1.2.0
        // still finds it.
        Assert.Null(store.TakeFor(null));
        var notice = store.TakeFor("1.2.0");

        var dialog = UpdateDialogViewModel.ForCompletedUpdate(notice!, "1.2.0");
        Assert.Equal("1.1.0  →  1.2.0", dialog.VersionLine);
        Assert.Equal("- 修复", dialog.NotesMarkdown);
        var closed = false;
        dialog.CloseRequested += (_, _) => closed = true;
        dialog.PrimaryCommand.Execute(null);
        Assert.True(closed);
    }

    [Fact]
    public async Task AFailedDownloadReturnsToTheQuestionWithTheFeedHidden()
    {
        // The feed is unreachable, so the download in PrimaryCommand fails.
        var update = new UpdateService("http://127.0.0.1:9/feed", () => true);
        var target = new VelopackAsset { PackageId = "IxneLia", Version = SemanticVersion.Parse("9.0.0"), FileName = "IxneLia-9.0.0-full.nupkg" };
        var dialog = UpdateDialogViewModel.ForAvailableUpdate(update, new UpdateInfo(target, false));

        await dialog.PrimaryCommand.ExecuteAsync(null);

        // After the failure the dialog is back in Ask mode with a retry label and can be closed,
        // and its status keeps the feed address out.
        Assert.Equal(UpdateDialogMode.Ask, dialog.Mode);
        Assert.Equal("重试更新", dialog.PrimaryText);
        Assert.StartsWith("下载失败：", dialog.StatusText);
        Assert.DoesNotContain("http://", dialog.StatusText);
        Assert.True(dialog.CanClose);
    }

    [Fact]
    public async Task PrereleasesAreFilteredUnlessAllowedAndUrlsAreRedacted()
    {
        var allow = false;
        // The gate reads allow on every fetch, so flipping it between the two calls changes what
        // comes back.
        var source = UpdateSourceGuard.WithPrereleaseGate(new FixedFeed("1.0.0", "1.1.0-beta.1"), () => allow);

        var stable = await source.GetReleaseFeed(NullVelopackLogger.Instance, "IxneLia", "win", null, null);
        allow = true;
        var all = await source.GetReleaseFeed(NullVelopackLogger.Instance, "IxneLia", "win", null, null);

        Assert.Equal(new[] { "1.0.0" }, stable.Assets.Select(a => a.Version.ToString()));
        Assert.Equal(2, all.Assets.Length);
        // Redact replaces the URL with the hidden-source marker, and null becomes an empty string.
        Assert.Equal("请求 <更新源已隐藏> 失败", UpdateSourceGuard.Redact("请求 https://feed.example/releases.win.json?token=1 失败"));
        Assert.Equal("", UpdateSourceGuard.Redact(null));
    }

    /// <summary>
    /// Feed that returns the given versions as assets. Only GetReleaseFeed is used, and download is
    /// not supported.
    /// </summary>
    private sealed class FixedFeed(params string[] versions) : IUpdateSource
    {
        public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
            => Task.FromResult(new VelopackAssetFeed
            {
                Assets = versions.Select(v => new VelopackAsset { Version = SemanticVersion.Parse(v) }).ToArray(),
            });

        public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
            => throw new NotSupportedException();
    }
}
