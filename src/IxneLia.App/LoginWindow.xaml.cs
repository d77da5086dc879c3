/*
 * Login dialog that wires LoginViewModel's success and exit events to DialogResult. Setting
 * DialogResult closes the modal window and hands that value back to ShowDialog's caller.
 */
using System.Windows;
using IxneLia.App.ViewModels;

namespace IxneLia.App;

/// <summary>登录窗口：登录成功 DialogResult=true，选择退出则为 false。</summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        var viewModel = new LoginViewModel(App.Auth);
        viewModel.LoginSucceeded += (_, _) => DialogResult = true;
        viewModel.ExitRequested += (_, _) => DialogResult = false;
        DataContext = viewModel;
    }
}
