/*
 * Builds one multi-line log entry describing the desktop windows. Capture writes a header with the
 * reason and the expected rectangle, then calls Describe once per window to append an indented
 * line with handle, class, parent, visibility and size. It sends the text to Log.Write and empties
 * the shared builder. Callers pass the wallpaper window and its parent; Progman and the
 * SHELLDLL_DefView window are looked up here, and top-level WorkerW windows are listed only on
 * request.
 */
using System;
using System.Drawing;
using System.Text;

// 报告 Bug 时把桌面窗口布局（Progman、WorkerW、SHELLDLL_DefView、壁纸窗口）写进日志。
internal sealed class DesktopDiagnostics
{
    private readonly StringBuilder text = new StringBuilder();

    /// <summary>
    /// Handles print in hex through ToInt64, e.g. 0x1A2B; a zero handle is reported as missing and
    /// the window queries are skipped.
    /// </summary>
    private void Describe(string name, IntPtr hwnd)
    {
        text.Append("\r\n  ").Append(name).Append(" 0x").Append(hwnd.ToInt64().ToString("X"));
        if (hwnd == IntPtr.Zero) { text.Append(" 不存在"); return; }
        Native.RECT r;
        // GetClassName writes at most 255 characters plus the terminator into this buffer, so
        // longer class names are cut.
        StringBuilder cls = new StringBuilder(256);
        Native.GetClassName(hwnd, cls, cls.Capacity);
        text.Append(" class=").Append(cls)
            .Append(" parent=0x").Append(Native.GetParent(hwnd).ToInt64().ToString("X"))
            .Append(" visible=").Append(Native.IsWindowVisible(hwnd));
        // The size is added only when GetWindowRect succeeds; width and height come from the
        // edges, e.g. Left 0 and Right 1920 give 1920.
        if (Native.GetWindowRect(hwnd, out r))
            text.Append(" rect=").Append(r.Left).Append(',').Append(r.Top).Append(' ').Append(r.Right - r.Left).Append('x').Append(r.Bottom - r.Top);
    }

    // allTopLevel：另外列出所有顶层 WorkerW（壁纸还没挂上时用）。
    public void Capture(IntPtr wallpaper, IntPtr parent, Rectangle expected, string reason, bool allTopLevel)
    {
        text.Append("桌面诊断（").Append(reason).Append("）：期望范围 ")
            .Append(expected.X).Append(',').Append(expected.Y).Append(' ').Append(expected.Width).Append('x').Append(expected.Height);
        Describe("Progman", Native.FindWindow("Progman", null));
        Describe("SHELLDLL_DefView", WallpaperForm.FindDefView());
        if (allTopLevel)
        {
            IntPtr worker = IntPtr.Zero;
            while ((worker = Native.FindWindowEx(IntPtr.Zero, worker, "WorkerW", null)) != IntPtr.Zero) Describe("WorkerW", worker);
        }
        Describe("壁纸窗口", wallpaper);
        Describe("壁纸父窗口", parent);
        Log.Write(text.ToString());
        // Emptying the field lets the same instance be reused, so each Capture logs only its own
        // report.
        text.Length = 0;
    }
}
