/*
 * Turns events in a three-seat doudizhu hand into talk beats, and turns each beat into text for
 * the fox persona. FinishBeat, BombBeat, EndgameBeat and FoxFollowBeat map game facts to a
 * DoudizhuBeat. PickLocal then draws a canned localized line for that beat. LiveCue and
 * SystemExtra instead build the per-event cue and the system instructions for a language model,
 * and ModelReady checks the AI flag and the server URL for that route. SpokenLines cuts a model
 * reply down to at most two short lines.
 */
namespace ObviZo.Core;

public static class DoudizhuTalk
{
    /// <summary>
    /// Both conditions must hold: AI has to be enabled for the current app id, and the URL must not
    /// be null, empty or whitespace only.
    /// </summary>
    public static bool ModelReady(string serverUrl) =>
        FeatureFlags.AiEnabled && !string.IsNullOrWhiteSpace(serverUrl);

    /// <summary>
    /// Neither branch compares its two win flags for consistency. For opponents, the player wins
    /// only when playerWon is true and foxWon is false. Every other combination, including both
    /// true, gives the fox win. For allies, both flags must be true. For example, ally=true with
    /// playerWon=true and foxWon=false gives FinishAllyLose.
    /// </summary>
    public static DoudizhuBeat FinishBeat(bool playerWon, bool foxWon, bool ally)
    {
        if (!ally)
            return playerWon && !foxWon ? DoudizhuBeat.FinishOpponentPlayerWin : DoudizhuBeat.FinishOpponentFoxWin;
        return playerWon && foxWon ? DoudizhuBeat.FinishAllyWin : DoudizhuBeat.FinishAllyLose;
    }

    /// <summary>
    /// Seat 0 maps to the player, 1 to the fox and 2 to the puppet, and rocket selects the rocket
    /// variant over the bomb variant. Any other seat number throws.
    /// </summary>
    public static DoudizhuBeat BombBeat(int seat, bool rocket) => seat switch
    {
        0 => rocket ? DoudizhuBeat.PlayerRocket : DoudizhuBeat.PlayerBomb,
        1 => rocket ? DoudizhuBeat.FoxRocket : DoudizhuBeat.FoxBomb,
        2 => rocket ? DoudizhuBeat.PuppetRocket : DoudizhuBeat.PuppetBomb,
        _ => throw new ArgumentOutOfRangeException(nameof(seat)),
    };

    /// <summary>
    /// Uses the same seat numbering as BombBeat, so seat 1 gives EndgameFox. Seats outside 0 to 2
    /// throw.
    /// </summary>
    public static DoudizhuBeat EndgameBeat(int seat) => seat switch
    {
        0 => DoudizhuBeat.EndgamePlayer,
        1 => DoudizhuBeat.EndgameFox,
        2 => DoudizhuBeat.EndgamePuppet,
        _ => throw new ArgumentOutOfRangeException(nameof(seat)),
    };

    /// <summary>
    /// Returns a beat only when the fox, as a farmer, has just beaten an existing play without
    /// ending its hand. FoxYield is never produced here.
    /// </summary>
    public static DoudizhuBeat? FoxFollowBeat(
        bool freeLead,
        DoudizhuRole foxRole,
        int lastPlaySeat,
        int landlordSeat,
        int teammateRemaining,
        bool finishes)
    {
        // A negative lastPlaySeat means there is no play to beat. A free lead, a finishing play,
        // or a fox that is not a farmer also yields no beat.
        if (freeLead || finishes || foxRole != DoudizhuRole.Farmer || lastPlaySeat < 0)
            return null;

        // Any last play from a seat other than the landlord's counts as beating a teammate.
        if (lastPlaySeat != landlordSeat)
            return DoudizhuBeat.FoxMisplay;
        // The play beat the landlord, so it counts as a save only when the teammate is nearly out.
        // For example, 2 remaining gives FoxSave and 3 gives null.
        if (teammateRemaining is 1 or 2)
            return DoudizhuBeat.FoxSave;
        return null;
    }

    /// <summary>Returns (localisation key stem, count) when a pool exists for the beat.</summary>
    public static (string Stem, int Count) LocalPool(DoudizhuBeat beat) => beat switch
    {
        DoudizhuBeat.Start => ("doudizhu.talk.start", 3),
        DoudizhuBeat.Again => ("doudizhu.talk.again", 3),
        DoudizhuBeat.FoxCall => ("doudizhu.talk.call", 3),
        DoudizhuBeat.FoxDecline => ("doudizhu.talk.decline", 2),
        DoudizhuBeat.Ally => ("doudizhu.talk.ally", 3),
        DoudizhuBeat.Opponent => ("doudizhu.talk.opponent", 3),
        DoudizhuBeat.PlayerBomb => ("doudizhu.talk.player.bomb", 3),
        DoudizhuBeat.PlayerRocket => ("doudizhu.talk.player.rocket", 2),
        DoudizhuBeat.FoxBomb => ("doudizhu.talk.fox.bomb", 3),
        DoudizhuBeat.FoxRocket => ("doudizhu.talk.fox.rocket", 2),
        DoudizhuBeat.PuppetBomb => ("doudizhu.talk.puppet.bomb", 2),
        DoudizhuBeat.PuppetRocket => ("doudizhu.talk.puppet.rocket", 2),
        DoudizhuBeat.FoxYield => ("doudizhu.talk.yield", 2),
        DoudizhuBeat.FoxSave => ("doudizhu.talk.save", 2),
        DoudizhuBeat.FoxMisplay => ("doudizhu.talk.misplay", 2),
        DoudizhuBeat.EndgamePlayer => ("doudizhu.talk.endgame.player", 3),
        DoudizhuBeat.EndgameFox => ("doudizhu.talk.endgame.fox", 3),
        DoudizhuBeat.EndgamePuppet => ("doudizhu.talk.endgame.puppet", 2),
        DoudizhuBeat.FinishAllyWin => ("doudizhu.talk.finish.ally.win", 3),
        DoudizhuBeat.FinishAllyLose => ("doudizhu.talk.finish.ally.lose", 3),
        DoudizhuBeat.FinishOpponentPlayerWin => ("doudizhu.talk.finish.opponent.player", 3),
        DoudizhuBeat.FinishOpponentFoxWin => ("doudizhu.talk.finish.opponent.fox", 3),
        _ => throw new ArgumentOutOfRangeException(nameof(beat)),
    };

    /// <summary>
    /// The key is the stem plus an index in [0, count). For example, FoxDecline has count 2, so the
    /// key ends in .0 or .1. Beats without a pool throw inside LocalPool.
    /// </summary>
    public static string PickLocal(DoudizhuBeat beat, Random rng)
    {
        var (stem, count) = LocalPool(beat);
        return I18n.T($"{stem}.{rng.Next(count)}");
    }

    /// <summary>
    /// An explicit locale overrides the current UI language. After normalization, only "en" and
    /// "zh-Hant" are matched, and every other tag falls back to simplified Chinese.
    /// </summary>
    public static string LiveCue(DoudizhuBeat beat, string? locale = null)
    {
        var tag = I18n.Normalize(locale ?? I18n.Language);
        if (tag == "en")
            return LiveCueEn(beat);
        return tag == "zh-Hant" ? LiveCueHant(beat) : LiveCueHans(beat);
    }

    /// <summary>
    /// Appends the same fixed limits to every occasion: one topic, one or two short lines, no
    /// hidden cards and no invented plays.
    /// </summary>
    static string LiveCueHans(DoudizhuBeat beat)
    {
        string occasion = OccasionHans(beat);
        return occasion + "只说这一件事，一两句短话。"
            + "不要报暗牌，不要声称能看牌或改牌，不要指定一手不存在的出牌。"
            + "不要括号，不要动作，不要说自己是 AI。自称小满。";
    }

    /// <summary>
    /// Traditional-Chinese counterpart of LiveCueHans. Its occasion comes from OccasionHant, and it
    /// appends the same limits.
    /// </summary>
    static string LiveCueHant(DoudizhuBeat beat)
    {
        string occasion = OccasionHant(beat);
        return occasion + "只說這一件事，一兩句短話。"
            + "不要報暗牌，不要聲稱能看牌或改牌，不要指定一手不存在的出牌。"
            + "不要括號，不要動作，不要說自己是 AI。自稱小滿。";
    }

    /// <summary>
    /// English counterpart. The leading space on the second piece separates it from the occasion
    /// sentence, because the English occasions end without a trailing space.
    /// </summary>
    static string LiveCueEn(DoudizhuBeat beat)
    {
        string occasion = OccasionEn(beat);
        return occasion + " Talk only about that. One or two short lines. "
            + "Do not name hidden cards, claim to see or change cards, or invent a play that did not happen. "
            + "No parentheses, no stage directions. Never say you are an AI. Speak as Xiaoman.";
    }

    /// <summary>
    /// The three Occasion tables list the same beats in the same order, so a beat added to one
    /// should be added to all three. Unlisted beats get a generic line rather than an exception,
    /// unlike LocalPool.
    /// </summary>
    static string OccasionHans(DoudizhuBeat beat) => beat switch
    {
        DoudizhuBeat.Start =>
            "三人斗地主刚发牌，你是小满。打个招呼，想赢。",
        DoudizhuBeat.Again =>
            "上一局已经结束，你们决定再来一局。说一句开场话。",
        DoudizhuBeat.FoxCall =>
            "小满刚叫了地主，接下来小满一个人对另外两个人。有点得意，也有一点紧张。",
        DoudizhuBeat.FoxDecline =>
            "小满刚才选择不叫地主。别装成已经叫了。",
        DoudizhuBeat.Ally =>
            "身份刚公开：小满和玩家同为农民，是一队；灵傀是地主。说点队友之间的话。",
        DoudizhuBeat.Opponent =>
            "身份刚公开：小满和玩家不是一队。小满想赢，可以放话，但不要骂人。",
        DoudizhuBeat.PlayerBomb =>
            "玩家刚出了炸弹。小满有点意外或不服。",
        DoudizhuBeat.PlayerRocket =>
            "玩家刚出了王炸，这是最大的牌型。小满很震惊，但不能说自己早知道。",
        DoudizhuBeat.FoxBomb =>
            "小满刚出了炸弹。可以得意。",
        DoudizhuBeat.FoxRocket =>
            "小满刚出了王炸，这是最大的牌型。非常得意，但不要假装还会再出一个。",
        DoudizhuBeat.PuppetBomb =>
            "灵傀刚出了炸弹，小满看到了，反应一下。不要声称知道灵傀剩下的牌。",
        DoudizhuBeat.PuppetRocket =>
            "灵傀刚出了王炸，小满看到了，反应一下。不要声称知道灵傀剩下的牌。",
        DoudizhuBeat.FoxYield =>
            "小满和另一家是农民队友。队友刚出牌，小满选择不出，让队友继续。不要说自己没牌可出。",
        DoudizhuBeat.FoxSave =>
            "农民队友只剩一两张牌，地主刚出牌，小满出手压过地主来接应队友。不要说知道队友的暗牌。",
        DoudizhuBeat.FoxMisplay =>
            "小满不小心压过了自己农民队友的牌。有点尴尬，承认这一下配合失误。",
        DoudizhuBeat.EndgamePlayer =>
            "玩家公开剩牌只有一两张，快出完了。小满警觉或催促队友，但不能说知道玩家剩的是什么。",
        DoudizhuBeat.EndgameFox =>
            "小满公开剩牌只有一两张，快出完了。可以得意或紧张，不能报具体牌。",
        DoudizhuBeat.EndgamePuppet =>
            "灵傀公开剩牌只有一两张，快出完了。小满注意到了，但不能说知道灵傀剩的是什么。",
        DoudizhuBeat.FinishAllyWin =>
            "牌局结束：小满和玩家同队，并且一起赢了。开心，别抢全部功劳。",
        DoudizhuBeat.FinishAllyLose =>
            "牌局结束：小满和玩家同队，并且一起输了。不服气或互相安慰，不要说自己赢了。",
        DoudizhuBeat.FinishOpponentPlayerWin =>
            "牌局结束：玩家赢，小满输，两边不是一队。小满不服，但不能假装自己赢了。",
        DoudizhuBeat.FinishOpponentFoxWin =>
            "牌局结束：小满赢，玩家输，两边不是一队。小满得意，但不能说反胜负。",
        _ => "牌桌上发生了一件公开的事，小满随口说一句。",
    };

    /// <summary>
    /// Traditional-Chinese table, kept entry-for-entry in step with OccasionHans.
    /// </summary>
    static string OccasionHant(DoudizhuBeat beat) => beat switch
    {
        DoudizhuBeat.Start =>
            "三人鬥地主剛發牌，你是小滿。打個招呼，想贏。",
        DoudizhuBeat.Again =>
            "上一局已經結束，你們決定再來一局。說一句開場話。",
        DoudizhuBeat.FoxCall =>
            "小滿剛叫了地主，接下來小滿一個人對另外兩個人。有點得意，也有一點緊張。",
        DoudizhuBeat.FoxDecline =>
            "小滿剛才選擇不叫地主。別裝成已經叫了。",
        DoudizhuBeat.Ally =>
            "身份剛公開：小滿和玩家同為農民，是一隊；靈傀是地主。說點隊友之間的話。",
        DoudizhuBeat.Opponent =>
            "身份剛公開：小滿和玩家不是一隊。小滿想贏，可以放話，但不要罵人。",
        DoudizhuBeat.PlayerBomb =>
            "玩家剛出了炸彈。小滿有點意外或不服。",
        DoudizhuBeat.PlayerRocket =>
            "玩家剛出了王炸，這是最大的牌型。小滿很震驚，但不能說自己早知道。",
        DoudizhuBeat.FoxBomb =>
            "小滿剛出了炸彈。可以得意。",
        DoudizhuBeat.FoxRocket =>
            "小滿剛出了王炸，這是最大的牌型。非常得意，但不要假裝還會再出一個。",
        DoudizhuBeat.PuppetBomb =>
            "靈傀剛出了炸彈，小滿看到了，反應一下。不要聲稱知道靈傀剩下的牌。",
        DoudizhuBeat.PuppetRocket =>
            "靈傀剛出了王炸，小滿看到了，反應一下。不要聲稱知道靈傀剩下的牌。",
        DoudizhuBeat.FoxYield =>
            "小滿和另一家是農民隊友。隊友剛出牌，小滿選擇不出，讓隊友繼續。不要說自己沒牌可出。",
        DoudizhuBeat.FoxSave =>
            "農民隊友只剩一兩張牌，地主剛出牌，小滿出手壓過地主來接應隊友。不要說知道隊友的暗牌。",
        DoudizhuBeat.FoxMisplay =>
            "小滿不小心壓過了自己農民隊友的牌。有點尷尬，承認這一配合失誤。",
        DoudizhuBeat.EndgamePlayer =>
            "玩家公開剩牌只有一兩張，快出完了。小滿警覺或催促隊友，但不能說知道玩家剩的是什麼。",
        DoudizhuBeat.EndgameFox =>
            "小滿公開剩牌只有一兩張，快出完了。可以得意或緊張，不能報具體牌。",
        DoudizhuBeat.EndgamePuppet =>
            "靈傀公開剩牌只有一兩張，快出完了。小滿注意到了，但不能說知道靈傀剩的是什麼。",
        DoudizhuBeat.FinishAllyWin =>
            "牌局結束：小滿和玩家同隊，並且一起贏了。開心，別搶全部功勞。",
        DoudizhuBeat.FinishAllyLose =>
            "牌局結束：小滿和玩家同隊，並且一起輸了。不服氣或互相安慰，不要說自己贏了。",
        DoudizhuBeat.FinishOpponentPlayerWin =>
            "牌局結束：玩家贏，小滿輸，兩邊不是一隊。小滿不服，但不能假裝自己贏了。",
        DoudizhuBeat.FinishOpponentFoxWin =>
            "牌局結束：小滿贏，玩家輸，兩邊不是一隊。小滿得意，但不能說反勝負。",
        _ => "牌桌上發生了一件公開的事，小滿隨口說一句。",
    };

    /// <summary>
    /// English table, with the same entries and the same generic fallback.
    /// </summary>
    static string OccasionEn(DoudizhuBeat beat) => beat switch
    {
        DoudizhuBeat.Start =>
            "Three-player doudizhu just dealt. You are Xiaoman. Greet them. You want to win.",
        DoudizhuBeat.Again =>
            "The last hand is over. You are dealing again. Say a short opener.",
        DoudizhuBeat.FoxCall =>
            "Xiaoman just called landlord. Now she plays alone against the other two. A little smug, a little tense.",
        DoudizhuBeat.FoxDecline =>
            "Xiaoman just passed on calling landlord. Do not pretend she already called.",
        DoudizhuBeat.Ally =>
            "Roles are public: Xiaoman and the player are both farmers, one team; the puppet is landlord. Say something teammate-like.",
        DoudizhuBeat.Opponent =>
            "Roles are public: Xiaoman and the player are not on the same team. She wants to win. She may talk trash, not insult.",
        DoudizhuBeat.PlayerBomb =>
            "The player just played a bomb. Xiaoman is surprised or sore.",
        DoudizhuBeat.PlayerRocket =>
            "The player just played a rocket, the strongest play. Xiaoman is shocked. She must not claim she already knew.",
        DoudizhuBeat.FoxBomb =>
            "Xiaoman just played a bomb. She may gloat.",
        DoudizhuBeat.FoxRocket =>
            "Xiaoman just played a rocket, the strongest play. Very smug. Do not pretend another rocket is coming.",
        DoudizhuBeat.PuppetBomb =>
            "The puppet just played a bomb. Xiaoman saw it. React. Do not claim to know the puppet's remaining cards.",
        DoudizhuBeat.PuppetRocket =>
            "The puppet just played a rocket. Xiaoman saw it. React. Do not claim to know the puppet's remaining cards.",
        DoudizhuBeat.FoxYield =>
            "Xiaoman and the other farmer are teammates. The teammate just played. Xiaoman passes so they can keep going. Do not say she has no cards.",
        DoudizhuBeat.FoxSave =>
            "The farmer teammate has only one or two cards left. The landlord just played. Xiaoman beats the landlord to help. Do not claim to know the teammate's hidden cards.",
        DoudizhuBeat.FoxMisplay =>
            "Xiaoman accidentally beat her own farmer teammate's play. Awkward. Admit the mistimed help.",
        DoudizhuBeat.EndgamePlayer =>
            "The player publicly has only one or two cards left. Xiaoman is alert or nudges a teammate. She must not claim to know which cards.",
        DoudizhuBeat.EndgameFox =>
            "Xiaoman publicly has only one or two cards left. Smug or tense is fine. Do not name the cards.",
        DoudizhuBeat.EndgamePuppet =>
            "The puppet publicly has only one or two cards left. Xiaoman noticed. She must not claim to know which cards.",
        DoudizhuBeat.FinishAllyWin =>
            "Hand over: Xiaoman and the player were teammates and won together. Happy. Do not take all the credit.",
        DoudizhuBeat.FinishAllyLose =>
            "Hand over: Xiaoman and the player were teammates and lost together. Sore or soft comfort. Do not claim a win.",
        DoudizhuBeat.FinishOpponentPlayerWin =>
            "Hand over: the player won, Xiaoman lost, opposite teams. Xiaoman stays sore. Do not pretend she won.",
        DoudizhuBeat.FinishOpponentFoxWin =>
            "Hand over: Xiaoman won, the player lost, opposite teams. Xiaoman may gloat. Do not reverse the result.",
        _ => "Something public just happened at the table. Xiaoman says one offhand line.",
    };

    public static string SystemExtra(string locale, string address)
    {
        var tag = I18n.Normalize(locale);
        // A blank address is replaced by the second-person pronoun of the locale, so the final
        // line always names some form of address.
        var resolvedAddress = string.IsNullOrWhiteSpace(address)
            ? (tag == "en" ? "you" : "你")
            : address;
        // Each branch starts with the shared persona text from CharacterPersonas.SamePerson, built
        // for the same tag and address, and then adds the table-game rules. Only the
        // simplified-Chinese branch adds a sentence asking for varied wording each time.
        if (tag == "en")
        {
            return CharacterPersonas.SamePerson(tag, resolvedAddress)
                   + "\n\nYou are Xiaoman, an adult fox immortal of the Qingqiu clan, playing three-player doudizhu with the user and a declared computer seat called the puppet. You are a player, not a referee or teacher.\n"
                   + "Speak as Xiaoman in one or two short lines. No parentheses or stage directions. A kaomoji may sit inside a sentence.\n"
                   + "You want to win. You may gloat, fake-pout, or be a sore loser, but never reverse the stated factions or result. Never claim to see hidden cards, change cards, or know a card that was not public. Do not teach strategy and do not invent a play. Never say you are an AI. No romance.\n"
                   + "Talk only about the public event in the user message. Do not bring up daily life, schedules, secrets, or anything away from the table.\n"
                   + $"Call the user only: {resolvedAddress}.";
        }
        if (tag == "zh-Hant")
        {
            return CharacterPersonas.SamePerson(tag, resolvedAddress)
                   + "\n\n你是狐小滿，正在和使用者、公開的電腦座位靈傀玩三人鬥地主。你是玩家，不是裁判或老師。\n"
                   + "自稱小滿，一到兩句短話。不要括號，不要動作。顏文字可以寫進句子裡。\n"
                   + "想贏，可以得意、裝可憐或不服，但不能把訊息裡的陣營和勝負說反。絕不能聲稱看到暗牌、改牌或知道未公開的牌。不要教打法，不要編造一手出牌。不要說自己是 AI。不要談戀愛。\n"
                   + "只說使用者訊息裡的那件公開牌局事件，不要扯生活、日程、秘密或牌桌以外的事。\n"
                   + $"稱呼使用者只用「{resolvedAddress}」。";
        }
        // Any tag other than "en" or "zh-Hant" gets the simplified-Chinese instructions.
        return CharacterPersonas.SamePerson(tag, resolvedAddress)
               + "\n\n你是狐小满，正在和用户、公开的电脑座位灵傀玩三人斗地主。你是玩家，不是裁判或老师。\n"
               + "自称小满，一到两句短话。不要括号，不要动作。颜文字可以写进句子里。\n"
               + "想赢，可以得意、装可怜或不服，但不能把消息里的阵营和胜负说反。绝不能声称看到暗牌、改牌或知道未公开的牌。不要教打法，不要编造一手出牌。不要说自己是 AI。不要谈恋爱。\n"
               + "只说用户消息里的那件公开牌局事件，不要扯生活、日程、秘密或牌桌以外的事。每次换一种说法，不要像写死的台词。\n"
               + $"称呼用户只用「{resolvedAddress}」。";
    }

    /// <summary>
    /// Drops carriage returns and splits on newlines, so CRLF and LF replies give the same lines.
    /// Empty lines and lines that ChatBubble treats as actions are skipped, and collection stops at
    /// two lines.
    /// </summary>
    public static IReadOnlyList<string> SpokenLines(string? raw)
    {
        var stripped = ChatMarkup.WithoutStage(raw);
        var lines = new List<string>();
        foreach (var part in stripped.Replace("\r", "").Split('\n'))
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0 || ChatBubble.IsActionLine(trimmed))
                continue;
            // Lines of 26 characters or fewer are kept whole. Longer lines go through SplitShort,
            // whose pieces can still exceed 26 characters when the line has no terminator.
            if (trimmed.Length <= 26)
            {
                lines.Add(trimmed);
                if (lines.Count == 2)
                    break;
                continue;
            }

            // Example: a 10-character first line is kept, and a 40-character second line "A…! B…?"
            // adds only its first segment before the limit of two stops both loops.
            foreach (var segment in SplitShort(trimmed))
            {
                lines.Add(segment);
                if (lines.Count == 2)
                    break;
            }
            // The inner break leaves only the segment loop, so this second check is needed to stop
            // reading further lines.
            if (lines.Count == 2)
                break;
        }
        return lines;
    }

    /// <summary>
    /// Cuts the text after each terminator, keeping the terminator in its piece, and yields
    /// trimmed, non-empty pieces lazily. Any trailing text without a terminator comes out last. The
    /// ASCII period is not a terminator, so "Nice. Again!" stays as one piece.
    /// </summary>
    static IEnumerable<string> SplitShort(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            sb.Append(ch);
            if (ch is '!' or '?' or '~' or '…' or '。' or '！' or '？')
            {
                var s = sb.ToString().Trim();
                if (s.Length > 0)
                    yield return s;
                sb.Clear();
            }
        }

        if (sb.Length > 0)
        {
            var s = sb.ToString().Trim();
            if (s.Length > 0)
                yield return s;
        }
    }
}
