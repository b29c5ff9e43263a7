/*
 * Only enumerations are declared here, with no behaviour. Several Doudizhu enums use byte as their
 * underlying type, and the rest use the implicit int values that start at zero. Apart from
 * DoudizhuRank, the first member of each enum is its default value, which is why None, Ok, Idle or
 * Invalid comes first where an enum has such a member.
 */
namespace ObviZo.Core;

public enum AddressTier { FamilyDirect, Sibling, Other }

public enum AnimState
{
    Idle, Active, LevelUp, Squish, Hit, Sleep, Spin, Tickle, Pet, Gomoku,
    DragStart, DragLoop, DragEnd, ThrowStart, ThrowLoop, ThrowLand, Happy, Jump, Motion
}

public enum BranchTie { None, Clash, Combine }

public enum CareSlot { Period, Idle, Clock }

public enum ChatNudgeKind { Miss, Rest, Greet, Return, Overdue }

public enum ConfessionKind { None, AlreadyAccepted, SameDay, Reject, FirstAccept }

public enum DivinationGrade { Great, Good, Even, Hard }

/// <summary>
/// Byte-backed like the other Doudizhu enums, so values run from 0 (Start) upward in declaration
/// order and must stay below 256.
/// </summary>
public enum DoudizhuBeat : byte
{
    Start, Again, FoxCall, FoxDecline, Ally, Opponent,
    PlayerBomb, PlayerRocket, FoxBomb, FoxRocket, PuppetBomb, PuppetRocket,
    FoxYield, FoxSave, FoxMisplay,
    EndgamePlayer, EndgameFox, EndgamePuppet,
    FinishAllyWin, FinishAllyLose, FinishOpponentPlayerWin, FinishOpponentFoxWin
}

public enum DoudizhuComboType : byte
{
    /// <summary>
    /// Invalid is 0, so a combo type that was never assigned reads as Invalid and not as a playable
    /// combo.
    /// </summary>
    Invalid, Single, Pair, Triple, TripleSingle, TriplePair, Straight, PairStraight,
    Airplane, AirplaneSingles, AirplanePairs, FourTwoSingles, FourTwoPairs, Bomb, Rocket
}

public enum DoudizhuDifficulty : byte { Easy, Normal }

public enum DoudizhuError : byte
{
    /// <summary>
    /// None is 0, so default(DoudizhuError) means success; adding new members at the end keeps the
    /// existing values unchanged.
    /// </summary>
    None, WrongPhase, NotCurrentSeat, CardsNotInHand, InvalidCombo, DoesNotBeat, LeadCannotPass
}

public enum DoudizhuEventType : byte { CallLandlord, DeclineLandlord, RevealBottom, Play, Pass, Finish }

public enum DoudizhuPhase : byte { Preparing, Calling, Playing, Finished }

public enum DoudizhuRank : byte
{
    /// <summary>
    /// Starting at Three = 3 makes Three through Ten equal their face numbers, then Jack 11, Queen
    /// 12, King 13, Ace 14, Two 15, BlackJoker 16 and RedJoker 17. Numeric order therefore puts Two
    /// above Ace and the jokers highest, and 0–2 name no rank, including the default value.
    /// </summary>
    Three = 3, Four, Five, Six, Seven, Eight, Nine, Ten, Jack, Queen, King, Ace, Two, BlackJoker, RedJoker
}

public enum DoudizhuRole : byte { Farmer, Landlord }

/// <summary>
/// None is 4, after the four suits, so a default suit value is Club, not None.
/// </summary>
public enum DoudizhuSuit : byte { Club, Diamond, Heart, Spade, None }

public enum FeihuaReject { Ok, Empty, NoSeed, TooShort, TooLong, Repeat, Gibberish }

public enum FortuneLevel { Careful, Even, Good, Great }

public enum FoxClickPart { Body, Head, Tail }

public enum GomokuBeat
{
    Start, Quiet, Early, PlayerOpenThree, PlayerFour, PlayerWin,
    FoxOpenThree, FoxFour, FoxBlockedFour, FoxBlockedWin, FoxWin,
    Draw, Resign, Hurry, Urge, PlayerThree, FoxThree, FoxBlockedThree, Lull, Sore
}

public enum GomokuSide { None, Player, Fox }

public enum HideSeekClueKind { Desktop, Documents, Downloads, Images, Crowded, Named }

public enum HideSeekDifficulty { Easy, Medium, Hard }

public enum HideSeekDisguise { Images, Documents, Plain }

public enum HideSeekPathState { Missing, Present, Unreadable }

public enum HideSeekPlace { Desktop, Documents, Downloads, Nested }

public enum HideSeekWakeKind { Show, Found, Decoy }

public enum HoverGestureKind { None, Tickle, Pet }

public enum MemorySpeakKind { None, DefaultWake, MissMid, MissLong, Diary, Recall }

public enum MissBand { Short, Mid, Long }

public enum ShiShenKind
{
    BiJian, JieCai, ShiShenGod, ShangGuan, PianCai, ZhengCai, QiSha, ZhengGuan, PianYin, ZhengYin
}

public enum TiYongKind { YongShengTi, TiShengYong, YongKeTi, TiKeYong, BiHe }

public enum TravelPhase { Idle, Offered, Away, Letter }

public enum WuXing { Wood, Fire, Earth, Metal, Water }
