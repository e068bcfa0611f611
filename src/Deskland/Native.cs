/*
 * Declares the Win32 entry points the program calls through P/Invoke, with no logic of its own:
 * window lookup and reparenting, window metrics, hotkeys, DPI awareness, session queries, DWM
 * attributes, and reading and writing a RECT in another process's memory.
 */
using System;
using System.Runtime.InteropServices;

// Win32 声明（user32、kernel32、wtsapi32、dwmapi）。
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Takes a DPI_AWARENESS_CONTEXT pseudo-handle, a small negative number cast to IntPtr; on
    /// Windows without this entry point the call throws EntryPointNotFoundException, and
    /// SetProcessDPIAware is the older, system-DPI-only call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    public static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// SetLastError keeps the Win32 error so Marshal.GetLastWin32Error can tell why registration
    /// failed; id is the number later reported in WM_HOTKEY's wParam.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// On success the buffer is allocated by the system and must be released with WTSFreeMemory;
    /// bytesReturned counts bytes, not characters.
    /// </summary>
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// Returns an HRESULT, 0 on success; value is passed by reference and size is its length in
    /// bytes, 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Returning true continues EnumWindows and false stops it; the delegate must stay referenced
    /// until EnumWindows returns.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Matches the Win32 RECT layout of four 32-bit ints in this order, 16 bytes in all; Right and
    /// Bottom lie just past the area, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string className, string windowName);

    /// <summary>
    /// A zero parent searches top-level windows, and a zero childAfter starts at the first match;
    /// passing the previous result continues the search.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

    [DllImport("user32.dll")]
    public static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    /// <summary>
    /// max counts characters including the terminating null; the return value is the number of
    /// characters copied, 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder name, int max);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll")]
    public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    public static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, IntPtr size, uint type, uint protect);

    [DllImport("kernel32.dll")]
    public static extern bool VirtualFreeEx(IntPtr process, IntPtr address, IntPtr size, uint type);

    /// <summary>
    /// Declared for exactly one RECT, so size should be 16 bytes; read and written receive the byte
    /// count actually copied.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern bool ReadProcessMemory(IntPtr process, IntPtr address, out RECT buffer, IntPtr size, out IntPtr read);

    [DllImport("kernel32.dll")]
    public static extern bool WriteProcessMemory(IntPtr process, IntPtr address, ref RECT buffer, IntPtr size, out IntPtr written);
}
