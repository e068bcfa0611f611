/*
 * Entry point that either signals an already running instance through named events or becomes the
 * single host. The --exit, --menu and --settings flags only set the matching event and quit, and a
 * second plain launch opens settings on the first instance. The host migrates old data, sets DPI
 * awareness and exception logging, and picks the desktop attach mode from the build number and
 * arguments. It then picks the page folder from the arguments and runs HostContext.
 */
using System;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    public const string ExitEventName = "DesklandHost_Exit";
    public const string MenuEventName = "DesklandHost_Menu";
    public const string SettingsEventName = "DesklandHost_Settings";

    private static void Signal(string name)
    {
        // -1 lets any process take the foreground, so the instance receiving the event can bring
        // its window forward; if no instance has created the event, nothing is set.
        Native.AllowSetForegroundWindow(-1);
        EventWaitHandle h;
        if (EventWaitHandle.TryOpenExisting(name, out h)) h.Set();
    }

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--exit") { Signal(ExitEventName); return; }
        if (args.Length > 0 && args[0] == "--menu") { Signal(MenuEventName); return; }
        if (args.Length > 0 && args[0] == "--settings") { Signal(SettingsEventName); return; }
        Rename.Migrate();   // 在单实例检查之前

        bool autostart = Array.IndexOf(args, "--autostart") >= 0;
        // Stamped before the singleton check, so an autostart that finds the host already running
        // still counts as launched.
        if (autostart) AutoStartCheck.MarkLaunched();
        bool createdNew;
        Mutex mtx = new Mutex(true, "DesklandHost_Singleton", out createdNew);
        if (!createdNew) { if (!autostart) Signal(SettingsEventName); return; }   // 开机自启时静默退出，不弹设置页

        Log.WriteSystemInfo();
        if (!Native.SetProcessDpiAwarenessContext(new IntPtr(-4)))   // PER_MONITOR_AWARE_V2
            Native.SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log.Write("未处理的异常：" + e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log.Write("致命异常：" + e.ExceptionObject); };

        string root = AppDomain.CurrentDomain.BaseDirectory;
        // The default page folder is prototype, two levels above the executable; any argument not
        // starting with -- replaces it, and the last such argument wins.
        string pageDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, "..\\..\\prototype"));
        string attach = Environment.OSVersion.Version.Build >= 26100 ? "progman" : "legacy";   // Win11 24H2+ 默认直挂 Progman
        bool showSettings = true;
        foreach (string a in args)
        {
            if (a == "--legacy")      attach = "legacy";    // 保底：回到把内容挂在 WorkerW 下
            else if (a == "--progman") attach = "progman";   // 等同默认，便于显式指定
            else if (a == "--defview") attach = "defview";
            else if (a == "--autostart") showSettings = false;   // 开机自启不弹设置窗口
            else if (!a.StartsWith("--")) pageDir = a;
        }
        WallpaperForm.AttachMode = attach;
        Log.Write("桌面挂载方式：" + attach);

        HostContext ctx = new HostContext(pageDir, showSettings);
        Application.Run(ctx);
        // Keeps the mutex reachable until Run returns; otherwise it could be collected and the
        // singleton released while the host is still running.
        GC.KeepAlive(mtx);
    }
}
