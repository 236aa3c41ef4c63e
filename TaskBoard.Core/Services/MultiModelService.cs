/*
 * Sends one request to a named model provider and returns the reply text. A static table maps a
 * case-insensitive provider id to its display name, key variable, endpoint, default model and
 * whether requests may be sent. GetProviderStatuses and AskAsync both read that table. SaveApiKey
 * writes the variable that GetKey reads, so a saved key is picked up by the next AskAsync.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>
/// 圆桌：用户显式调用的一次模型请求。
/// 密钥从环境变量读取；目前只有兼容 OpenAI 接口的服务商可用，请求体不携带工具。
/// </summary>
public sealed class MultiModelService
{
    /// <summary>
    /// One client is shared by every call. A request running past 60 seconds throws a timeout
    /// exception, which AskAsync lets through to its caller.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(60) };
    private sealed record ProviderDefinition(string Name, string EnvironmentVariable, string Endpoint, string DefaultModel, bool OpenAiCompatible);

    /// <summary>
    /// Entries flagged false have an empty endpoint and are rejected by AskAsync before a request
    /// is built. They still appear in the status list, with Available set to false.
    /// </summary>
    private static readonly Dictionary<string, ProviderDefinition> Providers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["deepseek"] = new("DeepSeek", "TASKBOARD_DEEPSEEK_API_KEY", "https://api.deepseek.com/v1/chat/completions", "deepseek-v4-flash", true),
        ["openai"] = new("OpenAI", "TASKBOARD_OPENAI_API_KEY", "https://api.openai.com/v1/responses", "gpt-5.6-terra", true),
        ["claude"] = new("Claude", "TASKBOARD_CLAUDE_API_KEY", "", "claude-sonnet", false),
        ["gemini"] = new("Gemini", "TASKBOARD_GEMINI_API_KEY", "", "gemini-pro", false)
    };

    public IReadOnlyList<ModelProviderStatus> GetProviderStatuses() => Providers
        .Select(item => new ModelProviderStatus
        {
            Id = item.Key,
            Name = item.Value.Name,
            Configured = !string.IsNullOrWhiteSpace(GetKey(item.Value.EnvironmentVariable)),
            Available = item.Value.OpenAiCompatible,
            DefaultModel = item.Value.DefaultModel
        }).ToList();

    public void SaveApiKey(string provider, string key)
    {
        if (!Providers.TryGetValue(provider, out var definition))
            throw new InvalidOperationException("不支持的模型服务商。");
        // A blank key becomes null, and setting a variable to null removes it, so saving an empty
        // value clears the key in both the process and user scopes.
        var normalized = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        Environment.SetEnvironmentVariable(definition.EnvironmentVariable, normalized);
        Environment.SetEnvironmentVariable(definition.EnvironmentVariable, normalized, EnvironmentVariableTarget.User);
    }

    public async Task<string> AskAsync(string provider, string model, string systemPrompt, string userPrompt)
    {
        if (!Providers.TryGetValue(provider, out var definition)) throw new InvalidOperationException("未识别的模型服务商。");
        if (!definition.OpenAiCompatible) throw new InvalidOperationException($"{definition.Name} 适配器已预留，正式接口将在后续版本启用。");
        var key = GetKey(definition.EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException($"请先在设置中配置 {definition.Name} API Key。");

        // A variable named from the upper-cased id overrides the table's endpoint when it is set;
        // for "deepseek" that is TASKBOARD_DEEPSEEK_URL.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            Environment.GetEnvironmentVariable($"TASKBOARD_{provider.ToUpperInvariant()}_URL") ?? definition.Endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        var actualModel = string.IsNullOrWhiteSpace(model) ? definition.DefaultModel : model;
        // The provider keyed openai gets instructions and input fields with tools turned off.
        // Every other provider gets a messages array with one system entry and one user entry.
        // Both shapes cap the reply at 1000 tokens.
        var body = provider.Equals("openai", StringComparison.OrdinalIgnoreCase)
            ? (object)new
            {
                model = actualModel,
                instructions = systemPrompt,
                input = userPrompt,
                store = false,
                tool_choice = new { type = "none" },
                reasoning = new { effort = "low" },
                max_output_tokens = 1000
            }
            : new
            {
                model = actualModel,
                messages = new object[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userPrompt } },
                temperature = 0.35,
                max_tokens = 1000
            };
        request.Content = new StringContent(JsonSerializer.Serialize(body),
            Encoding.UTF8, "application/json");
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The body is read before this check but left out of the error, so callers see only the
        // provider name and the numeric status.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{definition.Name} 调用失败（{(int)response.StatusCode}）。");
        using var document = JsonDocument.Parse(text);
        if (provider.Equals("openai", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the first non-blank text of type output_text inside output items of type
            // message and trims it. If there is none, the result is null and the next line throws.
            var output = document.RootElement.GetProperty("output")
                .EnumerateArray()
                .Where(item => item.TryGetProperty("type", out var type) && type.GetString() == "message")
                .SelectMany(item => item.GetProperty("content").EnumerateArray())
                .Where(item => item.TryGetProperty("type", out var type) && type.GetString() == "output_text")
                .Select(item => item.GetProperty("text").GetString())
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))?.Trim();
            return output ?? throw new InvalidOperationException("OpenAI 没有返回文本内容。");
        }
        var content = document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()?.Trim();
        return content ?? throw new InvalidOperationException("模型没有返回内容。");
    }

    /// <summary>
    /// The process copy is checked before the user copy. If neither is set the result is null,
    /// which counts as not configured.
    /// </summary>
    private static string GetKey(string name) => Environment.GetEnvironmentVariable(name)
        ?? Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
}
