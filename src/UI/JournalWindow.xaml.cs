using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI
{
    public partial class JournalWindow : Window
    {
        private static JournalWindow? _open;
        private static readonly SolidColorBrush InkBrush = Freeze(74, 50, 28);
        private static readonly SolidColorBrush CinnabarBrush = Freeze(184, 66, 42);
        private static readonly SolidColorBrush PaperBrush = Freeze(246, 235, 212);
        private static readonly SolidColorBrush DeskInk = Freeze(243, 230, 210);
        private static readonly SolidColorBrush DeskMute = Freeze(196, 176, 150);

        private readonly DispatcherTimer _saveTimer;
        /// <summary>
        /// One shared summary pass for the journal. Every fresh save rearms it;
        /// when the quiet ends, it folds once.
        /// </summary>
        private readonly DispatcherTimer _foldTimer;
        private readonly FontFamily _letter;
        private bool _loading;
        private long _pageId;
        private string _day = "";
        private List<JournalEntry> _pages = new();

        /// <summary>
        /// Opened from every entrance, but only one book exists: a second open just
        /// wakes the one that is already here — never two books over the same ink.
        /// </summary>
        public static void ShowSingleton()
        {
            // A second open only activates the existing window.
            if (_open != null)
            {
                _open.Activate();
                return;
            }
            var w = new JournalWindow();
            _open = w;
            w.Closed += (_, _) =>
            {
                // Only clears the slot if it still points at this window, so a late Closed event
                // from an older window cannot drop a newer one.
                if (ReferenceEquals(_open, w)) _open = null;
            };
            w.Show();
        }

        public JournalWindow()
        {
            InitializeComponent();

            _letter = UiTheme.LetterBody();
            FontFamily = _letter;
            Title = I18n.T("journal.title");
            TitleBox.FontFamily = _letter;
            PageMark.FontFamily = _letter;
            SavedMark.FontFamily = _letter;
            SavedMark.Text = I18n.T("journal.saved");
            Counter.FontFamily = _letter;
            Hint.FontFamily = _letter;
            BodyBox.FontFamily = _letter;
            PrevButton.FontFamily = _letter;
            NextButton.FontFamily = _letter;
            NewPageButton.FontFamily = _letter;
            ClearButton.FontFamily = _letter;
            PrevButton.Content = I18n.T("journal.prev");
            NextButton.Content = I18n.T("journal.next");
            NewPageButton.Content = I18n.T("journal.new_page");
            ClearButton.Content = I18n.T("journal.clear");
            PaperImage.Source = UiArt.Png("journal-paper.png");

            // Edits are saved after a 400 ms pause; every keystroke restarts this timer.
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Persist(); };
            // A summary pass starts after 20 quiet seconds following the last fresh save.
            _foldTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _foldTimer.Tick += (_, _) => { _foldTimer.Stop(); KickFold(); };
            Loaded += (_, _) => OpenBook();
            Closing += (_, _) => FlushOnClose();
        }

        private void OpenBook()
        {
            var today = TimeUtils.Today();
            var latest = App.Repo.Journal.Latest();
            // Adds today's page when the latest page does not fit today, so the window opens on a
            // current page.
            if (JournalBook.NeedsFreshPage(latest, today))
                latest = App.Repo.Journal.AddPage(today);
            ShowPage(latest.Id);
            RefreshHint();
        }

        private void ShowPage(long id)
        {
            _pages = App.Repo.Journal.ListAll();
            // Falls back to the last page when the id is gone; if the book is empty a page for
            // today is added and the list reloaded, so ShowPage always ends on a real page.
            var page = _pages.FirstOrDefault(p => p.Id == id) ?? _pages.LastOrDefault();
            if (page == null)
            {
                page = App.Repo.Journal.AddPage(TimeUtils.Today());
                _pages = App.Repo.Journal.ListAll();
            }

            _pageId = page.Id;
            _day = page.Day;
            // _loading suppresses the TextChanged handlers while a stored page is poured into the
            // boxes, so loading a page never rearms the save timer or counts as an edit.
            _loading = true;
            TitleBox.Text = JournalBook.DisplayTitle(page.Title, page.Day);
            BodyBox.Text = page.Body;
            _loading = false;

            PageMark.Text = PageLabel(page.PageNo);
            var index = _pages.FindIndex(p => p.Id == page.Id);
            Counter.Text = I18n.T("journal.page_of", ("n", page.PageNo.ToString()), ("total", _pages.Count.ToString()));
            PrevButton.IsEnabled = index > 0;
            // index is -1 only if the shown page is missing from the list; both buttons then
            // disable.
            NextButton.IsEnabled = index >= 0 && index < _pages.Count - 1;
            RebuildSpine(page.Id);
        }

        private void RebuildSpine(long currentId)
        {
            Spine.Children.Clear();
            foreach (var item in _pages)
            {
                var current = item.Id == currentId;
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = JournalBook.DisplayTitle(item.Title, item.Day),
                    FontFamily = _letter,
                    FontSize = 13,
                    Foreground = current ? CinnabarBrush : DeskInk,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                });
                stack.Children.Add(new TextBlock
                {
                    Text = PageLabel(item.PageNo),
                    FontFamily = _letter,
                    FontSize = 11,
                    Foreground = current ? InkBrush : DeskMute,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextAlignment = TextAlignment.Center,
                });

                var tab = new Border
                {
                    // The open leaf gets the paper background and a thicker cinnabar
                    // left edge; the turned leaves are fainter.
                    Background = current ? PaperBrush : new SolidColorBrush(Color.FromArgb(40, 246, 235, 212)),
                    BorderBrush = current ? CinnabarBrush : new SolidColorBrush(Color.FromArgb(85, 231, 211, 176)),
                    BorderThickness = new Thickness(current ? 3 : 1, 1, 1, 1),
                    Padding = new Thickness(4, 8, 4, 8),
                    Margin = new Thickness(0, 0, 0, 4),
                    CornerRadius = new CornerRadius(0, 6, 6, 0),
                    Cursor = Cursors.Hand,
                    Child = stack,
                    Tag = item.Id,
                };
                tab.MouseLeftButtonUp += (_, e) =>
                {
                    // Clicking the tab of the page already open does nothing, so it neither forces
                    // a save nor rebuilds the spine.
                    if (tab.Tag is long id && id != _pageId) TurnTo(id);
                    e.Handled = true;
                };
                Spine.Children.Add(tab);
                // Deferred through the dispatcher because the new tab has no layout yet when it is
                // added.
                if (current) Dispatcher.BeginInvoke(new Action(tab.BringIntoView));
            }
        }

        private void OnSheetSizeChanged(object sender, SizeChangedEventArgs e) => LayoutSheet();

        private void LayoutSheet()
        {
            var hostW = SheetHost.ActualWidth;
            var hostH = SheetHost.ActualHeight;
            // Skips layout while the host is still tiny, for example before the first measure, so
            // the scale stays above zero.
            if (hostW < 40 || hostH < 40) return;
            // The paper is fitted whole at a fixed 848 by 1140 aspect. For example, a 600 by 900
            // host gives scale about 0.708, a drawing of about 600 by 807, and a top offset of
            // about 46.
            var scale = Math.Min(hostW / 848.0, hostH / 1140.0);
            var drawW = 848 * scale;
            var drawH = 1140 * scale;
            var left = (hostW - drawW) / 2;
            var top = (hostH - drawH) / 2;

            PaperImage.Width = drawW;
            PaperImage.Height = drawH;
            PaperImage.Margin = new Thickness(left, top, 0, 0);

            // The writing area is inset by fractions of the drawn paper: 8% from the left, 7.5%
            // from the top, 16% from the right and 13% from the bottom. The right and bottom
            // margins also add the empty host space beside the image.
            WriteLayer.Margin = new Thickness(
                left + drawW * 0.080,
                top + drawH * 0.075,
                hostW - left - drawW + drawW * 0.16,
                hostH - top - drawH + drawH * 0.13);
        }

        private void OnPrev(object sender, RoutedEventArgs e) => Step(-1);

        private void OnNext(object sender, RoutedEventArgs e) => Step(1);

        private void Step(int delta)
        {
            // Reloads the list instead of trusting _pages, so a step follows the stored order even
            // if pages changed since the last ShowPage.
            var all = App.Repo.Journal.ListAll();
            var index = all.FindIndex(p => p.Id == _pageId);
            var target = index + delta;
            // A step past either end, or from a page no longer listed, does nothing.
            if (index < 0 || target < 0 || target >= all.Count) return;
            TurnTo(all[target].Id);
        }

        private void OnNewPage(object sender, RoutedEventArgs e)
        {
            // The pending edit is written to the page being left before any new page is added,
            // because ShowPage replaces _pageId.
            FlushTurn();
            var entry = App.Repo.Journal.AddPage(TimeUtils.Today());
            ShowPage(entry.Id);
        }

        private void TurnTo(long id)
        {
            // Flushes the current page before switching; ShowPage overwrites _pageId, so a later timer
            // tick would otherwise save the old text onto the new page.
            FlushTurn();
            ShowPage(id);
        }

        private void FlushTurn()
        {
            _saveTimer.Stop();
            Persist();
        }

        private void OnTitleChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            SyncSpineTitle();
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void SyncSpineTitle()
        {
            // Updates only the open page's spine tab as the user types, without rebuilding the
            // whole spine.
            var shown = JournalBook.ShownTitle(TitleBox.Text, _day);
            foreach (var child in Spine.Children)
            {
                if (child is Border b
                    && b.Tag is long id && id == _pageId
                    && b.Child is StackPanel sp
                    && sp.Children.Count > 0
                    && sp.Children[0] is TextBlock label) label.Text = shown;
            }
        }

        private void OnBodyChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void Persist()
        {
            // _pageId stays 0 until ShowPage has picked a page, so a tick or close before the book
            // opens writes nothing.
            if (_pageId == 0) return;
            var titleChanged = App.Repo.Journal.SaveTitle(_pageId, JournalBook.StoredTitle(TitleBox.Text, _day));
            // When the stored title changed and the box is empty, the box is refilled
            // with the date line under _loading, so the refill itself is not saved as a new edit.
            if (titleChanged && string.IsNullOrWhiteSpace(TitleBox.Text))
            {
                _loading = true;
                TitleBox.Text = JournalBook.DateLine(_day);
                _loading = false;
                SyncSpineTitle();
            }
            // Only a save that marks fresh rearms the fold timer; a title change alone flashes
            // the saved mark but starts no summary pass.
            if (App.Repo.Journal.SaveBody(_pageId, BodyBox.Text).MarksFresh)
            {
                JournalCareStore.MarkFresh(App.Repo.Settings);
                // Stamp-rearm: the quiet window restarts on every fresh save, so a
                // long session folds once, not on a 20s cadence during writing.
                _foldTimer.Stop();
                _foldTimer.Start();
                FlashSaved();
            }
            else if (titleChanged) FlashSaved();
        }

        private void FlashSaved()
        {
            // Clears any running opacity animation so a new flash restarts from hidden instead of
            // blending with an older fade.
            SavedMark.BeginAnimation(OpacityProperty, null);
            SavedMark.Opacity = 0;
            var show = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { BeginTime = TimeSpan.FromMilliseconds(100) };
            // The mark fades in after 100 ms, stays, and fades out from 2 s, so it has fully
            // vanished by about 2.45 s.
            var hide = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(450)) { BeginTime = TimeSpan.FromMilliseconds(2000) };
            var story = new Storyboard();
            Storyboard.SetTarget(show, SavedMark);
            Storyboard.SetTargetProperty(show, new PropertyPath(OpacityProperty));
            Storyboard.SetTarget(hide, SavedMark);
            Storyboard.SetTargetProperty(hide, new PropertyPath(OpacityProperty));
            story.Children.Add(show);
            story.Children.Add(hide);
            story.Begin();
        }

        /// <summary>Flush pending ink and settle a care pass before anything can be lost.</summary>
        private void FlushOnClose()
        {
            // Both timers stop before Persist so neither can tick mid-close and save or fold a
            // second time.
            _saveTimer.Stop();
            _foldTimer.Stop();
            Persist();
            // Persist may have just rearmed the fold timer after a fresh save; stopping it again
            // leaves only the direct KickFold below, so the close folds exactly once.
            _foldTimer.Stop();
            KickFold();
        }

        /// <summary>The book's summary pass for the active character.</summary>
        private static void KickFold() => PortraitFold.KickJournal(App.Repo, App.Engine.ActiveCharacterId);

        /// <summary>The footer says a care pass is live or it says nothing at all.</summary>
        private void RefreshHint()
        {
            // The hint is blank only when the AI flag, the portrait setting and a non-blank server
            // URL are all present.
            var live = FeatureFlags.AiEnabled &&
                       UserPortrait.IsEnabled(App.Repo.Settings) &&
                       !string.IsNullOrWhiteSpace(App.Repo.Settings.Get("ai_server_url", null));
            Hint.Text = live ? "" : I18n.T("journal.ai_off_hint");
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(I18n.T("journal.clear_q"), I18n.T("journal.clear"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Timers are stopped before the delete so a pending save cannot write to a page that
            // no longer exists.
            _saveTimer.Stop();
            _foldTimer.Stop();
            App.Repo.Journal.DeleteAll();
            JournalCareStore.Clear(App.Repo.Settings);
            // Reopening after clearing adds a fresh page for today.
            OpenBook();
        }

        private void OnDragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private static string PageLabel(int pageNo) => I18n.T("journal.page_no", ("n", pageNo.ToString()));

        /// <summary>
        /// Frozen brushes are shared by every tab and cannot be changed afterwards.
        /// </summary>
        private static SolidColorBrush Freeze(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
