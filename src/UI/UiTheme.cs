/*
 * Chooses the paper UI font from a fixed catalog of families, limited to those installed on the
 * machine, and publishes the choice. Apply resolves an id to a catalog entry and stores it in
 * Current and CurrentId. It then writes the font to the AppFont application resource and to every
 * open window. LetterBody picks a separate family for letter text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;

namespace ObviZo.UI;

/// <summary>纸面UI字体预设：按目录挑选已安装的字体，并刷新到应用资源与已打开窗口。</summary>
public static class UiTheme
{
    // key 是稳定标识；family 是字体名；label 是单选的显示名
    public static readonly (string key, string family, string label)[] Catalog =
    {
        ("harmony", "HarmonyOS Sans SC", "HarmonyOS Sans"),
        ("noto",    "Noto Sans SC",      "Noto Sans"),
        ("yahei",   "Microsoft YaHei UI", "微软雅黑"),
        ("dengxian","DengXian",           "等线"),
        ("jhenghei","Microsoft JhengHei UI","微软正黑"),
        ("segoe",   "Segoe UI",           "Segoe UI"),
    };

    private static bool IsInstalled(string family)
    {
        // Matches the family's Source or any of its localized names, ignoring case, so a family
        // listed under another language's name still counts; every call scans the full system font
        // list.
        foreach (var ff in Fonts.SystemFontFamilies)
        {
            if (string.Equals(ff.Source, family, System.StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var kv in ff.FamilyNames)
                if (string.Equals(kv.Value, family, System.StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        return false;
    }

    /// <summary>当前纸面字体（全局可读）。</summary>
    public static FontFamily Current { get; private set; } = new("Microsoft YaHei UI");
    public static string CurrentId { get; private set; } = "yahei";

    /// <summary>已安装的预设（按目录序）。</summary>
    public static IEnumerable<(string key, string family, string label)> Installed()
        => Catalog.Where(f => IsInstalled(f.family));

    /// <summary>字母体（手记）专用：楷体/仿宋按优先序取第一种已安装的，都没有则用当前字体。</summary>
    public static FontFamily LetterBody()
    {
        foreach (var f in new[] { "KaiTi", "STKaiti", "FangSong", "STFangsong" })
            if (IsInstalled(f))
                return new FontFamily(f);
        return Current;
    }

    /// <summary>缺省字体：HarmonyOS 存在则 HarmonyOS，否则 Noto Sans SC，再 yahei。</summary>
    public static string FallbackId()
        => IsInstalled("HarmonyOS Sans SC") ? "harmony"
         : IsInstalled("Noto Sans SC") ? "noto"
         : "yahei";

    public static void Apply(string? id)
    {
        var installed = Installed().ToList();
        if (installed.Count == 0)
        {
            CurrentId = "yahei";
            Current = new FontFamily("Microsoft YaHei UI");
        }
        else
        {
            // Fallback order is the requested id, then FallbackId, then the first installed
            // catalog entry; a default tuple has a null key, which is how a miss is detected.
            // Example: "segoe" requested but absent, with neither harmony nor noto installed,
            // makes FallbackId "yahei". If that is missing too, installed[0], say "dengxian", is
            // used.
            var pick = installed.FirstOrDefault(f => f.key == id);
            if (pick.key == null) pick = installed.FirstOrDefault(f => f.key == FallbackId());
            if (pick.key == null) pick = installed[0];
            CurrentId = pick.key;
            Current = new FontFamily(pick.family);
        }

        var app = Application.Current;
        // Without a running Application, only the static properties change.
        if (app == null) return;

        // 动态资源：{DynamicResource AppFont} 绑定随之刷新；已打开的窗口再显式补刷一次字体。
        app.Resources["AppFont"] = Current;
        foreach (var w in app.Windows)
            if (w is Window win)
                win.FontFamily = Current;
    }
}
