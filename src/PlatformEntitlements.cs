/*
 * Looks up local-platform purchases for the Microsoft Store and Steam, reads the allowed product
 * names from environment JSON, and keeps an encrypted per-user cache of verified product lists.
 * Product names must look like "vol" plus a number, or "play". An invalid entry in a map or a
 * cached list throws the whole result away instead of keeping part of it. The cache is checked
 * against a format version and the platform name before its products are trusted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal sealed class PlatformException : Exception {
    /// <summary>
    /// Code is also passed as the exception message; the code here only raises "invalid_response".
    /// </summary>
    public readonly string Code;
    public PlatformException(string code) : base(code) { Code = code; }
}

internal interface IMicrosoftStore {
    Task<string> GetCollectionsId(string serviceTicket, string accountId);
}

internal interface ISteamPlatform {
    Task<SteamAuthTicket> GetAuthTicket();
}

internal interface ILocalPlatform {
    string Id { get; }
    Task<LocalPlatformResult> Check();
}

internal sealed class DefaultMicrosoftStore : IMicrosoftStore {
    public Task<string> GetCollectionsId(string serviceTicket, string accountId) {
        return MicrosoftStoreClient.GetCollectionsId(serviceTicket, accountId);
    }
}

internal sealed class LocalPlatformResult {
    public bool Verified;
    public string[] Products;
    /// <summary>
    /// A null product list becomes an empty array, so callers can loop without a null check.
    /// </summary>
    public LocalPlatformResult(bool verified, string[] products) { Verified = verified; Products = products ?? new string[0]; }
}

internal sealed class DefaultLocalPlatform : ILocalPlatform {
    public string Id { get; private set; }
    public DefaultLocalPlatform() { Id = "website"; }
    public Task<LocalPlatformResult> Check() {
        // Development builds and the "website" id report unverified with no products; any other id
        // picks the Microsoft client for "microsoft" and Steam for the rest.
        if (AuthClient.DevelopmentBuild || Id == "website") return Task.FromResult(new LocalPlatformResult(false, new string[0]));
        return Id == "microsoft" ? MicrosoftStoreClient.GetLocalEntitlements() : SteamClient.GetLocalEntitlements();
    }
}

internal static class PlatformProducts {
    internal static Dictionary<string, string> Microsoft() {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are compared without regard to case; a key longer than 128 characters or an invalid
        // product value empties the whole map.
        foreach (var item in Read("DESKLAND_MICROSOFT_PRODUCTS")) {
            string value = item.Value as string;
            if (item.Key.Length > 128 || !ValidProduct(value)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            result[item.Key] = value;
        }
        return result;
    }
    internal static Dictionary<uint, string> Steam() {
        Dictionary<uint, string> result = new Dictionary<uint, string>();
        // Here JSON keys are product names and values are app IDs, so {"vol1": 12345} gives 12345
        // → "vol1"; a zero ID, a bad name or a failed conversion empties the map.
        foreach (var item in Read("DESKLAND_STEAM_DLC_APPS")) {
            try {
                uint appId = Convert.ToUInt32(item.Value, CultureInfo.InvariantCulture);
                if (appId == 0 || !ValidProduct(item.Key)) return new Dictionary<uint, string>();
                result[appId] = item.Key;
            } catch { return new Dictionary<uint, string>(); }
        }
        return result;
    }
    private static Dictionary<string, object> Read(string variable) {
        string raw = Environment.GetEnvironmentVariable(variable);
        // A missing or blank variable, JSON that is not an object, or a parse error all give an
        // empty dictionary; only the parse error is logged.
        if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, object>();
        try { return Json.Parse(raw) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        catch { Log.Write("本地平台商品配置无效：" + variable); return new Dictionary<string, object>(); }
    }
    /// <summary>
    /// For example "vol1", "vol12" and "play" pass, but "vol0", "vol01" and "Vol1" fail, since the
    /// first digit must be 1–9 and the match is case-sensitive.
    /// </summary>
    internal static bool ValidProduct(string product) { return product != null && Regex.IsMatch(product, "^(vol[1-9][0-9]*|play)$"); }
}

internal sealed class LocalEntitlementStore {
    private static readonly string CachePath = System.IO.Path.Combine(Log.DataDir, "platform-entitlements.dat");
    public string[] TryLoad(string platform) {
        try {
            if (!System.IO.File.Exists(CachePath)) return new string[0];
            // The file holds base64 text of UTF-8 JSON protected with DPAPI for the current
            // Windows user.
            byte[] encrypted = Convert.FromBase64String(System.IO.File.ReadAllText(CachePath, Encoding.ASCII).Trim());
            string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
            Dictionary<string, object> data = Json.Parse(json) as Dictionary<string, object>;
            object version, p, products;
            // The version must be the int 1, the platform must match, and products must be an
            // enumerable that is not a string.
            if (data == null || !data.TryGetValue("version", out version) || !(version is int) || (int)version != 1
                || !data.TryGetValue("platform", out p) || p as string != platform
                || !data.TryGetValue("products", out products) || !(products is System.Collections.IEnumerable) || products is string)
                throw new PlatformException("invalid_response");
            List<string> result = new List<string>();
            // Items that are not strings become null, and ValidateProducts rejects null.
            foreach (object item in (System.Collections.IEnumerable)products) result.Add(item as string);
            return ValidateProducts(result);
        } catch { Clear(); return new string[0]; }
    }
    public void Save(string platform, string[] products) {
        string temporary = CachePath + ".tmp";
        try {
            System.IO.Directory.CreateDirectory(Log.DataDir);
            string json = Json.Stringify(Json.Obj("version", 1, "platform", platform, "products", products, "verifiedAt", DateTimeOffset.UtcNow.ToString("O")));
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            System.IO.File.WriteAllText(temporary, Convert.ToBase64String(encrypted), new UTF8Encoding(false));
            // The temp file is written first, so the cache is swapped whole: Replace when a cache
            // exists, Move when none does.
            if (System.IO.File.Exists(CachePath)) System.IO.File.Replace(temporary, CachePath, null);
            else System.IO.File.Move(temporary, CachePath);
        } catch (Exception exception) {
            Log.Write("保存平台购买缓存失败：" + exception.GetType().Name);
            // Only the exception type name is logged, and any leftover temp file is deleted.
            try { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); } catch { }
        }
    }
    public static string[] ValidateProducts(IEnumerable<string> values) {
        List<string> products = new List<string>();
        foreach (string value in values) {
            // Duplicates are dropped and order is kept; once 64 distinct products are held, any
            // further value throws, even a duplicate.
            if (!PlatformProducts.ValidProduct(value) || products.Count >= 64) throw new PlatformException("invalid_response");
            if (!products.Contains(value)) products.Add(value);
        }
        return products.ToArray();
    }
    private void Clear() {
        try { if (System.IO.File.Exists(CachePath)) System.IO.File.Delete(CachePath); } catch { }
        try { if (System.IO.File.Exists(CachePath + ".tmp")) System.IO.File.Delete(CachePath + ".tmp"); } catch { }
    }
}

internal sealed class StoreUpdateInfo {
    public string Version;
    public StoreUpdateInfo(string version) { Version = version; }
}

internal sealed class StoreUpdateResult {
    public string State;
    public StoreUpdateResult(string state) { State = state; }
}
