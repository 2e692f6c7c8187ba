/*
 * Holds which node type and field carry encrypted prompt text, with one process-wide active rule
 * swapped through volatile reads and writes. Load returns the Muse default when no file exists and
 * runs saved values back through Validate; Save writes JSON to a uniquely named temp file, flushes
 * it to disk, then moves it over the target.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace PromptLightCore;

internal sealed record PromptCipherRule(string NodeType, string FieldName)
{
    public static PromptCipherRule Muse { get; } = new("MuseDecryptText", "ciphertext_b64");
    static volatile PromptCipherRule active = Muse;
    public static PromptCipherRule Active => Volatile.Read(ref active);
    public static void Activate(PromptCipherRule rule) => Volatile.Write(ref active, rule);
    /// <summary>
    /// An empty node type means the rule is off; Validate ensures the field name is then empty too.
    /// </summary>
    public bool Enabled => NodeType.Length != 0;

    public static PromptCipherRule Validate(string? node, string? field)
    {
        node = node?.Trim() ?? ""; field = field?.Trim() ?? "";
        if (node.Length == 0 != (field.Length == 0) || node.Length > 200 || field.Length > 200 ||
            node.Any(char.IsControl) || field.Any(char.IsControl))
            throw new ArgumentException("ノードの種類と欄名は両方入力してください。使わない場合は両方空欄にします。");
        return new PromptCipherRule(node, field);
    }

    public static PromptCipherRule Load(string file)
    {
        if (!File.Exists(file)) return Muse;
        var data = JsonSerializer.Deserialize<PromptCipherRule>(File.ReadAllBytes(file))
            ?? throw new JsonException();
        return Validate(data.NodeType, data.FieldName);
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, this);
                stream.Flush(true);
            }
            // The finally block deletes the temp file only when this move did not happen, since a
            // successful move removes it.
            File.Move(tmp, file, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
