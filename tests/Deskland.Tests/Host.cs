/*
 * Runs one background STA thread with a Windows Forms message loop and marshals calls into the
 * program's classes onto it through a hidden control, so HostContext, its forms and its timers all
 * share that one UI thread. Console output is captured line by line, which lets tests read the
 * messages sent to each page through LastTo, Got and ClearOutput. Each Host resets settings, the
 * data folder and the Run key, then builds a HostContext. Dispose calls Exit unless the context
 * has already ended its thread. This state is static, which is why parallel test runs are
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the program's classes on one UI thread, as Program does, and reads what the pages get.
internal sealed class Host : IDisposable
{
    /// <summary>
    /// Climbs five folders up from the test binaries to the prototype folder; UpdateTests also
    /// finds the download-site script relative to this path.
    /// </summary>
    public static readonly string PageDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../prototype"));
    private static readonly Control Marshal;
    private static readonly Output Lines = new Output();
    public HostContext Context;
    public bool Exited;

    static Host()
    {
        // Console is redirected before any host code runs, so every line printed after this lands
        // in Lines.
        Console.SetOut(Lines);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log.Write("未处理的异常：" + e.Exception); };
        ManualResetEvent ready = new ManualResetEvent(false);
        Control marshal = null;
        Thread thread = new Thread(delegate()
        {
            marshal = new Control();
            // The handle is created here on the UI thread, before ready is set; Invoke needs a
            // handle, and reading Handle first from another thread would create it on the wrong
            // thread.
            marshal.CreateControl();
            IntPtr handle = marshal.Handle;
            ready.Set();
            Application.Run();
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the handle exists, so Marshal is never used before it can invoke.
        ready.WaitOne();
        Marshal = marshal;
    }

    // A fresh data folder and default settings, then HostContext as Program.Main makes it.
    public Host(bool showSettings = true, Action before = null, bool fresh = true)
    {
        Do(delegate
        {
            if (fresh) Reset();
            if (before != null) before();
            Context = new HostContext(PageDir, showSettings);
            // Exited lets Dispose skip Exit when the context has already ended, for example after
            // the tray Exit item or a --exit launch.
            Context.ThreadExit += delegate { Exited = true; };
        });
    }

    public static void Reset()
    {
        if (Directory.Exists(Log.DataDir)) Directory.Delete(Log.DataDir, true);
        Settings.Theme = "beach";
        Settings.Lang = "auto";
        Settings.UiTheme = "auto";
        Settings.Play = false;
        Settings.DesktopCompatibility = false;
        Settings.Params.Clear();
        // Deletes every value under the current user's Run key, not only this program's entry.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(HostContext.RunKey))
            foreach (string name in run.GetValueNames()) run.DeleteValue(name);
        Lines.Clear();
    }

    public static void Do(Action action) { Marshal.Invoke(action); }

    public static T Do<T>(Func<T> func) { return (T)Marshal.Invoke(func); }

    /// <summary>
    /// Evaluates condition on the UI thread every 50 ms until it holds or ms runs out, and returns
    /// false on timeout instead of throwing, so callers wrap it in Assert.True; with a condition
    /// that is always false it is a plain pause of ms.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int ms = 10000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            if (Do(condition)) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    public T Field<T>(string name)
    {
        // A wrong field name makes GetField return null, and the call then throws
        // NullReferenceException.
        return (T)typeof(HostContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Context);
    }

    // The page's part: a message from the named page, as the renderer hands it on.
    public void Send(string page, string json)
    {
        Assert.True(WaitFor(delegate { return CoreWebView2.Deliver(page, json); }), page + " is not open");
    }

    public static string LastTo(string page, string type)
    {
        // Output lines read "page <- json"; a type also pins the JSON to start with that t
        // property, and null matches any message to the page. For example, LastTo("settings.html",
        // "init") returns the newest line starting with settings.html <- {"t":"init".
        return Lines.Last(page + " <- " + (type == null ? "" : "{\"t\":\"" + type + "\""));
    }

    public static bool Got(string line) { return Lines.Has(line); }

    public static void ClearOutput() { Lines.Clear(); }

    public static string LogText()
    {
        return File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath, Encoding.UTF8) : "";
    }

    public void Dispose()
    {
        Do(delegate
        {
            // Exit is private and is reached by reflection; the Exited check keeps it from running
            // on a context that has already ended.
            if (!Exited) typeof(HostContext).GetMethod("Exit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Context, null);
        });
    }

    private sealed class Output : TextWriter
    {
        private readonly List<string> lines = new List<string>();
        private readonly StringBuilder current = new StringBuilder();
        public override Encoding Encoding { get { return Encoding.UTF8; } }

        /// <summary>
        /// Only Write(char) is overridden, so every other write reaches this method one character
        /// at a time; a line is stored only at '\n', and text with no trailing newline stays in
        /// current, where Has and Last cannot see it.
        /// </summary>
        public override void Write(char value)
        {
            lock (lines)
            {
                if (value == '\n') { lines.Add(current.ToString()); current.Length = 0; }
                else if (value != '\r') current.Append(value);
            }
        }

        /// <summary>
        /// Clear drops the stored lines but keeps any partial line still in current.
        /// </summary>
        public void Clear() { lock (lines) lines.Clear(); }

        public bool Has(string line) { lock (lines) return lines.Contains(line); }

        public string Last(string prefix)
        {
            lock (lines)
                for (int i = lines.Count - 1; i >= 0; i--)
                    if (lines[i].StartsWith(prefix, StringComparison.Ordinal)) return lines[i];
            return null;
        }
    }
}
