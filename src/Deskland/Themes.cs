/*
 * Looks themes up by id in the themes.json manifest of the page folder, reading and parsing the
 * file again on every query. Find returns the matching theme object or null; Allowed decides from
 * its optional product entry whether the theme may be used, and PageFor returns its page file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// 主题清单（页面目录下的 themes.json）：每个主题的页面，以及需要购买的商品。
internal static class Themes
{
    static Dictionary<string, object> Find(string pageDir, string id)
    {
        try
        {
            Dictionary<string, object> doc = Json.Parse(File.ReadAllText(Path.Combine(pageDir, "themes.json"), Encoding.UTF8)) as Dictionary<string, object>;
            object list;
            if (doc != null && doc.TryGetValue("themes", out list) && list is object[])
                foreach (object item in (object[])list)
                {
                    Dictionary<string, object> theme = item as Dictionary<string, object>;
                    object value;
                    // A non-string id never matches, and the first theme with the id wins.
                    if (theme != null && theme.TryGetValue("id", out value) && value as string == id) return theme;
                }
        }
        catch (Exception e) { Log.Write("读取主题清单失败：" + e.Message); }
        return null;
    }

    // 未知主题不可用；有商品的主题要已购买。
    public static bool Allowed(string pageDir, string id, Func<string, bool> owns)
    {
        Dictionary<string, object> theme = id == null ? null : Find(pageDir, id);
        if (theme == null) return false;
        object product;
        // No product entry or a null product means free; a string product asks owns, and any other
        // JSON type gives false. Example: product "pack" with owns returning false gives false.
        return !theme.TryGetValue("product", out product) || product == null || (product is string && owns((string)product));
    }

    public static string PageFor(string pageDir, string id)
    {
        Dictionary<string, object> theme = id == null ? null : Find(pageDir, id);
        object page;
        return theme != null && theme.TryGetValue("page", out page) ? page as string : null;
    }
}
