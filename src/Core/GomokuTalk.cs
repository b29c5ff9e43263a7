/*
 * Turns each gomoku move into a GomokuBeat, then into either a canned localized line or a prompt
 * for a language model, and tidies the model's reply. AfterPlace runs after a stone is on the
 * board. ShouldSpeakOffline and ShouldAskModel use its beat to decide whether to talk. LocalPool
 * and PickLocal serve the offline path, while LiveCue, Cue, BeatHint and SystemExtra build model
 * prompts in English, Traditional Chinese or, by default, Simplified Chinese. TrimReply or
 * SpokenLines clean the model output. The class keeps no fields beyond one constant; any
 * randomness comes from the caller's Random.
 */
namespace ObviZo.Core;

/// <summary>Gomoku banter. No coordinates, no teaching, not AI-sounding.</summary>
public static class GomokuTalk
{
    /// <summary>
    /// Character budget that TrimReply passes to Cut. A reply cut without a usable sentence end can
    /// come back one character longer, because of the appended ellipsis.
    /// </summary>
    public const int MaxReplyChars = 48;

    /// <summary>
    /// True only when the AI feature flag is on and the URL has a non-whitespace character. It does
    /// not contact the server.
    /// </summary>
    public static bool ModelReady(string serverUrl) =>
        FeatureFlags.AiEnabled && !string.IsNullOrWhiteSpace(serverUrl);

    /// <summary>
    /// Expects the board to already hold the new stone at (x, y). The checks are ordered by
    /// priority, and the first match wins. opponentRunBefore is compared against 5, 4 and 3 to
    /// detect which opponent line this square cut off.
    /// </summary>
    public static GomokuBeat AfterPlace(GomokuBoard board, int x, int y, GomokuSide who, int opponentRunBefore)
    {
        // Terminal states come first, so a winning or board-filling stone never reports a four or
        // a three.
        if (board.Draw) return GomokuBeat.Draw;
        if (board.Winner == GomokuSide.Fox) return GomokuBeat.FoxWin;
        if (board.Winner == GomokuSide.Player) return GomokuBeat.PlayerWin;

        // Length of the line through (x, y) for the mover, as reported by GomokuAi.LineLen. Both
        // branches below reuse it.
        int ownRun = GomokuAi.LineLen(board, x, y, who);
        if (who == GomokuSide.Fox)
        {
            // For the fox, blocking a five outranks its own four. If the fox makes four on a
            // square where the player had a run of 5, the result is FoxBlockedWin.
            if (opponentRunBefore >= 5)
                return GomokuBeat.FoxBlockedWin;
            if (ownRun >= 4)
                return GomokuBeat.FoxFour;
            // Exactly 4, since 5 and above were caught earlier. A blocked four ranks above the
            // fox's own open three or three.
            if (opponentRunBefore == 4) return GomokuBeat.FoxBlockedFour;
            // The open-three test runs before the plain ownRun == 3 test, so a three that
            // GomokuAi.HasOpenThree accepts is reported as open rather than as FoxThree.
            if (GomokuAi.HasOpenThree(board, x, y, who)) return GomokuBeat.FoxOpenThree;
            if (ownRun == 3) return GomokuBeat.FoxThree;
            if (opponentRunBefore == 3) return GomokuBeat.FoxBlockedThree;
        }
        else
        {
            // The player branch has no block checks, so only the player's own fours and threes are
            // reported here.
            if (ownRun >= 4) return GomokuBeat.PlayerFour;
            if (GomokuAi.HasOpenThree(board, x, y, who)) return GomokuBeat.PlayerOpenThree;
            if (ownRun == 3) return GomokuBeat.PlayerThree;
        }

        // Fallback when nothing notable happened. With 7 or more stones down the beat is Quiet;
        // with up to 6 it is Early.
        return board.Stones > 6 ? GomokuBeat.Quiet : GomokuBeat.Early;
    }

    /// <summary>
    /// Every beat except Quiet and Early counts, including Start, Hurry, Lull and Sore.
    /// </summary>
    public static bool Notable(GomokuBeat beat) => beat != GomokuBeat.Quiet && beat != GomokuBeat.Early;

    /// <summary>
    /// Only FoxFour is remapped to Urge, so its line comes from the resign-urging pool and hints.
    /// Every other beat passes through unchanged.
    /// </summary>
    public static GomokuBeat ForTalk(GomokuBeat beat) =>
        beat == GomokuBeat.FoxFour ? GomokuBeat.Urge : beat;

    /// <summary>
    /// Notable beats always speak. Early speaks when rng.Next(100) gives 0–44 (45 of 100 values),
    /// and anything else, which can only be Quiet, speaks on 0–21. Short-circuiting means rng is
    /// drawn only for non-notable beats.
    /// </summary>
    public static bool ShouldSpeakOffline(GomokuBeat beat, Random rng) =>
        Notable(beat) || (beat == GomokuBeat.Early && rng.Next(100) < 45)
                     || (beat != GomokuBeat.Early && rng.Next(100) < 22);

    /// <summary>
    /// Same as Notable except that Start is excluded. Quiet and Early therefore never reach the
    /// model.
    /// </summary>
    public static bool ShouldAskModel(GomokuBeat beat, Random rng)
    {
        if (beat == GomokuBeat.Start) return false;
        return Notable(beat);
    }

    /// <summary>
    /// Maps a beat to an I18n key prefix and a variant count n. The keys used are prefix.0 through
    /// prefix.(n-1), so changing n requires matching resource entries. Beats not listed, such as
    /// Quiet, fall to the taunt pool.
    /// </summary>
    public static (string key, int n) LocalPool(GomokuBeat beat) => beat switch
    {
        GomokuBeat.Start => ("gomoku.start", 3),
        GomokuBeat.PlayerWin => ("gomoku.win.you", 4),
        GomokuBeat.FoxWin => ("gomoku.win.fox", 5),
        GomokuBeat.Draw => ("gomoku.draw.line", 2),
        GomokuBeat.Resign => ("gomoku.resign", 3),
        GomokuBeat.PlayerFour => ("gomoku.say.you.four", 4),
        GomokuBeat.PlayerOpenThree => ("gomoku.say.you.three", 4),
        GomokuBeat.FoxFour => ("gomoku.say.fox.four", 4),
        GomokuBeat.FoxOpenThree => ("gomoku.say.fox.three", 4),
        GomokuBeat.FoxBlockedWin => ("gomoku.say.block_win", 4),
        GomokuBeat.FoxBlockedFour => ("gomoku.say.block", 4),
        GomokuBeat.Early => ("gomoku.say.early", 4),
        GomokuBeat.Hurry => ("gomoku.hurry", 4),
        GomokuBeat.Urge => ("gomoku.urge", 4),
        GomokuBeat.PlayerThree => ("gomoku.say.you.row", 4),
        GomokuBeat.FoxThree => ("gomoku.say.fox.row", 4),
        GomokuBeat.FoxBlockedThree => ("gomoku.say.block3", 4),
        GomokuBeat.Lull => ("gomoku.lull", 3),
        GomokuBeat.Sore => ("gomoku.sore", 1),
        _ => ("gomoku.taunt", 4),
    };

    public static string PickLocal(GomokuBeat beat, Random rng)
    {
        var (prefix, n) = LocalPool(beat);
        // rng.Next(n) yields 0..n-1. For FoxWin (n = 5), for example, the key is one of
        // gomoku.win.fox.0 … gomoku.win.fox.4.
        return I18n.T($"{prefix}.{rng.Next(n)}");
    }

    /// <summary>
    /// Short style cue for live talk: the occasion sentence followed by fixed persona rules. After
    /// I18n.Normalize, only "en" and "zh-Hant" get their own text, and every other value falls to
    /// Simplified Chinese.
    /// </summary>
    public static string LiveCue(GomokuBeat beat, string? locale = null)
    {
        var lang = I18n.Normalize(locale ?? I18n.Language);
        return lang switch
        {
            "en" => LiveCueEn(beat),
            "zh-Hant" => LiveCueHant(beat),
            _ => LiveCueHans(beat),
        };
    }

    /// <summary>
    /// The three LiveCue variants must stay parallel, each prefixing its language's occasion
    /// sentence.
    /// </summary>
    private static string LiveCueHans(GomokuBeat beat) =>
        $"{OccasionHans(beat)}像坐在对面跟他说话，一两句，每次换一种说法。不要讲解棋子怎么连，不要报左右上下，不要报几颗。不要括号。不要说自己是 AI。自称小满。";

    private static string LiveCueHant(GomokuBeat beat) =>
        $"{OccasionHant(beat)}像坐在對面跟他說話，一兩句，每次換一種說法。不要講解棋子怎麼連，不要報左右上下，不要報幾顆。不要括號。不要說自己是 AI。自稱小滿。";

    private static string LiveCueEn(GomokuBeat beat) =>
        $"{OccasionEn(beat)} Talk like you sit across from them. One or two lines. Change the wording each time. Do not explain how stones connect, do not say left/right/up/down, do not count stones. No parentheses. Never say you are an AI. Speak as Xiaoman.";

    // Intentionally no grammar or vocabulary rules. Only situation plus persona.
    private static string OccasionHans(GomokuBeat beat) => beat switch
    {
        GomokuBeat.Start => "棋刚摆上，对方先手。打个招呼，你想赢。",
        GomokuBeat.Hurry => "轮到对方，他停了很久还没落子。小声抱怨，催他。",
        GomokuBeat.FoxFour or GomokuBeat.Urge =>
            "小满再补一颗就能赢。炫耀，也可以劝他认输。",
        GomokuBeat.PlayerFour => "对方再补一颗就能赢。不服，或者装不在乎。",
        GomokuBeat.FoxBlockedFour or GomokuBeat.FoxBlockedWin =>
            "对方差一颗就赢，被小满占住了。嘲讽他。",
        GomokuBeat.FoxWin => "小满连成一排，这盘她赢了。得意。",
        GomokuBeat.PlayerWin =>
            "对方连成一排，这盘小满输了。可以不服，不要假装自己赢了。",
        GomokuBeat.Draw => "棋下满了，和了。一句情绪就够。",
        GomokuBeat.Resign => "对方中途不走了。这盘算小满赢。",
        GomokuBeat.Lull =>
            "连续好几手都平淡，没人快赢。冷场了。嘲讽或小声抱怨，不要说自己快赢了。",
        GomokuBeat.Sore => "小满差一颗就赢，被对方占住了。不服。",
        _ => "对着这盘棋说一句。不要介绍棋子怎么连。",
    };

    /// <summary>
    /// Mirrors the Simplified cases: FoxFour shares Urge's text, and FoxBlockedFour shares
    /// FoxBlockedWin's. Unlisted beats get a generic line.
    /// </summary>
    private static string OccasionHant(GomokuBeat beat) => beat switch
    {
        GomokuBeat.Start => "棋剛擺上，對方先手。打個招呼，你想贏。",
        GomokuBeat.Hurry => "輪到對方，他停了很久還沒落子。小聲抱怨，催他。",
        GomokuBeat.FoxFour or GomokuBeat.Urge =>
            "小滿再補一顆就能贏。炫耀，也可以勸他認輸。",
        GomokuBeat.PlayerFour => "對方再補一顆就能贏。不服，或者裝不在乎。",
        GomokuBeat.FoxBlockedFour or GomokuBeat.FoxBlockedWin =>
            "對方差一顆就贏，被小滿占住了。嘲諷他。",
        GomokuBeat.FoxWin => "小滿連成一排，這盤她贏了。得意。",
        GomokuBeat.PlayerWin =>
            "對方連成一排，這盤小滿輸了。可以不服，不要假裝自己贏了。",
        GomokuBeat.Draw => "棋下滿了，和了。一句情緒就夠。",
        GomokuBeat.Resign => "對方中途不走了。這盤算小滿贏。",
        GomokuBeat.Lull =>
            "連續好幾手都平淡，沒人快贏。冷場了。嘲諷或小聲抱怨，不要說自己快贏了。",
        GomokuBeat.Sore => "小滿差一顆就贏，被對方占住了。不服。",
        _ => "對著這盤棋說一句。不要介紹棋子怎麼連。",
    };

    /// <summary>
    /// English counterpart with the same case grouping as the two Chinese versions, so a new beat
    /// needs adding in all three.
    /// </summary>
    private static string OccasionEn(GomokuBeat beat) => beat switch
    {
        GomokuBeat.Start =>
            "The board just opened. They go first. Greet them. You want to win.",
        GomokuBeat.Hurry =>
            "Their turn. They have sat still a long time without placing. Soft complaint. Nudge them.",
        GomokuBeat.FoxFour or GomokuBeat.Urge =>
            "One more stone and Xiaoman wins. Gloat, or tell them to resign.",
        GomokuBeat.PlayerFour =>
            "One more stone and they win. Stay sore, or pretend you do not care.",
        GomokuBeat.FoxBlockedFour or GomokuBeat.FoxBlockedWin =>
            "They were one stone from winning. Xiaoman took that square. Mock them.",
        GomokuBeat.FoxWin => "Xiaoman made a row. She won this game. Be smug.",
        GomokuBeat.PlayerWin =>
            "They made a row. Xiaoman lost. She may stay sore. Do not pretend she won.",
        GomokuBeat.Draw => "The board is full. Draw. One line of feeling is enough.",
        GomokuBeat.Resign => "They quit mid-game. Count it as Xiaoman's win.",
        GomokuBeat.Lull =>
            "Several quiet moves. Nobody is about to win. The table went cold. Tease or mutter. Do not claim you are about to win.",
        GomokuBeat.Sore =>
            "Xiaoman was one stone from winning. They took that square. Stay sore.",
        _ => "Say one line about this board. Do not explain how stones connect.",
    };

    /// <summary>
    /// Per-move user prompt: a move phrase, the stone count as given, and the single board fact
    /// from BeatHint in the same language, followed by fixed rules on tone, banned jargon and
    /// length.
    /// </summary>
    public static string Cue(GomokuBeat beat, GomokuSide who, int stones, string? portrait = null,
                             string? chatSummary = null, string? locale = null)
    {
        var lang = I18n.Normalize(locale ?? I18n.Language);
        // Hurry is tested before who, because no stone was placed on that beat. Otherwise Fox gets
        // the "Xiaoman just placed" wording, and any other side gets the "You just placed"
        // wording.
        var movePhrase = beat == GomokuBeat.Hurry
            ? (lang == "en" ? "Their turn; they have thought a long time and still have not placed"
                : lang == "zh-Hant" ? "輪到對方，他想了很久還沒落子"
                : "轮到对方，他想了很久还没落子")
            : who == GomokuSide.Fox
                ? (lang == "en" ? "Xiaoman just placed" : lang == "zh-Hant" ? "小滿剛落子" : "小满刚落子")
                : (lang == "en" ? "You just placed" : lang == "zh-Hant" ? "你剛落子" : "你刚落子");
        // The three bodies carry the same rules in different languages, and a change to one should
        // be mirrored in the others.
        return lang switch
        {
            "en" =>
                $"{movePhrase}. {stones} stones down. The only board fact now: {BeatHint(beat, lang)}. " +
                "Talk only about that. You may gloat, stay sore, or pretend to be angry, but do not reverse the board fact or invent another one. No daily life, schedules, secrets, or anything off the board. You want to win. If you are losing, stay sore. Do not praise their play. No coordinates, no teaching, never say you are an AI. " +
                "Do not say four, live three, or other jargon. Say one more and you win, almost a row, blocked. " +
                "Banned: nice move, amazing, good luck, watch out, this move is interesting. " +
                "Two or three short lines, one sentence each. No parentheses, no stage directions. A kaomoji may sit inside a sentence. Speak as Xiaoman.",
            "zh-Hant" =>
                $"{movePhrase}。已下 {stones} 手。此刻棋盤上只有這件事：{BeatHint(beat, lang)}。" +
                "只許說這件事。可以得意、不服、假裝生氣，但棋面上的事實不能說反，也不能改成另一件事。不要聊生活、日程、秘密、別人的事。不要提棋以外的任何事。想贏。真要輸了就不服，不誇對方下得好。不要報格子座標，不要教棋，不要說自己是 AI。" +
                "不要說「四」「活三」「衝四」「五」這種術語。說差一顆、快連上、擋住了、連成一排。" +
                "不要說好棋、厲害、加油、注意、這一步很有意思。兩到三句短句，每句單獨一行。不要括號，不要動作。顏文字可以寫進句子裡。自稱小滿。",
            _ =>
                $"{movePhrase}。已下 {stones} 手。此刻棋盘上只有这件事：{BeatHint(beat, lang)}。" +
                "只许说这件事。可以得意、不服、假装生气，但棋面上的事实不能说反，也不能改成另一件事。不要聊生活、日程、秘密、别人的事。不要提棋以外的任何事。想赢。真要输了就不服，不夸对方下得好。不要报格子坐标，不要教棋，不要说自己是 AI。" +
                "不要说「四」「活三」「冲四」「五」这种术语。说差一颗、快连上、挡住了、连成一排。" +
                "不要说好棋、厉害、加油、注意、这一步很有意思。两到三句短句，每句单独一行。不要括号，不要动作。颜文字可以写进句子里。自称小满。",
        };
    }

    /// <summary>
    /// Returns the one board fact the model may talk about, using the same locale dispatch as
    /// LiveCue.
    /// </summary>
    public static string BeatHint(GomokuBeat beat, string? locale = null)
    {
        var lang = I18n.Normalize(locale ?? I18n.Language);
        return lang switch
        {
            "en" => BeatHintEn(beat),
            "zh-Hant" => BeatHintHant(beat),
            _ => BeatHintHans(beat),
        };
    }

    /// <summary>
    /// Lull and Sore are not listed here, so, like Quiet, they get the "quiet stone, no row, no
    /// block" default.
    /// </summary>
    private static string BeatHintHans(GomokuBeat beat) => beat switch
    {
        GomokuBeat.PlayerOpenThree => "你三个连成一排，两头还空着。小满可以对你撒谎或轻描淡写。",
        GomokuBeat.PlayerFour => "你四个连成一排，再下一颗就赢，很危险。",
        GomokuBeat.PlayerWin => "你五个连成一排，这盘你赢了。小满可以不服气，但不要假装自己赢了。",
        GomokuBeat.FoxOpenThree => "小满三个连成一排，两头还空着。",
        GomokuBeat.FoxFour => "小满四个连成一排，再下一颗就赢。",
        GomokuBeat.FoxBlockedWin => "你再下一颗就会五个连上；小满挡住了那一格。可以得意。",
        GomokuBeat.FoxBlockedFour => "你四个连成一排，小满挡住了。",
        GomokuBeat.FoxWin => "小满五个连成一排，这盘小满赢了。可以大笑。",
        GomokuBeat.Draw => "棋盘下满，和棋。",
        GomokuBeat.Early => "开局不久，还没有连成一排。",
        GomokuBeat.Start => "棋才摆上，你先手。",
        GomokuBeat.Resign => "你中途不走了。这盘算小满赢。",
        GomokuBeat.Hurry => "对方盯着棋盘想了很久，还没落子。催他下这一手。",
        GomokuBeat.Urge => "小满再下一颗就赢。劝他认输。可以得意，不要真的骂人。",
        GomokuBeat.PlayerThree => "你这颗把三颗连在一起了，一头已经堵住，还没到再下一颗就赢。",
        GomokuBeat.FoxThree => "小满这颗把三颗连在一起了。",
        GomokuBeat.FoxBlockedThree => "你在这一格本来能把棋子再连长。小满下在这里，把那条线挡住了。",
        _ => "闲棋。这步没有连成一排，也没有挡住谁。",
    };

    /// <summary>
    /// Traditional Chinese mirror of BeatHintHans, case for case.
    /// </summary>
    private static string BeatHintHant(GomokuBeat beat) => beat switch
    {
        GomokuBeat.PlayerOpenThree => "你三個連成一排，兩頭還空著。小滿可以對你撒謊或輕描淡寫。",
        GomokuBeat.PlayerFour => "你四個連成一排，再下一顆就贏，很危險。",
        GomokuBeat.PlayerWin => "你五個連成一排，這盤你贏了。小滿可以不服氣，但不要假裝自己贏了。",
        GomokuBeat.FoxOpenThree => "小滿三個連成一排，兩頭還空著。",
        GomokuBeat.FoxFour => "小滿四個連成一排，再下一顆就贏。",
        GomokuBeat.FoxBlockedWin => "你再下一顆就會五個連上；小滿擋住了那一格。可以得意。",
        GomokuBeat.FoxBlockedFour => "你四個連成一排，小滿擋住了。",
        GomokuBeat.FoxWin => "小滿五個連成一排，這盤小滿贏了。可以大笑。",
        GomokuBeat.Draw => "棋盤下滿，和棋。",
        GomokuBeat.Early => "開局不久，還沒有連成一排。",
        GomokuBeat.Start => "棋才擺上，你先手。",
        GomokuBeat.Resign => "你中途不走了。這盤算小滿贏。",
        GomokuBeat.Hurry => "對方盯著棋盤想了很久，還沒落子。催他下這一手。",
        GomokuBeat.Urge => "小滿再下一顆就贏。勸他認輸。可以得意，不要真的罵人。",
        GomokuBeat.PlayerThree => "你這顆把三顆連在一起了，一頭已經堵住，還沒到再下一顆就贏。",
        GomokuBeat.FoxThree => "小滿這顆把三顆連在一起了。",
        GomokuBeat.FoxBlockedThree => "你在這一格本來能把棋子再連長。小滿下在這裡，把那條線擋住了。",
        _ => "閒棋。這步沒有連成一排，也沒有擋住誰。",
    };

    /// <summary>
    /// English mirror of the two Chinese tables, with the same cases and the same default.
    /// </summary>
    private static string BeatHintEn(GomokuBeat beat) => beat switch
    {
        GomokuBeat.PlayerOpenThree =>
            "You have three in a row with both ends open. Xiaoman may lie or shrug it off.",
        GomokuBeat.PlayerFour =>
            "You have four in a row. One more and you win. Dangerous.",
        GomokuBeat.PlayerWin =>
            "You have five in a row. You won. Xiaoman may stay sore, but must not pretend she won.",
        GomokuBeat.FoxOpenThree => "Xiaoman has three in a row with both ends open.",
        GomokuBeat.FoxFour => "Xiaoman has four in a row. One more and she wins.",
        GomokuBeat.FoxBlockedWin =>
            "One more from you would make five; Xiaoman took that square. She may gloat.",
        GomokuBeat.FoxBlockedFour => "You had four in a row. Xiaoman blocked it.",
        GomokuBeat.FoxWin => "Xiaoman has five in a row. She won. She may laugh.",
        GomokuBeat.Draw => "The board is full. Draw.",
        GomokuBeat.Early => "Early game. No row yet.",
        GomokuBeat.Start => "The board just opened. You go first.",
        GomokuBeat.Resign => "You quit mid-game. Count it as Xiaoman's win.",
        GomokuBeat.Hurry =>
            "They have stared at the board a long time without placing. Nudge this move.",
        GomokuBeat.Urge =>
            "One more and Xiaoman wins. Tell them to resign. Gloat is fine. Do not truly insult them.",
        GomokuBeat.PlayerThree =>
            "That stone made three in a line. One end is already closed. Not yet one-more-and-you-win.",
        GomokuBeat.FoxThree => "That stone made three in a line for Xiaoman.",
        GomokuBeat.FoxBlockedThree =>
            "That square would have lengthened your line. Xiaoman took it and blocked the run.",
        _ => "Quiet stone. No row, no block.",
    };
    /// <summary>
    /// System prompt: the shared persona text from CharacterPersonas.SamePerson, a blank line, then
    /// gomoku-specific rules ending with how to address the user. The default branch has a line
    /// about varying the wording where the other two have the board-fact-only line.
    /// </summary>
    public static string SystemExtra(string locale, string address)
    {
        var lang = I18n.Normalize(locale);
        // A null, empty or whitespace address becomes "you" in English and "你" otherwise, and that
        // name goes into both the persona call and the closing line.
        var name = string.IsNullOrWhiteSpace(address) ? (lang == "en" ? "you" : "你") : address;
        return lang switch
        {
            "en" => CharacterPersonas.SamePerson(lang, name) + "\n\n" +
                    "You are Xiaoman, an adult fox immortal of the Qingqiu clan, playing gomoku against the user. You are the opponent, not a referee, a teacher, or a commentator.\n" +
                    "Speak in the third person as Xiaoman. Two or three short lines, one sentence each, separated by line breaks. No parentheses and no stage directions. A kaomoji may sit inside a sentence.\n" +
                    "You want to win. Gloat, fake-pout, pretend to be angry, or deliberately mislead (say a side is empty when it is not). If you are about to lose, stay sore. Do not praise the move. Never give real coordinates or teach joseki. Never say you are an AI. No romance.\n" +
                    "Do not say \"four\", \"live three\", or other gomoku jargon. Say \"one more and you win\", \"blocked\", \"almost a row\".\n" +
                    "Banned: nice move, amazing, good luck, watch out, let me analyze, this move is interesting.\n" +
                    "Talk only about the board fact in the user message. Do not bring up daily life, schedules, secrets, or anything that is not on the board.\n" +
                    "Call the user only: " + name + ".",
            "zh-Hant" => CharacterPersonas.SamePerson(lang, name) + "\n\n" +
                         "你是狐小滿，正在和使用者下五子棋。你是對手，不是裁判，不是老師，也不是解說。\n" +
                         "自稱小滿，第三人稱。兩到三句短句，每句單獨一行。不要括號，不要動作。顏文字可以寫進句子裡。\n" +
                         "想贏。可以得意、裝可憐、假裝生氣、故意說反話誤導（「那邊沒什麼」其實有）。真要輸了就不服，不誇對方下得好。自己快贏了可以笑，也可以裝無辜。\n" +
                         "不要報格子座標，不要教棋譜，不要說自己是 AI。不要談戀愛。\n" +
                         "不要說「四」「活三」「衝四」這種術語。說差一顆、快連上、擋住了。\n" +
                         "禁止這些空話：好棋、厲害、加油、注意、我來分析、這一步很有意思。\n" +
                         "只說使用者這條訊息裡的那一件棋。不要扯生活、日程、秘密，也不要說棋盤以外的事。\n" +
                         "稱呼使用者只用「" + name + "」。",
            _ => CharacterPersonas.SamePerson(lang, name) + "\n\n" +
                 "你是狐小满，正在和用户下五子棋。你是对手，不是裁判，不是老师，也不是解说。\n" +
                 "自称小满，第三人称。两到三句短句，每句单独一行。不要括号，不要动作。颜文字可以写进句子里。\n" +
                 "想赢。可以得意、装可怜、假装生气、故意说反话误导（「那边没什么」其实有）。真要输了就不服，不夸对方下得好。自己快赢了可以笑，也可以装无辜。\n" +
                 "不要报格子坐标，不要教棋谱，不要说自己是 AI。不要谈恋爱。\n" +
                 "不要说「四」「活三」「冲四」这种术语。说差一颗、快连上、挡住了。\n" +
                 "禁止这些空话：好棋、厉害、加油、注意、我来分析、这一步很有意思。\n" +
                 "像坐在对面说话，每次换一种说法。不要像游戏里写死的台词。\n" +
                 "称呼用户只用「" + name + "」。",
        };
    }

    /// <summary>
    /// Strips stage markup, applies DeskAiReact's trimming, then cuts to MaxReplyChars at a
    /// sentence end where possible.
    /// </summary>
    public static string TrimReply(string raw) =>
        Cut(DeskAiReact.TrimReply(ChatMarkup.WithoutStage(raw)), MaxReplyChars);

    /// <summary>
    /// Splits a reply into at most three displayable lines. It strips stage markup, drops carriage
    /// returns, skips blank lines and lines ChatBubble treats as actions, and splits long lines
    /// into sentences. It returns as soon as the third line is added, even partway through a split.
    /// </summary>
    public static IReadOnlyList<string> SpokenLines(string raw)
    {
        var t = ChatMarkup.WithoutStage(raw);
        var lines = new List<string>();
        foreach (var part in t.Replace("\r", "").Split('\n'))
        {
            var line = part.Trim();
            if (line.Length == 0 || ChatBubble.IsActionLine(line)) continue;
            // Lines longer than 26 characters are broken at sentence punctuation. A line with no
            // such punctuation comes back whole from SplitShort, so it can still exceed 26.
            if (line.Length > 26)
            {
                foreach (var s in SplitShort(line))
                {
                    lines.Add(s);
                    if (lines.Count == 3) return lines;
                }
                continue;
            }

            lines.Add(line);
            if (lines.Count == 3) return lines;
        }

        return lines;
    }

    /// <summary>
    /// Lazily emits pieces that end at, and include, a terminator. For example, "哼！你等着。还早" gives
    /// "哼！", "你等着。" and "还早". Pieces are trimmed, and whitespace-only ones are skipped. Unlike Cut,
    /// an ASCII period is not a split point here.
    /// </summary>
    private static IEnumerable<string> SplitShort(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            sb.Append(c);
            if (c is '!' or '?' or '~' or '…' or '。' or '！' or '？')
            {
                var s = sb.ToString().Trim();
                if (s.Length > 0) yield return s;
                sb.Clear();
            }
        }

        // Whatever follows the last terminator is emitted as a final piece.
        if (sb.Length > 0)
        {
            var s = sb.ToString().Trim();
            if (s.Length > 0) yield return s;
        }
    }

    /// <summary>
    /// Hard-cuts to max characters, then backs up to the last sentence-ending mark in that prefix.
    /// If the mark sits at index 10 or later, the text is kept through it. For example, with max 48
    /// and a '。' at index 30, the first 31 characters are returned. Otherwise the 48-character cut
    /// gets "…" appended.
    /// </summary>
    private static string Cut(string t, int max)
    {
        if (t.Length <= max) return t;
        var cut = t[..max];
        var end = cut.LastIndexOfAny(new[] { '。', '！', '？', '~', '…', '.', '!', '?' });
        return end >= 10 ? cut[..(end + 1)] : cut + "…";
    }
}
