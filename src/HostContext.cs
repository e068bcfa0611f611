/*
 * Runs the app's long-lived host on the UI thread: the tray icon and menu, a global hotkey,
 * routing of settings-window messages, the wallpaper window's lifecycle with automatic restarts,
 * auto-start registration and program updates. The constructor loads settings and language, wires
 * the auth client, the named events, the hotkey and the tray, then starts a 500 ms timer and the
 * first wallpaper window. Watch runs on that timer. It disposes the window parked in dead, reacts
 * to the named events, refreshes auth once a minute, flushes debounced settings saves and starts a
 * wallpaper window once nextStart is due. Most handlers only set nextStart, saveDue or the form
 * fields and leave the timed work to Watch. Exit sets exiting, which the restart paths and most
 * update continuations check before they change state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// 托管层：托盘图标、菜单、快捷键、设置窗口消息、壁纸窗口自动重启与程序更新。

class HostContext : ApplicationContext
{
    /// <summary>
    /// Per-user Run registry key. It is the fallback auto-start location when no startup-folder
    /// shortcut can be made, and IsAutoStart also treats it as an active auto-start.
    /// </summary>
    public const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// Serves as the Run value name, the tray tooltip, the shortcut file name, the share folder
    /// name and the message box title.
    /// </summary>
    public const string RunName = "Lanvetor";

    // Ctrl+Alt，按住不重复触发
    private const uint HotkeyMods = 0x4000 | 0x0001 | 0x0002;
    /// <summary>
    /// ShowWindow command that restores a minimized or hidden window to its normal size and
    /// position.
    /// </summary>
    private const int SwRestore = 9;

    /// <summary>
    /// Non-public NotifyIcon method, found by reflection so the context menu can also open on left
    /// click and on the hotkey. If it is missing, this is null and ShowMenu does nothing.
    /// </summary>
    private static readonly MethodInfo ShowTrayMenu =
        typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly String pageDir;
    private readonly NotifyIcon tray;
    private readonly MenuItem pauseItem;
    private readonly MenuItem autoStartItem;
    private readonly MenuItem settingsItem;
    private readonly MenuItem reloadItem;
    private readonly MenuItem restoreWallpaperItem;
    private readonly MenuItem exitItem;
    private readonly System.Windows.Forms.Timer watch;
    private readonly EventWaitHandle exitEvent;
    private readonly EventWaitHandle menuEvent;
    private readonly EventWaitHandle settingsEvent;
    private readonly AuthClient auth;
    /// <summary>
    /// Live wallpaper window, or null while none runs. Watch starts a new one when this is null and
    /// nextStart has passed.
    /// </summary>
    private WallpaperForm form;
    /// <summary>
    /// Window already detached from form. The next Watch tick disposes it, so disposal does not run
    /// inside that window's own destroy handler.
    /// </summary>
    private WallpaperForm dead;
    private SettingsForm settingsWin;
    private readonly SynchronizationContext ui;
    /// <summary>
    /// User pause toggle. It is passed to every new WallpaperForm, so a pause survives window
    /// restarts.
    /// </summary>
    private bool manualPause;
    /// <summary>
    /// While true, StartForm, RetryWallpaper and Watch start no wallpaper window.
    /// </summary>
    private bool originalWallpaperRestored;
    private bool exiting;
    /// <summary>
    /// Re-entry guard so overlapping store or website checks are dropped, not queued.
    /// </summary>
    private bool updateChecking;
    /// <summary>
    /// Set while a download or install runs. Checks that finish meanwhile discard their result, and
    /// progress callbacks only apply while it is set.
    /// </summary>
    private bool updateInstalling;
    /// <summary>
    /// Only filled on interactive launches. While it is non-null the settings page shows a warning,
    /// until the page sends autostartWarnSeen.
    /// </summary>
    private String autoStartSw;
    private String updateVersion;
    private String updateUrl;
    /// <summary>
    /// Consecutive desktop attach failures. Used as the index into DesktopRetrySeconds and reset by
    /// a successful start, a manual retry or a restore of the original wallpaper.
    /// </summary>
    private int desktopStartFailures;
    /// <summary>
    /// Result of the last successful website check. StartWebsiteUpdate downloads only while its Url
    /// still equals updateUrl.
    /// </summary>
    private WebsiteUpdateClient.Info websiteUpdate;
    private bool collectingBugReport;
    /// <summary>
    /// Path of the most recently saved share image or video, which openShare and revealShare act
    /// on.
    /// </summary>
    private String lastShare;
    private readonly HotkeyWindow hotkey = new HotkeyWindow();
    /// <summary>
    /// Timestamps of unexpected window losses, trimmed to the last 60 seconds in OnFormGone.
    /// </summary>
    private readonly Queue<DateTime> restarts = new Queue<DateTime>();
    /// <summary>
    /// DateTime.MaxValue here and in saveDue means nothing is scheduled. Because nextAuthSync
    /// starts at MinValue, the first Watch tick refreshes auth at once.
    /// </summary>
    private DateTime nextStart = DateTime.MaxValue;
    private DateTime saveDue = DateTime.MaxValue;
    private DateTime nextAuthSync = DateTime.MinValue;
    private String updateStatus = "";
    private String updateError = "";
    /// <summary>
    /// -1 means no progress bar. Otherwise it holds the 0..1 fraction reported by the download or
    /// install.
    /// </summary>
    private double updateProgress = -1;
    private String wallpaperStatus = "";
    private String wallpaperError = "";

    public HostContext(String pageDir, bool showSettings)
    {
        this.pageDir = pageDir;
        // Keeps the UI context so OnUpdateProgress can post background progress back to this
        // thread. One is installed when the thread has none yet.
        ui = SynchronizationContext.Current;
        if (ui == null)
        {
            ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
        }

        // showSettings is false for an auto-start launch. Only interactive launches run the
        // auto-start detection and open the settings window.
        Log.Write("启动，页面目录：" + pageDir + (showSettings ? "" : "（开机自动启动）"));
        if (showSettings)
        {
            autoStartSw = AutoStartCheck.Detect(IsAutoStart());
        }
        Settings.Load();
        I18n.Load(pageDir, Settings.Lang);
        auth = new AuthClient(null, null, null);
        // Auth changes go to the settings page and re-check the current theme. If ownership of the
        // theme is lost, the wallpaper falls back to a free theme.
        auth.Changed += delegate(Dictionary<String, Object> value)
        {
            if (settingsWin != null) settingsWin.Post(Json.Stringify(value));
            EnforceThemeAccess();
        };
        auth.FeedbackCompleted += delegate(Dictionary<String, Object> value)
        {
            if (settingsWin != null) settingsWin.Post(Json.Stringify(value));
        };

        // Auto-reset named events. Watch consumes each signal with one WaitOne(0), so one signal
        // causes exactly one exit, menu or settings action.
        exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ExitEventName);
        menuEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.MenuEventName);
        settingsEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.SettingsEventName);

        // Ctrl+Alt+H
        bool hotkeyOk = hotkey.Register(HotkeyMods, Keys.H);
        // The hotkey opens the same tray menu as a left click. The log line records whether
        // registration succeeded.
        hotkey.Pressed += delegate { ShowMenu(); };
        Log.Write(hotkeyOk ? "快捷键 Ctrl+Alt+H 已注册" : "快捷键 Ctrl+Alt+H 注册失败（可能被其他程序占用）");

        // The pause item only flips the flag and its checkmark, then forwards the new value to the
        // running window if there is one.
        pauseItem = new MenuItem(I18n.T("trayPause"), delegate
        {
            manualPause = !manualPause;
            pauseItem.Checked = manualPause;
            if (form != null) form.SetManualPause(manualPause);
        });

        autoStartItem = new MenuItem(I18n.T("trayAutostart"), delegate { SetAutoStart(!autoStartItem.Checked); });
        autoStartItem.Checked = IsAutoStart();
        // 旧 HKCU\Run 启动项迁移到当前用户启动文件夹；快捷方式建不成时，给旧启动项补上自动启动参数。
        if (autoStartItem.Checked && AutoStartValue() != "")
        {
            // If the shortcut is created, the old Run value is deleted. Otherwise the Run value is
            // rewritten with --autostart. Any exception leaves the registry as it was.
            try
            {
                if (CreateAutoStartShortcut()) { DeleteRunAutoStart(); Log.Write("开机自动启动已迁移到当前用户启动文件夹"); }
                else if (AutoStartValue().IndexOf("--autostart") < 0)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --autostart");
                    }
                }
            }
            catch (Exception ex) { Log.Write("迁移开机自动启动失败，保留原启动项：" + ex.Message); }
        }

        settingsItem = new MenuItem(I18n.T("traySettings"), delegate { OpenSettings(); });
        // Shown as the default (bold) entry, matching the double-click action that also opens
        // settings.
        settingsItem.DefaultItem = true;

        tray = new NotifyIcon { Icon = AppIcon.Create(), Text = RunName };
        // Fields are assigned inside the array initializer, so ApplyTrayTexts and
        // ToggleOriginalWallpaper can reach every item, including the reload and restore items.
        tray.ContextMenu = new ContextMenu(new[] {
            settingsItem,
            pauseItem,
            reloadItem = new MenuItem(I18n.T("trayReload"), delegate { RetryWallpaper(); }),
            autoStartItem,
            restoreWallpaperItem = new MenuItem(I18n.T("trayRestoreWallpaper"), delegate { ToggleOriginalWallpaper(); }),
            new MenuItem("-"),
            exitItem = new MenuItem(I18n.T("trayExit"), delegate { Exit(); })
        });
        // A left click opens the context menu through reflection. A right click opens it through
        // the normal NotifyIcon behavior.
        tray.MouseUp += delegate(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) ShowMenu();
        };
        tray.DoubleClick += delegate { OpenSettings(); };
        tray.Visible = true;

        ShowWelcomeOnce(hotkeyOk);

        // All scheduled work is polled at this interval. The 600 ms save debounce and the 1 s
        // restart delay can therefore fire up to about 500 ms late.
        watch = new System.Windows.Forms.Timer { Interval = 500 };
        watch.Tick += delegate { Watch(); };
        watch.Start();

        // The first wallpaper window is started before the update check, and settings, if
        // requested, open last.
        StartForm();
        CheckProgramUpdates();
        if (showSettings) OpenSettings();
    }

    /// <summary>
    /// Re-reads every menu label from I18n after a language change. The separator needs no text.
    /// </summary>
    private void ApplyTrayTexts()
    {
        settingsItem.Text = I18n.T("traySettings");
        pauseItem.Text = I18n.T("trayPause");
        reloadItem.Text = I18n.T("trayReload");
        autoStartItem.Text = I18n.T("trayAutostart");
        restoreWallpaperItem.Text = I18n.T("trayRestoreWallpaper");
        exitItem.Text = I18n.T("trayExit");
    }

    /// <summary>
    /// Creates the settings window on demand. FormClosed clears the field, so the next call builds
    /// a fresh window. A minimized window is restored, shown and activated, and nothing happens
    /// after Exit has begun.
    /// </summary>
    public void OpenSettings()
    {
        if (exiting) return;
        if (settingsWin == null || settingsWin.IsDisposed)
        {
            settingsWin = new SettingsForm(pageDir, this);
            settingsWin.FormClosed += delegate { settingsWin = null; };
            Log.Write("打开设置窗口");
        }
        if (settingsWin.WindowState == FormWindowState.Minimized) settingsWin.WindowState = FormWindowState.Normal;
        settingsWin.Show();
        Native.ShowWindow(settingsWin.Handle, SwRestore);
        settingsWin.Activate();
    }

    /// <summary>
    /// Handed to each WallpaperForm as SettingsJson, so the window gets the parameters of the theme
    /// that is current when it asks.
    /// </summary>
    private String SettingsMessage()
    {
        return Json.Stringify(Json.Obj("t", "settings", "v", Settings.For(Settings.Theme)));
    }

    /// <summary>
    /// Packs the five update fields into one message. Every update state change goes out whole
    /// through PostUpdateState.
    /// </summary>
    private String UpdateStateMessage()
    {
        return Json.Stringify(Json.Obj("t", "updateState", "version", updateVersion, "status", updateStatus, "progress", updateProgress, "error", updateError));
    }

    private void PostUpdateState()
    {
        if (settingsWin != null) settingsWin.Post(UpdateStateMessage());
    }

    /// <summary>
    /// Requires a non-blank version and an absolute HTTPS URL and throws otherwise; an http
    /// address, for example, is rejected. websiteUpdate is not set here, so StartWebsiteUpdate
    /// later opens this URL in the browser instead of downloading it.
    /// </summary>
    public void OfferUpdate(String version, String url)
    {
        Uri uri;
        if (String.IsNullOrWhiteSpace(version) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("更新信息需要版本号和有效的 HTTPS 地址");
        updateVersion = version.Trim();
        updateUrl = uri.AbsoluteUri;
        updateStatus = "available";
        updateProgress = -1;
        updateError = "";
        PostUpdateState();
    }

    /// <summary>
    /// Packaged installs check the store; all others check the website.
    /// </summary>
    private void CheckProgramUpdates()
    {
        if (MicrosoftStoreClient.IsPackaged())
        {
            CheckStoreUpdates();
            return;
        }
        CheckWebsiteUpdates();
    }

    /// <summary>
    /// No "checking" status is posted here. Failures are only logged and leave the current update
    /// state unchanged. A null result clears the offer only when no website URL is held.
    /// </summary>
    private async void CheckStoreUpdates()
    {
        if (updateChecking || updateInstalling || !MicrosoftStoreClient.IsPackaged()) return;
        updateChecking = true;
        try
        {
            StoreUpdateInfo info = await MicrosoftStoreClient.CheckForUpdates();
            if (exiting || updateInstalling) return;
            if (info == null)
            {
                // 已有官网更新地址时保留它
                if (updateUrl == null)
                {
                    updateVersion = null;
                    updateStatus = "";
                }
            }
            else
            {
                updateVersion = info.Version;
                updateStatus = "available";
            }
            updateProgress = -1;
            updateError = "";
            PostUpdateState();
        }
        catch (Exception ex)
        {
            PlatformException pe = ex as PlatformException;
            Log.Write("商店更新检查未完成：" + (pe != null ? pe.Code : ex.GetType().Name));
        }
        finally
        {
            updateChecking = false;
        }
    }

    /// <summary>
    /// Posts "checking" before the request. On failure the error code is shown. If an earlier check
    /// did find an update, that version and URL stay offered, with status "error".
    /// </summary>
    private async void CheckWebsiteUpdates()
    {
        if (updateChecking || updateInstalling) return;
        updateChecking = true;
        updateStatus = "checking";
        updateProgress = -1;
        updateError = "";
        PostUpdateState();
        try
        {
            WebsiteUpdateClient.Info info = await WebsiteUpdateClient.Check();
            // A result that arrives after exit or after an install began is dropped. The finally
            // block still clears updateChecking.
            if (exiting || updateInstalling) return;
            websiteUpdate = info;
            updateVersion = info == null ? null : info.Version;
            updateUrl = info == null ? null : info.Url;
            updateStatus = info == null ? "" : "available";
            updateProgress = -1;
            updateError = "";
            PostUpdateState();
            Log.Write(info == null ? "官网更新检查：已是最新版本" : "官网更新检查：发现 " + info.Version);
        }
        catch (Exception ex)
        {
            String code = NetworkDiagnostics.Classify(ex, "server_invalid");
            if (!exiting && !updateInstalling)
            {
                if (websiteUpdate == null)
                {
                    updateVersion = null;
                    updateUrl = null;
                }
                updateStatus = "error";
                updateError = code;
                updateProgress = -1;
                PostUpdateState();
            }
            Log.Write("官网更新检查未完成：" + code + "（" + ex.GetType().Name + "）");
        }
        finally
        {
            updateChecking = false;
        }
    }

    /// <summary>
    /// Progress can arrive off the UI thread, so it is posted to the captured context. Reports that
    /// arrive after the install ended or after Exit are ignored.
    /// </summary>
    private void OnUpdateProgress(String stage, double progress)
    {
        ui.Post(delegate(Object ignored)
        {
            if (!updateInstalling || exiting) return;
            updateStatus = stage;
            updateProgress = progress;
            PostUpdateState();
        }, null);
    }

    /// <summary>
    /// Needs a known version. Unpackaged installs are handed to the website path. Pending settings
    /// are saved first and the debounce is cancelled, so changes are written before the install
    /// runs.
    /// </summary>
    private async void StartStoreUpdate()
    {
        if (updateInstalling || String.IsNullOrWhiteSpace(updateVersion)) return;
        if (!MicrosoftStoreClient.IsPackaged())
        {
            StartWebsiteUpdate();
            return;
        }
        updateInstalling = true;
        updateStatus = "downloading";
        updateProgress = 0;
        updateError = "";
        Settings.Save();
        saveDue = DateTime.MaxValue;
        PostUpdateState();
        try
        {
            StoreUpdateResult result = await MicrosoftStoreClient.DownloadAndInstallUpdates(OnUpdateProgress);
            // "none" clears the offer, "completed" shows full progress, and any other state string
            // becomes the error code. The finally block posts whichever result was set.
            if (result.State == "none")
            {
                updateVersion = null;
                updateStatus = "";
                updateProgress = -1;
            }
            else if (result.State == "completed")
            {
                updateStatus = "completed";
                updateProgress = 1;
            }
            else
            {
                updateStatus = "error";
                updateError = result.State;
            }
            Log.Write("商店更新结果：" + result.State);
        }
        catch (Exception ex)
        {
            PlatformException pe = ex as PlatformException;
            updateStatus = "error";
            updateError = pe != null ? pe.Code : "error";
            Log.Write("商店更新启动失败：" + updateError);
        }
        finally
        {
            updateInstalling = false;
            PostUpdateState();
        }
    }

    /// <summary>
    /// Without a checked website result whose URL matches updateUrl, for example after OfferUpdate,
    /// the URL is only opened in the default browser. Otherwise the installer is downloaded,
    /// started with InstallArguments for this executable, and the app exits.
    /// </summary>
    private async void StartWebsiteUpdate()
    {
        if (updateInstalling) return;
        if (websiteUpdate == null || websiteUpdate.Url != updateUrl)
        {
            Process.Start(new ProcessStartInfo { FileName = updateUrl, UseShellExecute = true });
            Log.Write("打开更新下载地址：" + updateUrl);
            return;
        }
        updateInstalling = true;
        updateStatus = "downloading";
        updateProgress = 0;
        updateError = "";
        Settings.Save();
        saveDue = DateTime.MaxValue;
        PostUpdateState();
        try
        {
            String installer = await WebsiteUpdateClient.Download(websiteUpdate, OnUpdateProgress);
            if (exiting) return;
            updateStatus = "installing";
            updateProgress = -1;
            PostUpdateState();
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = installer;
            start.Arguments = WebsiteUpdateClient.InstallArguments(Application.ExecutablePath);
            start.WorkingDirectory = Path.GetDirectoryName(installer);
            start.UseShellExecute = true;
            Process.Start(start);
            // The logged target is two directory levels above the application base directory.
            Log.Write("官网更新安装包已校验，开始覆盖安装 " + websiteUpdate.Version + "，目标目录：" +
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\..")));
            Exit();
        }
        catch (Exception ex)
        {
            // Errors after Exit are not shown. Otherwise a Failure code wins over the generic
            // network classification.
            if (exiting) return;
            WebsiteUpdateClient.Failure failure = ex as WebsiteUpdateClient.Failure;
            updateStatus = "error";
            updateError = failure != null ? failure.Code : NetworkDiagnostics.Classify(ex, "error");
            updateProgress = -1;
            Log.Write("官网更新下载或启动失败：" + updateError + "（" + ex.GetType().Name + "）");
        }
        finally
        {
            updateInstalling = false;
            PostUpdateState();
        }
    }

    /// <summary>
    /// Debounce: each call pushes the deadline 600 ms out, and Watch saves once it passes. Changes
    /// at 0, 200 and 400 ms give a single save at about 1000 ms or later.
    /// </summary>
    private void SaveSoon()
    {
        saveDue = DateTime.Now.AddMilliseconds(600);
    }

    /// <summary>
    /// Theme permission comes from Themes.Allowed, with auth.Owns as the ownership test.
    /// </summary>
    private bool ThemeAllowed(String id)
    {
        return Themes.Allowed(pageDir, id, auth.Owns);
    }

    /// <summary>
    /// Keeps the current theme if it is allowed. Otherwise it tries beach, then meadow. If neither
    /// is allowed, only a log entry is written and the theme stays.
    /// </summary>
    private void EnforceThemeAccess()
    {
        if (ThemeAllowed(Settings.Theme)) return;
        String fallback = ThemeAllowed("beach") ? "beach" : ThemeAllowed("meadow") ? "meadow" : null;
        if (fallback == null)
        {
            Log.Write("主题权限校正失败：清单中没有可用的免费主题");
            return;
        }
        String previous = Settings.Theme;
        String page = Themes.PageFor(pageDir, fallback);
        Settings.Theme = fallback;
        SaveSoon();
        if (form != null) form.LoadPage(page);
        if (settingsWin != null) settingsWin.Post(Json.Stringify(Json.Obj("t", "themeChanged", "id", fallback)));
        Log.Write("主题权限不可用：" + previous + "，已回退到 " + fallback);
    }

    /// <summary>
    /// Parses one JSON message from the settings page and dispatches on its "t" field. Non-object
    /// JSON, unknown types and messages arriving while no settings window exists are ignored.
    /// </summary>
    public void OnSettingsMessage(String s)
    {
        Dictionary<String, Object> msg = Json.Parse(s) as Dictionary<String, Object>;
        if (msg == null || settingsWin == null) return;
        Object type;
        msg.TryGetValue("t", out type);
        switch (type as String)
        {
            // The page's first message. It gets a full init snapshot, then the update state (only
            // if a version is known), wallpaper state, desktop preferences, the last icon list and
            // auth state. A fresh update check also starts.
            case "hello":
            {
                Rectangle screen = WallpaperForm.CurrentPrimaryBounds();
                settingsWin.Post(Json.Stringify(Json.Obj(
                    "t", "init",
                    "appVersion", typeof(Program).Assembly.GetName().Version.ToString(3) + (AuthClient.DevelopmentBuild ? "-dev" : ""),
                    "theme", Settings.Theme,
                    "params", Settings.Params,
                    "screen", Json.Obj("w", screen.Width, "h", screen.Height),
                    "autostart", IsAutoStart(),
                    "autostartWarn", autoStartSw != null,
                    "autostartSw", autoStartSw ?? "",
                    "lang", Settings.Lang,
                    "langEff", I18n.Code,
                    "langSys", I18n.Sys,
                    "uiTheme", Settings.UiTheme,
                    "play", Settings.Play)));
                if (updateVersion != null) PostUpdateState();
                PostWallpaperState();
                PostDesktopPreferences();
                CheckProgramUpdates();
                if (form != null && form.LastIcons != "") settingsWin.Post(form.LastIcons);
                auth.PostCurrent();
                auth.SyncLocalPlatform();
                auth.RefreshIfDue();
                return;
            }
            case "authPlatformRefresh":
                auth.SyncLocalPlatform();
                return;
            case "purchaseWebsite":
            {
                // Maps zh-CN to zh. English gets no language path segment, and any other code, for
                // example fr, is used as "fr/".
                String lang = I18n.Code == "zh-CN" ? "zh" : I18n.Code;
                String url = "https://store.example/" + (lang == "en" ? "" : lang + "/") + "buy/";
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                Log.Write("打开官网购买页：" + lang);
                return;
            }
            case "authEmailRequest":
            {
                Object email, token;
                auth.RequestEmail(msg.TryGetValue("email", out email) ? email as String : null,
                    msg.TryGetValue("turnstileToken", out token) ? token as String : null);
                return;
            }
            case "authChallengeError":
            {
                Object codeValue;
                String code = msg.TryGetValue("code", out codeValue) ? codeValue as String : null;
                // Only codes of 1 to 32 letters, digits, underscores or hyphens are logged.
                // Anything else is dropped silently.
                if (code == null || !Regex.IsMatch(code, "\\A[a-zA-Z0-9_-]{1,32}\\z")) return;
                Log.Write("登录真人验证组件失败：" + code);
                return;
            }
            case "authEmailVerify":
            {
                Object email, code;
                auth.VerifyEmail(msg.TryGetValue("email", out email) ? email as String : null,
                    msg.TryGetValue("code", out code) ? code as String : null);
                return;
            }
            case "authMicrosoftSync":
                auth.SyncMicrosoft();
                return;
            case "authSteamSync":
                auth.SyncSteam();
                return;
            case "authRefresh":
                auth.Refresh();
                return;
            case "authLogout":
                auth.Logout();
                return;
            case "wallpaperRetry":
                RetryWallpaper();
                return;
            // Only a bool value for desktopCompatibility is accepted. On a change, form is cleared
            // before Shutdown, so OnFormGone ignores that window. RetryWallpaper then finds no
            // window and schedules an immediate fresh start.
            case "desktopPreference":
            {
                Object key, value;
                if (!msg.TryGetValue("key", out key) || key as String != "desktopCompatibility" ||
                    !msg.TryGetValue("value", out value) || !(value is bool)) return;
                if (Settings.DesktopCompatibility != (bool)value)
                {
                    Settings.DesktopCompatibility = (bool)value;
                    if (form != null)
                    {
                        WallpaperForm old = form;
                        form = null;
                        dead = old;
                        old.Shutdown();
                    }
                    RetryWallpaper();
                }
                Log.Write("桌面显示设置：compatibility=" + Settings.DesktopCompatibility);
                SaveSoon();
                PostDesktopPreferences();
                return;
            }
            case "bugReport":
                SendBugReportWithDiagnostics(msg);
                return;
            case "feedback":
            {
                Object text, contact;
                auth.SendFeedback(msg.TryGetValue("message", out text) ? text as String : null,
                    msg.TryGetValue("contact", out contact) ? contact as String : null,
                    Settings.Theme, Application.ProductVersion, I18n.Code);
                return;
            }
            // The value is stored under the given theme's parameters. The running window gets just
            // the changed key, and only when that theme is the current one.
            case "set":
            {
                String theme = msg["theme"] as String;
                String key = msg["key"] as String;
                if (theme == null || key == null) return;
                Settings.For(theme)[key] = msg["value"];
                if (theme == Settings.Theme && form != null)
                    form.Post(Json.Stringify(Json.Obj("t", "settings", "v", Json.Obj(key, msg["value"]))));
                SaveSoon();
                return;
            }
            // Removes the theme's whole parameter set, so it falls back to its defaults. A running
            // window is told to reset only if the theme is the current one.
            case "reset":
            {
                String theme = msg["theme"] as String;
                if (theme == null) return;
                Settings.Params.Remove(theme);
                if (theme == Settings.Theme && form != null) form.Post("{\"t\":\"reset\"}");
                SaveSoon();
                Log.Write("恢复默认设置：" + theme);
                return;
            }
            // A disallowed or unknown id is answered with the current theme, so the page reverts
            // its selection. A theme without a page, or the same theme, changes nothing.
            case "theme":
            {
                String id = msg["id"] as String;
                if (id == null || !ThemeAllowed(id))
                {
                    settingsWin.Post(Json.Stringify(Json.Obj("t", "themeChanged", "id", Settings.Theme)));
                    Log.Write("拒绝未授权或未知主题切换：" + (id ?? "null"));
                    return;
                }
                String page = Themes.PageFor(pageDir, id);
                if (page == null || id == Settings.Theme) return;
                Settings.Theme = id;
                SaveSoon();
                if (form != null) form.LoadPage(page);
                Log.Write("切换主题：" + id);
                return;
            }
            case "play":
            {
                Object value;
                if (!msg.TryGetValue("v", out value) || !(value is bool)) return;
                Settings.Play = (bool)value;
                SaveSoon();
                Log.Write(Settings.Play ? "打开游戏模式" : "关闭游戏模式");
                return;
            }
            case "autostartWarnSeen":
                autoStartSw = null;
                return;
            // Only auto, light and dark are accepted. The settings window's title bar is re-themed
            // at once.
            case "uiTheme":
            {
                Object value;
                if (!msg.TryGetValue("v", out value) || !(value is String)) return;
                String mode = (String)value;
                if (mode != "auto" && mode != "light" && mode != "dark") return;
                Settings.UiTheme = mode;
                SaveSoon();
                settingsWin.ThemeTitleBar();
                return;
            }
            // Any string is stored. I18n.Load then resolves the effective language code, and the
            // tray menu and page are updated with the saved, effective and system codes.
            case "lang":
            {
                Object value;
                if (!msg.TryGetValue("v", out value) || !(value is String)) return;
                Settings.Lang = (String)value;
                SaveSoon();
                I18n.Load(pageDir, Settings.Lang);
                ApplyTrayTexts();
                settingsWin.Post(Json.Stringify(Json.Obj("t", "lang", "v", Settings.Lang, "eff", I18n.Code, "sys", I18n.Sys)));
                return;
            }
            // Both share kinds need a running window. The result comes back through OnShareImage
            // or OnShareVideo.
            case "share":
                if (form == null)
                {
                    PostShareResult(false, null, I18n.T("errNotReady"));
                    return;
                }
                form.RequestSnapshot(OnShareImage);
                return;
            case "shareVideo":
                if (form == null)
                {
                    PostShareResult(false, null, I18n.T("errNotReady"));
                    return;
                }
                form.RequestRecording(OnShareVideo);
                return;
            // openShare and revealShare only act if the last saved file still exists. Reveal opens
            // Explorer with that file selected.
            case "openShare":
                if (lastShare == null || !File.Exists(lastShare)) return;
                Process.Start(lastShare);
                return;
            case "revealShare":
                if (lastShare == null || !File.Exists(lastShare)) return;
                Process.Start("explorer.exe", "/select,\"" + lastShare + "\"");
                return;
            // Always routed through StartStoreUpdate, which falls back to the website update when
            // the app is not packaged.
            case "updateProgram":
                StartStoreUpdate();
                return;
            case "updateCheck":
                CheckProgramUpdates();
                return;
            // A missing or non-bool value counts as off. The reply reads the state back, so the
            // page shows what actually took effect.
            case "autostart":
                SetAutoStart(msg["v"] is bool && (bool)msg["v"]);
                settingsWin.Post(Json.Stringify(Json.Obj("t", "autostart", "v", IsAutoStart())));
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Only one report is collected at a time. Diagnostics come from the running window, or,
    /// without one, from a standalone capture of the primary screen with zero handles. The report
    /// is then sent with its optional text, contact and screenshot.
    /// </summary>
    private async void SendBugReportWithDiagnostics(Dictionary<String, Object> message)
    {
        if (collectingBugReport) return;
        collectingBugReport = true;
        try
        {
            if (form != null)
            {
                await form.CaptureDiagnostics();
            }
            else
            {
                Log.Write("报告时壁纸未运行：status=" + wallpaperStatus + " error=" + wallpaperError + " failedAttempts=" + desktopStartFailures);
                new DesktopDiagnostics().Capture(IntPtr.Zero, IntPtr.Zero, Screen.PrimaryScreen.Bounds, "未挂载时报告 Bug", true);
            }
            Object text, contact, screenshot;
            auth.SendBugReport(Settings.Theme, Application.ProductVersion, I18n.Code,
                message.TryGetValue("message", out text) ? text as String : null,
                message.TryGetValue("contact", out contact) ? contact as String : null,
                message.TryGetValue("screenshot", out screenshot) ? screenshot as String : null);
        }
        finally
        {
            collectingBugReport = false;
        }
    }

    /// <summary>
    /// The PNG arrives as a data URL or bare base64, and only the text after the first comma is
    /// decoded. It is saved in the user's Pictures folder under RunName with a timestamped name,
    /// then copied to the clipboard.
    /// </summary>
    private void OnShareImage(String thumb, String png, String err)
    {
        if (err != null || png == null)
        {
            PostShareResult(false, null, err ?? I18n.T("errNoImage"));
            Log.Write("生成分享图失败：" + err);
            return;
        }
        try
        {
            int comma = png.IndexOf(',');
            byte[] bytes = Convert.FromBase64String(comma >= 0 ? png.Substring(comma + 1) : png);
            String dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), RunName);
            Directory.CreateDirectory(dir);
            String path = Path.Combine(dir, RunName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png");
            File.WriteAllBytes(path, bytes);
            lastShare = path;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(stream))
                {
                    DataObject data = new DataObject();
                    data.SetImage(new Bitmap(image));
                    // The clipboard gets a bitmap and the raw PNG stream, so targets that read
                    // either format can paste it. A clipboard failure is only logged, and the
                    // saved file is still reported.
                    data.SetData("PNG", false, new MemoryStream(bytes));
                    Clipboard.SetDataObject(data, true);
                }
            }
            catch (Exception ex)
            {
                Log.Write("复制分享图到剪贴板失败：" + ex.Message);
            }
            Log.Write("已生成分享图：" + path);
            if (settingsWin != null)
                settingsWin.Post(Json.Stringify(Json.Obj("t", "shareResult", "ok", true, "thumb", thumb, "path", path)));
        }
        catch (Exception ex)
        {
            Log.Write("保存分享图失败：" + ex);
            PostShareResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Failure replies carry no thumbnail. Nothing is sent while the settings window is closed.
    /// </summary>
    private void PostShareResult(bool ok, String path, String msg)
    {
        if (settingsWin != null)
            settingsWin.Post(Json.Stringify(Json.Obj("t", "shareResult", "ok", ok, "path", path, "msg", msg)));
    }

    /// <summary>
    /// Decoded and saved like a share image, with .webm for video/webm and .mp4 for any other MIME
    /// type. The file is put on the clipboard as a file-drop entry.
    /// </summary>
    private void OnShareVideo(String mime, String poster, String video, String err)
    {
        if (err != null || video == null)
        {
            PostShareResult(false, null, err ?? I18n.T("errNoVideo"));
            Log.Write("录分享动画失败：" + err);
            return;
        }
        try
        {
            int comma = video.IndexOf(',');
            byte[] bytes = Convert.FromBase64String(comma >= 0 ? video.Substring(comma + 1) : video);
            String dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), RunName);
            Directory.CreateDirectory(dir);
            String name = RunName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + (mime == "video/webm" ? ".webm" : ".mp4");
            String path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            lastShare = path;
            try
            {
                Clipboard.SetFileDropList(new StringCollection { path });
            }
            catch (Exception ex)
            {
                Log.Write("复制分享动画到剪贴板失败：" + ex.Message);
            }
            // Size is shown in whole KB by integer division: 1536000 bytes logs as 1500 KB.
            Log.Write("已录好分享动画：" + path + "（" + bytes.Length / 1024 + " KB）");
            if (settingsWin != null)
            {
                // The share folder is mapped before the reply, whose URL is built from the escaped
                // file name so the page can load the saved video.
                settingsWin.MapShareFolder(dir);
                settingsWin.Post(Json.Stringify(Json.Obj("t", "shareResult", "ok", true, "kind", "video", "thumb", poster,
                    "path", path, "url", "https://share.local/" + Uri.EscapeDataString(name))));
            }
        }
        catch (Exception ex)
        {
            Log.Write("保存分享动画失败：" + ex);
            PostShareResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// The auto-start checkmark is refreshed before showing, since the shortcut or Run value may
    /// have changed outside this menu.
    /// </summary>
    private void ShowMenu()
    {
        if (exiting) return;
        autoStartItem.Checked = IsAutoStart();
        if (ShowTrayMenu != null) ShowTrayMenu.Invoke(tray, null);
    }

    /// <summary>
    /// A marker file in the data directory makes the balloon appear once. The hotkey hint is
    /// included only if registration succeeded. The marker is written after the balloon, so an
    /// earlier failure means it is tried again on the next launch.
    /// </summary>
    private void ShowWelcomeOnce(bool hotkeyOk)
    {
        try
        {
            String marker = Path.Combine(Log.DataDir, "welcome.shown");
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(Log.DataDir);
            tray.ShowBalloonTip(10000, I18n.T("welcomeTitle"),
                I18n.T("welcomeBody", "hotkey", hotkeyOk ? I18n.T("welcomeHotkey") : ""), ToolTipIcon.Info);
            File.WriteAllText(marker, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch (Exception ex)
        {
            Log.Write("首次提示失败：" + ex.Message);
        }
    }

    private static String AutoStartShortcutPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), RunName + ".lnk"); }
    }

    /// <summary>
    /// Creates a late-bound WScript.Shell object and asks it for a shortcut object at the startup
    /// path, for an existing or a new file. The shell is released here, and the caller must release
    /// the returned shortcut.
    /// </summary>
    private static Object OpenAutoStartShortcut()
    {
        Object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        try
        {
            return shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new Object[] { AutoStartShortcutPath });
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The shortcut counts only if its target is this executable (case-insensitive) and its
    /// arguments contain --autostart. Any COM error counts as not enabled.
    /// </summary>
    private static bool AutoStartShortcutEnabled()
    {
        if (!File.Exists(AutoStartShortcutPath)) return false;
        Object shortcut = null;
        try
        {
            shortcut = OpenAutoStartShortcut();
            String target = shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as String;
            String args = shortcut.GetType().InvokeMember("Arguments", BindingFlags.GetProperty, null, shortcut, null) as String;
            return String.Equals(target, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) &&
                args != null && args.IndexOf("--autostart", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
        }
    }

    /// <summary>
    /// Writes target, --autostart argument, working directory, icon index 0 and description.
    /// Success is judged by the file existing after Save. Any failure is logged and gives false.
    /// </summary>
    private static bool CreateAutoStartShortcut()
    {
        Object shortcut = null;
        try
        {
            String startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (String.IsNullOrEmpty(startup)) throw new DirectoryNotFoundException("Startup folder is unavailable");
            Directory.CreateDirectory(startup);
            shortcut = OpenAutoStartShortcut();
            Type t = shortcut.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new Object[] { Application.ExecutablePath });
            t.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new Object[] { "--autostart" });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new Object[] { Path.GetDirectoryName(Application.ExecutablePath) });
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new Object[] { Application.ExecutablePath + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new Object[] { RunName });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            return File.Exists(AutoStartShortcutPath);
        }
        catch (Exception ex)
        {
            Log.Write("创建启动文件夹快捷方式失败：" + ex.GetBaseException());
            return false;
        }
        finally
        {
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
        }
    }

    /// <summary>
    /// Returns the Run value, or an empty string if the key or value is missing, the value is not a
    /// string, or access is denied.
    /// </summary>
    private static String AutoStartValue()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                String value = key == null ? null : key.GetValue(RunName) as String;
                return value ?? "";
            }
        }
        catch (System.Security.SecurityException)
        {
            return "";
        }
        catch (UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// The false argument makes a missing value a no-op instead of an exception.
    /// </summary>
    private static void DeleteRunAutoStart()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
        {
            if (key != null) key.DeleteValue(RunName, false);
        }
    }

    /// <summary>
    /// Auto-start is on if either a valid shortcut exists or the Run value contains this
    /// executable's path. The Run value does not need --autostart to count.
    /// </summary>
    private static bool IsAutoStart()
    {
        return AutoStartShortcutEnabled() ||
            AutoStartValue().IndexOf(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Turning it on prefers the shortcut and then clears the Run value; if the shortcut fails, the
    /// Run value is written instead. Turning it off removes both and re-checks. The menu checkmark
    /// is resynced whatever the outcome.
    /// </summary>
    private void SetAutoStart(bool on)
    {
        try
        {
            if (on)
            {
                bool shortcut = CreateAutoStartShortcut();
                if (shortcut)
                {
                    try { DeleteRunAutoStart(); }
                    catch (Exception ex) { Log.Write("旧启动项清理失败：" + ex.GetBaseException()); }
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --autostart");
                    }
                }
                AutoStartCheck.MarkEnabled();
                Log.Write(shortcut ? "已开启开机自动启动（当前用户启动文件夹）" : "已开启开机自动启动（传统启动项回退）");
            }
            else
            {
                if (File.Exists(AutoStartShortcutPath)) File.Delete(AutoStartShortcutPath);
                DeleteRunAutoStart();
                Log.Write(IsAutoStart() ? "关闭开机自动启动失败，启动项仍存在" : "已关闭开机自动启动");
            }
        }
        catch (Exception ex)
        {
            Log.Write("设置开机自动启动失败：" + ex.GetBaseException());
            MessageBox.Show(I18n.T("errAutostart"), RunName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        autoStartItem.Checked = IsAutoStart();
    }

    private void PostWallpaperState()
    {
        if (settingsWin != null)
            settingsWin.Post(Json.Stringify(Json.Obj("t", "wallpaperState", "status", wallpaperStatus, "error", wallpaperError)));
    }

    private void PostDesktopPreferences()
    {
        if (settingsWin != null)
            settingsWin.Post(Json.Stringify(Json.Obj("t", "desktopPreferences", "desktopCompatibility", Settings.DesktopCompatibility)));
    }

    /// <summary>
    /// With a live window this reloads it, but only after startup completed; otherwise it does
    /// nothing. Without a window it clears the failure count and restart history, so the next tick
    /// starts a window.
    /// </summary>
    private void RetryWallpaper()
    {
        if (exiting || originalWallpaperRestored) return;
        if (form != null)
        {
            if (form.StartupComplete) form.Reload();
            return;
        }
        desktopStartFailures = 0;
        restarts.Clear();
        wallpaperStatus = "retrying";
        PostWallpaperState();
        nextStart = DateTime.Now;
    }

    // 暂时恢复原壁纸：关掉壁纸窗口但程序继续运行，再点一次重新启动动态壁纸。
    private void ToggleOriginalWallpaper()
    {
        // While restored, pause and reload are disabled. Clearing form before Shutdown makes
        // OnFormGone ignore the window, and it is disposed here instead of through dead.
        if (exiting) return;
        originalWallpaperRestored = !originalWallpaperRestored;
        restoreWallpaperItem.Checked = originalWallpaperRestored;
        pauseItem.Enabled = reloadItem.Enabled = !originalWallpaperRestored;
        if (!originalWallpaperRestored)
        {
            Log.Write("取消暂时恢复原壁纸，重新启动动态壁纸");
            RetryWallpaper();
            return;
        }
        nextStart = DateTime.MaxValue;
        desktopStartFailures = 0;
        restarts.Clear();
        wallpaperStatus = "restored";
        wallpaperError = "";
        if (form != null)
        {
            WallpaperForm old = form;
            form = null;
            old.Shutdown();
            old.Dispose();
        }
        Log.Write("已暂时恢复原壁纸，程序继续运行");
        PostWallpaperState();
    }

    /// <summary>
    /// Failures 1 to 5 wait 1, 2, 5, 10 and 30 seconds. Zero, negative or a sixth failure give -1,
    /// which means stop retrying. For example, the third failure waits 5 s.
    /// </summary>
    internal static int DesktopRetrySeconds(int failures)
    {
        int[] delays = { 1, 2, 5, 10, 30 };
        if (failures <= 0 || failures > delays.Length) return -1;
        return delays[failures - 1];
    }

    /// <summary>
    /// Ignores windows that have since been replaced. A real start clears the failure count and any
    /// error.
    /// </summary>
    private void OnWallpaperStarted(WallpaperForm starting)
    {
        if (form != starting || exiting) return;
        if (wallpaperError != "") Log.Write("壁纸启动已恢复：previousError=" + wallpaperError);
        desktopStartFailures = 0;
        wallpaperStatus = "ready";
        wallpaperError = "";
        PostWallpaperState();
    }

    /// <summary>
    /// nextStart is cleared first, so a start is not repeated every tick unless rescheduled. With
    /// no allowed theme page, the start is retried in 5 seconds.
    /// </summary>
    private void StartForm()
    {
        nextStart = DateTime.MaxValue;
        if (exiting || originalWallpaperRestored) return;
        if (!ThemeAllowed(Settings.Theme)) EnforceThemeAccess();
        String page = ThemeAllowed(Settings.Theme) ? Themes.PageFor(pageDir, Settings.Theme) : null;
        if (page == null)
        {
            Log.Write("没有可加载的已授权主题，5 秒后重试");
            nextStart = DateTime.Now.AddSeconds(5);
            return;
        }
        form = new WallpaperForm(pageDir, page, manualPause);
        form.SettingsJson = SettingsMessage;
        // Captured in a local so the Started handler names this exact window. OnWallpaperStarted
        // can then tell it apart from a later replacement.
        WallpaperForm starting = form;
        form.Started += delegate { OnWallpaperStarted(starting); };
        form.IconsChanged += delegate(String json)
        {
            if (settingsWin != null) settingsWin.Post(json);
        };
        form.DisplayBoundsChanged += delegate(Rectangle bounds)
        {
            if (settingsWin != null) settingsWin.Post(Json.Stringify(Json.Obj("t", "screen", "w", bounds.Width, "h", bounds.Height)));
        };
        form.RecordProgress += delegate(String p)
        {
            // p is inserted as raw JSON text, so it must already be a valid JSON value.
            if (settingsWin != null) settingsWin.Post("{\"t\":\"recProgress\",\"p\":" + p + "}");
        };
        form.HandleDestroyed += OnFormGone;
        form.Show();
    }

    // 壁纸窗口被销毁后按失败原因安排重试；1 分钟内销毁超过 5 次就停止。
    private void OnFormGone(object sender, EventArgs e)
    {
        // Losses during a desktop handle change and losses of stale windows are ignored. Any other
        // lost window moves to dead for disposal on the next tick.
        WallpaperForm gone = (WallpaperForm)sender;
        if (gone.ChangingDesktopHandle) return;
        if (gone != form) return;
        form = null;
        dead = gone;
        if (exiting || originalWallpaperRestored) return;

        // Startup errors retry with backoff only for desktop_unavailable and
        // desktop_attach_failed. Any other error, or a sixth attach failure, stops with status
        // error.
        if (gone.StartupError != null)
        {
            wallpaperError = gone.StartupError;
            int retry = wallpaperError == "desktop_unavailable" || wallpaperError == "desktop_attach_failed"
                ? DesktopRetrySeconds(++desktopStartFailures) : -1;
            nextStart = retry >= 0 ? DateTime.Now.AddSeconds(retry) : DateTime.MaxValue;
            wallpaperStatus = retry < 0 ? "error" : "retrying";
            Log.Write("壁纸启动未完成：error=" + wallpaperError + " attempt=" + desktopStartFailures +
                " retrySeconds=" + retry + "；保留设置窗口和报告功能");
            PostWallpaperState();
            return;
        }

        // Sliding 60-second window: losses at 0, 10, 20, 30, 40 and 50 s leave six entries, more
        // than 5, so restarts stop. Entries older than 60 s drop out first.
        restarts.Enqueue(DateTime.Now);
        while (restarts.Count > 0 && (DateTime.Now - restarts.Peek()).TotalSeconds > 60) restarts.Dequeue();
        if (restarts.Count > 5)
        {
            Log.Write("壁纸窗口 1 分钟内被销毁超过 5 次，停止重试");
            wallpaperStatus = "error";
            wallpaperError = "desktop_unstable";
            nextStart = DateTime.MaxValue;
            PostWallpaperState();
            return;
        }
        Log.Write("壁纸窗口被销毁（资源管理器重建了壁纸层），1 秒后重新挂载");
        wallpaperStatus = "retrying";
        wallpaperError = "desktop_unavailable";
        PostWallpaperState();
        nextStart = DateTime.Now.AddSeconds(1);
    }

    /// <summary>
    /// The parked window is disposed first. The exit signal is checked before anything else and
    /// ends the tick. The wallpaper start comes last, after settings were flushed.
    /// </summary>
    private void Watch()
    {
        if (dead != null)
        {
            try { dead.Dispose(); } catch { }
            dead = null;
        }
        if (exitEvent.WaitOne(0))
        {
            Exit();
            return;
        }
        if (menuEvent.WaitOne(0)) ShowMenu();
        if (settingsEvent.WaitOne(0)) OpenSettings();
        if (!exiting && DateTime.Now >= nextAuthSync)
        {
            nextAuthSync = DateTime.Now.AddMinutes(1);
            auth.RefreshBackground();
        }
        if (DateTime.Now >= saveDue)
        {
            saveDue = DateTime.MaxValue;
            Settings.Save();
        }
        if (form == null && !exiting && !originalWallpaperRestored && DateTime.Now >= nextStart) StartForm();
    }

    /// <summary>
    /// Runs only once. The timer stops first so no later Watch tick acts. Only a pending save is
    /// flushed, then the settings window, hotkey, tray icon and wallpaper window are shut down
    /// before the message loop ends.
    /// </summary>
    private void Exit()
    {
        if (exiting) return;
        exiting = true;
        watch.Stop();
        if (saveDue != DateTime.MaxValue) Settings.Save();
        if (settingsWin != null)
        {
            try { settingsWin.Close(); } catch { }
        }
        hotkey.Dispose();
        tray.Visible = false;
        if (form != null) form.Shutdown();
        Log.Write("退出");
        ExitThread();
    }
}
