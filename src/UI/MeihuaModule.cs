/*
 * Builds a divination input panel (a question box, two two-digit number boxes, a status line and
 * one button) and drives a MeihuaSession with it. Attach creates the module and adds its controls
 * to a parent panel. Each button press copies the inputs into the session when it is at stage 1,
 * advances the session with the current time, and calls Paint. Paint either resets the inputs or
 * opens a DivinationReadingWindow for the session's shown result, keeping that window in _sheet so
 * it can be closed later. XiaomanLetterAsync works apart from the panel: it builds a prompt from a
 * result and a question, sends it to the configured chat server under a timeout, and returns the
 * trimmed reply or null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI
{
    public sealed class MeihuaModule
    {
        /// <summary>
        /// Limit on the whole chat request in XiaomanLetterAsync; if SendAsync throws when the
        /// token is cancelled, the catch there returns null.
        /// </summary>
        private static readonly TimeSpan LetterTimeout = TimeSpan.FromSeconds(25);

        /// <summary>
        /// Text colour shared by the guide, the status line and every box made by Box; MuteColor
        /// colours box borders and Note text.
        /// </summary>
        private static readonly Color InkColor = Color.FromRgb(0x3a, 0x28, 0x18);
        private static readonly Color MuteColor = Color.FromRgb(0x6a, 0x4a, 0x32);

        private readonly BaziChart _chart;
        /// <summary>
        /// Window that reading sheets are shown over; its Closed event also closes any sheet still
        /// open.
        /// </summary>
        private readonly Window _owner;

        private readonly TextBlock _hint;
        private readonly StackPanel _inputs;
        private readonly TextBox _question;
        private readonly TextBox _n1, _n2;
        private readonly TextBlock _opened;
        private readonly Border _askBtn;

        /// <summary>
        /// Currently open reading window or null; it is cleared both by CloseSheet and by the
        /// sheet's own Closed handler, so a window that closed itself is not kept.
        /// </summary>
        private DivinationReadingWindow _sheet;

        /// <summary>
        /// Paint decides what to display from this session's Stage and Shown.
        /// </summary>
        private readonly MeihuaSession _session = new MeihuaSession();

        private MeihuaModule(BaziChart chart, Window owner)
        {
            _chart = chart;
            _owner = owner;

            // Closes any open reading window when the owner closes, so a sheet does not outlive
            // the window it belongs to.
            _owner.Closed += (_, _) => CloseSheet();

            _hint = new TextBlock
            {
                Text = I18n.T("divination.section.cast"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xb8, 0x42, 0x2a)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 4),
            };

            _question = Box(I18n.T("divination.question_hint"));
            // Caps the question at 60 characters.
            _question.MaxLength = 60;
            _n1 = DigitBox(I18n.T("divination.n1"));
            _n2 = DigitBox(I18n.T("divination.n2"));

            var nums = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            nums.Children.Add(_n1);
            nums.Children.Add(_n2);

            _inputs = new StackPanel();
            _inputs.Children.Add(new TextBlock
            {
                Text = I18n.T("divination.guide"),
                FontSize = 14,
                Foreground = new SolidColorBrush(InkColor),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2),
            });
            _inputs.Children.Add(_question);
            _inputs.Children.Add(nums);

            _opened = new TextBlock
            {
                Text = I18n.T("divination.opened"),
                FontSize = 13,
                Foreground = new SolidColorBrush(InkColor),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed,
            };

            // Every press goes through HandleClick, which catches all exceptions.
            _askBtn = PaperButton.Create(I18n.T("divination.cast"), () => HandleClick(),
                PaperButton.Variant.Primary, 14, false, true);

            // Clicks the session once at construction with the current time, so the user's first
            // press is the session's second click.
            _session.Click(DateTime.Now);
        }

        /// <summary>
        /// Adds, in order, a one-pixel divider, the hint, the inputs, the status line and the
        /// button to parent.
        /// </summary>
        public static void Attach(Panel parent, BaziChart chart, Window owner,
                                  Color inkColor, Color muteColor, Color cinnabarColor)
        {
            var module = new MeihuaModule(chart, owner);

            // The divider uses muteColor at alpha 0x44 of 0xFF, about 27% opacity.
            parent.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromArgb(0x44, muteColor.R, muteColor.G, muteColor.B)),
                Margin = new Thickness(0, 10, 0, 4),
            });

            parent.Children.Add(module._hint);
            parent.Children.Add(module._inputs);
            parent.Children.Add(module._opened);
            parent.Children.Add(module._askBtn);
        }

        private void HandleClick()
        {
            try
            {
                // Inputs are copied only at stage 1; at other stages the question and numbers
                // already in the session are kept.
                if (_session.Stage == 1)
                {
                    _session.Question = _question.Text ?? "";
                    // Text that is not a number from 1 to 99 becomes null, e.g. "" or "0" give
                    // null and "42" gives 42.
                    _session.Number1 = ParseNum(_n1.Text);
                    _session.Number2 = ParseNum(_n2.Text);
                }
                _session.Click(DateTime.Now);
                Paint();
            }
            catch (Exception ex)
            {
                // Logging is best effort: any error while writing the log is swallowed so the
                // fallback message below still gets shown.
                try
                {
                    // Appends to crash.log in an ObviZo folder under the roaming application data
                    // folder; CreateDirectory does nothing if the folder already exists.
                    var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviZo");
                    System.IO.Directory.CreateDirectory(dir);
                    var crash = System.IO.Path.Combine(dir, "crash.log");
                    var sb = new System.Text.StringBuilder();
                    sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ")
                      .Append("MeihuaModule SAFE-CATCH: ").Append(ex.GetType().Name).Append(": ").AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);
                    System.IO.File.AppendAllText(crash, sb.ToString());
                }
                catch { }

                // The session is not reset here, so the next press clicks it again from whatever
                // stage it reached.
                try
                {
                    _opened.Text = I18n.T("divination.error_fallback");
                    _opened.Visibility = Visibility.Visible;
                    _inputs.Visibility = Visibility.Collapsed;
                }
                catch { }
            }
        }

        private void Paint()
        {
            // Stage 1 returns to input mode: any sheet is closed, the boxes are emptied and the
            // button is labelled for casting again.
            if (_session.Stage == 1)
            {
                CloseSheet();
                _question.Text = "";
                _n1.Text = "";
                _n2.Text = "";

                _hint.Visibility = Visibility.Visible;
                _inputs.Visibility = Visibility.Visible;
                _opened.Visibility = Visibility.Collapsed;

                _opened.Text = I18n.T("divination.opened");
                PaperButton.SetText(_askBtn, I18n.T("divination.cast"));
                return;
            }

            // Every other stage needs a result; when Shown is null, Paint returns and the current
            // layout stays as it is.
            var r = _session.Shown;
            if (r == null) return;

            _hint.Visibility = Visibility.Collapsed;
            _inputs.Visibility = Visibility.Collapsed;
            _opened.Text = I18n.T("divination.opened");
            _opened.Visibility = Visibility.Visible;

            PaperButton.SetText(_askBtn, I18n.T("divination.again"));

            // Closes the previous sheet before opening a new one, so repeated presses do not stack
            // reading windows.
            CloseSheet();
            var question = _session.Question ?? "";
            _sheet = DivinationReadingWindow.Show(_owner, r, question, _chart);
            // Clears the field when the user closes the sheet.
            _sheet.Closed += (_, _) => _sheet = null;
        }

        private void CloseSheet()
        {
            // The field is cleared before Close, so the sheet's Closed handler and this method
            // never act on it twice; a window that is not loaded is skipped, and errors from Close
            // are ignored.
            var s = _sheet; _sheet = null;
            if (s == null) return;
            try { if (s.IsLoaded) s.Close(); } catch { }
        }

        /// <summary>
        /// Only 1 to 99 passes; "00" parses to 0 and gives null. MaxLength 2 on the boxes keeps
        /// "100" from being typed.
        /// </summary>
        private static int? ParseNum(string text)
            => int.TryParse(text, out var v) && v >= 1 && v <= 99 ? v : (int?)null;

        private static TextBox Box(string hint)
        {
            return new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(4),
                Margin = new Thickness(0, 6, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xee, 0xdf)),
                Foreground = new SolidColorBrush(InkColor),
                BorderBrush = new SolidColorBrush(MuteColor),
                ToolTip = hint,
            };
        }

        private static TextBox DigitBox(string hint)
        {
            var b = Box(hint);
            b.Width = 72;
            b.Margin = new Thickness(0, 0, 8, 0);
            b.MaxLength = 2;
            // Marks typed text as handled, which blocks it, when it is empty or contains any
            // non-digit character.
            b.PreviewTextInput += (_, e) => e.Handled = e.Text.Length == 0 || e.Text.Any(c => c < '0' || c > '9');
            // Cancels a paste when it carries no string data or when its string contains a
            // non-digit; MaxLength still limits the result to two characters.
            DataObject.AddPastingHandler(b, (_, e) =>
            {
                if (e.DataObject.GetDataPresent(typeof(string)) &&
                    (e.DataObject.GetData(typeof(string)) as string ?? "")
                        .Any(c => c < '0' || c > '9'))
                    e.CancelCommand();
                else if (!e.DataObject.GetDataPresent(typeof(string)))
                    e.CancelCommand();
            });
            return b;
        }

        /// <summary>
        /// Small wrapping text in MuteColor.
        /// </summary>
        private static TextBlock Note(string text) => new()
        {
            Text = text,
            FontSize = 11,
            Foreground = new SolidColorBrush(MuteColor),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };

        /// <summary>
        /// Returns null when there is no repository, when letters are unavailable, when any step
        /// throws, or when the reply is blank.
        /// </summary>
        public static async Task<string> XiaomanLetterAsync(MeihuaResult r, BaziChart chart,
                                                            string question)
        {
            var repo = App.Repo;
            if (repo == null || !FortuneSpeak.LetterAvailable) return null;
            try
            {
                // The persona prompt comes from the active character; null becomes an empty
                // string.
                var chat = new ChatController(repo, App.Engine.ActiveCharacterId);
                var persona = chat.BuildPersonaPrompt(null) ?? "";

                // Missing server and model settings become empty strings and are passed on
                // unchanged.
                var server = repo.Settings.Get("ai_server_url", null) ?? "";
                var apiKey = repo.Settings.GetProtected("ai_api_key");
                var model  = repo.Settings.Get("ai_model", null) ?? "";

                using var cts = new CancellationTokenSource(LetterTimeout);
                // Sends a system message (persona plus SystemExtra) and a user message (the cue).
                // Because of ConfigureAwait(false) the rest of the method may run off the UI
                // thread; it touches no controls.
                var text = await AiChatService.SendAsync(server, apiKey, model,
                    new[]
                    {
                        new AiChatService.Msg("system", persona + "\n\n" + SystemExtra()),
                        new AiChatService.Msg("user", UserCue(r, question)),
                    }, false, cts.Token, false).ConfigureAwait(false);

                text = TrimReply(text);
                var userAddress = repo.Settings.Get("user_address", null);
                // Passes the reply and the stored user address through LockUserAddress before the
                // blank check.
                text = UserProfile.LockUserAddress(text, userAddress);
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Joined to the persona with another "\n\n", which leaves four newlines between the
        /// persona and the extra text.
        /// </summary>
        private static string SystemExtra()
            => "\n\n" + I18n.T("divination.ai.system_extra")
                      + "\n\n" + ChatLanguage.LockRule(I18n.Language);

        private static string UserCue(MeihuaResult r, string question)
        {
            // The same relation feeds the grade line, the ti/yong line and the ending line.
            TiYongReading rel = MeihuaInterpret.Relation(r);
            DivinationGrade grade = MeihuaInterpret.Grade(rel);
            // A blank question is replaced by the localized "matter unsaid" text; any other
            // question is trimmed.
            string q = string.IsNullOrWhiteSpace(question) ? I18n.T("divination.matter_unsaid") : question.Trim();
            var lines = new[]
            {
                I18n.T("divination.ai.cue_context", ("date", r.AskedAt.ToString("yyyy-MM-dd HH:mm")), ("shichen", MeihuaEngine.ShiChenLabel(r.ShiChen))),
                I18n.T("divination.ai.cue_question", ("q", q)),
                I18n.T("divination.ai.cue_grade",
                    ("grade", I18n.T("divination.grade." + MeihuaInterpret.GradeKey(grade)))),
                I18n.T("divination.ai.cue_ben", ("name", r.BenGua.Name), ("full", r.BenGua.NameFull), ("tuan", r.BenGua.Tuan)),
                I18n.T("divination.ai.cue_image", ("image", MeihuaInterpret.Gloss(r.BenGua, "image")), ("liken", MeihuaInterpret.Gloss(r.BenGua, "liken"))),
                I18n.T("divination.ai.cue_plain", ("plain", MeihuaInterpret.Gloss(r.BenGua, "plain"))),
                I18n.T("divination.ai.cue_hu", ("name", r.HuGua.Name), ("full", r.HuGua.NameFull)),
                I18n.T("divination.ai.cue_bian", ("name", r.BianGua.Name), ("full", r.BianGua.NameFull), ("dongyao", DongyaoLabel(r.DongYao)), ("yao_text", r.BenGua.Yao(r.DongYao))),
                I18n.T("divination.ai.cue_yao_plain", ("plain", MeihuaInterpret.YaoPlain(r.BenGua, r.DongYao))),
                I18n.T("divination.ai.cue_tiyong", ("ti", rel.Ti.Name), ("yong", rel.Yong.Name), ("line", MeihuaInterpret.Line(r, "tiyong", rel.Relation))),
                I18n.T("divination.ai.cue_ending", ("line", MeihuaInterpret.Line(r, "final", rel.Final))),
                I18n.T("divination.ai.cue_instruction"),
            };
            // One cue per line, in the fixed order above.
            return string.Join("\n", lines);
        }

        private static string DongyaoLabel(int line1Based) => line1Based switch
        {
            1 => I18n.T("divination.yao.1"),
            2 => I18n.T("divination.yao.2"),
            3 => I18n.T("divination.yao.3"),
            4 => I18n.T("divination.yao.4"),
            5 => I18n.T("divination.yao.5"),
            _ => I18n.T("divination.yao.6"),
        };

        /// <summary>
        /// Trims, keeps at most 700 characters, then trims again; a 750-character reply keeps its
        /// first 700 characters, minus any trailing whitespace.
        /// </summary>
        private static string TrimReply(string reply)
        {
            reply = reply.Trim();
            if (reply.Length > 700) reply = reply[..700].Trim();
            return reply;
        }
    }
}
