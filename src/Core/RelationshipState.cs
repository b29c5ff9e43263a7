/*
 * Tracks a character's relationship stage from the user's confessions. ClassifyAddress sorts the
 * stored user_address into a tier, which sets how many rejections are needed and which tone a
 * rejection uses. Decide reads the relationship row and returns a rendered ConfessionDecision
 * without writing anything, and Commit then stores that decision, so they are called in that
 * order. GetStagePrompt turns the stored stage into a localised prompt carrying the address.
 */
using System;
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

/// <summary>
/// 告白这一格的判定结果。显示文本已经按 locale 渲染好，调用方拿来就能说。
/// </summary>
public readonly record struct ConfessionDecision(
    ConfessionKind Kind,
    string? Block,   // 非 None 时是要直接说的那句；落到 None 时是 null
    int StoredRejects,
    string Today);

public static class RelationshipState
{
    private static readonly string[] FamilyTerms = { "爸爸", "妈妈", "老爸", "老妈", "闺女", "女儿", "儿子" };
    private static readonly string[] FamilyWords = { "爹", "娘" };
    private static readonly string[] SiblingTerms = { "哥哥", "弟弟", "姐姐", "妹妹" };

    public static AddressTier ClassifyAddress(string? address)
    {
        // Tiers are tried FamilyDirect first and Sibling second, so an address holding terms of
        // both kinds is FamilyDirect.
        if (string.IsNullOrWhiteSpace(address)) return AddressTier.Other;
        string a = address.Trim();
        foreach (var term in FamilyTerms)
            if (a.Contains(term, StringComparison.Ordinal)) return AddressTier.FamilyDirect;
        // These single characters count only as standalone words: "老爹" does not match because 老 is
        // a CJK character, while "我的娘" matches because 的 is a boundary.
        foreach (var word in FamilyWords)
            if (HasIndependentWord(a, word)) return AddressTier.FamilyDirect;
        foreach (var term in SiblingTerms)
            if (a.Contains(term, StringComparison.Ordinal)) return AddressTier.Sibling;
        return AddressTier.Other;
    }

    private static bool HasIndependentWord(string text, string word)
    {
        int start = 0;
        while (start <= text.Length - word.Length)
        {
            int i = text.IndexOf(word, start, StringComparison.Ordinal);
            if (i < 0) return false;
            bool leftOk = i == 0 || IsWordBoundary(text[i - 1]);
            bool rightOk = i + word.Length >= text.Length || IsWordBoundary(text[i + word.Length]);
            if (leftOk && rightOk) return true;
            // Moving one past this hit lets a later occurrence still satisfy both boundaries.
            start = i + 1;
        }
        return false;
    }

    /// <summary>
    /// Anything outside the CJK Unified Ideographs range U+4E00–U+9FFF, such as spaces, punctuation
    /// or Latin letters, is a boundary, and so are 之 and 的.
    /// </summary>
    private static bool IsWordBoundary(char c) => c is '之' or '的' || c < 0x4E00 || c > 0x9FFF;

    /// <summary>
    /// FamilyDirect and Other both need 4 rejections.
    /// </summary>
    public static int RequiredRejects(AddressTier tier) => tier == AddressTier.Sibling ? 6 : 4;

    public static int StageFor(int rejectCount, AddressTier tier, bool accepted)
    {
        if (accepted) return 3;
        int required = RequiredRejects(tier);
        if (rejectCount >= required) return 2;
        // Example for Other, where 4 are required: 0–1 rejects give stage 0, 2–3 give stage 1 and
        // 4 or more give stage 2; Sibling needs 3 for stage 1 and 6 for stage 2.
        if (rejectCount * 2 >= required) return 1;
        return 0;
    }

    public static int GetStage(Repo repo, string characterId)
        => repo.Relationships.Get(characterId).Stage;

    public static bool CanBreakThrough(Repo repo, ChatController chat, int stage,
        int rejectCount, string? lastConfession)
    {
        if (!chat.IsConfigured) return false;
        if (stage == 3) return false;
        Character? c = repo.Characters.Get(chat.CharacterId);
        if (c is null || c.AffinityLevel < 5) return false;
        AddressTier tier = ClassifyAddress(repo.Settings.Get("user_address"));
        // A FamilyDirect address can never break through, however many rejections pile up.
        if (tier == AddressTier.FamilyDirect) return false;
        if (rejectCount < RequiredRejects(tier)) return false;
        string today = TimeUtils.Today();
        // At most one confession per calendar day can break through.
        if (lastConfession == today) return false;
        return true;
    }

    /// <summary>
    /// 阶段提示词。地址带进去，让 agent 知道该怎么叫。
    /// locale 由调用方给。
    /// </summary>
    public static string GetStagePrompt(Repo repo, string characterId, string address, string? locale)
    {
        RelationshipRow rel = repo.Relationships.Get(characterId);
        AddressTier tier = ClassifyAddress(repo.Settings.Get("user_address"));
        // Stage 2 has a separate key for FamilyDirect, any stage above 3 uses the stage 3 key, and
        // other values such as negatives fall to stage 0.
        string key = rel.Stage switch
        {
            1 => "rel.stage.1",
            2 when tier == AddressTier.FamilyDirect => "rel.stage.2.direct",
            2 => "rel.stage.2",
            >= 3 => "rel.stage.3",
            _ => "rel.stage.0"
        };
        return I18n.TFor(locale, key, ("address", address));
    }

    /// <summary>
    /// 判一句话是不是告白，落在哪一格，就说哪句。
    ///
    /// 只判定，不落库，不碰气泡：落库放在 Commit。
    /// </summary>
    public static ConfessionDecision Decide(Repo repo, ChatController chat, string? text, string? locale)
    {
        string today = TimeUtils.Today();
        if (!chat.IsConfigured || !ConfessionDetector.IsConfession(text))
            return new(ConfessionKind.None, null, 0, today);

        RelationshipRow rel = repo.Relationships.Get(chat.CharacterId);
        string address = UserProfile.ResolveAddress(repo.Settings.Get("user_address"));
        AddressTier tier = ClassifyAddress(repo.Settings.Get("user_address"));
        // Order matters: an accepted relationship answers before the same-day check, and a
        // same-day repeat answers before the breakthrough test, so neither outcome is counted
        // again.
        if (rel.Stage == 3)
        {
            return new(ConfessionKind.AlreadyAccepted, Wrap(locale, address, Math.Max(1, rel.RejectCount), "rel.tone.accept"),
                rel.RejectCount, today);
        }
        if (rel.LastConfession == today)
        {
            // The n shown is the stored count, at least 1, because today's attempt was already
            // counted.
            string tone = ToneKey(tier, rel.RejectCount, sameDay: true);
            return new(ConfessionKind.SameDay, Wrap(locale, address, Math.Max(1, rel.RejectCount), tone),
                rel.RejectCount, today);
        }
        if (CanBreakThrough(repo, chat, rel.Stage, rel.RejectCount, rel.LastConfession))
            return new(ConfessionKind.FirstAccept, Wrap(locale, address, rel.RejectCount + 1, "rel.tone.accept"),
                rel.RejectCount, today);
        {
            string tone = ToneKey(tier, rel.RejectCount, sameDay: false);
            return new(ConfessionKind.Reject, Wrap(locale, address, rel.RejectCount + 1, tone),
                rel.RejectCount, today);
        }
    }

    public static void Commit(Repo repo, string characterId, ConfessionDecision decision)
    {
        // These kinds change nothing in storage; for SameDay, the day's rejection was already
        // counted.
        if (decision.Kind is ConfessionKind.None or ConfessionKind.AlreadyAccepted or ConfessionKind.SameDay)
            return;
        AddressTier tier = ClassifyAddress(repo.Settings.Get("user_address"));
        if (decision.Kind == ConfessionKind.FirstAccept)
        {
            // decision.Today is used instead of a fresh date, so a midnight between Decide and
            // Commit still records the day of the decision.
            repo.Relationships.Accept(characterId, decision.Today, TimeUtils.NowIso());
            return;
        }
        // StoredRejects was read in Decide, so the new count adds this rejection, while the tier
        // is read again from current settings. Example for Other: stored 1 gives n = 2 and stage
        // 1.
        int n = decision.StoredRejects + 1;
        int stage = StageFor(n, tier, accepted: false);
        repo.Relationships.Reject(characterId, n, stage, decision.Today);
    }

    /// <summary>被拒时的语气档位。</summary>
    public static string ToneKey(AddressTier tier, int storedRejects, bool sameDay)
    {
        int required = RequiredRejects(tier);
        // A same-day repeat reuses the attempt already counted, while a new attempt counts itself.
        int n = sameDay ? Math.Max(1, storedRejects) : storedRejects + 1;
        double ratio = (double)n / required;
        // Example: Sibling with 2 stored and a new attempt gives n = 3 and ratio 0.5, so waver;
        // Other with 3 stored gives n = 4 and ratio 1.0, so conflict.
        if (ratio < 0.5) return "rel.tone.shock";
        if (ratio < 1.0) return "rel.tone.waver";
        return tier == AddressTier.FamilyDirect ? "rel.tone.serious" : "rel.tone.conflict";
    }

    /// <summary>
    /// The tone text is rendered first, then embedded as body in the wrapper text along with
    /// address and n.
    /// </summary>
    private static string Wrap(string? locale, string address, int n, string toneKey)
        => I18n.TFor(locale, "rel.confess.wrap",
            ("address", address),
            ("n", n.ToString()),
            ("body", I18n.TFor(locale, toneKey, ("address", address))));
}
