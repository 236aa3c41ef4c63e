// Stand-in for the servers the app calls and that can't be reached here: DeepSeek's chat completions,
// OpenAI's responses API and the wttr.in weather line. It is not a model: it answers with the reply its
// caller queued, or echoes the last user message it received.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaskBoard.Stubs;

public sealed class ModelServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<(int Status, string Reply)> _queue = new();
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly string _weather;

    /// <summary>Base address, ending in a slash.</summary>
    public string Url { get; }

    /// <summary>Bodies of the model requests received, oldest first.</summary>
    public IReadOnlyList<string> Requests => _requests.ToArray();

    public ModelServerStub(int port, string weather)
    {
        _weather = weather;
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The next model request is answered with this text.</summary>
    public void EnqueueReply(string reply) => _queue.Enqueue((200, reply));

    /// <summary>The next model request is answered with this HTTP status.</summary>
    public void EnqueueStatus(int status) => _queue.Enqueue((status, ""));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try { await HandleAsync(context); }
            catch (Exception ex) { await WriteAsync(context.Response, 500, ex.Message); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();

        if (request.HttpMethod == "GET")
        {
            await WriteAsync(context.Response, 200, _weather);
            return;
        }
        if (path.EndsWith("/replies"))
        {
            if (int.TryParse(request.QueryString["status"], out var status)) EnqueueStatus(status);
            else EnqueueReply(body);
            await WriteAsync(context.Response, 204, "");
            return;
        }
        var chat = path.EndsWith("/chat/completions");
        if (!chat && !path.EndsWith("/responses"))
        {
            await WriteAsync(context.Response, 404, "");
            return;
        }
        if (request.Headers["Authorization"]?.StartsWith("Bearer ") != true)
        {
            await WriteAsync(context.Response, 401, """{"error":{"message":"missing bearer token"}}""");
            return;
        }

        _requests.Enqueue(body);
        var (code, reply) = _queue.TryDequeue(out var queued) ? queued : (200, LastUserMessage(body));
        if (code != 200)
        {
            await WriteAsync(context.Response, code, """{"error":{"message":"queued status"}}""");
            return;
        }
        var answer = chat
            ? new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply } }) }
            : new JsonObject
            {
                ["output"] = new JsonArray(new JsonObject
                {
                    ["type"] = "message",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = reply })
                })
            };
        await WriteAsync(context.Response, 200, answer.ToJsonString());
    }

    /// <summary>The content of the last user message (chat completions), or the input (responses).</summary>
    private static string LastUserMessage(string body)
    {
        var root = JsonNode.Parse(body);
        var user = root?["messages"]?.AsArray().LastOrDefault(message => (string?)message?["role"] == "user");
        return (string?)user?["content"] ?? (string?)root?["input"] ?? "";
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, string text)
    {
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = text.StartsWith('{') ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
        if (bytes.Length > 0) await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
