/*
 * Reads, converts and removes the shelf's image files. Fields lists a PNG's text chunks as JSON
 * values, Sidecar names the old per-image JSON of a non-PNG file, and Describe turns fields into
 * text lines. Convert has FFmpeg encode a WebP into a temporary file beside the source, moves it
 * to a free name and copies the source's prompt record to the new file's ledger. Preview and
 * ReadBitmap decode frozen bitmaps, a WebP through FFmpeg, and Recycle sends a file to the
 * Windows recycle bin. No field holds a WPF type, so the file members work without WPF.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;

static class Images
{
    /// <summary>
    /// Path of the FFmpeg program, or null when none was found; WebP work then fails with an
    /// IOException.
    /// </summary>
    public static string? Codec { get; set; }

    static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Reads the tEXt, zTXt and iTXt chunks up to IEND. A JSON object or array stays JSON, with
    /// its digits as written; any other text becomes a JSON string. A later chunk with the same
    /// keyword wins.
    /// </summary>
    public static Dictionary<string, JsonElement> Fields(string file)
    {
        var fields = new Dictionary<string, JsonElement>();
        var data = File.ReadAllBytes(file);
        if (!data.AsSpan().StartsWith(PngSignature)) throw new InvalidDataException("PNG画像ではありません。");
        for (int at = PngSignature.Length; at + 12 <= data.Length;)
        {
            // A chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC.
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at));
            string type = Encoding.ASCII.GetString(data, at + 4, 4);
            if (length < 0 || at + 12L + length > data.Length || type == "IEND") break;
            ReadOnlySpan<byte> body = data.AsSpan(at + 8, length);
            at += 12 + length;
            if (type is not ("tEXt" or "zTXt" or "iTXt")) continue;
            // Each begins with its keyword and a zero byte.
            int end = body.IndexOf((byte)0);
            if (end <= 0) continue;
            string key = Encoding.Latin1.GetString(body[..end]);
            body = body[(end + 1)..];
            string text;
            if (type == "tEXt") text = Encoding.Latin1.GetString(body);
            // zTXt holds a compression method byte, then zlib data.
            else if (type == "zTXt") text = Encoding.Latin1.GetString(Inflate(body[1..]));
            else
            {
                // iTXt holds a compression flag, a method byte, a language tag and a translated
                // keyword before its UTF-8 text.
                bool compressed = body[0] == 1;
                body = body[2..];
                body = body[(body.IndexOf((byte)0) + 1)..];
                body = body[(body.IndexOf((byte)0) + 1)..];
                text = compressed ? Encoding.UTF8.GetString(Inflate(body)) : Encoding.UTF8.GetString(body);
            }
            fields[key] = Value(text);
        }
        return fields;
    }

    static byte[] Inflate(ReadOnlySpan<byte> compressed)
    {
        using var input = new ZLibStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    static JsonElement Value(string text)
    {
        if (text.TrimStart() is ['{' or '[', ..])
            try
            {
                using var document = JsonDocument.Parse(text);
                return document.RootElement.Clone();
            }
            catch (JsonException) { }
        return JsonSerializer.SerializeToElement(text);
    }

    /// <summary>
    /// The old per-image JSON of a non-PNG file: "a.webp" gives "a.prompt.json".
    /// </summary>
    public static string Sidecar(string file) => Path.ChangeExtension(file, ".prompt.json");

    /// <summary>
    /// One "key: value" line a field; a string shows as its text, anything else as its JSON.
    /// </summary>
    public static string Describe(Dictionary<string, JsonElement> raw)
        => string.Join("\n", raw.Select(field => field.Key + ": "
            + (field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString() : field.Value.GetRawText())));

    /// <summary>
    /// Encodes a lossy WebP with nothing embedded and moves it to "name.webp", or to "name
    /// (2).webp" and so on when taken, never over a file. The source's ledger row, or for a PNG
    /// the record read from its text, is copied with Source set to the new name, as
    /// EditorWindow.SaveEditedAsync does. With recycleOriginal the source then goes to the recycle
    /// bin as RemoveEntries sends it; otherwise it is never changed. Returns the output path and the
    /// source's and the output's sizes.
    /// </summary>
    public static async Task<(string Path, long Before, long After)> Convert(string image, int quality, bool recycleOriginal)
    {
        var codec = Codec ?? throw new IOException("WebP変換に必要なFFmpegが見つかりません。");
        var source = new FileInfo(image);
        long before = source.Length;
        var record = PromptCollection.Read(image)
            ?? (source.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? PromptInfo.Read(image).PendingPngRecord : null);
        var temp = Path.Combine(source.DirectoryName!, $".shelf-convert-{Guid.NewGuid():N}.tmp");
        try
        {
            await Run(codec, "-n", "-i", source.FullName, "-map_metadata", "-1", "-frames:v", "1", "-c:v", "libwebp",
                "-quality", quality.ToString(CultureInfo.InvariantCulture), "-f", "webp", temp);
            string output;
            for (int n = 1; ; n++)
            {
                output = Path.Combine(source.DirectoryName!, Path.GetFileNameWithoutExtension(image) + (n == 1 ? "" : $" ({n})") + ".webp");
                if (File.Exists(output)) continue;
                // A file made at the name after the check makes the move fail, and the next name is
                // tried.
                try { File.Move(temp, output, false); break; }
                catch (IOException) when (File.Exists(output)) { }
            }
            if (record != null)
            {
                record["Source"] = Path.GetFileName(output);
                PromptCollection.Put(output, record);
            }
            if (recycleOriginal)
            {
                var saved = PromptCollection.SaveForRecycle(image);
                Recycle(image);
                PromptCollection.RecycleLegacy(image, saved);
            }
            return (output, before, new FileInfo(output).Length);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Runs FFmpeg without input and returns what it wrote to standard output; a nonzero exit
    /// becomes an IOException with its error text.
    /// </summary>
    static async Task<byte[]> Run(string codec, params string[] arguments)
    {
        var start = new ProcessStartInfo(codec)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in new[] { "-hide_banner", "-nostdin", "-loglevel", "error" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("FFmpegを起動できませんでした。");
        // Standard error is drained beside standard output, so neither pipe can fill and stall
        // the process.
        var errors = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(output);
        await process.WaitForExitAsync();
        var message = await errors;
        if (process.ExitCode != 0) throw new IOException("FFmpegで画像を処理できませんでした。" + message.Trim());
        return output.ToArray();
    }

    /// <summary>
    /// Decodes off the calling thread at most width pixels wide (0: full size), never enlarged. A
    /// WebP is first turned into PNG in memory by FFmpeg.
    /// </summary>
    public static Task<BitmapImage> Preview(string path, int width) => Task.Run(async () =>
    {
        using Stream stream = Path.GetExtension(path).Equals(".webp", StringComparison.OrdinalIgnoreCase)
            ? new MemoryStream(await Run(Codec ?? throw new IOException("WebPの表示に必要なFFmpegが見つかりません。"),
                "-i", path, "-frames:v", "1", "-c:v", "png", "-f", "image2pipe", "pipe:1"))
            : File.OpenRead(path);
        return ReadBitmap(stream, width);
    });

    /// <summary>
    /// Decodes a seekable stream into a frozen bitmap, at most width pixels wide when width is
    /// above 0.
    /// </summary>
    public static BitmapImage ReadBitmap(Stream stream, int width = 0)
    {
        if (width > 0)
        {
            width = Math.Min(width, BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).PixelWidth);
            stream.Position = 0;
        }
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = width;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Sends one file to the recycle bin. Windows only; a cancelled dialog throws
    /// OperationCanceledException.
    /// </summary>
    public static void Recycle(string path) => FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
}
