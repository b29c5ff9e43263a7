namespace ObviZo.Core;

/// <summary>
/// One reply, split into short boxes the way a person types at a phone.
/// </summary>
public static class ChatBubble
{
    // Most bubbles taken from one structured reply.
    public const int MaxBubbles = 4;

    // When the model cannot be trusted to keep to this, a fence around the JSON is tried
    // before the scan, so prose that happens to contain braces is not mistaken for one.
    private static readonly System.Text.RegularExpressions.Regex Fence = new(
        @"```(?:json)?\s*([\s\S]*?)```", System.Text.RegularExpressions.RegexOptions.IgnoreCase
                                         | System.Text.RegularExpressions.RegexOptions.Compiled);

    public readonly record struct ParsedReply(string? Thought, IReadOnlyList<string> Bubbles);

    /// <summary>
    /// What one reply comes out as: a private plan, and the lines she says aloud. A reply that
    /// is neither JSON nor the old two-block form keeps going as prose.
    /// </summary>
    public static ParsedReply ParseReply(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new ParsedReply(null, Array.Empty<string>());
        }

        var text = raw.Trim();
        // The order is the whole text, then a fenced block, then a brace span, and the first
        // object that parses wins. A reply that is clean JSON never reaches the looser tries.
        if (TryJson(text, out var structured))
        {
            return new ParsedReply(structured.Thought, SplitAll(structured.Bubbles));
        }

        var fence = Fence.Match(text);
        if (fence.Success && TryJson(fence.Groups[1].Value.Trim(), out structured))
        {
            return new ParsedReply(structured.Thought, SplitAll(structured.Bubbles));
        }

        // The last try takes everything from the first opening brace to the last closing one, so
        // in `Sure! {"bubbles":["hi"]} ok` only the object is parsed. It runs after the fence, so
        // braces inside prose are tried only once both cleaner paths have failed.
        var brace = text.IndexOf('{');
        var close = text.LastIndexOf('}');
        if (brace >= 0 && close > brace && TryJson(text[brace..(close + 1)], out structured))
        {
            return new ParsedReply(structured.Thought, SplitAll(structured.Bubbles));
        }

        // The old two-block form counts when a plan comes back or either marker appears anywhere.
        // Only the spoken part is shown.
        var (plan, spoken) = XiaomanReply.Split(text);
        if (plan != null || text.Contains("【心里】") || text.Contains("【对用户说】"))
        {
            var prose = CleanForBubble(spoken);
            return prose.Length == 0
                ? new ParsedReply(plan, Array.Empty<string>())
                : new ParsedReply(plan, SplitProse(prose));
        }

        // Prose that only names a key or marker, but did not parse, shows nothing at all rather
        // than risk showing a plan.
        if (LooksPrivate(text))
        {
            return new ParsedReply(null, Array.Empty<string>());
        }

        var whole = CleanForBubble(text);
        return whole.Length == 0
            ? new ParsedReply(null, Array.Empty<string>())
            : new ParsedReply(null, SplitProse(whole));
    }

    /// <summary>
    /// Each structured bubble goes through the scanner again, and the pieces are finished
    /// together as one list.
    /// </summary>
    private static IReadOnlyList<string> SplitAll(IReadOnlyList<string> bubbles)
    {
        if (bubbles.Count == 0)
        {
            // An empty list is returned as it is, without Finish.
            return bubbles;
        }

        var all = new List<string>();
        foreach (var bubble in bubbles)
        {
            all.AddRange(Scan(bubble));
        }

        return Finish(all);
    }

    /// <summary>
    /// Cuts one string up the way a person types: short pieces, one a moment apart.
    /// </summary>
    public static IReadOnlyList<string> SplitProse(string raw)
    {
        return Finish(Scan(raw));
    }

    // Stickers on a line of their own become their own piece; the text between them is scanned.
    private static List<string> Scan(string raw)
    {
        var marks = XiaomanStickers.Isolate(
            (raw ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim());

        var lines = new List<string>();
        var chunk = new System.Text.StringBuilder();
        foreach (var line in marks.Split('\n'))
        {
            if (XiaomanStickers.TryParse(line.Trim(), out var name))
            {
                // Text before a sticker is scanned first, so pieces keep their order around it.
                lines.AddRange(ScanBody(chunk.ToString()));
                chunk.Clear();
                // The sticker is rebuilt from the parsed name, whatever spacing or form the source
                // line had.
                lines.Add("[STICKER:" + name + "]");
            }
            else
            {
                if (chunk.Length > 0)
                {
                    chunk.Append('\n');
                }

                chunk.Append(line);
            }
        }

        lines.AddRange(ScanBody(chunk.ToString()));
        return lines;
    }

    private static List<string> ScanBody(string raw)
    {
        var text = (raw ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Line breaks inside brackets are dropped, so an aside that ran over onto a second
        // line stays one piece.
        text = System.Text.RegularExpressions.Regex.Replace(
            text, @"（[^）]*）", m => m.Value.Replace("\n", ""));
        text = System.Text.RegularExpressions.Regex.Replace(
            text, @"\([^)]*\)", m => m.Value.Replace("\n", ""));
        if (text.Length == 0)
        {
            return new List<string>();
        }

        // A list and its lead-in stay together as one bubble.
        if (IsHelpBlock(text))
        {
            // A help block skips sentence cuts and aside extraction, but Finish still runs on it.
            return new List<string> { text };
        }

        var lines = new List<string>();
        var buf = new System.Text.StringBuilder();
        var index = 0;
        while (index < text.Length)
        {
            var ch = text[index];

            // A bracketed part that is an action line on its own becomes its own piece.
            if (ch is '(' or '（')
            {
                var closing = ch == '（' ? '）' : ')';
                var found = text.IndexOf(closing, index + 1);
                // With no matching closer, IndexOf gives -1 and the bracket is kept as an ordinary
                // character.
                if (found > index)
                {
                    var aside = text[index..(found + 1)].Trim();
                    if (IsStageLine(aside))
                    {
                        Flush(buf, lines);
                        lines.Add(aside);
                        index = found + 1;
                        continue;
                    }
                }
            }

            if (ch == '\n')
            {
                // A line break always ends a piece.
                Flush(buf, lines);
                index++;
                continue;
            }

            buf.Append(ch);
            index++;

            // Hard end marks always cut, even after a single character, so "嗯！好" gives two pieces.
            if (ch is '!' or '?' or '。' or '！' or '？')
            {
                Flush(buf, lines);
            }
            else if (ch is '.' or '~' or '…' or '～')
            {
                // A run of trailing marks stays with this piece. A single full stop does not
                // cut, so decimals and list points are left alone.
                while (index < text.Length && text[index] is '.' or '~' or '…' or '～')
                {
                    buf.Append(text[index]);
                    index++;
                }

                // A tilde or ellipsis cuts once the piece holds two speech characters. A full stop
                // cuts only if "..." appears somewhere in the buffer. So "3.5" stays whole, "好..."
                // stays, since it has one speech character, and "okay..." is cut.
                if ((ch != '.' || buf.ToString().Contains("...", StringComparison.Ordinal)) &&
                    SpeechLength(buf) >= 2)
                {
                    Flush(buf, lines);
                }
            }
        }

        Flush(buf, lines);
        return lines;
    }

    private static void Flush(System.Text.StringBuilder buf, List<string> parts)
    {
        var line = buf.ToString().Trim();
        buf.Clear();
        // A piece made only of punctuation or spaces, such as "！" or "...", is dropped rather than
        // shown as its own bubble.
        if (line.Length == 0 || SpeechLength(new System.Text.StringBuilder(line)) == 0)
        {
            return;
        }

        parts.Add(line);
    }

    private static int SpeechLength(System.Text.StringBuilder buf)
    {
        var count = 0;
        foreach (var ch in buf.ToString())
        {
            if (!char.IsWhiteSpace(ch) && !IsPunct(ch))
            {
                count++;
            }
        }

        return count;
    }

    private static bool IsPunct(char ch) =>
        ch is '!' or '"' or '\'' or '(' or ')' or ',' or '.' or ':' or ';' or '?' or '~'
              or '·' or '…' or '、' or '。' or '「' or '」' or '！' or '（' or '）' or '，'
              or '．' or '：' or '；' or '？' or '～';

    // A help reply is a list plus its lead-in: two or more list lines mark it.
    private static bool IsHelpBlock(string text)
    {
        var listed = 0;
        foreach (var line in text.Split('\n'))
        {
            if (ChatMarkup.LooksLikeList(line.Trim()))
            {
                listed++;
            }
        }

        return listed >= 2;
    }

    // A line is one action only when it is exactly one block and that block is a stage
    // line; a line holding anything else besides is not.
    public static bool IsStageLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = ChatMarkup.SplitBlocks(text.Trim());
        var real = 0;
        var isStage = false;
        foreach (var part in parts)
        {
            // Gap blocks do not count. Any second real block ends the check at once, so `isStage` only
            // ever reflects a single block.
            if (part.Item1 == ChatMarkup.BlockKind.Gap)
            {
                continue;
            }

            real++;
            isStage = part.Item1 == ChatMarkup.BlockKind.StageLine;
            if (real > 1)
            {
                return false;
            }
        }

        return real == 1 && isStage;
    }

    // An action line is a stage line that does not name a source.
    public static bool IsActionLine(string? text)
    {
        if (!IsStageLine(text))
        {
            return false;
        }

        var t = (text ?? "").Trim();
        // A stage line naming a source is not an action line, so Finish keeps it as a bubble.
        return !t.Contains("来源", StringComparison.Ordinal) &&
               !t.Contains("出处", StringComparison.Ordinal);
    }

    /// <summary>A whole reply made of action lines and nothing else.</summary>
    public static bool IsOnlyActions(string? text)
    {
        var any = false;
        // Only CRLF pairs are joined here, so a lone carriage return stays inside a line.
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (!IsActionLine(line))
            {
                return false;
            }

            any = true;
        }

        // An empty or all-blank reply is not an action-only reply.
        return any;
    }

    /// <summary>
    /// How long to wait before the next bubble: a little time to read the last one, more to
    /// type the next, plus jitter, kept within bounds.
    /// </summary>
    public static int TypingDelay(string? previous, string? next, int jitter)
    {
        // Negative jitter is treated as none, so it can never shorten the base wait.
        if (jitter < 0)
        {
            jitter = 0;
        }

        var previousLength = previous?.Length ?? 0;
        var nextLength = next?.Length ?? 0;
        var reading = Math.Min(previousLength * 20, 280);
        var typing = nextLength * 80;
        // Reading time stops growing at 14 characters. For example, previous 5 characters, next 10
        // and jitter 30 give 100 + 160 + 800 + 30 = 1090 ms. A next piece of 28 characters or more
        // hits the 2400 ms ceiling on its own, and even an empty pair waits 280 ms.
        return Math.Clamp(reading + 160 + typing + jitter, 280, 2400);
    }

    private static IReadOnlyList<string> Finish(List<string> parts)
    {
        // Action lines are dropped; beyond eight pieces, the rest is joined into the eighth.
        var kept = new List<string>(parts.Count);
        foreach (var part in parts)
        {
            if (!IsActionLine(part))
            {
                kept.Add(part);
            }
        }

        // With ten pieces, seven stay as they are and pieces eight to ten are joined with line
        // breaks into the eighth, giving eight in all.
        if (kept.Count <= 8)
        {
            return kept;
        }

        var output = kept.Take(7).ToList();
        output.Add(string.Join("\n", kept.Skip(7)));
        return output;
    }

    /// <summary>
    /// The structured contract. Everything around it stays, so a reply the model got wrong
    /// still produces something readable; only a well-formed object takes this path.
    /// </summary>
    private static bool TryJson(string? raw, out ParsedReply parsed)
    {
        parsed = new ParsedReply(null, Array.Empty<string>());
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return false;
            }

            var hasThought = root.TryGetProperty("thought", out var thoughtNode);
            var hasBubbles = root.TryGetProperty("bubbles", out var bubblesNode);
            // An object with neither key falls through to the next try. An object that has a key
            // of the wrong type still counts as success, and gives no bubbles.
            if (!hasThought && !hasBubbles)
            {
                return false;
            }

            string? thought = null;
            if (hasThought && thoughtNode.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var value = thoughtNode.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    thought = value;
                }
            }

            var bubbles = new List<string>();
            if (hasBubbles && bubblesNode.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in bubblesNode.EnumerateArray())
                {
                    if (item.ValueKind != System.Text.Json.JsonValueKind.String)
                    {
                        continue;
                    }

                    // A bubble that itself quotes "thought" or "bubbles" comes back empty here and
                    // is skipped.
                    var cleaned = CleanForBubble(item.GetString());
                    if (cleaned.Length == 0)
                    {
                        continue;
                    }

                    bubbles.Add(cleaned);
                    // The cap counts only bubbles left after cleaning, so empty or private-looking
                    // items do not use up a slot. SplitAll can still cut these four into as many
                    // as eight pieces.
                    if (bubbles.Count == MaxBubbles)
                    {
                        break;
                    }
                }
            }
            else if (hasBubbles && bubblesNode.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Some models answer a list-shaped request with one string.
                var cleaned = CleanForBubble(bubblesNode.GetString());
                if (cleaned.Length > 0)
                {
                    bubbles.Add(cleaned);
                }
            }

            parsed = new ParsedReply(thought, bubbles);
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    // A private plan that failed to parse must never reach a balloon: this is the last door
    // before the screen, so it also checks the old markers, not just the new keys.
    private static bool LooksPrivate(string text) =>
        text.Contains("【心里】") ||
        text.Contains("【对用户说】") ||
        text.Contains("\"thought\"", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("\"bubbles\"", StringComparison.OrdinalIgnoreCase);

    // Markup is kept where it still says something: bold beside figures, or a list.
    private static bool KeepsMarkup(string text)
    {
        // This runs after code fences are removed, so digits inside a fence do not keep bold marks
        // elsewhere.
        if (text.Contains("**") && text.Any(char.IsDigit))
        {
            return true;
        }

        foreach (var line in text.Split('\n'))
        {
            if (ChatMarkup.LooksLikeList(line.Trim()))
            {
                return true;
            }
        }

        return false;
    }

    public static string CleanForBubble(string? raw)
    {
        var text = (raw ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        // Fences and special tokens go first, so their contents never count toward the markup or
        // private checks.
        text = System.Text.RegularExpressions.Regex.Replace(text, "```[\\s\\S]*?```", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<\|.*?\|>", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, "^#{1,6}\\s*", "",
            System.Text.RegularExpressions.RegexOptions.Multiline);

        // Bold and bullet marks are stripped unless the markup is worth keeping.
        if (!KeepsMarkup(text))
        {
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\*\*(.+?)\*\*", "$1");
            text = System.Text.RegularExpressions.Regex.Replace(text, "^\\s*[-*]\\s+", "",
                System.Text.RegularExpressions.RegexOptions.Multiline);
        }

        text = System.Text.RegularExpressions.Regex.Replace(text, "\\n{3,}", "\n\n");
        text = text.Trim();
        // This is checked after every strip, so markup or fences cannot hide a marker from it. Any
        // survivor turns the whole text into an empty string.
        return LooksPrivate(text) ? "" : text;
    }

    /// <summary>
    /// The reply-format rules given to the model, followed by the sticker line.
    /// </summary>
    public static string FormatRule(string locale)
    {
        // Any locale other than "en" and "zh-Hant" gets the simplified Chinese rules.
        var body = I18n.Normalize(locale) switch
        {
            "en" =>
                "# Output format (required)\n" +
                "Reply with JSON only, no other text:\n" +
                "{\"thought\":\"private plan, never shown\",\"bubbles\":[\"first line\",\"second line\"]}\n\n" +
                "In thought, settle four things before writing bubbles: whether this turn is company, help, or " +
                "something already in the notes; which material applies, or none; whether a live lookup is needed " +
                "(if search is allowed, put the figure in bubbles; if not, say it cannot be checked); how long to speak.\n\n" +
                "bubbles:\n" +
                "1. Company: 2 to 4 bubbles. Each one is a short text (a few words). The first is the shortest, " +
                "usually a reaction. Half sentences are allowed. No markdown, no lists, no bold, no action notes " +
                "such as (ears perk). A kaomoji may sit inside one sentence, like hehe (´▽`). One per reply. " +
                "Tone follows this turn: soft when glad, a huff that the next line gives away when only pretending " +
                "to be angry, short and blunt when actually angry. Do not people-please every line. " +
                "If the last replies used one tone, switch.\n" +
                "2. Help (steps, recipes, translation, weather, rates, figures): one bubble is enough. " +
                "That bubble may be longer, may use a numbered list, and may wrap figures in **. " +
                "Do not put actions inside the list.\n" +
                "3. Words inside bubbles follow the language lock. Do not mix languages.\n" +
                "4. An unfamiliar character or word: in thought, write its reading and the usual meaning first. " +
                "The bubbles must say that meaning. She may be unsure. She may not stop at \"I don't know\".",

            "zh-Hant" =>
                "# 輸出格式（必須嚴格遵守）\n" +
                "只用 JSON，不要任何其他文字：\n" +
                "{\"thought\":\"心裡的打算，不顯示\",\"bubbles\":[\"第一句\",\"第二句\"]}\n\n" +
                "thought 不顯示。先在 thought 裡寫完這四件：這句是陪伴、幫忙，還是在用已經讀到的本地內容；用得上的材料，沒有就寫無；要不要查當天的事（可以聯網就先查，把數字寫進 bubbles；不能聯網就寫不能查）；開口的分寸。\n\n" +
                "bubbles：\n" +
                "1. 陪伴：2–4 條。每條 4–22 個字，像在手機上打字。第一條最短，通常是反應。允許半句。不要 markdown、不要列表、不要加粗。不要寫（偷偷看）（搖尾巴）這種動作說明。顏文字寫進同一句台詞裡，比如「嘿嘿(´▽`)」「哼(￣^￣)」，一次一句裡一個。口氣跟著這句：開心就軟，被逗就假裝生氣並且下一句露餡，真被惹到就短、硬、不馬上道歉。不要每句都討好。上一兩句同一口吻，這一句換。\n" +
                "2. 幫忙（菜譜、步驟、翻譯、天氣、匯率、要報的數字）：可以只有 1 條。這條可以更長，可以用編號列表，數字和結論用 ** 包起來。列表裡面不要夾動作。\n" +
                "3. 氣泡裡的字跟使用者同一種語言，不中英夾雜。\n" +
                "4. 生字、生詞、對方問「這是什麼意思」：先在 thought 裡寫讀音和最常見的意思，再寫 bubbles。要把這個意思說出來。可以不確定，不能只說看不懂。",

            _ =>
                "# 输出格式（必须严格遵守）\n" +
                "只用 JSON，不要任何其他文字：\n" +
                "{\"thought\":\"心里的打算，不显示\",\"bubbles\":[\"第一句\",\"第二句\"]}\n\n" +
                "thought 不显示。先在 thought 里写完这四件：这句是陪伴、帮忙，还是在用已经读到的本地内容；用得上的材料，没有就写无；要不要查当天的事（可以联网就先查，把数字写进 bubbles；不能联网就写不能查）；开口的分寸。\n\n" +
                "bubbles：\n" +
                "1. 陪伴：2–4 条。每条 4–22 个字，像在手机上打字。第一条最短，通常是反应。允许半句。不要 markdown、不要列表、不要加粗。不要写（偷偷看）（摇尾巴）这种动作说明。颜文字写进同一句台词里，比如「嘿嘿(´▽`)」「哼(￣^￣)」，一次一句里一个。口气跟着这句：开心就软，被逗就假装生气并且下一句露馅，真被惹到就短、硬、不马上道歉。不要每句都讨好。上一两句同一口吻，这一句换。\n" +
                "2. 帮忙（菜谱、步骤、翻译、天气、汇率、要报的数字）：可以只有 1 条。这条可以更长，可以用编号列表，数字和结论用 ** 包起来。列表里面不要夹动作。\n" +
                "3. 气泡里的字跟用户同一种语言，不中英夹杂。\n" +
                "4. 生字、生词、对方问「这是什么意思」：先在 thought 里写读音和最常见的意思，再写 bubbles。要把这个意思说出来。可以不确定，不能只说看不懂。",
        };

        // The sticker line always follows after one blank line, trimmed, whatever the locale.
        return body + "\n\n" + XiaomanStickers.PromptLine(locale).Trim();
    }
}
