/*
 * Drives the three bangs above the fox: travel, fortune and news. TickTravel runs every second
 * from the idle timer and on each merit gain. It advances the saved travel snapshot while holding
 * TravelRuntime.Gate and passes it to ApplyTravel, which saves it and updates the fox, the away
 * hint, the bang and the announcements from the phase change. Clicking the travel bang shows and
 * dismisses a waiting letter, or asks for a destination and departs or skips. The fortune and news
 * bangs are recomputed from repository state, and their click handlers open their windows and tick
 * again at once.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.UI;

namespace ObviZo
{
    /// <summary>Travel, fortune and news bangs.</summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The travel planner uses today's merit for the active character to decide offers,
        /// dismissals and skips.
        /// </summary>
        private double TodayMerit()
        {
            return App.Repo!.Merit.GetTodayTotal(App.Engine!.ActiveCharacterId);
        }

        // ─── Travel ───

        private TravelPhase TickTravel()
        {
            var today = TimeUtils.Today();
            var now = DateTime.Now;
            // This initial value only satisfies definite assignment; an exception inside the try
            // still propagates after the gate is released.
            var snap = TravelPlanner.Empty(today);
            // Load, tick, offer, letter repair and save all happen in one hold of the gate, so the
            // bang handlers and debug commands can't interleave with them.
            TravelRuntime.Gate.Wait();
            try
            {
                // The snapshot is first advanced by the clock, then checked for an offer that
                // today's merit has made due.
                snap = TravelPlanner.Tick(TravelRuntime.Load(App.Repo!), today, now);
                snap = TravelPlanner.OfferIfDue(snap, TodayMerit(), today, now);
                // A letter that is unreadable against the last id is replaced before the save, so
                // a broken letter is never stored for display.
                if (snap.Phase == TravelPhase.Letter && TravelRuntime.IsUnreadable(snap.Letter, snap.LastId))
                    snap = snap with { Letter = TravelRuntime.EnsureReadable(App.Repo!, snap) };
                ApplyTravel(snap);
            }
            finally
            {
                TravelRuntime.Gate.Release();
            }
            // The idle timer uses the returned phase to skip idle chatter while the fox is away.
            return snap.Phase;
        }

        private void MaybeOfferTravel()
        {
            TickTravel();
        }

        private void ApplyTravel(TravelSnapshot snap)
        {
            // Saves first, then updates the view. The previous phase is read before _travelPhase
            // is overwritten, so transitions can be detected below.
            TravelRuntime.Save(App.Repo!, snap);
            var previous = _travelPhase;

            bool foxVisible = TravelPlanner.FoxVisible(snap);
            CharacterImage.Visibility = foxVisible ? Visibility.Visible : Visibility.Collapsed;
            AwayHint.Visibility = foxVisible ? Visibility.Collapsed : Visibility.Visible;

            bool bangVisible = TravelPlanner.BangVisible(snap);
            bool bangWasVisible = TravelBang.Visibility == Visibility.Visible;
            TravelBang.Visibility = bangVisible ? Visibility.Visible : Visibility.Collapsed;
            // While the fox is hidden its canvas takes no hits, so clicks on the empty area don't
            // start drags or squishes.
            CharacterCanvas.IsHitTestVisible = foxVisible;
            // Only a change in visibility starts or stops the bob, so ticks with the same
            // visibility don't restart the animation.
            if (bangVisible != bangWasVisible) PulseTravelBang(bangVisible);

            // Leaving for travel closes any open bubble; while away, ShowFloatingText drops
            // quotes.
            if (snap.Phase == TravelPhase.Away && previous != TravelPhase.Away)
                _speechBubble?.Dismiss();
            _travelPhase = snap.Phase;

            // Away to Letter is the return: it announces the return, records a travel memory
            // (failures ignored) and nudges chat with the destination's name.
            if (snap.Phase == TravelPhase.Letter && previous == TravelPhase.Away)
            {
                ShowFloatingText(DeskEvents.Line("travel_return", null), isQuote: true);
                try { MemoryRuntime.Note(App.Repo!, "travel", snap.Dest); } catch { }
                ChatNudgeHost.Fire(ChatNudgeKind.Return, TravelPlanner.DestName(snap.Dest));
            }
            // Only the change from Idle to Offered announces; an offer forced while one is already
            // offered stays silent.
            if (snap.Phase == TravelPhase.Offered && previous == TravelPhase.Idle)
                ShowFloatingText(I18n.T("travel.bang_hint"), isQuote: true);
        }

        private void PulseTravelBang(bool on)
        {
            // The running bob is removed first so the base Y value applies; turning it off resets
            // Y to 0 so the dot rests in place.
            TravelBangBob.BeginAnimation(TranslateTransform.YProperty, null);
            if (!on)
            {
                TravelBangBob.Y = 0;
                return;
            }
            var bob = new DoubleAnimation
            {
                From = 0,
                To = -5,
                Duration = TimeSpan.FromMilliseconds(720),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            TravelBangBob.BeginAnimation(TranslateTransform.YProperty, bob);
        }

        private void OnTravelBang(object sender, MouseButtonEventArgs e)
        {
            // The press is marked handled and capture is released so it can't become a fox drag or
            // squish; the long-press timer is stopped so a sleep reaction can't fire.
            e.Handled = true;
            _longPressTimer?.Stop();
            if (IsMouseCaptured) Mouse.Capture(null);

            TravelSnapshot snap;
            TravelRuntime.Gate.Wait();
            try
            {
                // The gate is held only briefly to read the phase; the popups below are shown with
                // the gate released.
                snap = TravelRuntime.Load(App.Repo!);
            }
            finally
            {
                TravelRuntime.Gate.Release();
            }

            if (snap.Phase == TravelPhase.Letter)
            {
                string letter = snap.Letter;
                string dest = snap.Dest;
                TravelRuntime.Gate.Wait();
                try
                {
                    // Reloaded because the state may have changed while the gate was free; a
                    // repaired letter is saved only when it differs from the stored one.
                    snap = TravelRuntime.Load(App.Repo!);
                    letter = TravelRuntime.EnsureReadable(App.Repo!, snap);
                    dest = snap.Dest;
                    if (letter != snap.Letter)
                        ApplyTravel(snap with { Letter = letter });
                }
                finally
                {
                    TravelRuntime.Gate.Release();
                }

                // Shown with the gate released. The dismissal afterwards reloads the current
                // snapshot rather than reusing the one read before the popup.
                TravelPopups.ShowLetter(this, dest, letter);

                TravelRuntime.Gate.Wait();
                try
                {
                    var current = TravelRuntime.Load(App.Repo!);
                    ApplyTravel(TravelPlanner.DismissLetter(current, TodayMerit()));
                }
                finally
                {
                    TravelRuntime.Gate.Release();
                }
                return;
            }

            if (snap.Phase != TravelPhase.Offered) return;

            // The destination is asked before the gate is taken; a null, empty or "skip" answer
            // skips the offer.
            var choice = TravelPopups.AskDestination(this);
            string? departed = null;
            TravelRuntime.Gate.Wait();
            try
            {
                var current = TravelRuntime.Load(App.Repo!);
                if (string.IsNullOrEmpty(choice) || choice == "skip")
                {
                    ApplyTravel(TravelPlanner.SkipOffer(current, TodayMerit()));
                    // Returning inside the try still releases the gate through finally.
                    return;
                }
                // If the offer ended while the dialog was open, nothing departs.
                if (current.Phase != TravelPhase.Offered) return;
                var letter = TravelRuntime.PickLetter(App.Repo!, choice, current.LastId);
                var away = TravelPlanner.RandomAway(_rng);
                // Departure uses a letter picked to differ from the last id and a random away
                // duration drawn from _rng.
                ApplyTravel(TravelPlanner.Depart(current, choice, letter, letter, DateTime.Now, away));
                departed = choice;
            }
            finally
            {
                TravelRuntime.Gate.Release();
            }

            // The AI letter starts only after a departure and only when chat is configured; it
            // runs outside the gate and is not awaited.
            if (departed != null && new ChatController(App.Repo!, App.Engine!.ActiveCharacterId).IsConfigured)
                TravelLetterAi.ComposeAsync(App.Repo!, App.Engine.ActiveCharacterId, departed, DateTime.Now, null, null);
        }

        // ─── Fortune ───

        private void TickFortune()
        {
            // The fortune bang is hidden while the fox is away, whatever FortuneRuntime says.
            bool show = _travelPhase != TravelPhase.Away && FortuneRuntime.BangVisible(App.Repo!);
            bool shown = FortuneBang.Visibility == Visibility.Visible;
            // Work happens only when visibility changes, so the bob and the announcement don't
            // restart every second.
            if (show == shown) return;

            FortuneBang.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            PulseFortuneBang(show);
            // Announced once per day in this run; _fortuneAnnouncedDate starts empty, so the first
            // show after launch always announces.
            if (show && _fortuneAnnouncedDate != TimeUtils.Today())
            {
                _fortuneAnnouncedDate = TimeUtils.Today();
                var fortune = FortuneRuntime.Today(App.Repo!);
                if (fortune != null) FortuneSpeak.Appear(fortune);
            }
        }

        private void PulseFortuneBang(bool on)
        {
            FortuneBangBob.BeginAnimation(TranslateTransform.YProperty, null);
            if (!on)
            {
                FortuneBangBob.Y = 0;
                return;
            }
            var bob = new DoubleAnimation
            {
                From = 0,
                To = -5,
                Duration = TimeSpan.FromMilliseconds(880),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            FortuneBangBob.BeginAnimation(TranslateTransform.YProperty, bob);
        }

        private void OnFortuneBang(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _longPressTimer?.Stop();
            if (IsMouseCaptured) Mouse.Capture(null);
            FortuneCardWindow.Open(this);
            // Ticks again at once so the bang reflects the state after the card was opened.
            TickFortune();
        }

        // ─── News ───

        internal void TickNews()
        {
            var now = DateTime.Now;
            // No slot means no news window right now, and the bang stays hidden.
            int? slot = NewsWindows.Slot(now);
            bool light = false;
            if (slot.HasValue)
            {
                var server = App.Repo!.Settings.Get("ai_server_url");
                bool aiOn = FeatureFlags.AiEnabled && !string.IsNullOrWhiteSpace(server);
                var day = NewsWindows.DayKey(now);
                // The read flag is stored as the string "true"; any other value counts as unread.
                bool read = App.Repo.Settings.Get(NewsWindows.ReadKey(day, slot.Value)) == "true";
                bool hasText = !string.IsNullOrWhiteSpace(App.Repo.Settings.Get(NewsWindows.TextKey(day, slot.Value)));
                // A missing or non-numeric try count reads as 0.
                int tries = int.TryParse(App.Repo.Settings.Get(NewsWindows.TriesKey(day, slot.Value)), out var parsed) ? parsed : 0;
                light = NewsWindows.ShouldLight(aiOn, AiChatService.SupportsServerSearch(server),
                    App.Repo.Settings.GetBool("ai_web_search"), now, read, tries, hasText);
            }
            NewsBang.Visibility = light ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnNewsBang(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _longPressTimer?.Stop();
            if (IsMouseCaptured) Mouse.Capture(null);
            // The intro line shows before the share window opens.
            ShowFloatingText(I18n.T("news.intro"), isQuote: true);
            NewsShareWindow.Open(this);
            TickNews();
        }
    }
}
