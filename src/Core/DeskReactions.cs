/*
 * Turns desk events (notes, tasks, overdue reminders, travel, the end of hide-and-seek) into words
 * for the fox character Xiaoman. DeskEvents.Line returns a finished line for the bubble.
 * DeskAiReact instead builds a user cue and a system-prompt tail for an AI model, then cleans the
 * model's reply with TrimReply. Both classes share the event-type constants and the keyword checks
 * in DeskEvents, so text that names Xiaoman is treated as spoken to her rather than as an errand.
 * Language is resolved from an explicit locale or I18n.Language: "en" and "zh-Hant" get their own
 * text, and every other value falls through to Simplified Chinese. The pacing helpers TryBegin and
 * ShouldStayQuiet keep no state of their own; the caller holds the timestamps and counters and
 * passes them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ObviZo.Core.DeskEvents;

namespace ObviZo.Core;

/// <summary>桌面事件 → 小满说的一句话。纯函数：App 层负责把哪些事件接进来。
/// 简体中文下，提到小满的便签/任务用写死的台词，其余按当前语言从 I18n 取。</summary>
public static class DeskEvents
{
    /// <summary>
    /// Event-type keys. Both the switch in Line and the switches in DeskActionCue match on these
    /// exact strings, so changing a value changes which branch a given type reaches.
    /// </summary>
    public const string NoteCreated = "note_created";
    public const string NoteDeleted = "note_deleted";
    public const string TaskAdded = "task_added";
    public const string TaskDone = "task_done";
    public const string TaskOverdue = "task_overdue";
    public const string TravelDepart = "travel_depart";
    public const string TravelReturn = "travel_return";

    /// <summary>截一小段放进对白里：压成一行，超过上限就截断并补省略号。</summary>
    public static string Clip(string? text, int max = 10)
    {
        // Trim runs first, so leading and trailing line breaks are dropped; inner CR is removed
        // and each inner LF becomes a space. For example, "  买菜\r\n拿快递 " becomes "买菜 拿快递", which
        // is six characters. A null input gives "".
        var normalized = (text ?? "").Trim().Replace("\r", "").Replace("\n", " ");
        // Length is counted in UTF-16 units. With the default max of 10, a 12-unit text returns
        // its first 10 units plus "…", 11 in total; a 10-unit text comes back unchanged.
        if (normalized.Length <= max) { return normalized; }
        return normalized.Substring(0, max) + "…";
    }

    /// <summary>
    /// True when the text contains any of the listed name forms, or "Xiaoman" in any letter case.
    /// Null or empty text gives false.
    /// </summary>
    public static bool AboutXiaoman(string? text)
    {
        var body = text ?? "";
        return body.Contains("小满")
            || body.Contains("狐小满")
            || body.Contains("小滿")
            || body.Contains("Xiaoman", StringComparison.OrdinalIgnoreCase);
    }

    public static bool LooksLikeTease(string? text)
    {
        // A rude word only counts when Xiaoman is also named. Matching is by plain substring, so a
        // single character such as "损" matches wherever it appears; for example, "小满是笨狐狸" returns
        // true.
        if (!AboutXiaoman(text)) { return false; }
        var body = text ?? "";
        return body.Contains("傻", StringComparison.Ordinal)
            || body.Contains("笨", StringComparison.Ordinal)
            || body.Contains("蠢", StringComparison.Ordinal)
            || body.Contains("呆", StringComparison.Ordinal)
            || body.Contains("丑", StringComparison.Ordinal)
            || body.Contains("讨厌", StringComparison.Ordinal)
            || body.Contains("白痴", StringComparison.Ordinal)
            || body.Contains("没用", StringComparison.Ordinal)
            || body.Contains("骂", StringComparison.Ordinal)
            || body.Contains("损", StringComparison.Ordinal)
            || body.Contains("坏狐狸", StringComparison.Ordinal)
            || body.Contains("笨狐狸", StringComparison.Ordinal);
    }

    public static bool LooksLikePraise(string? text)
    {
        // Praise words are gated on the name in the same way. One text can match both the tease
        // and the praise lists; Line checks tease first, so tease wins.
        if (!AboutXiaoman(text)) { return false; }
        var body = text ?? "";
        return body.Contains("可爱", StringComparison.Ordinal)
            || body.Contains("乖", StringComparison.Ordinal)
            || body.Contains("好看", StringComparison.Ordinal)
            || body.Contains("漂亮", StringComparison.Ordinal)
            || body.Contains("喜欢", StringComparison.Ordinal)
            || body.Contains("爱", StringComparison.Ordinal)
            || body.Contains("棒", StringComparison.Ordinal)
            || body.Contains("聪明", StringComparison.Ordinal)
            || body.Contains("温柔", StringComparison.Ordinal)
            || body.Contains("萌", StringComparison.Ordinal)
            || body.Contains("香", StringComparison.Ordinal)
            || body.Contains("好狐", StringComparison.Ordinal);
    }

    /// <summary>detail = 便签/任务正文，截一小段嵌进台词。
    /// 键化的台词按当前语言取（读取时翻译，切语言即变）。</summary>
    public static string Line(string type, string? detail = null)
    {
        // Only the clipped 10-character bit is quoted, but all three checks read the full detail.
        // A name that appears after the tenth character still selects the Xiaoman branches.
        var bit = Clip(detail);
        var aboutMe = AboutXiaoman(detail);
        var tease = LooksLikeTease(detail);
        var praise = LooksLikePraise(detail);
        // The fixed Chinese lines apply only under Simplified Chinese. Other languages use I18n.T
        // keys, with the clipped text passed as the "bit" placeholder.
        var zh = I18n.IsSimplified(I18n.Language);
        // TaskDone cases are tried top to bottom: tease, praise, mention, then a non-empty bit,
        // then the empty key. For example, "小满好可爱" under Simplified Chinese gets the praise line.
        // An unknown type yields "".
        return type switch
        {
            NoteCreated =>
                zh && aboutMe && bit.Length > 0
                    ? "「" + bit + "」…小满看见了。"
                    : (bit.Length > 0 ? I18n.T("desk.note_created", ("bit", bit)) : I18n.T("desk.note_created_empty")),
            NoteDeleted => I18n.T("desk.note_deleted"),
            TaskAdded =>
                zh && aboutMe && bit.Length > 0
                    ? "「" + bit + "」…小满听见了。"
                    : (bit.Length > 0 ? I18n.T("desk.task_added", ("bit", bit)) : I18n.T("desk.task_added_empty")),
            TaskDone when zh && tease =>
                "哼。小满才不记这种。",
            TaskDone when zh && praise =>
                "勾掉啦？小满…还想再看一遍。",
            TaskDone when zh && aboutMe =>
                "小满听见了。",
            TaskDone when bit.Length > 0 =>
                I18n.T("desk.task_done", ("bit", bit)),
            TaskDone => I18n.T("desk.task_done_empty"),
            TaskOverdue => bit.Length > 0 ? I18n.T("desk.task_overdue", ("bit", bit)) : I18n.T("desk.task_overdue_empty"),
            TravelDepart => I18n.T("desk.travel_depart"),
            TravelReturn => I18n.T("desk.travel_return"),
            _ => ""
        };
    }
}

/// <summary>桌面事件 → 小满的主动关心：拼给 AI 的 cue 和系统提示，并管开口的节奏。
/// 提示按用户当前语言；cue 是数据不是发话人。</summary>
public static class DeskAiReact
{
    public const string SettingKey = "ai_desk_react";

    /// <summary>AI 回复落屏前的最大字数。</summary>
    public const int MaxReplyChars = 80;

    /// <summary>同一句/同一事件的冷却：一旦开口就等。</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(90);

    /// <summary>
    /// A shorter gap than Cooldown, which callers can pass as TryBegin's gap.
    /// </summary>
    public static readonly TimeSpan MentionCooldown = TimeSpan.FromSeconds(20);

    /// <summary>fire-and-forget 可能连续开口 → 须时间闸；缺省沿用 <see cref="Cooldown"/>。</summary>
    public static bool TryBegin(ref DateTime lastStarted, DateTime now, bool inflight, TimeSpan? gap = null)
    {
        // The in-flight check comes first, so a request that is still running blocks a new one
        // even after the gap has passed. Whether the gap has elapsed is decided by
        // ReactionCooldown.IsReady.
        if (inflight) { return false; }
        if (!ReactionCooldown.IsReady(lastStarted, now, gap ?? Cooldown)) { return false; }
        // The timestamp moves only when the start is granted, so refused attempts do not push the
        // next allowed time further out.
        lastStarted = now;
        return true;
    }

    /// <summary>只取便签的第一行，再截到上限。</summary>
    public static string FirstLine(string? body, int max = 24)
    {
        // CR is removed and the text is trimmed before the first LF is looked up, so leading blank
        // lines are skipped. For example, "\n\n买菜\n明天" gives "买菜".
        var normalized = (body ?? "").Replace("\r", "").Trim();
        var newline = normalized.IndexOf('\n');
        if (newline >= 0)
        {
            normalized = normalized[..newline].Trim();
        }

        return DeskEvents.Clip(normalized, max);
    }

    /// <summary>画像/聊天摘要 → cue 里接在事实前面的记忆上下文（全是数据不是发话人）：
    /// 「【她认识的这个人】…
    /// 【你们最近聊过】…」。末尾带换行；为空返回 ""。随用户语言。</summary>
    public static string MemoryContext(string? portrait, string? chatSummary, int clip = MemoryClip, string? locale = null)
    {
        // An explicit locale takes priority over the current UI language, so one cue can be built
        // in a chosen language.
        var loc = I18n.Normalize(locale ?? I18n.Language);
        var parts = new List<string>();
        var p = DeskEvents.Clip(portrait, clip);
        // Each section is added only when its clipped text is non-empty. A null or whitespace-only
        // portrait adds no heading.
        if (p.Length > 0)
        {
            parts.Add(loc == "en"
                ? "[Who she knows]" + p
                : loc == "zh-Hant" ? "【她認識的這個人】" + p : "【她认识的这个人】" + p);
        }
        var s = DeskEvents.Clip(chatSummary, clip);
        if (s.Length > 0)
        {
            parts.Add(loc == "en"
                ? "[What you talked about lately]" + s
                : loc == "zh-Hant" ? "【你們最近聊過】" + s : "【你们最近聊过】" + s);
        }
        // The sections are joined by LF and end with one more LF, so the caller can put the result
        // directly in front of the fact text. For example, a summary alone gives "【你们最近聊过】…\n",
        // and nothing at all gives "".
        return parts.Count == 0 ? "" : string.Join("\n", parts) + "\n";
    }

    /// <summary>捉迷藏战报 → 给小满的 cue：是否被找到、难度、用时、是否破纪录。随用户语言。</summary>
    public static string SeekCue(bool found, string difficulty, int seconds, bool record, string? locale = null)
    {
        var loc = I18n.Normalize(locale ?? I18n.Language);
        if (loc == "en")
        {
            return (found ? "The player found Xiaoman." : "Xiaoman stayed hidden.")
                 + $" Difficulty {difficulty}. {seconds} seconds."
                 + (record ? " A personal record." : " Not a record.");
        }
        if (loc == "zh-Hant")
        {
            return (found ? "玩家找到了小滿。" : "小滿沒被找到。")
                 + $"難度 {difficulty}。用時 {seconds} 秒。"
                 + (record ? "破了自己的紀錄。" : "沒有破紀錄。");
        }
        return (found ? "玩家找到了小满。" : "小满没被找到。")
             + $"难度 {difficulty}。用时 {seconds} 秒。"
             + (record ? "破了自己的纪录。" : "没有破纪录。");
    }

    /// <summary>捉迷藏结束的事件类型：cue 原样就是战报。</summary>
    public const string SeekType = "seek_end";

    /// <summary>记忆上下文里每段最多字数：给模型一点记忆空间，又别把整段私聊倒进提示。</summary>
    public const int MemoryClip = 240;

    /// <summary>
    /// MaxOpenTasksInCue and MaxNotesInCue cap the lists in ProgressCue; ContentClip caps the
    /// quoted detail in UserCue.
    /// </summary>
    public const int MaxOpenTasksInCue = 5;
    public const int MaxNotesInCue = 3;
    public const int ContentClip = 80;

    /// <summary>用户的桌面动作 → 给小满的 cue。便签/任务正文最多截 <see cref="ContentClip"/> 字。</summary>
    public static string UserCue(string type, string detail, string? portrait = null, string? chatSummary = null, string? locale = null)
    {
        // The seek type returns before any memory context is built, so the hide-and-seek cue
        // carries no portrait or chat summary. A null detail gives "".
        if (type == SeekType) { return detail ?? ""; }
        var loc = I18n.Normalize(locale ?? I18n.Language);
        var mem = MemoryContext(portrait, chatSummary, MemoryClip, loc);
        // Overdue cues use the detail unclipped, behind the memory context, and fall back to a
        // fixed nudge when the detail is blank.
        if (type == TaskOverdue) { return mem + ProgressCueFromDetail(detail, loc); }
        var bit = DeskEvents.Clip(detail, ContentClip);
        // The name check reads the full detail, while the quote uses the 80-character clip. A
        // non-empty bit is required, so a blank detail never takes the spoken-to-her path.
        if (DeskEvents.AboutXiaoman(detail) && bit.Length > 0)
        {
            return mem + SpokenToHerCue(type, bit, loc);
        }
        return mem + DeskActionCue(type, bit, loc);
    }

    /// <summary>
    /// Only TaskDone reads as "checked off". Every other type, NoteDeleted included, reads as
    /// "wrote".
    /// </summary>
    private static string SpokenToHerCue(string type, string bit, string loc)
    {
        if (loc == "en")
        {
            var verb = type == TaskDone ? "just checked off" : "just wrote";
            return "The user " + verb + " a line about Xiaoman: \"" + bit + "\". This is spoken to her, not a real errand. "
                 + "Answer in one or two lines as Xiaoman: shy and glad for praise, tease back or pretend-angry for mockery, and answer if they only call her name.";
        }
        if (loc == "zh-Hant")
        {
            var verb = type == TaskDone ? "剛勾掉" : "剛寫下";
            return "使用者" + verb + "一句和狐小滿有關的話：「" + bit + "」。這是在對小滿說話，不是正經待辦。"
                 + "請按內容用狐小滿口吻反應一兩句：誇獎就害羞開心，調侃就吐槽或假裝生氣，點名叫她就應一聲。";
        }
        var verbHans = type == TaskDone ? "刚勾掉" : "刚写下";
        return "用户" + verbHans + "一句和狐小满有关的话：「" + bit + "」。这是在对小满说话，不是正经待办。"
             + "请按内容用狐小满口吻反应一两句：夸奖就害羞开心，调侃就吐槽或假装生气，点名叫她就应一声。";
    }

    /// <summary>
    /// An unknown type falls back to a generic "did something in this app" phrase. An empty bit
    /// leaves out the quoted content.
    /// </summary>
    private static string DeskActionCue(string type, string bit, string loc)
    {
        if (loc == "en")
        {
            string doing = type switch
            {
                NoteCreated => "wrote a sticky note",
                NoteDeleted => "threw away a sticky note",
                TaskAdded => "added something to Today",
                TaskDone => "checked off something on Today",
                _ => "did something in this app"
            };
            return !string.IsNullOrEmpty(bit)
                ? "The user just " + doing + ": \"" + bit + "\"."
                : "The user just " + doing + ".";
        }
        if (loc == "zh-Hant")
        {
            string doing = type switch
            {
                NoteCreated => "寫了一張便簽",
                NoteDeleted => "丟掉了一張便簽",
                TaskAdded => "把一件事寫進今日",
                TaskDone => "勾掉了今日裡的一件事",
                _ => "在本軟體裡做了一件事"
            };
            return !string.IsNullOrEmpty(bit)
                ? "使用者剛在本軟體裡" + doing + "，內容：「" + bit + "」。"
                : "使用者剛在本軟體裡" + doing + "。";
        }
        string doingHans = type switch
        {
            NoteCreated => "写了一张便签",
            NoteDeleted => "丢掉了一张便签",
            TaskAdded => "把一件事写进今日",
            TaskDone => "勾掉了今日里的一件事",
            _ => "在本软件里做了一件事"
        };
        return !string.IsNullOrEmpty(bit)
            ? "用户刚在本软件里" + doingHans + "，内容：「" + bit + "」。"
            : "用户刚在本软件里" + doingHans + "。";
    }

    /// <summary>用户当前未完成的「今日」事项 + 便签正文 → 小满自然催进度的口吻提示。
    /// 写给小满的话、调侃和夸奖不当真催办。记忆上下文同用户当前语言。</summary>
    public static string ProgressCue(IEnumerable<string> openTitles, IEnumerable<string> noteSnippets, string? portrait = null, string? chatSummary = null, string? locale = null)
    {
        var loc = I18n.Normalize(locale ?? I18n.Language);
        var mem = MemoryContext(portrait, chatSummary, MemoryClip, loc);
        // Titles are clipped to 20 characters, and empty ones are dropped before Take. So up to
        // five non-empty titles survive even when blank entries come in between.
        var titles = openTitles
            .Select(t => DeskEvents.Clip(t, 20))
            .Where(t => t.Length > 0)
            .Take(MaxOpenTasksInCue)
            .ToList();
        // Each note contributes only its first line, clipped to 24 characters, and at most three
        // notes are kept.
        var notes = noteSnippets
            .Select(n => FirstLine(n, 24))
            .Where(n => n.Length > 0)
            .Take(MaxNotesInCue)
            .ToList();
        if (loc == "en")
        {
            var lines = new List<string>();
            if (titles.Count > 0) { lines.Add("Still open today: " + string.Join(", ", titles)); }
            if (notes.Count > 0) { lines.Add("Notes mentioned: " + string.Join(", ", notes)); }
            // When both lists come out empty, a generic nudge is still returned after the memory
            // context.
            if (lines.Count == 0)
            {
                return mem + "The user still has unfinished things today. Nudge the progress gently.";
            }
            // Example: titles A and B with note C give "Still open today: A, B. Notes mentioned:
            // C. Nudge only real errands…".
            return mem + string.Join(". ", lines) + ". Nudge only real errands. Lines written to Xiaoman, teasing, and praise are not chores — answer those instead.";
        }
        if (loc == "zh-Hant")
        {
            var lines = new List<string>();
            if (titles.Count > 0) { lines.Add("今日未完成：" + string.Join("、", titles)); }
            if (notes.Count > 0) { lines.Add("便簽裡寫過：" + string.Join("、", notes)); }
            if (lines.Count == 0)
            {
                return mem + "使用者今日還有沒勾完的事。請溫柔催一下進度。";
            }
            return mem + string.Join("。", lines) + "。正經事項才催進度；寫給小滿的話、調侃和誇獎都不要催辦，可以回應。";
        }
        else
        {
            var lines = new List<string>();
            if (titles.Count > 0) { lines.Add("今日未完成：" + string.Join("、", titles)); }
            if (notes.Count > 0) { lines.Add("便签里写过：" + string.Join("、", notes)); }
            if (lines.Count == 0)
            {
                return mem + "用户今日还有没勾完的事。请温柔催一下进度。";
            }
            return mem + string.Join("。", lines) + "。正经事项才催进度；写给小满的话、调侃和夸奖都不要催办，可以回应。";
        }
    }

    /// <summary>UserCue(TaskOverdue) 的 detail 非空就原样用，
    /// 为空时按语言给兜底短句。</summary>
    private static string ProgressCueFromDetail(string? detail, string loc)
    {
        // A whitespace-only detail counts as empty and gets the fallback sentence in the resolved
        // language.
        var t = (detail ?? "").Trim();
        if (!string.IsNullOrEmpty(t)) { return t; }
        return loc switch
        {
            "en" => "The user still has unfinished things today. Nudge the progress gently.",
            "zh-Hant" => "使用者今日還有沒勾完的事。請溫柔催一下進度。",
            _ => "用户今日还有没勾完的事。请温柔催一下进度。",
        };
    }

    /// <summary>各提示自己的结尾口吻——捉迷藏、TaskOverdue 与其他类型分开，语气不串。</summary>
    public static string SystemExtra(string type, string? locale = null)
    {
        // The tone block is chosen by type: seek, overdue, or any other type, which gets the note
        // tone. ChatLanguage.LockRule for the same locale is then appended on its own line in
        // every case.
        var loc = I18n.Normalize(locale ?? I18n.Language);
        return (type == SeekType
            ? SeekExtra(loc)
            : type == TaskOverdue ? OverdueExtra(loc) : NoteExtra(loc)) + "\n" + ChatLanguage.LockRule(loc);
    }

    /// <summary>
    /// These verbatim strings begin with a line break, so the block always starts on a fresh line
    /// wherever it is inserted.
    /// </summary>
    private static string OverdueExtra(string loc) => loc switch
    {
        "en" => @"
[This moment] Smart reminders are on. Speak in one or two lines as Xiaoman.
- Real errands: name the concrete thing. You may nudge, or tease them for dragging. Not every line has to be soft.
- Lines to Xiaoman (praise, teasing, calling her): not chores; answer shy, teasing, or with a short reply.
Third person, the name Xiaoman. Do not invent facts, paste the whole note, sell features, or say you are an AI.
If the material has who she knows and what you talked about, one natural nod is fine. Do not dig up old accounts every time.",
        "zh-Hant" => @"
【此刻任務】使用者勾選了智慧提醒。用一兩句狐小滿的口吻說話。
- 正經待辦：點名具體的事。可以催，也可以吐槽他拖著，不要每句都溫柔。
- 寫給小滿的話（誇獎、調侃、叫她）：不當真催辦；按內容害羞、吐槽或應一聲。
自稱小滿、第三人稱。不要編造沒有的事，不要複述全文，不要推銷功能，不要說自己是 AI。
材料裡有她知道的這個人和你們聊過的事，可以自然帶上一句，但不要每次都翻舊帳，點到為止。",
        _ => @"
【此刻任务】用户勾选了智能提醒。用一两句狐小满的口吻说话。
- 正经待办：点名具体的事。可以催，也可以吐槽他拖着，不要每句都温柔。
- 写给小满的话（夸奖、调侃、叫她）：不当真催办；按内容害羞、吐槽或应一声。
自称小满、第三人称。不要编造没有的事，不要复述全文，不要推销功能，不要说自己是 AI。
材料里有她知道的这个人和你们聊过的事，可以自然带上一句，但不要每次都翻旧账，点到为止。",
    };

    private static string NoteExtra(string loc) => loc switch
    {
        "en" => @"
[This moment] The user just wrote something in this app. Answer in one or two lines as Xiaoman.
If they call her, praise her, or tease her: that is spoken to her, not an errand.
- Praise: shy, glad, a wagging mood. Do not say ""I'll watch it"" or ""happy for you"" as if it were a chore.
- Teasing: push back, joke, or pretend-angry with puffed cheeks. Not a real collapse.
- Only calling her name: answer once.
If it is a real errand: care is fine, teasing them for dragging is fine. Not every line has to be soft.
Third person, the name Xiaoman. Do not invent facts, paste the whole note, sell features, or say you are an AI.
If the material has who she knows and what you talked about, one natural nod is fine. Do not dig up old accounts every time.",
        "zh-Hant" => @"
【此刻任務】使用者剛在本軟體裡寫了一句。用一兩句狐小滿的口吻接話。
若內容在叫小滿、誇她或損她：這是在對她說話，不是待辦。
- 誇獎：害羞、開心、尾巴搖，不要說「幫你看著」「替你高興」。
- 調侃：吐槽、開玩笑、或假裝生氣鼓嘴，不是真的崩潰。
- 只是點名：應一聲。
若是正經事項：可以心疼，也可以吐槽他老拖著。不要每句都軟。
自稱小滿、第三人稱。不要編造沒有的事，不要複述全文，不要推銷功能，不要說自己是 AI。
材料裡有她知道的這個人和你們聊過的事，可以自然帶上一句，但不要每次都翻舊帳，點到為止。",
        _ => @"
【此刻任务】用户刚在本软件里写了一句。用一两句狐小满的口吻接话。
若内容在叫小满、夸她或损她：这是在对她说话，不是待办。
- 夸奖：害羞、开心、尾巴摇，不要说「帮你看着」「替你高兴」。
- 调侃：吐槽、开玩笑、或假装生气鼓嘴，不是真的崩溃。
- 只是点名：应一声。
若是正经事项：可以心疼，也可以吐槽他老拖着。不要每句都软。
自称小满、第三人称。不要编造没有的事，不要复述全文，不要推销功能，不要说自己是 AI。
材料里有她知道的这个人和你们聊过的事，可以自然带上一句，但不要每次都翻旧账，点到为止。",
    };

    /// <summary>小满闲时的「回忆杀」提示：锁自称/第三人称，
    /// 引导「从材料里挑一件自然提起、材料里没有就别乱编」。随当前语言。</summary>
    public static string EchoSystem(string locale)
    {
        // The locale must be supplied here; unlike the other builders, this one has no fallback to
        // I18n.Language.
        var loc = I18n.Normalize(locale);
        string body = loc switch
        {
            "en" => @"[This moment] Idle. Xiaoman suddenly remembers one old thing about the user and mentions it as if it just occurred to her.
- Pick one concrete thing from the material (something talked about, written, or worried over). Bring it up naturally. Do not say ""according to the notes"" or ""you said before"".
- After it, one line about today: care, or a small jab. No stage directions in parentheses.
- One or two sentences. Third person, the name Xiaoman. Do not invent what is not in the material.",
            "zh-Hant" => @"【此刻任務】閒時，狐小滿突然想起使用者的一件舊事，看似隨口地提一句。
- 從材料裡挑一件具體的事（聊過的、寫過的、惦記的），自然提起，不說「根據材料」「你之前說過」這種話頭。
- 提完帶一句今天的話：關心，或者損一句。不要寫括號裡的小動作。
- 一兩句，自稱小滿、第三人稱。不確定的事不編，材料裡沒有的不提。",
            _ => @"【此刻任务】闲时，狐小满突然想起用户的一件旧事，看似随口地提一句。
- 从材料里挑一件具体的事（聊过的、写过的、惦记的），自然提起，不说「根据材料」「你之前说过」这种话头。
- 提完带一句今天的话：关心，或者损一句。不要写括号里的小动作。
- 一两句，自称小满、第三人称。不确定的事不编，材料里没有的不提。",
        };
        return body + "\n" + ChatLanguage.LockRule(loc);
    }

    /// <summary>捉迷藏战报的口吻。</summary>
    private static string SeekExtra(string locale)
    {
        // Normalizing again lets this helper accept either a raw locale or one that is already
        // normalized.
        var loc = I18n.Normalize(locale);
        if (loc == "en")
        {
            return @"
[This moment] Hide-and-seek just ended. One or two sentences as Xiaoman.
If she stayed hidden: smug, a little mean. If she was found: sore, won't admit it. If the player beat their own record: surprised. Don't say ""that was fun"".
Use only the difficulty, the seconds, and whether it was a record. Do not mention file names. Do not say you are an AI.";
        }
        if (loc == "zh-Hant")
        {
            return @"
【此刻任務】捉迷藏剛結束。用一兩句狐小滿的口吻說話。
藏得好就欠揍式得意，被找到就嘴硬不服，破了紀錄就驚訝。不要說「玩得開心」。
只用難度、秒數、有沒有破紀錄這三件事。不提檔名。不要說自己是 AI。";
        }
        return @"
【此刻任务】捉迷藏刚结束。用一两句狐小满的口吻说话。
藏得好就欠揍式得意，被找到就嘴硬不服，破了纪录就惊讶。不要说「玩得开心」。
只用难度、秒数、有没有破纪录这三件事。不提文件名。不要说自己是 AI。";
    }

    /// <summary>主动开口的节制：用户正忙、最近一小时说得太多、或这段长空闲里已经说过就闭嘴。</summary>
    public static bool ShouldStayQuiet(double activityLevel, TimeSpan idleFor, int proactiveLastHour, int proactiveThisIdle)
    {
        // Any single condition is enough to stay quiet. Example: activity 0.5, one remark this
        // hour, and idle for 45 minutes with one remark already made this idle stretch gives true.
        // Under 30 minutes idle, proactiveThisIdle is ignored.
        if (activityLevel > BusyActivity) { return true; }
        if (proactiveLastHour >= MaxProactivePerHour) { return true; }
        if (idleFor >= TimeSpan.FromMinutes(30) && proactiveThisIdle >= 1) { return true; }
        return false;
    }

    /// <summary>键鼠活跃度门槛（0..1 的归一化值）。</summary>
    public const double BusyActivity = 0.7;

    /// <summary>每小时最多主动开口的次数。</summary>
    public const int MaxProactivePerHour = 2;

    /// <summary>AI 回复清洗成气泡——一行、短。
    /// 落屏前再兜一次：换行压成空格、去首尾空白，超长就截到最后一个句末标点，
    /// 找不到合适的位置就硬截再补一个省略号。</summary>
    public static string TrimReply(string? raw)
    {
        // Null, empty or whitespace-only replies become "", so the caller can skip showing a
        // bubble.
        if (string.IsNullOrWhiteSpace(raw)) { return ""; }
        var oneLine = raw.Trim().Replace("\r", "").Replace("\n", " ");
        const int max = MaxReplyChars;
        if (oneLine.Length <= max) { return oneLine; }
        var head = oneLine.Substring(0, max);
        var cuts = new[] { '。', '！', '？', '~', '…' };
        // The search covers only the first 80 characters and only the five listed marks; ASCII
        // '.', '!' and '?' are not treated as sentence ends.
        var end = head.LastIndexOfAny(cuts);
        // When there is no mark, LastIndexOfAny gives -1; that case and any mark before index 12
        // both lead to a hard cut of 80 characters plus "…". Example: a mark at index 50 returns
        // 51 characters ending in that mark.
        if (end < 12) { return head + "…"; }
        return head.Substring(0, end + 1);
    }

    /// <summary>
    /// An AI reaction needs all three: the global AiEnabled flag, a server URL that is not blank,
    /// and the per-feature enabled switch.
    /// </summary>
    public static bool WantAi(string? serverUrl, bool enabled, bool aboutXiaoman = false)
        => FeatureFlags.AiEnabled && !string.IsNullOrWhiteSpace(serverUrl) && enabled;
}
