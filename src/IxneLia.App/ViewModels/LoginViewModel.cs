/*
 * Backs the login gate: the login command marks the model busy, awaits the auth service and raises
 * LoginSucceeded on success for the host to act on. Failures and exceptions are shown in
 * StatusText with HasError set. IsBusy drives both CanLogin and the button text.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneLia.Core.Auth;

namespace IxneLia.App.ViewModels;

/// <summary>
/// 启动登录门面的视图模型：组织「EVE 登录授权」链路。
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _auth;

    /// <summary>
    /// The generated IsBusy setter also notifies CanLogin and LoginButtonText, because both are
    /// computed from it and bound views would otherwise keep stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogin), nameof(LoginButtonText))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = "点击「EVE 登录」开始授权。";

    [ObservableProperty]
    private bool _hasError;

    public LoginViewModel(IAuthService auth)
    {
        _auth = auth;
    }

    /// <summary>授权成功后触发，门面据此关闭外壳并启动主界面。</summary>
    public event EventHandler? LoginSucceeded;

    /// <summary>用户选择现在退出应用。</summary>
    public event EventHandler? ExitRequested;

    /// <summary>登录按钮可用性（授权进行中禁用，防止重复拉起浏览器）。</summary>
    public bool CanLogin => !IsBusy;

    /// <summary>登录按钮文字：授权一旦触发便在浏览器等待，按钮文字随之切换。</summary>
    public string LoginButtonText => IsBusy ? "等待授权…" : "EVE 登录";

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Rejects a second run while a login is still awaited, for example a double click that
        // lands before the button disables.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        HasError = false;
        StatusText = "已在浏览器打开官网授权，完成 EVE 登录后回到本窗口。";

        try
        {
            AuthResult result = await _auth.LoginAsync();
            if (result.Success)
            {
                StatusText = "登录成功，正在进入狐火…";
                LoginSucceeded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HasError = true;
                // A failed result with no error text falls back to a generic retry message.
                StatusText = result.Error ?? "登录失败，请重试。";
            }
        }
        catch (Exception ex)
        {
            HasError = true;
            StatusText = "登录失败：" + ex.Message;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the button always returns to its
            // enabled login state.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Exit()
    {
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }
}
