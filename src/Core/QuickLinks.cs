/*
 * Stores up to three quick links as a JSON array of name/url objects in one settings value, and
 * turns them back into card slots, card text and browser launches. Parse and Save both pass every
 * URL through TryNormalize, so stored and loaded values share one canonical form. LoadThree pads
 * Parse's output to exactly three slots for the card row, Label and Glyph derive the card text
 * from a slot, and Open normalizes again before launching, so only http or https reaches the
 * shell.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ObviZo.Core;

/// <summary>
/// 快捷链接：聊天窗口里的三格卡片。每格一个网址，点按把网页打开。
/// 网址存在 settings 的 quick_links 键下。
/// </summary>
public static class QuickLinks
{
    /// <summary>最多保存并显示三个链接。</summary>
    public const int Max = 3;

    /// <summary>存一组链接的 settings 键；值为 JSON 数组。</summary>
    public const string SettingKey = "quick_links";

    /// <summary>
    /// 解析存储值：成功解析出的链接名连同规范化网址，空值返回空数组。丢弃无法判定
    /// 为网址的条目；读回时再规范化一遍。
    /// </summary>
    public static IReadOnlyList<Slot> Parse(string? json)
    {
        var list = new List<Slot>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // The cap counts kept entries, not array items, so entries skipped for a bad URL
                // don't use up a place.
                if (list.Count >= Max) break;
                string name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                string url = item.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                if (!TryNormalize(url, out string normalized)) continue;
                list.Add(new Slot(name.Trim(), normalized));
            }
        }
        catch (JsonException) { }
        // Also reached after malformed JSON, which throws inside JsonDocument.Parse before any
        // entry is added, so that case returns an empty list.
        return list;
    }

    /// <summary>三个槽：有链接的在前，其余补空槽；外层无需判断不足三项。</summary>
    public static Slot[] LoadThree(string? json)
    {
        var saved = Parse(json);
        var result = new Slot[Max];
        for (int i = 0; i < Max; i++)
            result[i] = i < saved.Count ? saved[i] : new Slot("", "");
        return result;
    }

    /// <summary>
    /// 把槽位编码为存储 JSON。最多取三个，无效网址的槽不写入。
    /// </summary>
    public static string Save(IEnumerable<Slot> slots)
    {
        var list = new List<object>();
        foreach (var s in slots)
        {
            // The limit counts written entries, so invalid slots earlier in the input don't
            // shorten the output.
            if (list.Count >= Max) break;
            if (!TryNormalize(s.Url, out string normalized)) continue;
            // The property names match the keys Parse reads back, and a null Name is stored as an
            // empty string.
            list.Add(new { name = (s.Name ?? "").Trim(), url = normalized });
        }
        // An empty or all-invalid input serializes to an empty JSON array.
        return JsonSerializer.Serialize(list);
    }

    /// <summary>
    /// 校验并规范化：非 http(s) 或无法判定为网址的值为非法。无协议的主机名自动
    /// 补成 https；其余无效值不入库。
    /// </summary>
    public static bool TryNormalize(string? raw, out string url)
    {
        url = "";
        string text = (raw ?? "").Trim();
        if (text.Length == 0) return false;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        if (string.IsNullOrWhiteSpace(uri.Host)) return false;
        // AbsoluteUri is the canonical form, so normalizing an already stored value gives the same
        // string back.
        url = uri.AbsoluteUri;
        return true;
    }

    /// <summary>卡片上展示的文字：有快捷名用名字，否则退回主机名。</summary>
    public static string Label(Slot slot, int maxChars = 8)
    {
        string name = (slot.Name ?? "").Trim();
        if (name.Length > 0) return DeskEvents.Clip(name, maxChars);
        if (!Uri.TryCreate(slot.Url, UriKind.Absolute, out var uri))
            return DeskEvents.Clip(slot.Url, maxChars);
        string host = uri.Host;
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            host = host[4..];
        return DeskEvents.Clip(host, maxChars);
    }

    /// <summary>
    /// 卡片的字标：取标签首字。名字有效时就是名字首字，无名字时是主机名首字；
    /// 标签为空时返回兜底字。
    /// </summary>
    public static string Glyph(Slot slot)
    {
        string label = Label(slot);
        // label[..1] takes one UTF-16 char, and the fallback glyph is used only when Label returns
        // an empty string.
        return label.Length > 0 ? label[..1] : "链";
    }

    /// <summary>调系统浏览器打开。无效网址返回 false。</summary>
    public static bool Open(string? url)
    {
        if (!TryNormalize(url, out string normalized)) return false;
        try
        {
            // UseShellExecute hands the URL to the OS default handler, and a launch failure of any
            // kind yields false instead of throwing.
            Process.Start(new ProcessStartInfo(normalized) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>一个槽位。名字可为空，显示时由主机名代替。</summary>
    public readonly record struct Slot(string Name, string Url);
}
