using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

/// <summary>飞花令小桌：亮出指定字，主人接一句，狐狸回一句，直到一方接不上。</summary>
public sealed class FeihuaWindow : Window
{
    private static readonly Color Cream = Color.FromRgb(243, 224, 192);
    private static readonly Color Gold = Color.FromRgb(212, 176, 104);
    private static readonly Color Muted = Color.FromRgb(196, 168, 120);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    private readonly FeihuaBook _book;
    private readonly string _pack;
    private readonly string _seed;
    private readonly bool _english;
    private readonly HashSet<string> _used = new(StringComparer.Ordinal);
    private readonly List<string> _played = new();
    private readonly StackPanel _lines;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input;
    private readonly TextBlock _status;
    private readonly Border _giveUp;
    private CancellationTokenSource? _cts;
    private bool _foxTurn;
    private bool _finished;
    private bool _closed;
    internal bool QuietExit;

    public FeihuaWindow(FeihuaBook book, string pack, string seed)
    {
        _book = book;
        _pack = pack;
        _seed = seed;
        _english = FeihuaRules.English(pack);

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = UiTheme.LetterBody();

        var panel = new StackPanel { Margin = new Thickness(20, 12, 20, 16), Width = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = I18n.T("feihua.title"), FontSize = 18, Foreground = new SolidColorBrush(Cream),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = I18n.T("feihua.seed", ("seed", FeihuaRules.DisplaySeed(seed, I18n.Language))),
            FontSize = 22, Foreground = new SolidColorBrush(Gold),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2)
        });
        panel.Children.Add(new TextBlock
        {
            Text = I18n.T("feihua.legend"), FontSize = 13, Foreground = new SolidColorBrush(Muted),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        });

        _lines = new StackPanel();
        _scroll = new ScrollViewer
        {
            Content = _lines, Height = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10, 6, 10, 6)
        };
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(74, 46, 28)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(106, 74, 40)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Child = _scroll
        });

        _input = new TextBox
        {
            FontSize = 15, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 10, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(246, 235, 212)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(106, 74, 40))
        };
        _input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Submit();
        };
        panel.Children.Add(_input);

        _status = new TextBlock
        {
            Text = I18n.T("feihua.turn.you"), FontSize = 14, Foreground = new SolidColorBrush(Gold),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(_status);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center
        };
        buttons.Children.Add(Chip(I18n.T("feihua.send"), Submit));
        _giveUp = Chip(I18n.T("feihua.give_up"), GiveUp);
        buttons.Children.Add(_giveUp);
        panel.Children.Add(buttons);

        GomokuWindow.Frame(this, panel);
        Closed += OnClosed;
        Loaded += (_, _) => _input.Focus();
    }

    private static Border Chip(string text, Action click)
    {
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(246, 235, 212)),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 6, 18, 6),
            Margin = new Thickness(6, 10, 6, 2), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = text, FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(184, 58, 40)) }
        };
        // The press is marked handled so the window's drag handler does not swallow the button-up.
        chip.MouseLeftButtonDown += (_, e) => e.Handled = true;
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return chip;
    }

    private void Submit()
    {
        if (_foxTurn || _finished) return;
        var raw = _input.Text;
        var reason = FeihuaRules.Check(raw, _seed, _used, _english);
        // A rejected line stays in the box so it can be fixed; the status says why.
        if (reason != FeihuaReject.Ok)
        {
            _status.Text = I18n.T(FeihuaTalk.RejectKey(reason));
            return;
        }

        _input.Clear();
        // The key is taken from the raw line, the same way Check builds it.
        _used.Add(FeihuaRules.UseKey(raw, _english));
        var shown = FeihuaRules.Typeset(raw, _english);
        Show(shown, mine: true);
        _ = FoxTurnAsync(shown);
    }

    private void Show(string line, bool mine)
    {
        _played.Add(line);
        _lines.Children.Add(new TextBlock
        {
            Text = line, FontSize = 15, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(mine ? Gold : Cream),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 3)
        });
        _scroll.ScrollToBottom();
    }

    /// <summary>
    /// The fox answers through the model when one is ready, and from the verse book otherwise or
    /// when the model's line is unusable. With no line left in either, the user wins.
    /// </summary>
    private async Task FoxTurnAsync(string userLine)
    {
        _foxTurn = true;
        _input.IsEnabled = false;
        _status.Text = I18n.T("feihua.turn.fox");

        var rng = Random.Shared;
        string? line = null;
        var talk = "";
        var repo = App.Repo;
        if (repo != null && FeihuaTalk.ModelReady(repo.Settings.Get("ai_server_url")))
            (line, talk) = await AskModelAsync(repo, userLine);
        else
            await Task.Delay(rng.Next(500, 900)); // 狐狸想一想再接

        // The table may have been closed or given up while waiting.
        if (_closed || _finished) return;
        line ??= _book.PickLine(_pack, _seed, _used, rng);
        if (line == null)
        {
            Finish(userWon: true);
            return;
        }

        _used.Add(FeihuaRules.UseKey(line, _english));
        Show(line, mine: false);
        if (talk.Length > 0)
            App.MainWindow?.ShowFloatingText(talk, isQuote: true, delayMs: 0, interrupt: true);
        _foxTurn = false;
        _input.IsEnabled = true;
        _status.Text = I18n.T("feihua.turn.you");
        _input.Focus();
    }

    /// <summary>Null line when the model fails, times out, or answers a line the rules refuse.</summary>
    private async Task<(string? Line, string Talk)> AskModelAsync(Repo repo, string userLine)
    {
        try
        {
            var url = repo.Settings.Get("ai_server_url") ?? "";
            var key = repo.Settings.GetProtected("ai_api_key");
            var model = repo.Settings.Get("ai_model") ?? "";
            var locale = I18n.Language;
            _cts?.Dispose();
            _cts = new CancellationTokenSource(RequestTimeout);
            var reply = await AiChatService.SendAsync(url, key, model, new[]
            {
                new AiChatService.Msg("system",
                    FeihuaTalk.SystemExtra(locale, UserProfile.Vocative, _seed, _english) + "\n\n" +
                    ChatLanguage.LockRule(locale)),
                new AiChatService.Msg("user",
                    FeihuaTalk.Cue(_seed, userLine, string.Join(_english ? " / " : "、", _played), _english)),
            }, webSearch: false, _cts.Token, thinking: false);
            reply = UserProfile.LockUserAddress(reply, repo.Settings.Get("user_address"));
            if (FeihuaTalk.TryParse(reply, _seed, _english, out var talk, out var line) &&
                FeihuaRules.Check(line, _seed, _used, _english) == FeihuaReject.Ok)
                return (line, ChatLanguage.MatchesLocale(locale, talk) ? talk : "");
        }
        catch
        {
        }

        return (null, "");
    }

    private void GiveUp()
    {
        if (_finished) return;
        try { _cts?.Cancel(); } catch { }
        Finish(userWon: false);
    }

    private void Finish(bool userWon)
    {
        _finished = true;
        _foxTurn = false;
        _input.IsEnabled = false;
        _giveUp.Visibility = Visibility.Collapsed;
        _status.Text = I18n.T(userWon ? "feihua.over.you" : "feihua.over.fox");
        Note(userWon);
        App.MainWindow?.ShowFloatingText(
            FeihuaTalk.Pick(userWon ? "feihua.lose" : "feihua.win", 3, Random.Shared),
            isQuote: true, delayMs: 0, interrupt: true);
    }

    private static void Note(bool userWon)
    {
        try { InteractionLogger.Feihua(App.Repo, userWon); } catch { }
        try { MemoryRuntime.Note(App.Repo, "play", "feihua"); } catch { }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        try { _cts?.Cancel(); } catch { }
        // Leaving a round the user has joined counts as giving up; a quiet close says nothing.
        if (_finished || _played.Count == 0) return;
        Note(userWon: false);
        if (!QuietExit)
            App.MainWindow?.ShowFloatingText(FeihuaTalk.Pick("feihua.win", 3, Random.Shared),
                isQuote: true, delayMs: 0, interrupt: true);
    }
}
