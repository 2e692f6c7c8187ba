// PNG to WebP through Debian's ffmpeg: new files beside the source, nothing embedded, and the
// prompt record carried over to the WebP's ledger.
using System.Text;

public class ConvertTests
{
    /// <summary>
    /// Walks the WebP's RIFF container and returns each chunk's four-character id in file order.
    /// </summary>
    static string[] Chunks(string webp)
    {
        using var reader = new BinaryReader(File.OpenRead(webp));
        Assert.Equal("RIFF", Encoding.ASCII.GetString(reader.ReadBytes(4)));
        // Skips the RIFF size field; the loop stops at the real end of the stream instead.
        reader.ReadUInt32();
        Assert.Equal("WEBP", Encoding.ASCII.GetString(reader.ReadBytes(4)));
        var chunks = new List<string>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            chunks.Add(Encoding.ASCII.GetString(reader.ReadBytes(4)));
            var size = reader.ReadUInt32();
            // Chunk data is padded to an even length, so a size of 13 skips 14 bytes to reach the
            // next id.
            reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
        }
        return chunks.ToArray();
    }

    [Fact]
    public async Task TwoConversionsGiveTwoCleanWebpFilesWithThePrompt()
    {
        Images.Codec = "ffmpeg";
        var dir = Fixtures.Folder();
        var png = Fixtures.Png(Path.Combine(dir, "x.png"), true,
            ("tEXt", "parameters", "blue sky, 1girl\nSteps: 1, Seed: " + Fixtures.Seed), ("tEXt", "workflow", "{\"nodes\":[]}"));
        var original = File.ReadAllBytes(png);

        // Converting the same PNG twice must not overwrite: the second result is expected as "x
        // (2).webp".
        var first = await Images.Convert(png, 86, false);
        var second = await Images.Convert(png, 86, false);

        Assert.Equal(Path.Combine(dir, "x.webp"), first.Path);
        Assert.Equal(Path.Combine(dir, "x (2).webp"), second.Path);
        Assert.Equal(original, File.ReadAllBytes(png));
        Assert.Equal((long)original.Length, first.Before);
        Assert.Equal(new FileInfo(first.Path).Length, first.After);
        // Only the source, both WebP files and webp-data.json may be in the folder afterwards.
        Assert.Equal(["webp-data.json", "x (2).webp", "x.png", "x.webp"],
            Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        foreach (var webp in new[] { first.Path, second.Path })
        {
            var chunks = Chunks(webp);
            // Matching on the "VP8" prefix accepts any of the VP8 chunk ids.
            Assert.Contains(chunks, c => c.StartsWith("VP8"));
            // No EXIF, XMP or ICC chunk may be in the WebP, yet PromptInfo must still find the
            // prompt, seed and workflow.
            Assert.Empty(chunks.Intersect(["EXIF", "XMP ", "ICCP"]));
            var info = PromptInfo.Read(webp);
            Assert.Equal(["blue sky, 1girl"], info.Prompts);
            Assert.Equal([Fixtures.Seed], info.Seeds);
            Assert.True(info.Workflow);
            Assert.Contains("Seed: " + Fixtures.Seed, Images.Describe(info.Raw));
            Assert.Equal(Path.GetFileName(webp), PromptCollection.Read(webp)!["Source"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task FailedConversionLeavesNoFileBehind()
    {
        var dir = Fixtures.Folder();
        var png = Fixtures.Png(Path.Combine(dir, "x.png"), true);
        var broken = Fixtures.Png(Path.Combine(dir, "broken.png"), false, ("tEXt", "parameters", "no pixels"));
        try
        {
            // With Codec null, Convert is expected to throw IOException; the broken PNG has no
            // pixel data and must throw as well.
            Images.Codec = null;
            await Assert.ThrowsAsync<IOException>(() => Images.Convert(png, 86, false));
            Images.Codec = "ffmpeg";
            await Assert.ThrowsAsync<IOException>(() => Images.Convert(broken, 86, true));
        }
        finally { Images.Codec = "ffmpeg"; }
        // A failed conversion must leave neither a WebP nor webp-data.json behind.
        Assert.Equal(["broken.png", "x.png"], Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
