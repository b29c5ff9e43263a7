/*
 * Maps sticker tags written by the model, either a canonical id such as "happy" or a Chinese alias
 * such as "开心", onto a fixed catalogue, and normalizes "[STICKER:tag]" markers in chat bubbles.
 * Resolve is the shared lookup: TryParse, Isolate and Accept all rely on it, so unknown tags are
 * dropped, never guessed. Accept filters one turn's bubbles, and a process-wide last-used table
 * guarded by a lock enforces a per-sticker cooldown across calls. Mix swaps a mood id for a
 * variant from its pool, and FileName turns an id into an image file. Suggest guesses a mood from
 * keywords unless the text looks like help.
 */
using System.Text.RegularExpressions;

namespace ObviZo.Core;

/// <summary>
/// 小满每次说话之后，由模型自己挑一张最贴合这句心情的贴图丢在最后一条消息里。
/// </summary>
public static class XiaomanStickers
{
    /// <summary>同一张贴图两次出场最近的间隔。</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(4);

    /// <summary>
    /// The lazy capture sits between optional whitespace, so "[sticker: happy ]" captures "happy";
    /// the tag can never contain ']'.
    /// </summary>
    private static readonly Regex Marker = new(
        @"\[STICKER:\s*([^\]]+?)\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Aliases are matched exactly, and case-sensitively, by Resolve; Id is matched ignoring case.
    /// </summary>
    private readonly record struct Item(string Id, string File, string[] Aliases);

    /// <summary>
    /// Resolve and FileName scan this array in order and return the first hit. The id "mad" maps to
    /// fox-mad.png, and entries with empty alias arrays can only be reached by their id.
    /// </summary>
    private static readonly Item[] Items =
    {
        new("miss", "miss.png", new[] { "想你", "想妳" }),
        new("happy", "happy.png", new[] { "开心", "開心" }),
        new("worry", "worry.png", new[] { "担心", "擔心" }),
        new("sleepy", "sleepy.png", new[] { "困" }),
        new("pout", "pout.png", new[] { "委屈" }),
        new("curious", "curious.png", new[] { "好奇" }),
        new("tail", "tail.png", new[] { "摇尾巴", "搖尾巴" }),
        new("plush", "plush.png", new[] { "抱毛绒球", "抱毛絨球" }),
        new("cat-happy", "cat-happy.png", Array.Empty<string>()),
        new("cat-curious", "cat-curious.png", Array.Empty<string>()),
        new("cat-worry", "cat-worry.png", Array.Empty<string>()),
        new("cat-sleepy", "cat-sleepy.png", Array.Empty<string>()),
        new("cat-pout", "cat-pout.png", Array.Empty<string>()),
        new("cat-miss", "cat-miss.png", Array.Empty<string>()),
        new("cat-paw", "cat-paw.png", Array.Empty<string>()),
        new("cat-loaf", "cat-loaf.png", Array.Empty<string>()),
        new("fox-wink", "fox-wink.png", Array.Empty<string>()),
        new("fox-heart", "fox-heart.png", Array.Empty<string>()),
        new("fox-shy", "fox-shy.png", Array.Empty<string>()),
        new("fox-blep", "fox-blep.png", Array.Empty<string>()),
        new("fox-sparkle", "fox-sparkle.png", Array.Empty<string>()),
        new("fox-hug", "fox-hug.png", Array.Empty<string>()),
        new("mad", "fox-mad.png", new[] { "生气", "生氣", "气死", "氣死" }),
        new("fox-hmph", "fox-hmph.png", Array.Empty<string>()),
        new("fox-puff", "fox-puff.png", Array.Empty<string>()),
        new("fox-glare", "fox-glare.png", Array.Empty<string>()),
    };

    /// <summary>
    /// 表情 ↔ 分组：只改<b>选哪一张</b>，不做脸部合成叠加。
    /// </summary>
    private static readonly Dictionary<string, string[]> Pools = BuildPools();

    /// <summary>
    /// The dictionary ignores case. Each Add stores the same array instance under both the mood id
    /// and its cat id, so "happy" and "cat-happy" draw from one pool. Fox ids are never keys, so
    /// Mix leaves them unchanged.
    /// </summary>
    private static Dictionary<string, string[]> BuildPools()
    {
        var p = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // 成对的意思：同表情两种装扮（小狐手绘 / 像素猫），两边都指向同一个池。
        void Add(string mood, string cat, string[] pool) { p[mood] = pool; p[cat] = pool; }

        Add("happy", "cat-happy", new[] { "happy", "fox-wink", "fox-heart", "fox-blep", "fox-sparkle", "cat-happy" });
        Add("tail", "cat-paw", new[] { "tail", "fox-wink", "fox-blep", "cat-paw" });
        Add("plush", "cat-loaf", new[] { "plush", "fox-hug", "fox-heart", "cat-loaf" });
        Add("miss", "cat-miss", new[] { "miss", "fox-shy", "fox-hug", "cat-miss" });
        Add("curious", "cat-curious", new[] { "curious", "fox-sparkle", "cat-curious" });
        Add("worry", "cat-worry", new[] { "worry", "cat-worry" });
        Add("sleepy", "cat-sleepy", new[] { "sleepy", "cat-sleepy" });
        Add("pout", "cat-pout", new[] { "pout", "cat-pout" });
        // mad 是独立家族，不加入 Add：只留手绘狐狸生气的那几张。
        p["mad"] = new[] { "mad", "fox-hmph", "fox-puff", "fox-glare" };
        return p;
    }

    /// <summary>按 <paramref name="roll"/> 在同表情的池里选一张；没有池就原样返回。</summary>
    public static string Mix(string id, int roll)
    {
        // Ids without a pool, such as "fox-wink", and unknown ids come back exactly as passed.
        if (!Pools.TryGetValue(id, out var pool) || pool.Length == 0) return id;
        // The uint casts keep negative rolls in range: roll -1 becomes 4294967295, and 4294967295
        // % 6 = 3 selects "fox-blep" from the happy pool.
        return pool[(int)((uint)roll % (uint)pool.Length)];
    }

    /// <summary>按 canonical id 查文件名；大小写不敏感，不认识返回 null。</summary>
    public static string? FileName(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        foreach (var x in Items)
            if (string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) return x.File;
        return null;
    }

    /// <summary>canonical id（大小写不敏感）或中文别名 → canonical id。不认识返回 null（别擅自兜底贴错图）。</summary>
    public static string? Resolve(string? tag)
    {
        // Trimming lets " 开心 " resolve, while a null or blank tag returns null.
        var t = (tag ?? "").Trim();
        if (t.Length == 0) return null;
        foreach (var x in Items)
        {
            // The first item whose id or alias matches wins, so "生氣" yields "mad".
            if (string.Equals(x.Id, t, StringComparison.OrdinalIgnoreCase)) return x.Id;
            foreach (var a in x.Aliases)
                if (string.Equals(a, t, StringComparison.Ordinal)) return x.Id;
        }
        return null;
    }

    /// <summary>整条消息正好是「[STICKER:id]」一条（允许两侧空白），且 id 认识。</summary>
    public static bool IsMarker(string? text) => TryParse(text, out _);

    /// <summary>整条只有标记，且 id 认识；成功时给出 canonical id。</summary>
    public static bool TryParse(string? text, out string id)
    {
        id = "";
        var t = (text ?? "").Trim();
        var m = Marker.Match(t);
        // Requiring the match length to equal the trimmed length forces the marker to span the
        // whole text, so "好呀[STICKER:happy]" fails.
        if (!m.Success || m.Length != t.Length) return false;
        // A well-formed marker with an unknown tag still fails, leaving id as "".
        var resolved = Resolve(m.Groups[1].Value);
        if (resolved is null) return false;
        id = resolved;
        return true;
    }

    /// <summary>把气泡正文里夹带的 [STICKER:xxx] 拆成单独一行的规范标记；id 解不出来的直接扔掉。</summary>
    public static string Isolate(string text) => Marker.Replace(text, m =>
    {
        // "好呀[STICKER:开心]" becomes "好呀\n[STICKER:happy]\n"; unresolvable markers are removed, and
        // the text on either side is joined.
        var id = Resolve(m.Groups[1].Value);
        if (id is not null) return "\n[STICKER:" + id + "]\n";
        return "";
    });

    /// <summary>
    /// 一轮里最多一张：本轮已经用过的再出现就挤掉，冷却期内的同一张也挤掉；其余贴图改写成规范的 [STICKER:id]，
    /// 普通气泡去掉两侧空白、空的丢掉。测试可传 <paramref name="recent"/> 独立字典，只有全局表才清理一小时前的记录。
    /// </summary>
    public static IReadOnlyList<string> Accept(IReadOnlyList<string> bubbles,
        DateTime? now = null, Dictionary<string, DateTime>? recent = null)
    {
        var clock = now ?? DateTime.UtcNow;
        // Stale entries are pruned only from the shared table, never from a dictionary supplied by
        // the caller.
        var global = recent is null;
        var usedAt = recent ?? LastUsed;
        var kept = new List<string>();
        var shownThisTurn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The lock also covers a caller-supplied dictionary, since reads and writes both happen
        // inside it.
        lock (Gate)
        {
            foreach (var b in bubbles)
            {
                // Non-marker bubbles keep their order, are trimmed, and are dropped if blank.
                if (!TryParse(b, out var id))
                {
                    if (!string.IsNullOrWhiteSpace(b)) kept.Add(b.Trim());
                    continue;
                }
                // A repeated id within the same call is dropped; the first occurrence is kept.
                if (!shownThisTurn.Add(id)) continue;
                // If a sticker was accepted at 10:00, it is rejected until exactly 10:04. Rejected
                // stickers do not refresh their timestamp.
                if (usedAt.TryGetValue(id, out var last) && clock - last < Cooldown) continue;
                usedAt[id] = clock;
                kept.Add("[STICKER:" + id + "]");
            }
            if (global)
            {
                // Entries older than an hour cannot block anything under the 4-minute cooldown.
                // ToList snapshots the keys because removing from a dictionary while enumerating
                // it throws.
                var cutoff = clock - TimeSpan.FromHours(1);
                foreach (var stale in usedAt.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                    usedAt.Remove(stale);
            }
        }
        return kept;
    }

    /// <summary>
    /// 按关键词给本轮气泡猜一个表情；已带标记、像是在帮忙（加粗数字或列表）、或没有命中关键词时返回 null。
    /// </summary>
    public static string? Suggest(IReadOnlyList<string>? bubbles)
    {
        if (bubbles is null || bubbles.Count == 0) return null;
        // If the model already placed a marker, no mood is guessed.
        foreach (var b in bubbles) if (IsMarker(b)) return null;
        if (LooksLikeHelp(bubbles)) return null;
        var text = string.Join("\n", bubbles);
        // Moods is checked in array order, so "晚安，好久不见" yields "miss" before "sleepy" is reached.
        foreach (var (mood, words) in Moods)
            foreach (var w in words)
                if (text.Contains(w, StringComparison.Ordinal)) return mood;
        // This fallback runs only after every Moods word has failed: "好困" gives "sleepy", "有点困难"
        // gives null, and "困了，哈哈" already returned "happy" above.
        if (text.Contains('困') && !text.Contains("困难", StringComparison.Ordinal)) return "sleepy";
        return null;
    }

    /// <summary>
    /// The two checks are independent. The "**" and the digit need not be adjacent, and list lines
    /// are counted across all bubbles together.
    /// </summary>
    private static bool LooksLikeHelp(IReadOnlyList<string> bubbles)
    {
        var listLines = 0;
        foreach (var b in bubbles)
        {
            if (b.Contains("**", StringComparison.Ordinal) && b.Any(char.IsDigit)) return true;
            foreach (var raw in b.Split('\n'))
                if (ChatMarkup.LooksLikeList(raw.Trim())) listLines++;
        }
        // A single list-like line is not enough to count as help.
        return listLines >= 2;
    }

    /// <summary>
    /// 各语言写进 system prompt 的那一段贴图说明。
    /// </summary>
    public static string PromptLine(string locale) => I18n.Normalize(locale) switch
    {
        "en" =>
            "Stickers: in company, add one last bubble that is exactly one of [STICKER:miss], [STICKER:happy], " +
            "[STICKER:worry], [STICKER:sleepy], [STICKER:pout], [STICKER:mad], [STICKER:curious], [STICKER:tail], " +
            "[STICKER:plush]. Pick the feeling she is actually in. Nothing else in that bubble. " +
            "Do not describe the picture. Skip stickers on help, steps, and numbers.",
        "zh-Hant" =>
            "表情：陪伴時在最後另起一條，整條只寫一個標記，選最貼近這句心情的：" +
            "[STICKER:想你]、[STICKER:開心]、[STICKER:擔心]、[STICKER:困]、[STICKER:委屈]、[STICKER:生氣]、[STICKER:好奇]、[STICKER:搖尾巴]、[STICKER:抱毛絨球]。" +
            "不要描述畫面。幫忙、步驟、報數字時不要寫。一次一張。",
        _ =>
            "表情：陪伴时在最后另起一条，整条只写一个标记，选最贴近这句心情的：" +
            "[STICKER:想你]、[STICKER:开心]、[STICKER:担心]、[STICKER:困]、[STICKER:委屈]、[STICKER:生气]、[STICKER:好奇]、[STICKER:摇尾巴]、[STICKER:抱毛绒球]。" +
            "不要描述画面。帮忙、步骤、报数字时不要写。一次一张。"
    };

    /// <summary>
    /// Serializes Accept's reads and writes of LastUsed or of the caller's dictionary.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the last accepted time per canonical id. The default comparer is fine here because
    /// Accept only stores ids returned by Resolve.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastUsed = new();

    /// <summary>
    /// 关键词 → 表情，顺序即优先级：想念 &gt; 困 &gt; 担心 &gt; 生气 &gt; 委屈 &gt; 开心 &gt; 好奇 &gt; 尾巴 &gt; 毛绒球。
    /// </summary>
    private static readonly (string Mood, string[] Words)[] Moods =
    {
        ("miss", new[] { "想你", "想妳", "好久不见", "好久不見" }),
        ("sleepy", new[] { "晚安", "睡觉", "睡覺", "打哈欠" }),
        ("worry", new[] { "担心", "擔心", "害怕", "吓", "嚇", "紧张", "緊張", "喉咙", "喉嚨" }),
        ("mad", new[] { "生气", "生氣", "气死", "氣死", "讨厌", "討厭", "烦死", "煩死", "哼", "假装生气", "假裝生氣" }),
        ("pout", new[] { "委屈", "不许", "不許", "胆子", "膽子" }),
        ("happy", new[] { "开心", "開心", "嘿嘿", "哈哈", "笑" }),
        ("curious", new[] { "好奇", "秘密" }),
        ("tail", new[] { "尾巴" }),
        ("plush", new[] { "毛绒", "毛絨" }),
    };
}
