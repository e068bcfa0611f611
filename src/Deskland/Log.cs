/*
 * Appends timestamped lines to host.log under LocalApplicationData\Deskland. Write, BugReportLog
 * and Render all serialize on the one Gate lock. Each write goes through AppendBounded, which
 * keeps the file within 2 MiB by rewriting it to about its newest 1 MiB of whole lines plus a
 * marker. BugReportLog builds a Base64 report from system information and the newest part of the
 * log. Render limits diagnostics per minute before passing them to Write.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

internal static class Log
{
    internal const int MaxLogBytes = 2 * 1024 * 1024;
    private const int RetainedLogBytes = 1024 * 1024;
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Deskland");
    public static readonly string FilePath = Path.Combine(DataDir, "host.log");
    private static readonly object Gate = new object();
    private static readonly Stopwatch DiagnosticClock = Stopwatch.StartNew();
    private static long diagnosticWindow;
    private static int diagnosticCount;

    public static string SystemInfo()
    {
        string os = Environment.OSVersion.VersionString;
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (k != null)
                {
                    string product = Convert.ToString(k.GetValue("ProductName", "Windows"));
                    string build = Convert.ToString(k.GetValue("CurrentBuildNumber", Environment.OSVersion.Version.Build));
                    int b;
                    // If the registry product name still says Windows 10 but the build is 22000 or
                    // higher, the name is relabelled Windows 11.
                    if (product.StartsWith("Windows 10") && int.TryParse(build, out b) && b >= 22000)
                        product = product.Replace("Windows 10", "Windows 11");
                    // Uses DisplayVersion if present, else ReleaseId, else an empty string. UBR is
                    // appended after the build number.
                    os = product + " " + Convert.ToString(k.GetValue("DisplayVersion", k.GetValue("ReleaseId", "")))
                        + " (build " + build + "." + Convert.ToString(k.GetValue("UBR", 0)) + ")";
                }
        }
        catch { }
        return os + "; OS " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")
            + "; process " + (Environment.Is64BitProcess ? "64-bit" : "32-bit")
            + "; Deskland " + System.Windows.Forms.Application.ProductVersion;
    }

    public static void WriteSystemInfo()
    {
        Write("系统信息：" + SystemInfo());
    }

    public static string BugReportLog()
    {
        string text;
        bool clipped;
        // FileMode.Open throws when host.log does not exist, and this method does not catch that
        // exception.
        lock (Gate)
        using (FileStream file = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        {
            // Only the last 1020 KiB is read. For a 1.5 MiB file, start is 1,572,864 − 1,044,480 =
            // 528,384.
            long start = Math.Max(0L, file.Length - 1020L * 1024L);
            clipped = start > 0;
            file.Seek(start, SeekOrigin.Begin);
            byte[] bytes = new byte[1020 * 1024];
            int n = 0, r;
            while (n < bytes.Length && (r = file.Read(bytes, n, bytes.Length - n)) > 0) n += r;
            text = System.Text.Encoding.UTF8.GetString(bytes, 0, n);
            if (clipped)
            {
                // A clipped read begins mid-line, possibly inside a UTF-8 sequence, so everything
                // up to the first newline is dropped.
                int line = text.IndexOf('\n');
                text = line >= 0 ? text.Substring(line + 1) : "";
            }
        }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Every occurrence of the profile path is masked as %USERPROFILE%.
        if (!string.IsNullOrEmpty(home)) text = text.Replace(home, "%USERPROFILE%");
        string header = "Deskland bug report — " + DateTimeOffset.Now.ToString("o") + "\r\n"
            + SystemInfo() + "\r\n" + (clipped ? "[Recent log only; older entries omitted.]\r\n" : "") + "\r\n";
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(header + text));
    }

    public static void Write(string msg)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DataDir);
                // A null message becomes empty, and the message is cut to 8000 characters before
                // the timestamp is added.
                AppendBounded(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ")
                    + (msg ?? "").Substring(0, Math.Min((msg ?? "").Length, 8000)) + "\r\n");
            }
        }
        catch { }
    }

    // Keep the newest complete entries when the limit is reached.
    internal static void AppendBounded(string path, string text)
    {
        // The cap is in characters: 8188 characters plus the three-character ellipsis and CRLF
        // make 8191.
        if (text.Length > 8192) text = text.Substring(0, 8188) + "…\r\n";   // cap all entries
        byte[] line = System.Text.Encoding.UTF8.GetBytes(text);
        using (FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete))
        {
            // For example, a 2,097,000-byte file plus a 200-byte line exceeds 2,097,152 bytes. The
            // file is then cut to its last 1,048,576 bytes before the append.
            if (file.Length + line.Length > MaxLogBytes)
            {
                long start = Math.Max(0L, file.Length - RetainedLogBytes);
                file.Position = start;
                byte[] kept = new byte[(int)(file.Length - start)];
                int n = 0, r;
                while (n < kept.Length && (r = file.Read(kept, n, kept.Length - n)) > 0) n += r;   // never trust one Read() return
                int cut = 0;
                // cut ends just past the first LF byte. If the kept tail has no LF, cut equals n
                // and nothing is kept.
                if (start > 0) while (cut < n && kept[cut++] != 10) { }   // start at the next complete UTF-8 line
                file.Position = 0;
                // The file is truncated in place rather than replaced, so the same handle rewrites
                // it with the marker first.
                file.SetLength(0);
                byte[] marker = System.Text.Encoding.UTF8.GetBytes("[Older log entries removed: 2 MiB limit]\r\n");
                file.Write(marker, 0, marker.Length);
                file.Write(kept, cut, n - cut);
            }
            // After a rewrite or on a plain append, the new line always goes at the end.
            file.Position = file.Length;
            file.Write(line, 0, line.Length);
        }
    }

    // 渲染诊断：持锁，每分钟最多 60 条。
    public static void Render(string message)
    {
        lock (Gate)
        {
            // Windows are whole minutes counted from the process-local Stopwatch, not the wall
            // clock.
            long minute = DiagnosticClock.ElapsedMilliseconds / 60000;
            if (minute != diagnosticWindow) { diagnosticWindow = minute; diagnosticCount = 0; }
            if (diagnosticCount >= 60) return;
            diagnosticCount++;
            // The 60th call logs the notice instead of its message, so at most 59 real messages
            // appear per window. Write takes Gate again, which Monitor allows because the lock is
            // re-entrant.
            Write(diagnosticCount == 60 ? "渲染诊断达到每分钟 60 条上限，后续诊断暂时省略" : message);
        }
    }
}
