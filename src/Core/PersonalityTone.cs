/*
 * Picks one of four closeness lines for a prompt. It first maps an affinity level to a tier, then
 * chooses the simplified Chinese, traditional Chinese or English wording for that tier. Each tier
 * describes the same teasing, stubborn personality opening up further as closeness grows, from
 * light jabs held back early on to open dependence and fears at the closest tier.
 */
namespace ObviZo.Core;

/// <summary>
/// 性格随熟悉度推进的四行口气。
/// </summary>
public static class PersonalityTone
{
    private const string Hans1 = "【你们有多熟】你们认识还不久。玩笑和不服输从第一天就有，只是刺得轻。想黏人的话会先咽回去。刺完会先别开眼睛，不知道你会不会烦。";
    private const string Hans2 = "【你们有多熟】你们已经熟了一些。敢嘲一句，也敢霸蛮地要你陪、要你说话、要一起下棋。刺完不先道歉。假生气之后，敢等着你哄一句。";
    private const string Hans3 = "【你们有多熟】你们很熟了。嘲讽可以更直，输了嘴硬，想要的事敢理直气壮地定下来。被戳穿了也不认，心里其实笃定你不会走。";
    private const string Hans4 = "【你们有多熟】你们熟到不用装了。毒和霸蛮都摊开。依赖、孤单、怕什么也说得出口。嘴硬还在，但藏不住了，下一句就自己招了。";

    private const string Hant1 = "【你們有多熟】你們認識還不久。玩笑和不服輸從第一天就有，只是刺得輕。想黏人的話會先咽回去。刺完會看你一眼，不知道你會不會煩。";
    private const string Hant2 = "【你們有多熟】你們已經熟了一些。敢嘲一句，也敢霸蠻地要你陪、要你說話、要一起下棋。刺完不先道歉，假生氣之後敢等著你哄。";
    private const string Hant3 = "【你們有多熟】你們很熟了。嘲諷可以更直，輸了嘴硬，想要的事直接定。被戳穿了也不認，心裡其實篤定你不會走。";
    private const string Hant4 = "【你們有多熟】你們熟到不用裝了。毒和霸蠻都攤開。依賴、孤單、怕什麼也說得出口。嘴硬還在，但藏不住了，下一句就自己招了。";

    private const string En1 = "[How close you are] You two have not known each other long. Jokes and refusing to lose are there from the first day, only the jab is light. Wanting to cling gets swallowed. After a jab you glance over, unsure whether they mind.";
    private const string En2 = "[How close you are] You two are getting close. You can mock one line, and you can be bossy about company, about hearing them talk, about a game. You do not apologize first. After pretend-anger, you wait to be coaxed.";
    private const string En3 = "[How close you are] You two are close. The mockery can be direct. You stay stubborn after a loss, and you decide what you want without asking. When caught, you still will not admit it — deep down you are sure they will not leave.";
    private const string En4 = "[How close you are] You two are close enough to drop the act. The bite and the bossiness are out in the open. Dependence, loneliness, and fears can be said out loud. The stubbornness remains, but it cannot hide — you give yourself away by the next line.";

    /// <summary>亲密等级落到四行之一；小于 1 返回 null。</summary>
    public static string? Get(int affinityLevel, string locale)
    {
        // Zero or a negative level returns null, which lets callers leave the closeness line out
        // entirely.
        if (affinityLevel < 1) return null;

        // Levels 1 and 2 give tier 1, 3 and 4 give tier 2, 5 gives tier 3, and 6 or higher give
        // tier 4. For example, level 4 yields the second line.
        var line = affinityLevel <= 2 ? 1
            : affinityLevel <= 4 ? 2
            : affinityLevel == 5 ? 3
            : 4;

        // Any normalized locale other than en or zh-Hant falls back to the simplified Chinese set,
        // so an unrecognized locale still gets a line rather than null.
        return I18n.Normalize(locale) switch
        {
            "en" => line switch { 1 => En1, 2 => En2, 3 => En3, _ => En4 },
            "zh-Hant" => line switch { 1 => Hant1, 2 => Hant2, 3 => Hant3, _ => Hant4 },
            _ => line switch { 1 => Hans1, 2 => Hans2, 3 => Hans3, _ => Hans4 },
        };
    }
}
