/*
 * Steps the user through a scripted sequence of beats loaded from the assets folder, collecting
 * how they want to be addressed and then saving it. _index is the cursor into the beats.
 * ShowCurrent draws the beat under it, and the primary button or a choice button moves it forward.
 * A "choice" beat is never shown on its own: the beat before it shows its options, and picking one
 * shows the choice beat's dialogue. Finish writes gender, address and an onboarded flag to
 * settings, then closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Ordered beats from LoginStory.Load, fixed after construction; when empty, a fallback line is
    /// shown and the first primary click finishes.
    /// </summary>
    private readonly List<LoginBeat> _beats;
    private int _index;
    /// <summary>
    /// True while the custom-address box is open; it reroutes the next primary click to read the
    /// typed text.
    /// </summary>
    private bool _awaitingCustom;
    private string _address = I18n.T("address.brother");
    /// <summary>
    /// Changed only by picking a listed option, so a typed custom address keeps the previous
    /// gender, "male" by default.
    /// </summary>
    private string _gender = "male";

    public OnboardingWindow()
    {
        InitializeComponent();
        Title = I18n.T("onboard.title");
        _beats = LoginStory.Load(App.AssetsRoot);
        if (_beats.Count == 0)
        {
            DialogueText.Text = "咦？这里有一点点光...还挺亮堂的嘛。";
            PrimaryBtn.Content = "我在";
            return;
        }
        ShowCurrent();
    }

    /// <summary>
    /// Null when _index is outside the list, which ShowCurrent and OnPrimary treat as the end of
    /// the sequence.
    /// </summary>
    private LoginBeat? Current => _index < _beats.Count && _index >= 0 ? _beats[_index] : null;

    private void ShowCurrent()
    {
        var beat = Current;
        if (beat is null) { Finish(); return; }

        // Reached directly, a choice beat is skipped by advancing and redrawing.
        if (beat.Type == "choice") { _index++; ShowCurrent(); return; }

        DialogueText.Text = UserProfile.Personalize(beat.Dialogue);
        HintText.Text = "";
        CustomPanel.Visibility = Visibility.Collapsed;
        _awaitingCustom = false;

        if (beat.Type == "confirm")
        {
            ChoicePanel.Visibility = Visibility.Collapsed;
            ChoicePanel.Children.Clear();
            PrimaryBtn.Visibility = Visibility.Visible;
            PrimaryBtn.Content = string.IsNullOrWhiteSpace(beat.ChoiceOptions) ? I18n.T("onboard.family") : UserProfile.Personalize(beat.ChoiceOptions);
        }
        else
        {
            // For beats [intro, choice, outro] at index 0, the options come from beat 1 and the
            // primary button is hidden until one is picked.
            if (_index + 1 < _beats.Count && _beats[_index + 1].Type == "choice")
            {
                ShowChoices(_beats[_index + 1]);
                PrimaryBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                ChoicePanel.Visibility = Visibility.Collapsed;
                ChoicePanel.Children.Clear();
                PrimaryBtn.Visibility = Visibility.Visible;
                // The last beat gets a different label because the next click calls Finish.
                PrimaryBtn.Content = _index == _beats.Count - 1 ? I18n.T("onboard.please") : I18n.T("onboard.continue");
            }
        }
    }

    private void ShowChoices(LoginBeat choiceBeat)
    {
        ChoicePanel.Children.Clear();
        ChoicePanel.Visibility = Visibility.Visible;
        // Options are separated by '|'; blank entries are dropped, and with no options set the two
        // default address forms are used.
        var options = (string.IsNullOrWhiteSpace(choiceBeat.ChoiceOptions) ? I18n.T("address.brother") + "|" + I18n.T("address.sister") : choiceBeat.ChoiceOptions).Split('|');
        foreach (var raw in options)
        {
            var label = raw.Trim();
            if (label.Length == 0) continue;
            ChoicePanel.Children.Add(MakeChoiceButton(label, (_, _) => OnAddressPicked(label, choiceBeat)));
        }
        // The "other" button is always appended after the listed options.
        ChoicePanel.Children.Add(MakeChoiceButton(I18n.T("onboard.other"), OnCustomClicked));
    }

    private static Button MakeChoiceButton(string label, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            Content = label,
            Margin = new Thickness(6, 0, 6, 0),
            Padding = new Thickness(16, 6, 16, 6),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 46)),
            Background = new SolidColorBrush(Color.FromRgb(255, 215, 0)),
            BorderBrush = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        button.Click += onClick;
        return button;
    }

    private void OnAddressPicked(string address, LoginBeat choiceBeat)
    {
        _address = address;
        _gender = I18n.IsSister(address) ? "female" : "male";
        UserProfile.Address = address;
        _awaitingCustom = false;
        CustomPanel.Visibility = Visibility.Collapsed;
        ChoicePanel.Visibility = Visibility.Collapsed;
        ChoicePanel.Children.Clear();
        DialogueText.Text = UserProfile.Personalize(choiceBeat.Dialogue);
        PrimaryBtn.Visibility = Visibility.Visible;
        PrimaryBtn.Content = I18n.T("onboard.continue");
        // Moves the cursor onto the choice beat, so the next primary click goes past it, or
        // finishes if it is the last beat.
        _index++;
    }

    private void OnCustomClicked(object sender, RoutedEventArgs e)
    {
        // The option buttons stay visible, so the user can still pick a listed address instead.
        CustomPanel.Visibility = Visibility.Visible;
        _awaitingCustom = true;
        PrimaryBtn.Visibility = Visibility.Visible;
        PrimaryBtn.Content = I18n.T("onboard.custom_ok");
        TxtCustom.Focus();
        return;
    }

    private void OnPrimary(object sender, RoutedEventArgs e)
    {
        if (_awaitingCustom)
        {
            var typed = (TxtCustom.Text ?? "").Trim();
            if (string.IsNullOrEmpty(typed)) { HintText.Text = I18n.T("onboard.custom_hint"); return; }
            _address = typed;
            UserProfile.Address = typed;
            _awaitingCustom = false;
            CustomPanel.Visibility = Visibility.Collapsed;
            ChoicePanel.Visibility = Visibility.Collapsed;
            ChoicePanel.Children.Clear();
            // The cursor jumps to the first choice beat in the list, whatever choice was on
            // screen; in the example above the next click then shows the outro.
            var choiceBeat = _beats.FirstOrDefault(b => b.Type == "choice");
            if (choiceBeat is not null) DialogueText.Text = UserProfile.Personalize(choiceBeat.Dialogue);
            PrimaryBtn.Content = I18n.T("onboard.continue");
            var choiceIndex = _beats.FindIndex(b => b.Type == "choice");
            if (choiceIndex >= 0) _index = choiceIndex;
            return;
        }

        if (Current is null) { Finish(); return; }
        // The last beat, or anything past it, finishes instead of advancing.
        if (_index >= _beats.Count - 1) { Finish(); return; }
        _index++;
        ShowCurrent();
    }

    private void Finish()
    {
        // Settings errors are swallowed, so the profile is still updated in memory and the window
        // still closes.
        try
        {
            App.Repo.Settings.Set("user_gender", _gender);
            App.Repo.Settings.Set("user_address", _address);
            App.Repo.Settings.Set("onboarded", "true");
        }
        catch { }
        UserProfile.Gender = _gender;
        UserProfile.Address = _address;
        Close();
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
