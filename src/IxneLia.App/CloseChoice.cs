namespace IxneLia.App;

/// <summary>关闭前询问框的选择结果。</summary>
public enum CloseChoice
{
    /// <summary>最小化到系统托盘，后台继续运行。</summary>
    Tray,

    /// <summary>真正关闭软件。</summary>
    Exit
}
