// Reading generation info from PNG text chunks, and the rules that find an encrypted prompt.
using System.Text.Json;

public class PromptInfoTests
{
    [Fact]
    public void ParametersPngGivesPromptSeedAndTags()
    {
        // A single parameters chunk holds the prompt, the negative line and the settings line with
        // the largest unsigned 64-bit seed.
        var png = Fixtures.Png(Path.Combine(Fixtures.Folder(), "a1111.png"), true,
            ("tEXt", "parameters", "masterpiece, long_hair, 1girl\nNegative prompt: lowres\nSteps: 20, Sampler: Euler, Seed: " + Fixtures.Seed + ", Size: 4x4"));
        var info = PromptInfo.Read(png);
        // The prompt is all the text before the settings line, negative part included.
        Assert.Equal(["masterpiece, long_hair, 1girl\nNegative prompt: lowres"], info.Prompts);
        Assert.Equal([Fixtures.Seed], info.Seeds);
        // Tags are split on commas, underscores become spaces, and nothing from the "Negative
        // prompt:" line is taken.
        Assert.Equal(["masterpiece", "long hair", "1girl"], info.Tags);
        Assert.False(info.Workflow);
    }

    [Fact]
    public void GraphPngGivesPromptsSeedWorkflowAndIsStoredOnlyWhenAsked()
    {
        var dir = Fixtures.Folder();
        var graph = "{\"3\":{\"class_type\":\"KSampler\",\"inputs\":{\"seed\":" + Fixtures.Seed + ",\"positive\":[\"6\",0],\"negative\":[\"7\",0]}},"
            + "\"6\":{\"class_type\":\"CLIPTextEncode\",\"inputs\":{\"text\":\"青空, long_hair\"}},\"7\":{\"class_type\":\"CLIPTextEncode\",\"inputs\":{\"text\":\"lowres\"}}}";
        // The graph goes in iTXt so its non-Latin text survives as UTF-8, and the workflow goes in
        // compressed zTXt.
        var png = Fixtures.Png(Path.Combine(dir, "comfy.png"), true,
            ("iTXt", "prompt", graph), ("zTXt", "workflow", "{\"nodes\":[{\"type\":\"KSampler\",\"widgets_values\":[7]}]}"));

        var info = PromptInfo.Read(png);
        // The prompts follow the sampler's links: node 6 gives the positive and node 7 the
        // negative, in that order.
        Assert.Equal(["青空, long_hair", "lowres"], info.Prompts);
        // The graph's seed wins over the workflow's, with all its digits.
        Assert.Equal([Fixtures.Seed], info.Seeds);
        Assert.Equal(["青空", "long hair", "lowres"], info.Tags);
        Assert.True(info.Workflow);
        // A plain read must not create a ledger file.
        Assert.False(File.Exists(PromptCollection.FileFor(png)));

        PromptInfo.Read(png, true);
        var row = PromptCollection.Read(png)!;
        Assert.Equal("comfy.png", row["Source"]!.GetValue<string>());
        // The stored metadata keeps the graph as a JSON object, not as a string.
        Assert.Equal(JsonValueKind.Object, row["Metadata"]!["prompt"]!.GetValueKind());
        Assert.False(File.Exists(PromptInfo.Companion(png)));
    }

    [Fact]
    public void SavedCipherRuleChoosesTheNodeAndBlankRuleReadsNothing()
    {
        var dir = Fixtures.Folder();
        // Under the default rule, only a MuseDecryptText node with a ciphertext_b64 input yields a
        // ciphertext.
        var encrypted = Fixtures.Png(Path.Combine(dir, "encrypted.png"), true, ("tEXt", "prompt", Fixtures.CipherGraph("MuseDecryptText", "ciphertext_b64", "Zml4dHVyZQ==")));
        var custom = Fixtures.Png(Path.Combine(dir, "custom.png"), true, ("tEXt", "prompt", Fixtures.CipherGraph("OtherDecrypt", "opaque_data", "Zml4dHVyZQ==")));
        var settings = Path.Combine(dir, "rule.json");
        try
        {
            Assert.Equal("Zml4dHVyZQ==", PromptInfo.Read(encrypted).Ciphertext);
            Assert.Null(PromptInfo.Read(custom).Ciphertext);

            // The names are trimmed, so the rule loaded back equals one built from the bare names.
            PromptCipherRule.Validate(" OtherDecrypt ", "opaque_data").Save(settings);
            var loaded = PromptCipherRule.Load(settings);
            Assert.Equal(new PromptCipherRule("OtherDecrypt", "opaque_data"), loaded);
            PromptCipherRule.Activate(loaded);
            Assert.Null(PromptInfo.Read(encrypted).Ciphertext);
            Assert.Equal("Zml4dHVyZQ==", PromptInfo.Read(custom).Ciphertext);

            // Two blank names are accepted and match no node, so nothing is read as a ciphertext.
            PromptCipherRule.Validate("", "").Save(settings);
            PromptCipherRule.Activate(PromptCipherRule.Load(settings));
            Assert.Null(PromptInfo.Read(custom).Ciphertext);
            Assert.Null(PromptInfo.Read(encrypted).Ciphertext);
            // Only one of the two names is refused.
            Assert.Throws<ArgumentException>(() => PromptCipherRule.Validate("OtherDecrypt", " "));
        }
        finally { PromptCipherRule.Activate(PromptCipherRule.Muse); }
    }

    [Fact]
    public void CipherNeedsOneUnambiguousPositiveSource()
    {
        // Clone gives an element that does not depend on the parsed document.
        Dictionary<string, JsonElement> Raw(string graph) => new() { ["prompt"] = JsonDocument.Parse(graph).RootElement.Clone() };
        var graph = Fixtures.CipherGraph("MuseDecryptText", "ciphertext_b64", "Zml4dHVyZQ==");
        Assert.Equal("Zml4dHVyZQ==", PromptRestore.Cipher(Raw(graph)));
        // A1111 parameters beside the graph, a literal text on the positive node, a second decrypt
        // source, or a value that is no base64 each give no ciphertext.
        var withParameters = Raw(graph);
        withParameters["parameters"] = JsonSerializer.SerializeToElement("x");
        Assert.Null(PromptRestore.Cipher(withParameters));
        // Adds a literal text_g input to the positive text node beside its link to the decrypt
        // node.
        Assert.Null(PromptRestore.Cipher(Raw(graph.Replace("\"text\":[\"4\",0]", "\"text\":[\"4\",0],\"text_g\":\"literal\""))));
        // Strips the closing brace to add node 5, a second decrypt node linked from text_l.
        Assert.Null(PromptRestore.Cipher(Raw(graph.Replace("\"text\":[\"4\",0]", "\"text\":[\"4\",0],\"text_l\":[\"5\",0]")[..^1]
            + ",\"5\":{\"class_type\":\"MuseDecryptText\",\"inputs\":{\"ciphertext_b64\":\"b3RoZXI=\"}}}")));
        Assert.Null(PromptRestore.Cipher(Raw(graph.Replace("Zml4dHVyZQ==", "not base64!"))));
    }
}
