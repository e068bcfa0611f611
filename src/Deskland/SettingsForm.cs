/*
 * Hosts the settings page in a WebView2 control filling a 960 by 680 window. When the handle
 * appears the title bar is themed, and on Load StartPage creates the shared WebView2 environment,
 * maps the page folder, forwards every page message to the host and navigates to settings.html.
 * Post sends JSON back to the page and MapShareFolder exposes a second folder under its own host
 * name; both do nothing until the WebView2 core exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

// 设置窗口：WebView2 里的 settings.html；页面消息交给 HostContext.OnSettingsMessage。
internal sealed class SettingsForm : Form
{
    internal const string PageHost = "deskland.local";
    private const string ShareHost = "share.local";
    private const int DwmUseImmersiveDarkMode = 20;
    private readonly string pageDir;
    private readonly HostContext host;
    private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };

    public SettingsForm(string pageDir, HostContext host)
    {
        this.pageDir = pageDir;
        this.host = host;
        Text = HostContext.RunName;
        Icon = AppIcon.Create();
        ClientSize = new Size(960, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(view);
        // DwmSetWindowAttribute needs a window handle, so the title bar is themed once the handle
        // exists; an earlier ThemeTitleBar call has no effect.
        HandleCreated += delegate { ThemeTitleBar(); };
        Load += async delegate { await StartPage(); };
    }

    /// <summary>
    /// Setup errors are logged, not rethrown, so a failure leaves the window open with an empty
    /// view.
    /// </summary>
    private async Task StartPage()
    {
        try
        {
            await OpenPageFolder(view, pageDir);
            // The handler is attached before Navigate, so messages the page sends while loading
            // are not lost.
            view.CoreWebView2.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                host.OnSettingsMessage(e.WebMessageAsJson);
            };
            view.CoreWebView2.Navigate("https://" + PageHost + "/settings.html");
        }
        catch (Exception ex)
        {
            Log.Write("设置页面启动失败：" + ex.Message);
        }
    }

    // 两个窗口共用 WebView2 数据目录，页面目录都映射到 PageHost。
    internal static async Task OpenPageFolder(WebView2 view, string pageDir)
    {
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Log.DataDir, "WebView2"));
        await view.EnsureCoreWebView2Async(env);
        view.CoreWebView2.SetVirtualHostNameToFolderMapping(PageHost, pageDir, CoreWebView2HostResourceAccessKind.Allow);
    }

    public void Post(string json)
    {
        if (view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(json);
    }

    public void MapShareFolder(string dir)
    {
        if (view.CoreWebView2 != null) view.CoreWebView2.SetVirtualHostNameToFolderMapping(ShareHost, dir, CoreWebView2HostResourceAccessKind.Allow);
    }

    // 标题栏跟随 Settings.UiTheme；auto 跟随 Windows 的应用主题。
    public void ThemeTitleBar()
    {
        // Any setting other than dark or auto gives a light title bar.
        bool dark = Settings.UiTheme == "dark";
        if (Settings.UiTheme == "auto")
        {
            try
            {
                // AppsUseLightTheme 0 means apps use dark mode; a missing key or value counts as
                // light, and any read error leaves the bar light.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                    dark = key != null && Convert.ToInt32(key.GetValue("AppsUseLightTheme", 1)) == 0;
            }
            catch { }
        }
        int value = dark ? 1 : 0;
        if (IsHandleCreated) Native.DwmSetWindowAttribute(Handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
    }
}
