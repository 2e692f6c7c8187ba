/*
 * Reads the host's config to find exactly one enabled launch registration for this executable,
 * then builds an HTTP client for the configured loopback port and bearer token. Receive fetches
 * the whole mailbox and collects the request ids that already have an outgoing reply. It then
 * walks the incoming messages from the end of the list and returns the first valid, unanswered
 * request, or, when a set is passed, only gathers write request ids. Reply serializes a result and
 * posts it as an outgoing message, swapping an oversized body for a bare status. Instances come
 * only from FromConfig, and Dispose releases the client.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed class MuseMailbox : IDisposable
{
    /// <summary>
    /// Request ids allow 1 to 80 letters, digits, underscores or hyphens, while registration ids at
    /// FromConfig are held to 64.
    /// </summary>
    static readonly Regex RequestId = new(@"\A[A-Za-z0-9_-]{1,80}\z");
    static readonly System.Text.Json.JsonSerializerOptions ReplyOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    readonly HttpClient client;
    readonly string endpoint;

    MuseMailbox(int port, string id, string token)
    {
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // The id has already passed the pattern check in FromConfig, so it is joined into the path
        // without escaping.
        endpoint = "extensions/" + id + "/data";
    }

    /// <summary>
    /// Returns the value only when j is an object and the key holds a JSON string; numbers, nulls
    /// and missing keys all give null.
    /// </summary>
    static string? Str(JsonNode? j, string key) => j is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Relative paths are rejected before normalizing, so a bare "LocalImageShelf.exe" cannot match
    /// by resolving against the current directory. The comparison ignores case.
    /// </summary>
    static bool Match(string? candidate, string exe)
        => !string.IsNullOrEmpty(candidate) && Path.IsPathFullyQualified(candidate)
           && string.Equals(Path.GetFullPath(candidate), exe, StringComparison.OrdinalIgnoreCase);

    public static MuseMailbox FromConfig(string configFile)
    {
        using FileStream stream = File.OpenRead(configFile);
        if (stream.Length > 2_000_000)
            throw new IOException("ミューズの設定ファイルを確認してください。");
        JsonNode? root = JsonNode.Parse(stream);
        string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "LocalImageShelf.exe"));
        var exts = (root?["extensions"] as JsonArray)
            ?? throw new IOException("ミューズの拡張機能にこの画像棚を登録してください。");
        // An entry counts only if "enabled" is boolean true. If it has a "paths" array, some item
        // must have "launch" true and a path equal to exe. Otherwise its "place" string is
        // compared. A "paths" array with no matching item rejects the entry even when "place"
        // would match.
        JsonObject[] matches = exts.OfType<JsonObject>().Where(x => x["enabled"] is JsonValue ev && ev.TryGetValue(out bool en) && en
            && (x["paths"] is JsonArray ap
                ? ap.OfType<JsonObject>().Any(k => k["launch"] is JsonValue lv && lv.TryGetValue(out bool l) && l && Match(Str(k, "path"), exe))
                : Match(Str(x, "place"), exe))).ToArray();
        // Zero matches and several matches both fail, so duplicate registrations are refused
        // rather than one being picked.
        if (matches.Length != 1)
            throw new IOException("ミューズで、この場所の画像棚を起動用の拡張として1件登録してください。");

        string? id = Str(matches[0], "id");
        string? token = Str(root, "token");
        // The port must be an integer from 1024 to 65535, and a token with any whitespace rejects
        // the config.
        if (id is null || !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,64}\z")
            || string.IsNullOrWhiteSpace(token) || token.Length > 512 || token.Any(char.IsWhiteSpace)
            || root?["ports"]?["stage"] is not JsonValue pv || !pv.TryGetValue(out int port) || port is < 1024 or > 65535)
            throw new IOException("ミューズの設定を読み取れませんでした。");
        return new MuseMailbox(port, id, token);
    }

    public static bool IsBatch(string type) => type is "convert_checked" or "convert_checked_recycle" or "trash_checked";
    static bool IsWrite(string type) => IsBatch(type) || type is "rename_image" or "move_image" or "trash_image" or "mark_image";

    /// <summary>
    /// Maps each accepted request type to its reply type; null marks a type that Receive ignores
    /// and that SerializeReply refuses.
    /// </summary>
    static string? ResultType(string? type) => type switch
    {
        "open_image" => "image_result", "list_images" => "list_result",
        "move_image" or "mark_image" or "trash_image" or "rename_image"
            or "convert_checked" or "convert_checked_recycle" or "trash_checked" => "organization_result",
        _ => null
    };

    /// <summary>
    /// Out-of-range values are clamped into 0..max rather than rejected. For example, a limit of -5
    /// becomes 0, which Receive then raises to 1.
    /// </summary>
    static int Int(JsonNode? j, string key, int fallback, int max)
        => j is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out int value)
            ? Math.Clamp(value, 0, max) : fallback;

    public async Task<Request?> Receive(ISet<string>? skip = null, ISet<string>? existingWrites = null)
    {
        using HttpResponseMessage response = await client.GetAsync(endpoint);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"ミューズの受信箱を開けません (HTTP {(int)response.StatusCode})。");

        await using Stream body = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(body);
        // The buffer is one char longer than the 4,200,000 allowed. Filling it completely means
        // the body was at least that long, so the body is rejected instead of being parsed
        // truncated.
        var chars = new char[4_200_001];
        int len = await reader.ReadBlockAsync(chars);
        if (len == chars.Length) throw new IOException("受信箱の内容が大きすぎます。");
        var items = JsonNode.Parse(new string(chars, 0, len))?["items"] as JsonArray
            ?? throw new IOException("受信箱の形式が不明です。");

        // First pass: ids that already carry a reply of a known result type, so each request is
        // answered at most once.
        var answered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in items.OfType<JsonObject>())
        {
            if (Str(m, "dir") != "out") continue;
            var p = ParseMessage(Str(m, "body"));
            if (Str(p, "type") is "image_result" or "list_result" or "organization_result"
                && Str(p, "request_id") is { } replyId && RequestId.IsMatch(replyId))
                answered.Add(replyId);
        }

        foreach (var m in items.OfType<JsonObject>().Reverse())
        {
            if (Str(m, "dir") != "in") continue;
            var p = ParseMessage(Str(m, "body"));
            string? id = Str(p, "request_id");
            string? file = Str(p, "file");
            string? type = Str(p, "type");
            // Batch types must have no "file" key, list_images needs no file, and every other type
            // needs a non-blank file.
            if (ResultType(type) is null || id is null || !RequestId.IsMatch(id) || answered.Contains(id)
                || skip?.Contains(id) == true
                || !(IsBatch(type!) ? p is JsonObject o && !o.ContainsKey("file")
                    : type == "list_images" || !string.IsNullOrWhiteSpace(file)))
                continue;
            // With existingWrites given, nothing is returned; qualifying write ids are added and
            // the loop runs to the end, giving null.
            if (existingWrites is not null)
            {
                if (IsWrite(type!)) existingWrites.Add(id);
                continue;
            }
            // Marked defaults to true, and a "checked" key that is present but not a boolean drops
            // the request.
            bool marked = true;
            if (type == "mark_image" && p is JsonObject mo && mo.ContainsKey("checked"))
                if (mo["checked"] is not JsonValue flag || !flag.TryGetValue(out marked)) continue;
            // Offset has no upper bound other than int.MaxValue; Limit defaults to 20, is capped
            // at 100, and a 0 becomes 1.
            return new Request(id, file ?? string.Empty)
            {
                Type = type!, Marked = marked,
                NewName = Str(p, "new_name"), Destination = Str(p, "destination"),
                Offset = Int(p, "offset", 0, int.MaxValue), Limit = Math.Max(1, Int(p, "limit", 20, 100))
            };
        }
        return null;
    }

    static JsonNode? ParseMessage(string? s)
    {
        // Bodies over 8000 chars or malformed JSON yield null, so that message is skipped rather
        // than failing the whole poll.
        try { return s is not null && s.Length <= 8000 ? JsonNode.Parse(s) : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static string SerializeReply(Request req, string result, object? data)
    {
        string replyType = ResultType(req.Type) ?? throw new ArgumentException("Unknown mailbox request type.");
        // When data is null, the data property is left out entirely rather than serialized as
        // null.
        return data is null
            ? System.Text.Json.JsonSerializer.Serialize(new { type = replyType, request_id = req.Id, status = result }, ReplyOptions)
            : System.Text.Json.JsonSerializer.Serialize(new { type = replyType, request_id = req.Id, status = result, data }, ReplyOptions);
    }

    public static bool FitsReply(Request req, string result, object? data)
        => System.Text.Encoding.UTF8.GetByteCount(SerializeReply(req, result, data)) <= 8000;

    public async Task Reply(Request req, string result, object? data = null)
    {
        var body = SerializeReply(req, result, data);
        // The limit counts UTF-8 bytes, and the relaxed encoder leaves non-ASCII text unescaped,
        // so a CJK character costs up to 3 bytes.
        if (System.Text.Encoding.UTF8.GetByteCount(body) > 8000)
            body = SerializeReply(req, "response_too_large", null);
        // The reply is nested as a JSON string inside the packet, matching the string "body" field
        // that Receive reads back with Str.
        using var packet = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { dir = "out", body }),
            System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await client.PostAsync(endpoint, packet);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"ミューズに結果を返せませんでした (HTTP {(int)response.StatusCode})。");
    }

    public void Dispose() => client.Dispose();

    /// <summary>
    /// Omitted init properties keep these defaults, and File is empty for list and batch requests.
    /// </summary>
    public sealed record Request(string Id, string File)
    {
        public string Type { get; init; } = "open_image";
        public string? NewName { get; init; }
        public string? Destination { get; init; }
        public bool Marked { get; init; } = true;
        public int Offset { get; init; }
        public int Limit { get; init; } = 20;
    }
}
