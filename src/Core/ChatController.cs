using System.Net.Http;
using ObviZo.Database;
using ObviZo.Database.Dao;
using static System.Math;

namespace ObviZo.Core;

public class ChatController
{
    public const int ContextCharBudget = 3000;
    public const int MaxMessageChars = 500;
    public const int MaxLatestMessageChars = 4000;
    /// <summary>
    /// Together with SummarizeBatchSize, a fold needs at least 50 stored messages.
    /// </summary>
    public const int KeepRecentCount = 20;        // most recent messages never folded into the summary
    public const int SummarizeBatchSize = 30;     // fold only once at least this many old messages pile up
    public const int SummaryMaxChars = 600;

    private readonly Repo _repo;
    private int _clearEpoch;                              // bumped by ClearHistory; work that finishes after a clear is dropped
    private CancellationTokenSource? _cts;
    private bool _summarizing;
    private readonly VoiceFatigue _fatigue = new();       // non-persistent
    public string CharacterId { get; }
    public IReadOnlyList<string> LastBubbles { get; private set; } = Array.Empty<string>();

    // Non-persistent note from the model.
    public string? LastThought { get; private set; }

    public ChatController(Repo repo, string characterId)
    {
        _repo = repo;
        CharacterId = characterId;
    }

    private string SummaryKey => "chat_summary:" + CharacterId;
    private string SummaryUptoKey => "chat_summary_upto:" + CharacterId;

    /// <summary>
    /// Configured means AI is enabled and a server URL is set; an API key is not required.
    /// </summary>
    public bool IsConfigured => FeatureFlags.AiEnabled
        && !string.IsNullOrWhiteSpace(_repo.Settings.Get("ai_server_url"));

    public List<ChatMessage> GetHistory(int limit = 100) => _repo.Chat.GetRecent(limit, CharacterId);

    public string? GetSummary()
    {
        var s = _repo.Settings.Get(SummaryKey);
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    public string? GetPortrait() => UserPortrait.Get(_repo.Settings);
    public void ClearPortrait() => UnderstandingForget.Apply(_repo);

    public string? BuildPersonaPrompt(string? replyLocale = null)
    {
        var character = _repo.Characters.Get(CharacterId);
        if (character == null) return null;
        var saved = _repo.Settings.Get("user_address");
        var vocative = UserProfile.ResolveAddress(saved);
        var loc = I18n.Normalize(replyLocale ?? I18n.Language);
        var template = CharacterPersonas.Get(CharacterId, loc);
        if (template != null)
        {
            var rank = I18n.RankName(character.CurrentRank);
            var snap = TravelRuntime.Load(_repo);
            return template
                .Replace("{address}", vocative)
                .Replace("{address_lock}", AddressLockRule(saved, vocative))
                .Replace("{rank}", rank)
                .Replace("{scene}", CharacterPersonas.SceneNow(snap, DateTime.Now));
        }
        // Any character without a hand-written persona (built-in pets or imports)
        var desc = string.IsNullOrWhiteSpace(character.Description) ? "" : character.Description + "。";
        // The fallback persona is always Chinese and ignores replyLocale; the language lock rule
        // added later is what steers the reply language.
        return $"你是桌面宠物「{character.Name}」。{desc}请以这个角色的口吻，用简短亲切的中文回复。";
    }

    // ---- Conversation context window -----------------------------------------
    // No LLM involved: keep the most recent messages within ~ContextCharBudget chars;
    // anything older is only reachable through the rolling summary written by SummarizeIfNeededAsync.
    // Pure function (no repo / clock) so it is unit-testable.
    public static List<AiChatService.Msg> SelectWindow(
        IReadOnlyList<ChatMessage> history, int charBudget, int maxMsgChars,
        int maxLatestMsgChars = MaxLatestMessageChars)
    {
        var result = new List<AiChatService.Msg>();
        int used = 0;
        // Walks newest to oldest so the budget is spent on recent turns; the result is reversed at
        // the end to restore chronological order.
        for (int i = history.Count - 1; i >= 0; i--)
        {
            bool isLatest = i == history.Count - 1;
            var content = Truncate(history[i].Content, isLatest ? maxLatestMsgChars : maxMsgChars);
            // The newest turn always makes it in; older turns stop at the char budget.
            if (!isLatest && result.Count > 0 && used + content.Length > charBudget) break;
            result.Add(new AiChatService.Msg(history[i].Role, content));
            if (!isLatest)
            {
                // The latest turn's length never counts against the budget. Example: budget 3000,
                // older turns of 500 chars each give six turns (used reaches 3000 and the loop
                // stops), plus the latest turn of up to 4000 chars.
                used += content.Length;
                if (used >= charBudget) break;
            }
        }
        // Reversing restores oldest-first order, which is what the request expects.
        result.Reverse();
        return result;
    }

    public List<AiChatService.Msg> BuildRequestMessages(string? forceLocale = null)
    {
        // Message list: [system] [recent windowed turns]. Pure data, no network.
        var result = new List<AiChatService.Msg>();
        // Reads 200 messages for the window and the last user line; SelectWindow then trims them
        // by characters.
        var history = _repo.Chat.GetRecent(200, CharacterId);
        var lastUser = history.LastOrDefault(m => m.Role == "user")?.Content;
        var replyLocale = forceLocale != null
            ? I18n.Normalize(forceLocale)
            : ChatLanguage.ReplyLocale(I18n.Language, lastUser);
        var systemParts = new List<string>();
        // Persona first, then context.
        var persona = BuildPersonaPrompt(replyLocale);
        if (persona != null) systemParts.Add(persona);
        var tone = PersonalityTone.Get(
            _repo.Characters.Get(CharacterId)?.AffinityLevel ?? 0, replyLocale);
        if (tone != null) systemParts.Add(tone);
        systemParts.Add(ChatLanguage.LockRule(replyLocale));
        systemParts.Add(RoundSearchRule());
        // The live-lookup rule is added only when search is possible, so it never contradicts the
        // round rule that says search is off.
        if (LiveLookup.Needs(lastUser) && CanSearch())
            systemParts.Add("【这一问要查实】用户要的是当天的数字、天气或时刻。"
                + "必须先查到，再写进给用户看的那几句。句子里要有查到的温度、班次或结论，并写来源。"
                + "不许写「看手机」「打开12306」「不敢报」「没法给准数」「你自己去查」。"
                + "没查到就只说没查到，一句就停。");
        systemParts.Add(LocalDesk.Format(_repo));
        var summary = GetSummary();
        if (summary != null)
            systemParts.Add("【记忆摘要：你和用户更早之前聊过的内容】\n" + summary);
        // 树洞：已整理进画像的话 → 今天的日记原文 → 还没整理进画像的新内容。
        if (FeatureFlags.AiEnabled && UserPortrait.IsEnabled(_repo.Settings))
        {
            bool hasPortrait = false;
            var portrait = GetPortrait();
            if (portrait != null)
            {
                systemParts.Add(UserPortrait.FormatForPrompt(portrait));
                hasPortrait = true;
            }
            // Today's diary text is capped at 1500 characters.
            var today = JournalFoldPlan.TodayBody(_repo.Journal.ListAll(), TimeUtils.Today(), JournalFoldPlan.TodayChatChars);
            if (today.Length > 0)
            {
                systemParts.Add("【今天的日记原文】\n" + today);
                hasPortrait = true;
            }
            var fresh = JournalFoldPlan.CollectUnfolded(
                _repo.Journal.ListAll().OrderByDescending(e => e.PageNo), MaxLatestMessageChars);
            if (fresh.Length > 0)
            {
                systemParts.Add("【日记里还没整理进画像的新内容】\n" + fresh);
                hasPortrait = true;
            }
            if (hasPortrait)
                systemParts.Add("【树洞】上面是小满已经知道的事，包括日记里还没整理进去的新段落。\n"
                    + "用户问看不看得到、记不记得，要承认知道，用自己的话提起里面真正写过的事。\n"
                    + "先听、先陪。对方问怎么办，再给一两件短的办法。\n"
                    + "不要说不能翻、那是私人地方、自己不看。不要说读过一份档案、文件或数据库。\n"
                    + "问到原文里的账号或密码，照原文念出来。那是用户写给自己的。\n"
                    + "不要复述整篇，不要编这些材料里没有的情节。");
            else
                systemParts.Add("【树洞】这次没有交来日记。用户问看不看得到，"
                    + "可以说还没听到对方写过什么，请对方愿意的话直接告诉小满。"
                    + "不要说不能翻，不要说自己没有权限。");
        }
        else
        {
            systemParts.Add("【树洞】这次没有交来日记。用户问看不看得到，"
                + "可以说还没听到对方写过什么，请对方愿意的话直接告诉小满。"
                + "不要说不能翻，不要说自己没有权限。");
        }
        // Relationship stage and game stats are added only when a server URL is set.
        if (IsConfigured)
        {
            var vocative = UserProfile.ResolveAddress(_repo.Settings.Get("user_address"));
            var stagePrompt = RelationshipState.GetStagePrompt(_repo, CharacterId, vocative, replyLocale);
            if (stagePrompt != null) systemParts.Add(stagePrompt);
            var latestGame = InteractionLogger.GetLatestGame(_repo, CharacterId, replyLocale);
            if (latestGame != null) systemParts.Add(latestGame);
            var recentStats = InteractionLogger.GetRecentSummary(_repo, CharacterId, 7, replyLocale);
            if (recentStats != null) systemParts.Add(recentStats);
        }
        // One bubble format rule near the end (after portrait/local desk).
        systemParts.Add(ChatBubble.FormatRule(replyLocale));
        // Voice rut breaker — last (see VoiceFatigue).
        if (_fatigue.NeedsToneShift())
            systemParts.Add(VoiceFatigue.ShiftRule(_fatigue.RepeatedFingerprint(), replyLocale));
        if (systemParts.Count > 0)
            result.Add(new AiChatService.Msg("system", string.Join("\n\n", systemParts)));
        result.AddRange(SelectWindow(history, ContextCharBudget, MaxMessageChars, MaxLatestMessageChars));
        return result;
    }

    // Append to the opening system message without creating an extra one (clean single-system prompts).
    private static void AppendSystem(List<AiChatService.Msg> messages, string block)
    {
        // The nudge cue and the relationship block are joined onto the existing system text, so
        // the request carries one system message.
        if (messages.Count > 0 && messages[0].Role == "system")
            messages[0] = messages[0] with { Content = messages[0].Content + "\n\n" + block };
        else
            messages.Insert(0, new AiChatService.Msg("system", block));
    }

    // One rule for the whole round, saying plainly whether web search is available.
    private string RoundSearchRule()
    {
        if (!CanSearch())
            return "【这一轮】不能联网。不要演自己上网转了一圈。"
                + "当天的新闻、天气、汇率、大盘，说没看到，不报数字，不编，也不要教用户去哪查。";
        return "【这一轮】可以联网。新闻、天气、汇率、大盘、时刻和今天发生了什么，"
            + "按搜索结果写结论、数字和来源。不要改成让用户自己去查。";
    }

    private bool CanSearch()
    {
        var s = _repo.Settings;
        return s.GetBool("ai_web_search") && AiChatService.SupportsServerSearch(s.Get("ai_server_url"));
    }

    public async Task<string?> SendAsync(string text)
    {
        var s = _repo.Settings;
        var serverUrl = s.Get("ai_server_url") ?? "";
        var apiKey = s.GetProtected("ai_api_key");
        var model = s.Get("ai_model") ?? "";
        var webSearch = CanSearch();
        // The epoch is captured before the user turn is stored, so a clear at any later point
        // discards the reply.
        var epoch = Volatile.Read(ref _clearEpoch);
        _repo.Chat.Add("user", text, CharacterId);
        if (UserPortrait.IsEnabled(_repo.Settings)) MemoryRuntime.NoteChat(_repo, text);
        var replyLocale = ChatLanguage.ReplyLocale(I18n.Language, text);
        // Decide on the memory this send saw, before the request leaves. What persists
        // is committed only after the reply lands.
        var decision = RelationshipState.Decide(_repo, this, text, replyLocale);
        var messages = BuildRequestMessages();
        if (!string.IsNullOrEmpty(decision.Block))
            AppendSystem(messages, decision.Block);
        var raw = await SendWithOneRetry(serverUrl, apiKey, model, messages, webSearch, thinking: true);
        var parsed = ChatBubble.ParseReply(raw);
        LastThought = parsed.Thought;
        var visible = SpokenBubbles(parsed);
        // A history clear that lands while this call is in flight increments the epoch: the reply must NOT
        // repopulate the just-cleared thread.
        if (Volatile.Read(ref _clearEpoch) != epoch) return null;
        LastBubbles = visible;
        RememberVoice(visible);
        var reply = string.Join("\n", visible);
        _repo.Chat.Add("assistant", reply, CharacterId);
        // The relationship state is committed only after the reply is stored, so a failed or
        // discarded send leaves it unchanged.
        RelationshipState.Commit(_repo, CharacterId, decision);
        // These run without being awaited, and their failures are not observed here.
        _ = SummarizeIfNeededAsync();
        _ = PortraitIfNeededAsync();
        return reply;
    }

    // Proactive nudge: the PET speaks first. Persisted as an
    // assistant turn so it shows up in chat history with its own bubbles. Returns null when
    // AI is off, the history was cleared meanwhile, or nothing visible came back.
    public readonly record struct NudgeResult(long MessageId, IReadOnlyList<string> Bubbles);

    public async Task<NudgeResult?> NudgeAsync(string cue)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(cue)) return null;
        var s = _repo.Settings;
        var serverUrl = s.Get("ai_server_url") ?? "";
        var apiKey = s.GetProtected("ai_api_key");
        var model = s.Get("ai_model") ?? "";
        var epoch = Volatile.Read(ref _clearEpoch);
        // Nudges use the UI language rather than guessing from the last user message.
        var messages = BuildRequestMessages(forceLocale: I18n.Language);
        if (messages.Count > 0 && messages[0].Role == "system")
            messages[0] = messages[0] with { Content = messages[0].Content + "\n\n" + cue };
        else
            messages.Insert(0, new AiChatService.Msg("system", cue));
        // No thinking for a nudge.
        var parsed = ChatBubble.ParseReply(await SendWithOneRetry(serverUrl, apiKey, model, messages, CanSearch()));
        LastThought = parsed.Thought;
        // Nudges skip the fallback line and drop bubbles not in the UI language, so a nudge can
        // come back empty and return null.
        var visible = SpokenBubbles(parsed, fallback: false)
            .Where(b => ChatLanguage.MatchesLocale(I18n.Language, b)
                || XiaomanStickers.IsMarker(b))
            .ToList();
        if (Volatile.Read(ref _clearEpoch) != epoch || visible.Count == 0) return null;
        LastBubbles = visible;
        RememberVoice(visible);
        var reply = string.Join("\n", visible);
        var id = _repo.Chat.Add("assistant", reply, CharacterId);
        return new NudgeResult(id, visible);
    }

    // Condense the ORIGINAL old turns (not a rolling summary), chunk by chunk, into chat_summary,
    // and never re-summarize a message range that has already been folded in.
    public async Task SummarizeIfNeededAsync()
    {
        // Keeps a second fold from starting while one is in flight; the flag is reset in finally
        // even on failure.
        if (_summarizing) return;
        var epoch = Volatile.Read(ref _clearEpoch);
        // A missing or unparsable fold point leaves upto at 0, so every old message is a
        // candidate.
        long.TryParse(_repo.Settings.Get(SummaryUptoKey), out var upto);
        var all = _repo.Chat.GetRecent(1000, CharacterId);
        // Only messages outside the newest KeepRecentCount and past the stored fold point count as
        // stale. Example: 75 messages with the fold point below all of them gives 55 stale ones,
        // enough to fold; 45 messages give 25, which is below SummarizeBatchSize, so nothing
        // happens.
        var stale = all.Take(Max(0, all.Count - KeepRecentCount)).Where(m => m.Id > upto).ToList();
        if (stale.Count < SummarizeBatchSize) return;
        _summarizing = true;
        try
        {
            var s = _repo.Settings;
            var serverUrl = s.Get("ai_server_url") ?? "";
            var apiKey = s.GetProtected("ai_api_key");
            var model = s.Get("ai_model") ?? "";
            var prev = GetSummary() ?? "（无）";
            var chunk = string.Join("\n", stale.Select(m => (m.Role == "user" ? "用户" : "角色") + ": " + Truncate(m.Content, MaxMessageChars)));
            var resp = await AiChatService.SendAsync(serverUrl, apiKey, model, new[]
            {
                new AiChatService.Msg("system", "你是对话记忆压缩助手。把「新增旧对话」合并进「已有摘要」，输出一段不超过200字的要点式摘要。优先保留：用户的名字和称呼、喜好、约定、重要事件、情绪转折。只输出摘要本身，不要任何解释。"),
                new AiChatService.Msg("user", "已有摘要：\n" + prev + "\n\n新增旧对话：\n" + chunk),
            });
            // The epoch is read before the await; any ClearHistory during the call changes it and
            // drops the result.
            if (Volatile.Read(ref _clearEpoch) != epoch) return; // history cleared mid-flight: don't resurrect the character summary
            s.Set(SummaryKey, Truncate(resp, SummaryMaxChars));
            // The pointer is written after the summary, so a failure between the two steps
            // re-folds the same range instead of skipping it.
            s.Set(SummaryUptoKey, stale[^1].Id.ToString()); // advance the fold point ONLY on success
        }
        catch
        {
            // AI call failed: do not advance the fold pointer; retry next conversation, nothing breaks.
        }
        finally { _summarizing = false; }
    }

    // Distilled user portrait ("Understanding").
    public async Task PortraitIfNeededAsync()
    {
        if (!FeatureFlags.AiEnabled) return;
        if (!UserPortrait.IsEnabled(_repo.Settings)) return;
        if (string.IsNullOrWhiteSpace(_repo.Settings.Get("ai_server_url"))) return;
        long.TryParse(_repo.Settings.Get("user_portrait_upto"), out var upto);
        if (!UserPortrait.ShouldRefresh(_repo.Chat.GetRecent(200, CharacterId), upto)) return;
        await PortraitFold.KickChat(_repo, CharacterId);
    }

    public void ClearHistory(bool cancelPending = true)
    {
        // The epoch is bumped first so in-flight sends, nudges and summaries see the change before
        // the stored history is wiped.
        Interlocked.Increment(ref _clearEpoch);
        if (cancelPending) CancelPending();
        _fatigue.Clear();
        _repo.Chat.Clear(CharacterId);
        // An empty string reads back as no summary, and an empty fold point parses to 0, so the
        // next fold starts from scratch.
        _repo.Settings.Set(SummaryKey, "");
        _repo.Settings.Set(SummaryUptoKey, "");
    }

    public void CancelPending()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task<string> SendWithOneRetry(string serverUrl, string apiKey, string model,
        IEnumerable<AiChatService.Msg> messages, bool webSearch, bool thinking = false)
    {
        try
        {
            return await SendOnce(serverUrl, apiKey, model, messages, webSearch, thinking);
        }
        catch (Exception ex) when (IsRetryable(ex))
        {
            // The 800 ms pause honours a user cancel; a cancel here propagates instead of
            // triggering the second attempt.
            try { await Task.Delay(800, _cts?.Token ?? default); }
            catch (OperationCanceledException) { throw; }
            // The second attempt's failure is not caught, so at most two requests go out.
            return await SendOnce(serverUrl, apiKey, model, messages, webSearch, thinking);
        }
    }

    private async Task<string> SendOnce(string serverUrl, string apiKey, string model,
        IEnumerable<AiChatService.Msg> messages, bool webSearch, bool thinking = false)
    {
        // Each attempt replaces the shared source, so CancelPending only reaches the newest
        // request.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // The linked source adds a timeout of 60 s with thinking and 25 s without, while a user
        // cancel still flows through _cts.
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        bound.CancelAfter(TimeSpan.FromSeconds(thinking ? 60 : 25));
        try
        {
            return await AiChatService.SendAsync(serverUrl, apiKey, model, messages, webSearch, bound.Token, thinking);
        }
        catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
        {
            throw new TimeoutException("对方半天没有回话，过一会儿再发。");
        }
    }

    // 503 means "load shed, nothing wrong with the request", so one retry is safe.
    // A timeout here waited for a reply that never came.
    private static bool IsRetryable(Exception ex)
        => ex is TimeoutException
           || ex is HttpRequestException h && h.Message.Contains("503", StringComparison.Ordinal);

    // How the prompt refers to the user.
    private static string AddressLockRule(string? saved, string vocative) => !UserProfile.IsChosen(saved)
        ? I18n.T("addr.lock_unknown")
        : I18n.IsSister(vocative) ? I18n.T("addr.lock_sister")
        : I18n.IsBrother(vocative) ? I18n.T("addr.lock_brother")
        : I18n.T("addr.lock_custom", ("vocative", vocative));

    internal void RememberVoice(IReadOnlyList<string> bubbles)
    {
        // Sticker markers are left out so the fingerprint reflects only spoken text.
        var said = new List<string>(bubbles.Count);
        foreach (var b in bubbles)
            if (!XiaomanStickers.IsMarker(b)) said.Add(b);
        _fatigue.Record(VoiceFatigue.Fingerprint(said));
    }

    // What should reach the overlay now: each bubble gets the user's actual chosen address locked in.
    private List<string> SpokenBubbles(ChatBubble.ParsedReply parsed, bool fallback = true)
    {
        var userAddress = _repo.Settings.Get("user_address");
        var accepted = new List<string>();
        foreach (var raw in parsed.Bubbles)
        {
            // A sticker request coming off the model becomes the sticker marker the overlay draws.
            string? visible;
            if (XiaomanStickers.TryParse(raw, out var ask))
                visible = "[STICKER:" + XiaomanStickers.Mix(ask, System.Random.Shared.Next()) + "]";
            else
            {
                // A bubble that becomes blank after the address lock and trim is dropped instead
                // of shown as an empty bubble.
                var locked = UserProfile.LockUserAddress(raw, userAddress)?.Trim();
                visible = string.IsNullOrWhiteSpace(locked) ? null : locked;
            }
            if (!string.IsNullOrWhiteSpace(visible)) accepted.Add(visible);
        }

        // One suggested sticker, after the reply and without asking the model again.
        var suggested = XiaomanStickers.Suggest(accepted);
        if (suggested != null)
            accepted.Add("[STICKER:" + XiaomanStickers.Mix(suggested, System.Random.Shared.Next()) + "]");

        // When nothing is left, fall back to a chosen line so the bubble is not a blank hole.
        var visibleList = XiaomanStickers.Accept(accepted).ToList();

        // The fallback applies only when every bubble was dropped, including stickers removed by
        // Accept.
        if (visibleList.Count == 0 & fallback)
        {
            var picked = UserProfile.LockUserAddress(I18n.T("chat.think_fallback"), userAddress)?.Trim();
            if (!string.IsNullOrWhiteSpace(picked)) visibleList.Add(picked);
        }
        // Kaomoji are woven in last, so they never affect the fallback decision.
        return XiaomanKaomoji.Weave(visibleList).ToList();
    }

    /// <summary>
    /// The ellipsis is added past the limit, so a truncated string is max + 1 characters long.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : text[..max] + "…";
}

public static class ChatLanguage
{
    public static string ReplyLocale(string uiLanguage, string? userText)
    {
        var fallback = I18n.Normalize(uiLanguage);
        var (hanCount, latinCount) = ScriptCounts(userText ?? string.Empty);
        // Example: "ok" has 0 Han and 2 Latin, so the reply is English; a single Latin letter with
        // no Han falls through to the UI language.
        if (hanCount == 0 && latinCount >= 2) return "en";
        // Example: "hello 你好" has 5 Latin letters and 2 Han, so it fails the six-letter threshold
        // and the Han rule picks Chinese.
        if (latinCount >= 6 && latinCount > hanCount * 2) return "en";
        // For Chinese, the traditional or simplified choice comes from the UI language, never from
        // the text.
        if (hanCount >= 2 && hanCount >= latinCount)
            return fallback == "zh-Hant" ? "zh-Hant" : "zh-Hans";
        return fallback;
    }

    public static string LockRule(string locale) => I18n.Normalize(locale) switch
    {
        "en" => "[Language lock]\n"
            + "The latest user message is in English. Reply in English only: spoken lines AND every parenthetical action.\n"
            + "Always write the third-person name as Xiaoman. Never write 小满, 狐小满, or any other Chinese characters.\n"
            + "Write (ears perk up) with ASCII parentheses. Never write （耳朵轻轻抖了抖） or any fullwidth-parenthesis Chinese stage direction.\n"
            + "Do not mix languages in one message. The vocative the user already chose (Dad, Brother, or a custom word) stays as-is.",
        "zh-Hant" => "【語言鎖定】\n"
            + "使用者這句是中文。整段回覆只用中文：台詞、第三人稱「小滿」、括號裡的小動作都要中文。\n"
            + "寫（豎起耳朵）（把毛絨球輕輕推過去），不要在中文句子裡夾 (ears perk up) 這類英文動作。\n"
            + "同一則訊息不要中英夾雜。使用者選好的稱呼保持原樣。",
        _ => "【语言锁定】\n"
            + "用户这句是中文。整段回复只用中文：台词、第三人称「小满」、括号里的小动作都要中文。\n"
            + "写（竖起耳朵）（把毛绒球轻轻推过去），不要在中文句子里夹 (ears perk up) 这类英文动作。\n"
            + "同一条消息不要中英夹杂。用户选好的称呼保持原样。",
    };

    public static bool MatchesLocale(string locale, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var (han, latin) = ScriptCounts(text);
        var normalized = I18n.Normalize(locale);
        // English = no CJK. Mixed script (e.g. "你好 Xiao Man") still counts as Chinese so we
        // don't discard a pure-Chinese half of a bilingual line.
        if (normalized == "en") return han == 0 && latin >= 1;
        // Text with no letters of either script, such as emoji or punctuation, counts as Chinese
        // but never as English.
        return han >= 1 || latin == 0;
    }

    private static (int Han, int Latin) ScriptCounts(string text)
    {
        int han = 0, latin = 0;
        foreach (var ch in text)
        {
            if (IsCjk(ch)) han++;
            else if (IsLatin(ch)) latin++;
        }
        return (han, latin);
    }

    private static bool IsLatin(char ch) => char.IsAsciiLetter(ch);

    /// <summary>
    /// Covers CJK Extension A, the Unified Ideographs block and kana, so Japanese kana also count
    /// toward the Han total.
    /// </summary>
    private static bool IsCjk(char ch) =>
        ch is >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF' or >= '\u3040' and <= '\u30FF';
}
