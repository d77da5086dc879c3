/*
 * Modal dialog that asks how the main window should close. Ask shows the dialog and returns the
 * choice that a button handler stored before closing.
 */
using System.Windows;

namespace IxneLia.App;

/// <summary>关闭主界面前的询问框。</summary>
public partial class CloseAskDialog : Window
{
    private CloseChoice? _choice;

    private CloseAskDialog()
    {
        InitializeComponent();
    }

    /// <summary>询问关闭方式；直接关掉询问框返回 null，即取消这次关闭。</summary>
    public static CloseChoice? Ask(Window owner)
    {
        var dialog = new CloseAskDialog { Owner = owner };
        dialog.ShowDialog();
        return dialog._choice;
    }

    private void OnTray(object sender, RoutedEventArgs e) => Choose(CloseChoice.Tray);

    private void OnExit(object sender, RoutedEventArgs e) => Choose(CloseChoice.Exit);

    /// <summary>
    /// The choice is stored before Close, so Ask can read it once ShowDialog returns.
    /// </summary>
    private void Choose(CloseChoice choice)
    {
        _choice = choice;
        Close();
    }
}
