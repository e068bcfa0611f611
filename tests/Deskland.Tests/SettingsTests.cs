/*
 * Sends settings.html messages through a Host and checks the replies printed for that page, the
 * saved settings.json and the current user's Run entry. Opened sends hello, then waits until both
 * the update check and the public configuration load have settled, so late state messages do not
 * race the assertions that follow.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SettingsTests
{
    private static Host Opened()
    {
        Host host = new Host();
        host.Send("settings.html", "{\"t\":\"hello\"}");
        // Passes once updateState has left checking and authState reports loading finished,
        // excluding the one exact combination of not loaded, not loading and no error.
        Assert.True(Host.WaitFor(delegate
        {
            string auth = Host.LastTo("settings.html", "authState");
            string update = Host.LastTo("settings.html", "updateState");
            return update != null && !update.Contains("\"status\":\"checking\"") && auth != null && auth.Contains("\"publicConfigLoading\":false") && !auth.Contains("\"publicConfigLoaded\":false,\"publicConfigLoading\":false,\"publicConfigError\":\"\"");
        }));
        return host;
    }

    [Fact]
    public void HelloBringsInitAndEveryState()
    {
        using (Opened())
        {
            string init = Host.LastTo("settings.html", "init");
            // Theme beach and autostart false match what Host.Reset left: the default theme and an
            // emptied Run key.
            Assert.Contains("\"appVersion\":\"1.0.0\"", init);
            Assert.Contains("\"theme\":\"beach\"", init);
            Assert.Contains("\"screen\":{\"w\":", init);
            Assert.Contains("\"langEff\":\"en\"", init);
            Assert.Contains("\"autostart\":false", init);
            Assert.NotNull(Host.LastTo("settings.html", "wallpaperState"));
            Assert.NotNull(Host.LastTo("settings.html", "desktopPreferences"));
            Assert.NotNull(Host.LastTo("settings.html", "updateState"));
        }
    }

    [Fact]
    public void ChoicesAreAppliedSavedAndLoadedAfterRestart()
    {
        using (Host host = Opened())
        {
            host.Send("settings.html", "{\"t\":\"lang\",\"v\":\"zh-CN\"}");
            // The reply echoes the chosen language, the effective one and the system one. The tray
            // menu text checked next shows the change also reaches native UI.
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"lang\",\"v\":\"zh-CN\",\"eff\":\"zh-CN\",\"sys\":\"en\"}"); }));
            Assert.Equal("退出", host.Field<MenuItem>("exitItem").Text);
            host.Send("settings.html", "{\"t\":\"uiTheme\",\"v\":\"dark\"}");
            host.Send("settings.html", "{\"t\":\"play\",\"v\":true}");
            // Waits for both the file and Settings.Play because messages are handled
            // asynchronously. uiTheme has no wait of its own, so its value is read from the saved
            // file.
            Assert.True(Host.WaitFor(delegate { return File.Exists(Path.Combine(Log.DataDir, "settings.json")) && Settings.Play; }));
            string saved = File.ReadAllText(Path.Combine(Log.DataDir, "settings.json"));
            Assert.Contains("\"uiTheme\":\"dark\"", saved);
            Assert.Contains("\"play\":true", saved);
            // The in-memory values are reset before Load, so the assertion proves they came back
            // from settings.json.
            Settings.Lang = "auto";
            Settings.UiTheme = "auto";
            Settings.Play = false;
            Settings.Load();
            Assert.Equal(new object[] { "zh-CN", "dark", true }, new object[] { Settings.Lang, Settings.UiTheme, Settings.Play });
        }
    }

    [Fact]
    public void AutostartFromThePageSetsAndClearsTheRunEntry()
    {
        using (Host host = Opened())
        {
            host.Send("settings.html", "{\"t\":\"autostart\",\"v\":true}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"autostart\",\"v\":true}"); }));
            // Reads the registry directly, because the reply alone does not show that the entry
            // was written.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(HostContext.RunKey))
                Assert.Contains("--autostart", (string)run.GetValue(HostContext.RunName));
            host.Send("settings.html", "{\"t\":\"autostart\",\"v\":false}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"autostart\",\"v\":false}"); }));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(HostContext.RunKey))
                Assert.Null(run.GetValue(HostContext.RunName));
        }
    }

    [Fact]
    public void AutostartWarningIsShownUntilSeen()
    {
        using (Host host = Opened())
        {
            // Sets a private field by reflection; the second hello makes settings.html receive a
            // fresh init that carries the warning and the name.
            typeof(HostContext).GetField("autoStartSw", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(host.Context, "火绒");
            host.Send("settings.html", "{\"t\":\"hello\"}");
            Assert.True(Host.WaitFor(delegate { return Host.LastTo("settings.html", "init").Contains("\"autostartWarn\":true,\"autostartSw\":\"火绒\""); }));
            // After autostartWarnSeen, the next init reports the warning as off even though the
            // field still holds the name.
            host.Send("settings.html", "{\"t\":\"autostartWarnSeen\"}");
            host.Send("settings.html", "{\"t\":\"hello\"}");
            Assert.True(Host.WaitFor(delegate { return Host.LastTo("settings.html", "init").Contains("\"autostartWarn\":false"); }));
        }
    }

    [Fact]
    public void MessagesWithoutOrWithUnknownTypeChangeNothing()
    {
        using (Host host = Opened())
        {
            // A null type matches the newest message of any kind to settings.html, so any reply to
            // the bad messages would change this value.
            string before = Host.LastTo("settings.html", null);
            host.Send("settings.html", "{\"v\":\"dark\"}");
            host.Send("settings.html", "{\"t\":\"nope\",\"v\":true}");
            // The bad inputs are: no t, an unknown t, a JSON array, and play with a string instead
            // of a bool.
            host.Send("settings.html", "[1,2]");
            host.Send("settings.html", "{\"t\":\"play\",\"v\":\"yes\"}");
            // The condition is always false, so this is a 700 ms pause that lets the messages be
            // handled.
            Host.WaitFor(delegate { return false; }, 700);
            Assert.NotNull(before);
            Assert.Equal(before, Host.LastTo("settings.html", null));
            Assert.False(Settings.Play);
            // Reset deleted the data folder, so a missing settings.json proves nothing was saved.
            Assert.False(File.Exists(Path.Combine(Log.DataDir, "settings.json")));
        }
    }
}
