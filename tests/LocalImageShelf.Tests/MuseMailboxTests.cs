// The generator mailbox against the stand-in host in stubs/MuseHost, on a free loopback port.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public class MuseMailboxTests
{
    /// <summary>
    /// Points at the program's executable in the test output folder, so a registration whose path
    /// is exactly this file counts as this program and any other path does not.
    /// </summary>
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "LocalImageShelf.exe");

    /// <summary>
    /// Builds one extension entry in the config's "extensions" array, with a single path that is
    /// marked for launch.
    /// </summary>
    static JsonObject Launch(string id, bool enabled, string path) =>
        new() { ["id"] = id, ["enabled"] = enabled, ["paths"] = new JsonArray(new JsonObject { ["path"] = path, ["launch"] = true }) };

    /// <summary>
    /// Binds port 0 on loopback so the OS picks a free port, reads that port back and stops the
    /// listener before the host uses it. It then writes a config with the shared bearer token and
    /// that port under "stage".
    /// </summary>
    static (string Config, int Port) Config(params JsonObject[] extensions)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var config = Path.Combine(Fixtures.Folder(), "config.json");
        File.WriteAllText(config, new JsonObject
        {
            ["token"] = "fixture-token", ["ports"] = new JsonObject { ["stage"] = port }, ["extensions"] = new JsonArray(extensions)
        }.ToJsonString());
        return (config, port);
    }

    [Fact]
    public void FromConfigTakesExactlyOneMatchingRegistration()
    {
        // Exactly one enabled entry whose path is this executable: the disabled one and the one in
        // another folder are ignored, so this call must not throw, and the mailbox is disposed at
        // once.
        using (MuseMailbox.FromConfig(Config(Launch("shelf", true, Exe), Launch("off", false, Exe),
            Launch("elsewhere", true, Path.Combine(Fixtures.Folder(), "LocalImageShelf.exe"))).Config)) { }
        // None: disabled, or a relative place that could resolve anywhere.
        Assert.Throws<IOException>(() => MuseMailbox.FromConfig(Config(Launch("off", false, Exe),
            new JsonObject { ["id"] = "relative", ["enabled"] = true, ["place"] = "LocalImageShelf.exe" }).Config));
        // Two registrations of this program are refused rather than one picked.
        Assert.Throws<IOException>(() => MuseMailbox.FromConfig(Config(Launch("a", true, Exe),
            new JsonObject { ["id"] = "b", ["enabled"] = true, ["place"] = Exe }).Config));
    }

    [Fact]
    public async Task ReceiveTakesTheNewestUnansweredRequestAndRepliesOnce()
    {
        var (config, port) = Config(Launch("shelf", true, Exe));
        using var host = MuseHost.Start(config);
        // Plays the generator side: it posts messages and reads them back through the host's
        // per-extension "data" endpoint.
        using var generator = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/extensions/shelf/") };
        // The token must match the "token" written by Config, or the host would reject these
        // calls.
        generator.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "fixture-token");
        async Task Post(string dir, object body)
        {
            // A string body is sent verbatim, which lets the "not JSON" message below reach the
            // mailbox as raw text.
            var text = body as string ?? JsonSerializer.Serialize(body);
            using var content = new StringContent(JsonSerializer.Serialize(new { dir, body = text }), Encoding.UTF8, "application/json");
            (await generator.PostAsync("data", content)).EnsureSuccessStatusCode();
        }
        // Reads the whole mailbox, keeps only "out" messages and returns the last body whose
        // request_id matches. It returns null when there is none.
        async Task<JsonNode?> ReplyTo(string id) => (await generator.GetFromJsonAsync<JsonObject>("data"))!["items"]!.AsArray()
            .Where(m => (string?)m!["dir"] == "out").Select(m => JsonNode.Parse((string)m!["body"]!)).LastOrDefault(b => (string?)b!["request_id"] == id);

        // "first" is the only valid unanswered request in this queue. "answered" already has an
        // out reply, and each later entry is malformed, has a bad id or blank file, or has an
        // unknown or mistyped form, so all of them must be skipped.
        await Post("in", new { type = "open_image", request_id = "first", file = "a.png" });
        await Post("in", new { type = "open_image", request_id = "answered", file = "b.png" });
        await Post("out", new { type = "image_result", request_id = "answered", status = "opened" });
        await Post("in", "not JSON");
        await Post("in", new { type = "open_image", request_id = "bad id!", file = "c.png" });
        await Post("in", new { type = "open_image", request_id = "blank", file = " " });
        await Post("in", new { type = "trash_checked", request_id = "batch-with-file", file = "d.png" });
        await Post("in", new { type = "mark_image", request_id = "odd-mark", file = "e.png", @checked = "yes" });
        await Post("in", new { type = "delete_all", request_id = "unknown", file = "f.png" });

        using var box = MuseMailbox.FromConfig(config);
        var request = (await box.Receive())!;
        Assert.Equal(("first", "a.png", "open_image"), (request.Id, request.File, request.Type));
        await box.Reply(request, "opened", new { prompt = new[] { "blue sky" } });
        Assert.Equal("opened", (string?)(await ReplyTo("first"))!["status"]);
        // After the reply to "first", nothing valid is left, so the next Receive gives null.
        Assert.Null(await box.Receive());

        // Writes waiting when receiving starts are only gathered, then skipped.
        await Post("in", new { type = "rename_image", request_id = "stale", file = "a.png", new_name = "b.png" });
        var stale = new HashSet<string>();
        // With null as the skip set and a collecting set as the second argument, waiting writes
        // such as rename_image are only recorded by id, not returned. "batch-with-file" is not
        // recorded, since it was already rejected as invalid.
        Assert.Null(await box.Receive(null, stale));
        Assert.Contains("stale", stale);
        Assert.DoesNotContain("batch-with-file", stale);
        await Post("in", new { type = "list_images", request_id = "list", offset = 5, limit = 500 });
        // Passing the gathered set as the skip set lets a new request through. The offset 5 is
        // kept, and the requested limit of 500 comes back capped at 100.
        var list = (await box.Receive(stale))!;
        Assert.Equal(("list", 5, 100), (list.Id, list.Offset, list.Limit));

        // An 8000-character payload must be replaced by a "response_too_large" status with no
        // "data" key.
        await box.Reply(list, "listed", new { items = new string('x', 8000) });
        var tooLarge = (await ReplyTo("list"))!.AsObject();
        Assert.Equal("response_too_large", (string?)tooLarge["status"]);
        Assert.False(tooLarge.ContainsKey("data"));
    }
}
