/*
 * Covers start-up and tray behaviour through Host, second launches that call Program.Main with
 * --settings or --exit, and the hotkey window. It also calls static helpers directly: Run entry
 * migration, the desktop retry schedule, the bounded log and culture-to-language mapping. Private
 * members are reached by reflection. Registry checks read the current user's Run key, which
 * Host.Reset empties.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class StartTests
{
    private static MenuItem Item(Host host, string name) { return host.Field<MenuItem>(name); }

    private static void Start(params string[] args)
    {
        // Main is private and static; calling it while a Host context runs acts as a second launch
        // with these arguments.
        typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
    }

    private static string RunValue()
    {
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(HostContext.RunKey))
            return run == null ? null : run.GetValue(HostContext.RunName) as string;
    }

    [Fact]
    public void StartShowsTrayHotkeySettingsWallpaperAndUpdateCheck()
    {
        using (Host host = new Host())
        {
            Assert.True(host.Field<NotifyIcon>("tray").Visible);
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html loaded") && Host.Got("beach.html loaded"); }));
            Assert.True(Host.WaitFor(delegate { return Host.LogText().Contains("官网更新检查"); }));
            string log = Host.LogText();
            Assert.Contains("快捷键 Ctrl+Alt+H 已注册", log);
            Assert.Contains("打开设置窗口", log);
            // legacy is the attach mode left in place by default; WallpaperTests switches modes
            // and puts legacy back in a finally block.
            Assert.Contains("壁纸已挂载：legacy", log);
            // welcome.shown appears after a start in the fresh data folder that Host makes.
            Assert.True(File.Exists(Path.Combine(Log.DataDir, "welcome.shown")));
        }
    }

    [Fact]
    public void AutostartStartOpensNoSettingsUntilSignalled()
    {
        // With showSettings false, no settings window opens at start, so settingsWin stays null
        // until --settings arrives.
        using (Host host = new Host(false))
        {
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html loaded"); }));
            Assert.Null(host.Field<SettingsForm>("settingsWin"));
            Start("--settings");
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html loaded"); }));
            Start("--exit");
            Assert.True(Host.WaitFor(delegate { return host.Exited; }));
        }
    }

    [Fact]
    public void RenameMovesDataFolderAndRunEntry()
    {
        // Reset runs both before and after, so the migrated folder and Run entry do not carry over
        // into other tests.
        Host.Reset();
        string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HabitatWallpaper");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "settings.json"), "{\"theme\":\"meadow\"}");
        // The old entry sits under the old name; after Migrate the value must be under RunName,
        // keep --autostart, and the old name must be gone.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(HostContext.RunKey)) run.SetValue("HabitatWallpaper", "old --autostart");
        Rename.Migrate();
        Assert.False(Directory.Exists(old));
        Assert.Equal("{\"theme\":\"meadow\"}", File.ReadAllText(Path.Combine(Log.DataDir, "settings.json")));
        Assert.Contains("--autostart", RunValue());
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(HostContext.RunKey)) Assert.Null(run.GetValue("HabitatWallpaper"));
        Host.Reset();
    }

    [Fact]
    public void AutostartOldRunEntryMigratedThenTurnedOffAndOn()
    {
        // Writes a Run entry without --autostart before HostContext is built; the first assertion
        // shows start-up rewrites it with the flag.
        Action oldEntry = delegate
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(HostContext.RunKey))
                run.SetValue(HostContext.RunName, "\"" + Application.ExecutablePath + "\"");
        };
        using (Host host = new Host(true, oldEntry))
        {
            Assert.Equal("\"" + Application.ExecutablePath + "\" --autostart", RunValue());
            MenuItem item = Item(host, "autoStartItem");
            Assert.True(item.Checked);
            // Clicks run through Host.Do on the UI thread; each click toggles both the Run entry
            // and the checked mark.
            Host.Do(delegate { item.PerformClick(); });
            Assert.Null(RunValue());
            Assert.False(item.Checked);
            Host.Do(delegate { item.PerformClick(); });
            Assert.Contains("--autostart", RunValue());
            // autostart.enabled is present in the data folder after autostart is turned back on
            // from the menu.
            Assert.True(File.Exists(Path.Combine(Log.DataDir, "autostart.enabled")));
        }
    }

    [Fact]
    public void TrayPauseRestoreAndExit()
    {
        using (Host host = new Host())
        {
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html loaded"); }));
            Host.Do(delegate { Item(host, "pauseItem").PerformClick(); });
            Assert.True(Host.Got("beach.html <- {\"t\":\"pause\",\"v\":true}"));
            Host.Do(delegate { Item(host, "restoreWallpaperItem").PerformClick(); });
            Assert.Null(host.Field<WallpaperForm>("form"));
            // With the original wallpaper restored, form is null and the pause item is disabled.
            Assert.False(Item(host, "pauseItem").Enabled);
            Host.Do(delegate { Item(host, "exitItem").PerformClick(); });
            // There is no WaitFor here: the thread exit event must already have fired by the time
            // Do returns.
            Assert.True(host.Exited);
            Assert.Contains("退出", Host.LogText());
        }
    }

    [Fact]
    public void HotkeyMessageTakesTheMenuPath()
    {
        using (Host host = new Host())
        {
            MenuItem item = Item(host, "autoStartItem");
            Assert.False(item.Checked);
            // The Run entry is written outside the context. The item was unchecked before, and it
            // turns checked only if the hotkey message refreshes autostart state as the menu path
            // does.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(HostContext.RunKey))
                run.SetValue(HostContext.RunName, "\"" + Application.ExecutablePath + "\" --autostart");
            HotkeyWindow hotkey = host.Field<HotkeyWindow>("hotkey");
            Host.Do(delegate
            {
                // Builds message 0x0312 with wParam 1 and passes it to the private WndProc on the
                // UI thread, instead of pressing keys.
                Message m = Message.Create(hotkey.Handle, 0x0312, (IntPtr)1, IntPtr.Zero);
                typeof(HotkeyWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hotkey, new object[] { m });
            });
            Assert.True(item.Checked);
        }
    }

    [Fact]
    public void DesktopRetryBacksOffThenStops()
    {
        // Attempts 1 to 5 wait 1, 2, 5, 10 and 30 seconds; attempt 0 and attempt 6 give -1, the
        // stop value.
        Assert.Equal(new[] { -1, 1, 2, 5, 10, 30, -1 }, new[] { 0, 1, 2, 3, 4, 5, 6 }.Select(HostContext.DesktopRetrySeconds));
    }

    [Fact]
    public void LogKeepsNewestCompleteEntriesUnderTheBound()
    {
        string path = Path.GetTempFileName();
        string entry = new string('x', 8000) + "\r\n";
        // 300 entries of 8005 bytes each total about 2.4 MB, above the 2 MiB bound, so older
        // entries must be trimmed; the three-digit prefix numbers each entry.
        for (int i = 0; i < 300; i++) Log.AppendBounded(path, i.ToString("D3") + entry);
        string text = File.ReadAllText(path, Encoding.UTF8);
        Assert.True(new FileInfo(path).Length <= Log.MaxLogBytes);
        Assert.StartsWith("[Older log entries removed: 2 MiB limit]\r\n", text);
        Assert.EndsWith("299" + entry, text);
        // The first line is the notice, so the second line must begin with a whole entry's number,
        // which shows trimming never leaves a partial entry at the top.
        Assert.Matches("^\\d{3}x", text.Split('\n')[1]);
        File.Delete(path);
    }

    [Fact]
    public void CultureMapsToSupportedLanguage()
    {
        // Traditional Chinese and Singapore Chinese both map to zh-CN, and Portuguese maps to
        // pt-BR; nl-NL, which has no matching language, gets en.
        Assert.Equal("zh-CN", I18n.FromCulture(new CultureInfo("zh-TW")));
        Assert.Equal("zh-CN", I18n.FromCulture(new CultureInfo("zh-SG")));
        Assert.Equal("pt-BR", I18n.FromCulture(new CultureInfo("pt-PT")));
        Assert.Equal("de", I18n.FromCulture(new CultureInfo("de-AT")));
        Assert.Equal("en", I18n.FromCulture(new CultureInfo("nl-NL")));
    }
}
