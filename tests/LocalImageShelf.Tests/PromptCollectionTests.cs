// The folder ledgers: moving an image with its row, and gathering old per-image JSON files.
using System.Text.Json.Nodes;

public class PromptCollectionTests
{
    /// <summary>
    /// A version-3 row with an extra field, UnknownField. Whole-row comparisons below show that
    /// fields the code does not know are carried over as they are.
    /// </summary>
    static JsonObject Row(string source) => new()
    {
        ["Version"] = 3, ["Source"] = source, ["Metadata"] = new JsonObject { ["parameters"] = "fixture, Seed: " + Fixtures.Seed },
        ["Positive"] = "fixture restored", ["UnknownField"] = new JsonObject { ["keep"] = true }
    };

    [Fact]
    public void MovedImageKeepsItsRowAndNewFilesDoNotTakeIt()
    {
        var dir = Fixtures.Folder();
        var image = Path.Combine(dir, "a.webp");
        File.WriteAllBytes(image, [1, 2, 3]);
        PromptCollection.Put(image, Row("a.webp"));
        var taken = Path.Combine(dir, "taken.webp");
        File.WriteAllBytes(taken, [9]);
        // Moving onto an existing file must throw and leave the source image in place.
        Assert.Throws<IOException>(() => PromptCollection.MoveImage(image, taken));
        Assert.True(File.Exists(image));

        var moved = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "new.webp");
        // The row follows the image into a subfolder, and its Source is rewritten to the new file
        // name.
        PromptCollection.MoveImage(image, moved);
        Assert.False(File.Exists(image));
        Assert.Equal("fixture restored", PromptCollection.Read(moved)!["Positive"]!.GetValue<string>());
        Assert.Equal("new.webp", PromptCollection.Read(moved)!["Source"]!.GetValue<string>());

        // A new file at the old name, or other bytes at the new one, has no row; the original file
        // put back with its write time has it again.
        File.WriteAllBytes(image, [1, 2, 3]);
        // The row moved with the image, so a new file at the old path, even with the same bytes,
        // has none.
        Assert.Null(PromptCollection.Read(image));
        var time = File.GetLastWriteTimeUtc(moved);
        File.Move(moved, moved + ".kept");
        File.WriteAllBytes(moved, [1, 2, 3, 4]);
        // A 4-byte file at the new path has a different size and write time from the stored row,
        // so it must not match.
        Assert.Null(PromptCollection.Read(moved));
        File.Delete(moved);
        File.Move(moved + ".kept", moved);
        // Putting back the original bytes and write time restores the match, so the lookup depends
        // on the file's size or time as well as its path.
        File.SetLastWriteTimeUtc(moved, time);
        Assert.Equal("fixture restored", PromptCollection.Read(moved)!["Positive"]!.GetValue<string>());
    }

    [Fact]
    public void MigrateRecyclesOnlyConfirmedOldJson()
    {
        var dir = Fixtures.Folder();
        string Image(string name) { var path = Path.Combine(dir, name); File.WriteAllBytes(path, [1, 2, 3]); return path; }
        // Companion JSON is written for png, webp and conflict; broken gets an unparsable one, and
        // orphan has no image at all. conflict's ledger already holds a different row.
        var png = Image("a.png"); var webp = Image("a.webp"); var broken = Image("broken.webp"); var conflict = Image("conflict.webp");
        var orphan = Path.Combine(dir, "orphan.prompt.json");
        foreach (var image in new[] { png, webp, conflict }) File.WriteAllText(PromptInfo.Companion(image), Row("a.png").ToJsonString());
        File.WriteAllText(orphan, "{}");
        File.WriteAllText(PromptInfo.Companion(broken), "not JSON");
        var other = Row("a.png");
        other["Positive"] = "another record";
        PromptCollection.Put(conflict, other);

        var recycled = new List<string>();
        // The recycle callback moves the file rather than deleting it, so the test can check which
        // companions were handed over and in what order.
        var (migrated, kept) = PromptCollection.Migrate([png, webp, broken, conflict], side => { recycled.Add(side); File.Move(side, side + ".recycled"); });

        // Two migrated (png and webp) and two kept (broken and conflict). orphan was never passed
        // in, so it is not counted.
        Assert.Equal((2, 2), (migrated, kept));
        Assert.Equal([PromptInfo.Companion(png), PromptInfo.Companion(webp)], recycled);
        Assert.True(File.Exists(orphan) && File.Exists(PromptInfo.Companion(broken)) && File.Exists(PromptInfo.Companion(conflict)));
        // PNG and WebP rows go to their own ledgers, each copied as it was.
        Assert.Equal(2, Directory.EnumerateFiles(dir, "*-data.json").Count());
        Assert.True(JsonNode.DeepEquals(Row("a.png"), PromptCollection.Read(webp)));
        Assert.Equal("another record", PromptCollection.Read(conflict)!["Positive"]!.GetValue<string>());

        // A same-named file that is no ledger keeps the old JSON and is not written.
        var unrelated = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "unrelated")).FullName, "case.webp");
        File.WriteAllBytes(unrelated, [1]);
        File.WriteAllText(PromptInfo.Companion(unrelated), Row("case.webp").ToJsonString());
        File.WriteAllText(PromptCollection.FileFor(unrelated), "{\"unrelated\":true}");
        // The ledger path already holds JSON that is not a ledger. Migrate must keep the old file,
        // and any call to the throwing callback would fail the test.
        Assert.Equal((0, 1), PromptCollection.Migrate([unrelated], _ => throw new InvalidOperationException("recycled")));
        Assert.True(File.Exists(PromptInfo.Companion(unrelated)));
        Assert.Equal("{\"unrelated\":true}", File.ReadAllText(PromptCollection.FileFor(unrelated)));
    }

    [Fact]
    public void FailedLedgerWriteLeavesNoUnsavedEditToRead()
    {
        var dir = Fixtures.Folder();
        // pixels is false, so these PNGs have no IDAT chunk, but the text-based ledger code does
        // not need one.
        var a = Fixtures.Png(Path.Combine(dir, "a.png"), false);
        var b = Fixtures.Png(Path.Combine(dir, "b.png"), false);
        PromptCollection.Put(a, Row("a.png"));
        // b's old JSON repeats a key, so reading it throws after a's row was edited in the batch.
        File.WriteAllText(PromptInfo.Companion(b), "{\"Version\":3,\"Version\":3}");
        // The false argument reads the info without storing anything, so it gives a snapshot of
        // a's current state to build the batch from.
        var original = PromptInfo.Read(a, false);
        // Each entry carries the file's current write ticks and length, so the batch matches the
        // file as it is now.
        PromptCollection.Restored Restored(string image) { var f = new FileInfo(image); return new(image, f.LastWriteTimeUtc.Ticks, f.Length, original, "Y2lwaGVy", "never saved"); }

        // b is processed after a, and its duplicate-key companion makes the whole batch throw.
        Assert.ThrowsAny<Exception>(() => PromptCollection.SaveRestoredBatch([Restored(a), Restored(b)]));
        // a's row must still read as before, so the edit made for a earlier in the batch must not
        // be visible after the failure.
        Assert.Equal("fixture restored", PromptCollection.Read(a)!["Positive"]!.GetValue<string>());
    }
}
