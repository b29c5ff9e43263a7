/*
 * Builds the right-click menus and runs the developer commands behind them. A plain right-click
 * hands off to the player menu. Shift+right-click builds a new context menu on every open, with
 * character switching, interaction and quote previews, story memories, settings and a debug
 * submenu whose items call the Debug methods below. Those methods write merit, rank, settings or
 * database rows for the active character, then reload its resources and refresh the HUD so the
 * window matches the stored state. RequestAppExit ends the app, waiting two seconds first when
 * there is a shutdown line to show.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.UI;
using Dapper;

namespace ObviZo
{
    /// <summary>Right-click menus and developer debug commands.</summary>
    public partial class MainWindow
    {
        private void ShowInteractionHelp()
        {
            // Lists each interaction with the fox playing it.
            var popup = new InfoPopup(I18n.T("menu.help"), "");
            // Each help item is given to the popup, which plays that interaction on the fox.
            popup.SetInteractiveItems(InteractionHints.Items.ToList());
            popup.Show();
        }

        // ─── Context menu (right click) ───

        private void OnMouseRightDown(object? sender, MouseButtonEventArgs e)
        {
            // Bare right-click opens the player menu; Shift+right-click opens
            // the developer menu below.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // The press is marked handled, and the player menu is queued at Input priority so
                // it opens after this mouse handler has returned.
                e.Handled = true;
                Dispatcher.BeginInvoke(new Action(() => PlayerMenu.Show(this)),
                    System.Windows.Threading.DispatcherPriority.Input);
                return;
            }

            // Developer menu: it is rebuilt on every open, so labels, check marks and the rank
            // list reflect the database as it is now.
            var cm = new ContextMenu();

            // Switch character (from database); locked ones open a preview
            var switchChar = new MenuItem { Header = I18n.T("menu.switch_character") };
            // One entry per stored character, in the order the repository returns them.
            foreach (var ch in App.Repo!.Characters.GetAll())
            {
                // Unlocked characters show their merit total. Locked ones get a lock glyph, and
                // clicking them opens a preview instead of switching.
                string label = ch.IsUnlocked
                    ? $"{ch.Name} ({ch.TotalMerit:F0} 功德)"
                    : $"\U0001F512 {ch.Name} (未解锁，点击预览)";
                // Only unlocked entries are checkable, and the check marks the engine's active
                // character.
                var item = new MenuItem
                {
                    Header = label,
                    IsCheckable = ch.IsUnlocked,
                    IsChecked = ch.IsUnlocked && ch.Id == App.Engine!.ActiveCharacterId,
                };
                item.Click += (_, _) =>
                {
                    if (ch.IsUnlocked)
                    {
                        // The switch runs in this order: the engine first, then the
                        // active_character setting, then a frame reload whose failure is ignored,
                        // then the HUD refresh, which still runs after a failed reload.
                        App.Engine!.SwitchCharacter(ch.Id);
                        App.Repo!.Settings.Set("active_character", ch.Id);
                        try { App.CharacterManager!.LoadCharacter(ch.Id); } catch { }
                        RefreshDisplay();
                    }
                    else
                    {
                        // Shows a preview only; the active character and the stored settings stay
                        // unchanged.
                        var popup = new CharacterPreviewWindow(ch);
                        popup.Show();
                    }
                };
                switchChar.Items.Add(item);
            }
            cm.Items.Add(switchChar);

            var detail = new MenuItem { Header = I18n.T("menu.detail") };
            detail.Click += (_, _) =>
            {
                // Get returns null when the active id has no row; in that case no detail window
                // opens.
                var current = App.Repo!.Characters.Get(App.Engine!.ActiveCharacterId);
                if (current != null) new CharacterDetailWindow(current).Show();
            };
            cm.Items.Add(detail);

            // Chat — disabled when AI is off.
            var chat = new MenuItem { Header = I18n.T("menu.chat"), IsEnabled = FeatureFlags.AiEnabled };
            // With AI off the item stays in the menu but disabled, and no click handler is
            // attached.
            if (FeatureFlags.AiEnabled)
                chat.Click += (_, _) => ((App)Application.Current).OpenChat();
            cm.Items.Add(chat);
            cm.Items.Add(new Separator());

            // --- Interactions submenu ---
            var interactionsMenu = new MenuItem { Header = I18n.T("menu.interact") };
            // Local helper that appends to interactionsMenu; a null action gives an entry that
            // does nothing when clicked.
            void AddInteraction(string label, Action? action)
            {
                var item = new MenuItem { Header = label };
                item.Click += (_, _) => { action?.Invoke(); };
                interactionsMenu.Items.Add(item);
            }
            // These entries call the same reactions as the mouse gestures, so each one also
            // cancels pending transitions and speaks a line.
            AddInteraction("捏脸", () => ReactSquish());    // squish
            AddInteraction("生气", () => ReactHit());       // angry
            AddInteraction("摸摸头", () => ReactPet());     // pet
            AddInteraction("挠痒痒", () => ReactTickle());  // tickle
            AddInteraction("打坐", () => ReactSleep());     // sleep
            // Starts the spin at 14 frames per second; StartSpin caps the speed at 40, and its
            // decay timer then slows it until it stops.
            AddInteraction("旋转", () => StartSpin(14));    // spin
            // Plays the start clip, then after 2200 ms switches to the end clip unless the state
            // has moved on; the speech uses the squish lines.
            AddInteraction("拎起", () => PlayActionSequence(AnimState.DragStart, AnimState.DragEnd, 2200, "squish")); // picked up
            AddInteraction("甩飞", () => PlayActionSequence(AnimState.ThrowStart, AnimState.ThrowLand, 2200, "throw")); // thrown
            // Landing plays on its own with no follow-up clip; when there is no landing clip, the
            // transform tweens are reset instead.
            AddInteraction("摔落", () =>   // landing
            {
                CancelPendingTransitions();
                if (!App.CharacterManager!.PlayReaction(AnimState.ThrowLand)) ClearTransformAnimations();
                SpeakReaction("throw");
            });
            interactionsMenu.Items.Add(new Separator());
            // Quote previews: speak one line of the given type.
            void AddQuoteItem(string label, string lineType)
            {
                var item = new MenuItem { Header = label };
                item.Click += (_, _) =>
                {
                    // The festival entry looks up today's festival key instead of a dialogue type.
                    // A type with no line shows a placeholder that names the label.
                    var line = lineType == "festival"
                        ? App.CharacterManager!.GetFestivalDialogue(FestivalCalendar.GetTodayKey(DateTime.Now))
                        : App.CharacterManager!.GetDialogue(lineType);
                    if (line != null) ShowFloatingText(line, isQuote: true);
                    else ShowFloatingText($"暂无{label}台词", isQuote: true);
                };
                interactionsMenu.Items.Add(item);
            }
            // Pairs of label and dialogue type; the type string goes straight to GetDialogue.
            foreach (var (label, type) in new[] {
                ("万物有灵","react_element"), ("节日台词","festival"), ("前史","main_story"),
                ("摸头","react_pet"), ("专注","react_focus"), ("闲置","react_idle"), ("回来","react_wake"),
                ("鼠标反馈","react_mouse"), ("键盘反馈","react_keyboard"), ("连续打卡","react_streak") })
            {
                // The festival entry is left out when the stored language setting doesn't enable
                // festival quotes.
                if (type == "festival" && !FestivalCalendar.QuotesEnabled(App.Repo!.Settings.Get("language"))) continue; // greetings are Simplified-only
                AddQuoteItem(label, type);
            }

            cm.Items.Add(interactionsMenu);

            var help = new MenuItem { Header = I18n.T("menu.help") };
            help.Click += (_, _) => ShowInteractionHelp();
            cm.Items.Add(help);
            // Story memories — only this character has them.
            if (App.Engine!.ActiveCharacterId == "loli")
            {
                // Added only when the active character id is "loli".
                var story = new MenuItem { Header = I18n.T("menu.story") };
                story.Click += (_, _) =>
                {
                    // With no unlocked stories, a preview popup shows the empty message instead of
                    // an empty list.
                    var unlocked = App.Repo!.Stories.GetUnlocked("loli");
                    if (unlocked.Count == 0)
                    {
                        var empty = new InfoPopup(I18n.T("story.memories_title"), I18n.T("story.empty"));
                        empty.SetPreview();
                        empty.Show();
                        return;
                    }
                    // Unlocked acts are joined with a divider, and each is headed by its localized
                    // act number and title.
                    var story_text = string.Join("\n\n────────────\n\n",
                        unlocked.Select(s => $"【{I18n.T("story.act", ("n", s.Act.ToString()), ("title", s.Title))}】\n{s.Content}"));
                    var popup = new InfoPopup(I18n.T("story.fox_title"), story_text);
                    popup.SetPreview();
                    popup.Show();
                };
                cm.Items.Add(story);
            }

            var settings = new MenuItem { Header = I18n.T("menu.settings_ellipsis") };
            settings.Click += (_, _) => ((App)Application.Current).OpenSettings();
            cm.Items.Add(settings);

            // Mod manager
            var mods = new MenuItem { Header = I18n.T("menu.mod") };
            mods.Click += (_, _) => ((App)Application.Current).OpenModManager();
            cm.Items.Add(mods);

            // --- Debug submenu (developer tools, grouped to keep menu clean) ---
            var debugMenu = new MenuItem { Header = "🛠 调试" };

            var jumpRank = new MenuItem { Header = "跳到阶品" };
            // One entry per rank name. level is copied into a local so each click lambda keeps its
            // own index rather than the loop's final value.
            for (int i = 0; i < Seed.RankNames.Length; i++)
            {
                int level = i;
                // Labels show the rank 1-based next to its merit threshold; the check marks the
                // stored rank, which is false when the active character has no row.
                var item = new MenuItem { Header = $"第{level + 1}级 {Seed.RankNames[level]} ({Seed.RankMeritThresholds[level]:F0} 功德)",
                    IsChecked = App.Repo!.Characters.Get(App.Engine.ActiveCharacterId)?.CurrentRank == level };
                item.Click += (_, _) => DebugJumpToRank(level);
                jumpRank.Items.Add(item);
            }
            debugMenu.Items.Add(jumpRank);

            var addM100 = new MenuItem { Header = "+100 功德" };
            addM100.Click += (_, _) => DebugAddMerit(100);
            debugMenu.Items.Add(addM100);

            var addM1k = new MenuItem { Header = "+1000 功德" };
            addM1k.Click += (_, _) => DebugAddMerit(1000);
            debugMenu.Items.Add(addM1k);

            var forceLevelUp = new MenuItem { Header = "▶ 触发升级动画" };
            // Plays only the level-up animation; merit and rank in the database stay as they are.
            forceLevelUp.Click += (_, _) =>
            {
                try { App.CharacterManager!.OnLevelUp(); } catch { }
                ShowFloatingText("[调试] 播放升级动画", isQuote: true);
            };
            debugMenu.Items.Add(forceLevelUp);

            var reloadChar = new MenuItem { Header = "↻ 重载角色资源" };
            reloadChar.Click += (_, _) =>
            {
                // Reloads the active character's resources; a load failure is swallowed so the HUD
                // still refreshes.
                try { App.CharacterManager!.LoadCharacter(App.Engine!.ActiveCharacterId); } catch { }
                RefreshDisplay();
                ShowFloatingText("[调试] 已重载当前角色资源", isQuote: true);
            };
            debugMenu.Items.Add(reloadChar);

            debugMenu.Items.Add(new Separator());

            var unlockAll = new MenuItem { Header = "解锁所有角色" };
            // Unlocks every stored character. The switch list is rebuilt on the next open, so the
            // locks are gone from then on.
            unlockAll.Click += (_, _) =>
            {
                foreach (var ch in App.Repo!.Characters.GetAll())
                    App.Repo.Characters.Unlock(ch.Id);
                ShowFloatingText("[调试] 已解锁全部角色", isQuote: true);
            };
            debugMenu.Items.Add(unlockAll);

            var clearDailyCap = new MenuItem { Header = "清空今日功德上限" };
            // Lets the daily-cap notice and merit gains happen again today.
            clearDailyCap.Click += (_, _) => DebugClearDailyCap();
            debugMenu.Items.Add(clearDailyCap);

            // Force the travel offer ❗ for testing
            var forceTravelOffer = new MenuItem { Header = "强制出现游历 ❗" };
            forceTravelOffer.Click += (_, _) => DebugForceTravelOffer();
            debugMenu.Items.Add(forceTravelOffer);

            var forceLetters = new MenuItem { Header = "强制收信" };
            // Each item forces a letter for one destination key through DebugForceLetter.
            forceLetters.Items.Add(LetterDebugItem("青丘探亲", "qingqiu"));
            forceLetters.Items.Add(LetterDebugItem("红尘历练", "reddust"));
            forceLetters.Items.Add(LetterDebugItem("天庭游玩", "heaven"));
            debugMenu.Items.Add(forceLetters);

            var resetChar = new MenuItem { Header = "重置当前角色 (功德归零)" };
            // Wipes the active character's progress; see DebugResetCharacter.
            resetChar.Click += (_, _) => DebugResetCharacter();
            debugMenu.Items.Add(resetChar);

            var redoOnboarding = new MenuItem { Header = "重新进行初始引导" };
            redoOnboarding.Click += (_, _) => DebugRedoOnboarding();
            debugMenu.Items.Add(redoOnboarding);

            debugMenu.Items.Add(new Separator());
            var openDataDir = new MenuItem { Header = "📂 打开数据目录" };
            // Opens the data directory through the shell; any launch failure is swallowed.
            openDataDir.Click += (_, _) => { try { Process.Start(new ProcessStartInfo { FileName = App.DataDir, UseShellExecute = true }); } catch { } };
            debugMenu.Items.Add(openDataDir);

            cm.Items.Add(debugMenu);

            var hideSelf = new MenuItem { Header = I18n.T("menu.hide") };
            hideSelf.Click += (_, _) => Hide();
            cm.Items.Add(hideSelf);

            cm.Items.Add(new Separator());

            var exitMenu = new MenuItem { Header = I18n.T("menu.exit") };
            exitMenu.Click += (_, _) => RequestAppExit();
            cm.Items.Add(exitMenu);

            // Opens the menu directly; it is not assigned to the window's ContextMenu property.
            cm.IsOpen = true;
        }

        /// <summary>
        /// _exitRequested makes this run once, so a second request while the farewell timer runs is
        /// ignored. A hidden window is shown and activated first so the farewell line has a window
        /// to appear on.
        /// </summary>
        public void RequestAppExit()
        {
            if (_exitRequested) return;
            _exitRequested = true;

            if (!IsVisible)
            {
                Show();
                Activate();
            }

            // With no shutdown line the app shuts down at once.
            var shutdownDialogue = App.CharacterManager!.GetDialogue("shutdown");
            if (shutdownDialogue != null)
            {
                ShowFloatingText(shutdownDialogue, isQuote: true);
                // Two seconds gives the line time to show before shutdown; the timer stops itself
                // in its tick so it fires only once.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (_, _) => { timer.Stop(); System.Windows.Application.Current.Shutdown(); };
                timer.Start();
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        // ─── Debug commands ───

        private void DebugForceTravelOffer()
        {
            // Load, change and save happen while the travel gate is held, as in TickTravel, so no
            // other gate holder runs between them; finally releases the gate even if ApplyTravel
            // throws.
            TravelRuntime.Gate.Wait();
            try
            {
                // A record copy with only Phase and OfferIndex changed; ApplyTravel saves it and
                // lights the bang.
                var snap = TravelRuntime.Load(App.Repo!) with { Phase = TravelPhase.Offered, OfferIndex = 0 };
                ApplyTravel(snap);
            }
            finally
            {
                TravelRuntime.Gate.Release();
            }
            ShowFloatingText("[调试] 游历 ❗ 已亮", isQuote: true);
        }

        private void DebugForceLetter(string dest)
        {
            var snap = TravelRuntime.Load(App.Repo!);
            // Picks a letter that differs from the last one. If the pick looks broken, it picks
            // again and passes the broken letter as the one to avoid.
            var letter = TravelRuntime.PickLetter(App.Repo!, dest, snap.LastId);
            letter = TravelRuntime.LooksBroken(letter) ? TravelRuntime.PickLetter(App.Repo!, dest, letter) : letter;
            // Only shows the letter; no travel snapshot is saved, so the travel phase stays
            // unchanged.
            TravelPopups.ShowLetter(this, dest, letter);
            ShowFloatingText("[调试] " + TravelPlanner.DestName(dest) + "来信", isQuote: true);
        }

        private MenuItem LetterDebugItem(string title, string dest)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => DebugForceLetter(dest);
            return item;
        }

        /// <summary>
        /// Returns the highest index whose threshold the total reaches, scanning the whole array,
        /// so the thresholds must be ascending. If the thresholds were 0, 100 and 500, a total of
        /// 300 would give 1 and 50 would give 0.
        /// </summary>
        private static int RankFromMerit(double total)
        {
            var thresholds = Seed.RankMeritThresholds;
            int rank = 0;
            for (int i = 0; i < thresholds.Length; i++)
            {
                if (total >= thresholds[i]) rank = i;
            }
            return rank;
        }

        private void DebugJumpToRank(int level)
        {
            var id = App.Engine!.ActiveCharacterId;
            // Sets merit to exactly that rank's threshold so the stored total and rank agree. The
            // rank lines play without the level-up animation.
            App.Repo!.Characters.UpdateMerit(id, Seed.RankMeritThresholds[level], level);
            try { App.CharacterManager!.LoadCharacter(id); } catch { }
            RefreshDisplay();
            ShowFloatingText($"[调试] 跳到 第{level + 1}级 {Seed.RankNames[level]}", isQuote: true);
            SpeakRankDialogue(level);
        }

        private void DebugAddMerit(double amount)
        {
            var id = App.Engine!.ActiveCharacterId;
            var ch = App.Repo!.Characters.Get(id);
            if (ch == null) return;

            // The total is clamped at zero so a negative amount can't go below nothing, and the
            // rank is recomputed from the new total.
            double total = Math.Max(0, ch.TotalMerit + amount);
            int oldRank = ch.CurrentRank;
            int newRank = RankFromMerit(total);
            App.Repo.Characters.UpdateMerit(id, total, newRank);
            // A rise plays the level-up animation and the rank lines; a fall only reloads the
            // character's resources, and an unchanged rank does neither.
            if (newRank > oldRank)
            {
                try { App.CharacterManager!.OnLevelUp(); } catch { }
                SpeakRankDialogue(newRank);
            }
            else if (newRank < oldRank)
            {
                try { App.CharacterManager!.LoadCharacter(id); } catch { }
            }
            RefreshDisplay();
            // For example, +100 on a total of 250 shows "+100 → 350"; a negative amount already
            // carries its own sign.
            ShowFloatingText($"[调试] 功德 {(amount >= 0 ? "+" : "")}{amount:F0} → {total:F0}", isQuote: true);
        }

        private void DebugResetCharacter()
        {
            var id = App.Engine!.ActiveCharacterId;
            try
            {
                // Clears merit events and daily stats, un-reaches milestones, re-locks story nodes
                // and zeroes the character row, all keyed by the active id. All five statements
                // share one try, so a database error skips the ones after it without notice.
                App.Db.Execute("DELETE FROM merit_events WHERE character_id = @C", new { C = id });
                App.Db.Execute("DELETE FROM daily_stats   WHERE character_id = @C", new { C = id });
                App.Db.Execute("UPDATE milestones  SET is_reached = 0, reached_date = NULL WHERE character_id = @C", new { C = id });
                App.Db.Execute("UPDATE story_nodes SET is_unlocked = 0, unlocked_date = NULL WHERE character_id = @C", new { C = id });
                App.Db.Execute("\nUPDATE characters\nSET total_merit = 0, current_rank = 0, affinity_level = 1, affinity_points = 0\nWHERE id = @C", new { C = id });
            }
            catch { }
            // The reload and HUD refresh run even when the reset failed.
            try { App.CharacterManager!.LoadCharacter(id); } catch { }
            RefreshDisplay();
            ShowFloatingText("[调试] 当前角色已彻底重置 (功德/亲密度/里程碑/剧情归零)", isQuote: true);
        }

        private void DebugClearDailyCap()
        {
            var id = App.Engine!.ActiveCharacterId;
            try
            {
                // Removes only today's stats row for this character.
                App.Db.Execute("DELETE FROM daily_stats WHERE date = @D AND character_id = @C", new { D = TimeUtils.Today(), C = id });
            }
            catch { }
            // Clears both the in-memory date and the stored date that OnDailyCapReached checks, so
            // the cap can be announced again today.
            _dailyCapDate = "";
            try { App.Repo!.Settings.Set("last_daily_cap_date", ""); } catch { }
            RefreshDisplay();
            ShowFloatingText("[调试] 今日功德上限已清空", isQuote: true);
        }

        private void DebugRedoOnboarding()
        {
            try
            {
                // Marks onboarding as not done and runs the dialog modally, then reloads the user
                // profile the dialog may have changed.
                App.Repo!.Settings.Set("onboarded", "false");
                new OnboardingWindow().ShowDialog();
                UserProfile.Load(App.Repo);
            }
            catch { }
            RefreshDisplay();
        }
    }
}
