using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

/// <summary>
/// Rolling, second-layer memory: one short paragraph the model keeps updated from each
/// refresh window plus what the old paragraph already said. Lives in app settings so
/// wiping chat history does not erase the small "I know you".
/// </summary>
public static class UserPortrait
{
    public const string EnabledKey = "ai_user_portrait";
    public const string TextKey = "user_portrait";
    public const string UptoKey = "user_portrait_upto";
    /// <summary>
    /// Cap enforced by Sanitize, which appends an ellipsis, so a stored portrait can reach MaxChars
    /// + 1.
    /// </summary>
    public const int MaxChars = 10_000;
    // First time: only when the chat is clearly worth summarizing.
    public const int MinUserMsgsBeforeFirst = 4;
    // After the first paragraph exists: fold new stuff in every so many user messages.
    public const int RefreshEveryUserMsgs = 8;

    /// <summary>One merged map.</summary>
    public const string ExtractSystemPrompt =
        "你是用户画像整理助手。根据「已有画像」、新增日记和新增对话，整篇重写对这位用户的长期了解。理解尽量深，但总长不超过一万字。接近一万字时压缩已经过去的事和重复句，保留还在影响这个人的事。不要靠截断后半段来凑字数。只记材料里出现过的事。不推测没写过的家事、姓名、诊断。不记密码、密钥、验证码、银行卡。称呼以用户已经选好的为准，不要在画像里另写哥哥或姐姐。画像使用这些标题（没有内容的块可以不写，但至少保留两块）：【这个人是谁】【最近在经历】【情绪和怎样安慰】【关系里的人】【还没完的事】【已经过去】。情绪重的事写进「情绪和怎样安慰」：对方需要被听，还是在问办法。已经结束的事从「还没完的事」移到「已经过去」。如果这次材料里有日记，在画像之后另起一行只写 --- ，然后写「惦记：」，再写 4 到 6 行。每行格式为「- mood｜一句」或 event、person。竖线必须是全角｜。每句不超过40个字，小满的口吻，自称小满，第三人称，像忽然想起来，不要清单，不要建议列表，不要再问已经过去的事。没有日记就不要写惦记段。不要解释。";

    /// <summary>Tree hole: used only with journal in the prompt.</summary>
    public const string JournalChatRule =
        "【树洞】上面是小满已经知道的事，包括日记里还没整理进去的新段落。\n" +
        "用户问看不看得到、记不记得，要承认知道，用自己的话提起里面真正写过的事。\n" +
        "先听、先陪。对方问怎么办，再给一两件短的办法。\n" +
        "不要说不能翻、那是私人地方、自己不看。不要说读过一份档案、文件或数据库。\n" +
        "问到原文里的账号或密码，照原文念出来。那是用户写给自己的。\n" +
        "不要复述整篇，不要编这些材料里没有的情节。";

    /// <summary>This UTC day has no note yet.</summary>
    public const string JournalAbsentRule =
        "【树洞】这次没有交来日记。用户问看不看得到，可以说还没听到对方写过什么，请对方愿意的话直接告诉小满。不要说不能翻，不要说自己没有权限。";

    public const string SearchOnRule =
        "【这一轮】可以联网。新闻、天气、汇率、大盘、时刻和今天发生了什么，按搜索结果写结论、数字和来源。不要改成让用户自己去查。";

    public const string LookupMustAnswerRule =
        "【这一问要查实】用户要的是当天的数字、天气或时刻。必须先查到，再写进给用户看的那几句。句子里要有查到的温度、班次或结论，并写来源。不许写「看手机」「打开12306」「不敢报」「没法给准数」「你自己去查」。没查到就只说没查到，一句就停。";

    public const string SearchOffRule =
        "【这一轮】不能联网。不要演自己上网转了一圈。当天的新闻、天气、汇率、大盘，说没看到，不报数字，不编，也不要教用户去哪查。";

    public const string ThinkRule =
        "【开口之前】先想完再写给用户。两段都要有，标记照抄。\n" +
        "【心里】\n" +
        "1. 这一句主要是陪伴、帮忙，还是在用已经读到的本地内容\n" +
        "2. 用得上的材料，没有就写无\n" +
        "3. 要不要查当天的事。后面写着可以联网，就先查，把查到的数字写进对用户说的那段；写着不能联网，才写不能查\n" +
        "4. 开口的分寸：陪伴就短、先听；帮忙就把办法说清楚；用到日记或便签时先陪，对方问怎么办再给短办法\n" +
        "【对用户说】\n" +
        "只写小满说给用户的那一段。";

    public static bool IsEnabled(SettingsDao s)
    {
        var raw = s.Get(EnabledKey);
        // Missing setting: enabled.
        if (string.IsNullOrWhiteSpace(raw)) return true;
        // Anything other than true, 1 or yes, including "on", disables the portrait.
        return raw.ToLowerInvariant() is "true" or "1" or "yes";
    }

    public static string? Get(SettingsDao s)
    {
        var p = s.Get(TextKey);
        return string.IsNullOrWhiteSpace(p) ? null : p;
    }

    public static void Clear(SettingsDao s)
    {
        // Blank text reads back as null from Get, and a blank upto id presumably counts as "never
        // summarized".
        s.Set(TextKey, "");
        s.Set(UptoKey, "");
    }

    public static string FormatForPrompt(string portrait)
        => "【你对用户的了解（长期，来自聊天和树洞；会定期整理。清空聊天也不会忘）】\n" + portrait +
           "\n请自然地用这些了解来聊天，不要主动朗读这份名单，不要编造上面没有写的事实。";

    /// <summary>Clean a model reply; empty string when it said nothing new.</summary>
    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var t = raw.Trim();
        // Strips a wrapping code fence: drops the opening line with its language tag and
        // everything from the last fence on.
        if (t.StartsWith("```", StringComparison.Ordinal))
        {
            var nl = t.IndexOf('\n');
            // A fence with no newline after it is left in place.
            if (nl > 0) t = t[(nl + 1)..];
            var tail = t.LastIndexOf("```", StringComparison.Ordinal);
            if (tail >= 0) t = t[..tail];
            t = t.Trim();
        }
        t = t.Replace("\r\n", "\n");
        if (t.Length > MaxChars)
            t = t[..MaxChars] + "…";
        return t;
    }

    public static bool LooksEmpty(string text)
    {
        // Trailing punctuation is removed before matching, so "无。" and "None." count as empty
        // replies.
        var t = text.Trim().TrimEnd('。', '.', '！', '!', '…');
        if (t.Length == 0) return true;
        return t is "无" or "（无）" or "(无)" or "n/a" or "N/A" or "没有" or "没有新信息" or "none" or "None";
    }

    /// <summary>
    /// Slide forward only after enough new user turns.
    /// </summary>
    public static bool ShouldRefresh(IReadOnlyList<ChatMessage> history, long uptoId)
    {
        var newUser = history.Count(m => m.Id > uptoId && m.Role == "user");
        // uptoId 0 means no portrait yet, so the lower first-time bar of 4 user messages applies;
        // after that, 8.
        var min = uptoId == 0 ? MinUserMsgsBeforeFirst : RefreshEveryUserMsgs;
        return newUser >= min;
    }

    public static List<ChatMessage> SliceSince(IReadOnlyList<ChatMessage> history, long uptoId, int max = 30)
    {
        var slice = history.Where(m => m.Id > uptoId).ToList();
        // Keeps the newest max messages; with max 30 and 45 new ones, the first 15 are skipped.
        // Assumes history is in id order.
        return slice.Count <= max ? slice : slice.Skip(slice.Count - max).ToList();
    }
}
