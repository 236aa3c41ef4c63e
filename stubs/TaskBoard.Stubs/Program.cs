// Runs the stand-in for the DeepSeek, OpenAI and weather servers: dotnet run --project stubs/TaskBoard.Stubs -- PORT [WEATHER]
using TaskBoard.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5199;
using var server = new ModelServerStub(port, args.Length > 1 ? args[1] : "晴 +20°C");
Console.WriteLine($"Listening on {server.Url} (POST {server.Url}replies to queue a reply, ?status=500 to queue a status)");
await Task.Delay(Timeout.Infinite);
