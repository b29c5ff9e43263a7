/*
 * Asks the chat AI for a travel letter written in the current language and, if the reply has the
 * right shape, stores it as the letter for the current trip. ComposeAsync builds a system message
 * (persona, destination and format rules, language lock) and a user message (date, destination,
 * address, news rule). It sends them through the injected Sender or through
 * AiChatService.SendAsync with the saved URL, key and model, all under one cancellation deadline.
 * A reply that fails Validate is dropped. A passing reply goes to TravelRuntime.SetLetterIfUnread.
 */
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

/// <summary>
/// Background letter: uses the same AI endpoint as "chat" when a server URL is filled in.
/// </summary>
public static class TravelLetterAi
{
    /// <summary>
    /// Length bounds apply to the trimmed, LF-normalized reply. The prompts ask the model for the
    /// same 300 to 600 characters.
    /// </summary>
    public const int MinChars = 300;
    public const int MaxChars = 600;
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Replaces the network call, for example in tests. It receives the same messages, search flag
    /// and deadline token.
    /// </summary>
    public delegate Task<string> Sender(IReadOnlyList<AiChatService.Msg> messages, bool webSearch, CancellationToken ct);

    public static bool Validate(string text, string language)
    {
        // CRLF becomes LF before measuring, so each line break counts as one character. For
        // example, a 280-character English reply fails before any shape check runs.
        text = (text ?? "").Replace("\r\n", "\n").Trim();
        if (text.Length < MinChars || text.Length > MaxChars)
            return false;
        if (I18n.Normalize(language) == "en")
            return EnglishOk(text);
        // Non-English replies must parse into a greeting, at least two body paragraphs and a
        // closing.
        var lp = LetterTypesetter.Parse(text);
        return lp.Greeting.Length > 0 && lp.Body.Count >= 2 && lp.Closing.Length > 0;
    }

    public static async Task ComposeAsync(Repo repo, string characterId, string dest, DateTime today,
        Sender? sender = null, TimeSpan? timeout = null)
    {
        // The deadline covers both the settings reads and the network call. The default is 30
        // seconds.
        var cts = new CancellationTokenSource(timeout ?? Timeout);
        try
        {
            var url = repo.Settings.Get("ai_server_url", null) ?? "";
            // Web search is requested only when the server URL supports it and the user turned it
            // on.
            var search = AiChatService.SupportsServerSearch(url) && repo.Settings.GetBool("ai_web_search");
            var chat = new ChatController(repo, characterId);
            var persona = chat.BuildPersonaPrompt(null) ?? "你是狐小满。";
            var locale = I18n.Language;
            var address = UserProfile.ResolveAddress(repo.Settings.Get("user_address", null));
            var msgs = new[]
            {
                new AiChatService.Msg("system", persona + "\n" + SystemExtra(locale, dest, search) + "\n" + ChatLanguage.LockRule(locale)),
                new AiChatService.Msg("user", UserCue(locale, dest, today, address, search)),
            };
            string reply;
            if (sender is not null)
                reply = await sender(msgs, search, cts.Token).ConfigureAwait(false);
            else
            {
                var key = repo.Settings.GetProtected("ai_api_key");
                var model = repo.Settings.Get("ai_model", null) ?? "";
                reply = await AiChatService.SendAsync(url, key, model, msgs, search, cts.Token).ConfigureAwait(false);
            }
            // The reply is checked against the same locale the prompts were written in.
            if (!Validate(reply, locale))
                return;
            // The id is the first 8 hex characters of a new GUID. SetLetterIfUnread prefixes it
            // with "ai:" and ignores the letter unless the trip is Away or Letter.
            TravelRuntime.SetLetterIfUnread(repo, reply.Trim(), Guid.NewGuid().ToString("N")[..8]);
        }
        catch { /* no network, no key, server off: keep opening letter */ }
        finally { cts.Dispose(); }
    }

    static bool EnglishOk(string text)
    {
        // Ordinal comparison, so "dear " in lowercase fails.
        if (!text.StartsWith("Dear ", StringComparison.Ordinal)) return false;
        // Only blank lines separate paragraphs. Whitespace-only pieces are dropped, so extra blank
        // lines do not add paragraphs.
        var paras = text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (paras.Length < 2) return false;
        // The last paragraph must contain the character's name, matching the English prompt's
        // closing rule.
        return paras[^1].Contains("Xiaoman", StringComparison.Ordinal);
    }

    static string UserCue(string locale, string dest, DateTime today, string address, bool search)
    {
        // Without search, the model is only told not to invent news.
        var tail = search
            ? "查得到今天的人间热点，就当作「听说人间…」写进一两句。查不到就不要编新闻。"
            : "不要编今日新闻。";
        var tailEn = search
            ? "If you can see one or two real things people are talking about today, mention them as something she heard. If you cannot, do not invent news."
            : "Do not invent today's news.";
        var d = today.ToString("yyyy-MM-dd");
        return I18n.Normalize(locale) == "en"
            ? $"Today is {d}. Xiaoman is away at {DestNameEn(dest)}. Write the letter to {address}." + " " + tailEn
            : $"今天是{d}。小满出门去了{DestNameHans(dest)}。这封信是写给{address}的。" + tail;
    }

    /// <summary>
    /// Unknown destinations fall back to road wording instead of failing.
    /// </summary>
    static string DestNameEn(string dest) => dest switch
    {
        TravelPlanner.DestQingqiu => "Qingqiu",
        TravelPlanner.DestReddust => "the mortal world",
        TravelPlanner.DestHeaven => "the Heavenly Court",
        _ => "the road",
    };

    static string DestNameHans(string dest) => dest switch
    {
        TravelPlanner.DestQingqiu => "青丘",
        TravelPlanner.DestReddust => "红尘",
        TravelPlanner.DestHeaven => "天庭",
        _ => "路上",
    };

    // ---------------- prompts ---------------- //

    static string SystemExtra(string locale, string dest, bool search)
    {
        var destLine = dest switch { TravelPlanner.DestQingqiu => "青丘，写族里的事", TravelPlanner.DestReddust => "红尘，写人间街头", TravelPlanner.DestHeaven => "天庭，写云上的事", _ => "路上" };
        // "en" gets English rules, "zh-Hant" gets Traditional Chinese, and every other locale gets
        // Simplified Chinese.
        if (I18n.Normalize(locale) == "en")
            return $"You are Xiaoman, writing one letter home from {DestNameEn(dest)}.\n" +
                   "Be warm, miss them, and end with one thing she wants to say.\n" +
                   (search
                       ? "If today's human news is actually available, fold one or two items in as \"I heard that in the human world...\". If it is not, invent no news."
                       : "Do not invent today's news.") +
                   "\nStart with \"Dear \" and the vocative, then a comma. Two to four paragraphs separated by a blank line. The last paragraph contains the word Xiaoman. 300 to 600 characters.";
        if (I18n.Normalize(locale) == "zh-Hant")
            return "你是狐小滿，正在給使用者寫一封遠方的信。這趟在" + destLine + "。\n口吻溫柔，惦記對方，末尾一句想對對方說的話。\n" +
                   (search ? "若有今日人間熱點，自然地當作「聽說人間…」寫進去一兩條。沒有就不要編新聞。" : "不要編今日新聞。") +
                   "以「{称呼}！」開頭。正文 2 到 4 段，段落之間空一行。末段含「小滿想說」或「小滿覺得」。300 到 600 字。";
        return "你是狐小满，正在给用户写一封远方的信。这趟在" + destLine + "。\n口吻温柔，惦记对方，末尾一句想对对方说的话。\n" +
               (search ? "若有今日人间热点，自然地当作「听说人间…」写进去一两条。没有就不要编新闻。" : "不要编今日新闻。") +
               "以「{称呼}！」开头。正文 2 到 4 段，段落之间空一行。末段含「小满想说」或「小满觉得」。300 到 600 字。";
    }
}
