/*
 * Detects whether the launch registered to run at logon failed to happen in the current session.
 * Launches and registry confirmations each leave a UTC tick stamp in their own file under
 * Log.DataDir. Detect compares these stamps with the session's logon time from WTS and stays
 * silent for the first three minutes after logon. When neither stamp is newer than the logon, it
 * logs the miss and names any known security-software process that is running.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

// 检查这次登录后开机自启有没有运行
internal static class AutoStartCheck
{
    static string LastPath { get { return Path.Combine(Log.DataDir, "autostart.last"); } }     // 每次启动 autostart 实例时盖戳
    static string EnabledPath { get { return Path.Combine(Log.DataDir, "autostart.enabled"); } } // 每次确认注册表里已经有启动项时盖戳

    static void Stamp(string path)
    {
        try { Directory.CreateDirectory(Log.DataDir); File.WriteAllText(path, DateTime.UtcNow.Ticks.ToString()); }
        catch { }
    }

    static DateTime ReadStamp(string path)
    {
        // A missing or unparsable file yields DateTime.MinValue, which is never later than a real
        // logon time, so it counts as not stamped.
        try { return new DateTime(long.Parse(File.ReadAllText(path).Trim()), DateTimeKind.Utc); }
        catch { return DateTime.MinValue; }
    }

    public static void MarkLaunched() { Stamp(LastPath); }
    public static void MarkEnabled() { Stamp(EnabledPath); }

    public static DateTime LogonTimeUtc()   // 这次登录是什么时候（WTSSessionInfo）
    {
        IntPtr buf; int n;
        if (!Native.WTSQuerySessionInformation(IntPtr.Zero, -1, /*WTSSessionInfo*/24, out buf, out n)) return DateTime.MinValue;
        // The reply must be at least 0xD8 bytes before the 8-byte FILETIME at offset 200 is read;
        // a shorter reply gives MinValue.
        try { return n >= 0xD8 ? DateTime.FromFileTimeUtc(Marshal.ReadInt64(buf, 200)) : DateTime.MinValue; }   // LogonTime：WTSINFO 偏移 0xC8
        catch { return DateTime.MinValue; }
        finally { Native.WTSFreeMemory(buf); }
    }

    public static string SecuritySoftware()   // 正在运行的安全软件（可能拦下开机自启）
    {
        string[,] known = {
            { "HipsTray", "火绒" }, { "HipsDaemon", "火绒" },
            { "360Tray", "360 安全卫士" }, { "360sd", "360 杀毒" },
            { "QQPCTray", "腾讯电脑管家" }, { "kxetray", "金山毒霸" }, { "2345SafeTray", "2345 安全卫士" } };
        for (int i = 0; i < known.GetLength(0); i++)
            if (Process.GetProcessesByName(known[i, 0]).Length > 0) return known[i, 1];
        return "";
    }

    // 返回 null = 不用提示；否则返回正在运行的安全软件名（可能为空）
    public static string Detect(bool autoStartOn)
    {
        if (!autoStartOn) return null;   // 本来就没开，没什么好查的
        DateTime logon = LogonTimeUtc();
        if (logon == DateTime.MinValue || (DateTime.UtcNow - logon).TotalMinutes < 3) return null;   // 开机没几分钟，稍后再说
        if (ReadStamp(EnabledPath) > logon) return null;   // 这次登录之后已经确认过注册表里有启动项
        if (ReadStamp(LastPath) > logon) return null;      // 这次登录之后启过
        // Example: logon at 09:00, now 09:05, both stamps from yesterday; neither is newer than
        // the logon, so the miss is logged and reported.
        string sw = SecuritySoftware();
        Log.Write("这次登录时开机自启没有运行（登录于 " + logon.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "）"
            + (sw != "" ? "，正在运行的安全软件：" + sw : ""));
        return sw;
    }
}
