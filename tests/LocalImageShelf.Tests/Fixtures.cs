// Makes the data the tests read: a temporary folder, a small PNG with text chunks, ComfyUI-style
// prompt graphs, and a ciphertext in the scheme that LocalPromptRestore.Decode documents.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// PromptCipherRule.Active and Images.Codec are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Fixtures
{
    public const string Seed = "18446744073709551615";

    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "shelf-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes a 4×4 RGB PNG with one text chunk per entry: tEXt in Latin-1, zTXt compressed, iTXt
    /// uncompressed UTF-8. Without pixels the IDAT chunk is left out, so no decoder can read it.
    /// </summary>
    public static string Png(string path, bool pixels, params (string Type, string Key, string Text)[] chunks)
    {
        using var file = File.Create(path);
        file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, 4);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 4);
        header[8] = 8; header[9] = 2;
        Chunk(file, "IHDR", header);
        foreach (var (type, key, text) in chunks)
        {
            var body = new MemoryStream();
            body.Write(Encoding.Latin1.GetBytes(key));
            body.WriteByte(0);
            if (type == "tEXt") body.Write(Encoding.Latin1.GetBytes(text));
            else if (type == "zTXt") { body.WriteByte(0); body.Write(Deflate(Encoding.Latin1.GetBytes(text))); }
            else { body.Write([0, 0, 0, 0]); body.Write(Encoding.UTF8.GetBytes(text)); }
            Chunk(file, type, body.ToArray());
        }
        // Each of the 4 rows is a filter byte and 4 pixels of 3 bytes.
        if (pixels) Chunk(file, "IDAT", Deflate(new byte[4 * 13]));
        Chunk(file, "IEND", []);
        return path;
    }

    static void Chunk(Stream file, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        file.Write(number);
        file.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc(typed));
        file.Write(number);
    }

    static uint Crc(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    static byte[] Deflate(byte[] data)
    {
        var output = new MemoryStream();
        using (var z = new ZLibStream(output, CompressionLevel.Optimal, true)) z.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// A prompt graph: a sampler whose positive input comes from a text node fed by a decrypt node
    /// of the given type and field, and whose negative input is plain text.
    /// </summary>
    public static string CipherGraph(string nodeType, string field, string cipher) => new JsonObject
    {
        ["1"] = new JsonObject { ["class_type"] = "KSampler", ["inputs"] = new JsonObject
            { ["seed"] = 41, ["positive"] = new JsonArray("2", 0), ["negative"] = new JsonArray("3", 0) } },
        ["2"] = new JsonObject { ["class_type"] = "CLIPTextEncode", ["inputs"] = new JsonObject { ["text"] = new JsonArray("4", 0) } },
        ["3"] = new JsonObject { ["class_type"] = "CLIPTextEncode", ["inputs"] = new JsonObject { ["text"] = "lowres, blurry" } },
        ["4"] = new JsonObject { ["class_type"] = nodeType, ["inputs"] = new JsonObject { [field] = cipher } },
    }.ToJsonString();

    /// <summary>
    /// A 12-byte nonce, the first 16 bytes of HMAC-SHA256 over "tag", nonce and data, then the
    /// UTF-8 text XORed with HMAC blocks over "stream", nonce and a big-endian block number.
    /// </summary>
    public static string Encrypt(byte[] key, string text)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(text);
        for (int offset = 0, block = 0; offset < data.Length; offset += 32, block++)
        {
            var counter = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(counter, block);
            var stream = HMACSHA256.HashData(key, (byte[])[.. "stream"u8, .. nonce, .. counter]);
            for (int i = 0; i < Math.Min(32, data.Length - offset); i++) data[offset + i] ^= stream[i];
        }
        var tag = HMACSHA256.HashData(key, (byte[])[.. "tag"u8, .. nonce, .. data])[..16];
        return Convert.ToBase64String([.. nonce, .. tag, .. data]);
    }
}
