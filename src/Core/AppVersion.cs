/*
 * Returns the assembly's informational version without build metadata, for example "1.2.3+abc"
 * becomes "1.2.3", or "" when the attribute is absent.
 */
using System.Reflection;

namespace ObviZo.Core;

/// <summary>
/// 发布版本号取自程序集的 InformationalVersion（去掉 + 之后的构建元数据）。
/// </summary>
public static class AppVersion
{
    public static string Informational()
    {
        var v = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "";
        var plus = v.IndexOf('+');
        return plus < 0 ? v.Trim() : v[..plus];
    }
}
