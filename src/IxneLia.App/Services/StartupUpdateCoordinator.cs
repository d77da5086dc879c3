/*
 * Decides which update dialog, if any, to show at startup or from the tray. A pending post-update
 * notice wins and ends the run; otherwise a version check may open the update prompt. Every
 * failure is swallowed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace IxneLia.App.Services;

/// <summary>
/// 启动/托盘共用的"更新调度"：
/// - 先看有没有"刚更新完成"的上下文 → 弹更新完成介绍（只读）；
/// - 否则检查新版本，有新版 → 一次性弹窗"立即更新 / 稍后"。
/// 一切异常都被吞掉（静默回退）：更新弹窗任何一步失败都不能打断已登录主流程。
/// </summary>
internal static class StartupUpdateCoordinator
{
    /// <summary>有刚完成的更新或可用的新版本时提示。</summary>
    public static async Task RunAsync(Window? owner)
    {
        try
        {
            var update = App.Update;

            // 1) 刚更新完成的上下文优先。
            var notice = UpdateNoticeStore.Default.TakeFor(update.CurrentVersion);
            if (notice is not null)
            {
                // Falls back to the notice's own version when the running version is unknown.
                UpdateDialog.ShowCompleted(owner, notice, update.CurrentVersion ?? notice.Version);
                return;
            }

            // 2) 检查新版本。
            if (!update.CanUpdate)
            {
                return; // 无法更新时保持静默
            }

            // A null result means there is no newer release, so nothing is shown.
            var info = await update.CheckAsync();
            if (info is null)
            {
                return;
            }

            UpdateDialog.ShowForUpdate(owner, update, info);
        }
        catch
        {
            // 离线/接口错误：静默回退，不打断登录。
        }
    }
}
