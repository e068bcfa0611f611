// Stand-in for the Windows desktop API (user32, wtsapi32, dwmapi), which Mono on Linux lacks.
// Same members as src/Deskland/Native.cs: the desktop windows exist (Progman, the WorkerW
// holding SHELLDLL_DefView and its SysListView32, and the WorkerW behind it) and attaching
// succeeds, the hotkey registers, and there is no logon-session information. The desktop
// ListView lists the entries of the user's Desktop folder, one grid cell each down the left.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Native
{
    public static bool AllowSetForegroundWindow(int processId) { return true; }

    public static bool SetProcessDpiAwarenessContext(IntPtr value) { return true; }

    public static bool SetProcessDPIAware() { return true; }

    public static bool ShowWindow(IntPtr hWnd, int nCmdShow) { return hWnd != IntPtr.Zero; }

    /// <summary>
    /// Always succeeds for a nonzero window. The Windows call fails when another application
    /// already holds the combination.
    /// </summary>
    public static bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk) { return hWnd != IntPtr.Zero; }

    public static bool UnregisterHotKey(IntPtr hWnd, int id) { return hWnd != IntPtr.Zero; }

    // Mono's Bitmap.GetHicon hands out a libgdiplus image as the icon handle.
    [DllImport("libgdiplus", EntryPoint = "GdipDisposeImage")]
    private static extern int DisposeImage(IntPtr image);

    public static bool DestroyIcon(IntPtr icon) { return DisposeImage(icon) == 0; }

    public static bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned)
    {
        buffer = IntPtr.Zero;
        bytesReturned = 0;
        return false;
    }

    public static void WTSFreeMemory(IntPtr memory) { }

    public static int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size) { return 0; }
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    private const int CellWidth = 76, CellHeight = 86;
    private static readonly IntPtr Progman = (IntPtr)0x10010, IconsWorkerW = (IntPtr)0x10030, DefView = (IntPtr)0x10020,
        FolderView = (IntPtr)0x10021, WorkerW = (IntPtr)0x10040, DesktopWindow = (IntPtr)0x10001;
    private static readonly IntPtr[] TopLevel = { IconsWorkerW, WorkerW, Progman };
    private static readonly Dictionary<IntPtr, string> Classes = new Dictionary<IntPtr, string> {
        { Progman, "Progman" }, { IconsWorkerW, "WorkerW" }, { DefView, "SHELLDLL_DefView" }, { FolderView, "SysListView32" }, { WorkerW, "WorkerW" } };
    private static readonly Dictionary<IntPtr, IntPtr> Parents = new Dictionary<IntPtr, IntPtr> {
        { DefView, IconsWorkerW }, { FolderView, DefView } };

    public static IntPtr FindWindow(string className, string windowName) { return FindWindowEx(IntPtr.Zero, IntPtr.Zero, className, windowName); }

    public static IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName)
    {
        List<IntPtr> candidates = new List<IntPtr>();
        if (parent == IntPtr.Zero) candidates.AddRange(TopLevel);
        else lock (Parents) foreach (KeyValuePair<IntPtr, IntPtr> item in Parents) if (item.Value == parent) candidates.Add(item.Key);
        for (int i = childAfter == IntPtr.Zero ? 0 : candidates.IndexOf(childAfter) + 1; i > -1 && i < candidates.Count; i++)
        {
            string found;
            if (Classes.TryGetValue(candidates[i], out found) && (className == null || found == className)) return candidates[i];
        }
        return IntPtr.Zero;
    }

    public static bool EnumWindows(EnumWindowsProc callback, IntPtr lParam)
    {
        foreach (IntPtr window in TopLevel) if (!callback(window, lParam)) break;
        return true;
    }

    /// <summary>
    /// No message is delivered here; known desktop windows answer 1 with a zero result. Windows
    /// sends the message and waits for it.
    /// </summary>
    public static IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result)
    {
        result = IntPtr.Zero;
        return Classes.ContainsKey(hWnd) ? (IntPtr)1 : IntPtr.Zero;
    }

    private static string[] DesktopEntries()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new string[0];
        string[] entries = Directory.GetFileSystemEntries(folder);
        Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
        return entries;
    }

    public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (hWnd != FolderView) return IntPtr.Zero;
        if (msg == 0x1004) return (IntPtr)DesktopEntries().Length;   // LVM_GETITEMCOUNT
        if (msg != 0x100E || wParam.ToInt32() >= DesktopEntries().Length) return IntPtr.Zero;   // LVM_GETITEMRECT
        int top = wParam.ToInt32() * CellHeight;
        Marshal.StructureToPtr(new RECT { Left = 0, Top = top, Right = CellWidth, Bottom = top + CellHeight }, lParam, false);
        return (IntPtr)1;
    }

    public static IntPtr SetParent(IntPtr child, IntPtr newParent)
    {
        if (child == IntPtr.Zero || newParent == IntPtr.Zero) return IntPtr.Zero;
        lock (Parents)
        {
            IntPtr previous;
            if (!Parents.TryGetValue(child, out previous)) previous = DesktopWindow;
            Parents[child] = newParent;
            return previous;
        }
    }

    public static IntPtr GetParent(IntPtr hWnd)
    {
        IntPtr parent;
        lock (Parents) return Parents.TryGetValue(hWnd, out parent) ? parent : IntPtr.Zero;
    }

    public static bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags) { return hWnd != IntPtr.Zero; }

    public static bool GetWindowRect(IntPtr hWnd, out RECT rect)
    {
        Control control = Control.FromHandle(hWnd);
        Rectangle r = Classes.ContainsKey(hWnd) ? SystemInformation.VirtualScreen : control != null ? control.Bounds : Rectangle.Empty;
        rect = new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
        return r != Rectangle.Empty;
    }

    public static bool IsWindowVisible(IntPtr hWnd)
    {
        Control control = Control.FromHandle(hWnd);
        return Classes.ContainsKey(hWnd) || (control != null && control.Visible);
    }

    public static int GetClassName(IntPtr hWnd, System.Text.StringBuilder name, int max)
    {
        string found;
        if (!Classes.TryGetValue(hWnd, out found)) found = Control.FromHandle(hWnd) != null ? "WindowsForms10.Window" : "";
        name.Append(found);
        return found.Length;
    }

    public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
    {
        // Always reports this process and thread id 1. Windows reports the process and thread that
        // own the window.
        processId = (uint)Process.GetCurrentProcess().Id;
        return 1;
    }

    public static IntPtr OpenProcess(uint access, bool inherit, uint processId) { return (IntPtr)1; }

    public static bool CloseHandle(IntPtr handle) { return true; }

    public static IntPtr VirtualAllocEx(IntPtr process, IntPtr address, IntPtr size, uint type, uint protect)
    {
        // Allocates in this process, not in the target process as Windows does. ReadProcessMemory
        // and WriteProcessMemory likewise touch local memory.
        IntPtr memory = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size.ToInt32()], 0, memory, size.ToInt32());
        return memory;
    }

    public static bool VirtualFreeEx(IntPtr process, IntPtr address, IntPtr size, uint type)
    {
        Marshal.FreeHGlobal(address);
        return true;
    }

    public static bool ReadProcessMemory(IntPtr process, IntPtr address, out RECT buffer, IntPtr size, out IntPtr read)
    {
        buffer = (RECT)Marshal.PtrToStructure(address, typeof(RECT));
        read = size;
        return true;
    }

    public static bool WriteProcessMemory(IntPtr process, IntPtr address, ref RECT buffer, IntPtr size, out IntPtr written)
    {
        Marshal.StructureToPtr(buffer, address, false);
        written = size;
        return true;
    }
}
