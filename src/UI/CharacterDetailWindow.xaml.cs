/*
 * Shows a detail window for one character, with a floating idle sprite, a header, rank,
 * daily-merit and affinity progress bars, and four tabs (story, dialogue, stats, interaction)
 * built in code from database rows. Nothing starts until Loaded: the sprite frames are loaded
 * first, then the float animation and Populate run, and only then do the two timers start, so the
 * first tick already has frames and data. One timer cycles sprite frames and the other re-reads
 * the character every second. The _character field is the state every builder reads; Populate and
 * RefreshLiveData replace it. The tabs are built once in Populate, while the refresh timer updates
 * only the header, bars and labels. Bar widths are set through deferred dispatcher calls because
 * parent widths are zero before layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;
using Dapper;

namespace ObviZo.UI
{
    public partial class CharacterDetailWindow : Window
    {
        /// <summary>
        /// One sixth of a second per frame gives about six sprite frames per second.
        /// </summary>
        private static readonly TimeSpan SpriteFrameInterval = TimeSpan.FromSeconds(1.0 / 6.0);

        /// <summary>
        /// Snapshot of the character that every builder reads; replaced after the unlock attempt in
        /// Populate and by each refresh tick, so it is not the instance passed to the constructor
        /// for long.
        /// </summary>
        private Character _character;
        /// <summary>
        /// Drives AdvanceSpriteFrame; started in Loaded and stopped in Closed.
        /// </summary>
        private readonly DispatcherTimer _spriteTimer;
        /// <summary>
        /// Fires once a second to re-read the character from the repository and update the live
        /// labels and bars.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Frozen idle frames for one rank, kept in file-name order; empty means the sprite is left
        /// as the XAML defines it.
        /// </summary>
        private List<BitmapImage> _spriteFrames = new();
        /// <summary>
        /// Index into _spriteFrames of the frame on screen; it only moves forward and wraps.
        /// </summary>
        private int _frameIndex;

        /// <summary>
        /// Only creates and wires the timers here; loading, population and timer start wait for
        /// Loaded so the named elements exist and layout has begun.
        /// </summary>
        public CharacterDetailWindow(Character character)
        {
            InitializeComponent();
            _character = character;

            _spriteTimer = new DispatcherTimer { Interval = SpriteFrameInterval };
            _spriteTimer.Tick += (_, _) => AdvanceSpriteFrame();

            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _refreshTimer.Tick += (_, _) => RefreshLiveData();

            // LoadSprite must run before _spriteTimer starts, and Populate before _refreshTimer,
            // so no tick works on empty frames or an unbuilt view.
            Loaded += (_, _) =>
            {
                LoadSprite();
                StartFloatAnimation();
                Populate();
                _spriteTimer.Start();
                _refreshTimer.Start();
            };
            // Stopping both timers keeps ticks from touching a closed window, and clearing the
            // list drops the frame references.
            Closed += (_, _) =>
            {
                _spriteTimer.Stop();
                _refreshTimer.Stop();
                _spriteFrames.Clear();
            };
        }

        /// <summary>
        /// Starts a window drag only when the press lands on one of these element kinds, so presses
        /// on text and other controls are left to them.
        /// </summary>
        private void OnDragWindow(object sender, MouseButtonEventArgs e)
        {
            // 限制拖动范围为头部区域
            if (e.OriginalSource is System.Windows.Shapes.Ellipse ||
                e.OriginalSource is Border ||
                e.OriginalSource is Grid ||
                e.OriginalSource is Image)
            {
                // DragMove throws unless the left button is down, which is why the state is
                // checked first.
                if (e.LeftButton == MouseButtonState.Pressed)
                    DragMove();
            }
        }

        // ====== 精灵帧动画 ======

        private void LoadSprite()
        {
            // Frames are looked up under characters/<id>/rank_<r>/idle. The loop starts at the
            // current rank and walks down to 0, stopping at the first rank that yields at least
            // one frame. Example: at rank 3 with no rank_3/idle folder and three PNGs in
            // rank_2/idle, the three rank_2 frames are used.
            string charDir = Path.Combine(App.AssetsRoot, "characters", _character.Id);
            _spriteFrames.Clear();
            for (int r = _character.CurrentRank; r >= 0 && _spriteFrames.Count == 0; r--)
            {
                string idleDir = Path.Combine(charDir, $"rank_{r}", "idle");
                if (!Directory.Exists(idleDir)) continue;
                // Frames are ordered by plain string comparison of the full path, so frame_10
                // sorts before frame_2.
                foreach (string file in Directory.GetFiles(idleDir, "*.png").OrderBy(f => f))
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the pixels during EndInit, so the file is not kept open,
                        // and Freeze makes the bitmap immutable.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(file, UriKind.Absolute);
                        bmp.EndInit();
                        bmp.Freeze();
                        _spriteFrames.Add(bmp);
                    }
                    catch { }
                }
            }
            // With no frames at all the Source is left unchanged and AdvanceSpriteFrame does
            // nothing.
            if (_spriteFrames.Count > 0)
                CharacterSprite.Source = _spriteFrames[0];
        }

        /// <summary>
        /// Wraps with modulo: with 3 frames the index runs 0, 1, 2, 0, and so on.
        /// </summary>
        private void AdvanceSpriteFrame()
        {
            if (_spriteFrames.Count == 0) return;
            _frameIndex = (_frameIndex + 1) % _spriteFrames.Count;
            CharacterSprite.Source = _spriteFrames[_frameIndex];
        }

        /// <summary>
        /// Moves the sprite from 0 to 4 units up (negative Y) over 2 seconds with a sine ease, then
        /// back, repeating forever.
        /// </summary>
        private void StartFloatAnimation()
        {
            var anim = new DoubleAnimation
            {
                From = 0,
                To = -4,
                Duration = TimeSpan.FromSeconds(2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            SpriteFloat.BeginAnimation(TranslateTransform.YProperty, anim);
        }

        /// <summary>
        /// Fills the header, bars, labels and all four tabs once. It first tries to unlock pending
        /// stories and re-reads the character, so the tabs show the state after that unlock. Any
        /// failure there is swallowed and the earlier snapshot is kept.
        /// </summary>
        private void Populate()
        {
            // 补解锁
            try
            {
                App.Engine.TryUnlockStories(_character.Id, false, true);
                var refreshed = App.Repo.Characters.Get(_character.Id);
                if (refreshed != null) _character = refreshed;
            }
            catch { }

            HeaderName.Text = I18n.CharacterDisplayName(_character.Id, _character.Name);
            HeaderRank.Text = " · " + I18n.RankName(_character.CurrentRank);
            HeaderDesc.Text = I18n.CharacterDisplayDesc(_character.Id, _character.Description);

            UpdateRankAndDailyBars();

            // 亲密度进度
            AffinityLabel.Text = I18n.T("detail.bond_lv", ("n", _character.AffinityLevel.ToString()));
            // Progress within the current bond level. Example: level 2 with 35 points has prev 20
            // and next 50, giving (35 - 20) / 30 = 0.5. At level 6 the range is 400 to 999.
            double nextThreshold = GetNextAffinityThreshold(_character.AffinityLevel);
            double prevThreshold = GetPrevAffinityThreshold(_character.AffinityLevel);
            // When next is not above prev, the bar is shown full rather than dividing by zero or
            // by a negative span.
            double progress = nextThreshold > prevThreshold
                ? (_character.AffinityPoints - prevThreshold) / (nextThreshold - prevThreshold)
                : 1.0;

            // ActualWidth is 0 until layout has run; queuing at Loaded priority runs this after
            // layout so the parent grid has its real width.
            Dispatcher.BeginInvoke(() =>
            {
                if (AffinityBar.Parent is Grid aGrid && aGrid.ActualWidth > 0)
                    AffinityBar.Width = Math.Clamp(progress, 0, 1) * aGrid.ActualWidth;
            }, System.Windows.Threading.DispatcherPriority.Loaded);

            // Level 6 or more shows the points with a MAX mark instead of a points/next ratio.
            AffinityPoints.Text = _character.AffinityLevel >= 6 ? $"{_character.AffinityPoints:F0} (MAX)" : $"{_character.AffinityPoints:F0}/{nextThreshold:F0}";
            StreakLabel.Text = I18n.T("detail.streak", ("n", _character.ConsecutiveDays.ToString()));
            // An empty string leaves the night-bonus label blank outside night hours.
            NightBonusLabel.Text = TimeUtils.IsNightTime() ? I18n.T("detail.night_x2") : "";

            // 故事 Tab
            BuildStoryTab();

            // 语录 Tab
            BuildDialogueTab();

            // 数据 Tab
            BuildStatsTab();

            // 操作 Tab
            BuildInteractTab();
        }

        // ====== 故事 Tab（显示全部章节，未解锁也展示 + 解锁条件提示）======

        private void BuildStoryTab()
        {
            // Lists every story node, locked or not, in act and node order, with an act header
            // each time the act number changes. Unlocked cards show the personalized content and
            // unlock date; locked cards show which day and bond conditions are still unmet.
            StoryPanel.Children.Clear();
            var allStories = GetAllStoryNodes();

            if (allStories.Count == 0)
            {
                StoryPanel.Children.Add(MakeEmptyHint(I18n.T("detail.no_story")));
                return;
            }

            // Falls back to 1 day when the global stats or install date can't be read.
            int daysNow = 1;
            try { daysNow = TimeUtils.CalendarDaysTogether(App.Repo.GlobalStats.Get().InstallDate, DateTime.Now); }
            catch { }
            StoryPanel.Children.Add(new TextBlock
            {
                Text = I18n.T("detail.story_now", ("n", daysNow.ToString())),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 10)
            });

            int lastAct = -1;
            // Entry 0 is empty so the act number indexes the array directly; acts 6 and up get a
            // generic label built from the number.
            var actNames = new[] { "", "第一幕 · 相遇", "第二幕 · 羁绊", "第三幕 · 裂痕", "第四幕 · 爆发", "第五幕 · 救赎" };

            foreach (var story in allStories)
            {
                if (story.Act != lastAct)
                {
                    lastAct = story.Act;
                    string actLabel = lastAct < actNames.Length ? actNames[lastAct] : $"第{lastAct}幕";
                    var actBorder = new Border
                    {
                        Margin = new Thickness(0, lastAct > 1 ? 14 : 0, 0, 6),
                        Padding = new Thickness(10, 4, 10, 4),
                        CornerRadius = new CornerRadius(6),
                        Background = new SolidColorBrush(Color.FromArgb(24, 255, 215, 0)),
                        Child = new TextBlock
                        {
                            Text = actLabel,
                            FontSize = 14,
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 0))
                        }
                    };
                    StoryPanel.Children.Add(actBorder);
                }

                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 0, 6),
                    BorderThickness = new Thickness(1)
                };

                if (story.IsUnlocked)
                {
                    card.Background = new LinearGradientBrush(
                        Color.FromArgb(32, 255, 215, 0), Color.FromArgb(8, 255, 255, 255),
                        new Point(0, 0), new Point(1, 1));
                    card.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 215, 0));
                }
                else
                {
                    card.Background = new SolidColorBrush(Color.FromArgb(12, 255, 255, 255));
                    card.BorderBrush = new SolidColorBrush(Color.FromArgb(21, 136, 136, 136));
                }

                var inner = new StackPanel();

                // 头部行：🔒/✦ 标题
                var headerRow = new StackPanel { Orientation = Orientation.Horizontal };
                headerRow.Children.Add(new TextBlock
                {
                    Text = story.IsUnlocked ? "✦" : "🔒",
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 8, 0),
                    Foreground = story.IsUnlocked
                        ? new SolidColorBrush(Color.FromRgb(255, 215, 0))
                        : new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    VerticalAlignment = VerticalAlignment.Center
                });
                headerRow.Children.Add(new TextBlock
                {
                    Text = story.Title,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = story.IsUnlocked
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromRgb(85, 85, 85))
                });
                inner.Children.Add(headerRow);

                if (story.IsUnlocked)
                {
                    inner.Children.Add(new TextBlock
                    {
                        Text = UserProfile.Personalize(story.Content),
                        FontSize = 11.5,
                        LineHeight = 18,
                        Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 0)
                    });
                    if (story.UnlockedDate != null)
                    {
                        inner.Children.Add(new TextBlock
                        {
                            Text = "📅 " + story.UnlockedDate,
                            FontSize = 9,
                            Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                            Margin = new Thickness(0, 6, 0, 0)
                        });
                    }
                }
                else
                {
                    // Builds the unlock hints. Example: MinDay 7 with daysNow 3 gives the wait
                    // hint with need 7 and now 3, while MinDay 2 with daysNow 5 gives the day-met
                    // hint. The bond hint follows the same pattern, except that a met requirement
                    // is only mentioned when MinAffinity is above 1.
                    var reqParts = new List<string>();
                    if (story.MinDay > daysNow)
                        reqParts.Add(I18n.T("detail.story_wait_day", ("need", story.MinDay.ToString()), ("now", daysNow.ToString())));
                    else if (story.MinDay > 0)
                        reqParts.Add(I18n.T("detail.story_day_ok", ("n", story.MinDay.ToString())));
                    if (story.MinAffinity > _character.AffinityLevel)
                        reqParts.Add(I18n.T("detail.story_need_bond", ("need", story.MinAffinity.ToString()), ("now", _character.AffinityLevel.ToString())));
                    else if (story.MinAffinity > 1)
                        reqParts.Add(I18n.T("detail.story_bond_ok", ("n", story.MinAffinity.ToString())));
                    // With no hints at all, a generic keep-going text is shown; otherwise the
                    // hints are joined with the localized joining word.
                    string reqHint = reqParts.Count > 0
                        ? string.Join(I18n.T("detail.story_and"), reqParts) : I18n.T("detail.story_keep");
                    inner.Children.Add(new TextBlock
                    {
                        Text = reqHint,
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)),
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                }

                card.Child = inner;
                StoryPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Maps the story_nodes columns onto StoryNode by alias, ordered by act and then node
        /// index, which BuildStoryTab needs to group acts. Any query failure yields an empty list,
        /// which shows the no-story hint.
        /// </summary>
        private List<StoryNode> GetAllStoryNodes()
        {
            try
            {
                return App.Db.Connection.Query<StoryNode>("""
                    SELECT id AS Id, character_id AS CharacterId, act AS Act, node_index AS NodeIndex,
                           title AS Title, content AS Content, min_day AS MinDay, min_affinity AS MinAffinity,
                           is_unlocked AS IsUnlocked, unlocked_date AS UnlockedDate
                    FROM story_nodes WHERE character_id = @C ORDER BY act, node_index
                    """, new { C = _character.Id }).AsList();
            }
            catch { return new List<StoryNode>(); }
        }

        // ====== 语录 Tab ======

        private void BuildDialogueTab()
        {
            // Builds one section per dialogue type in the fixed order of the table below, each
            // with a header showing unlocked/total and one card per line.
            DialoguePanel.Children.Clear();

            // Each entry is the type key stored in the database, a section label, an icon and the
            // accent color used for the header.
            var allDialogueTypes = new[]
            {
                ("startup", "启动台词", "🌅", Color.FromRgb(255, 165, 0)),
                ("shutdown", "告别台词", "🌙", Color.FromRgb(155, 89, 182)),
                ("idle", "日常台词", "💭", Color.FromRgb(135, 206, 235)),
                ("levelup", "升级台词", "⬆", Color.FromRgb(255, 215, 0)),
                ("main_story", "前史", "📖", Color.FromRgb(224, 138, 91)),
                ("milestone", "里程碑台词", "🏆", Color.FromRgb(255, 215, 0)),
                ("react_mouse", "鼠标反应", "🖱", Color.FromRgb(93, 173, 93)),
                ("react_keyboard", "键盘反应", "⌨", Color.FromRgb(93, 173, 93)),
                ("react_focus", "专注反应", "⏰", Color.FromRgb(60, 179, 113)),
                ("react_focus_2", "专注2小时", "⏰", Color.FromRgb(60, 179, 113)),
                ("react_focus_3", "专注3小时", "⏰", Color.FromRgb(60, 179, 113)),
                ("react_focus_4", "专注4小时+", "⏰", Color.FromRgb(60, 179, 113)),
                ("react_night", "深夜反应", "🌃", Color.FromRgb(155, 89, 182)),
                ("react_pet", "摸头", "🦊", Color.FromRgb(224, 138, 91)),
                ("react_idle", "闲置", "💤", Color.FromRgb(135, 206, 235)),
                ("react_wake", "回来", "👋", Color.FromRgb(135, 206, 235)),
                ("react_streak", "连续打卡", "📅", Color.FromRgb(60, 179, 113)),
                ("festival", "节日", "🎉", Color.FromRgb(224, 138, 91)),
                ("react_drag", "拖拽", "✋", Color.FromRgb(224, 138, 91)),
                ("react_click", "点击", "👆", Color.FromRgb(224, 138, 91)),
            };

            foreach (var (type, label, icon, color) in allDialogueTypes)
            {
                // Festival lines are left out when the festival calendar turns them off for the
                // current language setting.
                if (type == "festival" && !Core.FestivalCalendar.QuotesEnabled(App.Repo.Settings.Get("language")))
                    continue;
                var dialogues = GetDialoguesForType(type);
                // Types with no rows for this character get no section at all.
                if (dialogues.Count == 0) continue;

                // 类型标题行
                int unlockedCount = dialogues.Count(d =>
                    d.MinAffinity <= _character.AffinityLevel && d.MinRank <= _character.CurrentRank);
                var header = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(18, color.R, color.G, color.B)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 10, 0, 6)
                };
                var headerRow = new StackPanel { Orientation = Orientation.Horizontal };
                headerRow.Children.Add(new TextBlock
                {
                    Text = $"{icon} {label}",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(color)
                });
                headerRow.Children.Add(new TextBlock
                {
                    Text = $"  {unlockedCount}/{dialogues.Count}",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 1)
                });
                header.Child = headerRow;
                DialoguePanel.Children.Add(header);

                // 语录条目
                foreach (var q in dialogues)
                {
                    // A line stays locked until both its bond level and its rank requirement are
                    // reached.
                    bool isLocked = q.MinAffinity > _character.AffinityLevel || q.MinRank > _character.CurrentRank;

                    var card = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10, 7, 10, 7),
                        Margin = new Thickness(0, 0, 0, 3),
                        Background = isLocked
                            ? new SolidColorBrush(Color.FromArgb(8, 255, 255, 255))
                            : new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                        BorderThickness = new Thickness(0, 0, 0, 0)
                    };

                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // Locked lines are masked by MaskText; unlocked ones are personalized, quoted
                    // and set in italics.
                    var textBlock = new TextBlock
                    {
                        Text = isLocked ? MaskText(q.Text) : $"「{UserProfile.Personalize(q.Text)}」",
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = isLocked
                            ? new SolidColorBrush(Color.FromRgb(68, 68, 68))
                            : new SolidColorBrush(Color.FromRgb(221, 221, 221)),
                    };
                    if (!isLocked) { textBlock.FontStyle = FontStyles.Italic; }
                    Grid.SetColumn(textBlock, 0);
                    grid.Children.Add(textBlock);

                    var tagsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    // Tags are the time period label, a heart with the required bond level when it
                    // is above 0, and a lock for locked lines.
                    if (q.TimePeriod != null)
                        tagsPanel.Children.Add(MakeTag(TimePeriodLabel(q.TimePeriod), isLocked));
                    if (q.MinAffinity > 0)
                        tagsPanel.Children.Add(MakeTag($"♥{q.MinAffinity}", isLocked));
                    if (isLocked)
                        tagsPanel.Children.Add(MakeTag("🔒", true));

                    // The tag column is added only when there is at least one tag.
                    if (tagsPanel.Children.Count > 0)
                    {
                        Grid.SetColumn(tagsPanel, 1);
                        grid.Children.Add(tagsPanel);
                    }

                    card.Child = grid;
                    DialoguePanel.Children.Add(card);
                }
            }
        }

        /// <summary>
        /// Small rounded tag: grey when dimmed, gold-tinted otherwise.
        /// </summary>
        private static Border MakeTag(string text, bool dimmed) => new()
        {
            Background = new SolidColorBrush(
                dimmed ? Color.FromArgb(21, 136, 136, 136) : Color.FromArgb(37, 255, 215, 0)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(4, 0, 0, 0),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 9,
                Foreground = new SolidColorBrush(
                    dimmed ? Color.FromRgb(85, 85, 85) : Color.FromRgb(204, 187, 119))
            }
        };

        /// <summary>
        /// Loads one character's lines of one type, ordered by bond level, then time period, then
        /// rank; a failed query returns an empty list, so that type is skipped.
        /// </summary>
        private List<Dialogue> GetDialoguesForType(string dialogueType)
        {
            try
            {
                return App.Db.Connection.Query<Dialogue>("""
                    SELECT id AS Id, character_id AS CharacterId, dialogue_type AS DialogueType,
                           text AS Text, min_rank AS MinRank, weight AS Weight,
                           time_period AS TimePeriod, min_affinity AS MinAffinity
                    FROM dialogues WHERE character_id = @C AND dialogue_type = @T
                    ORDER BY min_affinity, time_period, min_rank
                    """, new { C = _character.Id, T = dialogueType }).AsList();
            }
            catch { return new List<Dialogue>(); }
        }

        /// <summary>
        /// Hides a locked line but keeps a hint of its length. Four characters or fewer become all
        /// '?', e.g. "abcd" gives 「????」. Longer text keeps the first and last two characters with
        /// at most 8 dots between them, e.g. 7 characters give 2 + 3 dots + 2.
        /// </summary>
        private static string MaskText(string text)
        {
            if (text.Length <= 4) return "「" + new string('?', text.Length) + "」";
            return "「" + text[..2] + new string('·', Math.Min(text.Length - 4, 8)) + text[^2..] + "」";
        }

        /// <summary>
        /// Known time period keys map to fixed labels; any other key is looked up as a festival
        /// display name, and the raw key is shown when that name is null or empty.
        /// </summary>
        private static string TimePeriodLabel(string tp) => tp switch
        {
            "late_night" => "凌晨",
            "morning" => "早安",
            "late_morning" => "上午",
            "noon" => "午间",
            "afternoon" => "午后",
            "dusk" => "傍晚",
            "evening" => "晚间",
            "night" => "深夜",
            _ => string.IsNullOrEmpty(Core.FestivalCalendar.DisplayName(tp))
                ? tp : Core.FestivalCalendar.DisplayName(tp)
        };

        // ====== 数据 Tab ======

        private void BuildStatsTab()
        {
            // Rebuilds the stats list in order: basics, bonuses, event total, the last 7 days of
            // merit and, when the character has stories, story progress.
            StatsPanel.Children.Clear();
            var c = _character;
            double todayMerit = App.Repo.Merit.GetTodayTotal(c.Id);
            long totalEvents = App.Repo.Merit.GetTotalEvents(c.Id);

            // ── 角色基础信息
            AddStatSection("基础信息");
            AddStatRow("累计功德", $"{c.TotalMerit:F1}", valueColor: "#FFD700");
            // The daily cap of 120 is written out here and again in UpdateRankAndDailyBars.
            AddStatRow("今日功德", $"{todayMerit:F1} / {120.0:F0}", valueColor: "#FFD700");

            var currentRank = App.Repo.Ranks.GetRank(c.Id, c.CurrentRank);
            // Falls back to a fixed rank name when no rank row is found; the level shown is
            // CurrentRank + 1, so rank 0 shows as level 1.
            AddStatRow("当前境界", $"{currentRank?.RankName ?? "筑基"} (第{c.CurrentRank + 1}级)");
            AddStatRow("亲密度", $"Lv.{c.AffinityLevel} ({c.AffinityPoints:F0} 点)", valueColor: "#FF9EC8");
            AddStatRow("连续登录", $"{c.ConsecutiveDays} 天", valueColor: "#FFA07A");

            // ── 加成信息
            AddStatSection("加成状态");
            AddStatRow("深夜加成", TimeUtils.IsNightTime() ? "✅ 生效中 (×2)" : "❌ 非深夜时段");
            // The streak bonus is 15% per day, capped at 7 days: 3 days show +45% and 10 days show
            // +105%. One day shows the not-active text.
            AddStatRow("连续登录加成", c.ConsecutiveDays > 1
                ? $"✅ +{Math.Min(c.ConsecutiveDays, 7) * 15}%"
                : "❌ 需连续2天以上");

            // ── 累计事件
            AddStatRow("累计事件数", $"{totalEvents} 次");

            // ── 近7日功德历史
            AddStatSection("📅 近7日功德");
            // One row per returned day, with the date as the label and merit, clicks, keystrokes
            // and file operations as the value.
            var history = App.Repo.Merit.GetHistory(c.Id, 7);
            if (history.Count == 0)
            {
                AddStatRow("", "暂无数据");
            }
            else
            {
                foreach (var d in history)
                {
                    AddStatRow(d.Date, $"{d.TotalMerit:F1}  🖱{d.MouseClicks} ⌨{d.KeyboardStrokes} 📄{d.FileOps}");
                }
            }

            // ── 故事进度
            var stories = App.Repo.Stories.GetUnlocked(c.Id);
            int totalStories = App.Repo.Stories.CountFor(c.Id);
            // The story progress section is shown only when the character has at least one story
            // node.
            if (totalStories > 0)
            {
                AddStatSection("故事进度");
                AddStatRow("已解锁", $"{stories.Count} / {totalStories} 章节", valueColor: "#FFD700");
            }
        }

        /// <summary>
        /// The first section has a 2-unit top margin and every later one 14, based on whether the
        /// panel already has children.
        /// </summary>
        private void AddStatSection(string title)
        {
            StatsPanel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 0)),
                Margin = new Thickness(0, StatsPanel.Children.Count > 0 ? 14 : 2, 0, 6)
            });
        }

        /// <summary>
        /// Adds a two-column row with a 110-unit label column. valueColor is parsed by
        /// ColorConverter (for example "#FFD700"); a string it can't parse leaves the value white.
        /// </summary>
        private void AddStatRow(string label, string value, string? valueColor = null)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelBlock = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136))
            };
            Grid.SetColumn(labelBlock, 0);

            Brush valueBrush = System.Windows.Media.Brushes.White;
            if (valueColor != null)
            {
                try { valueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(valueColor)); }
                catch { }
            }

            var valueBlock = new TextBlock
            {
                Text = value,
                FontSize = 11,
                Foreground = valueBrush,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(valueBlock, 1);

            grid.Children.Add(labelBlock);
            grid.Children.Add(valueBlock);
            StatsPanel.Children.Add(grid);
        }

        /// <summary>
        /// Updates the rank progress bar, using the merit thresholds indexed by rank, and the daily
        /// merit bar against the cap of 120. Total and rank are captured before the deferred call,
        /// so the bar uses the values read when this method ran.
        /// </summary>
        private void UpdateRankAndDailyBars()
        {
            double total = _character.TotalMerit;
            int rank = _character.CurrentRank;
            var th = Seed.RankMeritThresholds;

            Dispatcher.BeginInvoke(() =>
            {
                // Does nothing until the parent grid has been laid out, or if the bar's parent is
                // not a Grid.
                if (RankMeritBar.Parent is not Grid rg || rg.ActualWidth <= 0) return;
                // At the last threshold index or beyond, the bar is full and shows the max-rank
                // text.
                if (rank >= th.Length - 1)
                {
                    RankMeritLabel.Text = I18n.T("detail.rank_max", ("name", I18n.RankName(rank)));
                    RankMeritBar.Width = rg.ActualWidth;
                }
                else
                {
                    // Example with thresholds 100 and 300 for rank 1 and a total of 200: w is 200
                    // and p is (200 - 100) / 200 = 0.5. w is at least 1, so equal thresholds can't
                    // divide by zero.
                    double from = th[rank], to = th[rank + 1];
                    double w = Math.Max(1, to - from);
                    double p = Math.Clamp((total - from) / w, 0, 1);
                    RankMeritLabel.Text = I18n.T("detail.rank_progress",
                        ("from", I18n.RankName(rank)), ("to", I18n.RankName(rank + 1)),
                        ("cur", total.ToString("F0")), ("need", to.ToString("F0")));
                    RankMeritBar.Width = p * rg.ActualWidth;
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);

            // The daily bar fills in proportion to today's merit up to the cap: 60 of 120 gives
            // half the width, and 150 gives the full width.
            double todayMerit = App.Repo.Merit.GetTodayTotal(_character.Id);
            double cap = 120.0;
            DailyMeritLabel.Text = $"{I18n.T("detail.daily_merit")} {todayMerit:F1}/{cap:F0}";
            Dispatcher.BeginInvoke(() =>
            {
                if (DailyMeritBar.Parent is Grid dg && dg.ActualWidth > 0)
                    DailyMeritBar.Width = Math.Min(1, todayMerit / cap) * dg.ActualWidth;
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Runs each second. It re-reads the character, keeps the old snapshot if the row is
        /// missing, and refreshes the header rank, bars, affinity, streak and night labels; the
        /// tabs are not rebuilt.
        /// </summary>
        private void RefreshLiveData()
        {
            var c = App.Repo.Characters.Get(_character.Id);
            if (c == null) return;

            _character = c;

            // 境界名同步
            HeaderRank.Text = " · " + I18n.RankName(_character.CurrentRank);

            UpdateRankAndDailyBars();

            // 亲密度
            AffinityLabel.Text = I18n.T("detail.bond_lv", ("n", _character.AffinityLevel.ToString()));
            // Same affinity calculation as in Populate. The bar width is set directly here because
            // by the first tick the parent grid has already been laid out.
            double nextThreshold = GetNextAffinityThreshold(_character.AffinityLevel);
            double prevThreshold = GetPrevAffinityThreshold(_character.AffinityLevel);
            double progress = nextThreshold > prevThreshold
                ? (_character.AffinityPoints - prevThreshold) / (nextThreshold - prevThreshold)
                : 1.0;
            if (AffinityBar.Parent is Grid ag && ag.ActualWidth > 0)
                AffinityBar.Width = Math.Clamp(progress, 0, 1) * ag.ActualWidth;
            AffinityPoints.Text = _character.AffinityLevel >= 6 ? $"{_character.AffinityPoints:F0} (MAX)" : $"{_character.AffinityPoints:F0}/{nextThreshold:F0}";
            StreakLabel.Text = I18n.T("detail.streak", ("n", _character.ConsecutiveDays.ToString()));
            NightBonusLabel.Text = TimeUtils.IsNightTime() ? I18n.T("detail.night_x2") : "";
        }

        /// <summary>
        /// Centered grey text used when a tab has nothing to list.
        /// </summary>
        private static TextBlock MakeEmptyHint(string text) => new()
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
            FontSize = 13,
            Margin = new Thickness(0, 30, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        /// <summary>
        /// Points needed to leave each bond level: level 1 needs 20, up to level 5 needing 400. Any
        /// other level gets 999.
        /// </summary>
        private static double GetNextAffinityThreshold(int level) => level switch
        {
            1 => 20,
            2 => 50,
            3 => 100,
            4 => 200,
            5 => 400,
            _ => 999
        };

        /// <summary>
        /// Points at which each bond level starts, from 0 for level 1 to 400 for level 6; unknown
        /// levels start at 0.
        /// </summary>
        private static double GetPrevAffinityThreshold(int level) => level switch
        {
            1 => 0,
            2 => 20,
            3 => 50,
            4 => 100,
            5 => 200,
            6 => 400,
            _ => 0
        };

        /// <summary>
        /// Lists each interaction hint as an action name in an 88-unit gold column with its
        /// description beside it; the third tuple element is not used.
        /// </summary>
        private void BuildInteractTab()
        {
            InteractPanel.Children.Clear();

            var hintTip = new TextBlock
            {
                Text = "在狐狸身上就能做这些。不用打开菜单。",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };
            InteractPanel.Children.Add(hintTip);

            foreach (var (action, desc, _) in Core.InteractionHints.Items)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var actionBlock = new TextBlock
                {
                    Text = action,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 0)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(actionBlock, 0);

                var descBlock = new TextBlock
                {
                    Text = desc,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(descBlock, 1);

                row.Children.Add(actionBlock);
                row.Children.Add(descBlock);
                InteractPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Closing raises Closed, which stops both timers.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
