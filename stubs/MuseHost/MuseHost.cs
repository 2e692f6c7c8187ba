/*
 * Stand-in for the generator host whose mailbox MuseMailbox (src/MuseMailbox.cs) reads; the real
 * host program can't be had here. Started with the path of the host's config.json, it listens on
 * 127.0.0.1 at ports.stage and serves one mailbox at extensions/{id}/data for every enabled
 * extension id: GET answers {"items":[{"dir","body"}…]} in arrival order, and POST appends one
 * {"dir","body"} message. Both need "Authorization: Bearer <token>" (else 401) and a known id
 * (else 404). For the self-checks that drive it (MuseFixture in src/Shelf.OpenAndBatch.cs) it also takes
 * POST fixture with the same envelope to queue a request without the token, answers
 * GET fixture/{request_id} with the body of the newest reply to that request (404 when none),
 * and fails the first reply to request id "convert" with 503.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class MuseHost : IDisposable
{
    readonly HttpListener listener = new();
    readonly string token;
    readonly HashSet<string> ids;
    readonly List<JsonObject> messages = new();
    bool convertFailed;

    MuseHost(int port, string token, HashSet<string> ids)
    {
        this.token = token;
        this.ids = ids;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static MuseHost Start(string configFile)
    {
        var config = JsonNode.Parse(File.ReadAllText(configFile)) ?? throw new InvalidDataException("config.json is empty");
        var ids = (config["extensions"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>()
            .Where(x => x["enabled"] is JsonValue enabled && enabled.TryGetValue(out bool on) && on)
            .Select(x => x["id"]?.GetValue<string>()).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var host = new MuseHost(config["ports"]!["stage"]!.GetValue<int>(), config["token"]!.GetValue<string>(), ids);
        host.listener.Start();
        _ = host.Serve();
        return host;
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    void Handle(HttpListenerContext context)
    {
        // Close() ends the response and keeps the connection for the next request; disposing the
        // response would force the connection closed.
        try { Respond(context); }
        finally { context.Response.Close(); }
    }

    void Respond(HttpListenerContext context)
    {
        var response = context.Response;
        string input;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) input = reader.ReadToEnd();
        int code; string? body;
        lock (messages)
            (code, body) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath.Trim('/').Split('/'),
                context.Request.Headers["Authorization"], input);
        response.StatusCode = code;
        if (body is null) return;
        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(bytes);
    }

    (int Code, string? Body) Answer(string method, string[] path, string? authorization, string input)
    {
        if (path is ["fixture"] && method == "POST") return Add(input);
        if (path is ["fixture", var requestId] && method == "GET")
        {
            var reply = messages.Where(m => (string?)m["dir"] == "out").Select(m => (string)m["body"]!)
                .LastOrDefault(b => RequestId(b) == requestId);
            return reply is null ? (404, null) : (200, reply);
        }
        if (path is not ["extensions", var id, "data"]) return (404, null);
        if (authorization != "Bearer " + token) return (401, null);
        if (!ids.Contains(id)) return (404, null);
        if (method == "GET")
            return (200, new JsonObject { ["items"] = new JsonArray(messages.Select(m => (JsonNode)m.DeepClone()).ToArray()) }.ToJsonString());
        return method == "POST" ? Add(input) : (405, null);
    }

    /// <summary>
    /// Appends a {"dir":"in"|"out","body":string} message; anything else is a bad request.
    /// </summary>
    (int, string?) Add(string input)
    {
        JsonObject? message;
        try { message = JsonNode.Parse(input) as JsonObject; }
        catch (JsonException) { return (400, null); }
        if (message?["dir"] is not JsonValue dir || !dir.TryGetValue(out string? direction) || direction is not ("in" or "out")
            || message["body"] is not JsonValue text || !text.TryGetValue(out string? body)) return (400, null);
        if (direction == "out" && RequestId(body) == "convert" && !convertFailed)
        {
            convertFailed = true;
            return (503, null);
        }
        messages.Add(new JsonObject { ["dir"] = direction, ["body"] = body });
        return (200, null);
    }

    static string? RequestId(string body)
    {
        try { return JsonNode.Parse(body) is JsonObject o && o["request_id"] is JsonValue v && v.TryGetValue(out string? id) ? id : null; }
        catch (JsonException) { return null; }
    }

    public void Dispose() => listener.Close();

    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/MuseHost -- path/to/config.json");
            Environment.Exit(2);
        }
        using var host = Start(args[0]);
        Console.WriteLine("MuseHost: serving " + string.Join(", ", host.listener.Prefixes) + " for " + string.Join(", ", host.ids) + "; Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
