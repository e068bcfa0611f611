/*
 * Tests the website update route, served over HTTPS by a node process running the download-site
 * script, and the store route, taken while Package.Installed is set. DownloadSite writes a seeded
 * random installer to a temp file, starts the script with that file and a version, and records the
 * script's stdout, so tests can check which requests it served. The manifest tests call
 * WebsiteUpdateClient's parsing, selection and argument methods directly. They check that only
 * signed manifests with accepted URLs, sizes and hashes get through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Xunit;

// The download site replacement (stubs/download-site.js) serving one installer at https://downloads.example.
internal sealed class DownloadSite : IDisposable
{
    public readonly byte[] Installer = new byte[300000];
    private readonly Process site;
    private readonly List<string> output = new List<string>();

    public DownloadSite(string version)
    {
        // Seed 7 makes the installer bytes, and so Sha256, the same on every run.
        new Random(7).NextBytes(Installer);
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, Installer);
        // Passes the script path, the installer file and the version to announce. stdin is
        // redirected so that Dispose can close it, and Dispose then waits up to 5 s for the
        // process to exit.
        site = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Host.PageDir, "../stubs/download-site.js") + "\" \"" + file + "\" " + version + " --attached")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        site.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.Add(e.Data); };
        site.BeginOutputReadLine();
        // Waits up to 100 × 50 ms = 5 s for the ready line; if it never comes, the constructor
        // still returns and the tests fail on their own waits.
        for (int i = 0; i < 100 && !Served("download site on"); i++) Thread.Sleep(50);
    }

    public string Sha256
    {
        // Lower-case hex with no dashes, the form that appears in the kept installer's file name.
        get { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Installer)).Replace("-", "").ToLowerInvariant(); }
    }

    /// <summary>
    /// Matches by prefix, so a request line can be checked without its trailing details.
    /// </summary>
    public bool Served(string prefix) { lock (output) return output.Any(l => l.StartsWith(prefix, StringComparison.Ordinal)); }

    public void Dispose()
    {
        site.StandardInput.Close();
        site.WaitForExit(5000);
    }
}

public class UpdateTests
{
    private static string UpdateState() { return Host.LastTo("settings.html", "updateState"); }

    [Fact]
    public void WebsiteUpdateIsOfferedAtStartAndOnCheck()
    {
        using (new DownloadSite("9.9.9"))
        using (Host host = new Host())
        {
            host.Send("settings.html", "{\"t\":\"hello\"}");
            // The exact state when an update is only available: progress -1 and an empty error.
            Assert.True(Host.WaitFor(delegate { return UpdateState() == "settings.html <- {\"t\":\"updateState\",\"version\":\"9.9.9\",\"status\":\"available\",\"progress\":-1,\"error\":\"\"}"; }));
            // Clearing output first means the next updateState must come from the manual check.
            Host.ClearOutput();
            host.Send("settings.html", "{\"t\":\"updateCheck\"}");
            Assert.True(Host.WaitFor(delegate { return UpdateState() != null && UpdateState().Contains("\"status\":\"available\""); }));
        }
    }

    [Fact]
    public void OwnVersionIsNoUpdate()
    {
        using (new DownloadSite("1.0.0"))
        using (new Host())
            Assert.True(Host.WaitFor(delegate { return Host.LogText().Contains("官网更新检查：已是最新版本"); }));
    }

    [Fact]
    public void UpdateProgramDownloadsChecksAndKeepsTheInstaller()
    {
        using (DownloadSite site = new DownloadSite("9.9.9"))
        using (Host host = new Host())
        {
            host.Send("settings.html", "{\"t\":\"hello\"}");
            Assert.True(Host.WaitFor(delegate { return UpdateState() != null && UpdateState().Contains("\"available\""); }));
            host.Send("settings.html", "{\"t\":\"updateProgram\"}");
            // The run ends in status error, but the installing state sent earlier shows it got
            // past downloading to the install step.
            Assert.True(Host.WaitFor(delegate { return UpdateState().Contains("\"status\":\"error\""); }));
            Assert.True(Host.Got("settings.html <- {\"t\":\"updateState\",\"version\":\"9.9.9\",\"status\":\"installing\",\"progress\":-1,\"error\":\"\"}"));
            // The installer is kept under updates, with the version and SHA-256 in its name, and
            // its bytes must equal what was served.
            string kept = Path.Combine(Log.DataDir, "updates", "Deskland-9.9.9-" + site.Sha256 + "-Setup.exe");
            Assert.Equal(site.Installer, File.ReadAllBytes(kept));
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task InterruptedDownloadResumesWithRange()
    {
        using (DownloadSite site = new DownloadSite("9.9.9"))
        {
            WebsiteUpdateClient.Info info = new WebsiteUpdateClient.Info
            {
                Version = "9.9.9", Url = "https://downloads.example/win/Deskland-9.9.9-Setup.exe", Size = site.Installer.Length, Sha256 = site.Sha256
            };
            string dir = Path.Combine(Path.GetTempPath(), "deskland-updates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A .download file holding the first 100000 bytes makes DownloadFile resume, so the
            // served request must ask for bytes from 100000 on.
            File.WriteAllBytes(Path.Combine(dir, "Deskland-9.9.9-" + site.Sha256 + "-Setup.exe.download"), site.Installer.Take(100000).ToArray());
            // The delay function finishes at once, so any wait between attempts costs no time.
            string path = await WebsiteUpdateClient.DownloadFile(info, dir, null, url => WebsiteUpdateClient.CreateRequest(url, 20000, false), ms => System.Threading.Tasks.Task.Delay(0));
            Assert.Equal(site.Installer, File.ReadAllBytes(path));
            Assert.True(site.Served("GET /win/Deskland-9.9.9-Setup.exe bytes=100000-"));
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void StoreUpdateWhenPackaged()
    {
        // Installed 1.0.0 plus a pending 1.2.0 store update selects the store route; the page
        // receives the version in four-part form, 1.2.0.0.
        Package.Installed = new Package(1, 0, 0);
        lock (StoreContext.PendingUpdates) StoreContext.PendingUpdates.Add(new StorePackageUpdate { Package = new Package(1, 2, 0) });
        try
        {
            using (Host host = new Host())
            {
                host.Send("settings.html", "{\"t\":\"hello\"}");
                Assert.True(Host.WaitFor(delegate { return UpdateState() == "settings.html <- {\"t\":\"updateState\",\"version\":\"1.2.0.0\",\"status\":\"available\",\"progress\":-1,\"error\":\"\"}"; }));
                host.Send("settings.html", "{\"t\":\"updateProgram\"}");
                Assert.True(Host.WaitFor(delegate { return UpdateState().Contains("\"status\":\"completed\",\"progress\":1"); }));
            }
        }
        finally
        {
            // Resets both static values so that later tests see no installed package and no
            // pending updates.
            Package.Installed = null;
            lock (StoreContext.PendingUpdates) StoreContext.PendingUpdates.Clear();
        }
    }

    [Fact]
    public void ManifestMustBeSignedWithTheStampedKey()
    {
        string signed;
        using (new DownloadSite("9.9.9"))
        using (WebClient web = new WebClient()) signed = web.DownloadString("https://downloads.example/win/latest.json");
        Assert.Equal("9.9.9", WebsiteUpdateClient.ParseManifest(signed).Version);
        Dictionary<string, object> manifest = (Dictionary<string, object>)Json.Parse(signed);
        // Editing the version inside payload after signing must fail with invalid_signature; also
        // changing algorithm to none is then refused earlier, with InvalidDataException.
        manifest["payload"] = ((string)manifest["payload"]).Replace("9.9.9", "9.9.8");
        Assert.Equal("invalid_signature", Assert.Throws<EntitlementException>(delegate { WebsiteUpdateClient.ParseManifest(Json.Stringify(manifest)); }).Code);
        manifest["algorithm"] = "none";
        Assert.Throws<InvalidDataException>(delegate { WebsiteUpdateClient.ParseManifest(Json.Stringify(manifest)); });
    }

    [Fact]
    public void ManifestFieldsAreValidated()
    {
        // ParseVerifiedManifest takes an object with no signature, so the field rules can be
        // tested without signing.
        Func<string, object, object, WebsiteUpdateClient.Info> parse = delegate(string url, object size, object sha)
        {
            return WebsiteUpdateClient.ParseVerifiedManifest(Json.Obj("version", "9.9.9", "url", url, "size", size, "sha256", sha));
        };
        string sha256 = new string('a', 64);
        Assert.Equal("https://downloads.example/win/D.exe", parse("https://downloads.example/win/D.exe", 10, sha256).Url);
        // The refused URLs are: plain http, another host, an explicit port, a path outside win, a
        // non-exe file, and user info before the host.
        foreach (string url in new[] { "http://downloads.example/win/D.exe", "https://evil.example/win/D.exe", "https://downloads.example:8443/win/D.exe",
            "https://downloads.example/mac/D.exe", "https://downloads.example/win/D.zip", "https://u@downloads.example/win/D.exe" })
            Assert.Throws<InvalidDataException>(delegate { parse(url, 10, sha256); });
        // Size 0, size 600 MiB and a three-character hash are each refused.
        Assert.Throws<InvalidDataException>(delegate { parse("https://downloads.example/win/D.exe", 0, sha256); });
        Assert.Throws<InvalidDataException>(delegate { parse("https://downloads.example/win/D.exe", 600L * 1024 * 1024, sha256); });
        Assert.Throws<InvalidDataException>(delegate { parse("https://downloads.example/win/D.exe", 10, "abc"); });
        // A lightweight entry pointing at another host is dropped rather than fatal: the full
        // package still parses, and Lightweight is null.
        WebsiteUpdateClient.Info bad = WebsiteUpdateClient.ParseVerifiedManifest(Json.Obj("version", "9.9.9", "url", "https://downloads.example/win/D.exe", "size", 10, "sha256", sha256,
            "update", Json.Obj("url", "https://evil.example/win/U.exe", "size", 5, "sha256", sha256)));
        Assert.Null(bad.Lightweight);
    }

    [Fact]
    public void PackageSelectionAndInstallArguments()
    {
        string sha256 = new string('b', 64);
        WebsiteUpdateClient.Info full = new WebsiteUpdateClient.Info { Version = "9.9.9", Url = "https://downloads.example/win/F.exe", Size = 10, Sha256 = sha256 };
        full.Lightweight = new WebsiteUpdateClient.Info { Version = "9.9.9", Url = "https://downloads.example/win/L.exe", Size = 5, Sha256 = sha256 };
        // The lightweight package is returned only when asked for, and only while its version
        // matches the full one; after the mismatch below, selection throws.
        Assert.Same(full, WebsiteUpdateClient.SelectPackage(full, false));
        Assert.Same(full.Lightweight, WebsiteUpdateClient.SelectPackage(full, true));
        full.Lightweight.Version = "9.9.8";
        Assert.Throws<InvalidDataException>(delegate { WebsiteUpdateClient.SelectPackage(full, true); });

        // The path must end in host/bin/Deskland.exe, and /D gets the folder above host. For
        // example, /opt/Deskland/host/bin/Deskland.exe gives /S /D=/opt/Deskland, and a path with
        // no host folder throws.
        Assert.Equal("/S /D=/opt/Deskland", WebsiteUpdateClient.InstallArguments("/opt/Deskland/host/bin/Deskland.exe"));
        Assert.Throws<InvalidDataException>(delegate { WebsiteUpdateClient.InstallArguments("/opt/Deskland/bin/Deskland.exe"); });
    }
}
