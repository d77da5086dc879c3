/*
 * Three states of the update dialog: asking, downloading, finished.
 */
namespace IxneLia.App.ViewModels;

/// <summary>更新弹窗当前显示哪一种内容：询问、下载中、或下载完成待重启。</summary>
public enum UpdateDialogMode
{
    Ask,
    Progress,
    Completed
}
