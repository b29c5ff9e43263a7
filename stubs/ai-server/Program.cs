// Stand-in AI server for local runs and tests: no model behind it.
// It answers OpenAI-style POST .../chat/completions (on any path) on 127.0.0.1:PORT and builds
// each reply from the request itself, in the form its caller asks for, told apart by the system prompt:
// JSON bubbles for a chat turn or nudge, 【】 sections and care lines for a portrait fold, a letter for
// a travel letter, 接：/话： lines for feihua, plain text for the rest.
// A request carrying the builtin $web_search tool gets one tool_calls round first (echoed back by
// the client); the stand-in searches nothing. A plain-text reply to a request with enable_search
// set says it searched and found nothing.
// Usage: dotnet run --project stubs/ai-server -- PORT
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = int.Parse(args[0]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");

while (true)
{
    var ctx = await listener.GetContextAsync();
    // Requests are answered concurrently, and no Authorization header is read, so an empty key
    // works here, while OpenAI's API rejects a request without a valid key.
    _ = Task.Run(() => Server.Handle(ctx));
}

static class Server
{
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static long _ids;

    public static async Task Handle(HttpListenerContext ctx)
    {
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        var req = JsonNode.Parse(body)!;
        // stream is never read, so the answer is always one JSON body, where an OpenAI-style
        // server asked to stream sends server-sent event chunks instead.
        await Write(ctx.Response, Completion(req, req["messages"]!.AsArray()));
    }

    static JsonObject Completion(JsonNode req, JsonArray msgs)
    {
        string Text(JsonNode? m) => m?["content"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var system = Text(msgs.FirstOrDefault(m => m?["role"]?.GetValue<string>() == "system"));
        var user = Text(msgs.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user"));
        var all = string.Join("\n", msgs.Select(Text));

        JsonObject message;
        string finish = "stop";
        var searched = req["enable_search"] is JsonValue es && es.TryGetValue<bool>(out var on) && on;
        var wantsSearch = req["tools"] is JsonArray tools
            && tools.Any(t => t?["function"]?["name"]?.GetValue<string>() == "$web_search");
        // The tool call is made only while no tool message is in the history, so the follow-up
        // request that carries the echoed tool result falls through to a normal reply.
        if (wantsSearch && !msgs.Any(m => m?["role"]?.GetValue<string>() == "tool"))
        {
            var callArgs = JsonSerializer.Serialize(new { query = Reply.Snip(Reply.Flat(user), 60) }, Plain);
            message = new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = "",
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["id"] = "call_stub_" + Interlocked.Increment(ref _ids),
                    ["type"] = "builtin_function",
                    ["function"] = new JsonObject { ["name"] = "$web_search", ["arguments"] = callArgs },
                }),
            };
            finish = "tool_calls";
        }
        else
        {
            message = new JsonObject { ["role"] = "assistant", ["content"] = Reply.Build(system, user, all, searched) };
        }

        // Unlike an OpenAI chat completion, this object carries no usage block with token counts.
        return new JsonObject
        {
            ["id"] = "chatcmpl-stub-" + Interlocked.Increment(ref _ids),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = req["model"]?.GetValue<string>() ?? "stub",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = message,
                ["finish_reason"] = finish,
            }),
        };
    }

    static async Task Write(HttpListenerResponse res, JsonNode json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString(Plain));
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }
}

static class Reply
{
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string[] Titles = ["【这个人是谁】", "【最近在经历】", "【情绪和怎样安慰】", "【关系里的人】", "【还没完的事】", "【已经过去】"];

    public static string Build(string system, string user, string all, bool searched)
    {
        var loc = Locale(system, user);
        // The first match wins, in this order: the bubble JSON rule, the portrait-fold title, a
        // letter instruction, a feihua seed anywhere in the conversation, and then plain text.
        if (system.Contains("\"bubbles\":[", StringComparison.Ordinal)) return Bubbles(system, user, loc);
        if (system.Contains("用户画像整理", StringComparison.Ordinal) && system.Contains(Titles[0], StringComparison.Ordinal)) return Portrait(user);
        if (system.Contains("写一封远方的信", StringComparison.Ordinal) || system.Contains("寫一封遠方的信", StringComparison.Ordinal)
            || system.Contains("writing one letter home from", StringComparison.Ordinal)) return Letter(system, user, loc);
        var seed = Regex.Match(all, "(?:指定字是|The word is )「(.+?)」");
        if (seed.Success) return Feihua(all, seed.Groups[1].Value, loc);
        return PlainText(user, loc, searched);
    }

    // The language lock or bubble rule the caller embeds names the locale; otherwise the script decides.
    static string Locale(string system, string user)
    {
        if (system.Contains("[Language lock]") || system.Contains("# Output format (required)") || system.Contains("[Speak first]")) return "en";
        if (system.Contains("【语言锁定】") || system.Contains("# 输出格式")) return "zh-Hans";
        return (system + user).Any(IsHan) ? "zh-Hans" : "en";
    }

    static string Bubbles(string system, string user, string loc)
    {
        var bubbles = new List<string>();
        var nudge = NudgeTail(system);
        string thought;
        if (nudge != null)
        {
            // Speak-first turns: the cue's own first sentences, turned to face the user.
            var t = loc == "en"
                ? Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(nudge, @"\bYou\b", "Xiaoman"), @"\bThey\b", "You"), @"\bthem\b", "you"), @"\btheir\b", "your")
                : nudge.Replace("你", "小满").Replace("用户", "你").Replace("使用者", "你").Replace("他", "你");
            bubbles.AddRange(Sentences(t).Take(2).Select(s => Snip(s, loc == "en" ? 60 : 22)));
            thought = "stand-in nudge: spoke the cue's first lines";
        }
        else
        {
            var said = Flat(user);
            var echo = loc == "en" ? Ascii(said) : said;
            // For 好！明天见 in Chinese, the 5 characters fit within 10 and no end mark is trimmed, so
            // the bubbles become 好！明天见？ followed by 这句5个字，小满都看完了。
            echo = Snip(echo, loc == "en" ? 30 : 10).TrimEnd('?', '？', '!', '！', '。', '.', '…', '~', '～');
            if (echo.Length > 0) bubbles.Add(echo + (loc == "en" ? "?" : "？"));
            bubbles.Add(loc switch
            {
                "en" => $"Xiaoman read all {said.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length} words of that.",
                _ => $"这句{said.Length}个字，小满都看完了。",
            });
            thought = $"stand-in chat turn: echoed the last user line ({said.Length} chars)";
        }
        return JsonSerializer.Serialize(new { thought, bubbles }, Plain);
    }

    static string? NudgeTail(string system)
    {
        foreach (var marker in new[] { "【此刻你要先开口】", "【此刻你要先開口】", "[Speak first]" })
        {
            var at = system.LastIndexOf(marker, StringComparison.Ordinal);
            if (at < 0) continue;
            var lines = system[at..].Split('\n');
            // The cue is taken as the second line after the marker's own line, and fewer lines
            // give null, which sends the turn down the echo path.
            return lines.Length > 2 ? lines[2].Trim() : null;
        }
        return null;
    }

    // 已有画像 / 新增日记 / 新增对话 from PortraitFold.BuildUserMessage, rewritten into the titled blocks.
    static string Portrait(string user)
    {
        var old = Part(user, "已有画像：\n");
        var journal = Part(user, "新增日记：\n");
        var chat = Part(user, "新增对话：\n");
        var blocks = new Dictionary<string, string>();
        if (old.Trim() != "（无）")
        {
            var marks = Titles.Select(t => (t, i: old.IndexOf(t, StringComparison.Ordinal))).Where(x => x.i >= 0).OrderBy(x => x.i).ToList();
            for (var k = 0; k < marks.Count; k++)
            {
                var from = marks[k].i + marks[k].t.Length;
                var to = k + 1 < marks.Count ? marks[k + 1].i : old.Length;
                blocks[marks[k].t] = old[from..to].Trim();
            }
        }
        var facts = Sentences(journal)
            .Concat(chat.Split('\n').Where(l => l.StartsWith("用户: ", StringComparison.Ordinal)).Select(l => l[4..].Trim()))
            .Where(s => s.Length > 0).Select(s => Snip(s, 60)).ToList();
        var recent = facts.Take(6).Select(f => "- " + f)
            .Concat(blocks.GetValueOrDefault(Titles[1], "").Split('\n').Where(l => l.Trim().Length > 0)).Take(12);
        blocks[Titles[0]] = blocks.GetValueOrDefault(Titles[0]) is { Length: > 0 } who ? who
            : "材料里说过：" + (facts.Count > 0 ? facts[0] : "还很少。");
        blocks[Titles[1]] = string.Join("\n", recent);
        var sb = new StringBuilder();
        foreach (var t in Titles)
            if (blocks.GetValueOrDefault(t) is { Length: > 0 } text) sb.Append(t).Append('\n').Append(text).Append("\n\n");
        var care = Sentences(journal).Take(6).ToList();
        if (care.Count > 0)
        {
            sb.Append("---\n惦记：\n");
            foreach (var c in care) sb.Append("- ").Append(CareKind(c)).Append('｜').Append("小满想起").Append(Snip(c, 30)).Append('\n');
        }
        return sb.ToString().Trim();
    }

    static string CareKind(string s) =>
        Regex.IsMatch(s, "累|难过|伤心|开心|高兴|烦|哭|怕|焦虑|生气|委屈") ? "mood"
        : Regex.IsMatch(s, "妈|爸|朋友|同事|老师|同学|哥|姐|弟|妹|老板") ? "person" : "event";

    static string Part(string text, string header)
    {
        var at = text.IndexOf(header, StringComparison.Ordinal);
        if (at < 0) return "";
        var rest = text[(at + header.Length)..];
        var next = new[] { "\n\n新增日记：\n", "\n\n新增对话：\n" }.Select(h => rest.IndexOf(h, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(rest.Length).Min();
        return rest[..next].Trim();
    }

    // Date, place and address come from TravelLetterAi's cue and system line; the shape is what Validate takes.
    static string Letter(string system, string user, string loc)
    {
        var en = loc == "en";
        var cue = en
            ? Regex.Match(user, @"Today is (\S+?)\. Xiaoman is away at (.+?)\. Write the letter to (.+?)\.")
            : Regex.Match(user, "今天是(.+?)。小[满滿]出[门門]去了(.+?)。[这這]封信是[写寫][给給](.+?)的。");
        var date = cue.Success ? cue.Groups[1].Value : DateTime.Now.ToString("yyyy-MM-dd");
        var place = Snip(cue.Success ? cue.Groups[2].Value : "", en ? 24 : 12);
        var to = Snip(cue.Success ? cue.Groups[3].Value : "", 10);
        var topicMatch = Regex.Match(system, "[这這]趟在[^，。\n]+，([^。\n]+)");
        var topic = topicMatch.Success ? topicMatch.Groups[1].Value : "写" + place + "的事";
        var heard = system.Contains("听说人间") || system.Contains("聽說人間") || system.Contains("I heard that in the human world");
        string[] paras = loc switch
        {
            "en" =>
            [
                $"Dear {to},",
                $"Today is {date}, and Xiaoman is writing to you from {place}. The road was long, but every step of it made her think of home and of you.",
                $"Life at {place} keeps her busy from morning to night. She is saving every small thing she sees, so she can tell you about them one by one when she is back." +
                    (heard ? " She looked for news from the human world today and heard none, so she will not make any up." : ""),
                $"Please eat well, sleep early and rest when you are tired. Xiaoman misses you a lot on {date}.\nYours, Xiaoman",
            ],
            _ =>
            [
                "{称呼}！",
                $"今天是{date}，小满已经到了{place}。这封信是写给{to}的，小满想{topic}，就从落脚的地方说起。路上一直在想{to}现在在做什么，有没有好好吃饭，有没有早点睡。",
                $"{place}的日子过得很慢。这里的人和事，小满每天都要看好久，想{topic}的时候总觉得字不够用。小满把看到的东西都记下来，想等回去的时候一件一件讲给{to}听。" +
                    (heard ? "今天小满也去打听了人间的新鲜事，没有听到什么，就不乱写了。" : "今天没有去打听人间的新闻，信里只写小满自己看到的。"),
                $"出门在外，小满才发现自己很惦记家里。{to}也要照顾好自己，累了就歇一歇，不要硬撑。天冷了记得加衣服，天热了记得多喝水。小满写得很慢，一笔一笔都是想说的话。等小满回来，再陪{to}说很久很久的话。",
                $"{{称呼}}，小满想说：{date}这一天，小满在{place}一直想着{to}，想着回去的路。",
            ],
        };
        return string.Join("\n\n", paras);
    }

    // FeihuaTalk.Cue: 接 a line holding the seed (numbered by how many were used, so it never repeats), 话 one line.
    static string Feihua(string all, string seed, string loc)
    {
        var said = Regex.Match(all, "(?:用户刚说：|The user just said: )(.*?)(?:。已经用过|\\. Already used)");
        var used = Regex.Match(all, "(?:已经用过：|Already used: )(.*?)(?:。若|\\. If|\n|$)");
        // round is the count of used words plus one, so 已经用过：春、花 gives round 3.
        var round = (used.Success ? used.Groups[1].Value.Split(['、', '，', ',', '/', ';', '；'], StringSplitOptions.RemoveEmptyEntries).Length : 0) + 1;
        var line = said.Success ? Flat(said.Groups[1].Value) : "";
        return loc == "en"
            ? $"接：Round {round}, Xiaoman keeps the {seed} and sends the {seed} back.\n话：\"{Snip(Ascii(line), 16)}\"? Xiaoman can top that."
            : $"接：小满第{round}回接{seed}，{seed}字落在心头上。\n话：{Snip(line, 12)}？这句小满也接得住。";
    }

    static string PlainText(string user, string loc, bool searched)
    {
        var lines = user.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l != "（无）").ToList();
        // A transcript (用户: / 角色: lines) is told by what the user said; anything else by its last line.
        var userSaid = lines.Where(l => l.StartsWith("用户: ", StringComparison.Ordinal)).Select(l => l[4..]).ToList();
        var last = userSaid.Count > 0 ? string.Join("；", userSaid) : lines.Count > 0 ? lines[^1] : "";
        var read = loc switch
        {
            "en" => Ascii(last) is { Length: > 0 } a ? "Xiaoman read it: " + Snip(a, 60) : $"Xiaoman read all {user.Length} characters.",
            _ => "小满看到了：" + Snip(last, 40),
        };
        if (!searched) return read;
        return read + loc switch
        {
            "en" => " Searched the web and found nothing.",
            _ => "\n联网搜过了，什么也没搜到。",
        };
    }

    static IEnumerable<string> Sentences(string text) =>
        Regex.Split(text ?? "", @"(?<=[。！？!?.])|\n").Select(s => s.Trim()).Where(s => s.Length > 1);

    public static string Flat(string s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();

    public static string Snip(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    static string Ascii(string s) => Flat(new string(s.Where(c => c < 128).ToArray()));

    static bool IsHan(char c) => c is >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF';
}
