/*
 * Backs the settings page: checking, downloading and applying updates through UpdateService, plus
 * persisted preferences for the prerelease channel, close behavior and Janice API key. Each
 * preference change is written at once by loading the config, changing one field and saving it
 * back, with any failure shown in StatusText. Error text passes through UpdateSourceGuard.Redact
 * before it is shown. Updates follow a fixed order: a check sets HasUpdate, a download needs
 * HasUpdate and sets Downloaded, and apply needs Downloaded.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneLia.App.Services;
using IxneLia.Core.Config;
using Velopack;

namespace IxneLia.App.ViewModels;

/// 设置页：检查更新 / 下载 / 应用。
public partial class SettingsViewModel : ObservableObject
{
    private readonly UpdateService _update;
    private readonly ConfigService _config;

    public string CurrentVersion { get; }

    /// 预发布开关：开=接收内部测试版，关=仅正式版。
    /// 下次检查更新生效。
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChannelText))]
    private bool _allowPrerelease;

    public string ChannelText => AllowPrerelease
        ? "预发布通道 · 可收到内部测试版"
        : "正式通道 · 仅接收正式版本";

    [ObservableProperty]
    private bool _isCloseAsk;
    [ObservableProperty]
    private bool _isCloseExit;
    [ObservableProperty]
    private bool _isCloseTray;

    /// <summary>
    /// Set while LoadCloseBehavior assigns the three flags, so the change callbacks do not save the
    /// value that was just read back.
    /// </summary>
    private bool _syncingCloseBehavior;

    // —— 估价设置：Janice API Key ——
    // 军团默认 Key 内置，玩家可在下方填入自己的 Key 覆盖；留空则使用军团默认。
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AppraisalKeyHint))]
    private string _janiceApiKey = "";

    public string AppraisalKeyHint => string.IsNullOrWhiteSpace(JaniceApiKey)
        ? "当前留空 · 估价台使用军团内置 Key"
        : "已改为使用你自己的 Key";

    [ObservableProperty]
    private string _statusText = "尚未检查更新";
    [ObservableProperty]
    private bool _hasUpdate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))]
    private bool _isChecking;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDownloadingVisible))]
    private bool _isDownloading;
    [ObservableProperty]
    private double _progress;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDownloaded))]

    private VelopackAsset? _downloaded;

    public bool CanCheck => !IsChecking;
    public bool IsDownloadingVisible => IsDownloading;
    public bool IsDownloaded => Downloaded != null;

    public SettingsViewModel(UpdateService update, ConfigService config)
    {
        _update = update;
        _config = config;
        // Assigned to the field, not the property, so OnAllowPrereleaseChanged does not run at
        // construction and nothing is saved or shown.
        _allowPrerelease = config.Load().AllowPrerelease;
        // LoadCloseBehavior goes through the properties, so their callbacks fire and rely on
        // _syncingCloseBehavior to skip saving.
        LoadCloseBehavior(config.Load().CloseBehavior);
        _janiceApiKey = config.Load().Appraisal.ApiKey ?? "";
        CurrentVersion = _update.CurrentVersion ?? "0.0.0（开发模式）";
    }

    private void LoadCloseBehavior(string value)
    {
        _syncingCloseBehavior = true;
        try
        {
            // Any value other than "exit" or "tray" falls back to ask; for example, an empty
            // string or an unknown word selects IsCloseAsk.
            IsCloseAsk = value != "exit" && value != "tray";
            IsCloseExit = value == "exit";
            IsCloseTray = value == "tray";
        }
        finally
        {
            _syncingCloseBehavior = false;
        }
    }

    private void SaveCloseBehavior(string value)
    {
        try
        {
            var config = _config.Load();
            // An unchanged value returns early, skipping the save and the status message.
            if (config.CloseBehavior == value) return;

            config.CloseBehavior = value;
            StatusText = _config.Save(config)
                ? "关闭行为已保存，下次关闭主界面时生效。"
                : "关闭行为保存失败：" + UpdateSourceGuard.Redact(_config.LastSaveError);
        }
        catch (Exception ex)
        {
            StatusText = "关闭行为保存失败：" + UpdateSourceGuard.Redact(ex.Message);
        }
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        // Returns before IsChecking is set, so CanCheck stays true.
        if (!_update.CanUpdate)
        {
            StatusText = "当前为开发模式（未安装），无法执行自动更新。请使用安装版后重试。";
            return;
        }

        // The finally block clears IsChecking even when the check throws, which re-enables
        // CanCheck.
        IsChecking = true;
        StatusText = "正在检查更新…";
        try
        {
            var info = await _update.CheckAsync();
            if (info == null)
            {
                HasUpdate = false;
                StatusText = "已是最新版本";
            }
            else
            {
                HasUpdate = true;
                StatusText = $"发现新版本 {info.TargetFullRelease.Version}（当前 {CurrentVersion}）";
            }
        }
        catch (Exception ex)
        {
            HasUpdate = false;
            StatusText = "检查更新失败：" + UpdateSourceGuard.Redact(ex.Message);
        }
        finally
        {
            IsChecking = false;
        }
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        // A download is only possible after a check has found an update.
        if (!HasUpdate) return;

        IsDownloading = true;
        StatusText = "正在下载更新…";
        try
        {
            // Checks again instead of reusing the earlier result, so the download uses whatever
            // the current channel offers now; if nothing is found, HasUpdate is cleared.
            var info = await _update.CheckAsync();
            if (info == null)
            {
                HasUpdate = false;
                StatusText = "已是最新版本";
                return;
            }
            // Dispatcher.Invoke runs the Progress assignment on the application's UI dispatcher.
            await _update.DownloadAsync(info, p =>
                System.Windows.Application.Current.Dispatcher.Invoke(() => Progress = p));
            // Set only after DownloadAsync completes without throwing; this makes IsDownloaded
            // true and lets ApplyUpdate act.
            Downloaded = info.TargetFullRelease;
            StatusText = "更新包下载完成，点击“立即重启更新”应用。";
        }
        catch (Exception ex)
        {
            StatusText = "下载失败：" + UpdateSourceGuard.Redact(ex.Message);
        }
        finally
        {
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void ApplyUpdate()
    {
        // Does nothing until a download has completed in this session.
        if (Downloaded == null) return;
        _update.ApplyAndRestart(Downloaded);
    }

    // —— 属性变更回调 ——

    partial void OnAllowPrereleaseChanged(bool value)
    {
        // 预发布开关落盘（热切换：下次检查更新即按新通道发现版本）
        try
        {
            var cfg = _config.Load();
            // Saves only when the stored value differs, but the channel message is still shown
            // when no save was needed.
            if (cfg.AllowPrerelease != value)
            {
                cfg.AllowPrerelease = value;
                if (!_config.Save(cfg))
                {
                    StatusText = "预发布开关保存失败：" + UpdateSourceGuard.Redact(_config.LastSaveError);
                    return;
                }
            }
            StatusText = value
                ? "已切换为预发布通道，下次检查更新即可收到内部测试版。"
                : "已切换为正式通道，仅接收正式版本更新。";
        }
        catch (Exception ex)
        {
            StatusText = "预发布开关保存失败：" + UpdateSourceGuard.Redact(ex.Message);
        }
    }

    partial void OnIsCloseAskChanged(bool value)
    {
        // Only the flag turning true saves, so a switch that clears the old flag and sets the new
        // one writes the config once.
        if (value && !_syncingCloseBehavior) SaveCloseBehavior("ask");
    }

    partial void OnIsCloseExitChanged(bool value)
    {
        if (value && !_syncingCloseBehavior) SaveCloseBehavior("exit");
    }

    partial void OnIsCloseTrayChanged(bool value)
    {
        if (value && !_syncingCloseBehavior) SaveCloseBehavior("tray");
    }

    partial void OnJaniceApiKeyChanged(string value)
    {
        try
        {
            var config = _config.Load();
            // Blank or whitespace input is stored as null, which means the built-in key; other
            // input is trimmed, so " abc " is stored as "abc" while the property keeps the
            // untrimmed text.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Ordinal comparison against the stored key skips the save when, for example, only
            // surrounding spaces changed.
            if (string.Equals(config.Appraisal.ApiKey, normalized, StringComparison.Ordinal)) return;

            config.Appraisal.ApiKey = normalized;
            // A successful save sets no status message; only failures are reported.
            if (!_config.Save(config))
            {
                StatusText = "API Key 保存失败：" + UpdateSourceGuard.Redact(_config.LastSaveError);
            }
        }
        catch (Exception ex)
        {
            StatusText = "API Key 保存失败：" + UpdateSourceGuard.Redact(ex.Message);
        }
    }
}
