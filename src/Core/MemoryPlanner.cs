/*
 * Decides whether the fox character says a memory-based line at boot or on return, instead of the
 * default wake lines. MemoryPlanner is pure: it sorts time away into bands, chooses a diary,
 * recall or miss line or falls back, and records what was said in a MemoryState. It also keeps up
 * to eight short memory points that expire after 21 days or two mentions. MemoryRuntime loads that
 * state from settings, asks the planner, and saves the marked state only when a speakable decision
 * comes back. It then formats the line through I18n with a random variant.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObviZo.Core
{
    /// <summary>一条离线竞争里涉及的回忆受理/说出结果。</summary>
    public sealed record MemoryDecision(
        MemorySpeakKind Kind,
        string? TemplatePrefix,
        int VariantCount,
        string? PointId,
        string? Content,
        string? SourceKind);

    /// <summary>
    /// 回忆层：在原来的随机话术之前插一层判断——如果这次开机/回来，狐狸确实有
    /// 东西可带进镜头，就说那句带内容的；没有才回去走原来的话术。
    ///
    ///   1. 不抢戏。只在开机和回来这两个本来就会开口的口子里与原话术竞争。
    ///   2. 全是纯函数，状态由调用方读写。
    ///   3. 聊天记忆只认安全关键词，且先过密钥过滤；内容写入时截断。
    /// </summary>
    public static class MemoryPlanner
    {
        /// <summary>
        /// MaxPoints caps the stored points, and TtlDays is how long a point lives before Prune
        /// drops it. MaxMentions retires a point once it has been mentioned that many times.
        /// FollowUpDays is the wait after a first mention before the point can be recalled again.
        /// </summary>
        public const int MaxPoints = 8;
        public const int TtlDays = 21;
        public const int MaxMentions = 2;
        public const int MaxMidPerDay = 2;
        public const int FollowUpDays = 2;

        /// <summary>
        /// Under ShortCap the absence is Short and at LongCap or more it is Long. In between it is
        /// Mid, unless the absence crossed midnight and lasted at least OvernightMin.
        /// </summary>
        public static readonly TimeSpan ShortCap    = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan LongCap     = TimeSpan.FromHours(4);
        public static readonly TimeSpan OvernightMin= TimeSpan.FromHours(2);

        public static MemoryState Empty() => new MemoryState(Array.Empty<MemoryPoint>(), "", "", "", 0);

        /// <summary>
        /// Negative away is clamped to zero, which makes it Short. Example: leaving at 23:00 and
        /// returning at 01:30 next day is 2.5 hours across dates, so Long. Leaving at 10:00 and
        /// returning at 12:30 the same day is Mid.
        /// </summary>
        public static MissBand Band(TimeSpan away, DateTime leftAt, DateTime now)
        {
            if (away < TimeSpan.Zero) away = TimeSpan.Zero;
            if (away <  ShortCap) return MissBand.Short;
            if (away >= LongCap)  return MissBand.Long;
            // 跨天但还没到整夜：按 Long 算，回忆优先于"我想你"
            if (leftAt.Date != now.Date && away >= OvernightMin) return MissBand.Long;
            return MissBand.Mid;
        }

        /// <summary>
        /// On return, a Short absence or a Mid absence already at its daily cap yields DefaultWake,
        /// so the caller uses its own wake line. A fox that is not home yields None.
        /// </summary>
        public static MemoryDecision DecideResume(MemoryState s, TimeSpan away, DateTime leftAt, DateTime now, bool foxHome)
        {
            if (!foxHome) return Skip();
            var band  = Band(away, leftAt, now);
            var today = IsoDate(now);
            if (band == MissBand.Short) return CsvWake();           // 太短：交回原来的唤醒话术
            if (band == MissBand.Long)  return DecideLong(s, today);
            return DecideMid(s, today, csvIfCapped: true);
        }

        /// <summary>
        /// Boot differs from return: a first meeting, a Short absence or a capped Mid absence all
        /// yield None rather than DefaultWake.
        /// </summary>
        public static MemoryDecision DecideBoot(MemoryState s, TimeSpan away, DateTime leftAt, DateTime now, bool foxHome, bool justMet)
        {
            if (justMet || !foxHome) return Skip();                 // 首见不能摆回忆
            var band  = Band(away, leftAt, now);
            var today = IsoDate(now);
            if (band == MissBand.Short) return Skip();
            if (band == MissBand.Long)  return DecideLong(s, today);
            return DecideMid(s, today, csvIfCapped: false);
        }

        /// <summary>开出口被真正说出来之后调用，把"今天这个口子已经用过"写进状态。</summary>
        public static MemoryState Mark(MemoryState s, MemoryDecision d, string today, string nowIso)
        {
            // Pruning first keeps recall marking on live points. MidCount restarts when
            // LastMidDate is not today: yesterday with a count of 2 becomes 1. MissLong leaves the
            // state unchanged.
            s = Prune(s, today);
            return d.Kind switch
            {
                MemorySpeakKind.MissMid  => s with { LastMidDate = today, MidCount = (s.LastMidDate == today ? s.MidCount : 0) + 1 },
                MemorySpeakKind.Diary    => s with { LastDiaryDate = today },
                MemorySpeakKind.Recall   => MarkRecall(s, d.PointId!, today, nowIso),
                _ => s,
            };
        }

        /// <summary>记一条回忆。同 kind+同 content 归一（不新开条目，也不刷新时间）。</summary>
        public static MemoryState Add(MemoryState s, string kind, string content, string nowIso, string today)
        {
            // Content is trimmed and clipped to 40 characters before the duplicate check. Kind and
            // content are compared case-insensitively, so repeats are ignored.
            s = Prune(s, today);
            kind    = (kind ?? "").Trim();
            content = Clip((content ?? "").Trim());
            if (kind.Length == 0 || content.Length == 0) return s;
            if (s.Points.Any(p => Same(p.Kind, kind) && Same(p.Content, content))) return s;

            var id = nowIso + "-" + (s.Points.Length + 1);
            var pts = s.Points.Append(new MemoryPoint(id, content, kind, nowIso, null, 0)).ToArray();
            // When there are nine points, the one dropped is first by highest MentionCount, then
            // by oldest CreatedAt. With one point mentioned once, that point goes; with none
            // mentioned, the oldest goes. The rest are re-sorted by CreatedAt.
            if (pts.Length > MaxPoints) pts = pts.OrderByDescending(p => p.MentionCount).ThenBy(p => p.CreatedAt).Skip(pts.Length - MaxPoints).OrderBy(p => p.CreatedAt).ToArray();
            return s with { Points = pts };
        }

        /// <summary>这次该不该翻旧账、翻哪一条。chat 优先，其次 travel，同级取最新。</summary>
        public static MemoryPoint? PickRecall(MemoryState s, string today)
        {
            // At most one recall a day is allowed. Dates are compared as ordinal yyyy-MM-dd
            // strings. A timestamp created on the cutoff day sorts after the bare cutoff date, so
            // it is kept.
            if (s.LastRecallDate == today) return null;
            var cutoff = DateAddDays(today, -TtlDays);
            MemoryPoint? best = null; int bestRank = int.MaxValue;
            foreach (var p in s.Points)
            {
                if (p.MentionCount >= MaxMentions) continue;
                if (string.CompareOrdinal(p.CreatedAt, cutoff) < 0) continue;
                // 提过一次的，2 天内不再抽
                if (p.MentionCount == 1)
                {
                    var last = IsoDate(p.MentionedAt);
                    // A point mentioned once on day 10 is eligible again on day 12, where the
                    // cutoff is day 10 and not later. On day 11 it is skipped. A point without a
                    // readable mention date is never picked again.
                    if (last.Length == 0 || string.CompareOrdinal(last, DateAddDays(today, -FollowUpDays)) > 0) continue;
                }
                var rank = KindRank(p.Kind);
                // A lower KindRank wins, and between equal ranks the later CreatedAt wins.
                if (best == null || rank < bestRank || (rank == bestRank && string.CompareOrdinal(p.CreatedAt, best.CreatedAt) > 0))
                {
                    best = p; bestRank = rank;
                }
            }
            return best;
        }

        /// <summary>聊天扫描：只认安全关键词，且先过密钥过滤。命中了才记得住。</summary>
        public static string? ScanChat(string? text)
        {
            // Only the matched label is returned, never the user's text. The first needle in table
            // order wins, and text outside 2 to 120 characters is ignored.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var t = text.Trim();
            if (t.Length < 2 || t.Length > 120) return null;
            if (LooksSecret(t)) return null;
            foreach (var (needle, label) in ChatHints)
            {
                if (t.Contains(needle, StringComparison.OrdinalIgnoreCase)) return label;
            }
            return null;
        }

        public static bool LooksSecret(string t)
        {
            // The regex matches whole words only, so "api_key" or "token" is flagged but "tokens"
            // is not. After the regex, four fixed Chinese substrings are checked.
            if (t.Contains("sk-",  StringComparison.OrdinalIgnoreCase)) return true;
            if (Regex.IsMatch(t, @"\b(api[_-]?key|password|passwd|token)\b", RegexOptions.IgnoreCase)) return true;
            return t.Contains("密码", StringComparison.Ordinal) || t.Contains("验证码", StringComparison.Ordinal)
                || t.Contains("银行卡", StringComparison.Ordinal) || t.Contains("密钥", StringComparison.Ordinal);
        }

        public static MemoryState Prune(MemoryState s, string today)
        {
            var cutoff = DateAddDays(today, -TtlDays);
            var kept = s.Points.Where(p => p.MentionCount < MaxMentions && string.CompareOrdinal(p.CreatedAt, cutoff) >= 0).ToArray();
            // The same instance is returned when nothing was removed.
            return kept.Length == s.Points.Length ? s : s with { Points = kept };
        }

        // ------------------------------------------------------------ 序列化
        public static string ToJson(MemoryState s) => JsonSerializer.Serialize(s);

        public static MemoryState FromJson(string? json)
        {
            // Blank, malformed or null JSON all give the empty state, and a missing Points array
            // becomes empty.
            if (string.IsNullOrWhiteSpace(json)) return Empty();
            try
            {
                var s = JsonSerializer.Deserialize<MemoryState>(json);
                return s == null ? Empty() : s with { Points = s.Points ?? Array.Empty<MemoryPoint>() };
            }
            catch { return Empty(); }
        }

        // ------------------------------------------------------------ 公共构造
        /// <summary>为"翻旧账"那一条回忆构造一个待发的 MemoryDecision。</summary>
        public static MemoryDecision RecallOf(MemoryPoint p) => new(
            MemorySpeakKind.Recall, "recall." + p.Kind, 1, p.Id, p.Content, p.Kind);

        /// <summary>
        /// VariantCount sets how many templates exist: diary picks a key from diary.0 to diary.4.
        /// </summary>
        public static MemoryDecision DiaryLine() => new(MemorySpeakKind.Diary, "diary", 5, null, null, null);
        public static MemoryDecision MissMidLine() => new(MemorySpeakKind.MissMid, "miss.mid", 3, null, null, null);
        public static MemoryDecision MissLongLine() => new(MemorySpeakKind.MissLong, "miss.long", 2, null, null, null);

        // ------------------------------------------------------------ 内部
        private static MemoryDecision DecideLong(MemoryState s, string today)
        {
            // The diary line comes first each day, then a recall, then miss.long. LastDiaryDate is
            // set only by Mark, so an unspoken diary decision is offered again.
            if (s.LastDiaryDate != today) return DiaryLine();
            var pick = PickRecall(s, today);
            if (pick != null) return RecallOf(pick);
            return MissLongLine();
        }

        private static MemoryDecision DecideMid(MemoryState s, string today, bool csvIfCapped)
        {
            // Only today's MidCount counts toward the cap.
            var count = s.LastMidDate == today ? s.MidCount : 0;
            if (count >= MaxMidPerDay) return csvIfCapped ? CsvWake() : Skip();
            return MissMidLine();
        }

        private static MemoryState MarkRecall(MemoryState s, string pointId, string today, string nowIso)
        {
            // An empty id still uses up today's recall.
            if (string.IsNullOrEmpty(pointId)) return s with { LastRecallDate = today };
            var pts = s.Points.Select(p => p.Id == pointId ? p with { MentionedAt = nowIso, MentionCount = p.MentionCount + 1 } : p).ToArray();
            return s with { Points = pts, LastRecallDate = today };
        }

        private static MemoryDecision Skip()     => new(MemorySpeakKind.None,        null, 0, null, null, null);
        private static MemoryDecision CsvWake()  => new(MemorySpeakKind.DefaultWake, null, 0, null, null, null);

        private static int KindRank(string kind) => kind switch { "chat" => 0, "travel" => 1, _ => 2 };
        private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        private static string Clip(string t) => t.Length <= 40 ? t : t.Substring(0, 40);
        private static string IsoDate(DateTime now) => now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes the date part of an ISO timestamp; blank or short input gives "".
        /// </summary>
        private static string IsoDate(string iso)
            => string.IsNullOrWhiteSpace(iso) || iso.Length < 10 ? "" : iso.Substring(0, 10);

        private static string DateAddDays(string today, int days)
        {
            // An unparseable day is returned unchanged, so the cutoff becomes today itself.
            if (!DateTime.TryParse(today, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return today;
            return d.AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 聊天关键词 → 记忆标签
        private static readonly (string Needle, string Label)[] ChatHints =
        {
            ("面试", "面试"), ("答辩", "答辩"), ("考试", "考试"),
            ("失眠", "最近失眠"), ("加班", "加班"), ("生病", "身体"), ("发烧", "身体"), ("出院", "身体"),
            ("interview", "面试"), ("insomnia", "最近失眠"), ("overtime", "加班"), ("exam", "考试"),
        };
    }

    public static class MemoryRuntime
    {
        public const string SettingsKey = "memory_json";

        public static MemoryState Load(Database.Repo repo) => MemoryPlanner.FromJson(repo.Settings.Get(SettingsKey, null));

        public static void Save(Database.Repo repo, MemoryState s) => repo.Settings.Set(SettingsKey, MemoryPlanner.ToJson(s));

        /// <summary>
        /// The empty string reads back through FromJson as the empty state.
        /// </summary>
        public static void Clear(Database.Repo repo) => repo.Settings.Set(SettingsKey, "");

        /// <summary>离开多久了。LastActive 缺失/解析失败时返回 0。</summary>
        public static TimeSpan AwaySince(Database.Repo repo, DateTime now, string characterId)
        {
            try
            {
                var ch = repo.Characters.Get(characterId); var raw = ch?.LastActive;
                // LastActive is parsed with the current culture. A missing character, an
                // unparseable value or a future time all give zero, which Band treats as Short.
                if (string.IsNullOrWhiteSpace(raw) || !DateTime.TryParse(raw, out var left)) return TimeSpan.Zero;
                var away = now - left;
                return away < TimeSpan.Zero ? TimeSpan.Zero : away;
            }
            catch { return TimeSpan.Zero; }
        }

        /// <summary>
        /// 开机那一下的统一入口：
        /// 成功就提交状态并返回展示文本，没料就返回 null，调用方照旧走原逻辑。
        /// </summary>
        public static string? SpeakBoot(Database.Repo repo, TimeSpan away, DateTime now, bool foxHome, bool justMet)
        {
            // leftAt is reconstructed from away, and Band's across-midnight check depends on it.
            var leftAt = now - away;
            var s = Load(repo);
            var d = MemoryPlanner.DecideBoot(s, away, leftAt, now, foxHome, justMet);
            return Commit(repo, s, d, now);
        }

        /// <summary>回来时的统一入口。</summary>
        public static (MemorySpeakKind Kind, string? Speech) SpeakResume(Database.Repo repo, TimeSpan away, DateTime now, bool foxHome)
        {
            var leftAt = now - away;
            var s = Load(repo);
            var d = MemoryPlanner.DecideResume(s, away, leftAt, now, foxHome);
            // The kind is returned even without speech, so the caller can tell DefaultWake from
            // None.
            if (d.Kind is MemorySpeakKind.None or MemorySpeakKind.DefaultWake) return (d.Kind, null);
            var speech = Commit(repo, s, d, now);
            return (d.Kind, speech);
        }

        /// <summary>把一句"两人之间"的话记下来。</summary>
        public static void Note(Database.Repo repo, string kind, string content)
        {
            try
            {
                // Exceptions are swallowed, so a failed note leaves the stored state as it was.
                var today = Database.TimeUtils.Today();
                var s = MemoryPlanner.Add(Load(repo), kind, content, Database.TimeUtils.NowIso(), today);
                Save(repo, s);
            }
            catch { }
        }

        public static void NoteChat(Database.Repo repo, string? userText)
        {
            var label = MemoryPlanner.ScanChat(userText);
            if (label == null) return;
            Note(repo, "chat", label);
        }

        /// <summary>用给定的 rng 把一句话格式化出来。</summary>
        public static string Format(MemoryDecision d, Random rng)
        {
            // A VariantCount of zero is clamped to one, giving key "prefix.0". Random.Next picks a
            // variant in 0 to count−1.
            var variants = Math.Max(1, d.VariantCount);
            var key = $"{d.TemplatePrefix}.{rng.Next(variants)}";
            var label = Label(d.SourceKind, d.Content);
            return I18n.T(key, ("content", label));
        }

        private static string? Commit(Database.Repo repo, MemoryState s, MemoryDecision d, DateTime now)
        {
            if (d.Kind is MemorySpeakKind.None or MemorySpeakKind.DefaultWake) return null;
            var today = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var nowIso = now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // The state is saved before formatting, so the slot counts as used even if formatting
            // fails.
            var next = MemoryPlanner.Mark(s, d, today, nowIso);
            Save(repo, next);
            return Format(d, Random.Shared);
        }

        private static string Label(string? kind, string? content)
        {
            // Play points are translated through an I18n key, travel points become a destination
            // name, and other kinds are shown as stored.
            if (string.IsNullOrWhiteSpace(content)) return "";
            if (kind == "play" && content is not null) return I18n.T("memory.play." + content);
            if (kind == "travel" && content is not null) return TravelPlanner.DestName(content);
            return content;
        }
    }
}
