/*
 * Edits three name/URL quick-link slots, loading them from the "quick_links" setting and, on save,
 * writing them back only if every non-blank URL validates.
 */
using System.Windows;
using ObviZo.Core;

namespace ObviZo.UI;

public partial class QuickLinksWindow : Window
{
    public QuickLinksWindow()
    {
        InitializeComponent();
        // The three slots are indexed directly, so LoadThree must return at least three, even when
        // the setting is missing.
        var slots = QuickLinks.LoadThree(App.Repo.Settings.Get("quick_links", null));
        Name1.Text = slots[0].Name; Url1.Text = slots[0].Url;
        Name2.Text = slots[1].Name; Url2.Text = slots[1].Url;
        Name3.Text = slots[2].Name; Url3.Text = slots[2].Url;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var three = new[]
        {
            new QuickLinks.Slot(Name1.Text ?? "", Url1.Text ?? ""),
            new QuickLinks.Slot(Name2.Text ?? "", Url2.Text ?? ""),
            new QuickLinks.Slot(Name3.Text ?? "", Url3.Text ?? ""),
        };
        for (var i = 0; i < three.Length; i++)
        {
            var raw = (three[i].Url ?? "").Trim();
            // A blank URL skips validation and leaves its slot empty.
            if (raw.Length == 0) continue;
            // The normalized URL is discarded, so Save stores the text as typed.
            if (!QuickLinks.TryNormalize(raw, out _))
            {
                MessageBox.Show($"第 {i + 1} 条不是网页地址。请填 https://… 或 www.example.com",
                    "赛博修仙", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Stopping at the first bad slot saves nothing and keeps the window open.
                return;
            }
        }
        App.Repo.Settings.Set("quick_links", QuickLinks.Save(three));
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
