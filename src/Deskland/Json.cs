/*
 * Wraps one shared JavaScriptSerializer with a 4 MiB length limit; JSON objects parse into
 * Dictionary<string, object>.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal static class Json
{
    static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 4194304 };
    public static object Parse(string s) { return S.DeserializeObject(s); }
    public static string Stringify(object o) { return S.Serialize(o); }

    public static Dictionary<string, object> Obj(params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        // A later duplicate key overwrites an earlier one. A non-string key throws
        // InvalidCastException.
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }
}
