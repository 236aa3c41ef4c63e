using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TaskBoard.Services;

public sealed class LlmService
{
    private const string DeepSeekUrl = "https://api.deepseek.com/v1/chat/completions";
    private const string DefaultModel = "deepseek-v4-flash";
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(45)
    };

    public bool IsConfigured => !string.IsNullOrWhiteSpace(GetApiKey());

    public async Task<string> AskAsync(string systemPrompt, string userPrompt)
    {
        return await AskAsync(systemPrompt, new (string Role, string Content)[] { ("user", userPrompt) });
    }

    // 支持多轮上下文消息
    public async Task<string> AskAsync(string systemPrompt, IEnumerable<(string Role, string Content)> messages)
    {
        var apiKey = GetApiKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return "任务管家还没有配置 DeepSeek API Key。请打开“设置”，填写并保存自己的 DeepSeek API Key。";
        }

        var messageArray = new List<object> { new { role = "system", content = systemPrompt } };
        foreach (var (role, content) in messages)
        {
            messageArray.Add(new { role, content });
        }

        var model = Environment.GetEnvironmentVariable("TASKBOARD_DEEPSEEK_MODEL")
            ?? DefaultModel;

        using var request = new HttpRequestMessage(HttpMethod.Post, DeepSeekUrl);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = new StringContent(JsonSerializer.Serialize(new
        {
            model,
            messages = messageArray,
            temperature = 0.4,
            max_tokens = 1200
        }), Encoding.UTF8, "application/json");

        using var response = await Client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return $"大模型调用失败：{response.StatusCode}";
        }

        using var document = JsonDocument.Parse(body);
        var reply = document.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        return reply ?? "大模型没有返回内容。";
    }

    private static string GetApiKey() => Environment.GetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY");
}
