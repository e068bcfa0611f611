/*
 * Resolves the interface language and looks up translated strings. Load has to run before T: it
 * takes the saved setting if it is a supported code, or otherwise the code detected from the
 * system culture. It then reads the "host" table from pageDir/i18n/<code>.json for zh-CN, en and
 * the chosen language. T searches the current table, then en, then zh-CN, and falls back to the
 * key itself. It then fills {name} placeholders from name/value pairs.
 */
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

internal static class I18n
{
    public static readonly string[] Supported = new string[] { "zh-CN", "en", "ru", "es", "pt-BR", "fr", "de", "ja", "ko" };
    public static string Code = "zh-CN";     // 当前界面语言（见 Load）
    public static string Sys = "en";        // 系统语言的识别结果（见 FromCulture）
    static Dictionary<string, object> cur, en, zh;

    // 系统语言 → 支持的语言码。不支持的中文变体进 zh-CN，其余兜底 en。
    public static string FromCulture(CultureInfo c)
    {
        string n = c.Name.ToLowerInvariant(), two = c.TwoLetterISOLanguageName;
        // Only zh cultures count here; Hant script or a TW, HK or MO region marks them as
        // traditional.
        bool traditional = n.StartsWith("zh") && (n.Contains("hant") || n.EndsWith("-tw") || n.EndsWith("-hk") || n.EndsWith("-mo"));
        // pt-PT and every other pt culture map to pt-BR. A traditional Chinese culture gives
        // zh-TW, which is not in Supported, so it ends up as zh-CN on the last line.
        string lang = n.StartsWith("zh") ? (traditional ? "zh-TW" : "zh-CN") : (two == "pt" ? "pt-BR" : two);
        if (System.Array.IndexOf(Supported, lang) >= 0) return lang;
        return n.StartsWith("zh") ? "zh-CN" : "en";
    }

    public static void Load(string pageDir, string setting)
    {
        Sys = FromCulture(CultureInfo.CurrentUICulture);
        // A setting of "auto", or any other unlisted value, falls back to the system language.
        Code = System.Array.IndexOf(Supported, setting) >= 0 ? setting : Sys;
        zh = Read(pageDir, "zh-CN");
        en = Read(pageDir, "en");
        // The zh-CN and en tables are reused here rather than read a second time.
        cur = Code == "zh-CN" ? zh : (Code == "en" ? en : Read(pageDir, Code));
        Log.Write("界面语言：" + Code + "（设置：" + setting + "，系统：" + Sys + "）");
    }

    static Dictionary<string, object> Read(string pageDir, string code)
    {
        try
        {
            string path = Path.Combine(Path.Combine(pageDir, "i18n"), code + ".json");
            Dictionary<string, object> doc = Json.Parse(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            object host;
            // A missing file, bad JSON or a missing "host" object yields null, and T skips null
            // tables.
            return doc != null && doc.TryGetValue("host", out host) ? host as Dictionary<string, object> : null;
        }
        catch (System.Exception e) { Log.Write("读取语言文件失败（" + code + "）：" + e.Message); return null; }
    }

    public static string T(string key, params string[] kv)
    {
        object v = null;
        bool found = (cur != null && cur.TryGetValue(key, out v)) || (en != null && en.TryGetValue(key, out v)) || (zh != null && zh.TryGetValue(key, out v));
        // A key whose value is not a string returns the key itself.
        string s = found ? (v as string ?? key) : key;
        // The arguments are read in pairs, and a trailing odd item is ignored. For example, T(k,
        // "n", "3") turns "{n} items" into "3 items".
        for (int i = 0; i + 1 < kv.Length; i += 2) s = s.Replace("{" + kv[i] + "}", kv[i + 1]);
        return s;
    }
}
