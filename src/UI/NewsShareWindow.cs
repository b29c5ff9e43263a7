/*
 * Shows a borderless, always-on-top window with one news item for the current time slot of the
 * day, fetched from an AI chat service or taken from the saved settings. Open keeps a single
 * instance: it starts the fill without waiting, so the window appears first with a waiting
 * message. FillAsync builds per-day, per-slot setting keys and lets NewsWindows.OnClick decide
 * whether to show the saved text, give up or fetch. A failed fetch raises that slot's stored retry
 * count. Every path that reaches a decision calls the main window's TickNews.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObviZo.UI;

public sealed class NewsShareWindow : Window
{
    /// <summary>
    /// Set by Open and cleared by the Closed handler, so at most one news window exists at a time.
    /// </summary>
    static NewsShareWindow? _open; // a second tap brings the one open window forward

    readonly TextBlock _body;

    NewsShareWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = UiTheme.LetterBody();

        var ink = new SolidColorBrush(Color.FromRgb(58, 40, 24));
        var cinnabar = new SolidColorBrush(Color.FromRgb(184, 66, 42));
        var title = new TextBlock
        {
            Text = ObviZo.Core.I18n.T("news.title"), FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = cinnabar, Margin = new Thickness(0, 0, 0, 8),
        };
        _body = new TextBlock
        {
            Text = ObviZo.Core.I18n.T("news.waiting"), FontSize = 14,
            Foreground = ink, TextWrapping = TextWrapping.Wrap,
        };
        var panel = new StackPanel();
        panel.Children.Add(title);
        panel.Children.Add(_body);
        Content = UiArt.Scrap(UiArt.PaperScroll(panel), this, 520);
        // The check matters because _open may already point at a newer window, and only the window
        // being closed should clear it.
        Closed += (_, _) => { if (_open == this) _open = null; };
    }

    public static void Open(Window? owner)
    {
        if (_open is not null) { _open.Activate(); return; }
        var w = new NewsShareWindow();
        _open = w;
        if (owner is not null) w.Owner = owner;
        w.Show();
        // The returned task is discarded, so Show returns at once and FillAsync later replaces the
        // waiting text on the UI thread.
        _ = w.FillAsync();
    }

    // One slot per window per day, live or cached, with a retry cap.
    async System.Threading.Tasks.Task FillAsync()
    {
        var repo = App.Repo;
        // With no repository the method leaves early and the waiting text stays on screen.
        if (repo is null) return;
        var now = DateTime.Now;
        var idx = ObviZo.Core.NewsWindows.Slot(now);
        // A null slot means the current time falls in no news slot, so nothing is read or fetched.
        if (idx is null) { _body.Text = ObviZo.Core.I18n.T("news.miss"); return; }

        var day = ObviZo.Core.NewsWindows.DayKey(now);
        var textKey = ObviZo.Core.NewsWindows.TextKey(day, idx.Value);
        var triesKey = ObviZo.Core.NewsWindows.TriesKey(day, idx.Value);
        var readKey = ObviZo.Core.NewsWindows.ReadKey(day, idx.Value);

        var cached = repo.Settings.Get(textKey);
        var heard = repo.Settings.Get(readKey) == "true";
        // A missing or non-numeric count is treated as zero tries.
        var tries = int.TryParse(repo.Settings.Get(triesKey), out var t) ? t : 0;
        var click = ObviZo.Core.NewsWindows.OnClick(heard, !string.IsNullOrWhiteSpace(cached), tries);

        // Once a slot has been read it is never fetched again; if it was marked read but nothing
        // was saved, the miss text is shown and the slot is marked read once more.
        if (click.ShowCached || heard)
        {
            _body.Text = string.IsNullOrWhiteSpace(cached) ? ObviZo.Core.I18n.T("news.miss") : cached!;
            repo.Settings.Set(readKey, "true");
            App.MainWindow?.TickNews();
            return;
        }
        // No fetch allowed, for example after the retry cap, gives the miss text without touching
        // the stored count.
        if (!click.Fetch) { _body.Text = ObviZo.Core.I18n.T("news.miss"); return; }

        try
        {
            var url = repo.Settings.Get("ai_server_url") ?? "";
            var key = repo.Settings.GetProtected("ai_api_key");
            var model = repo.Settings.Get("ai_model") ?? "";
            var chat = new ObviZo.Core.ChatController(repo, App.Engine.ActiveCharacterId);
            var persona = chat.BuildPersonaPrompt() ?? "你是狐小满。";
            var locale = ObviZo.Core.I18n.Language;
            var extra = NewsExtra(locale);
            var cue = NewsCue(locale, now.ToString("yyyy-MM-dd"));
            // ConfigureAwait(true) resumes on the dispatcher thread, which the later writes to
            // _body require.
            var text = await ObviZo.Core.AiChatService.SendAsync(url, key, model,
                new[]
                {
                    new ObviZo.Core.AiChatService.Msg("system",
                        persona + "\n" + extra + "\n" + ObviZo.Core.ChatLanguage.LockRule(locale)),
                    new ObviZo.Core.AiChatService.Msg("user", cue),
                }, webSearch: true).ConfigureAwait(true);
            text = (text ?? "").Trim();
            // An empty reply is thrown into the catch so it counts as a failed try, the same as a
            // network error.
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("empty");
            repo.Settings.Set(textKey, text);
            repo.Settings.Set(readKey, "true");
            _body.Text = text;
        }
        catch
        {
            tries++;
            repo.Settings.Set(triesKey, tries.ToString());
            _body.Text = ObviZo.Core.I18n.T("news.miss");
        }
        App.MainWindow?.TickNews();
    }

    /// <summary>
    /// Only the normalized locale "en" gets the English cue; all other locales, zh-Hant included,
    /// get the simplified Chinese cue.
    /// </summary>
    static string NewsCue(string locale, string day) =>
        ObviZo.Core.I18n.Normalize(locale) == "en"
            ? $"Today is {day}. Look up today's real headlines and tell one interesting thing."
            : $"今天{day}。请查今天的热点新闻、有意思的事，挑一件讲给用户。";

    /// <summary>
    /// Three branches: English for "en", traditional Chinese for "zh-Hant", and simplified Chinese
    /// for every other locale.
    /// </summary>
    static string NewsExtra(string locale)
    {
        if (ObviZo.Core.I18n.Normalize(locale) == "en")
            return "Look up two or three real headlines from today and pick the single most interesting one.\n"
                 + "Tell it the way you would share gossip: what happened, and why it is shocking, curious, or fun.\n"
                 + "End with one question you want to ask them. 200 to 350 characters.\n"
                 + "If you cannot find a real story, say you did not see anything interesting today. Do not invent news.\n"
                 + "Do not say you are an AI.";
        if (ObviZo.Core.I18n.Normalize(locale) == "zh-Hant")
            return "查今天真實熱點（兩三條裡挑最有意思的一條）。用自己的話像分享八卦一樣講清楚這件事，說清為什麼震驚、有意思或好奇。\n"
                 + "結尾必須留一個想和對方聊的問題。兩百到三百五十字。\n"
                 + "不確定的不編，查不到就說今天沒看到有意思的。不要說自己是 AI。";
        return "查今天真实热点（两三条里挑最有意思的一条）。用自己的话像分享八卦一样讲清楚这件事，说清为什么震惊、有意思或好奇。\n"
             + "结尾必须留一个想和对方聊的问题。两百到三百五十字。\n"
             + "不确定的不编，查不到就说今天没看到有意思的。不要说自己是 AI。";
    }
}
