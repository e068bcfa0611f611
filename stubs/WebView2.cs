// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2, Edge), which can't run here.
// The page is not rendered: the control shows the address of the page that it holds.
// Each page load writes "<page file name> loaded" (or "not found") to standard output, each
// message posted to a page writes "<page file name> <- <message>", and each line
// "<page file name> <message>" read from standard input reaches the program as a message
// from that page, on the UI thread. Only the members that the program calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder) { return null; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            // Ignores both folders and needs no installed runtime; the real call creates the user
            // data folder and fails when no WebView2 runtime is found.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly List<CoreWebView2> Live = new List<CoreWebView2>();
        private static Thread reader;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Control owner;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public string Source { get; private set; }

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            lock (Live)
            {
                Live.Add(this);
                if (reader == null)
                {
                    reader = new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" };
                    reader.Start();
                }
            }
            owner.Disposed += delegate { lock (Live) Live.Remove(this); };
        }

        internal string PageName
        {
            get { return Source == null ? "" : Path.GetFileName(new Uri(Source).AbsolutePath); }
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored, so Deny and DenyCors map the folder just like Allow; the
            // real mapping applies it to requests from other origins.
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            Source = uri;
            owner.Invalidate();
            Uri address = new Uri(uri);
            string folder;
            bool found = folders.TryGetValue(address.Host, out folder) &&
                File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
            Console.WriteLine(PageName + (found ? " loaded" : " not found"));
            owner.BeginInvoke(new Action(delegate
            {
                EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = NavigationCompleted;
                if (completed != null) completed(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
            }));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(PageName + " <- " + webMessageAsJson);
        }

        // Hands a message to the program as if the page named by its file name had sent it.
        internal static bool Deliver(string page, string message)
        {
            CoreWebView2 target = null;
            lock (Live)
                foreach (CoreWebView2 view in Live)
                    if (view.PageName == page) target = view;
            if (target == null || target.owner.IsDisposed) return false;
            target.owner.BeginInvoke(new Action(delegate
            {
                EventHandler<CoreWebView2WebMessageReceivedEventArgs> received = target.WebMessageReceived;
                try
                {
                    if (received != null) received(target, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = message });
                }
                catch (Exception ex) { Application.OnThreadException(ex); }
            }));
            return true;
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                if (line.Trim() == "") continue;
                if (space <= 0 || !Deliver(line.Substring(0, space), line.Substring(space + 1).Trim()))
                    Console.WriteLine("? " + line);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored, the core is created synchronously and the
            // returned task is already complete, unlike the real initialization, which finishes
            // later.
            if (CoreWebView2 == null)
            {
                if (!IsHandleCreated) CreateHandle();
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2 == null ? "" : CoreWebView2.Source, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
