using System.Reflection;

// 构建时写进程序集的配置（同名的构建属性或环境变量）；运行时不可更改。
internal static class AuthBuildConfig
{
    public static string Value(string name, string fallback)
    {
        foreach (AssemblyMetadataAttribute item in typeof(AuthBuildConfig).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            if (item.Key == name && !string.IsNullOrWhiteSpace(item.Value)) return item.Value.Trim();
        return fallback;
    }
}
