/*
 * Moves the old data folder to Log.DataDir and replaces the old logon Run value with the new one,
 * logging each outcome; each step is skipped once it has already been done.
 */
using System;
using System.IO;
using Microsoft.Win32;

// 一次性的改名迁移：HabitatWallpaper → Deskland（数据目录与开机自启的启动项）。
internal static class Rename
{
    private const string OldName = "HabitatWallpaper";

    public static void Migrate()
    {
        string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OldName);
        try
        {
            // Runs only while the new folder does not exist yet, so the migration never merges
            // into existing data.
            if (Directory.Exists(old) && !Directory.Exists(Log.DataDir))
            {
                // 搬不动（文件被锁）就退化成复制，旧目录留着。
                try { Directory.Move(old, Log.DataDir); }
                catch
                {
                    Directory.CreateDirectory(Log.DataDir);
                    foreach (string f in Directory.GetFiles(old))   // 只复制顶层文件
                        if (!f.EndsWith(".log", StringComparison.OrdinalIgnoreCase))   // 日志留给旧目录
                            File.Copy(f, Path.Combine(Log.DataDir, Path.GetFileName(f)), false);
                }
                Log.Write("改名：数据目录从 " + old + " 搬到 " + Log.DataDir);
            }
        }
        catch (Exception e) { Log.Write("改名：搬数据目录失败：" + e.Message); }
        try
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(HostContext.RunKey, true))
            {
                if (run != null && run.GetValue(OldName) != null)
                {
                    run.DeleteValue(OldName, false);
                    // The new value points at the running executable with --autostart, so the next
                    // logon launch stamps itself.
                    run.SetValue(HostContext.RunName, "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --autostart");
                    Log.Write("改名：开机自启的启动项 HabitatWallpaper 换成 Deskland");
                }
            }
        }
        catch (Exception e) { Log.Write("改名：换开机自启的启动项失败：" + e.Message); }
    }
}
