/*
 * Exercises the wallpaper side through Host: desktop icons, attach modes, theme switching and
 * access fallback, per-theme parameters, restoring the original wallpaper, restarts, share and
 * bug-report round trips, and the restart limit. Ready opens settings.html and waits until the
 * wallpaper reports ready, so each test starts with a mounted form. Round trips are played by
 * hand. The test sends a request as settings.html, waits for the host's message to beach.html,
 * then answers as that page.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WallpaperTests
{
    /// <summary>
    /// A data URL used as both thumbnail and full image; the saved file must equal the base64 part
    /// after the comma, decoded.
    /// </summary>
    private const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

    private static Host Ready()
    {
        Host host = new Host();
        host.Send("settings.html", "{\"t\":\"hello\"}");
        Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"wallpaperState\",\"status\":\"ready\",\"error\":\"\"}"); }));
        return host;
    }

    private static string Saved() { return File.ReadAllText(Path.Combine(Log.DataDir, "settings.json")); }

    [Fact]
    public void DesktopIconsReachBothPages()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Recreates the desktop folder with exactly two files so the icon list is known in
        // advance; the folder is deleted at the end.
        if (Directory.Exists(desktop)) Directory.Delete(desktop, true);
        Directory.CreateDirectory(desktop);
        File.WriteAllText(Path.Combine(desktop, "a.txt"), "");
        File.WriteAllText(Path.Combine(desktop, "b.txt"), "");
        using (Ready())
        {
            // Two icons stacked in one column, each cell 76 wide and 86 high: the second sits at
            // y=86, and a third added later must sit at y=172.
            string two = "{\"t\":\"icons\",\"items\":[{\"x\":0,\"y\":0,\"w\":76,\"h\":86},{\"x\":0,\"y\":86,\"w\":76,\"h\":86}]}";
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- " + two) && Host.Got("beach.html <- " + two); }));
            // Adds a file while the host runs; the icon list must update without a restart.
            File.WriteAllText(Path.Combine(desktop, "c.txt"), "");
            Assert.True(Host.WaitFor(delegate { return Host.LastTo("settings.html", "icons").Contains("{\"x\":0,\"y\":172,\"w\":76,\"h\":86}"); }));
        }
        Directory.Delete(desktop, true);
    }

    [Fact]
    public void AttachModesPickTheirDesktopWindow()
    {
        try
        {
            foreach (string mode in new[] { "progman", "defview" })
            {
                WallpaperForm.AttachMode = mode;
                // Each mode must log its own name and a different parent handle; legacy is
                // restored in finally, even when an assertion fails.
                using (Ready()) Assert.Contains("壁纸已挂载：" + mode + " parent=0x" + (mode == "progman" ? "10010" : "10030"), Host.LogText());
            }
        }
        finally { WallpaperForm.AttachMode = "legacy"; }
    }

    [Fact]
    public void ThemeSwitchLoadsAndSavesWhileUnpaidAndUnknownAreRefused()
    {
        using (Host host = Ready())
        {
            host.Send("settings.html", "{\"t\":\"theme\",\"id\":\"meadow\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("meadow.html loaded") && File.Exists(Path.Combine(Log.DataDir, "settings.json")); }));
            Assert.Contains("\"theme\":\"meadow\"", Saved());
            // aurora, which is not unlocked, and nope, which is unknown, are both logged as
            // refused and answered with themeChanged still naming meadow. aurora's page is never
            // loaded.
            foreach (string id in new[] { "aurora", "nope" })
            {
                host.Send("settings.html", "{\"t\":\"theme\",\"id\":\"" + id + "\"}");
                Assert.True(Host.WaitFor(delegate { return Host.LogText().Contains("拒绝未授权或未知主题切换：" + id); }));
                Assert.Equal("settings.html <- {\"t\":\"themeChanged\",\"id\":\"meadow\"}", Host.LastTo("settings.html", "themeChanged"));
            }
            Assert.False(Host.Got("aurora.html loaded"));
        }
    }

    [Fact]
    public void LostThemeAccessFallsBackToAFreeTheme()
    {
        // aurora is stored before start-up; without access to it, the host loads beach instead,
        // writes beach back to Settings.Theme and logs the fallback.
        using (Host host = new Host(true, delegate { Settings.Theme = "aurora"; }))
        {
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html loaded"); }));
            Assert.Equal("beach", Settings.Theme);
            Assert.Contains("主题权限不可用：aurora，已回退到 beach", Host.LogText());
        }
    }

    [Fact]
    public void ParametersReachThePageAndAreSavedThenReset()
    {
        using (Host host = Ready())
        {
            // set forwards the value to the theme's page as a settings object and saves it under
            // params by theme id; reset sends reset to the page and leaves params empty.
            host.Send("settings.html", "{\"t\":\"set\",\"theme\":\"beach\",\"key\":\"speed\",\"value\":2}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html <- {\"t\":\"settings\",\"v\":{\"speed\":2}}") && File.Exists(Path.Combine(Log.DataDir, "settings.json")); }));
            Assert.Contains("\"params\":{\"beach\":{\"speed\":2}}", Saved());
            host.Send("settings.html", "{\"t\":\"reset\",\"theme\":\"beach\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html <- {\"t\":\"reset\"}") && Saved().Contains("\"params\":{}"); }));
        }
    }

    [Fact]
    public void RestoreOriginalWallpaperAndBack()
    {
        using (Host host = Ready())
        {
            MenuItem restore = host.Field<MenuItem>("restoreWallpaperItem");
            // The first click restores the original wallpaper synchronously and drops the form.
            // The second click mounts the wallpaper again, which finishes asynchronously, so it
            // needs WaitFor.
            Host.Do(delegate { restore.PerformClick(); });
            Assert.True(Host.Got("settings.html <- {\"t\":\"wallpaperState\",\"status\":\"restored\",\"error\":\"\"}"));
            Assert.Null(host.Field<WallpaperForm>("form"));
            Host.Do(delegate { restore.PerformClick(); });
            Assert.True(Host.WaitFor(delegate { return host.Field<WallpaperForm>("form") != null && Host.LastTo("settings.html", "wallpaperState").Contains("\"ready\""); }));
        }
    }

    [Fact]
    public void RetryAndDesktopPreferenceRestartTheWallpaper()
    {
        using (Host host = Ready())
        {
            // wallpaperRetry reloads the page in the same form. Changing desktopCompatibility
            // builds a new form and disposes the old one.
            WallpaperForm first = host.Field<WallpaperForm>("form");
            Host.ClearOutput();
            host.Send("settings.html", "{\"t\":\"wallpaperRetry\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html loaded"); }));
            Assert.Same(first, host.Field<WallpaperForm>("form"));
            host.Send("settings.html", "{\"t\":\"desktopPreference\",\"key\":\"desktopCompatibility\",\"value\":true}");
            // Waiting for StartupComplete makes sure the new form is fully up before the old one's
            // disposal is checked.
            Assert.True(Host.WaitFor(delegate { return host.Field<WallpaperForm>("form") != null && host.Field<WallpaperForm>("form") != first && host.Field<WallpaperForm>("form").StartupComplete; }));
            Assert.True(first.IsDisposed);
            Assert.True(Host.Got("settings.html <- {\"t\":\"desktopPreferences\",\"desktopCompatibility\":true}"));
        }
    }

    [Fact]
    public void ShareImageAndVideoAreSavedUnderPictures()
    {
        using (Host host = Ready())
        {
            // share asks beach.html for a snapshot; after the test answers as the page, the image
            // is saved under Pictures in a folder named after RunName.
            host.Send("settings.html", "{\"t\":\"share\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html <- {\"t\":\"snapshot\"}"); }));
            host.Send("beach.html", "{\"t\":\"snapshot\",\"thumb\":\"" + Png + "\",\"png\":\"" + Png + "\"}");
            Assert.True(Host.WaitFor(delegate { return Host.LastTo("settings.html", "shareResult") != null; }));
            // Strips the page prefix and parses the reply, taking path from the object, or null if
            // the reply is not an object.
            string path = Json.Parse(Host.LastTo("settings.html", "shareResult").Substring("settings.html <- ".Length)) is System.Collections.Generic.Dictionary<string, object> d ? d["path"] as string : null;
            Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), HostContext.RunName), path);
            Assert.Equal(Convert.FromBase64String(Png.Substring(Png.IndexOf(',') + 1)), File.ReadAllBytes(path));

            host.Send("settings.html", "{\"t\":\"shareVideo\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html <- {\"t\":\"record\"}"); }));
            host.Send("beach.html", "{\"t\":\"recProgress\",\"p\":0.5}");
            // Recording progress from beach.html is forwarded to settings.html. The finished video
            // is saved as the only .webm in the image's folder, which is then removed.
            host.Send("beach.html", "{\"t\":\"recording\",\"mime\":\"video/webm\",\"poster\":\"" + Png + "\",\"video\":\"data:video/webm;base64,GkXfow==\"}");
            Assert.True(Host.WaitFor(delegate { return Host.LastTo("settings.html", "shareResult").Contains("\"kind\":\"video\""); }));
            Assert.True(Host.Got("settings.html <- {\"t\":\"recProgress\",\"p\":0.5}"));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "*.webm"));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }

    [Fact]
    public void SnapshotErrorIsReportedNotSaved()
    {
        using (Host host = Ready())
        {
            host.Send("settings.html", "{\"t\":\"share\"}");
            // The page's error text comes back as msg, with ok false and a null path.
            host.Send("beach.html", "{\"t\":\"snapshot\",\"error\":\"tainted\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"shareResult\",\"ok\":false,\"path\":null,\"msg\":\"tainted\"}"); }));
        }
    }

    [Fact]
    public void BugReportWritesPageAndDesktopDiagnostics()
    {
        using (Host host = Ready())
        {
            host.Send("settings.html", "{\"t\":\"bugReport\",\"message\":\"icons flicker\"}");
            // bugReport asks beach.html for diagnostics; once it answers, the log holds the page
            // text together with the desktop window details.
            Assert.True(Host.WaitFor(delegate { return Host.Got("beach.html <- {\"t\":\"diagnostics\"}"); }));
            host.Send("beach.html", "{\"t\":\"diagnostics\",\"text\":\"beach.html fps=60\"}");
            Assert.True(Host.WaitFor(delegate { return Host.LogText().Contains("桌面诊断（报告 Bug）"); }));
            string log = Host.LogText();
            Assert.Contains("壁纸页面诊断：beach.html fps=60", log);
            Assert.Contains("SHELLDLL_DefView 0x", log);
            Assert.Contains("壁纸父窗口 0x", log);
        }
    }

    [Fact]
    public void DestroyedWallpaperIsRestartedUntilUnstable()
    {
        using (Host host = Ready())
        {
            // Disposes the form six times, each time after waiting for a new one. The first five
            // losses each log a 1-second remount, and the sixth ends in desktop_unstable.
            for (int i = 0; i < 6; i++)
            {
                WallpaperForm form = null;
                Assert.True(Host.WaitFor(delegate { form = host.Field<WallpaperForm>("form"); return form != null; }));
                Host.Do(delegate { form.Dispose(); });
            }
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"wallpaperState\",\"status\":\"error\",\"error\":\"desktop_unstable\"}"); }));
            Assert.Equal(5, Host.LogText().Split('\n').Count(l => l.Contains("1 秒后重新挂载")));
        }
    }
}
