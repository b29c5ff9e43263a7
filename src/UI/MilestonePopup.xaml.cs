/*
 * Shows a small window announcing a reached threshold with a quote and a category, fades it in on
 * load, holds it for four seconds, then fades it out and closes it.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObviZo.Core;

namespace ObviZo.UI
{
    public partial class MilestonePopup : Window
    {
        public MilestonePopup(double threshold, string quote, string category)
        {
            InitializeComponent();
            Title = I18n.T("milestone.title");
            HeaderText.Text = "🏆 " + I18n.T("milestone.title");
            // Shows up to three decimals without trailing zeros: 1.5 gives "1.5", 2.0 gives "2",
            // 0.12345 gives "0.123".
            ThresholdText.Text = I18n.T("milestone.threshold", ("n", threshold.ToString("0.###")));
            QuoteText.Text = quote;
            // Three known category keys are translated; any other category is shown as it is
            // given.
            CategoryText.Text = category switch
            {
                "zen" => I18n.T("milestone.cat.zen"),
                "workplace" => I18n.T("milestone.cat.workplace"),
                "mindfulness" => I18n.T("milestone.cat.mindfulness"),
                _ => category,
            };
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fades in to 0.95 opacity rather than fully opaque, over 250 ms.
            var fadeIn = new DoubleAnimation(0, 0.95, TimeSpan.FromMilliseconds(250));
            BeginAnimation(OpacityProperty, fadeIn);

            // The four seconds run from load, so they include the fade-in; stopping the timer in
            // the handler makes it tick only once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var fadeOut = new DoubleAnimation(0.95, 0, TimeSpan.FromMilliseconds(400));
                // Closes only after the 400 ms fade-out completes.
                fadeOut.Completed += (_, _) => Close();
                BeginAnimation(OpacityProperty, fadeOut);
            };
            timer.Start();
        }
    }
}
