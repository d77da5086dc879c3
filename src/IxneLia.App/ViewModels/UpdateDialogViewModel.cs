/*
 * Holds the state of one update dialog and moves it between modes: Ask offers the download,
 * Progress downloads with a cancel button, and Completed only acknowledges a finished update. The
 * same two commands change meaning by mode. The view model asks for the dialog to close through
 * CloseRequested rather than touching the window. Completed instances are built without an update
 * service or release info, and DownloadAndApplyAsync checks for that before using them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneLia.App.Services;
using Velopack;

namespace IxneLia.App.ViewModels;

/// <summary>更新弹窗的状态：发现新版本（询问）→ 下载进度 → 更新完成介绍。</summary>
public partial class UpdateDialogViewModel : ObservableObject
{
    private readonly UpdateService? _update;
    private readonly UpdateInfo? _info;
    /// <summary>
    /// Set only while a download runs; Secondary cancels through it, and the finally block disposes
    /// and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;

    private UpdateDialogViewModel(UpdateService update, UpdateInfo info)
    {
        _update = update;
        _info = info;
    }

    /// <summary>检查到新版本时调用：询问"立即更新 / 稍后"。</summary>
    public static UpdateDialogViewModel ForAvailableUpdate(UpdateService update, UpdateInfo? info)
        => new(update, info!)
        {
            Mode = UpdateDialogMode.Ask,
            Headline = "发现新版本",
            VersionLine = $"{update.CurrentVersion ?? "未知版本"}  →  {info!.TargetFullRelease.Version}",
            NotesMarkdown = info.TargetFullRelease.NotesMarkdown ?? string.Empty,
            PrimaryText = "立即更新",
            SecondaryText = "稍后",
        };

    /// <summary>更新已安装完成后的介绍弹窗（只读，仅一颗"知道了"）。</summary>
    public static UpdateDialogViewModel ForCompletedUpdate(PendingUpdateNotice notice, string currentVersion)
        => new(null!, null!)
        {
            Mode = UpdateDialogMode.Completed,
            Headline = "更新完成",
            VersionLine = string.IsNullOrWhiteSpace(notice.FromVersion)
                ? $"当前版本 {currentVersion}"
                : $"{notice.FromVersion}  →  {currentVersion}",
            NotesMarkdown = notice.NotesMarkdown ?? string.Empty,
            PrimaryText = "知道了",
        };

    public bool IsProgressMode => Mode == UpdateDialogMode.Progress;
    public bool HasSecondary => !string.IsNullOrWhiteSpace(SecondaryText);
    public string NotesTitleText => Mode == UpdateDialogMode.Completed ? "本次更新内容" : "更新内容";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProgressMode))]
    [NotifyPropertyChangedFor(nameof(NotesTitleText))]
    private UpdateDialogMode _mode;

    [ObservableProperty] private string _headline = string.Empty;
    [ObservableProperty] private string _versionLine = string.Empty;
    [ObservableProperty] private string _notesMarkdown = string.Empty;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _primaryText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSecondary))] private string _secondaryText = string.Empty;
    [ObservableProperty] private bool _primaryEnabled = true;
    /// <summary>
    /// Set false for the duration of the download; BackToAsk and the post-apply path set it back to
    /// true.
    /// </summary>
    [ObservableProperty] private bool _canClose = true;

    /// <summary>弹窗请求关闭时触发（"稍后"或"知道了" 之后由它收口）。</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task PrimaryAsync()
    {
        // In Ask mode, including after a failed or cancelled attempt, the primary button starts or
        // retries the download.
        if (Mode == UpdateDialogMode.Ask)
        {
            await DownloadAndApplyAsync();
            return;
        }

        // 按钮已锁定则忽略重复点击。
        if (PrimaryEnabled)
        {
            // During a download PrimaryEnabled is false, so clicks do nothing. Once it is
            // re-enabled after applying, Mode is still Progress, and this branch closes the
            // dialog.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private void Secondary()
    {
        // The cancellation surfaces in DownloadAndApplyAsync as OperationCanceledException, which
        // returns the dialog to Ask.
        if (Mode == UpdateDialogMode.Progress)
        {
            _cts?.Cancel();
            return;
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task DownloadAndApplyAsync()
    {
        // Guards the Completed-mode instance, whose service and info are null; it just closes.
        if (_update is null || _info is null)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        _cts = new CancellationTokenSource();
        Mode = UpdateDialogMode.Progress;
        Headline = "正在下载更新";
        StatusText = "更新包下载中，请保持网络连接…";
        PrimaryText = "正在下载…";
        PrimaryEnabled = false;
        SecondaryText = "取消下载";
        CanClose = false;
        Progress = 0;

        try
        {
            // The callback moves to the UI thread with a blocking Invoke before setting Progress.
            await _update.DownloadAsync(_info, percent =>
            {
                // 进度上报可能来自任意线程 → 统一回 UI 线程更新绑定。
                Application.Current?.Dispatcher.Invoke(() => Progress = percent);
            }, _cts.Token);

            StatusText = "下载完成，正在应用更新并重启…";
            PrimaryText = "正在更新…";
            // Clearing this hides the cancel button through HasSecondary, since the download can
            // no longer be cancelled.
            SecondaryText = string.Empty;

            // ApplyAndRestart 会拉起新版本并退出当前进程；程序关闭后这里不再继续执行。
            _update.ApplyAndRestart(_info.TargetFullRelease);

            // 极少数机器上重启可能被阻止：给出手动兜底。
            StatusText = "更新已就绪，程序将自动重启。若长时间没有重启，请手动重新打开狐火。";
            // Reached only if the process is still running after ApplyAndRestart; re-enabling lets
            // the user close through the branch in PrimaryAsync.
            PrimaryText = "知道了";
            PrimaryEnabled = true;
            CanClose = true;
        }
        catch (OperationCanceledException)
        {
            BackToAsk("已取消下载。");
        }
        catch (Exception ex)
        {
            // The exception message passes through UpdateSourceGuard.Redact before it is shown.
            BackToAsk($"下载失败：{UpdateSourceGuard.Redact(ex.Message)}");
        }
        finally
        {
            _cts?.Dispose();
            // Clearing the field keeps a later Secondary call from cancelling a disposed source.
            _cts = null;
        }
    }

    private void BackToAsk(string status)
    {
        // Headline, buttons and progress are reset, but VersionLine and NotesMarkdown keep their
        // values, so a retry shows the same release.
        Mode = UpdateDialogMode.Ask;
        Headline = "发现新版本";
        StatusText = status;
        PrimaryText = "重试更新";
        PrimaryEnabled = true;
        SecondaryText = "稍后";
        CanClose = true;
        Progress = 0;
    }
}
