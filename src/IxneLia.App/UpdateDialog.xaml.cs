/*
 * Modal dialog over an UpdateDialogViewModel, in one of two modes: an available update or one just
 * completed. Both public entry points go through ShowModal. The view model closes the dialog
 * through CloseRequested, and OnClosing refuses any close while CanClose is false.
 */
using System.ComponentModel;
using System.Windows;
using IxneLia.App.Services;
using IxneLia.App.ViewModels;
using Velopack;

namespace IxneLia.App;

/// <summary>更新弹窗：发现新版本（下载并重启）或刚更新完成的介绍，均为模态。</summary>
public partial class UpdateDialog : Window
{
    private readonly UpdateDialogViewModel _viewModel;

    private UpdateDialog(UpdateDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The release notes are rendered once, here, from the view model's markdown.
        Notes.Document = ReleaseNotesRenderer.Render(viewModel.NotesMarkdown);
        viewModel.CloseRequested += (_, _) => Close();
    }

    public static void ShowCompleted(Window? owner, PendingUpdateNotice notice, string currentVersion)
        => ShowModal(owner, UpdateDialogViewModel.ForCompletedUpdate(notice, currentVersion));

    public static void ShowForUpdate(Window? owner, UpdateService update, UpdateInfo info)
        => ShowModal(owner, UpdateDialogViewModel.ForAvailableUpdate(update, info));

    private static void ShowModal(Window? owner, UpdateDialogViewModel viewModel)
        => new UpdateDialog(viewModel) { Owner = owner }.ShowDialog();

    /// <summary>下载 / 应用更新期间不能关闭。</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Set before base.OnClosing so that Closing handlers see the final value. Close calls from
        // CloseRequested are also blocked while CanClose is false.
        e.Cancel = !_viewModel.CanClose;
        base.OnClosing(e);
    }
}
