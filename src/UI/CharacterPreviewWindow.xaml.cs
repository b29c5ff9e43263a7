/*
 * Shows a character's animated idle sprite and the details for one rank at a time, with rank 0 to
 * 9 shown to the user as level 1 to 10. The rank slider is the single path into LoadRank: the
 * previous and next buttons only move the slider, and its change handler reloads. LoadRank swaps
 * in a new frame list that a timer cycles through at six frames per second. The first load and the
 * timer start wait for Loaded, and Closed stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

/// <summary>Full-size preview of a character: its animated idle sprite for each rank, with the
/// name, lock badge, description and the merit each rank requires.</summary>
public partial class CharacterPreviewWindow : Window
{
    private static readonly TimeSpan SpriteFrameInterval = TimeSpan.FromSeconds(1.0 / 6);
    private readonly Character _character;
    private readonly DispatcherTimer _frameTimer;
    private List<BitmapImage> _frames = new();
    private int _frameIndex;
    private int _currentRank;

    public CharacterPreviewWindow(Character character)
    {
        InitializeComponent();
        _character = character;

        CharacterNameText.Text = I18n.CharacterDisplayName(character.Id, character.Name);
        LockedBadge.Visibility = character.IsUnlocked ? Visibility.Collapsed : Visibility.Visible;
        DescriptionText.Text = character.Description ?? "";
        _currentRank = Math.Max(0, character.CurrentRank);
        // The slider is set before ValueChanged is subscribed, so construction does not load a
        // rank; the first load happens in Loaded.
        RankSlider.Value = _currentRank;
        RankSlider.ValueChanged += OnSliderChanged;

        _frameTimer = new DispatcherTimer { Interval = SpriteFrameInterval };
        _frameTimer.Tick += (_, _) => AdvanceFrame();

        Loaded += (_, _) =>
        {
            LoadRank(_currentRank);
            _frameTimer.Start();
        };
        Closed += (_, _) =>
        {
            _frameTimer.Stop();
            _frames.Clear();
        };
    }

    private void LoadRank(int rank)
    {
        // Out-of-range ranks are clamped, so the label and folder always use a rank from 0 to 9.
        rank = Math.Clamp(rank, 0, 9);
        _currentRank = rank;

        string dir = Path.Combine(App.AssetsRoot, "characters", _character.Id, $"rank_{rank}", "idle");
        var loaded = new List<BitmapImage>();
        if (Directory.Exists(dir))
        {
            // Frames play in the order of their sorted file paths; a missing folder leaves no
            // frames and the sprite goes blank.
            foreach (var file in Directory.GetFiles(dir, "*.png").OrderBy(f => f))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the file at once, so Freeze can follow and the file is not
                    // held open.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(file);
                    bmp.EndInit();
                    bmp.Freeze();
                    loaded.Add(bmp);
                }
                catch { /* bad frame: skip */ }
            }
        }
        // A new list is assigned and the index is reset together, so AdvanceFrame never indexes
        // past the new count.
        _frames = loaded;
        _frameIndex = 0;
        SpriteImage.Source = _frames.Count > 0 ? _frames[0] : null;

        var rankData = App.Repo.Ranks.GetRank(_character.Id, rank);
        RankNameText.Text = I18n.Language == "en" ? $"Lv. {rank + 1} · {I18n.RankName(rank)}" : $"第 {rank + 1} 级 · {I18n.RankName(rank)}";
        if (rankData != null)
            RequiredMeritText.Text = I18n.T("preview.need_merit", ("n", rankData.RequiredMerit.ToString("0.###")));
    }

    private void AdvanceFrame()
    {
        if (_frames.Count == 0) return;
        // With 4 frames, index 3 wraps to 0.
        _frameIndex = (_frameIndex + 1) % _frames.Count;
        SpriteImage.Source = _frames[_frameIndex];
    }

    /// <summary>
    /// Changing the slider value raises OnSliderChanged, which does the reload and updates
    /// _currentRank.
    /// </summary>
    private void OnPrevRank(object sender, RoutedEventArgs e) { if (_currentRank > 0) RankSlider.Value = _currentRank - 1; }
    private void OnNextRank(object sender, RoutedEventArgs e) { if (_currentRank < 9) RankSlider.Value = _currentRank + 1; }
    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Math.Round uses banker's rounding, so 2.5 gives 2 and 2.6 gives 3.
        int newRank = (int)Math.Round(e.NewValue);
        if (newRank != _currentRank) LoadRank(newRank);
    }
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
