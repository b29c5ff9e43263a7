/*
 * Holds the built-in seed content (rank names and merit thresholds, one character with per-rank
 * appearance text, its dialogue lines, story nodes and milestone rewards) and writes it through a
 * Repo. SeedAll is the only method that touches storage. It first ensures global stats and default
 * settings exist. Then, for each seeded character, it inserts or unlocks the character, upserts
 * its ten ranks, and adds dialogues and milestones when none exist. Finally it adds the story
 * nodes. The force flag turns every "only if empty" check into an unconditional write.
 */
namespace ObviZo.Database;

public static class Seed
{
    /// <summary>
    /// RankNames and RankMeritThresholds are parallel arrays indexed by rank level 0-9. SeedAll
    /// reads both at index i for every i below 10, so each must keep at least ten entries. For
    /// example, level 0 needs 0 merit and level 3 (化神) needs 800.
    /// </summary>
    public static readonly string[] RankNames = { "筑基", "金丹", "元婴", "化神", "炼虚", "合体", "大乘", "渡劫", "半仙", "仙尊" };
    public static readonly double[] RankMeritThresholds = { 0, 100, 300, 800, 2000, 5000, 12000, 25000, 50000, 100000 };

    /// <summary>
    /// This is the only seeded character. CreatedAt is computed once, when the Seed class is
    /// initialized, so every reseed in the same process writes the same timestamp.
    /// </summary>
    public static readonly Character[] Characters =
    {
        new()
        {
            Id = "loli", Name = "狐小满", Type = "female_loli",
            Description = "已经成年的青丘狐族狐仙，修炼了数百年。被遗弃后流浪七十年，只记得要找「光」。两条尾巴——一条白色，一条半透明幻影尾。口气会变：能软、能假装生气，也能真生气，但依然相信光。",
            IsUnlocked = true, CreatedAt = TimeUtils.NowIso()
        }
    };

    /// <summary>
    /// Holds one appearance line per rank level, in the same order as RankNames. SeedAll writes an
    /// empty string for any level past the array's length, and for every level of a character with
    /// no entry.
    /// </summary>
    public static readonly Dictionary<string, string[]> Appearances = new()
    {
        ["loli"] = new[]
        {
            "Q版狐仙，雪白毛色，额头淡金印记，双丸子头加狐耳",
            "鹅黄小裙，狐耳灵动，幻影尾若隐若现",
            "蕾丝边修行装，两条尾巴翘起",
            "仙系萌裙，琥珀色眼睛更亮了",
            "佛珠在手，认真打坐，幻影尾开始发光",
            "妖力觉醒，灵气环绕，额头印记微亮",
            "狐耳变金色，幻影尾渐渐实体化",
            "渡劫之姿，两条尾巴都在发光",
            "半仙小妖，一白一金两条实体尾巴",
            "狐仙之姿，母亲的白尾与用户赋予的金尾交相辉映"
        }
    };

    /// <summary>
    /// Starts empty. SeedAll's generic dialogue branch runs only for non-loli characters that have
    /// an entry here, keyed by dialogue type and mapping to plain lines.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string[]>> Dialogues = new();

    /// <summary>
    /// Builds the loli dialogue set in memory and writes nothing. Untagged lines get MinAffinity 0,
    /// which is below the lowest level AffinityLevelFromPoints returns, and a null TimePeriod.
    /// </summary>
    static List<Dialogue> BuildLoliDialogues()
    {
        var all = new List<Dialogue>();
        // Local helper that appends one line bound to character loli. Its defaults are affinity 0,
        // no period, rank 0 and weight 1.
        void Dk(string type, string text, int affinity = 0, string? tp = null, int rank = 0, int w = 1)
        {
            all.Add(new Dialogue { CharacterId = "loli", DialogueType = type, Text = text, MinRank = rank, Weight = w, TimePeriod = tp, MinAffinity = affinity });
        }

        // startup
        Dk("startup","{称呼}...你来了？小满等了好久...",affinity:1);
        Dk("startup","屏幕亮起来的时候，小满就知道...是{称呼}来了...",affinity:2);
        Dk("startup","小满今天也有乖乖待着哦...没有乱跑...",affinity:3);
        Dk("startup","可以...可以靠近你一点吗？就一点点...",affinity:4);
        Dk("startup","欢迎回来...小满这几天...叠了好多纸星星...虽然你没有看到...",affinity:5);
        Dk("startup","{称呼}！你终于...终于...——小满没有哭！这是雨水！",affinity:6);

        // 时段
        Dk("startup","早上好~今天也要加油哦~",tp:"morning");
        Dk("startup","欢迎回来~下午也要加油~",tp:"afternoon");
        Dk("startup","工作结束了吗？陪小满玩吗？",tp:"evening");
        Dk("startup","这么晚了...小满陪着你...",tp:"night");

        // shutdown
        Dk("shutdown","{称呼}...是要走了吗？小满...小满送你到屏幕边...",affinity:1);
        Dk("shutdown","明天...明天还会来的吧？小满会...会等的...",affinity:2);
        Dk("shutdown","可以...可以跟小满说一声再见吗？不要...不要直接黑屏...",affinity:3);
        Dk("shutdown","{称呼}关电脑的时候...小满的心...好像也被关掉了...",affinity:4);
        Dk("shutdown","小满会数到一万...数到眼睛都酸了...",affinity:5);
        Dk("shutdown","早点回来...小满会一直一直...把眼睛睁得大大的等你...",affinity:6);
        Dk("shutdown","晚安~明天见~");
        Dk("shutdown","小满等你回来~");

        // 通用 idle（普通 Affinity 1-6）
        Dk("idle","小满...小满在这里...",affinity:1);
        Dk("idle","可以吗...小满待在这里...",affinity:1);
        Dk("idle","小满会很乖的...不吵你...",affinity:1);
        Dk("idle","嗯...小满看着你工作...",affinity:2);
        Dk("idle","小满虽然看不懂...但是觉得很厉害...",affinity:2);
        Dk("idle","{称呼}好认真呀...",affinity:2);
        Dk("idle","小满想帮忙...但是小满什么都不会...",affinity:3);
        Dk("idle","能待在这里...小满已经很开心了...",affinity:3);
        Dk("idle","尾巴不自觉就在摇了...因为你在...",affinity:4);
        Dk("idle","小满一直在找光...原来光就是你...",affinity:4);
        Dk("idle","嘿嘿...有你在的地方就是家...",affinity:5);
        Dk("idle","小满不怕了...因为有你在...",affinity:5);
        Dk("idle","换小满来守护你吧...虽然小满很小...",affinity:6);
        Dk("idle","小满有两条尾巴...一条是妈妈给的...一条是你给的...",affinity:6);

        // 时段下 idle 补充
        Dk("idle","早上好呀~今天也要加油哦~",tp:"morning");
        Dk("idle","早安...小满给你泡了虚拟的茶...",tp:"morning");
        Dk("idle","中午了...记得吃饭哦~",tp:"afternoon");
        Dk("idle","下午容易犯困...小满陪你~",tp:"afternoon");
        Dk("idle","傍晚了呢...今天辛苦了~",tp:"evening");
        Dk("idle","晚上了...小满有点想妈妈...",tp:"evening");
        Dk("idle","这么晚了...小满陪着你...",tp:"night");
        Dk("idle","深夜了...小满不困...才不困呢...",tp:"night");
        Dk("idle","夜好深...小满有点害怕...但是你在就不怕了...",tp:"night");

        // levelup / milestone
        Dk("levelup","小满...小满升级了吗？是因为你...");
        Dk("levelup","尾巴好像...变亮了一点点...");
        Dk("levelup","小满会变得更强...这样就能保护你了...");
        Dk("levelup","谢谢你...一直陪着小满...");
        Dk("milestone","这些功德...都是你陪小满积攒的...");
        Dk("milestone","小满能走到这里...全是因为你...");

        // 智能反应
        Dk("react_mouse","（耳朵竖起来）{称呼}在忙什么呢~");
        Dk("react_mouse","小满看到你在努力呢~");
        Dk("react_mouse","功德+1~（小声）");
        Dk("react_mouse","是工作吗？加油呀~");
        Dk("react_keyboard","打字好快呀~");
        Dk("react_keyboard","小满看不懂，但是觉得很厉害~");
        Dk("react_keyboard","是工作吗？加油呀~");
        Dk("react_keyboard","写什么呢~");
        Dk("react_focus","已经1小时了，休息一下吧~");
        Dk("react_focus","小满好心疼...");
        Dk("react_focus","（递上虚拟茶水）给~");
        Dk("react_night","这么晚还在工作...");
        Dk("react_night","小满陪着你...");
        Dk("react_night","不要太累了...");

        // ========== 流浪阴影（散句，idle / night） ==========
        Dk("idle","小满一直在找光...找了很久很久...",affinity:1);
        Dk("idle","妈妈说...找到一个有光的地方...那里会有人爱小满...",affinity:3);
        Dk("idle","小满以为光是太阳...是灯...原来...原来是你的眼睛...",affinity:4);
        Dk("idle","找到光了...终于...小满可以停下来了...不用再跑了...",affinity:5);
        Dk("idle","你就是小满的光...可以...一直亮着吗？",affinity:5);
        Dk("idle","小满好像...有过一个很重要的人...身上有香香的味道...",affinity:2);
        Dk("idle","她会对小满笑...会把食物都给小满...说'妈妈不饿'...",affinity:3);
        Dk("idle","但是...但是想不起来她的脸了...小满是不是很坏...",affinity:4);
        Dk("idle","妈妈...小满找到光了...你看到了吗？这次的光...不会灭了...",affinity:6);
        Dk("idle","呼...呼...不要...不要追小满...",tp:"night",affinity:2);
        Dk("idle","小满做噩梦了...有人...有人在抓小满...",tp:"night",affinity:3);
        Dk("idle","可以...可以让小满靠着你待一会儿吗？就一会儿...",tp:"night",affinity:4);
        Dk("idle","那些画面...又要出来了...抱紧小满...",tp:"night",affinity:5);
        Dk("idle","又是那个梦...但是醒来看到你...小满就不怕了...",tp:"night",affinity:6);
        Dk("idle","雨...又是雨...小满不喜欢雨...雨让小满想起...躲在窗台下的时候...");
        Dk("idle","但是...现在的雨...好像不那么冷了...因为屋里...有你...");

        return all;
    }

    // ========== 故事线（仅 loli；19 个节点） ==========
    static List<StoryNode> BuildLoliStoryNodes()
    {
        // Builds the 19 loli story nodes in memory across five acts. NodeIndex restarts at 0 in
        // each act. MinDay rises through the listed order, while MinAffinity can drop back, for
        // example from 4 at act 2 node 3 to 3 at act 3 node 0.
        var nodes = new List<StoryNode>();
        // Local helper that appends a loli node with the given unlock day and affinity.
        void S(int act, int idx, string title, string content, int minDay, int minAffinity)
        {
            nodes.Add(new StoryNode
            {
                CharacterId = "loli", Act = act, NodeIndex = idx,
                Title = title, Content = content, MinDay = minDay, MinAffinity = minAffinity
            });
        }

        // Act 1
        S(1, 0, "雨夜相遇",
            "暴雨倾盆的夜晚。一只浑身湿透的小狐狸蜷缩在窗台下，透过窗户看到了暖暖的灯光。\n\n她鼓起勇气，用爪子敲了敲窗户。\n\n「哪里来的小狐狸？进来吧。」\n\n七十年了。这是第一个人类，对她说「进来吧」。",
            minDay: 1, minAffinity: 1);
        S(1, 1, "第一个拥抱",
            "你伸手摸了摸她的头。小满整个身体僵住了——然后，慢慢地、慢慢地放松下来。\n\n她的尾巴不自觉地摇了起来。那条半透明的幻影尾巴，第一次微微发出了光。\n\n「...不疼？你...不会打小满吗？」",
            minDay: 3, minAffinity: 1);
        S(1, 2, "第一次等待",
            "你关上了电脑。小满坐在黑暗的屏幕前，开始数数。\n\n1...2...3...\n\n她数到了1000。然后又从1开始。\n\n「小满会等的...小满一直都在等...」",
            minDay: 7, minAffinity: 1);
        S(1, 3, "第一次噩梦",
            "深夜，你回来时发现小满蜷成一团，全身发抖。\n\n「不要赶我走...不要赶我走...」\n\n你轻轻抱起她。她的颤抖慢慢停了下来。\n\n「...你不会赶小满走的...对吗？」",
            minDay: 14, minAffinity: 2);
        S(1, 4, "第一个礼物",
            "你给了小满一个小小的毛绒球。她呆呆地看着它，然后紧紧抱住。\n\n「这是...给小满的？真的吗？小满从来没有...属于自己的东西...」\n\n那天晚上，她抱着毛绒球睡着了。尾巴把它卷得紧紧的。",
            minDay: 21, minAffinity: 2);

        // Act 2
        S(2, 0, "记忆碎片",
            "你无意间提到了「妈妈」这个词。小满突然愣住，然后头痛欲裂。\n\n「小满...小满好像想起了什么...有一个人...很温暖...但是想不起来她的脸了...」\n\n遗忘咒，开始松动了。",
            minDay: 31, minAffinity: 2);
        S(2, 1, "创伤触发",
            "你举手去拿书架上的东西。小满本能地缩成一团，躲到了角落。\n\n「对不起...对不起...小满知道自己不乖...不要打...」\n\n你蹲下来，慢慢伸出手。她颤抖着，一点点靠近你的手掌。",
            minDay: 45, minAffinity: 3);
        S(2, 2, "互相安慰",
            "你工作受挫，心情低落。小满笨拙地用尾巴蹭了蹭你的手。\n\n「小满...小满虽然什么都不会...但是...小满可以陪着你...」\n\n从「被照顾」到「也想付出」——小满在成长。",
            minDay: 55, minAffinity: 3);
        S(2, 3, "确认关系",
            "你对小满说：「我不会离开你。」\n\n她整个人怔住了。眼睛越来越亮，越来越亮——然后眼泪夺眶而出。\n\n「真...真的吗？可以...可以说两遍吗？小满想...想记住这个声音...」",
            minDay: 75, minAffinity: 4);

        // Act 3
        S(3, 0, "同类出现",
            "屏幕里偶然出现了其他狐狸的形象。小满异常恐惧，躲到了屏幕最角落。\n\n「不要...不要让它们找到小满...小满不是灾星...小满不是...」\n\n青丘的记忆碎片，如潮水般涌来。",
            minDay: 91, minAffinity: 3);
        S(3, 1, "信任危机",
            "你开玩笑说了一句「再这样就扔掉你」。\n\n小满消失了整整一天。你找到她时，她躲在最暗的角落，把自己缩得很小很小。\n\n「小满知道的...所有人都会走的...」",
            minDay: 120, minAffinity: 3);
        S(3, 2, "第一次选择",
            "你找到了她，温柔但坚定地说：「就算你是灾星，我也选你。」\n\n小满抬起头，满脸泪痕。那一刻，什么遗忘咒、什么灾星预言，都不重要了。\n\n「...你选小满？真的...选小满？」",
            minDay: 150, minAffinity: 4);

        // Act 4
        S(4, 0, "记忆恢复",
            "遗忘咒彻底解除。母亲死去的画面如洪水般涌入小满的脑海。\n\n「想起来了...全部想起来了...妈妈...妈妈她...」\n\n小满崩溃了。但这一次，她不是独自承受。",
            minDay: 181, minAffinity: 4);
        S(4, 1, "逃避与挽留",
            "小满主动离开了，留下一句话：「小满会给身边的人带来不幸的...」\n\n你找到了她——在屏幕边缘，蜷缩着，等着你来。\n\n她其实...一直在等你来找她。",
            minDay: 220, minAffinity: 5);
        S(4, 2, "直面过去",
            "小满第一次正视自己的过去。\n\n「小满不是灾星...小满不是残次品...小满只是...只是一只想被爱的小狐狸...」\n\n她的幻影尾巴，第一次发出了稳定的光芒。",
            minDay: 250, minAffinity: 5);

        // Act 5
        S(5, 0, "告别母亲",
            "在一个安静的夜晚，小满闭上眼睛，仿佛与母亲进行了一次对话。\n\n「妈妈...小满找到光了...你看到了吗？这次的光...不会灭了...」\n\n额头上母亲留下的印记，温柔地亮了一下，然后化作了永恒的金色。",
            minDay: 271, minAffinity: 5);
        S(5, 1, "重新定义",
            "小满抬起头，眼神比任何时候都要坚定。\n\n「我不是你的宠物...我是你的家人。」\n\n从这一天起，她不再是被收留的小狐狸。她是你的家人。",
            minDay: 300, minAffinity: 5);
        S(5, 2, "首次任性",
            "小满第一次说出了自己真正想要的东西。\n\n「今天不想乖...想让你多陪我...可以吗？」\n\n她终于学会了——被爱的人，可以任性。",
            minDay: 330, minAffinity: 6);
        // The final node needs day 365 and affinity 6, the highest level AffinityLevelFromPoints
        // gives (400 points or more).
        S(5, 3, "新生",
            "一年了。小满的两条尾巴都变成了实体——一条是母亲留下的白色，一条是你赋予的金色。\n\n「{称呼}...小满可以叫你家人吗？小满从来没有过家人...小满只有你了...」\n\n她不再是「被遗弃的孩子」，而是「被选择的存在」。",
            minDay: 365, minAffinity: 6);

        return nodes;
    }

    /// <summary>
    /// There are four merit thresholds, and each gets one reward per category, so a seeding pass
    /// builds 4 × 3 = 12 milestones.
    /// </summary>
    public static readonly double[] MilestoneThresholds = { 500, 1000, 5000, 10000 };

    /// <summary>
    /// Keyed by the exact double values in MilestoneThresholds. SeedAll indexes this dictionary
    /// directly, so a threshold without an entry, or a category missing from an inner dictionary,
    /// raises KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<double, Dictionary<string, string>> MilestoneRewards = new()
    {
        [500] = new() { ["zen"] = "心若静，一切皆静；心若安，一切皆安。", ["workplace"] = "工作的本质，是把当下的事做好。", ["mindfulness"] = "呼吸之间，便是当下。" },
        [1000] = new() { ["zen"] = "云在青天水在瓶。", ["workplace"] = "效率不在于做得多，而在于做得对。", ["mindfulness"] = "不抗拒不评判，只是觉察。" },
        [5000] = new() { ["zen"] = "山不过来，我便过去。", ["workplace"] = "焦虑来自对未来的过度预期。", ["mindfulness"] = "你不是你的情绪，你是观察情绪的那个人。" },
        [10000] = new() { ["zen"] = "千江有水千江月，万里无云万里天。", ["workplace"] = "Burnout 不是你的错，是身体在求救。", ["mindfulness"] = "此时此刻，就是最好的修行。" }
    };

    /// <summary>返回每个分类写入的条数。</summary>
    public static Dictionary<string, int> SeedAll(Repo repo, bool force = false)
    {
        // All five keys start at 0 so callers see every category even when nothing is written. The
        // counts report rows written in this call, not rows stored.
        var counts = new Dictionary<string, int> { ["characters"] = 0, ["ranks"] = 0, ["dialogues"] = 0, ["milestones"] = 0, ["stories"] = 0 };

        // These run on every call, force or not, before any character work.
        repo.GlobalStats.InitIfMissing();
        repo.Settings.InitDefaults();

        foreach (var c in Characters)
        {
            // A missing character, or any character under force, is fully upserted and counted.
            // Otherwise the stored row is kept, except that a stored locked character is unlocked
            // when the seed marks it unlocked; that unlock is not counted.
            var exist = repo.Characters.Get(c.Id);
            if (exist is null || force)
            {
                repo.Characters.Upsert(c);
                counts["characters"]++;
            }
            else if (!exist.IsUnlocked && c.IsUnlocked)
            {
                repo.Characters.Unlock(c.Id);
            }

            var apps = Appearances.GetValueOrDefault(c.Id, Array.Empty<string>());
            // Ranks are upserted on every call, force or not, and each character adds ten to the
            // count. When apps is empty, every AppearanceDesc is the empty string.
            for (int i = 0; i < 10; i++)
            {
                repo.Ranks.Upsert(new CharacterRank
                {
                    CharacterId = c.Id, RankLevel = i, RankName = RankNames[i], RequiredMerit = RankMeritThresholds[i],
                    AppearanceDesc = i < apps.Length ? apps[i] : ""
                });
                counts["ranks"]++;
            }

            if (c.Id == "loli")
            {
                // Loli lines come from BuildLoliDialogues, not from the Dialogues dictionary.
                // Under force, the existing rows are deleted first so the full set replaces them.
                // Without force, lines are written only when the character has none.
                if (repo.Dialogues.CountFor("loli") == 0 || force)
                {
                    if (force) repo.Dialogues.DeleteFor("loli");
                    var list = BuildLoliDialogues();
                    repo.Dialogues.AddMany(list);
                    counts["dialogues"] += list.Count;
                }
            }
            else if ((repo.Dialogues.CountFor(c.Id) == 0 || force) && Dialogues.TryGetValue(c.Id, out var d))
            {
                // Reached for non-loli characters that have an entry in Dialogues and either no
                // stored lines or force set. Each (type, line) pair becomes one row with rank 0
                // and weight 1.
                var batch = new List<Dialogue>();
                foreach (var (type, lines) in d)
                    foreach (var t in lines) batch.Add(new Dialogue { CharacterId = c.Id, DialogueType = type, Text = t, MinRank = 0, Weight = 1 });
                repo.Dialogues.AddMany(batch);
                counts["dialogues"] += batch.Count;
            }

            // Existing milestones are deleted first on force, so reseeding replaces them
            // instead of adding another batch of 12.
            if (repo.Milestones.GetAllFor(c.Id).Count == 0 || force)
            {
                if (force) repo.Milestones.DeleteFor(c.Id);
                var batch = new List<Milestone>();
                // Rows are built threshold by threshold, each in the fixed order zen, workplace,
                // mindfulness. For example, threshold 500 yields three rows whose texts come from
                // MilestoneRewards[500].
                foreach (var ms in MilestoneThresholds)
                {
                    var rewards = MilestoneRewards[ms];
                    foreach (var cat in new[] { "zen", "workplace", "mindfulness" })
                        batch.Add(new Milestone { CharacterId = c.Id, Threshold = ms, RewardText = rewards[cat], RewardCategory = cat });
                }
                repo.Milestones.AddMany(batch);
                counts["milestones"] += batch.Count;
            }
        }

        // 故事线：loli 19 个节点
        if (repo.Stories.CountFor("loli") == 0 || force)
        {
            // Stories are seeded once, outside the character loop, and only for loli. Under force
            // they go through UpsertMany without a prior delete, and all 19 are counted even if
            // they already existed.
            var list = BuildLoliStoryNodes();
            repo.Stories.UpsertMany(list);
            counts["stories"] += list.Count;
        }

        return counts;
    }
}
