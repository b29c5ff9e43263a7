/*
 * Builds the model prompts for the word-chain game and turns the reply back into a game line plus
 * a short taunt. Cue asks for a two-line answer tagged 接： and 话：. SystemExtra supplies the persona
 * and rules in English, traditional or simplified Chinese. TryParse reads those tags, typesets the
 * line through FeihuaRules and checks that it still contains the seed. RejectKey and Pick map
 * outcomes to localized message keys.
 */
namespace ObviZo.Core;

public static class FeihuaTalk
{
    public const int MaxReplyChars = 48;

    /// <summary>
    /// Requires both the AI feature flag and a non-blank server address.
    /// </summary>
    public static bool ModelReady(string? serverUrl) =>
        FeatureFlags.AiEnabled && !string.IsNullOrWhiteSpace(serverUrl);

    /// <summary>
    /// Ok has no entry of its own, so it falls through to the empty-line key along with Empty.
    /// </summary>
    public static string RejectKey(FeihuaReject r) => r switch
    {
        FeihuaReject.NoSeed => "feihua.reject.seed",
        FeihuaReject.TooShort => "feihua.reject.short",
        FeihuaReject.TooLong => "feihua.reject.long",
        FeihuaReject.Repeat => "feihua.reject.repeat",
        FeihuaReject.Gibberish => "feihua.reject.gibberish",
        _ => "feihua.reject.empty",
    };

    /// <summary>
    /// rng.Next(n) yields 0 to n-1, so n must match how many numbered variants exist under prefix.
    /// </summary>
    public static string Pick(string prefix, int n, Random rng) =>
        I18n.T($"{prefix}.{rng.Next(n)}");

    public static string Cue(string seed, string userLine, string usedJoined, bool english)
    {
        if (english)
        {
            return
                $"Feihua-style word chain. The word is 「{seed}」. The user just said: {userLine}. Already used: {usedJoined}. " +
                "If that line fairly contains the word, reply with Xiaoman's next short English line that contains the same word and is not a repeat, plus one smug spoken sentence. " +
                "Do not teach rules. Do not say you are an AI. Third person as Xiaoman. Format exactly:\n接：...\n话：...";
        }

        return
            $"正在玩飞花令。指定字是「{seed}」。用户刚说：{userLine}。已经用过：{usedJoined}。" +
            "若这句算含这个字的诗句、成语或短句，你接一句也含这个字、且没重复过的，再加一句得意的话。" +
            "接的那句必须带标点断句：七言对七言写成「夜阑卧听风吹雨，铁马冰河入梦来。」中间用逗号，句末用句号。" +
            "不要报术语课，不要说自己是 AI。自称小满。严格按两行：\n接：...\n话：...";
    }

    public static string SystemExtra(string locale, string? address, string seed, bool english)
    {
        var loc = I18n.Normalize(locale);
        // A blank address falls back to a generic "you" in the reply language.
        var addr = string.IsNullOrWhiteSpace(address) ? (english ? "you" : "你") : address;
        if (english)
        {
            // The English branch passes "en" to the persona rather than the normalized locale.
            return
                CharacterPersonas.SamePerson("en", addr) + "\n\n" +
                $"You are Xiaoman, playing a word-chain with the user. Every line must contain 「{seed}」.\n" +
                "This is a looser English cousin of 飞花令, not classical Chinese verse. Short phrases are fine.\n" +
                "Third person as Xiaoman. Want to win. The spoken line is a rival's: gloat, stay sore, or pretend to be angry. Don't say \"nice line\" or \"so poetic\". No romance. No AI.\n" +
                $"Call the user only: {addr}.";
        }
        if (loc == "zh-Hant")
        {
            return
                CharacterPersonas.SamePerson(loc, addr) + "\n\n" +
                $"你是狐小滿，正在和使用者玩飛花令。指定字是「{seed}」。\n" +
                "你是對手：接含這個字的詩句、成語或短句，想贏。後面那句話要像對手：得意、不服、或假裝生氣。不要說「接得好」「真有詩意」。\n" +
                "自稱小滿，第三人稱。不要說自己是 AI。不要談戀愛。\n" +
                $"稱呼只用「{addr}」。";
        }
        return
            CharacterPersonas.SamePerson(loc, addr) + "\n\n" +
            $"你是狐小满，正在和用户玩飞花令。指定字是「{seed}」。\n" +
            "你是对手：接含这个字的诗句、成语或短句，想赢。后面那句话要像对手：得意、不服、或假装生气。不要说「接得好」「真有诗意」。\n" +
            "自称小满，第三人称。不要说自己是 AI。不要谈恋爱。\n" +
            $"称呼只用「{addr}」。";
    }

    public static bool TryParse(
        string? raw,
        string seed,
        bool english,
        out string talk,
        out string line)
    {
        talk = "";
        line = "";
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // Tags are read per line, so carriage returns are removed before splitting.
        var body = raw.Replace("\r", "").Trim();
        foreach (var part in body.Split('\n'))
        {
            var t = part.Trim();
            // When a tag appears on several lines, the last one wins. Either a full-width or an
            // ASCII colon is accepted, and the talk tag may be simplified or traditional.
            if (t.StartsWith("接：", StringComparison.Ordinal) ||
                t.StartsWith("接:", StringComparison.Ordinal))
                line = AfterColon(t).Trim();
            else if (t.StartsWith("话：", StringComparison.Ordinal) ||
                     t.StartsWith("话:", StringComparison.Ordinal) ||
                     t.StartsWith("話：", StringComparison.Ordinal) ||
                     t.StartsWith("話:", StringComparison.Ordinal))
                talk = AfterColon(t).Trim();
        }

        // Without a 接 tag, the last non-empty line is taken as the game line.
        if (string.IsNullOrEmpty(line))
        {
            var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length > 0)
                line = lines[^1];
        }

        line = FeihuaRules.Typeset(line, english);
        var normalized = FeihuaRules.Normalize(line);
        // Without a 话 tag, the first line is used, but only when there are at least two lines. A
        // one-line reply leaves talk empty.
        if (string.IsNullOrEmpty(talk))
        {
            var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length >= 2)
                talk = lines[0];
        }

        talk = DeskAiReact.TrimReply(talk);
        // Caps talk at 48 characters plus an ellipsis, so the result is at most 49.
        if (talk.Length > MaxReplyChars)
            talk = talk[..MaxReplyChars] + "…";

        // The outputs are filled even when this returns false. The length test runs on normalized
        // text, so punctuation added by Typeset doesn't count toward the four characters.
        return FeihuaRules.ContainsSeed(normalized, seed) && normalized.Length >= 4;
    }

    private static string AfterColon(string t)
    {
        // The full-width colon is preferred. A colon as the last character yields an empty string.
        var i = t.IndexOf('：');
        if (i < 0)
            i = t.IndexOf(':');
        if (i < 0 || i + 1 >= t.Length)
            return "";
        return t[(i + 1)..];
    }
}
