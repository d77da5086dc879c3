/*
 * Checks ConfigService round trips: Load returns one shared AppConfig per instance, Save writes it
 * so a new instance reads the same values, unreadable JSON falls back to defaults, and a failing
 * Save returns false with its reason in LastSaveError.
 */
using IxneLia.Core.Config;

namespace IxneLia.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void SavedSettingsAreReadBackAndLoadSharesOneInstance()
    {
        var path = Servers.NewConfigPath();
        var config = new ConfigService(path);
        var loaded = config.Load();
        loaded.CloseBehavior = AppConfig.CloseToTray;

        Assert.True(config.Save(loaded));
        Assert.Same(loaded, config.Load());
        Assert.Equal(AppConfig.CloseToTray, new ConfigService(path).Load().CloseBehavior);

        // A corrupt file loads as defaults, so CloseBehavior returns to CloseAsk.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(AppConfig.CloseAsk, new ConfigService(path).Load().CloseBehavior);
    }

    [Fact]
    public void FailedSaveReportsWhy()
    {
        // GetTempFileName creates a real file, so using it as a directory makes the write fail.
        var blocker = Path.GetTempFileName();
        var config = new ConfigService(Path.Combine(blocker, "config.json"));

        Assert.False(config.Save(config.Load()));
        Assert.False(string.IsNullOrEmpty(config.LastSaveError));
    }
}
