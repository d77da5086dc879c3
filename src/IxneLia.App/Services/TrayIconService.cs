/*
 * Puts the app's icon in the Windows notification area and turns tray clicks and menu picks into
 * two callbacks, RestoreRequested and ExitRequested, which the owner assigns. EnsureCreated builds
 * the icon once with a dark context menu. It also starts a small native window that listens for
 * the shell's TaskbarCreated broadcast, and on that message the icon is hidden and shown again so
 * it reappears after the taskbar is rebuilt. ShowBalloonOnce shows a notice at most once per
 * instance. Dispose tears everything down, after which EnsureCreated does nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using SysIcon = System.Drawing.Icon;

namespace IxneLia.App.Services;

/// <summary>
/// 托盘服务：直接用 WinForms NotifyIcon 驻留系统托盘，不依赖第三方包。
/// 仅提供：恢复主界面 / 退出软件 两个动作，下拉菜单使用狐火深色皮肤。
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private const string ToolTip = "狐火 FOXFIRE · 正在后台运行";
    private const string IconResourceUri = "pack://application:,,,/Assets/Brand/foxfire.ico";
    /// <summary>
    /// Registered once per process; Windows hands every caller the same id for the same string, so
    /// it matches the id the shell broadcasts when it recreates the taskbar.
    /// </summary>
    private static readonly uint TaskbarCreatedMessage = RegisterWindowMessage("TaskbarCreated");

    private NotifyIcon? _notifyIcon;
    private SysIcon? _icon;
    private TrayMessageWindow? _messageWindow;
    /// <summary>
    /// Set on the first attempt even if showing the balloon then fails, so the notice is never
    /// retried.
    /// </summary>
    private bool _balloonShown;
    private bool _disposed;

    /// <summary>左键单击或托盘菜单"打开主界面"时触发：恢复主窗口。</summary>
    public Action? RestoreRequested { get; set; }

    /// <summary>菜单"退出狐火"时触发：真正关闭应用。</summary>
    public Action? ExitRequested { get; set; }

    /// <summary>托盘图标是否已创建。</summary>
    public bool IsCreated => _notifyIcon is not null;

    public void EnsureCreated()
    {
        // Repeat calls keep the existing icon, and a disposed service never builds a new one.
        if (_disposed || _notifyIcon is not null)
        {
            return;
        }

        // Falls back to the stock application icon when the embedded .ico can't be read.
        _icon = LoadIconResource() ?? SystemIcons.Application;

        var icon = new NotifyIcon
        {
            Icon = _icon,
            Text = ToolTip,
            ContextMenuStrip = BuildMenu(),
            Visible = true
        };
        icon.MouseClick += OnTrayMouseClick;
        // A left double-click also raises MouseClick, so RestoreRequested can run more than once
        // for one gesture; the restore action has to tolerate repeats.
        icon.MouseDoubleClick += OnTrayMouseClick;
        icon.BalloonTipClicked += (_, _) => RestoreRequested?.Invoke();
        _notifyIcon = icon;
        // Created last, so a TaskbarCreated message only ever finds a fully set-up icon.
        _messageWindow = new TrayMessageWindow(ReassertIcon);
    }

    public void ShowBalloonOnce()
    {
        if (_disposed || _notifyIcon is null || _balloonShown)
        {
            return;
        }

        _balloonShown = true;
        try
        {
            _notifyIcon.BalloonTipTitle = "狐火仍在后台运行";
            _notifyIcon.BalloonTipText = "主界面已缩小至托盘。双击托盘图标可恢复，右键可退出。";
            _notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(3500);
        }
        catch
        {
            // 气泡提示本身不是核心功能
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The listener window goes first, so no re-show callback can run while the icon is being
        // removed.
        _messageWindow?.Destroy();
        _messageWindow = null;
        if (_notifyIcon is not null)
        {
            try
            {
                // Hiding before Dispose takes the icon out of the tray at once instead of leaving
                // a stale entry behind.
                _notifyIcon.Visible = false;
            }
            catch
            {
                // 托盘可能已被系统移除，销毁时异常可忽略
            }
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
        _icon?.Dispose();
        _icon = null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string lpString);

    private void ReassertIcon()
    {
        if (_notifyIcon is null)
        {
            return;
        }
        try
        {
            // Toggling Visible makes NotifyIcon remove and add the icon again, which registers it
            // with a freshly started taskbar.
            _notifyIcon.Visible = false;
            _notifyIcon.Visible = true;
        }
        catch
        {
            // Explorer may be busy or the desktop session may be changing.
        }
    }

    private sealed class TrayMessageWindow : NativeWindow
    {
        private readonly Action _onTaskbarCreated;

        public TrayMessageWindow(Action onTaskbarCreated)
        {
            _onTaskbarCreated = onTaskbarCreated;
            // Default parameters give a window that is never shown and has no parent; it exists
            // only to receive broadcast messages through WndProc.
            CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)TaskbarCreatedMessage)
            {
                try
                {
                    _onTaskbarCreated();
                }
                catch
                {
                    // Never let a repaint issue escape into the window procedure.
                }
            }
            // Every message, TaskbarCreated included, still gets the default handling.
            base.WndProc(ref m);
        }

        public void Destroy() => DestroyHandle();
    }

    private void OnTrayMouseClick(object? sender, MouseEventArgs e)
    {
        // Only the left button restores; the right button is left to open the context menu.
        if (e.Button == MouseButtons.Left)
        {
            RestoreRequested?.Invoke();
        }
    }

    private ContextMenuStrip BuildMenu()
    {
        var restoreItem = new ToolStripMenuItem("打开主界面");
        restoreItem.Click += (_, _) => RestoreRequested?.Invoke();

        // Disabled, so it only displays the hint and can't be clicked.
        var hint = new ToolStripMenuItem("双击图标可恢复主界面") { Enabled = false };

        var exitItem = new ToolStripMenuItem("退出狐火");
        exitItem.Click += (_, _) => ExitRequested?.Invoke();

        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            Renderer = new ToolStripProfessionalRenderer(new DarkColorTable()),
            BackColor = ThemeColors.PanelBg,
            ForeColor = ThemeColors.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9f)
        };
        menu.Items.Add(restoreItem);
        menu.Items.Add(hint);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);
        // Each entry, the disabled hint and separator included, is also given the light text color
        // directly, not only the menu itself.
        foreach (var item in menu.Items.OfType<ToolStripItem>())
        {
            item.ForeColor = ThemeColors.TextPrimary;
        }
        return menu;
    }

    private static SysIcon? LoadIconResource()
    {
        try
        {
            // Any failure here, including a missing stream, yields null instead of an exception,
            // and the caller then uses the stock icon.
            var stream = System.Windows.Application.GetResourceStream(new Uri(IconResourceUri, UriKind.Absolute))?.Stream;
            if (stream is null)
            {
                return null;
            }
            using (stream)
            {
                // Asking for the small-icon size makes the icon pick the closest frame of the .ico
                // for the tray.
                return new SysIcon(stream, SystemInformation.SmallIconSize);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 弹出菜单的深色皮肤：背景/悬停/边框/分隔线全部对齐狐火的 #16161A/#1F1F26/#D4AF37，
    /// 避免系统默认白菜单打破整体视觉一致性。
    /// </summary>
    private sealed class DarkColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Each override feeds the professional renderer one theme color; the hover and pressed
        /// states share PanelBgHover, so a pressed item looks the same as a hovered one.
        /// </summary>
        public override Color ToolStripDropDownBackground => ThemeColors.PanelBg;
        public override Color ImageMarginGradientBegin => ThemeColors.PanelBg;
        public override Color ImageMarginGradientMiddle => ThemeColors.PanelBg;
        public override Color ImageMarginGradientEnd => ThemeColors.PanelBg;
        public override Color MenuBorder => ThemeColors.Border;
        public override Color MenuItemBorder => ThemeColors.Gold;
        public override Color MenuItemSelected => ThemeColors.PanelBgHover;
        public override Color MenuItemSelectedGradientBegin => ThemeColors.PanelBgHover;
        public override Color MenuItemSelectedGradientEnd => ThemeColors.PanelBgHover;
        public override Color MenuItemPressedGradientBegin => ThemeColors.PanelBgHover;
        public override Color MenuItemPressedGradientMiddle => ThemeColors.PanelBgHover;
        public override Color MenuItemPressedGradientEnd => ThemeColors.PanelBgHover;
        public override Color SeparatorDark => ThemeColors.Border;
        public override Color SeparatorLight => ThemeColors.Border;
    }

    private static class ThemeColors
    {
        public static readonly Color PanelBg = Color.FromArgb(0x16, 0x16, 0x1A);
        public static readonly Color PanelBgHover = Color.FromArgb(0x1F, 0x1F, 0x26);
        public static readonly Color Border = Color.FromArgb(0x2A, 0x2A, 0x32);
        public static readonly Color Gold = Color.FromArgb(0xD4, 0xAF, 0x37);
        public static readonly Color TextPrimary = Color.FromArgb(0xF2, 0xF2, 0xF0);
    }
}
