using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TaskBoard.Services;

/// <summary>
/// DeepSeek 聊天服务
/// 文档：https://api-docs.deepseek.com/zh-cn/
/// </summary>
public sealed class LlmService
{
    /// <summary>
    /// One client is shared by every call. A request that runs past 45 seconds throws to the caller
    /// instead of returning one of the message strings below.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(45)
    };

    private const string DeepSeekUrl = "https://api.deepseek.com/v1/chat/completions";
    private const string DefaultModel = "deepseek-v4-flash";

    public bool IsConfigured => !string.IsNullOrWhiteSpace(GetApiKey());

    public async Task<string> AskAsync(string systemPrompt, string userPrompt)
    {
        return await AskAsync(systemPrompt, [("user", userPrompt)]);
    }

    public async Task<string> AskAsync(string systemPrompt, IEnumerable<(string Role, string Content)> messages)
    {
        var apiKey = GetApiKey();
        // A missing key comes back as ordinary text, the same way a model reply does, so callers
        // cannot tell the two apart by type.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return "任务管家还没有配置 DeepSeek API Key。请打开“设置”，填写并保存自己的 DeepSeek API Key。";
        }

            var allMessages = new List<object>
            {
                new { role = "system", content = systemPrompt }
            };
            foreach (var (chatRole, chatContent) in messages)
            {
                allMessages.Add(new { role = chatRole, content = chatContent });
            }

            // The URL and model overrides are read on every call, so changing them takes effect
            // without a restart.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                Environment.GetEnvironmentVariable("TASKBOARD_DEEPSEEK_URL") ?? DeepSeekUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            request.Content = new StringContent(JsonSerializer.Serialize(new
                {
                    model = Environment.GetEnvironmentVariable("TASKBOARD_DEEPSEEK_MODEL") ?? DefaultModel,
                    messages = allMessages,
                    temperature = 0.4,
                    max_tokens = 1200
                }),
                Encoding.UTF8,
                "application/json");

        using var response = await Client.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        // Only the status name is returned. The response body is read but dropped.
        if (!response.IsSuccessStatusCode)
        {
            return $"大模型调用失败：{response.StatusCode}";
        }

        // Only the first choice is used. A reply without choices, message or content throws here,
        // while a null content gets the fallback text.
        using var document = JsonDocument.Parse(raw);
        return document.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString()
            ?? "大模型没有返回内容。";
    }

    /// <summary>
    /// The process-level value wins over the user-level one. SaveApiKey writes both, so a key saved
    /// in this session is seen at once.
    /// </summary>
    private static string? GetApiKey() =>
        Environment.GetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY")
        ?? Environment.GetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", EnvironmentVariableTarget.User);
}
