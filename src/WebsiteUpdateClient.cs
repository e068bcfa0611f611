/*
 * Fetches an update manifest over HTTPS, checks it through UpdateTrust.VerifyManifest and local
 * validation, and downloads the chosen installer into the data directory's updates folder. Check
 * builds the request with CreateRequest and waits through GetResponse with a timeout. It reads at
 * most 64 KiB of text and returns an Info only when the manifest version is newer than the running
 * assembly. Download lets one call through at a time. It prefers the lightweight package when the
 * WebView2 runtime is detected. DownloadFile then resumes partial files with Range requests,
 * checks size and SHA-256, and retries transient failures with a growing delay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

internal static class WebsiteUpdateClient
{
    /// <summary>
    /// Validate accepts installer addresses only on this host, over HTTPS on port 443, under /win/
    /// and ending in .exe.
    /// </summary>
    private const string DownloadHost = "downloads.example";
    private const string ManifestUrl = "https://downloads.example/win/latest.json";
    /// <summary>
    /// 512 MiB; both Validate and the download loop reject installers above this size.
    /// </summary>
    private const long MaxInstallerBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// A single-slot gate, so overlapping Download calls wait instead of writing the same temporary
    /// file at once.
    /// </summary>
    private static readonly SemaphoreSlim DownloadGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Lightweight is an alternative package for the same release. ReadInfo gives it the parent's
    /// version, and SelectPackage rejects it if the versions differ.
    /// </summary>
    public sealed class Info
    {
        public string Version;
        public string Url;
        public string Sha256;
        public long Size;
        public Info Lightweight;
    }

    /// <summary>
    /// Only DownloadFile throws this. Code is either "download_invalid" or the string
    /// NetworkDiagnostics.HttpStatus returns for the failing HTTP status.
    /// </summary>
    public sealed class Failure : Exception
    {
        public readonly string Code;
        public Failure(string code, string message, Exception inner = null) : base(message, inner) { Code = code; }
    }

    internal static HttpWebRequest CreateRequest(string url, int timeoutMs, bool manifest)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects come back as 3xx responses, which Check and DownloadFile reject because they
        // accept only 200, or 206 for downloads.
        request.AllowAutoRedirect = false;
        request.Proxy = null;
        request.Timeout = timeoutMs;
        request.ReadWriteTimeout = timeoutMs;
        // Manifest requests skip every cache so a new release is seen at once. Installer requests
        // bypass the cache.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(manifest ?
            System.Net.Cache.RequestCacheLevel.NoCacheNoStore : System.Net.Cache.RequestCacheLevel.BypassCache);
        if (manifest) request.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
        // The user agent carries the version from CurrentVersion, for example "Deskland/1.4.0".
        request.UserAgent = "Deskland/" + CurrentVersion();
        return request;
    }

    /// <summary>
    /// Enforces the request's Timeout by racing the response against a delay of the same length.
    /// </summary>
    private static async Task<HttpWebResponse> GetResponse(HttpWebRequest request)
    {
        Task<WebResponse> call = request.GetResponseAsync();
        Task timeout = Task.Delay(request.Timeout);
        Task finished = await Task.WhenAny(call, timeout);
        if (finished != call)
        {
            request.Abort();
            // Awaits the aborted call so its exception is observed and not left unhandled.
            try { await call; } catch { }
            throw new TimeoutException("Update request timed out");
        }
        // Error statuses such as 404 or 503 arrive as a WebException, which DownloadFile inspects
        // for its status code.
        return (HttpWebResponse)await call;
    }

    private static string CurrentVersion()
    {
        // Build is -1 when the assembly version has only two parts. The clamp turns version 1.2
        // into "1.2.0".
        Version version = typeof(WebsiteUpdateClient).Assembly.GetName().Version;
        return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
            version.Major, version.Minor, Math.Max(0, version.Build));
    }

    /// <summary>
    /// Expects the executable at &lt;root&gt;\host\bin\&lt;exe&gt;. For example,
    /// D:\App\host\bin\run.exe yields "/S /D=D:\App". Any other layout throws.
    /// </summary>
    internal static string InstallArguments(string executablePath)
    {
        string binDir = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        string hostDir = Path.GetDirectoryName(binDir);
        if (!string.Equals(Path.GetFileName(binDir), "bin", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(hostDir), "host", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected installation layout");
        string installRoot = Path.GetDirectoryName(hostDir);
        // The root is appended without quotes, so quote and line-break characters are refused.
        if (string.IsNullOrEmpty(installRoot) || installRoot.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0)
            throw new InvalidDataException("Invalid installation directory");
        return "/S /D=" + installRoot;
    }

    private static Version ParseVersion(string text)
    {
        // Exactly three numeric parts are allowed. Appending ".0" makes them compare as Version
        // values, so "1.10.0" is greater than "1.9.3".
        if (text == null || !Regex.IsMatch(text, @"^\d+\.\d+\.\d+$")) throw new InvalidDataException("Invalid update version");
        return new Version(text + ".0");
    }

    private static string StringValue(Dictionary<string, object> data, string key)
    {
        object value;
        // Missing keys and values that are not strings both become null, and Validate then rejects
        // them.
        return data.TryGetValue(key, out value) ? value as string : null;
    }

    /// <summary>
    /// Checks the instance in place and normalizes it before returning it. The lowercase checksum
    /// matches the lowercase hex that MatchesFile computes.
    /// </summary>
    private static Info Validate(Info info)
    {
        if (info == null) throw new InvalidDataException("Missing update information");
        ParseVersion(info.Version);
        Uri uri;
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, DownloadHost, StringComparison.OrdinalIgnoreCase) || uri.Port != 443 || uri.UserInfo != "" || !uri.AbsolutePath.StartsWith("/win/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Untrusted update address");
        // A size of zero or less, or one above 512 MiB, is rejected before any request is made.
        if (info.Size <= 0 || info.Size > MaxInstallerBytes) throw new InvalidDataException("Invalid installer size");
        if (info.Sha256 == null || !Regex.IsMatch(info.Sha256, @"^[0-9a-fA-F]{64}$")) throw new InvalidDataException("Invalid installer checksum");
        info.Version = info.Version.Trim();
        info.Url = uri.AbsoluteUri;
        info.Sha256 = info.Sha256.ToLowerInvariant();
        return info;
    }

    private static Info ReadInfo(Dictionary<string, object> data, string version)
    {
        object size;
        // Convert.ToInt64 may throw FormatException, OverflowException or InvalidCastException on
        // a bad size. ParseVerifiedManifest tolerates those only for the nested package.
        if (data == null || !data.TryGetValue("size", out size)) throw new InvalidDataException("Missing installer size");
        return Validate(new Info
        {
            Version = version,
            Url = StringValue(data, "url"),
            Sha256 = StringValue(data, "sha256"),
            Size = Convert.ToInt64(size, CultureInfo.InvariantCulture)
        });
    }

    internal static Info ParseManifest(string json)
    {
        return ParseVerifiedManifest(UpdateTrust.VerifyManifest(json));
    }

    internal static Info ParseVerifiedManifest(Dictionary<string, object> data)
    {
        if (data == null) throw new InvalidDataException("Invalid update manifest");
        // Errors in the top-level package propagate and fail the whole manifest.
        Info info = ReadInfo(data, StringValue(data, "version"));
        object update;
        if (data.TryGetValue("update", out update))
        {
            // A non-object "update" value casts to null, so ReadInfo throws InvalidDataException.
            // That is caught below, and Lightweight stays null.
            try { info.Lightweight = ReadInfo(update as Dictionary<string, object>, info.Version); }
            catch (Exception ex)
            {
                // Only data-format errors are swallowed, which leaves the full installer as the
                // sole choice. Any other exception propagates.
                if (!(ex is InvalidDataException || ex is FormatException || ex is OverflowException || ex is InvalidCastException)) throw;
                Log.Write("轻量更新信息无效，使用完整安装包");
            }
        }
        return info;
    }

    /// <summary>
    /// Looks in both hives and both registry views for a runtime version above 0.0.0.0. It also
    /// requires the WebView2 library to report a browser version. An exception at one location
    /// moves on to the next.
    /// </summary>
    private static bool RuntimeAvailable()
    {
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey rootKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey key = rootKey.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                    {
                        string version = key == null ? null : key.GetValue("pv") as string;
                        Version parsed;
                        if (Version.TryParse(version, out parsed) && parsed > new Version(0, 0, 0, 0) && !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null))) return true;
                    }
                }
                catch { }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the full package unless the runtime is present and a lightweight package exists.
    /// That package must then pass validation and carry the same version, or the call throws.
    /// </summary>
    internal static Info SelectPackage(Info info, bool runtimeAvailable)
    {
        Validate(info);
        if (!runtimeAvailable || info.Lightweight == null) return info;
        Validate(info.Lightweight);
        if (info.Lightweight.Version != info.Version) throw new InvalidDataException("Update package version mismatch");
        return info.Lightweight;
    }

    /// <summary>
    /// Returns null when the manifest version equals or is older than the running version.
    /// </summary>
    public static async Task<Info> Check()
    {
        using (HttpWebResponse response = await GetResponse(CreateRequest(ManifestUrl, 20000, true)))
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Update manifest request failed");
            // ContentLength is -1 when the server omits it, so the read loop below enforces the
            // same limit.
            if (response.ContentLength > 64 * 1024) throw new InvalidDataException("Update manifest too large");
            string json;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                StringBuilder builder = new StringBuilder();
                char[] buffer = new char[4096];
                int read;
                while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // The limit counts decoded characters, and it throws before the builder grows
                    // past 64 Ki characters.
                    if (builder.Length + read > 64 * 1024) throw new InvalidDataException("Update manifest too large");
                    builder.Append(buffer, 0, read);
                }
                json = builder.ToString();
            }
            Info info = ParseManifest(json);
            return ParseVersion(info.Version) > ParseVersion(CurrentVersion()) ? info : null;
        }
    }

    /// <summary>
    /// Fails a read that stalls for 45 seconds. Disposing the stream unblocks the pending read,
    /// which is then awaited so its exception is observed.
    /// </summary>
    private static async Task<int> ReadChunk(Stream input, byte[] buffer)
    {
        Task<int> read = input.ReadAsync(buffer, 0, buffer.Length);
        Task timeout = Task.Delay(TimeSpan.FromSeconds(45));
        if (await Task.WhenAny(read, timeout) == read) return await read;
        try { input.Dispose(); } catch { }
        try { await read; } catch { }
        throw new TimeoutException("Installer download stalled");
    }

    public static async Task<string> Download(Info info, Action<string, double> progress)
    {
        Validate(info);
        // This is checked again here because a caller may pass an Info that Check did not filter.
        if (ParseVersion(info.Version) <= ParseVersion(CurrentVersion())) throw new InvalidDataException("Update is not newer");
        await DownloadGate.WaitAsync();
        try
        {
            // Runtime detection happens inside the gate, immediately before the package is chosen.
            Info selected = SelectPackage(info, RuntimeAvailable());
            Log.Write("官网更新下载：" + (selected == info ? "完整包" : "轻量包") + "，bytes=" + selected.Size);
            string directory = Path.Combine(Log.DataDir, "updates");
            string downloaded = await DownloadFile(selected, directory, progress,
                url => CreateRequest(url, 45000, false), Task.Delay);
            // The runtime is checked again after the lightweight download. If it is gone by then,
            // the full installer is fetched as well and its path returned.
            if (selected != info && !RuntimeAvailable())
            {
                Log.Write("WebView2 不再可用，改用完整安装包");
                downloaded = await DownloadFile(info, directory, progress,
                    url => CreateRequest(url, 45000, false), Task.Delay);
            }
            return downloaded;
        }
        finally { DownloadGate.Release(); }
    }

    private static bool MatchesFile(string path, Info info)
    {
        // The length check comes first so that files of the wrong size are never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != info.Size) return false;
        using (FileStream fs = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant() == info.Sha256;
    }

    private static void DeleteIfPresent(string path) { if (File.Exists(path)) File.Delete(path); }

    /// <summary>
    /// Deletes earlier installers and partial downloads, but only files whose names match the known
    /// patterns. It keeps the current target files and skips any file it cannot delete.
    /// </summary>
    private static void CleanOldDownloads(string directory, string finalPath, string tempPath)
    {
        foreach (string path in Directory.GetFiles(directory, "Deskland-*"))
        {
            if (path == finalPath || path == tempPath) continue;
            string name = Path.GetFileName(path);
            if (!Regex.IsMatch(name, @"^Deskland-\d+\.\d+\.\d+(?:-[0-9a-f]{64})?-Setup\.exe(?:\.[0-9a-f]{32})?(?:\.download)?$")) continue;
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static bool Transient(Exception ex)
    {
        WebException web = ex as WebException;
        if (web != null)
        {
            HttpWebResponse response = web.Response as HttpWebResponse;
            if (response != null)
            {
                int code = (int)response.StatusCode;
                // Retries only 408, 429 and 5xx responses. Statuses such as 403 or 404 fail at
                // once.
                return code == 408 || code == 429 || code >= 500;
            }
            return web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectFailure ||
                web.Status == WebExceptionStatus.ConnectionClosed || web.Status == WebExceptionStatus.ReceiveFailure ||
                web.Status == WebExceptionStatus.SendFailure || web.Status == WebExceptionStatus.NameResolutionFailure ||
                web.Status == WebExceptionStatus.KeepAliveFailure;
        }
        // EndOfStreamException from a short download is an IOException, so it counts as transient
        // and the resume path handles it.
        return ex is TimeoutException || ex is IOException;
    }

    /// <summary>
    /// Takes the request factory and delay as parameters; Download passes CreateRequest with a
    /// 45-second timeout and Task.Delay.
    /// </summary>
    internal static async Task<string> DownloadFile(
        Info info, string directory, Action<string, double> progress,
        Func<string, HttpWebRequest> createRequest, Func<int, Task> delay)
    {
        Validate(info);
        Directory.CreateDirectory(directory);
        string sha = info.Sha256;
        // The name includes the checksum, so two different builds labelled with the same version
        // never reuse each other's file.
        string finalPath = Path.Combine(directory, "Deskland-" + info.Version + "-" + sha + "-Setup.exe");
        string tempPath = finalPath + ".download";
        CleanOldDownloads(directory, finalPath, tempPath);
        // A finished file that already matches is returned without any network access.
        if (await Task.Run(() => MatchesFile(finalPath, info)))
        {
            DeleteIfPresent(tempPath);
            if (progress != null) progress("downloading", 1.0);
            return finalPath;
        }
        DeleteIfPresent(finalPath);
        // A validation failure allows exactly one fresh restart. A second one ends the loop.
        bool identityRetried = false;
        // Makes up to four attempts. The waits between them are 1, 2 and 4 seconds, because
        // attempt 3 always returns or throws before any wait.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            bool validationFailure = false;
            try
            {
                long existing = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;
                // A partial file larger than the expected size is discarded. One of exactly the
                // expected size skips the request and goes straight to the hash check.
                if (existing > info.Size) { DeleteIfPresent(tempPath); existing = 0; }
                if (existing < info.Size)
                {
                    HttpWebRequest request = createRequest(info.Url);
                    if (existing > 0) request.AddRange(existing);
                    using (HttpWebResponse response = await GetResponse(request))
                    {
                        // A 200 response means the server ignored the range, so the file is
                        // rewritten from zero using FileMode.Create.
                        if (response.StatusCode == HttpStatusCode.OK) existing = 0;
                        else if (response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            // With 1000 bytes kept of a 5000-byte installer, the server must
                            // answer exactly "bytes 1000-4999/5000".
                            string expectedRange = string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", existing, info.Size - 1, info.Size);
                            if (response.Headers[HttpResponseHeader.ContentRange] != expectedRange) throw new InvalidDataException("Incorrect download range");
                        }
                        else throw new InvalidDataException("Unexpected installer response");
                        // A ContentLength of -1 means the length is unknown and skips this check.
                        // The loop still caps the total.
                        if (response.ContentLength >= 0 && response.ContentLength != info.Size - existing) throw new InvalidDataException("Installer size mismatch");
                        using (Stream input = response.GetResponseStream())
                        using (FileStream output = new FileStream(tempPath, existing == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true))
                        {
                            byte[] buffer = new byte[131072];
                            long totalRead = existing;
                            double lastReported = (double)totalRead / info.Size;
                            if (progress != null) progress("downloading", lastReported);
                            int read;
                            while ((read = await ReadChunk(input, buffer)) > 0)
                            {
                                totalRead += read;
                                if (totalRead > info.Size) throw new InvalidDataException("Installer is too large");
                                await output.WriteAsync(buffer, 0, read);
                                double now = (double)totalRead / info.Size;
                                // Progress is reported in steps of at least one percent and stays
                                // below 1. The value 1.0 is reported only after the checksum
                                // passes.
                                if (progress != null && now >= lastReported + 0.01 && now < 1)
                                {
                                    lastReported = now;
                                    progress("downloading", now);
                                }
                            }
                            if (totalRead != info.Size) throw new EndOfStreamException("Incomplete installer download");
                        }
                    }
                }
                // Hashing runs on the thread pool. A mismatch counts as a validation failure,
                // which deletes the partial file.
                if (!await Task.Run(() => MatchesFile(tempPath, info))) throw new InvalidDataException("Installer checksum mismatch");
                File.Move(tempPath, finalPath);
                if (progress != null) progress("downloading", 1.0);
                return finalPath;
            }
            catch (Exception ex)
            {
                WebException web = ex as WebException;
                HttpWebResponse webResponse = web == null ? null : web.Response as HttpWebResponse;
                string statusCode = webResponse == null ? null : NetworkDiagnostics.HttpStatus((int)webResponse.StatusCode);
                // A 416 response is treated like invalid data, since the kept partial file no
                // longer fits the server's copy.
                validationFailure = ex is InvalidDataException ||
                    (webResponse != null && webResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable);
                bool retryable = validationFailure ? !identityRetried : Transient(ex);
                if (webResponse != null) webResponse.Dispose();
                if (validationFailure)
                {
                    // Removing the temporary file makes the retry start at byte zero instead of
                    // resuming bad data.
                    DeleteIfPresent(tempPath);
                    identityRetried = true;
                }
                // Validation failures become Failure("download_invalid"). HTTP errors become a
                // Failure carrying their status code. Anything else is rethrown unchanged.
                if (!retryable || attempt == 3)
                {
                    if (validationFailure) throw new Failure("download_invalid", ex.Message, ex);
                    if (statusCode != null) throw new Failure(statusCode, ex.Message, ex);
                    throw;
                }
                // Transient failures keep the temporary file, so the next attempt resumes from its
                // current length.
                Log.Write("官网更新下载重试 " + (attempt + 1) + "/3；保留有效下载进度；原因=" + ex.GetType().Name);
            }
            // Waits 1000, 2000, then 4000 ms after attempts 0, 1 and 2.
            await delay(1000 << attempt);
        }
        throw new IOException("Installer download did not complete");
    }
}
