/*
 * A popup window shows a title and personalized text, and can also show a column with an animated
 * character sprite preview. SetPreview plays the character's current frames. SetInteractiveItems
 * swaps the text for rows; a row tied to an AnimState plays that state's frames in the preview
 * when it is hovered or clicked. Frames come from PNG files under the assets folder for the
 * current character and rank, falling back to rank_0. Composite states are concatenated, and
 * results are cached per requested state until the window closes. One lazily created
 * DispatcherTimer, shared by every preview, advances frames and is stopped on close.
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
using ObviZo.Core;

namespace ObviZo.UI;

public partial class InfoPopup : Window
{
  /// <summary>
  /// 1/6 of a second, about 166.7 ms per frame, gives six frames per second.
  /// </summary>
  private static readonly TimeSpan SpriteFrameInterval = TimeSpan.FromSeconds(1.0 / 6.0);

  // Composite state display sequences: each listed state plays in order, then the whole sequence loops
  private static readonly Dictionary<AnimState, AnimState[]> CompositeSequences = new()
  {
      [AnimState.DragLoop] = new[] { AnimState.DragStart, AnimState.DragLoop, AnimState.DragEnd },
      [AnimState.ThrowLoop] = new[] { AnimState.ThrowStart, AnimState.ThrowLoop, AnimState.ThrowLand },
  };

  /// <summary>
  /// Created on the first preview with more than one frame and reused after that; only the frame
  /// list it reads is swapped.
  /// </summary>
  private System.Windows.Threading.DispatcherTimer? _animTimer;
  private List<BitmapImage>? _previewFrames;
  private int _frameIndex;
  /// <summary>
  /// Keyed by the requested state, so a composite state caches its whole combined sequence under
  /// one key.
  /// </summary>
  private readonly Dictionary<AnimState, List<BitmapImage>> _stateFramesCache = new();

  public InfoPopup(string title, string content)
  {
      // Must run before the named elements (TitleText, ContentText, CloseBtn) are touched.
      InitializeComponent();
      Title = I18n.T("app.title");
      TitleText.Text = title;
      ContentText.Text = UserProfile.Personalize(content);
      CloseBtn.Content = I18n.T("info.close");
  }

  /// <summary>Display a column of current character preview image.</summary>
  public void SetPreview()
  {
      // Any failure is swallowed, which leaves the window without a preview.
      try
      {
          var cm = App.CharacterManager;
          if (cm?.Current == null) return;
          var frames = cm.CurrentFrames;
          if (frames == null || frames.Count == 0) return;
          // ToList builds a separate list, so the preview is not tied to the live CurrentFrames
          // collection.
          ShowPreviewFrames(frames.ToList(), null);
      }
      catch { }
  }

  /// <summary>Display interactive state buttons, hover/click to preview fox sprite changes.</summary>
  public void SetInteractiveItems(List<(string label, string desc, AnimState? state)> items)
  {
      ContentScroll.Visibility = Visibility.Collapsed;
      ItemsScroll.Visibility = Visibility.Visible;
      PreviewColumn.Width = new GridLength(150);
      PreviewBorder.Visibility = Visibility.Visible;

      var cm = App.CharacterManager;
      if (cm?.Current != null)
      {
          var frames = cm.CurrentFrames?.ToList();
          // The current frames are shown under the literal label "idle" until a row is hovered.
          if (frames != null && frames.Count > 0) ShowPreviewFrames(frames, "idle");
      }

      foreach (var (label, desc, state) in items)
      {
          var btn = new Border
          {
              Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
              CornerRadius = new CornerRadius(6),
              Margin = new Thickness(0, 0, 0, 4),
              Padding = new Thickness(10, 6, 10, 6),
              Cursor = Cursors.Hand
          };
          var stack = new StackPanel();
          stack.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 0)) });
          stack.Children.Add(new TextBlock { Text = desc, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(187, 187, 187)), TextWrapping = TextWrapping.Wrap });
          btn.Child = stack;

          // Hovering raises the background alpha from 0x22 to 0x44 and also starts the preview, so
          // a click only replays it.
          btn.MouseEnter += (_, _) =>
          {
              btn.Background = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));
              if (state.HasValue) PlayStatePreview(state.Value, label);
          };
          btn.MouseLeave += (_, _) =>
          {
              btn.Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
          };
          btn.MouseLeftButtonDown += (_, e) =>
          {
              if (state.HasValue) PlayStatePreview(state.Value, label);
              // Marking the press handled stops it from bubbling to ancestor mouse handlers.
              e.Handled = true;
          };

          ItemsPanel.Children.Add(btn);
      }
  }

  private void PlayStatePreview(AnimState state, string label)
  {
      try
      {
          // A cache hit skips all disk loading. Fallback lists are cached too, so a state without
          // sprites keeps showing the frames that were current on its first request.
          if (!_stateFramesCache.TryGetValue(state, out var frames))
          {
              var cm = App.CharacterManager;
              if (cm == null) return;

              frames = new List<BitmapImage>();

              // Check if this is a composite state (e.g. DragLoop = DragStart + DragLoop + DragEnd)
              if (CompositeSequences.TryGetValue(state, out var seqStates))
              {
                  // For DragLoop the frames of DragStart, DragLoop and DragEnd are appended in
                  // that order and then play as one loop.
                  foreach (var s in seqStates)
                  {
                      frames.AddRange(LoadFramesForState(s));
                  }
              }
              else if (cm.HasFrames(state))
              {
                  // Directly use registry-provided frame directory
                  frames = LoadFramesForState(state);
              }

              // Fallback: no corresponding sprite directory, use current animation or idle
              if (frames.Count == 0)
              {
                  // If CurrentFrames is null, an empty list is cached, and the check below then
                  // leaves the preview unchanged.
                  frames = cm.CurrentFrames?.ToList() ?? new List<BitmapImage>();
              }
              _stateFramesCache[state] = frames;
          }
          if (frames.Count > 0) ShowPreviewFrames(frames, label);
      }
      catch { }
  }

  private static List<BitmapImage> LoadFramesForState(AnimState state)
  {
      var cm = App.CharacterManager;
      if (cm?.Current == null) return new List<BitmapImage>();
      var id = cm.Current.Id;
      var rank = cm.Current.CurrentRank;
      // Frames are looked for in assets/characters/<id>/rank_<rank>/<state dir>.
      var baseDir = Path.Combine(App.AssetsRoot, "characters", id);
      var rankDir = Path.Combine(baseDir, $"rank_{rank}");
      var fallback = Path.Combine(baseDir, "rank_0");
      var dir = AnimStateInfo.DirName(state);
      var frames = LoadPngFrames(Path.Combine(rankDir, dir));
      // At rank 0 rankDir equals fallback, so the same folder is not read twice.
      if (frames.Count == 0 && rankDir != fallback) frames = LoadPngFrames(Path.Combine(fallback, dir));
      return frames;
  }

  private static List<BitmapImage> LoadPngFrames(string dir)
  {
      var result = new List<BitmapImage>();
      if (!Directory.Exists(dir)) return result;
      // Files are sorted by full path as strings, so frame_10 comes before frame_2 unless the
      // names are zero-padded.
      foreach (var f in Directory.GetFiles(dir, "*.png").OrderBy(f => f))
      {
          try
          {
              var bmp = new BitmapImage();
              bmp.BeginInit();
              // OnLoad reads the whole file during EndInit, so the file is not left open. Freeze
              // then makes the bitmap read-only and usable across threads.
              bmp.CacheOption = BitmapCacheOption.OnLoad;
              bmp.UriSource = new Uri(f, UriKind.Absolute);
              bmp.EndInit();
              bmp.Freeze();
              result.Add(bmp);
          }
          catch { }
      }
      return result;
  }

  private void ShowPreviewFrames(List<BitmapImage> frames, string? label)
  {
      // The timer is stopped before the list and index are swapped, so a tick never indexes a list
      // it has not started with.
      _animTimer?.Stop();
      _previewFrames = frames;
      _frameIndex = 0;

      PreviewColumn.Width = new GridLength(150);
      PreviewBorder.Visibility = Visibility.Visible;
      // Callers pass only non-empty lists; an empty one would throw here and be caught by the
      // caller's try.
      PreviewImage.Source = _previewFrames[0];
      PreviewLabel.Text = label ?? "";

      // A single frame stays as a still image, because the timer was already stopped above.
      if (_previewFrames.Count > 1)
      {
          if (_animTimer == null)
          {
              _animTimer = new System.Windows.Threading.DispatcherTimer
              {
                  Interval = SpriteFrameInterval
              };
              _animTimer.Tick += (_, _) =>
              {
                  if (_previewFrames == null || _previewFrames.Count == 0) return;
                  // The index wraps around: with 4 frames, index 3 advances to (3+1) % 4 = 0.
                  _frameIndex = (_frameIndex + 1) % _previewFrames.Count;
                  PreviewImage.Source = _previewFrames[_frameIndex];
              };
          }
          else _animTimer.Stop();
          _animTimer.Start();
      }
  }

  private void OnClose(object sender, RoutedEventArgs e)
  {
      _animTimer?.Stop();
      Close();
  }

  private void OnDragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
  {
      // DragMove is called only for the left button, because it needs that button to be held down.
      if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
  }

  protected override void OnClosed(EventArgs e)
  {
      _animTimer?.Stop();
      // The cached bitmaps are dropped here, so a reopened popup loads its frames again.
      _stateFramesCache.Clear(); // release sprite frame pool
      base.OnClosed(e);
  }
}
