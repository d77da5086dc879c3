/*
 * Shows a topmost window of live DWM thumbnails, one for each running process named exefile that
 * has a main window, and switches to a client when its tile is clicked. MultiClientHost keeps at
 * most one such window and forgets it once it closes. The window polls processes every two seconds
 * and rebuilds all tiles whenever the ordered list of window handles changes. After every layout
 * pass it moves each thumbnail over its black frame. Thumbnails are registered against this
 * window's handle, so the first refresh waits for SourceInitialized, and they are unregistered on
 * rebuild and on close.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using IxneLia.App.Services;

namespace IxneLia.App.MultiClient;

/// <summary>多开管理：常驻置顶的缩略图墙，运行中的每个 EVE 客户端一格实时缩略图，点击即切换过去。</summary>
public static class MultiClientHost
{
    private static MultiClientWindow? _window;

    /// <summary>打开缩略图墙；已经打开则带到前台。</summary>
    public static void Start()
    {
        if (_window is null)
        {
            _window = new MultiClientWindow();
            // Clearing the field lets the next Start build a new window, because a closed WPF
            // window cannot be shown again.
            _window.Closed += (_, _) => _window = null;
        }

        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
    }
}

/// <summary>缩略图墙窗口：每 2 秒重新查找 EVE 客户端（进程 exefile），用 DWM 缩略图实时显示各自画面。</summary>
internal sealed class MultiClientWindow : Window
{
    private const string EveProcessName = "exefile";

    private readonly WrapPanel _tiles = new() { Margin = new Thickness(8) };
    private readonly TextBlock _empty = new() { Text = "没有发现正在运行的 EVE 客户端。", Margin = new Thickness(16) };
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly List<ClientTile> _clients = new();

    public MultiClientWindow()
    {
        Title = "狐火 · 多开管理";
        Width = 720;
        Height = 460;
        Topmost = true;
        var root = new DockPanel();
        DockPanel.SetDock(_empty, Dock.Top);
        root.Children.Add(_empty);
        root.Children.Add(_tiles);
        Content = root;

        // The HWND exists only from SourceInitialized onward, and DwmRegisterThumbnail needs it as
        // the destination.
        SourceInitialized += (_, _) =>
        {
            Refresh();
            _refresh.Start();
        };
        _refresh.Tick += (_, _) => Refresh();
        // DWM draws thumbnails at fixed pixel rectangles that do not follow WPF layout, so they
        // are repositioned after every layout pass, such as a resize or a rewrap.
        LayoutUpdated += (_, _) => PlaceThumbnails();
        Closed += (_, _) =>
        {
            _refresh.Stop();
            ClearTiles();
        };
    }

    private void Refresh()
    {
        var found = new List<(IntPtr Window, string Title)>();
        foreach (var process in Process.GetProcessesByName(EveProcessName))
        {
            // Process objects hold OS handles, so each one is disposed after its handle and title
            // are read.
            using (process)
            {
                // Processes without a main window get no tile.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    found.Add((process.MainWindowHandle, process.MainWindowTitle));
                }
            }
        }

        // Handles are compared in order. For example, tiles [A, B] against found [A, B, C], or
        // against [B, A], rebuild every tile. An unchanged list keeps the existing thumbnails and
        // only updates titles.
        if (!found.Select(f => f.Window).SequenceEqual(_clients.Select(c => c.Window)))
        {
            ClearTiles();
            foreach (var (window, _) in found)
            {
                AddTile(window);
            }
        }

        // After the step above, _clients lists the same windows in the same order as found, so
        // index i matches in both lists.
        for (var i = 0; i < found.Count; i++)
        {
            _clients[i].Title.Text = found[i].Title;
        }
        _empty.Visibility = _clients.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddTile(IntPtr window)
    {
        var title = new TextBlock { Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        var frame = new Border { Width = 320, Height = 180, Background = Brushes.Black };
        var panel = new StackPanel { Margin = new Thickness(6), Cursor = Cursors.Hand, Background = Brushes.Transparent };
        panel.Children.Add(title);
        panel.Children.Add(frame);
        panel.MouseLeftButtonUp += (_, _) => SwitchTo(window);
        _tiles.Children.Add(panel);

        // A zero thumbnail handle is skipped later by ClearTiles and PlaceThumbnails.
        DwmRegisterThumbnail(new WindowInteropHelper(this).Handle, window, out var thumbnail);
        _clients.Add(new ClientTile(window, thumbnail, title, frame));
    }

    /// <summary>
    /// Each DWM thumbnail is unregistered here. Clearing the panel alone would leave the thumbnails
    /// drawn over the window.
    /// </summary>
    private void ClearTiles()
    {
        foreach (var client in _clients)
        {
            if (client.Thumbnail != IntPtr.Zero)
            {
                DwmUnregisterThumbnail(client.Thumbnail);
            }
        }
        _clients.Clear();
        _tiles.Children.Clear();
    }

    /// <summary>让每个缩略图盖在它那一格的黑框上（换算到物理像素）。</summary>
    private void PlaceThumbnails()
    {
        // Until the window has a presentation source there is nothing to map to pixels, so no
        // thumbnail is moved.
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is null)
        {
            return;
        }

        // Scales device-independent units to physical pixels. At 150% scaling, a 320×180 frame
        // becomes 480×270 pixels.
        var toDevice = source.CompositionTarget.TransformToDevice;
        foreach (var client in _clients)
        {
            // Hidden frames get no update.
            if (client.Thumbnail == IntPtr.Zero || !client.Frame.IsVisible)
            {
                continue;
            }

            // Takes the frame's top-left corner in window coordinates, then scales it. At 1.5, a
            // corner at (14, 30) becomes (21, 45) pixels, relative to the window's client area,
            // which is where DWM places the destination rectangle.
            var topLeft = toDevice.Transform(client.Frame.TransformToAncestor(this).Transform(new Point(0, 0)));
            var size = toDevice.Transform(new Vector(client.Frame.ActualWidth, client.Frame.ActualHeight));
            // The flags tell DWM which fields to read. Source and Opacity are not flagged, so DWM
            // ignores them.
            var properties = new DwmThumbnailProperties
            {
                Flags = DwmTnpRectDestination | DwmTnpVisible | DwmTnpSourceClientAreaOnly,
                Destination = new NativeRect
                {
                    Left = (int)topLeft.X,
                    Top = (int)topLeft.Y,
                    Right = (int)(topLeft.X + size.X),
                    Bottom = (int)(topLeft.Y + size.Y),
                },
                Visible = true,
                SourceClientAreaOnly = true,
            };
            DwmUpdateThumbnailProperties(client.Thumbnail, ref properties);
        }
    }

    /// <summary>切换到该客户端：先确认已登录，最小化的先还原，再带到前台。</summary>
    private void SwitchTo(IntPtr window)
    {
        if (!LoginGate.Demand(this))
        {
            return;
        }

        // SW_RESTORE brings back a minimized window. SetForegroundWindow alone would leave that
        // window minimized.
        if (IsIconic(window))
        {
            ShowWindow(window, SwRestore);
        }
        SetForegroundWindow(window);
    }

    /// <summary>
    /// Title and Frame are the tile's own controls. Refresh updates Title, and PlaceThumbnails
    /// reads Frame.
    /// </summary>
    private sealed record ClientTile(IntPtr Window, IntPtr Thumbnail, TextBlock Title, Border Frame);

    private const int SwRestore = 9;
    /// <summary>
    /// Bits for the dwFlags field of DWM_THUMBNAIL_PROPERTIES.
    /// </summary>
    private const int DwmTnpRectDestination = 0x1;
    private const int DwmTnpVisible = 0x8;
    private const int DwmTnpSourceClientAreaOnly = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Sequential layout matches the native DWM_THUMBNAIL_PROPERTIES, so the struct can be passed
    /// by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DwmThumbnailProperties
    {
        public int Flags;
        public NativeRect Destination;
        public NativeRect Source;
        public byte Opacity;
        /// <summary>
        /// Marshalled as 4-byte Win32 BOOL values to match the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool Visible;
        [MarshalAs(UnmanagedType.Bool)] public bool SourceClientAreaOnly;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmRegisterThumbnail(IntPtr destination, IntPtr source, out IntPtr thumbnail);

    [DllImport("dwmapi.dll")]
    private static extern int DwmUnregisterThumbnail(IntPtr thumbnail);

    [DllImport("dwmapi.dll")]
    private static extern int DwmUpdateThumbnailProperties(IntPtr thumbnail, ref DwmThumbnailProperties properties);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
