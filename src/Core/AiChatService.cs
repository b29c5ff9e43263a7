/*
 * Sends a chat conversation to an OpenAI-compatible server and returns the trimmed reply text.
 * SendAsync turns the messages into plain dictionaries and, only when web search is requested,
 * picks a provider from the URL. Each round it builds a body with BuildPayload, posts it through
 * PostAsync to the URL normalised by BuildEndpoint, and reads choices[0].message. A Kimi
 * tool_calls reply is echoed back by TryAppendToolEcho and the loop posts again, up to
 * MaxToolRounds times. A separate Responses-API path pairs BuildResponsesPayload with
 * ParseResponsesContent. Every request shares one static HttpClient whose proxy sends loopback
 * hosts directly.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ObviZo.Core;

/// <summary>
/// 调用用户自行配置的 OpenAI 兼容接口（/v1/chat/completions）。
/// 自动兼容 DeepSeek / OpenAI / SiliconFlow / Kimi / 千问 等。
/// 联网搜索走厂商原生协议：千问用 enable_search，Kimi 用内置 $web_search 工具；
/// 其它服务器（含 DeepSeek）忽略联网开关。
/// 思考模式为请求体开关（thinking / reasoning_effort）。
/// </summary>
public class AiChatService
{
    /// <summary>
    /// One client for the whole process, so every call shares its connection pool and the proxy
    /// below. The proxy is built once, when this field is initialised.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        Proxy = new LoopbackBypassProxy(),
        UseProxy = true,
    })
    {
        // Each request is limited to 120 seconds. When it expires, the awaited send throws instead
        // of returning.
        Timeout = TimeSpan.FromSeconds(120),
    };

    // 直连本地端点，让用户机上运行的 Ollama / LM Studio / vLLM 不吃系统代理；
    // 外网仍沿用系统代理（无默认代理时与 UseProxy=false 等价）。
    private sealed class LoopbackBypassProxy : IWebProxy
    {
        /// <summary>
        /// The system default proxy is read once, when this object is created. A later change to
        /// HttpClient.DefaultProxy is not seen.
        /// </summary>
        private readonly IWebProxy _inner = HttpClient.DefaultProxy;

        public ICredentials? Credentials
        {
            get => _inner.Credentials;
            set => _inner.Credentials = value;
        }

        /// <summary>
        /// A null result means no proxy, so loopback destinations are connected directly. Every
        /// other host is resolved by the captured default proxy.
        /// </summary>
        public Uri? GetProxy(Uri destination) => IsBypassed(destination) ? null : _inner.GetProxy(destination);

        public bool IsBypassed(Uri host) => host.IsLoopback || _inner.IsBypassed(host);
    }

    /// <summary>
    /// Role is sent verbatim. Only BuildResponsesPayload treats "system" specially.
    /// </summary>
    public record Msg(string Role, string Content);

    /// <summary>
    /// Caps how many POSTs SendAsync makes. If all four end in a tool echo, it throws instead of
    /// looping forever.
    /// </summary>
    private const int MaxToolRounds = 4;

    public static string BuildEndpoint(string serverUrl)
    {
        var u = serverUrl.Trim().TrimEnd('/');
        if (u.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return u;
        if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return u + "/chat/completions";
        return u + "/v1/chat/completions";
    }

    /// <summary>由服务器地址识别供应商：qwen / kimi / deepseek / 其它。</summary>
    public static string DetectProvider(string serverUrl)
    {
        // Substring tests on the lowercased URL run in this order, so the first match wins. Any
        // URL matching none of them yields "".
        var u = serverUrl.ToLowerInvariant();
        if (u.Contains("dashscope")) return "qwen";
        if (u.Contains("moonshot")) return "kimi";
        if (u.Contains("deepseek")) return "deepseek";
        return "";
    }

    /// <summary>服务器是否支持厂商原生联网搜索（千问 / Kimi）。</summary>
    public static bool SupportsServerSearch(string? serverUrl)
    {
        // A null URL is treated as empty, which matches no provider and returns false.
        var p = DetectProvider(serverUrl ?? "");
        return p == "qwen" || p == "kimi";
    }

    public static string BuildResponsesEndpoint(string serverUrl)
    {
        var u = serverUrl.Trim().TrimEnd('/');
        if (u.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            u = u[..^"/chat/completions".Length].TrimEnd('/');
        if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            u = u[..^3].TrimEnd('/');
        return u + "/responses";
    }

    // ============== Responses API（web_search 工具） ==============

    public static Dictionary<string, object> BuildResponsesPayload(
        string model, IEnumerable<Msg> messages, bool forceSearch = false)
    {
        // System messages are pulled out of the sequence and joined into "instructions" with a
        // blank line between them. All other roles stay in "input" in their original order.
        var instructions = new List<string>();
        var input = new List<object>();
        foreach (var m in messages)
        {
            if (m.Role == "system") instructions.Add(m.Content);
            else input.Add(new Dictionary<string, object> { ["role"] = m.Role, ["content"] = m.Content });
        }
        // A blank model name is sent as "default". The web_search tool is always offered.
        var payload = new Dictionary<string, object>
        {
            ["model"] = string.IsNullOrWhiteSpace(model) ? "default" : model.Trim(),
            ["input"] = input,
            ["stream"] = false,
            ["tools"] = new object[] { new Dictionary<string, object> { ["type"] = "web_search" } },
        };
        // tool_choice makes the server call web_search rather than leaving the choice to the
        // model.
        if (forceSearch)
            payload["tool_choice"] = new Dictionary<string, object> { ["type"] = "web_search" };
        if (instructions.Count > 0)
            payload["instructions"] = string.Join("\n\n", instructions);
        return payload;
    }

    /// <summary>
    /// A non-blank top-level output_text string wins. Otherwise, output_text parts of every
    /// "message" item are concatenated with no separator. Null comes back when neither yields
    /// non-blank text.
    /// </summary>
    public static string? ParseResponsesContent(JsonElement root)
    {
        if (root.TryGetProperty("output_text", out var ot) && ot.ValueKind == JsonValueKind.String)
        {
            var s = ot.GetString();
            if (!string.IsNullOrWhiteSpace(s)) return s;
        }
        if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
        {
            var sb = new StringBuilder();
            foreach (var item in output.EnumerateArray())
            {
                // Output items of any type other than "message" are skipped, so only message text
                // is collected.
                if (!item.TryGetProperty("type", out var t) || t.GetString() != "message") continue;
                if (!item.TryGetProperty("content", out var c) || c.ValueKind != JsonValueKind.Array) continue;
                foreach (var part in c.EnumerateArray())
                {
                    if (part.TryGetProperty("type", out var pt) && pt.GetString() == "output_text"
                        && part.TryGetProperty("text", out var pv) && pv.ValueKind == JsonValueKind.String)
                        sb.Append(pv.GetString());
                }
            }
            var text = sb.ToString();
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return null;
    }

    /// <summary>千问 / Kimi 走厂商原生联网协议，其它服务器只发普通对话。</summary>
    public static Dictionary<string, object> BuildPayload(string model, List<object> msgList,
        string provider, bool thinking = false)
    {
        // The payload holds msgList by reference, and SendAsync rebuilds it every round, so
        // messages appended between rounds are sent. The thinking fields are added for any
        // provider. Only "qwen" and "kimi" add search settings; any other provider string gets a
        // plain chat body.
        var payload = new Dictionary<string, object>
        {
            ["model"] = string.IsNullOrWhiteSpace(model) ? "default" : model.Trim(),
            ["messages"] = msgList,
            ["stream"] = false,
        };
        if (thinking)
        {
            payload["thinking"] = new Dictionary<string, object> { ["type"] = "enabled" };
            payload["reasoning_effort"] = "high";
        }
        if (provider == "qwen")
        {
            payload["enable_search"] = true;
        }
        else if (provider == "kimi")
        {
            payload["tools"] = new object[]
            {
                new Dictionary<string, object>
                {
                    ["type"] = "builtin_function",
                    ["function"] = new Dictionary<string, object> { ["name"] = "$web_search" },
                },
            };
        }
        return payload;
    }

    /// <summary>
    /// 协议要求：助理消息带 tool_calls 时，下一条必须紧跟同 id 的 role=tool 消息回传原始 arguments
    /// （echo back 协议——服务端用它重跑 builtin 函数，回传空数组会被拒为格式错误）。
    /// </summary>
    public static bool TryAppendToolEcho(JsonElement assistantMessage, List<object> msgList)
    {
        // Returns false and leaves msgList untouched unless tool_calls is a non-empty array. A
        // missing "function", "id" or "name" throws, and SendAsync reports that as an unparsable
        // response.
        if (!assistantMessage.TryGetProperty("tool_calls", out var tcs)
            || tcs.ValueKind != JsonValueKind.Array || tcs.GetArrayLength() == 0)
            return false;
        // Clone is required because the element belongs to a JsonDocument that SendAsync disposes
        // at the end of the round. msgList is serialised again in the next round, after that
        // disposal.
        msgList.Add(assistantMessage.Clone());
        // Each tool call gets its own tool message carrying the raw arguments string. When the
        // arguments are absent, "{}" is sent, since an empty echo is rejected.
        foreach (var tc in tcs.EnumerateArray())
        {
            var fn = tc.GetProperty("function");
            msgList.Add(new Dictionary<string, object>
            {
                ["role"] = "tool",
                ["tool_call_id"] = tc.GetProperty("id").GetString() ?? "",
                ["name"] = fn.GetProperty("name").GetString() ?? "",
                ["content"] = fn.TryGetProperty("arguments", out var args) ? args.GetString() ?? "{}" : "{}",
            });
        }
        return true;
    }

    public static async Task<string> SendAsync(
        string serverUrl,
        string apiKey,
        string model,
        IEnumerable<Msg> messages,
        bool webSearch = false,
        CancellationToken ct = default,
        bool thinking = false)
    {
        // Both checks throw before any network call, so a disabled build or a missing URL never
        // reaches the server.
        if (!FeatureFlags.AiEnabled)
            throw new InvalidOperationException("试用版不能使用模型聊天。");
        if (string.IsNullOrWhiteSpace(serverUrl))
            throw new InvalidOperationException("尚未配置服务器地址，请先在「设置 → 聊天」中填写。");

        // Provider-specific search is only considered when webSearch is true. DeepSeek is then
        // cleared to "", so it gets plain chat while thinking is still passed through.
        var provider = webSearch ? DetectProvider(serverUrl) : "";
        // DeepSeek 不走联网协议，按普通对话发送（思考开关照常下发）。
        if (provider == "deepseek")
            provider = "";

        // The list is built once and grows across rounds as tool echoes are appended.
        var msgList = messages.Select(m => (object)new Dictionary<string, object>
        {
            ["role"] = m.Role,
            ["content"] = m.Content
        }).ToList();

        for (int round = 0; round < MaxToolRounds; round++)
        {
            var payload = BuildPayload(model, msgList, provider, thinking);
            var body = await PostAsync(BuildEndpoint(serverUrl), apiKey, payload, ct);

            string? content;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // A missing or empty "choices", or a missing "message", throws here. The catch
                // below turns that into a parse error.
                var choice = doc.RootElement.GetProperty("choices")[0];
                var message = choice.GetProperty("message");
                var finishReason = choice.TryGetProperty("finish_reason", out var fr) ? fr.GetString() : null;

                // Only a Kimi reply whose finish_reason is "tool_calls" and that actually carries
                // tool calls loops again. Anything else falls through and is read as a final
                // answer.
                if (provider == "kimi" && finishReason == "tool_calls"
                    && TryAppendToolEcho(message, msgList))
                    continue;

                // Content that is JSON null, or any other non-string, becomes null. It is then
                // rejected as an empty reply.
                content = message.GetProperty("content").ValueKind == JsonValueKind.String
                    ? message.GetProperty("content").GetString()
                    : null;
            }
            catch (Exception)
            {
                // At most the first 300 characters of the body go into the message, to keep it
                // short.
                var snippet = body.Length > 300 ? body[..300] : body;
                throw new InvalidOperationException("无法解析服务器响应（需要 OpenAI 兼容格式）: " + snippet);
            }

            if (string.IsNullOrWhiteSpace(content))
                throw new InvalidOperationException("服务器返回了空回复。");
            return content.Trim();
        }

        // Reached only when every round ended in a Kimi tool echo.
        throw new InvalidOperationException("联网搜索的工具调用轮数过多，已中止。");
    }

    /// <summary>走 Responses 接口（web_search 工具）。</summary>
    private static async Task<string> SendViaResponsesAsync(
        string serverUrl, string apiKey, string model,
        IEnumerable<Msg> messages, bool forceSearch, CancellationToken ct)
    {
        // Makes a single request with no tool loop, using the same parse, empty-check and trim
        // rules as SendAsync.
        var payload = BuildResponsesPayload(model, messages, forceSearch);
        var body = await PostAsync(BuildResponsesEndpoint(serverUrl), apiKey, payload, ct);
        string? content;
        try
        {
            using var doc = JsonDocument.Parse(body);
            content = ParseResponsesContent(doc.RootElement);
        }
        catch (Exception)
        {
            var snippet = body.Length > 300 ? body[..300] : body;
            throw new InvalidOperationException("无法解析 Responses 接口的响应: " + snippet);
        }
        if (string.IsNullOrWhiteSpace(content))
            throw new InvalidOperationException("服务器返回了空回复。");
        return content.Trim();
    }

    /// <summary>
    /// Serialises the payload to JSON, where a cloned JsonElement is written as its own JSON. A
    /// bearer header is added only for a non-blank key, so local servers without keys work. The
    /// body is read before the status check, so a failure message can include up to 300 characters
    /// of the server's error text. The exception message carries the numeric status code.
    /// </summary>
    private static async Task<string> PostAsync(string endpoint, string apiKey,
        Dictionary<string, object> payload, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrWhiteSpace(apiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());

        using var resp = await Http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var snippet = body.Length > 300 ? body[..300] : body;
            throw new HttpRequestException($"服务器返回 {(int)resp.StatusCode}: {snippet}");
        }
        return body;
    }
}
