using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

// The authorization service replacement (stubs/auth-service.js) at the address stamped into the build.
internal static class AuthService
{
    /// <summary>
    /// Read from the value stamped into the build. The loopback check in the static constructor
    /// below keeps every call on this machine.
    /// </summary>
    public static readonly Uri Address = new Uri(AuthBuildConfig.Value("DESKLAND_AUTH_URL", "http://127.0.0.1:1"));
    /// <summary>
    /// Every line the replacement prints, in order. It is guarded by its own lock because output
    /// events arrive on another thread.
    /// </summary>
    private static readonly List<string> Output = new List<string>();
    private static readonly HttpClient Http = new HttpClient();

    static AuthService()
    {
        // Refuses any service that is not on loopback, so test codes and grants never leave the
        // machine.
        Assert.True(Address.IsLoopback, "build with DESKLAND_AUTH_URL of the replacement, as the README says");
        // Started once per test process by the static constructor. Standard input is redirected so
        // the child holds a pipe from this process.
        Process service = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Host.PageDir, "../stubs/auth-service.js") + "\" " + Address.Port + " --attached")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        // Null Data marks the end of the stream and is not a line.
        service.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        service.BeginOutputReadLine();
        // Waits up to about 5 seconds (100 × 50 ms) for the startup line. It never asserts, so a
        // service that stays silent does not fail here.
        for (int i = 0; i < 100 && Line("auth service on ") == null; i++) Thread.Sleep(50);
    }

    /// <summary>
    /// Searches newest first, so a repeated prefix, such as a second code for the same mail, yields
    /// the latest value. Returns the text after the prefix, or null.
    /// </summary>
    public static string Line(string prefix)
    {
        lock (Output)
            for (int i = Output.Count - 1; i >= 0; i--)
                if (Output[i].StartsWith(prefix, StringComparison.Ordinal)) return Output[i].Substring(prefix.Length);
        return null;
    }

    // The one-time code, read from the replacement's output, which stands for the mail.
    public static string Code(string email)
    {
        string code = null;
        // The trailing space in the prefix stops one address from matching a longer address that
        // starts with it.
        Assert.True(Host.WaitFor(delegate { return (code = Line("code " + email + " ")) != null; }));
        return code;
    }

    /// <summary>
    /// Blocks on Result. The reply must be a JSON object or the cast throws. Status codes are not
    /// checked, so error replies come back as their parsed body.
    /// </summary>
    public static Dictionary<string, object> Call(string method, string path, object body, string token = null, string device = null)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), new Uri(Address, path)))
        {
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (device != null) request.Headers.Add("X-Deskland-Device-Id", device);
            if (body != null) request.Content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json");
            return (Dictionary<string, object>)Json.Parse(Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }
    }

    /// <summary>
    /// The default lifetime is one week: 7 × 24 × 3600 = 604800 seconds.
    /// </summary>
    public static void Grant(string email, string[] products, int lifetime = 7 * 24 * 3600)
    {
        Call("POST", "/test/grant", Json.Obj("email", email, "products", products, "lifetime", lifetime));
    }

    /// <summary>
    /// Returns the text of the file named on the replacement's latest "kind " line, or null before
    /// such a line appears.
    /// </summary>
    public static string Kept(string kind)
    {
        string file = Line(kind + " ");
        return file == null ? null : File.ReadAllText(file);
    }
}

public class AuthTests
{
    public AuthTests() { Assert.True(AuthService.Address.IsLoopback); }

    /// <summary>
    /// The latest authState message sent to the settings page, or null.
    /// </summary>
    private static string AuthState() { return Host.LastTo("settings.html", "authState"); }

    /// <summary>
    /// Status and operation must be adjacent JSON fields in that order. An omitted error means the
    /// empty string.
    /// </summary>
    private static void Expect(string status, string operation, string error = "")
    {
        Assert.True(Host.WaitFor(delegate
        {
            string s = AuthState();
            return s != null && s.Contains("\"status\":\"" + status + "\",\"operation\":\"" + operation + "\"") && s.Contains("\"error\":\"" + error + "\"");
        }), "expected " + status + "/" + operation + "/" + error + ", last " + AuthState());
    }

    /// <summary>
    /// Full email sign-in on a fresh host. The caller owns the returned host and must dispose it.
    /// </summary>
    private static Host SignedIn(string email)
    {
        Host host = new Host();
        host.Send("settings.html", "{\"t\":\"hello\"}");
        Expect("signedOut", "");
        host.Send("settings.html", "{\"t\":\"authEmailRequest\",\"email\":\"" + email + "\"}");
        Expect("signedOut", "emailRequested");
        host.Send("settings.html", "{\"t\":\"authEmailVerify\",\"email\":\"" + email + "\",\"code\":\"" + AuthService.Code(email) + "\"}");
        Expect("signedIn", "verified");
        return host;
    }

    [Fact]
    public void EmailSignInWithOneTimeCode()
    {
        using (Host host = new Host())
        {
            host.Send("settings.html", "{\"t\":\"hello\"}");
            host.Send("settings.html", "{\"t\":\"authEmailRequest\",\"email\":\"not-an-address\"}");
            Expect("error", "emailRequest", "invalid_email");
            host.Send("settings.html", "{\"t\":\"authEmailRequest\",\"email\":\"ann@example.com\"}");
            Expect("signedOut", "emailRequested");
            string code = AuthService.Code("ann@example.com");
            // Picks a code that is certain to differ from the real one.
            host.Send("settings.html", "{\"t\":\"authEmailVerify\",\"email\":\"ann@example.com\",\"code\":\"" + (code == "000000" ? "000001" : "000000") + "\"}");
            Expect("error", "emailVerify", "invalid_code");
            host.Send("settings.html", "{\"t\":\"authEmailVerify\",\"email\":\"ann@example.com\",\"code\":\"" + code + "\"}");
            Expect("signedIn", "verified");
            // A new account starts with no products.
            Assert.Contains("\"email\":\"ann@example.com\",\"products\":[]", AuthState());
        }
    }

    [Fact]
    public void CachedAccountShowsAtRestartAndRefreshValidatesIt()
    {
        // Disposing the first host exits it but keeps the data folder for the next host.
        using (SignedIn("ben@example.com")) { }
        // fresh is false, so the cached session from the previous host is kept.
        using (Host host = new Host(true, null, false))
        {
            host.Send("settings.html", "{\"t\":\"hello\"}");
            Expect("signedIn", "cached");
            Assert.Contains("\"email\":\"ben@example.com\"", AuthState());
            host.Send("settings.html", "{\"t\":\"authRefresh\"}");
            Expect("signedIn", "refreshed");
        }
    }

    [Fact]
    public void StoreAndSteamSyncAndLocalCheck()
    {
        using (Host host = SignedIn("cat@example.com"))
        {
            host.Send("settings.html", "{\"t\":\"authMicrosoftSync\"}");
            Expect("error", "microsoftSync", "microsoft_package_required");
            // A simulated package install. It is cleared in finally so later tests see no package.
            Windows.ApplicationModel.Package.Installed = new Windows.ApplicationModel.Package(1, 0, 0);
            try
            {
                host.Send("settings.html", "{\"t\":\"authMicrosoftSync\"}");
                Expect("signedIn", "microsoftSynced");
            }
            finally { Windows.ApplicationModel.Package.Installed = null; }
            host.Send("settings.html", "{\"t\":\"authSteamSync\"}");
            Expect("signedIn", "steamSynced");
            AuthService.Grant("cat@example.com", new[] { "vol1" });
            host.Send("settings.html", "{\"t\":\"authRefresh\"}");
            Expect("signedIn", "refreshed");
            host.Send("settings.html", "{\"t\":\"authPlatformRefresh\"}");
            // The platform check ends unverified. This log line shows that products granted by the
            // service are kept.
            Assert.True(Host.WaitFor(delegate { return Host.LogText().Contains("本机购买暂未核验（website），保留已有权限"); }));
            Assert.Contains("\"products\":[\"vol1\"]", AuthState());
        }
    }

    [Fact]
    public void LogoutSignsOut()
    {
        using (Host host = SignedIn("dan@example.com"))
        {
            host.Send("settings.html", "{\"t\":\"authLogout\"}");
            Expect("signedOut", "loggedOut");
            // Logout must delete the session and entitlement cache files, not only change the
            // state.
            Assert.False(File.Exists(Path.Combine(Log.DataDir, "auth-session.dat")));
            Assert.False(File.Exists(Path.Combine(Log.DataDir, "auth-entitlements.json")));
        }
    }

    [Fact]
    public void FeedbackIsCheckedThenDelivered()
    {
        using (Host host = new Host())
        {
            host.Send("settings.html", "{\"t\":\"hello\"}");
            host.Send("settings.html", "{\"t\":\"feedback\",\"message\":\"x\"}");
            // A one-character message is refused as invalid_feedback.
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"feedbackResult\",\"ok\":false,\"error\":\"invalid_feedback\"}"); }));
            host.Send("settings.html", "{\"t\":\"feedback\",\"message\":\"The meadow is lovely\",\"contact\":\"eve@example.com\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"feedbackResult\",\"ok\":true,\"error\":\"\"}"); }));
            Assert.Contains("The meadow is lovely", AuthService.Kept("feedback"));
        }
    }

    [Fact]
    public void BugReportCarriesLogMessageAndScreenshot()
    {
        using (Host host = new Host())
        {
            host.Send("settings.html", "{\"t\":\"bugReport\",\"message\":\"icons jump\",\"contact\":\"fay@example.com\",\"screenshot\":\"/9j/2wBDAP/Z\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("settings.html <- {\"t\":\"bugReportResult\",\"ok\":true,\"error\":\"\"}"); }));
            string report = AuthService.Kept("bug-report");
            Assert.Contains("icons jump", report);
            // The report must carry the desktop diagnostics section from the log.
            Assert.Contains("桌面诊断（报告 Bug）", report);
            // The screenshot is 12 base64 characters with no padding, which makes 9 bytes.
            Assert.Contains("\"screenshotBytes\": 9", report);
        }
    }

    [Fact]
    public void GrantedProductAllowsItsThemeUntilTheSnapshotExpires()
    {
        using (Host host = SignedIn("gil@example.com"))
        {
            host.Send("settings.html", "{\"t\":\"theme\",\"id\":\"aurora\"}");
            // Without the product, the theme switch is refused and logged.
            Assert.True(Host.WaitFor(delegate { return Host.LogText().Contains("拒绝未授权或未知主题切换：aurora"); }));
            // A three-second lifetime, so expiry falls well inside WaitFor's 10 seconds.
            AuthService.Grant("gil@example.com", new[] { "vol1" }, 3);
            host.Send("settings.html", "{\"t\":\"authRefresh\"}");
            Expect("signedIn", "refreshed");
            // Reads the private client so Owns can be asked directly. It is called through Host.Do
            // on the UI thread.
            AuthClient auth = host.Field<AuthClient>("auth");
            Assert.True(Host.Do(delegate { return auth.Owns("vol1"); }));
            host.Send("settings.html", "{\"t\":\"theme\",\"id\":\"aurora\"}");
            Assert.True(Host.WaitFor(delegate { return Host.Got("aurora.html loaded"); }));
            // Ownership lapses with no further refresh, and the theme then falls back to beach.
            Assert.True(Host.WaitFor(delegate { return !auth.Owns("vol1"); }));
            Assert.Equal("beach", Settings.Theme);
            Assert.True(Host.Got("settings.html <- {\"t\":\"themeChanged\",\"id\":\"beach\"}"));
        }
    }

    [Fact]
    public void SnapshotsForAnotherDeviceExpiredOrBadlySignedAreRefused()
    {
        // Talks to the service directly with no host. Reset gives an empty data folder.
        Host.Reset();
        AuthService.Call("POST", "/v1/auth/email/request", Json.Obj("email", "hal@example.com"));
        Dictionary<string, object> session = AuthService.Call("POST", "/v1/auth/email/verify", Json.Obj("email", "hal@example.com", "code", AuthService.Code("hal@example.com")));
        string token = (string)session["sessionToken"], account = (string)session["accountId"];
        EntitlementStore store = new EntitlementStore();
        Func<string, Dictionary<string, object>> snapshot = delegate(string device) { return AuthService.Call("GET", "/v1/entitlements", null, token, device); };
        Func<Dictionary<string, object>, string> refused = delegate(Dictionary<string, object> raw)
        {
            return Assert.Throws<EntitlementException>(delegate { store.Verify(raw, account); }).Code;
        };

        Assert.Equal(account, store.Verify(snapshot(EntitlementStore.DeviceId), account).AccountId);
        // 64 'a' characters serve as some other device id.
        Assert.Equal("device_mismatch", refused(snapshot(new string('a', 64))));
        Dictionary<string, object> forged = snapshot(EntitlementStore.DeviceId);
        // Editing the payload after it was signed must break the signature.
        forged["payload"] = ((string)forged["payload"]).Replace("\"products\":[]", "\"products\":[\"vol1\"]");
        Assert.Equal("invalid_signature", refused(forged));
        // A one-second lifetime. The 1.1-second sleep below passes it.
        AuthService.Grant("hal@example.com", new string[0], 1);
        Dictionary<string, object> brief = snapshot(EntitlementStore.DeviceId);
        Thread.Sleep(1100);
        Assert.Equal("snapshot_expired", refused(brief));
    }
}
