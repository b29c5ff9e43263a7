/*
 * Keeps a long-term user portrait current. It sends the portrait to the configured AI service with
 * new journal text and, when asked, new chat lines, then stores the rewritten portrait. Kick runs
 * at most one fold at a time; a call made while a fold is running sets a flag, and the running
 * fold loops once more instead of starting a second one. Each run first drains pending journal
 * pages one at a time, committing a page's fold offset only after its reply parses. It then
 * optionally folds chat messages newer than a stored message-id watermark. A failed request or an
 * unparseable reply ends the run and leaves the offset or watermark unchanged.
 */
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

public static class PortraitFold
{
    public const int UnfoldedChatChars = 4000;

    static readonly SemaphoreSlim Flight = new(1, 1);
    static int _again;

    public static string BuildUserMessage(string portrait, string? journalChunk, string? chatLines)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("已有画像：\n");
        sb.Append(string.IsNullOrWhiteSpace(portrait) ? "（无）" : portrait);
        if (!string.IsNullOrWhiteSpace(journalChunk))
        {
            sb.Append("\n\n新增日记：\n");
            sb.Append(journalChunk);
        }
        if (!string.IsNullOrWhiteSpace(chatLines))
        {
            sb.Append("\n\n新增对话：\n");
            sb.Append(chatLines);
        }
        return sb.ToString();
    }

    public static string ChatLines(IReadOnlyList<ChatMessage> slice)
    {
        return string.Join("\n", slice.Select(m =>
        {
            // Each message is cut to the chat controller's maximum length, with an ellipsis
            // appended, and labeled as either user or character.
            var content = m.Content.Length <= ChatController.MaxMessageChars ? m.Content : m.Content[..ChatController.MaxMessageChars] + "…";
            return (m.Role == "user" ? "用户" : "角色") + ": " + content;
        }));
    }

    public static Task KickJournal(Repo repo, string characterId) => Kick(repo, characterId, false);

    public static Task KickChat(Repo repo, string characterId) => Kick(repo, characterId, true);

    /// <summary>后台折叠；已在跑时只记下再跑一次。</summary>
    public static async Task Kick(Repo repo, string characterId, bool includeChat)
    {
        // A zero timeout makes this a try-acquire. If a fold is already running, only the rerun
        // flag is set and this call returns at once.
        if (!await Flight.WaitAsync(0).ConfigureAwait(false))
        {
            Interlocked.Exchange(ref _again, 1);
            return;
        }

        try
        {
            do
            {
                // The flag is cleared before each pass. Any number of Kicks arriving during the
                // pass set it again, and together they cause one more pass.
                Interlocked.Exchange(ref _again, 0);
                await RunOnce(repo, characterId, includeChat).ConfigureAwait(false);
            } while (Interlocked.CompareExchange(ref _again, 0, 1) == 1);
        }
        finally
        {
            Flight.Release();
            // A Kick that set the flag after the loop's last check but before the release would
            // otherwise be lost. So a fresh Kick is started here with this call's arguments,
            // without waiting for it.
            if (Volatile.Read(ref _again) == 1)
                _ = Kick(repo, characterId, includeChat);
        }
    }

    static async Task RunOnce(Repo repo, string characterId, bool includeChat)
    {
        if (!Ready(repo)) return;

        var settings = repo.Settings;
        var serverUrl = settings.Get("ai_server_url") ?? "";
        var apiKey = settings.GetProtected("ai_api_key");
        var model = settings.Get("ai_model") ?? "";

        // 先日记：一篇就写一篇，写成再进库
        for (; ; )
        {
            var page = repo.Journal.OldestPending();
            if (page is null) break;

            var chunk = JournalFoldPlan.Plan(
                page.Body,
                page.UpdatedAt,
                page.FoldOffset,
                page.FoldUpdatedAt);

            // When the plan says nothing needs sending, the page's new offset is committed without
            // making a request.
            if (!chunk.Request)
            {
                repo.Journal.CommitFold(page.Id, chunk.NewOffset, page.UpdatedAt);
                continue;
            }

            string raw;
            try
            {
                raw = await AiChatService.SendAsync(
                    serverUrl,
                    apiKey,
                    model,
                    Prompt(settings, chunk.Outbound, null)).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            var parsed = PortraitFoldParser.Parse(raw);
            if (!parsed.Ok) return;

            // The portrait is saved before the page's offset is committed. Care lines are replaced
            // only when the reply contained any.
            settings.Set("user_portrait", parsed.Portrait);
            repo.Journal.CommitFold(page.Id, chunk.NewOffset, page.UpdatedAt);
            if (parsed.Lines.Length > 0) JournalCareStore.ReplaceLines(settings, parsed.Lines);
        }

        if (!includeChat) return;

        // 再对话：水位仍只认对话
        var upto = long.TryParse(settings.Get("user_portrait_upto"), out var stored) ? stored : 0;
        // Only the latest 200 messages for this character are considered. The watermark saved
        // afterwards is the id of the last message in the folded slice.
        var rows = repo.Chat.GetRecent(200, characterId);
        if (!UserPortrait.ShouldRefresh(rows, upto)) return;

        var slice = UserPortrait.SliceSince(rows, upto);
        if (slice.Count == 0) return;

        string chatRaw;
        try
        {
            chatRaw = await AiChatService.SendAsync(
                serverUrl,
                apiKey,
                model,
                Prompt(settings, null, ChatLines(slice))).ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        var chatParsed = PortraitFoldParser.Parse(chatRaw);
        if (!chatParsed.Ok) return;

        settings.Set("user_portrait", chatParsed.Portrait);
        settings.Set("user_portrait_upto", slice[^1].Id.ToString());
    }

    /// <summary>
    /// A run needs the AI feature flag, the portrait setting turned on and a non-blank server URL;
    /// otherwise it does nothing.
    /// </summary>
    static bool Ready(Repo repo) =>
        FeatureFlags.AiEnabled
        && UserPortrait.IsEnabled(repo.Settings)
        && !string.IsNullOrWhiteSpace((repo.Settings.Get("ai_server_url") ?? "").Trim());

    static IEnumerable<AiChatService.Msg> Prompt(SettingsDao settings, string? journalChunk, string? chatLines)
    {
        var portrait = UserPortrait.Get(settings);

        yield return new AiChatService.Msg(
            "system",
            "你是用户画像整理助手。根据「已有画像」、新增日记和新增对话，整篇重写对这位用户的长期了解。理解尽量深，但总长不超过一万字。接近一万字时压缩已经过去的事和重复句，保留还在影响这个人的事。不要靠截断后半段来凑字数。只记材料里出现过的事。不推测没写过的家事、姓名、诊断。不记密码、密钥、验证码、银行卡。称呼以用户已经选好的为准，不要在画像里另写哥哥或姐姐。画像使用这些标题（没有内容的块可以不写，但至少保留两块）：【这个人是谁】【最近在经历】【情绪和怎样安慰】【关系里的人】【还没完的事】【已经过去】。情绪重的事写进「情绪和怎样安慰」：对方需要被听，还是在问办法。已经结束的事从「还没完的事」移到「已经过去」。如果这次材料里有日记，在画像之后另起一行只写 --- ，然后写「惦记：」，再写 4 到 6 行。每行格式为「- mood｜一句」或 event、person。竖线必须是全角｜。每句不超过40个字，小满的口吻，自称小满，第三人称，像忽然想起来，不要清单，不要建议列表，不要再问已经过去的事。没有日记就不要写惦记段。不要解释。");

        yield return new AiChatService.Msg(
            "user",
            BuildUserMessage(portrait, journalChunk, chatLines));
    }
}
