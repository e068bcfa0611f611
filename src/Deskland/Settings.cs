/*
 * Stores user preferences in settings.json in the same data folder as the log. Load overlays the
 * values found in the file onto the static defaults, skipping keys of the wrong type. Save writes
 * every field back along with a version number. Params holds a dictionary for each theme, and For
 * creates one on demand and returns it live. Errors in either direction are logged and never
 * thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

internal static class Settings
{
    static readonly string FilePath = Path.Combine(Log.DataDir, "settings.json");
    public static string Theme = "beach";
    public static string Lang = "auto";        // auto = 跟随系统
    public static string UiTheme = "auto";     // auto / light / dark
    public static bool Play;
    public static bool DesktopCompatibility;
    public static Dictionary<string, Dictionary<string, object>> Params =
        new Dictionary<string, Dictionary<string, object>>();

    public static void Load()
    {
        try
        {
            // With no file, every field keeps its default and nothing is logged.
            if (!File.Exists(FilePath)) return;
            Dictionary<string, object> d = Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>;
            if (d == null) return;
            object v;
            if (d.TryGetValue("theme", out v) && v is string) Theme = (string)v;
            if (d.TryGetValue("lang", out v) && v is string) Lang = (string)v;
            // Any uiTheme other than auto, light or dark is ignored.
            if (d.TryGetValue("uiTheme", out v) && v is string && ((string)v == "auto" || (string)v == "light" || (string)v == "dark")) UiTheme = (string)v;
            if (d.TryGetValue("play", out v) && v is bool) Play = (bool)v;
            if (d.TryGetValue("desktopCompatibility", out v) && v is bool) DesktopCompatibility = (bool)v;
            // Entries are merged into Params, and non-object values are skipped. Themes already in
            // Params but absent from the file stay.
            if (d.TryGetValue("params", out v) && v is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v)
                {
                    Dictionary<string, object> m = kv.Value as Dictionary<string, object>;
                    if (m != null) Params[kv.Key] = m;
                }
            Log.Write("已读取设置：主题 " + Theme);
        }
        catch (Exception e) { Log.Write("读取设置失败（将使用默认值）：" + e.Message); }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Log.DataDir);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(FilePath, Json.Stringify(Json.Obj(
                "version", 1,
                "theme", Theme,
                "lang", Lang,
                "uiTheme", UiTheme,
                "play", Play,
                "desktopCompatibility", DesktopCompatibility,
                "params", Params)), new UTF8Encoding(false));
        }
        catch (Exception e) { Log.Write("保存设置失败：" + e.Message); }
    }

    public static Dictionary<string, object> For(string theme)
    {
        Dictionary<string, object> d;
        // The returned dictionary is the one stored in Params, so changes to it are written by the
        // next Save.
        if (!Params.TryGetValue(theme, out d)) Params[theme] = d = new Dictionary<string, object>();
        return d;
    }
}
