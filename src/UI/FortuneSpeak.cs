/*
 * Turns a day's fortune card into lines the pet speaks, in two tiers. Appear, NeedBirth and
 * AlreadyRead show a localized line at once, with no model involved. ExplainTodayAsync builds a
 * system prompt from the active character's persona plus fortune rules, and a user cue listing the
 * chart and day facts. It sends both to the configured chat server and returns the trimmed reply
 * or null. Callers treat null as "say nothing more", so when the model fails the instant line
 * stands alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

/// <summary>
/// 把运势卡变成桌宠自己说的话。
///
/// 两档：
///   字库（I18n.T "fortune.speak.appear.N"）—— 始终可用，0 模型零等待
///   信（FortuneText → AI）—— 依赖云端模型；挂了静默，只留字库那句
/// </summary>
public static class FortuneSpeak
{
    /// <summary>
    /// Number of fortune.speak.appear.N keys Appear rotates through; with 3, Pick yields 0, 1 or 2.
    /// </summary>
    private const int  AppearPool   = 3;
    /// <summary>
    /// Upper bound on the whole model request: the token source cancels it after 25 seconds, and
    /// the catch turns that into null.
    /// </summary>
    private static readonly TimeSpan LetterTimeout = TimeSpan.FromSeconds(25);

    // ── 先出现：字库那句 ─────────────────────────────────────

    /// <summary>点下桌宠时说的第一句，和信无关。</summary>
    public static void Appear(FortuneDay card)
    {
        // On solar-term days the rotating pool is skipped, and the term's name, looked up by
        // SolarTermIndex, is put into the term line.
        var line = card.IsSolarTermDay
            ? I18n.T("fortune.speak.term",
                new[] { ("term", SolarTerms.Names[card.SolarTermIndex]) })
            : I18n.T($"fortune.speak.appear.{Pick(card, AppearPool)}");
        App.MainWindow?.ShowFloatingText(line, isQuote: true, delayMs: 0);
    }

    /// <summary>还没填生日——不编运势，只认这件事。</summary>
    public static void NeedBirth()
        => App.MainWindow?.ShowFloatingText(I18n.T("fortune.speak.need_birth"),
            isQuote: true, delayMs: 0);

    /// <summary>今天已经读过牌了。</summary>
    public static void AlreadyRead()
        => App.MainWindow?.ShowFloatingText(I18n.T("fortune.speak.already"),
            isQuote: true, delayMs: 0);

    // ── 再问：要不要靠近点 ───────────────────────────────────

    /// <summary>模型开了、服务器在填着——此刻有信可寄。</summary>
    public static bool LetterAvailable
    {
        get
        {
            var repo = App.Repo;
            // True only when AI is switched on, the repository exists and a non-blank server URL
            // is stored; the key and model are not checked here.
            return FeatureFlags.AiEnabled && repo != null &&
                   !string.IsNullOrWhiteSpace(repo.Settings.Get("ai_server_url"));
        }
    }

    /// <summary>
    /// 让模型把卡面读成陪伴话。
    /// 出错 / 超时 / 回空：返回 null，调用方当没事发生。
    /// </summary>
    public static async Task<string?> ExplainTodayAsync(BaziChart chart, FortuneDay day)
    {
        var repo = App.Repo;
        // Repo is read once into a local so the rest of the method uses one non-null reference.
        if (repo == null || !LetterAvailable) return null;

        try
        {
            var chat   = new ChatController(repo, App.Engine.ActiveCharacterId);
            var persona = chat.BuildPersonaPrompt() ?? "";
            var url    = repo.Settings.Get("ai_server_url") ?? "";
            var key    = repo.Settings.GetProtected("ai_api_key");
            var model  = repo.Settings.Get("ai_model") ?? "";

            using var cts = new System.Threading.CancellationTokenSource(LetterTimeout);
            // Web search and thinking are turned off. The system message is the persona text
            // followed by the fortune rules and language lock from SystemExtra.
            var reply = await AiChatService.SendAsync(url, key, model, new[]
            {
                new AiChatService.Msg("system", persona + "\n\n" + SystemExtra()),
                new AiChatService.Msg("user",   ExplainCue(chart, day)),
            }, webSearch: false, cts.Token, thinking: false).ConfigureAwait(false);

            // The reply is cut to 700 characters. A null reply throws in Trim, and the catch
            // returns null for it.
            reply = TrimReply(reply, 700);
            reply = UserProfile.LockUserAddress(reply, repo.Settings.Get("user_address"));
            return string.IsNullOrWhiteSpace(reply) ? null : reply;
        }
        catch
        {
            // Any failure, including the timeout's cancellation, yields null rather than an
            // exception.
            return null;
        }
    }

    private static string SystemExtra()
        => "\n\n" + I18n.T("fortune.ai.system_extra") +
           "\n\n" + ChatLanguage.LockRule(I18n.Language);

    /// <summary>
    /// 发给模型看的"底牌"：今天是谁、和他是什么关系，不发结论。
    /// </summary>
    private static string ExplainCue(BaziChart chart, FortuneDay day)
    {
        var master = FortuneText.Element(chart.DayMaster);
        var d      = FortuneText.Element(day.DayElement);
        var lines = new List<string>
        {
            I18n.T("fortune.ai.cue_date",    new[]{("date", day.Date), ("pillar", FortuneText.Pillar(day.DayPillar))}),
            I18n.T("fortune.ai.cue_level",   new[]{("level", day.LevelLabel)}),
            I18n.T("fortune.ai.cue_master",
                new[]{("master", master),
                      ("strength", I18n.T(chart.DayMasterStrong ? "fortune.strong" : "fortune.weak"))}),
            I18n.T("fortune.ai.cue_day_wx",  new[]{("element", d), ("pillar", FortuneText.Pillar(day.DayPillar))}),
            I18n.T("fortune.ai.cue_favor",   new[]{("favor", FortuneText.Elements(chart.Favorable))}),
            // 这一天与他是什么关系——把"更顺 / 更费神"那句挂在真实的五行生克上
            I18n.T("fortune.ai.cue_relation",
                new[] { ("day", d), ("master", master), ("relation", RelationPhrase(day.DayElement, chart.DayMaster)) }),
            I18n.T("fortune.ai.cue_instruction"),
        };
        // The cue is one localized line per fact, joined with newlines and ending with the
        // instruction line; it carries facts, not a verdict.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The checks run in order: same element, day generates master, master generates day, day
    /// controls master. Whatever remains is read as master controlling day.
    /// </summary>
    private static string RelationPhrase(WuXing day, WuXing master)
    {
        if (day == master) return I18n.T("fortune.ai.rel.same");
        if (Generates(day, master)) return I18n.T("fortune.ai.rel.sheng");   // 日生日主 = 顺 / 得助
        if (Generates(master, day)) return I18n.T("fortune.ai.rel.xie");     // 日主生日 = 泄 / 耗
        if (Controls(day, master)) return I18n.T("fortune.ai.rel.ke");       // 日克日主 = 压
        return I18n.T("fortune.ai.rel.hold");                                // 日主克日
    }

    /// <summary>
    /// Treats the WuXing values as a ring of 0–4: a value generates the next one and controls the
    /// one two steps on, wrapping at 5. For example, 4 generates 0 and controls 1.
    /// </summary>
    private static bool Generates(WuXing from, WuXing to) => ((int)from + 1) % 5 == (int)to;
    private static bool Controls(WuXing from, WuXing to) => ((int)from + 2) % 5 == (int)to;

    private static string TrimReply(string reply, int max = 400)
    {
        var s = reply.Trim();
        // Example: a 750-character reply keeps its first 700 characters, then drops any whitespace
        // the cut left at the end.
        if (s.Length > max) s = s[..max].Trim();
        return s;
    }

    // 字库挑法：按当天确定（同一天不换话），天数一换就轮一圈
    private static int Pick(FortuneDay card, int pool)
        => (int)(FortuneDay.StableHash(card.Date + "|speak") % (ulong)pool);
}
