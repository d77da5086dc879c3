using System.Linq;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace IxneLia.App.Services;

/// <summary>
/// 基于 Velopack 的應用內更新。
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateManager _manager;
    private readonly Func<bool> _allowPrerelease;

    /// <summary>
    /// Only an installed copy can check for or apply updates.
    /// </summary>
    public bool CanUpdate => _manager.IsInstalled;
    public bool AllowPrerelease => _allowPrerelease();
    public string? CurrentVersion => _manager.CurrentVersion?.ToString();

    public UpdateService(string feedUrl, Func<bool> allowPrerelease)
    {
        _allowPrerelease = allowPrerelease;
        IUpdateSource source = new SimpleWebSource(feedUrl);
        // The delegate is read on every feed fetch, so changing the prerelease setting applies at
        // the next check without a new manager.
        source = UpdateSourceGuard.WithPrereleaseGate(source, allowPrerelease);
        _manager = new UpdateManager(source, new UpdateOptions(), null);
    }

    public Task<UpdateInfo?> CheckAsync()
    {
        return _manager.CheckForUpdatesAsync();
    }

    public Task DownloadAsync(UpdateInfo info, Action<int> progress, CancellationToken ct = default)
    {
        return _manager.DownloadUpdatesAsync(info, progress, ct);
    }

    public void ApplyAndRestart(VelopackAsset asset)
    {
        // Must be written before ApplyUpdatesAndRestart, because the process is replaced and
        // restarted after that call. TakeFor picks the record up on the next start.
        UpdateNoticeStore.Default.Remember(asset.Version.ToString(), _manager.CurrentVersion?.ToString(), asset.NotesMarkdown);
        _manager.ApplyUpdatesAndRestart(asset);
    }
}

/// <summary>
/// Filters prerelease assets out of the release feed unless they are allowed,
/// and redacts URLs from messages written through a Velopack logger.
/// </summary>
internal static class UpdateSourceGuard
{
    private const string MaskedUrl = "<更新源已隐藏>";
    private static readonly Regex UrlPattern = new(
        @"\bhttps?://\S+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private sealed class PrereleaseGatedSource : IUpdateSource
    {
        private readonly IUpdateSource _inner;
        private readonly Func<bool> _allowPrerelease;

        public PrereleaseGatedSource(IUpdateSource inner, Func<bool> allowPrerelease)
        {
            _inner = inner;
            _allowPrerelease = allowPrerelease;
        }

        public async Task<VelopackAssetFeed> GetReleaseFeed(
            IVelopackLogger logger,
            string appId,
            string channel,
            Guid? stagingId,
            VelopackAsset? latestLocalRelease)
        {
            var feed = await _inner.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease)
                .ConfigureAwait(false);
            // Null or empty asset lists pass through unchanged, as does everything when
            // prereleases are allowed.
            if (_allowPrerelease() || feed.Assets is null || feed.Assets.Length == 0)
            {
                return feed;
            }

            // Assets with no version are kept rather than treated as prereleases.
            var stable = feed.Assets.Where(a => a.Version is null || !a.Version.IsPrerelease).ToArray();
            // When nothing was filtered out, the original feed object is returned.
            return stable.Length == feed.Assets.Length
                ? feed
                : new VelopackAssetFeed { Assets = stable };
        }

        public Task DownloadReleaseEntry(
            IVelopackLogger logger,
            VelopackAsset releaseEntry,
            string localFile,
            Action<int>? progress,
            CancellationToken cancelToken)
            => _inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }

    private sealed class SanitizingLogger : IVelopackLogger
    {
        private readonly IVelopackLogger _inner;

        public SanitizingLogger(IVelopackLogger inner)
        {
            _inner = inner;
        }

        public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
        {
            try
            {
                // Redact turns a null message into an empty string.
                _inner.Log(logLevel, Redact(message), exception);
            }
            catch
            {
                // Never let a broken external log sink interrupt an update.
            }
        }
    }

    /// <summary>
    /// Replaces every http(s) URL in the text with a mask.
    /// </summary>
    public static string Redact(string? text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : UrlPattern.Replace(text, MaskedUrl);
    }

    public static IUpdateSource WithPrereleaseGate(IUpdateSource inner, Func<bool> allowPrerelease)
        => new PrereleaseGatedSource(inner, allowPrerelease);

    public static IVelopackLocator? CreateSanitizedLocator()
    {
        try
        {
            // A throwaway default locator with a null logger only supplies the platform log sink.
            // The second locator and its process helper then log through the redacting wrapper.
            var sanitizedLogger = new SanitizingLogger(
                VelopackLocator.CreateDefaultForPlatform(
                    new DefaultProcessImpl(NullVelopackLogger.Instance), NullVelopackLogger.Instance).Log);
            return VelopackLocator.CreateDefaultForPlatform(
                new DefaultProcessImpl(sanitizedLogger), sanitizedLogger);
        }
        catch
        {
            // Any failure gives the caller null instead of an exception.
            return null;
        }
    }
}
