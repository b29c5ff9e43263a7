/*
 * Decides whether a proactive chat nudge may go out now and builds the prompt text for it. Decide
 * applies a daily cap and a cooldown to a stored date, count and last-send time, and returns the
 * updated values in a Decision, so each call can start from the previous result. BusyBlocks
 * reports which kinds stay silent while activity is high. Cue picks a language and wraps a
 * kind-specific instruction in fixed framing. Hint shortens the reply bubbles to a caption.
 */
using System.Globalization;

namespace ObviZo.Core;

/// <summary>The nudge policy.</summary>
public static class ChatNudge
{
    /// <summary>
    /// Decide takes at most four nudges per calendar day, and two takes must be at least 45 minutes
    /// apart.
    /// </summary>
    public const int DailyCap = 4;
    public static readonly TimeSpan Gap = TimeSpan.FromMinutes(45);

    /// <summary>繁忙时，想念、问候与未完成事项的提醒都不开口。</summary>
    public static bool BusyBlocks(ChatNudgeKind kind, double activity) =>
        activity > DeskAiReact.BusyActivity && kind is ChatNudgeKind.Miss or ChatNudgeKind.Greet or ChatNudgeKind.Overdue;

    /// <summary>
    /// Take says whether to nudge now. Date, Count and LastIso are the state for the next Decide
    /// call, and they are returned even when Take is false so that a day rollover is kept.
    /// </summary>
    public readonly record struct Decision(bool Take, string Date, int Count, string LastIso);

    /// <summary>日内配额与冷却的决定。换天即复原；封顶或冷却中则不取。</summary>
    public static Decision Decide(
        string? storedDate, int count, string? lastIso, DateTime now, bool blocked)
    {
        // Days are compared as invariant yyyy-MM-dd strings of now. A different or null stored
        // date resets the count and clears the last time, so the cap restarts each day.
        var date = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!string.Equals(storedDate, date, StringComparison.Ordinal))
        {
            count = 0;
            lastIso = null;
        }

        // Being blocked and being capped both refuse without changing the count. A null last time
        // comes back as an empty string.
        if (blocked || count >= DailyCap)
            return new Decision(false, date, count, lastIso ?? "");

        // Cooldown example: a last send 40 minutes ago gives 40 < 45, so no nudge. At 50 minutes
        // it passes. A timestamp that does not parse skips this check.
        if (!string.IsNullOrEmpty(lastIso) &&
            DateTime.TryParse(lastIso, null, DateTimeStyles.RoundtripKind, out var last) &&
            now - last < Gap)
            return new Decision(false, date, count, lastIso);

        // Taking raises the count and stamps now in round-trip form, which the RoundtripKind parse
        // above reads back. A count of 3 becomes 4, and the next call then stops at the cap.
        return new Decision(true, date, count + 1, now.ToString("o"));
    }

    public const string DateKey = "chat_nudge_date";
    public const string CountKey = "chat_nudge_count";
    public const string LastKey = "chat_nudge_last";

    /// <summary>按种类与时段区分的键。</summary>
    public static string SlotKey(ChatNudgeKind kind, string detail) =>
        kind switch
        {
            ChatNudgeKind.Greet => $"chat_nudge_slot:greet:{detail}",
            ChatNudgeKind.Overdue => "chat_nudge_slot:overdue",
            ChatNudgeKind.Return => "chat_nudge_slot:return",
            _ => ""
        };

    /// <summary>写进系统提示的提示句：要她此刻开口说什么。</summary>
    public static string Cue(ChatNudgeKind kind, string detail, string? locale = null)
    {
        // A null locale falls back to the current language. After normalising, only en and zh-Hant
        // get their own text, and any other value gets the simplified Chinese cue.
        var lang = I18n.Normalize(locale ?? I18n.Language);
        if (lang == "en")
            return CueEn(kind, detail);
        if (lang == "zh-Hant")
            return CueHant(kind, detail);
        return CueHans(kind, detail);
    }

    private static string CueHans(ChatNudgeKind kind, string detail)
    {
        // Greet uses the night line only when detail is exactly "night". Return and Overdue append
        // the trimmed detail only when it is not blank. Kinds not listed get a generic line.
        // CueHant and CueEn mirror this structure, so keep all three in step.
        var tail = kind switch
        {
            ChatNudgeKind.Miss => "用户离开很久才回来。你有点想他，轻轻问一句，不要盘问。",
            ChatNudgeKind.Rest => "用户已经连续忙了很久。心疼他，让他歇一下，不要列任务。",
            ChatNudgeKind.Greet => detail == "night"
                ? "夜里了。按钟点道晚安，短一点，可以说想他。"
                : "早上了。按钟点打招呼，短一点。",
            ChatNudgeKind.Return => "你出门游历刚回来，想跟他说话。" +
                                    (string.IsNullOrWhiteSpace(detail) ? "" : $"去的地方是{detail.Trim()}。"),
            ChatNudgeKind.Overdue => "今日里还有一件没做完的事" +
                                     (string.IsNullOrWhiteSpace(detail) ? "。" : $"：{detail.Trim()}。") +
                                    "轻轻问一句，不要念清单。",
            _ => "你想先开口说一句。",
        };

        // The tail sits between a header saying this is not a user message and a rule that limits
        // the reply to one to three short lines.
        return
            "【此刻你要先开口】\n" +
            "这不是用户发来的话。不要复述这段说明，不要说自己是程序。\n" +
            $"{tail}\n" +
            "用 1 到 3 条短句。可以另起一条，只写一个表情标记。语言跟上面的语言锁定一致。不要列点。";
    }

    private static string CueHant(ChatNudgeKind kind, string detail)
    {
        var tail = kind switch
        {
            ChatNudgeKind.Miss => "使用者離開很久才回來。你有點想他，輕輕問一句，不要盤問。",
            ChatNudgeKind.Rest => "使用者已經連續忙了很久。心疼他，讓他歇一下，不要列任務。",
            ChatNudgeKind.Greet => detail == "night"
                ? "夜裡了。按鐘點道晚安，短一點，可以說想他。"
                : "早上了。按鐘點打招呼，短一點。",
            ChatNudgeKind.Return => "你出門遊歷剛回來，想跟他說話。" +
                                    (string.IsNullOrWhiteSpace(detail) ? "" : $"去的地方是{detail.Trim()}。"),
            ChatNudgeKind.Overdue => "今日裡還有一件沒做完的事" +
                                     (string.IsNullOrWhiteSpace(detail) ? "。" : $"：{detail.Trim()}。") +
                                    "輕輕問一句，不要念清單。",
            _ => "你想先開口說一句。",
        };

        return
            "【此刻你要先開口】\n" +
            "這不是使用者發來的話。不要複述這段說明，不要說自己是程式。\n" +
            $"{tail}\n" +
            "用 1 到 3 條短句。可以另起一條，只寫一個表情標記。語言跟上面的語言鎖定一致。不要列點。";
    }

    private static string CueEn(ChatNudgeKind kind, string detail)
    {
        var tail = kind switch
        {
            ChatNudgeKind.Miss => "They were gone a long time and just came back. You missed them a little. Ask softly. Do not interrogate.",
            ChatNudgeKind.Rest => "They have been busy for a long stretch. Care about them. Ask them to rest. Do not list tasks.",
            ChatNudgeKind.Greet => detail == "night"
                ? "It is night. Say good night by the hour. Keep it short. Missing them is fine."
                : "It is morning. Greet them by the hour. Keep it short.",
            ChatNudgeKind.Return => "You just came back from a journey and want to talk." +
                                    (string.IsNullOrWhiteSpace(detail) ? "" : $" The place was {detail.Trim()}."),
            ChatNudgeKind.Overdue => "There is still one unfinished thing on Today" +
                                     (string.IsNullOrWhiteSpace(detail) ? "." : $": {detail.Trim()}.") +
                                     " Ask softly. Do not recite the whole list.",
            _ => "You want to speak first.",
        };

        return
            "[Speak first]\n" +
            "This is not a message from the user. Do not restate these instructions. Do not say you are a program.\n" +
            $"{tail}\n" +
            "Use 1 to 3 short lines. One extra line may be only an emoji marker. Match the language lock above. No bullet list.";
    }

    /// <summary>条目旁的小字摘要。</summary>
    public static string Hint(IReadOnlyList<string> bubbles, string? locale = null)
    {
        // The first bubble that is neither a sticker marker nor blank after trimming becomes the
        // hint.
        foreach (var b in bubbles)
        {
            if (XiaomanStickers.IsMarker(b)) continue;
            var t = (b ?? "").Trim();
            if (t.Length == 0) continue;
            // A 25-character bubble shows its first 18 characters plus an ellipsis.
            return t.Length > 18 ? t[..18] + "…" : t;
        }

        // With no usable bubble, including an empty list, the result is a localized fallback
        // string.
        return I18n.TFor(locale ?? I18n.Language, "nudge.hint_fallback");
    }
}
