/*
 * Records generation data for local images in one JSON ledger per folder and image kind. Each
 * entry is keyed by the upper-cased file name plus the file's last-write ticks and length, so an
 * entry matches only while the file keeps that exact time and size. Reads go through Load, which
 * caches parsed ledgers. Every write goes through Change, which takes an in-process lock and a
 * per-ledger named mutex, reloads from disk, applies a callback and replaces the ledger through a
 * temporary file. Older per-image sidecar JSON is read by ReadLegacy and is recycled only after
 * the ledger is confirmed to hold an equivalent entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

/// <summary>画像ごとの生成情報をフォルダー単位の台帳JSONへ保存する。</summary>
internal static class PromptCollection
{
    /// <summary>
    /// Serializes cache access and ledger writes within this process; the named mutex in Change
    /// covers other processes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Holds a parsed ledger with the ledger file's write ticks and length at parse time; a cache
    /// hit requires both to still match.
    /// </summary>
    private sealed record Cached(long Ticks, long Length, JsonObject Object);
    /// <summary>
    /// Keyed by ledger path ignoring case, and cleared completely once it holds 12 ledgers.
    /// </summary>
    private static readonly Dictionary<string, Cached> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every extension other than .png maps to the WebP ledger, so "a.jpg" also resolves to
    /// webp-data.json in its own folder.
    /// </summary>
    public static string FileFor(string image)
    {
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(image))!,
            Path.GetExtension(image).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "png-data.json" : "webp-data.json");
    }

    /// <summary>
    /// Only the file name is used, so keys are relative to the ledger's folder; for example
    /// "cat.png" with ticks 638000 and length 1024 gives "CAT.PNG|638000|1024".
    /// </summary>
    private static string Key(string image, long ticks, long length)
    {
        return FormattableString.Invariant($"{Path.GetFileName(image).ToUpperInvariant()}|{ticks}|{length}");
    }

    private static string Key(FileInfo f)
    {
        return Key(f.FullName, f.LastWriteTimeUtc.Ticks, f.Length);
    }

    /// <summary>
    /// Walks from the full path up to the root and checks every component that exists; a reparse
    /// point on any ancestor counts as a link.
    /// </summary>
    private static bool IsLink(string f)
    {
        for (var p = Path.GetFullPath(f); p != null; p = Path.GetDirectoryName(p))
            if (File.Exists(p) || Directory.Exists(p))
                if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }

    /// <summary>
    /// A missing ledger yields a new empty document that is not cached. Passing fresh skips the
    /// cache so Change always edits what is on disk. A cached object is shared, so callers that
    /// hand data out clone it.
    /// </summary>
    private static JsonObject Load(string path, bool fresh = false)
    {
        if (IsLink(path) || Directory.Exists(path)) throw new IOException("リンク先の生成情報には書き込めません。");
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            Cache.Remove(path);
            return new JsonObject { ["Format"] = "UchinokoImageShelf", ["Version"] = 1, ["Images"] = new JsonObject() };
        }
        if (!fresh && Cache.TryGetValue(path, out var cached) && file.Length == cached.Length && file.LastWriteTimeUtc.Ticks == cached.Ticks)
            return cached.Object;
        // Rejects an oversized ledger before reading it whole into memory.
        if (file.Length > 402_653_184) throw new IOException("生成情報の台帳が大きすぎます。");

        var doc = JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject;
        // Only a document with this Format text, Version exactly 1 and an Images object is
        // accepted. Any other JSON with the same name throws instead of being overwritten, and
        // malformed JSON makes the parse throw.
        if (doc?["Format"] is not JsonValue format || !format.TryGetValue(out string? formatText)
            || formatText != "UchinokoImageShelf" || doc["Version"] is not JsonValue version
            || !version.TryGetValue(out int v) || v != 1 || doc["Images"] is not JsonObject)
            throw new IOException("同名のJSONは画像棚の台帳ではありません。元ファイルは変更しません。");
        if (Cache.Count >= 12) Cache.Clear();
        Cache[path] = new Cached(file.LastWriteTimeUtc.Ticks, file.Length, doc);
        return doc;
    }

    private static JsonObject Entries(JsonObject doc) => (JsonObject)doc["Images"]!;

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <summary>
    /// The action returns whether it changed anything; false skips the write. Otherwise the
    /// document goes to a uniquely named temp file, is flushed to disk and moved over the ledger,
    /// so readers see either the old or the new whole file.
    /// </summary>
    private static void Change(string path, Func<JsonObject, bool> action)
    {
        lock (Gate)
        {
            // Hashing the upper-cased path gives one mutex per ledger regardless of case and keeps
            // path separators out of the mutex name.
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
            using var mutex = new Mutex(false, "Local\\ImageShelfPrompt_" + name);
            var entered = false;
            try
            {
                try { entered = mutex.WaitOne(TimeSpan.FromSeconds(8)); }
                catch (AbandonedMutexException) { entered = true; }
                if (!entered) throw new IOException("ほかの画像棚が生成情報を更新中です。");
                var doc = Load(path, true);
                if (!action(Entries(doc))) return;
                var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { JsonSerializer.Serialize(s, doc, Pretty); s.Flush(true); }
                    File.Move(tmp, path, true);
                }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
            }
            // Drops the cached copy, which the action may have edited, even when the write failed,
            // so the next read reparses the file on disk.
            finally { Cache.Remove(path); if (entered) mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Returns the sidecar only if it exists, is not a link, is within the size limit and has a
    /// Metadata object, a Source value and a Version from 1 to 3. Only JsonException is caught;
    /// malformed JSON gives null.
    /// </summary>
    public static JsonObject? ReadLegacy(string image)
    {
        var sidecar = PromptInfo.Companion(image);
        if (!File.Exists(sidecar) || IsLink(sidecar) || new FileInfo(sidecar).Length > 24_000_000) return null;
        try
        {
            var obj = JsonNode.Parse(File.ReadAllBytes(sidecar)) as JsonObject;
            return obj?["Metadata"] is JsonObject && obj["Source"] is JsonValue
                   && obj["Version"] is JsonValue vv && vv.TryGetValue(out int vn) && vn >= 1 && vn <= 3 ? obj : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>台帳から読む。ファイル側読取と整合しているのは呼出側が確認する。</summary>
    internal static JsonObject? ReadIndex(string image, bool fresh = false)
    {
        lock (Gate)
        {
            var file = new FileInfo(image);
            if (!file.Exists) return null;
            // A missing key gives null; the clone keeps callers from mutating the cached document.
            return Entries(Load(FileFor(image), fresh))[Key(file)]?.DeepClone() as JsonObject;
        }
    }

    public static JsonObject? Read(string image)
    {
        // A ledger entry takes precedence; the sidecar is consulted only when no entry matches the
        // image's current time and size.
        return ReadIndex(image) ?? ReadLegacy(image);
    }

    public static void Put(string image, JsonObject info)
    {
        var file = new FileInfo(image);
        if (!file.Exists || IsLink(image)) throw new IOException("生成情報を保存できない画像です。");
        // The key reflects the file's state at call time; an identical stored entry skips the
        // write.
        var key = Key(file);
        Change(FileFor(image), entries =>
        {
            if (JsonNode.DeepEquals(entries[key], info)) return false;
            entries[key] = info.DeepClone();
            return true;
        });
    }

    /// <summary>
    /// Ticks and Size record the file's state when Data was produced; rows whose file has changed
    /// since then are skipped.
    /// </summary>
    public sealed record Indexed(string Image, long Ticks, long Size, JsonObject Data, string? Ciphertext = null);

    /// <summary>
    /// Makes one Change per ledger. Existing entries are kept, and only their ciphertext_b64 is
    /// updated when the incoming data carries a different one.
    /// </summary>
    public static void AddMissing(IEnumerable<Indexed> rows)
    {
        foreach (var group in rows.GroupBy(x => FileFor(x.Image), StringComparer.OrdinalIgnoreCase))
            Change(group.Key, entries =>
            {
                var changed = false;
                foreach (var item in group)
                {
                    var file = new FileInfo(item.Image);
                    if (!file.Exists || file.LastWriteTimeUtc.Ticks != item.Ticks || file.Length != item.Size) continue;
                    if (IsLink(file.FullName)) continue;
                    var key = Key(file);
                    if (entries.ContainsKey(key))
                    {
                        // 形式整理に使った同じ暗号文で互換項目を補う。
                        if (entries[key] is JsonObject old && item.Data["ciphertext_b64"] is JsonValue cipher
                            && !JsonNode.DeepEquals(old["ciphertext_b64"], cipher))
                        {
                            old["ciphertext_b64"] = cipher.DeepClone();
                            changed = true;
                        }
                    }
                    else { entries[key] = item.Data.DeepClone(); changed = true; }
                }
                return changed;
            });
    }

    private static bool EquivalentLegacy(JsonNode? entry, JsonObject legacy)
    {
        // Also equivalent when the legacy object lacks ciphertext_b64 and the stored entry equals
        // it once its own ciphertext_b64 is dropped. For example, {A, ciphertext_b64} matches
        // legacy {A}, but ciphertext x never matches ciphertext y.
        if (JsonNode.DeepEquals(entry, legacy)) return true;
        // WebPは暗号文を持つaltChunkを画像ファイルから復元できるため、
        // 旧WebP補助JSONにあった同じ暗号文だけを台帳上の同一性に使う。
        if (entry is not JsonObject stored || legacy.ContainsKey("ciphertext_b64")) return false;
        var relative = (JsonObject)stored.DeepClone();
        relative.Remove("ciphertext_b64");
        return JsonNode.DeepEquals(relative, legacy);
    }

    public sealed record Restored(string Image, long Ticks, long Size, PromptInfo Original, string Cipher, string Clear);

    /// <summary>復元時の読取後画像だけ保存する。呼出側で全件の復元完了後にまとめて台帳を書き換える。</summary>
    public static HashSet<string> SaveRestoredBatch(IReadOnlyList<Restored> rows)
    {
        // Returns the images actually written. The base record is the existing entry, else the
        // sidecar, else a new PromptInfo.BuildRecord result.
        var saved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in rows.GroupBy(r => FileFor(r.Image), StringComparer.OrdinalIgnoreCase))
            Change(group.Key, entries =>
            {
                var changed = false;
                foreach (var row in group)
                {
                    var file = new FileInfo(row.Image);
                    if (!file.Exists || file.LastWriteTimeUtc.Ticks != row.Ticks || file.Length != row.Size) continue;
                    if (IsLink(row.Image)) continue;
                    var key = Key(row.Image, row.Ticks, row.Size);
                    var info = entries[key] as JsonObject
                        ?? ReadLegacy(row.Image)
                        ?? PromptInfo.BuildRecord(row.Image, row.Original.Raw, row.Original.OriginalPrompts, row.Original.Seeds);
                    // 台帳に暗号文を持つのはPNGだけにする。
                    var isPng = Path.GetExtension(row.Image).Equals(".png", StringComparison.OrdinalIgnoreCase);
                    // WebP entries get the plaintext and fingerprint but never the ciphertext.
                    if (isPng) info["ciphertext_b64"] = row.Cipher;
                    info["Positive"] = row.Clear;
                    info["PositiveCipherSha256"] = PromptRestore.Fingerprint(row.Cipher);
                    // A reused existing entry was edited in place, so it is reassigned only when
                    // it is a new object.
                    if (!ReferenceEquals(entries[key], info)) entries[key] = info;
                    saved.Add(row.Image);
                    changed = true;
                }
                return changed;
            });
        return saved;
    }

    public static void SaveRestored(string image, long ticks, long size, PromptInfo original, string cipher, string clear)
    {
        // A single-row batch; a count other than 1 means the image changed or is a link.
        if (SaveRestoredBatch(new[] { new Restored(image, ticks, size, original, cipher, clear) }).Count != 1)
            throw new IOException("画像が変わったため復元結果を保存しませんでした。");
    }

    /// <summary>同じ旧ファイルを示す台帳があれば先に整合を確認する。片側だけ残った場所では
    /// JSONをごみ箱へ入れず未整理として残す。</summary>
    public static JsonObject? SaveForRecycle(string image)
    {
        // Returns the sidecar only when the ledger holds an equivalent entry. When no entry
        // exists, the sidecar is written into the ledger first and then re-read fresh. Null tells
        // the caller to keep the sidecar.
        var legacy = ReadLegacy(image);
        if (legacy == null) return null;
        var indexed = ReadIndex(image);
        if (indexed == null) { Put(image, legacy); indexed = ReadIndex(image, true); }
        return indexed != null && EquivalentLegacy(indexed, legacy) ? legacy : null;
    }

    public static void RecycleLegacy(string image, JsonObject? legacy)
    {
        // SaveForRecycle後に同じ旧ファイルを戻されていたら、戻した台帳内容も尊重してJSONは残す。
        if (legacy != null && JsonNode.DeepEquals(legacy, ReadLegacy(image)))
            Images.Recycle(PromptInfo.Companion(image));
    }

    /// <summary>旧JSONを台帳へまとめ、台帳と一致を確かめたものだけをごみ箱へ送る。</summary>
    public static (int Migrated, int Kept) Migrate(IEnumerable<string> images, Action<string>? recycle)
    {
        // Each old JSON goes to recycle (null: the recycle bin) only when SaveForRecycle confirms
        // the ledger holds it and the file still reads the same. Unreadable JSON, a different row,
        // a same-named file that is no ledger, or an I/O or JSON error keep both files.
        int migrated = 0, kept = 0;
        foreach (var image in images)
        {
            var sidecar = PromptInfo.Companion(image);
            if (!File.Exists(sidecar)) continue;
            try
            {
                var legacy = SaveForRecycle(image);
                if (legacy != null && JsonNode.DeepEquals(legacy, ReadLegacy(image)))
                {
                    (recycle ?? Images.Recycle)(sidecar);
                    migrated++;
                }
                else kept++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { kept++; }
        }
        return (migrated, kept);
    }

    public static void MoveImage(string from, string to)
    {
        if (IsLink(from) || IsLink(to) || File.Exists(to) || Directory.Exists(to)
            || File.Exists(PromptInfo.Companion(to))) throw new IOException("変更先が既に使われているか、リンクです。");
        // The steps run in order: write the destination entry, move the file, verify, recycle the
        // sidecar, then remove the source entry. newKey reuses the source's ticks and length, so
        // it matches the moved file while those stay unchanged.
        var info = new FileInfo(from);
        var oldKey = Key(info);
        var newKey = Key(to, info.LastWriteTimeUtc.Ticks, info.Length);
        var data = Read(from);
        // data is a clone or a freshly parsed sidecar, so setting Source does not touch the cache.
        if (data != null) { data["Source"] = Path.GetFileName(to); Change(FileFor(to), rows =>
        {
            // An existing destination entry aborts before the file moves.
            if (rows.ContainsKey(newKey)) throw new IOException("変更先に別の生成情報があります。");
            rows[newKey] = data.DeepClone(); return true;
        }); }
        try { File.Move(from, to); }
        catch
        {
            // If the move fails, the destination entry just written is removed and the error is
            // rethrown.
            if (data != null) Change(FileFor(to), e => e.Remove(newKey));
            throw;
        }
        if (data != null)
        {
            // 移動中に別のアプリが台帳を書き換えても、旧JSONを捨てられるほど整った状態かを改めて読む。
            var stored = ReadIndex(to, true);
            // On a mismatch the source entry and sidecar are left in place.
            if (!JsonNode.DeepEquals(stored, data)) throw new IOException("移動後の生成情報を確認できません。移動元の記録を残しました。");
            var legacy = ReadLegacy(from);
            if (legacy != null && JsonNode.DeepEquals(ReadIndex(to), data))
            {
                var moved = (JsonObject)legacy.DeepClone();
                moved["Source"] = Path.GetFileName(to);
                // The sidecar is compared with its Source renamed, matching how data was changed.
                if (EquivalentLegacy(data, moved)) Images.Recycle(PromptInfo.Companion(from));
            }
            var oldDoc = FileFor(from);
            // The source entry is removed last; Remove returns false when the key is absent, which
            // skips the write.
            if (File.Exists(oldDoc)) Change(oldDoc, e => e.Remove(oldKey));
        }
    }
}
