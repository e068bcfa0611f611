/*
 * Verifies signed entitlement snapshots and keeps the last accepted one in a JSON cache file under
 * the data directory. Each payload must name this machine's device id, which is a hash of the
 * registry MachineGuid, or of a random hex id kept in a file when that value is missing. Verify
 * checks the envelope fields, then the payload's version, device, account, times and products, and
 * only then the ECDSA P-256 signature. Save stores the original envelope with the email through a
 * temporary file, and TryLoad reads it back and verifies it again. Failures surface as
 * EntitlementException carrying a short code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal sealed class EntitlementSnapshot {
    public string AccountId;
    public string[] Products;
    public DateTimeOffset RefreshAfter;
    public DateTimeOffset ExpiresAt;
    public Dictionary<string, object> Raw;
}

internal sealed class EntitlementException : Exception {
    /// <summary>
    /// The code is also passed as the exception message, so the message and Code always match.
    /// </summary>
    public readonly string Code;

    public EntitlementException(string code)
        : base(code) {
        Code = code;
    }
}

internal sealed class EntitlementStore {
    private static readonly string CachePath = Path.Combine(Log.DataDir, "auth-entitlements.json");
    private readonly string publicKey = AuthBuildConfig.Value("DESKLAND_AUTH_PUBLIC_KEY", "MFkwEwUTScDIkt8AUGCIOgPXwv7FBReCQbYTki-sbzMiqOx4e12H-Rx6dckuPOsaSppzMYgZBwmGB6v1VD2qiu81rhrfKPadKxdj48w6I_kds4Lr15op_pzUEV");
    /// <summary>
    /// An empty or whitespace value turns off the keyId comparison in Verify.
    /// </summary>
    private readonly string expectedKeyId = AuthBuildConfig.Value("DESKLAND_AUTH_KEY_ID", "2026-10");
    private static string deviceId;

    public static string DeviceId {
        get {
            // Only a successful computation is cached, so a failure here leaves the field null and
            // the next read tries again.
            if (deviceId != null) return deviceId;
            string source = null;
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    source = key == null ? null : key.GetValue("MachineGuid") as string;
            } catch { }
            if (string.IsNullOrWhiteSpace(source)) {
                string path = Path.Combine(Log.DataDir, "auth-device-id.dat");
                try {
                    Directory.CreateDirectory(Log.DataDir);
                    if (!File.Exists(path)) {
                        try {
                            // CreateNew fails when the file already exists, so a concurrent
                            // writer's id is never overwritten; that IOException is ignored at the
                            // next check when the file is there.
                            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                                byte[] bytes = Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"));
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        } catch (IOException) {
                            if (!File.Exists(path)) throw;
                        }
                    }
                    source = File.ReadAllText(path, Encoding.ASCII).Trim();
                    // The file must hold exactly 32 lowercase hex characters, which the "N" Guid
                    // format produces; any other content ends as device_identity_unavailable.
                    if (!Regex.IsMatch(source, "\\A[0-9a-f]{32}\\z")) throw new IOException("Invalid device identity");
                } catch { throw new EntitlementException("device_identity_unavailable"); }
            }
            using (SHA256 sha = SHA256.Create()) {
                // Trimming and lowercasing make the hash independent of the MachineGuid's case;
                // the 32-byte digest becomes 64 lowercase hex characters once BitConverter's
                // dashes are removed.
                byte[] input = Encoding.UTF8.GetBytes("Deskland device v1\n" + source.Trim().ToLowerInvariant());
                deviceId = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            }
            return deviceId;
        }
    }

    public bool TryLoad(out EntitlementSnapshot snapshot, out string email) {
        snapshot = null;
        email = null;
        try {
            if (!File.Exists(CachePath)) return false;
            Dictionary<string, object> root = Json.Parse(File.ReadAllText(CachePath, Encoding.UTF8)) as Dictionary<string, object>;
            object rawSnapshot;
            object rawEmail;
            // Both keys must be present; a cache lacking either is treated as corrupt.
            if (root == null || !root.TryGetValue("snapshot", out rawSnapshot) || !root.TryGetValue("email", out rawEmail))
                throw new EntitlementException("invalid_response");
            Dictionary<string, object> snapshotObject = rawSnapshot as Dictionary<string, object>;
            email = rawEmail as string;
            if (snapshotObject == null || string.IsNullOrWhiteSpace(email)) throw new EntitlementException("invalid_response");
            // A null expected account accepts any account, but expiry and device are still
            // checked, so an expired cache fails here and is deleted.
            snapshot = Verify(snapshotObject, null);
            return true;
        } catch (Exception exception) {
            EntitlementException known = exception as EntitlementException;
            Log.Write("读取离线权限缓存失败：" + (known == null ? "invalid_response" : known.Code));
            // The cache is deleted on every failure except a missing public key, which leaves the
            // file in place.
            if (known == null || known.Code != "signature_key_not_configured") Clear();
            snapshot = null;
            email = null;
            return false;
        }
    }

    public EntitlementSnapshot Verify(Dictionary<string, object> snapshot, string expectedAccountId) {
        string payload = Value(snapshot, "payload");
        string signature = Value(snapshot, "signature");
        string algorithm = Value(snapshot, "algorithm");
        string keyId = Value(snapshot, "keyId");
        // The algorithm must match this exact string; the keyId only has to be non-blank before
        // the check below.
        if (payload == null || signature == null || algorithm != "ECDSA_P256_SHA256" || string.IsNullOrWhiteSpace(keyId))
            throw new EntitlementException("invalid_response");
        if (!string.IsNullOrWhiteSpace(expectedKeyId) && keyId != expectedKeyId)
            throw new EntitlementException("untrusted_signing_key");

        Dictionary<string, object> data = Json.Parse(payload) as Dictionary<string, object>;
        if (data == null) throw new EntitlementException("invalid_response");
        object version;
        // The version must be present as an int equal to 2; any other type or number is rejected.
        if (!data.TryGetValue("version", out version) || !(version is int) || (int)version != 2) throw new EntitlementException("invalid_response");
        // Reading DeviceId can itself throw device_identity_unavailable.
        if (Value(data, "deviceId") != DeviceId) throw new EntitlementException("device_mismatch");
        string accountId = Value(data, "accountId");
        if (string.IsNullOrWhiteSpace(accountId) || (expectedAccountId != null && accountId != expectedAccountId)) throw new EntitlementException("invalid_response");
        DateTimeOffset issuedAt = Date(data, "issuedAt");
        DateTimeOffset refreshAfter = Date(data, "refreshAfter");
        DateTimeOffset expiresAt = Date(data, "expiresAt");
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Expiry is checked before the other time rules, so an expired snapshot reports
        // snapshot_expired rather than invalid_response.
        if (expiresAt <= now) throw new EntitlementException("snapshot_expired");
        // issuedAt may be at most five minutes ahead of the local clock: with now at 12:00, 12:04
        // passes and 12:06 fails.
        if (issuedAt > now.AddMinutes(5) || refreshAfter < issuedAt || expiresAt <= issuedAt) throw new EntitlementException("invalid_response");
        object rawProducts;
        // A string is rejected explicitly because a string is also an IEnumerable of characters.
        if (!data.TryGetValue("products", out rawProducts) || !(rawProducts is System.Collections.IEnumerable) || rawProducts is string) throw new EntitlementException("invalid_response");
        List<string> products = new List<string>();
        foreach (object value in (System.Collections.IEnumerable)rawProducts) {
            string product = value as string;
            // Accepts "play", "vol1" and "vol12" but not "vol0" or "vol01"; duplicates are dropped
            // in first-seen order, and an empty list is allowed.
            if (product == null || !Regex.IsMatch(product, "^(vol[1-9][0-9]*|play)$")) throw new EntitlementException("invalid_response");
            if (!products.Contains(product)) products.Add(product);
        }
        // The signature covers the exact payload text, so Raw keeps the original envelope rather
        // than a re-serialized copy.
        VerifySignature(publicKey, payload, signature);
        return new EntitlementSnapshot {
            AccountId = accountId,
            Products = products.ToArray(),
            RefreshAfter = refreshAfter,
            ExpiresAt = expiresAt,
            Raw = snapshot
        };
    }

    internal static void VerifySignature(string publicKey, string payload, string signature) {
        // TryLoad uses this code to keep the cache instead of clearing it.
        if (string.IsNullOrWhiteSpace(publicKey)) throw new EntitlementException("signature_key_not_configured");
        byte[] publicSpki = Decode(publicKey);
        byte[] rawSignature = Decode(signature);
        byte[] prefix = {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce,
            0x3d, 0x02, 0x01, 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d,
            0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        };
        // The key must be 91 bytes, the 27-byte prefix plus two 32-byte coordinates, and the
        // signature 64 bytes, two 32-byte halves rather than DER.
        if (publicSpki.Length != 91 || rawSignature.Length != 64) throw new EntitlementException("invalid_signature");
        for (int i = 0; i < prefix.Length; i++)
            if (publicSpki[i] != prefix[i]) throw new EntitlementException("invalid_signature");
        // Layout is a 4-byte magic, a 4-byte little-endian coordinate length of 32, then the 64
        // coordinate bytes, 72 bytes in all.
        byte[] blob = new byte[72];
        blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31; // ECS1
        blob[4] = 0x20; // 32-byte P-256 coordinates
        // Copies key bytes 27 through 90, the coordinates that follow the prefix.
        Buffer.BlockCopy(publicSpki, prefix.Length, blob, 8, 64);
        try {
            using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ecdsa = new ECDsaCng(key))
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                if (!ecdsa.VerifyHash(hash, rawSignature)) throw new EntitlementException("invalid_signature");
            }
        } catch (EntitlementException) { throw; } catch (Exception exception) {
            Log.Write("权限签名验签失败：" + exception.GetType().Name);
            throw new EntitlementException("invalid_signature");
        }
    }

    public void Save(EntitlementSnapshot snapshot, string email) {
        // Writing to a temporary file first means a failed write does not damage the existing
        // cache.
        string temporary = CachePath + ".tmp";
        try {
            Directory.CreateDirectory(Log.DataDir);
            File.WriteAllText(temporary, Json.Stringify(Json.Obj("email", email, "snapshot", snapshot.Raw)), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save uses Move; errors are
            // logged, not thrown.
            if (File.Exists(CachePath)) File.Replace(temporary, CachePath, null);
            else File.Move(temporary, CachePath);
        } catch (Exception exception) {
            Log.Write("保存离线权限缓存失败：" + exception.Message);
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    public void Clear() {
        // Each delete runs on its own and ignores errors, so a locked cache file does not stop the
        // temporary file's removal.
        try { if (File.Exists(CachePath)) File.Delete(CachePath); } catch { }
        try { if (File.Exists(CachePath + ".tmp")) File.Delete(CachePath + ".tmp"); } catch { }
    }

    private static DateTimeOffset Date(Dictionary<string, object> data, string key) {
        string value = Value(data, key);
        DateTimeOffset parsed;
        // A missing, non-string or unparseable date becomes invalid_response.
        if (value == null || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) throw new EntitlementException("invalid_response");
        return parsed;
    }
    private static string Value(Dictionary<string, object> data, string key) {
        object value;
        // A value that is not a string returns null, the same as a missing key.
        return data != null && data.TryGetValue(key, out value) ? value as string : null;
    }
    private static byte[] Decode(string value) {
        try {
            // Converts base64url to standard base64 and restores padding: an 86-character
            // signature gets "==" and decodes to 64 bytes, while a length of 1 mod 4 cannot be
            // valid.
            string encoded = value.Trim().Replace('-', '+').Replace('_', '/');
            switch (encoded.Length % 4) {
                case 2: encoded += "=="; break;
                case 3: encoded += "="; break;
                case 1: throw new FormatException();
            }
            return Convert.FromBase64String(encoded);
        } catch { throw new EntitlementException("invalid_signature"); }
    }
}
