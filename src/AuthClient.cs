/*
 * Manages sign-in to a remote authorization service and the set of products the user owns, and
 * pushes every state change to an HTML page through events. Account products come from signed
 * snapshots returned by the service and cached on disk, and local-platform purchases are cached
 * separately. UpdateProducts merges the two lists into the single list that Owns checks. The
 * public async entry points (email sign-in, refresh, store syncs, logout) check the shared status
 * field, set it to busy, call Request, apply the result, and finish in Set or Fail, which raise
 * Changed. Feedback and bug reports use their own busy flags and report through FeedbackCompleted
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal sealed class AuthClient
{
    internal static bool DevelopmentBuild
    {
        get { return "Release".Equals("Dev" + "elopment", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Holds the session token as Base64 text of DPAPI-protected bytes, beside the log data.
    /// </summary>
    private static readonly string SessionPath = Path.Combine(Log.DataDir, "auth-session.dat");
    public event Action<Dictionary<string, object>> Changed;
    public event Action<Dictionary<string, object>> FeedbackCompleted;
    /// <summary>
    /// Requests bypass the system proxy; the constructor sets a 20-second timeout, which surfaces
    /// in Request as a TaskCanceledException.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
    private readonly IMicrosoftStore microsoftStore;
    private readonly ISteamPlatform steamPlatform;
    private readonly ILocalPlatform localPlatform;
    private readonly EntitlementStore entitlements = new EntitlementStore();
    private readonly LocalEntitlementStore localEntitlements = new LocalEntitlementStore();
    private readonly Uri baseUri;
    /// <summary>
    /// Null means no server session; any authenticated Request then fails with session_expired
    /// before sending.
    /// </summary>
    private string sessionToken;
    private string accountId = "";
    private string email = "";
    /// <summary>
    /// Takes the values signedOut, signedIn, busy and error; busy makes most public operations
    /// return without doing anything.
    /// </summary>
    private string status = "signedOut";
    /// <summary>
    /// Names the action the current status belongs to, such as cached, emailRequest or steamSync,
    /// so the page can tell results apart.
    /// </summary>
    private string operation = "";
    private string error = "";
    private string turnstileSiteKey = "";
    private string publicConfigError = "";
    private bool publicConfigLoaded;
    /// <summary>
    /// Shared by concurrent EnsurePublicConfig callers so that only one config fetch is in flight
    /// at a time.
    /// </summary>
    private Task<bool> publicConfigTask;
    private bool localSyncing;
    private bool feedbackBusy;
    private bool publicConfigBusy;
    private bool bugReportBusy;
    /// <summary>
    /// Products from the verified account snapshot; products holds the merged view of this list and
    /// localProducts.
    /// </summary>
    private string[] accountProducts = new string[0];
    private string[] localProducts = new string[0];
    private string[] products = new string[0];
    /// <summary>
    /// MinValue means no snapshot is held; refreshAfter gates server refreshes and accountExpiresAt
    /// drops account products once it passes.
    /// </summary>
    private DateTimeOffset refreshAfter = DateTimeOffset.MinValue;
    private DateTimeOffset accountExpiresAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Carries a short code string that ends up in the state's error field through Fail or the
    /// feedback result.
    /// </summary>
    private sealed class AuthException : Exception
    {
        public readonly string Code;
        public AuthException(string code) : base(code) { Code = code; }
    }

    /// <summary>
    /// Order matters: the base URI and token load first, then local and cached account products,
    /// and UpdateProducts runs last so the merged list covers local purchases even when no account
    /// cache exists.
    /// </summary>
    public AuthClient(IMicrosoftStore store = null, ISteamPlatform steam = null, ILocalPlatform local = null)
    {
        // This is a process-wide ServicePointManager setting, not one scoped to this client's
        // HttpClient.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        microsoftStore = store ?? new DefaultMicrosoftStore();
        steamPlatform = steam ?? new DefaultSteamPlatform();
        localPlatform = local ?? new DefaultLocalPlatform();
        http.Timeout = TimeSpan.FromSeconds(20);
        baseUri = ReadBaseUri();
        LoadSession();
        localProducts = localEntitlements.TryLoad(localPlatform.Id);
        LoadCachedEntitlements();
        UpdateProducts();
    }

    // Render cached entitlements immediately; a later refresh validates them
    // against the server.
    private void LoadCachedEntitlements()
    {
        EntitlementSnapshot snap;
        string cachedEmail;
        // With no usable cache the state stays signedOut with empty account fields.
        if (!entitlements.TryLoad(out snap, out cachedEmail)) return;
        accountId = snap.AccountId;
        email = cachedEmail;
        accountProducts = snap.Products;
        UpdateProducts();
        refreshAfter = snap.RefreshAfter;
        accountExpiresAt = snap.ExpiresAt;
        // Marks the user signed in from disk alone; RefreshIfDue later decides whether the server
        // must be asked.
        status = "signedIn";
        operation = "cached";
    }

    private static Uri ReadBaseUri()
    {
        string raw = AuthBuildConfig.Value("DESKLAND_AUTH_URL", "https://auth.service.example");
        Uri result;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out result)) return null;
        // Plain HTTP is accepted only when the host equals one of these loopback names; any other
        // non-HTTPS address yields null, and then every Request throws auth_not_configured.
        bool loopback = result.Host == "localhost" || result.Host == "127.0.0.1" || result.Host == "::1";
        if (result.Scheme != Uri.UriSchemeHttps && !(result.Scheme == Uri.UriSchemeHttp && loopback))
        {
            Log.Write("授权服务地址无效：只接受 HTTPS，本机测试可用 HTTP");
            return null;
        }
        return result;
    }

    private void LoadSession()
    {
        try
        {
            if (!File.Exists(SessionPath)) return;
            // The file is ASCII Base64, and Trim tolerates a trailing newline.
            byte[] protectedBytes = Convert.FromBase64String(File.ReadAllText(SessionPath, Encoding.ASCII).Trim());
            sessionToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            // Any failure, such as bad Base64 or data protected by another Windows user, discards
            // the token and deletes the file so the next start does not fail again.
            sessionToken = null;
            Log.Write("读取授权会话失败：" + ex.Message);
            try { File.Delete(SessionPath); } catch { }
        }
    }

    // DPAPI-protect the session token on disk.
    private void SaveSession()
    {
        try
        {
            Directory.CreateDirectory(Log.DataDir);
            // CurrentUser scope with no extra entropy means only the same Windows user account can
            // unprotect the file.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(sessionToken), null, DataProtectionScope.CurrentUser);
            // UTF-8 without a BOM keeps the Base64 text plain ASCII, matching how LoadSession
            // reads it.
            File.WriteAllText(SessionPath, Convert.ToBase64String(protectedBytes), new UTF8Encoding(false));
        }
        catch (Exception ex) { Log.Write("保存授权会话失败：" + ex.Message); }
    }

    /// <summary>
    /// Drops only the token, so the account id, email and cached entitlements stay visible until
    /// they expire.
    /// </summary>
    private void ClearToken()
    {
        sessionToken = null;
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
        catch (Exception ex) { Log.Write("清除授权会话失败：" + ex.Message); }
    }

    /// <summary>
    /// Unlike ClearToken, this also removes the signed cache and identity; local-platform products
    /// survive because UpdateProducts still merges localProducts.
    /// </summary>
    private void ClearSession()
    {
        ClearToken();
        entitlements.Clear();
        accountId = email = "";
        accountProducts = new string[0];
        UpdateProducts();
        refreshAfter = DateTimeOffset.MinValue;
        accountExpiresAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Account products come first, then local ones, and duplicates are skipped in order; for
    /// example account {A, B} and local {B, C} give {A, B, C}.
    /// </summary>
    private void UpdateProducts()
    {
        var values = new List<string>();
        foreach (string value in accountProducts) if (!values.Contains(value)) values.Add(value);
        foreach (string value in localProducts) if (!values.Contains(value)) values.Add(value);
        products = values.ToArray();
    }

    // All state posted to the HTML page: status, account email, owned products.
    private Dictionary<string, object> State()
    {
        // Json.Obj takes alternating keys and values; developmentBuild and the public config
        // fields let the page pick its sign-in form.
        return Json.Obj("t", "authState", "status", status, "operation", operation, "accountId", accountId, "email", email,
            "products", products, "error", error, "localChecking", localSyncing, "localPlatform", localPlatform.Id,
            "developmentBuild", DevelopmentBuild,
            "turnstileSiteKey", turnstileSiteKey, "publicConfigLoaded", publicConfigLoaded,
            "publicConfigLoading", publicConfigBusy, "publicConfigError", publicConfigError);
    }

    // Update state and operation and push.
    private void Set(string nextStatus, string nextOperation, string nextError)
    {
        status = nextStatus;
        // Null operation or error become empty strings so the page never receives null for them.
        operation = nextOperation ?? "";
        error = nextError ?? "";
        PostCurrent();
    }

    public void PostCurrent()
    {
        // Copying the delegate first means an unsubscribe between the null check and the call
        // cannot cause a null invocation.
        var changed = Changed;
        if (changed != null) changed(State());
    }

    // Check purchases on the local platform and cache the verified result.
    // An unverified check keeps the existing cached purchases.
    public async void SyncLocalPlatform()
    {
        // localSyncing is separate from status, so this can run while an account operation is
        // busy, but not twice at once.
        if (DevelopmentBuild || localSyncing) return;
        localSyncing = true;
        PostCurrent();
        try
        {
            LocalPlatformResult result = await localPlatform.Check();
            // null = the check could not be performed. Leave the last cache
            // untouched instead of clearing cached purchases.
            if (result == null || !result.Verified)
            {
                Log.Write("本机购买暂未核验（" + localPlatform.Id + "），保留已有权限");
            }
            else
            {
                // Only validated product ids are saved and merged.
                localProducts = LocalEntitlementStore.ValidateProducts(result.Products);
                localEntitlements.Save(localPlatform.Id, localProducts);
                UpdateProducts();
                Log.Write("本机购买已核验（" + localPlatform.Id + "）：" + localProducts.Length + " 项");
            }
        }
        catch (Exception ex) { Log.Write("本机购买核验失败（" + localPlatform.Id + "）：" + ex.Message + "；保留已有权限"); }
        finally
        {
            localSyncing = false;
            PostCurrent();
        }
    }

    public bool Owns(string product)
    {
        // Expiry is checked first so an expired account snapshot never grants a product; this call
        // may raise Changed as a side effect.
        ExpireAccountEntitlements();
        return Array.IndexOf(products, product) >= 0;
    }

    // Drop account entitlements once the signed snapshot has expired.
    private void ExpireAccountEntitlements()
    {
        // MinValue means no expiry is tracked; otherwise the products are dropped once the current
        // UTC time reaches accountExpiresAt.
        if (accountExpiresAt == DateTimeOffset.MinValue || DateTimeOffset.UtcNow < accountExpiresAt) return;
        accountProducts = new string[0];
        accountExpiresAt = DateTimeOffset.MinValue;
        // Keep the account id and session token, but remove the signed cache.
        entitlements.Clear();
        UpdateProducts();
        PostCurrent();
    }

    // Request an email one-time code.
    public async void RequestEmail(string address, string turnstileToken)
    {
        if (status == "busy") return;
        email = (address ?? "").Trim();
        if (!Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$") || email.Length > 254)
        {
            Log.Write("授权邮箱检查失败（emailRequest）：invalid_email");
            Set("error", "emailRequest", "invalid_email");
            return;
        }
        Set("busy", "emailRequest", "");
        try
        {
            // The config must be loaded so turnstileSiteKey is known; an empty site key means no
            // Turnstile token is required.
            if (!await EnsurePublicConfig()) throw new AuthException(publicConfigError);
            if (turnstileSiteKey != "" && string.IsNullOrWhiteSpace(turnstileToken))
                throw new AuthException("turnstile_required");
            await Request("POST", "/v1/auth/email/request", Json.Obj(
                "email", email, "turnstileToken", turnstileToken ?? ""), false);
            // Goes back to signedOut with operation emailRequested, which tells the page to ask
            // for the code.
            Set("signedOut", "emailRequested", "");
        }
        catch (Exception ex) { Fail("emailRequest", ex); }
    }

    // Verify the code -> receive a session token and entitlement snapshot.
    public async void VerifyEmail(string address, string code)
    {
        if (status == "busy") return;
        email = (address ?? "").Trim();
        code = (code ?? "").Trim();
        // After trimming, the code must be exactly six ASCII digits; " 012345 " passes and "12345"
        // does not.
        if (!Regex.IsMatch(code, "^[0-9]{6}$")) { Set("error", "emailVerify", "invalid_code_format"); return; }
        Set("busy", "emailVerify", "");
        try
        {
            var data = await Request("POST", "/v1/auth/email/verify", Json.Obj("email", email, "code", code), false);
            sessionToken = StringValue(data, "sessionToken");
            string id = StringValue(data, "accountId");
            if (sessionToken == null || id == null) throw new AuthException("invalid_response");
            // The token is saved before Restore, so if Restore fails it persists unless Fail
            // clears it for a session or device code.
            SaveSession();
            await Restore();
            Set("signedIn", "verified", "");
        }
        catch (Exception ex) { Fail("emailVerify", ex); }
    }

    // Read a string value, or null when it is absent.
    private static string StringValue(Dictionary<string, object> data, string key)
    {
        object value;
        if (!data.TryGetValue(key, out value)) return null;
        // A key whose value is not a string also yields null.
        return value as string;
    }

    // Load the public Turnstile setting from the authorization service.
    public async void LoadPublicConfig()
    {
        // Fire-and-forget; the outcome reaches the page only through the public config fields in
        // State.
        await EnsurePublicConfig();
    }

    private Task<bool> EnsurePublicConfig()
    {
        if (publicConfigLoaded) return Task.FromResult(true);
        // A finished task is replaced, so a failed fetch is retried on the next call, while a
        // running one is shared.
        if (publicConfigTask == null || publicConfigTask.IsCompleted) publicConfigTask = FetchPublicConfig();
        return publicConfigTask;
    }

    private async Task<bool> FetchPublicConfig()
    {
        publicConfigBusy = true;
        publicConfigError = "";
        PostCurrent();
        try
        {
            var data = await Request("GET", "/v1/website/config", null, false);
            string key = StringValue(data, "turnstileSiteKey");
            // A missing key is an error, but an empty string is accepted and disables the
            // Turnstile requirement.
            if (key == null) throw new AuthException("invalid_response");
            turnstileSiteKey = key;
            publicConfigLoaded = true;
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions other than AuthException, for example an EntitlementException passed
            // through Request, are reported as invalid_response.
            publicConfigError = ex is AuthException ? ((AuthException)ex).Code : "invalid_response";
            Log.Write("读取登录人机校验配置失败：" + publicConfigError);
            return false;
        }
        finally { publicConfigBusy = false; PostCurrent(); }
    }

    // Refresh entitlements when the cached snapshot is due.
    public void RefreshIfDue()
    {
        // Without a network call, the page shows the cached sign-in when a token is missing or
        // refreshAfter is still ahead. A token otherwise triggers Refresh, and with neither
        // account nor token the page shows the sign-in form.
        ExpireAccountEntitlements();
        if (status == "busy") return;
        if (accountId != "")
        {
            if (sessionToken == null || DateTimeOffset.UtcNow < refreshAfter) { Set("signedIn", "cached", ""); return; }
        }
        if (sessionToken != null) { Refresh(); return; }
        Set("signedOut", "", "");
        LoadPublicConfig();
    }

    // Refresh entitlements in the background, restoring the account first if needed.
    public async void RefreshBackground()
    {
        ExpireAccountEntitlements();
        // Needs a token; without a known account it runs a full Restore, otherwise it fetches only
        // entitlements for the current account.
        if (status == "busy" || sessionToken == null) return;
        Set("busy", "backgroundRefresh", "");
        try
        {
            if (accountId == "") await Restore();
            else
            {
                Dictionary<string, object> raw = await Request("GET", "/v1/entitlements", null, true);
                ApplySnapshot(raw, accountId, email);
            }
            Set("signedIn", "refreshed", "");
        }
        catch (Exception ex) { Fail("backgroundRefresh", ex); }
    }

    // Refresh entitlement cache, restoring account identity if needed.
    public async void Refresh()
    {
        if (status == "busy") return;
        if (sessionToken == null)
        {
            // A known account without a token is reported as session_expired, while the cached
            // identity stays shown.
            if (accountId != "") Set("error", "refresh", "session_expired");
            else { Set("signedOut", "", ""); LoadPublicConfig(); }
            return;
        }
        Set("busy", "refresh", "");
        try { await Restore(); Set("signedIn", "refreshed", ""); }
        catch (Exception ex) { Fail("refresh", ex); }
    }

    // Sync Microsoft commerce status through the authorization service.
    public async void SyncMicrosoft()
    {
        if (status == "busy") return;
        if (accountId == "") { Set("error", "microsoftSync", "auth_required"); return; }
        if (sessionToken == null) { Set("error", "microsoftSync", "session_expired"); return; }
        Set("busy", "microsoftSync", "");
        try
        {
            // The server issues a service ticket, the local store turns it and the account id into
            // a store key, and the server answers that key with a new signed snapshot.
            var ticket = await Request("POST", "/v1/microsoft/service-ticket", null, true);
            var serviceTicket = StringValue(ticket, "serviceTicket");
            if (serviceTicket == null) throw new AuthException("invalid_response");
            string storeKey = await microsoftStore.GetCollectionsId(serviceTicket, accountId);
            var raw = await Request("POST", "/v1/microsoft/sync", Json.Obj("storeKey", storeKey), true);
            ApplySnapshot(raw, accountId, email);
            Set("signedIn", "microsoftSynced", "");
        }
        catch (Exception ex) { Fail("microsoftSync", ex); }
    }

    // Read a Steam authentication ticket locally, send it to the service
    // for verification, then cache the returned entitlement snapshot.
    public async void SyncSteam()
    {
        if (status == "busy") return;
        if (accountId == "") { Set("error", "steamSync", "auth_required"); return; }
        if (sessionToken == null) { Set("error", "steamSync", "session_expired"); return; }
        Set("busy", "steamSync", "");
        SteamAuthTicket ticket = null;
        try
        {
            ticket = await steamPlatform.GetAuthTicket();
            // A missing or blank ticket goes through Fail with the platform code
            // steam_ticket_failed.
            if (ticket == null || string.IsNullOrWhiteSpace(ticket.Hex))
                throw new PlatformException("steam_ticket_failed");
            Dictionary<string, object> raw = await Request("POST", "/v1/steam/sync", Json.Obj("ticket", ticket.Hex), true);
            ApplySnapshot(raw, accountId, email);
            Set("signedIn", "steamSynced", "");
        }
        catch (Exception ex) { Fail("steamSync", ex); }
        finally { ticket?.Dispose(); }
    }

    // Restore account identity and entitlement cache using the session token.
    private async Task Restore()
    {
        // Both requests finish before any check, and the snapshot is verified against the account
        // id from the account response, not the cached one.
        var account = await Request("GET", "/v1/account", null, true);
        var raw = await Request("GET", "/v1/entitlements", null, true);
        string id = StringValue(account, "accountId");
        string address = StringValue(account, "email");
        if (id == null || address == null) throw new AuthException("invalid_response");
        ApplySnapshot(raw, id, address);
    }

    // Verify the snapshot signature and cache it.
    private void ApplySnapshot(Dictionary<string, object> rawSnapshot, string id, string address)
    {
        // If Verify or Save throws, the exception propagates and none of the in-memory fields
        // below change.
        EntitlementSnapshot snapshot = entitlements.Verify(rawSnapshot, id);
        entitlements.Save(snapshot, address);
        accountId = id;
        email = address;
        accountProducts = snapshot.Products;
        UpdateProducts();
        refreshAfter = snapshot.RefreshAfter;
        accountExpiresAt = snapshot.ExpiresAt;
    }

    public async void SendFeedback(string message, string contact, string theme, string version, string language)
    {
        // A second call while one is sending is ignored silently; the message must be 2 to 6000
        // characters after trimming, and status is never touched.
        if (feedbackBusy) return;
        message = (message ?? "").Trim();
        contact = (contact ?? "").Trim();
        if (message.Length < 2 || message.Length > 6000)
        {
            PostFeedback(false, "invalid_feedback", false);
            return;
        }
        feedbackBusy = true;
        try
        {
            await Request("POST", "/v1/feedback", Json.Obj("message", message, "contact", contact,
                "theme", theme ?? "", "version", version ?? "", "language", language ?? ""), false);
            PostFeedback(true, "", false);
        }
        catch (Exception ex)
        {
            AuthException authEx = ex as AuthException;
            string error = authEx != null ? authEx.Code : "invalid_response";
            Log.Write("发送用户反馈失败：" + error);
            PostFeedback(false, error, false);
        }
        finally
        {
            feedbackBusy = false;
        }

    }

    public async void SendBugReport(string theme, string version, string language,
        string message = null, string contact = null, string screenshot = null)
    {
        // Unlike SendFeedback, a concurrent call is answered with a report_busy result instead of
        // being ignored.
        if (bugReportBusy) { PostFeedback(false, "report_busy", true); return; }
        bugReportBusy = true;
        try
        {
            message = (message ?? "").Trim();
            contact = (contact ?? "").Trim();
            if (message.Length > 6000) throw new AuthException("invalid_feedback");
            if (contact.Length > 254) throw new AuthException("invalid_email");
            if (!string.IsNullOrEmpty(screenshot)) ValidateBugScreenshot(screenshot);

            string log;
            // The log is read on the thread pool, and file access errors become log_unavailable.
            try { log = await Task.Run(() => Log.BugReportLog()); }
            catch (IOException) { throw new AuthException("log_unavailable"); }
            catch (UnauthorizedAccessException) { throw new AuthException("log_unavailable"); }
            var data = await Request("POST", "/v1/bug-report", Json.Obj(
                "log", log, "theme", theme, "version", version, "language", language,
                "reportVersion", 2, "message", message, "contact", contact,
                // Optional: empty when no screenshot is attached.
                "screenshot", screenshot ?? ""), false);
            // Even on HTTP success the server must reply with logAttached set to boolean true, or
            // the report counts as failed.
            if (!data.TryGetValue("logAttached", out object logAttached) ||
                !(logAttached is bool) || !(bool)logAttached)
                throw new AuthException("invalid_response");
            // A message or screenshot requires a server that accepts report version 2.
            if ((message != "" || !string.IsNullOrEmpty(screenshot)) &&
                (!data.TryGetValue("reportVersion", out object reportVersion) ||
                 Convert.ToString(reportVersion) != "2"))
                throw new AuthException("invalid_response");
            // An attached screenshot also needs screenshotAttached set to true in the reply.
            if (!string.IsNullOrEmpty(screenshot))
            {
                if (!data.TryGetValue("screenshotAttached", out object screenshotAttached) ||
                    !(screenshotAttached is bool) || !(bool)screenshotAttached)
                    throw new AuthException("invalid_response");
            }
            Log.Write("Bug 报告已发送");
            PostFeedback(true, "", true);
        }
        catch (Exception ex)
        {
            AuthException authEx = ex as AuthException;
            string error = authEx != null ? authEx.Code : "invalid_response";
            Log.Write("发送 Bug 报告失败：" + error);
            PostFeedback(false, error, true);
        }
        finally { bugReportBusy = false; }
    }

    internal static void ValidateBugScreenshot(string content)
    {
        // The service limit is 512 KiB of JPEG, equal to 699,052 padded Base64
        // characters. Bound before decoding so hostile page state cannot turn a
        // message-only report into a large body allocation.
        if (content.Length > 699052) throw new AuthException("invalid_screenshot");
        // The length check of at least 5 bytes keeps the marker indexes below in range.
        byte[] bytes;
        try { bytes = Convert.FromBase64String(content); }
        catch (FormatException) { throw new AuthException("invalid_screenshot"); }
        // Require the JPEG start and end markers within the size limit.
        if (bytes.Length < 5 || bytes.Length > 524288 ||
            bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF ||
            bytes[bytes.Length - 2] != 0xFF || bytes[bytes.Length - 1] != 0xD9)
            throw new AuthException("invalid_screenshot");
    }

    /// <summary>
    /// The t field separates bug report results from feedback results for the page.
    /// </summary>
    private void PostFeedback(bool ok, string error, bool bugReport = false)
    {
        var deliver = FeedbackCompleted;
        if (deliver != null)
            deliver(Json.Obj("t", bugReport ? "bugReportResult" : "feedbackResult", "ok", ok, "error", error));
    }

    // Best-effort service logout; local signout always completes.
    public async void Logout()
    {
        // The server logout is tried only when a token exists, and its failure is only logged; the
        // local session is cleared in every case, while local-platform products remain.
        if (status == "busy") return;
        Set("busy", "logout", "");
        try { if (sessionToken != null) await Request("POST", "/v1/auth/logout", null, true); }
        catch (Exception ex) { Log.Write("服务端注销未完成，已清除本机会话：" + ex.Message); }
        ClearSession();
        Set("signedOut", "loggedOut", "");
        // Reloads the public config so the sign-in form has the Turnstile key again.
        LoadPublicConfig();
    }

    // Send a JSON request to the authorization service and return the parsed object.
    private async Task<Dictionary<string, object>> Request(string method, string path, object body, bool authenticated)
    {
        // No request is made without a valid base address.
        if (baseUri == null) throw new AuthException("auth_not_configured");
        try
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), new Uri(baseUri, path)))
            {
                if (authenticated)
                {
                    if (sessionToken == null) throw new AuthException("session_expired");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                    // Every authenticated call also sends the device id that the service can
                    // check.
                    request.Headers.Add("X-Deskland-Device-Id", EntitlementStore.DeviceId);
                }
                // Without a body no content is sent, as for the GET calls.
                if (body != null) request.Content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request))
                {
                    string content = await response.Content.ReadAsStringAsync();
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        Dictionary<string, object> failure = null;
                        // An error body that is not a JSON object is ignored, leaving no server
                        // code.
                        if (!string.IsNullOrWhiteSpace(content)) try { failure = Json.Parse(content) as Dictionary<string, object>; } catch { }
                        string authCode = failure == null ? null : StringValue(failure, "error");
                        // Only codes of 1 to 64 letters, digits, underscores or hyphens are
                        // written to the log; anything else is logged as unknown.
                        string safeAuthCode = authCode != null && Regex.IsMatch(authCode, "\\A[a-zA-Z0-9_-]{1,64}\\z")
                            ? authCode : "unknown";
                        Log.Write("授权接口失败：" + method + " " + path + " HTTP=" + status + " code=" + safeAuthCode);
                        // Any 5xx status becomes server_unavailable whatever the body says; other
                        // failures use the server code or a code derived from the status.
                        if (status >= 500 && status <= 599) throw new AuthException("server_unavailable");
                        throw new AuthException(authCode ?? NetworkDiagnostics.HttpStatus(status));
                    }
                    Dictionary<string, object> data = null;
                    if (!string.IsNullOrWhiteSpace(content)) data = Json.Parse(content) as Dictionary<string, object>;
                    // An empty body or a non-object JSON value yields an empty dictionary, so
                    // callers' StringValue lookups return null.
                    return data ?? new Dictionary<string, object>();
                }
            }
        }
        catch (AuthException) { throw; }
        catch (EntitlementException) { throw; }
        catch (HttpRequestException ex) { throw new AuthException(NetworkDiagnostics.Classify(ex, "network_local")); }
        catch (TaskCanceledException ex) { throw new AuthException(NetworkDiagnostics.Classify(ex, "network_timeout")); }
        catch (Exception ex)
        {
            Log.Write("授权接口返回无效数据：" + ex.Message);
            throw new AuthException("invalid_response");
        }
    }

    private void Fail(string failedOperation, Exception ex)
    {
        AuthException authEx = ex as AuthException;
        EntitlementException entitlementEx = ex as EntitlementException;
        PlatformException platformEx = ex as PlatformException;
        // AuthException is checked first, then EntitlementException, then PlatformException; any
        // other exception is reported as invalid_response.
        string code = authEx != null ? authEx.Code : entitlementEx != null ? entitlementEx.Code : platformEx != null ? platformEx.Code : "invalid_response";
        // Session codes drop only the token, keeping cached products, while device codes wipe the
        // whole account session.
        if (code == "session_expired" || code == "authentication_required") ClearToken();
        if (code == "device_revoked" || code == "device_mismatch") ClearSession();
        Log.Write("授权操作失败（" + failedOperation + "）：" + code);
        Set("error", failedOperation, code);
    }

}
