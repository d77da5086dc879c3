using System;
using System.Windows;

namespace IxneLia.App.Services;

/// <summary>
/// "只登录、不跳过"的唯一入口：没有会话就必须先登录。
/// 功能窗口在执行动作前调用 <see cref="Demand"/>，
/// 未登录则弹出登录窗口，登录成功才继续执行，取消则直接放弃。
/// </summary>
public static class LoginGate
{
    /// <summary>会话复核间隔。</summary>
    public static readonly TimeSpan RevalidateInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// 确保已登录：已有会话直接返回 true；否则打开 <see cref="LoginWindow"/>，
    /// 登录成功返回 true，用户取消返回 false。功能窗口应在动作入口调用它。
    /// </summary>
    /// <param name="owner">（可选）拥有者窗口：在打开登录前先收起它，
    /// 登录成功后再把它恢复显示。</param>
    public static bool Demand(Window? owner)
    {
        // An existing session returns true at once, without touching the owner window.
        if (App.Auth.CurrentSession != null)
        {
            return true;
        }

        // 让登录窗口成为唯一前台焦点，避免被可能常驻的 TopMost 宿主盖住。
        bool ownerCameFromForeground = owner != null && owner.IsVisible;
        // Visibility is read before Hide, because IsVisible is false afterwards and the restore
        // check below would never pass.
        owner?.Hide();

        var login = new LoginWindow();
        // ShowDialog blocks until the login window closes. Only true counts as success, so false
        // and null both cancel.
        bool? ok = login.ShowDialog();

        // 只有"因为登录而被收起"的窗口才自动恢复；取消登录 = 放弃本次操作，
        // 宿主应当原样回到它之前的任务栏/托盘状态（否则会冒出一个只剩标题栏的残窗）。
        if (ok == true && ownerCameFromForeground)
        {
            owner?.Show();
        }

        return ok == true;
    }
}
