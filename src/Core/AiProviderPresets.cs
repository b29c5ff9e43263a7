namespace ObviZo.Core;

/// <summary>设置页一键帮填的厂商预设（用户仍可手动改）。</summary>
public static class AiProviderPresets
{
    /// <summary>
    /// Url values must keep the dashscope and moonshot hosts so that DetectProvider can recognise
    /// them.
    /// </summary>
    public readonly record struct Preset(string Name, string Url, string Model);

    /// <summary>
    /// Urls are given with or without /v1, or as a full chat endpoint; BuildEndpoint normalises all three.
    /// </summary>
    public static readonly Preset[] All =
    {
        new("DeepSeek", "https://api.deepseek.com", "deepseek-flash"),
        // 阿里云百炼 DashScope — 大陆控制台的 OpenAI 兼容端点
        new("通义千问", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-plus"),
        new("Kimi", "https://api.moonshot.cn/v1", "kimi-latest"),
        new("OpenAI", "https://api.openai.com/v1", "gpt-4o-mini"),
        new("OpenRouter", "https://openrouter.ai/api/v1", "openai/gpt-4o-mini"),
        // 硅基流动 SiliconFlow — 国内 OpenAI 兼容推理平台
        new("硅基流动", "https://api.siliconflow.cn/v1", "deepseek-ai/DeepSeek-V3"),
        new("智谱 GLM", "https://open.bigmodel.cn/api/paas/v4/chat/completions", "glm-4-flash"),
        // Google Gemini 的 OpenAI 兼容端点
        new("Gemini", "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions", "gemini-2.0-flash"),
        new("Groq", "https://api.groq.com/openai/v1", "llama-3.3-70b-versatile"),
        new("Ollama", "http://localhost:11434/v1", "llama3.1"),
    };
}
