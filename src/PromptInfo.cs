/*
 * Collects generation details for an image from PNG text fields, or from a stored record when the
 * image has none, and turns them into prompts, seeds, tags and a workflow flag. PromptInfo.Read
 * does the parsing and can queue or save a record for a PNG. PromptRestore.Cipher looks for one
 * encrypted positive prompt. LocalPromptRestore decrypts it with a 32-byte key file and saves the
 * clear text through PromptCollection, but only if the image's size and write time still match
 * what the caller recorded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed record PromptInfo(string[] Prompts,string[] Seeds,string[] Tags,bool Workflow,Dictionary<string,JsonElement> Raw){
    /// <summary>
    /// Accepts one to three words made of letters, digits, underscores or hyphens, separated by
    /// spaces or tabs.
    /// </summary>
    static readonly Regex TagRx=new("^[\\p{L}\\p{N}_-]+(?:[ \\t]+[\\p{L}\\p{N}_-]+){0,2}$",RegexOptions.CultureInvariant);
    /// <summary>
    /// Set when Read finds a PNG record that should be written; it is returned to the caller
    /// unsaved unless savePng was passed.
    /// </summary>
    internal JsonObject? PendingPngRecord{get;init;}
    public string? Ciphertext{get;init;}
    public string? Positive{get;init;}
    /// <summary>
    /// Prompts as read from the metadata, before any restored positive is put first; these are what
    /// get stored in a new record.
    /// </summary>
    public string[] OriginalPrompts{get;init;}=[];
    /// <summary>
    /// For a PNG the companion is the file name plus ".prompt.json"; other files use
    /// Images.Sidecar.
    /// </summary>
    public static string Companion(string file)=>Path.GetExtension(file).Equals(".png",StringComparison.OrdinalIgnoreCase)?file+".prompt.json":Images.Sidecar(file);
    /// <summary>
    /// PNG text fields win; the stored record's Metadata is used only when the image gives no
    /// fields.
    /// </summary>
    public static PromptInfo Read(string file,bool savePng=false){bool png=Path.GetExtension(file).Equals(".png",StringComparison.OrdinalIgnoreCase);var rec=PromptCollection.ReadIndex(file,false);var legacy=rec??PromptCollection.ReadLegacy(file);var raw=png?Images.Fields(file):new();if(raw.Count==0)raw=legacy?["Metadata"]?.Deserialize<Dictionary<string,JsonElement>>()??raw;
        var prompts=new List<string>();var seeds=new List<string>();
        // Takes the digits after "Seed:" at a line start or after a comma, and the text before
        // "Steps:". For "cat, dog\nSteps: 20, Seed: 123" this gives seed 123 and the prompt "cat,
        // dog".
        if(raw.TryGetValue("parameters",out var p)){var value=p.ToString();var m=Regex.Match(value,@"(?:^|,\s*)Seed:\s*(\d+)",RegexOptions.Multiline);if(m.Success)seeds.Add(m.Groups[1].Value);var steps=value.IndexOf("Steps:",StringComparison.Ordinal);Add(steps>=0?value[..steps].TrimEnd():value);}
        // A node-graph prompt is searched per node for seed inputs and every known text input,
        // negatives included.
        if(raw.TryGetValue("prompt",out var prompt))
            if(prompt.ValueKind==JsonValueKind.Object)foreach(var node in prompt.EnumerateObject()){if(node.Value.ValueKind!=JsonValueKind.Object)continue;if(node.Value.TryGetProperty("inputs",out var inputs)&&inputs.ValueKind==JsonValueKind.Object){foreach(var key in new[]{"seed","noise_seed"})if(inputs.TryGetProperty(key,out var v))AddSeed(v);foreach(var key in new[]{"text","text_g","text_l","prompt","positive","negative","positive_prompt","negative_prompt","conditioning_text"})if(inputs.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String)Add(v.GetString());}}
            else if(prompt.ValueKind==JsonValueKind.String)Add(prompt.GetString());
        // Workflow nodes are a fallback only when no seed was found, and only the first widget
        // value of a KSampler or RandomNoise node is taken.
        if(seeds.Count==0&&raw.TryGetValue("workflow",out var workflow)&&workflow.ValueKind==JsonValueKind.Object&&workflow.TryGetProperty("nodes",out var nodes)&&nodes.ValueKind==JsonValueKind.Array)
            foreach(var n in nodes.EnumerateArray())if(n.ValueKind==JsonValueKind.Object&&n.TryGetProperty("type",out var t)&&t.ValueKind==JsonValueKind.String&&(t.GetString()=="KSampler"||t.GetString()=="RandomNoise")&&n.TryGetProperty("widgets_values",out var w)&&w.ValueKind==JsonValueKind.Array&&w.GetArrayLength()>0)AddSeed(w[0]);
        // Stored clear text is shown only if its recorded SHA-256 matches the current ciphertext,
        // so text restored for a different ciphertext is ignored.
        var cipher=PromptRestore.Cipher(raw);var positive=(string?)null;if(cipher!=null&&legacy?["PositiveCipherSha256"] is JsonValue h&&h.TryGetValue<string>(out var hash)&&hash==PromptRestore.Fingerprint(cipher)&&legacy["Positive"] is JsonValue pos&&pos.TryGetValue<string>(out var clear))positive=clear;
        // The original list is taken before the restored positive is inserted, so new records
        // never hold the clear text.
        var original=prompts.Distinct().ToArray();if(!string.IsNullOrWhiteSpace(positive))prompts.Insert(0,positive);
        // Splits on commas, line breaks and the ideographic comma, changes underscores to spaces
        // and squeezes whitespace. For example, "long_hair, 1girl" gives "long hair" and "1girl".
        // The case-insensitive Distinct keeps the first spelling.
        var tags=prompts.SelectMany(s=>s.Split([',','\r','\n','、'],
            StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
            .Select(s=>Regex.Replace(s.Trim().Replace('_',' '),@"\s+"," "))
            .Where(s=>s.Length<=80&&TagRx.IsMatch(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A PNG with fields needs a record when none is stored, or when it has a ciphertext that
        // differs from the indexed one. An existing record is changed in place to add the
        // ciphertext.
        var recordToSave=(JsonObject?)null;if(png&&raw.Count>0&&(legacy==null||(cipher!=null&&rec?["ciphertext_b64"]?.ToString()!=cipher))){recordToSave=legacy??BuildRecord(file,raw,original,seeds.Distinct().ToArray());if(cipher!=null)recordToSave["ciphertext_b64"]=cipher;}
        // The record is keyed by write time and length, which Prepare later checks.
        if(savePng&&recordToSave!=null){var fi=new FileInfo(file);PromptCollection.AddMissing(new PromptCollection.Indexed[]{new PromptCollection.Indexed(file,fi.LastWriteTimeUtc.Ticks,fi.Length,recordToSave,cipher)});}
        // Workflow only says that a "workflow" key exists, whatever it holds.
        return new(prompts.Distinct().ToArray(),seeds.Distinct().ToArray(),tags,raw.ContainsKey("workflow"),raw){Ciphertext=cipher,Positive=positive,OriginalPrompts=original,PendingPngRecord=recordToSave};
        void Add(string? v){if(!string.IsNullOrWhiteSpace(v))prompts.Add(v);} void AddSeed(JsonElement v){if(v.ValueKind is JsonValueKind.Number or JsonValueKind.String)seeds.Add(v.ToString());}
    }
    public static JsonObject BuildRecord(string file,Dictionary<string,JsonElement> raw,string[] prompts,string[] seeds)=>JsonSerializer.SerializeToNode(new{Version=3,Source=Path.GetFileName(file),Prompts=prompts,Seeds=seeds,Metadata=raw})!.AsObject();
    /// <summary>
    /// Joins the seed line, prompts, workflow note and encrypted notice with blank lines and drops
    /// empty parts. The notice appears only when a ciphertext exists and no clear text was
    /// restored.
    /// </summary>
    public string Display=>Prompts.Length==0&&Seeds.Length==0&&!Workflow?"生成情報なし":string.Join("\n\n",new[]{Seeds.Length==0?"":"シード: "+string.Join(", ",Seeds),string.Join("\n\n",Prompts),Workflow?"ワークフローあり":"",Ciphertext!=null&&Positive==null?"ポジティブは暗号化されています。":""}.Where(s=>s.Length>0));
}
static class PromptRestore{
    static string? Text(JsonElement n,string k)=>n.ValueKind==JsonValueKind.Object&&n.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
    static bool Input(JsonElement n,out JsonElement i){i=default;return n.ValueKind==JsonValueKind.Object&&n.TryGetProperty("inputs",out i)&&i.ValueKind==JsonValueKind.Object;}
    /// <summary>
    /// A link is a two-element array of a node id string and a number; the id is returned.
    /// </summary>
    static string? Linked(JsonElement x)=>x.ValueKind==JsonValueKind.Array&&x.GetArrayLength()==2&&x[0].ValueKind==JsonValueKind.String&&x[1].ValueKind==JsonValueKind.Number?x[0].GetString():null;
    /// <summary>
    /// Runs only when the active rule is enabled and the prompt is a node object with no
    /// "parameters" field. It gathers node ids wired to "positive" inputs and skips any also wired
    /// to "negative". A literal non-blank text on such a node makes the result ambiguous. Otherwise
    /// a text input linked to a node of the rule's type gives a candidate from the rule's field, if
    /// it uses base64 or URL-safe characters. The result is non-null only for exactly one distinct
    /// candidate.
    /// </summary>
    public static string? Cipher(Dictionary<string,JsonElement> raw){var rule=PromptCipherRule.Active;if(!rule.Enabled)return null;if(raw.ContainsKey("parameters")||!raw.TryGetValue("prompt",out var prompt)||prompt.ValueKind!=JsonValueKind.Object)return null;var ready=new HashSet<string>(StringComparer.Ordinal);var inhibited=new HashSet<string>(StringComparer.Ordinal);foreach(var node in prompt.EnumerateObject())if(Input(node.Value,out var inputs)){if(inputs.TryGetProperty("positive",out var x)){var id=Linked(x);if(id!=null)ready.Add(id);}if(inputs.TryGetProperty("negative",out var y)){var id=Linked(y);if(id!=null)inhibited.Add(id);}}var candidates=new HashSet<string>(StringComparer.Ordinal);var ambiguous=false;foreach(var id in ready){if(inhibited.Contains(id)||!prompt.TryGetProperty(id,out var node)||!Input(node,out var inputs))continue;foreach(var key in new[]{"text","text_g","text_l","prompt"})if(inputs.TryGetProperty(key,out var value)){if(value.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(value.GetString())){ambiguous=true;break;}var source=Linked(value);if(source!=null&&prompt.TryGetProperty(source,out var sourceNode)&&Text(sourceNode,"class_type")==rule.NodeType&&Input(sourceNode,out var sourceInputs)){var cipher=Text(sourceInputs,rule.FieldName);if(cipher!=null&&cipher.Length>0&&cipher.All(x=>char.IsAsciiLetterOrDigit(x)||x is '+'or'/'or'='or'_'or'-'))candidates.Add(cipher);}}}return ambiguous||candidates.Count!=1?null:candidates.First();}
    public static string Fingerprint(string cipher)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cipher)));
}
/// <summary>
/// 24,000,000 bytes also bounds the base64 length: 24,000,000/3*4+4 = 32,000,004 characters.
/// </summary>
static class LocalPromptRestore{const int KeyBytes=32,MaxCipherBytes=24_000_000;static readonly UTF8Encoding Utf8=new(false,true);
    /// <summary>
    /// A key of any other length is rejected before reading, and the buffer is wiped if reading
    /// fails.
    /// </summary>
    internal static byte[] LoadKey(string path){using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(f.Length!=KeyBytes)throw new IOException("ミューズ方式の鍵ファイルは32バイトです。");var k=new byte[(int)f.Length];try{f.ReadExactly(k);return k;}catch{CryptographicOperations.ZeroMemory(k);throw;}}
    public static void ValidateKey(string path)=>CryptographicOperations.ZeroMemory(LoadKey(path));
    /// <summary>
    /// The layout is a 12-byte nonce, a 16-byte tag, then data, so the minimum is 28 bytes. The tag
    /// must equal the first 16 bytes of HMAC-SHA256 over "tag", nonce and data. The keystream block
    /// i is HMAC over "stream", nonce and i as a big-endian 32-bit value, XORed in 32-byte steps in
    /// place. The blob and key copy are wiped on every path. The base64 text may use the standard or
    /// the URL-safe alphabet, as PromptRestore.Cipher accepts both.
    /// </summary>
    internal static string Decode(string cipher,ReadOnlySpan<byte> key){if(cipher.Length>MaxCipherBytes/3*4+4)throw new FormatException();byte[] blob=Convert.FromBase64String(cipher.Replace('-','+').Replace('_','/'));if(blob.Length<28||blob.Length>MaxCipherBytes)throw new FormatException();var nonce=blob.AsSpan(0,12);var tag=blob.AsSpan(12,16);var data=blob.AsSpan(28);var keyCopy=key.ToArray();try{using var h=IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256,keyCopy);h.AppendData("tag"u8);h.AppendData(nonce);h.AppendData(data);Span<byte> mac=stackalloc byte[KeyBytes];h.GetHashAndReset(mac);if(!CryptographicOperations.FixedTimeEquals(tag,mac[..16]))throw new CryptographicException("鍵が違うか、対応していない暗号文です。");Span<byte> input=stackalloc byte[22];"stream"u8.CopyTo(input);nonce.CopyTo(input.Slice(6,12));for(int offset=0,block=0;offset<data.Length;offset+=KeyBytes,block++){BinaryPrimitives.WriteInt32BigEndian(input[18..],block);h.AppendData(input);h.GetHashAndReset(mac);int n=Math.Min(KeyBytes,data.Length-offset);for(int i=0;i<n;i++)data[offset+i]^=mac[i];}CryptographicOperations.ZeroMemory(mac);return Utf8.GetString(data);}finally{CryptographicOperations.ZeroMemory(blob);CryptographicOperations.ZeroMemory(keyCopy);}}
/// <summary>
/// Throws if the image changed since ticks and size were taken. Returns null when clear text is
/// already restored or there is no ciphertext. Blank clear text is treated as a format error.
/// </summary>
internal static PromptCollection.Restored? Prepare(string image,long ticks,long size,byte[] key){
    using var f=new FileStream(image,FileMode.Open,FileAccess.Read,FileShare.Read);if(f.Length!=size||File.GetLastWriteTimeUtc(image).Ticks!=ticks)throw new IOException("画像が変更されました。選び直してください。");var info=PromptInfo.Read(image);if(info.Positive!=null||info.Ciphertext==null)return null;var decoded=Decode(info.Ciphertext,key);if(string.IsNullOrWhiteSpace(decoded))throw new FormatException();return new(image,ticks,size,info,info.Ciphertext,decoded);}    public static bool Restore(string image,string keyPath,long ticks,long size){
        // The key is loaded once and wiped even if decoding or saving throws. The method returns
        // false when there is nothing to restore.
        var key=LoadKey(keyPath);try{
            var r=Prepare(image,ticks,size,key);if(r==null)return false;PromptCollection.SaveRestored(image,ticks,size,r.Original,r.Cipher,r.Clear);return true;
        }finally{CryptographicOperations.ZeroMemory(key);}
    }
}
