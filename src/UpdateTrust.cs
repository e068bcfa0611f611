using System.Collections.Generic;
using System.IO;

// 官网更新清单的签名：与权限快照相同的格式（payload、signature、algorithm、keyId），密钥在构建时写入。
internal static class UpdateTrust
{
    private static readonly string PublicKey = AuthBuildConfig.Value("DESKLAND_UPDATE_PUBLIC_KEY", "");
    private static readonly string KeyId = AuthBuildConfig.Value("DESKLAND_UPDATE_KEY_ID", "");

    public static Dictionary<string, object> VerifyManifest(string json)
    {
        Dictionary<string, object> signed = Json.Parse(json) as Dictionary<string, object>;
        object payload, signature, algorithm, keyId;
        if (signed == null || !signed.TryGetValue("payload", out payload) || !(payload is string) ||
            !signed.TryGetValue("signature", out signature) || !(signature is string) ||
            !signed.TryGetValue("algorithm", out algorithm) || algorithm as string != "ECDSA_P256_SHA256" ||
            !signed.TryGetValue("keyId", out keyId) || !(keyId is string) || (KeyId != "" && (string)keyId != KeyId))
            throw new InvalidDataException("Unsigned update manifest");
        // The signature covers the payload string exactly as sent, so it is checked before that
        // string is parsed.
        EntitlementStore.VerifySignature(PublicKey, (string)payload, (string)signature);
        // Gives null when the payload is not a JSON object.
        return Json.Parse((string)payload) as Dictionary<string, object>;
    }
}
