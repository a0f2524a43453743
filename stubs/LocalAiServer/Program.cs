// Plain stand-in for the Local AI server add-on (local-ai-server.exe): takes the options LocalServerClient
// passes, listens on the given loopback host and port only, checks the bearer token from LOCAL_AI_API_KEY,
// answers GET /health and POST /v1/chat/completions with the last user message as the reply.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

string? model = Option("-m");
if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine("local-ai-server: model file not found: " + model);
    return 1;
}

string token = Environment.GetEnvironmentVariable("LOCAL_AI_API_KEY") ?? "";
if (token.Length == 0)
{
    Console.Error.WriteLine("local-ai-server: LOCAL_AI_API_KEY is not set");
    return 1;
}

using HttpListener listener = new();
listener.Prefixes.Add($"http://{Option("--host") ?? "127.0.0.1"}:{Option("--port") ?? "8080"}/");
listener.Start();
Console.WriteLine("local-ai-server: listening on " + listener.Prefixes.First());

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    using HttpListenerResponse response = context.Response;
    string reply;
    if (request.Headers["Authorization"] != "Bearer " + token)
    {
        response.StatusCode = 401;
        reply = """{"error":"unauthorized"}""";
    }
    else if (request.HttpMethod == "GET" && request.Url?.AbsolutePath == "/health")
    {
        reply = """{"status":"ok"}""";
    }
    else if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/v1/chat/completions")
    {
        try
        {
            JsonNode body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())!;
            string content = body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!.GetValue<string>();
            reply = new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content } })
            }.ToJsonString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            response.StatusCode = 400;
            reply = JsonSerializer.Serialize(new { error = ex.Message });
        }
    }
    else
    {
        response.StatusCode = 404;
        reply = """{"error":"not found"}""";
    }

    byte[] bytes = Encoding.UTF8.GetBytes(reply);
    // One request per connection: a kept-alive HttpListener connection was seen to drop the next request under load.
    response.KeepAlive = false;
    response.ContentType = "application/json";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes);
}
