/*
 * Edits one stored sticky note in its own window and keeps the note's text, position and size
 * written to the repository. Each text change restarts a 400 ms timer, so the body is written once
 * typing pauses. Moves and resizes write the bounds at once, and closing writes both. _ready stays
 * false until Loaded, so the text loaded in the constructor and the first placement are not
 * written back. Delete sets _deleted so that later saves, including the one on close, are skipped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;
using WpfMedia = System.Windows.Media;

namespace ObviZo.UI;

/// <summary>
/// 黄色便签。文字自动保存（停顿 400ms 落盘，窗口关闭时必落盘）。
/// </summary>
public partial class StickyNoteWindow : Window
{
    private readonly StickyNote _note;
    private readonly DispatcherTimer _saveTimer;
    private bool _ready;
    /// <summary>
    /// Starts true when the stored body already has text, so loading an existing note never
    /// triggers the reaction.
    /// </summary>
    private bool _spokeSaved;      // 只在首次真的写下内容时喊一声
    private bool _deleted;

    public long NoteId => _note.Id;

    public StickyNoteWindow(StickyNote note)
    {
        InitializeComponent();
        Title = I18n.T("note.title");
        _note = note;

        // Stored sizes smaller than the window's minimum are raised to that minimum.
        Width = Math.Max(MinWidth, note.Width);
        Height = Math.Max(MinHeight, note.Height);
        BodyBox.Text = note.Body;
        _spokeSaved = !string.IsNullOrWhiteSpace(note.Body);

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); PersistBody(); };

        // PlaceOnScreen runs while _ready is still false, so the move it causes is not written;
        // the position is saved on the next move or on close.
        Loaded += (_, _) => { PlaceOnScreen(); _ready = true; BodyBox.Focus(); };
        LocationChanged += (_, _) => PersistBounds();
        SizeChanged += (_, _) => PersistBounds();
        Closed += (_, _) => PersistAll();
    }

    private void PlaceOnScreen()
    {
        var area = SystemParameters.WorkArea;
        double x = _note.PosX, y = _note.PosY;
        if (x <= 0 && y <= 0)   // 旧便签没存过具体位置：放在右上角
        {
            // Example: with a work-area right edge of 1920 and Width 240, x becomes 1656.
            x = area.Right - Width - 24;
            y = area.Top + 72;
        }
        // Keeps at least 80 px of the note inside the work area; the Max keeps the upper bound at
        // least the lower one, which Math.Clamp requires.
        Left = Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - 80));
        Top = Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - 80));
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        // 点在文本框里是为了打字，别把拖动误判成按住标题条。
        if (ReferenceEquals(e.OriginalSource, BodyBox)) return;
        // DragMove may only be called while the left button is down.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void OnBodyChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        _saveTimer.Stop();
        // Stopping and restarting resets the 400 ms interval, so steady typing keeps delaying the
        // write until a pause.
        _saveTimer.Start();
    }

    private void OnNew(object sender, RoutedEventArgs e) => DeskTools.NewNote();

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // Set before Close, so PersistAll in the Closed handler returns without writing to the
        // deleted row.
        _deleted = true;
        App.Repo.Notes.Delete(_note.Id);
        DeskSpeak.React("note_deleted");
        Close();
    }

    private void OnHide(object sender, RoutedEventArgs e)
    {
        // 再开时要能接着写：收起来只是隐藏，不删；内容、位置都已落盘。
        PersistAll();
        // Marks the note hidden after its content is written; the Closed handler then writes the
        // same values once more.
        App.Repo.Notes.SetVisible(_note.Id, false);
        Close();
    }

    private void PersistBody()
    {
        try
        {
            var body = BodyBox.Text ?? "";
            App.Repo.Notes.UpdateBody(_note.Id, body);
            if (!_spokeSaved && !string.IsNullOrWhiteSpace(body))
            {
                _spokeSaved = true;
                DeskSpeak.React("note_created", body);
            }
        }
        catch { /* noop */ }
    }

    private void PersistBounds()
    {
        if (!_ready || _deleted) return;
        try { App.Repo.Notes.UpdateBounds(_note.Id, Left, Top, Width, Height); }
        catch { /* noop */ }
    }

    private void PersistAll()
    {
        // Stopping the timer first stops a pending tick from firing after close; the body is
        // written right away instead.
        _saveTimer.Stop();
        if (_deleted) return;
        PersistBody();
        PersistBounds();
    }
}
