/*
 * Supports the shelf window and its self-tests. It lists a folder's images, opens outside images
 * in an editor, runs the per-row step of a conversion or recycle batch, and drives and checks the
 * agent mailbox through an HTTP fixture. ConvertRun holds one batch's counters. Process re-checks
 * each file against the size and write time it had when listed before touching it, and reports a
 * reason string that the batch turns into counts and issues. PasteProbe holds the state that the
 * paste, clipboard and modal checks share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using Path = System.IO.Path;

internal sealed partial class Shelf : Window
{
    /// <summary>
    /// Clicks a header button and waits up to six seconds for a visible owned EditorWindow, closing
    /// it once it appears; throws if none shows up in time.
    /// </summary>
    async Task OpenEditorFromHeader(WpfButton action, string label)
    {
        // Continuations run asynchronously, so the awaiting code never resumes inside the timer's
        // Tick handler.
        var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var deadline = DateTime.UtcNow.AddSeconds(6);
        // The poll starts before the click is raised, so an editor shown synchronously by the
        // click handler is still found on the first tick.
        var closer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        closer.Tick += (_, _) =>
        {
            var editor = OwnedWindows.OfType<EditorWindow>().FirstOrDefault(w => w.IsVisible);
            // Keeps polling every 30 ms until an editor appears or the deadline passes; either
            // case stops the timer and settles the task once.
            if (editor == null && DateTime.UtcNow < deadline) return;
            closer.Stop();
            editor?.Close();
            opened.TrySetResult(editor != null);
        };
        closer.Start();
        action.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (!await opened.Task) throw new Exception("header did not open editor: " + label);
    }

    /// <summary>
    /// Answers list_images with one page of the folder's images.
    /// </summary>
    async Task<string> ListForMuse(MuseMailbox box, MuseMailbox.Request req, string root)
    {
        await box.Reply(req, "listed", await SearchData(root, req));
        return "listed";
    }

    // Lists the folder's images on a worker, newest first, then by name.
    async Task<object> SearchData(string root, MuseMailbox.Request req)
    {
        // Skips reparse points and non-image names, and the enumeration runs on a worker so a
        // large folder does not block the UI thread.
        var rows = await Task.Run(() => new DirectoryInfo(root).EnumerateFiles()
            .Where(f => IsImagePath(f.Name) && (f.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray());
        var page = new List<object>();
        // The page starts at Offset and takes at most Limit images, stopping before the reply
        // would no longer fit. An image whose details can't be read is listed without them.
        for (var i = req.Offset; i < rows.Length && page.Count < req.Limit; i++)
        {
            var file = rows[i];
            PromptInfo? info = null;
            try { info = await Probe(new Entry(file.FullName, file.LastWriteTimeUtc, file.Length)); } catch { }
            page.Add(new { name = file.Name, size = file.Length, modified = file.LastWriteTimeUtc, seeds = info?.Seeds ?? [], prompts = info?.OriginalPrompts ?? [] });
            if (MuseMailbox.FitsReply(req, "listed", Data())) continue;
            page.RemoveAt(page.Count - 1);
            break;
        }
        return Data();
        object Data()
        {
            int? next = (long)req.Offset + page.Count >= rows.Length || page.Count <= 0 ? null : req.Offset + page.Count;
            return new { items = page, next_offset = next, total = rows.Length };
        }
    }

    Task<PromptInfo> Probe(Entry entry) => Task.Run(() => PromptInfo.Read(entry.Path, false));

    /// <summary>
    /// Holds off other opens while it runs, and returns whether the image was shown.
    /// </summary>
    async Task<bool> OpenExternalImage(string file)
    {
        openingExternalImage = true;
        try
        {
            var extension = Path.GetExtension(file);
            var bitmap = await Task.Run(async () =>
            {
                // WebP files go through Images.Preview; every other format is decoded directly
                // from a read stream.
                if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)) return await Images.Preview(file, 16383);
                using var stream = File.OpenRead(file);
                return Images.ReadBitmap(stream, 0);
            });
            Dispatcher.Invoke(() =>
            {
                var present = PresentImageForTest;
                if (present != null)
                {
                    present(bitmap);
                    return;
                }
                EditorWindow.ShowPasted(this, bitmap, path);
            });
            return true;
        }
        catch (Exception ex)
        {
            // A failed read or decode shows the exception message in the status bar rather than
            // propagating.
            Dispatcher.Invoke(() => { status.Text = "画像を開けませんでした: " + ex.Message; });
            return false;
        }
        finally
        {
            // Runs whether opening succeeded or failed, clearing the flag on the dispatcher
            // thread.
            Dispatcher.Invoke(() => { openingExternalImage = false; });
        }
    }

    // One conversion or recycle batch: counters, collected issues and the per-row step.
    sealed class ConvertRun
    {
        internal Shelf shelf = null!;
        internal string root = "";
        internal int epoch;
        internal Entry[] items = [];
        internal bool converting;
        internal bool recycleOriginal;
        internal int quality;
        internal List<MuseBatchIssue> issues = new();
        internal int issueCount;
        internal int done;
        internal int failed;
        internal int skipped;
        internal int converted;
        internal int recycled;
        internal long before;
        internal long after;

        /// <summary>
        /// Conversion batches accept only PNG rows, while recycle batches accept any row.
        /// </summary>
        internal bool Accepts(Entry x) => !converting || PngRow(x);

        internal void NoteIssue(string file, string reason)
        {
            issueCount++;
            // Keeps only the first four issues but counts all of them; Complete reports the rest
            // as issueCount - issues.Count, so six issues give four listed and two extra.
            if (issues.Count < 4) issues.Add(new MuseBatchIssue(file, reason));
        }

        internal MuseBatchOutcome Complete(string code) => new(code, new MuseBatchResult(items.Length, done, failed, skipped, converted, recycled, before, after, issues.ToArray(), issueCount - issues.Count));

        /// <summary>
        /// Reads UI state, so it is called through the dispatcher. The first match wins: an
        /// inactive run for this epoch and root gives "stopped", a favorite gives "protected", and
        /// an unmarked row gives "unchecked". An empty string means the original may be recycled.
        /// </summary>
        string Stopped(Entry row) => !shelf.MuseActive(epoch, root) ? "stopped" : shelf.Favorite(row) ? "protected" : !shelf.marks.Contains(row) ? "unchecked" : "";

        /// <summary>
        /// Returns a reason (empty on success), the sizes before and after conversion, and whether
        /// the file system was changed; "legacy_json_left" comes back with changed = true.
        /// </summary>
        internal async Task<(string reason, long oldSize, long newSize, bool changed)> Process(Entry row)
        {
            try
            {
                // The row must sit directly in the batch root and pass LocalPlain; a file in a
                // subfolder or another directory gives "invalid_path".
                if (!string.Equals(Path.GetDirectoryName(row.Path), root, StringComparison.OrdinalIgnoreCase) || !LocalPlain(row.Path)) return ("invalid_path", 0L, 0L, false);
                var f = new FileInfo(row.Path);
                // Size and write time must still match the listed row, so a file edited since
                // listing is left alone.
                if (!f.Exists || f.Length != row.Size || f.LastWriteTimeUtc != row.Date) return ("file_changed", 0L, 0L, false);
                if (converting)
                {
                    if (Images.Codec == null) return ("ffmpeg_missing", 0L, 0L, false);
                    var (output, oldSize, newSize) = await Images.Convert(row.Path, quality, false);
                    // Conversion without recycling ends here, and the original stays in place.
                    if (!recycleOriginal) return ("", oldSize, newSize, true);
                    try
                    {
                        // Re-checks stop, favorite and mark state after the conversion finished,
                        // because the user or agent may have changed them meanwhile.
                        var why = await shelf.Dispatcher.InvokeAsync(() => Stopped(row));
                        if (why.Length != 0) return (why, oldSize, newSize, false);
                        // The output must still exist with the size Convert reported before the
                        // original can be recycled.
                        if (!LocalPlain(row.Path) || !LocalPlain(output) || !File.Exists(output) || new FileInfo(output).Length != newSize) return ("output_changed", oldSize, newSize, false);
                        var current = new FileInfo(row.Path);
                        if (!current.Exists || current.Length != row.Size || current.LastWriteTimeUtc != row.Date) return ("file_changed", oldSize, newSize, false);
                        // The prompt data is saved before the image is recycled, and it is handed
                        // to RecycleLegacy afterwards.
                        var saved = PromptCollection.SaveForRecycle(row.Path);
                        Images.Recycle(row.Path);
                        try { PromptCollection.RecycleLegacy(row.Path, saved); }
                        catch { return ("legacy_json_left", oldSize, newSize, true); }
                        return ("", oldSize, newSize, true);
                    }
                    catch (UnauthorizedAccessException) { return ("access_denied", oldSize, newSize, false); }
                    catch (OperationCanceledException) { return ("cancelled", oldSize, newSize, false); }
                    catch { return ("recycle_failed", oldSize, newSize, false); }
                }
                // Recycle-only batches reach here, while conversion batches have returned in every
                // branch above.
                var prompt = PromptCollection.SaveForRecycle(row.Path);
                Images.Recycle(row.Path);
                try { PromptCollection.RecycleLegacy(row.Path, prompt); }
                catch { return ("legacy_json_left", 0L, 0L, true); }
                return ("", 0L, 0L, true);
            }
            catch (UnauthorizedAccessException) { return ("access_denied", 0L, 0L, false); }
            catch (OperationCanceledException) { return ("cancelled", 0L, 0L, false); }
            catch { return (converting ? "conversion_failed" : "recycle_failed", 0L, 0L, false); }
        }
    }

    // Drives the agent mailbox through the test fixture and checks the reported batch results.
    sealed class MuseFixture
    {
        readonly HttpClient fixture;
        readonly Shelf shelf;
        readonly string config;
        readonly string dir;

        internal MuseFixture(Shelf shelf, HttpClient fixture, string config, string dir)
        {
            this.shelf = shelf;
            this.fixture = fixture;
            this.config = config;
            this.dir = dir;
        }

        /// <summary>
        /// The message is serialized to a JSON string and placed as the body of an envelope with
        /// dir "in", then posted to the "fixture" path relative to the client's base address.
        /// </summary>
        internal async Task Send(string id, string type, string? file = null)
        {
            object message = file != null ? new { type, request_id = id, file } : new { type, request_id = id };
            using var content = new StringContent(JsonSerializer.Serialize(new { dir = "in", body = JsonSerializer.Serialize(message) }), Encoding.UTF8, "application/json");
            using var response = await fixture.PostAsync("fixture", content);
            response.EnsureSuccessStatusCode();
        }

        internal async Task ExpectBatch(string id, string type, string code)
        {
            await Send(id, type);
            // For "convert" the fixture fails the first reply with a 503; the first ReceiveOne
            // must throw that IOException, and the second call then has to deliver the batch
            // result.
            if (id == "convert")
            {
                try
                {
                    await shelf.ReceiveOne(config);
                    throw new Exception("expected simulated reply failure");
                }
                catch (IOException e) when (e.Message.Contains("503")) { }
            }
            if (await shelf.ReceiveOne(config) != "batch_reported") throw new Exception("missing batch result " + id);
            using var doc = JsonDocument.Parse(await fixture.GetStringAsync("fixture/" + id));
            if (doc.RootElement.GetProperty("status").GetString() != code) throw new Exception("unexpected batch result " + id);
            var data = doc.RootElement.GetProperty("data");
            // Expected values are requested, succeeded and failed: two conversions with one
            // success and one failure, or two recycles that both succeed.
            int[] expected = id switch
            {
                "convert" or "convert-recycle" => new[] { 2, 1, 1 },
                "trash" => new[] { 2, 2, 0 },
                _ => new int[3],
            };
            if (data.GetProperty("requested").GetInt32() != expected[0] || data.GetProperty("succeeded").GetInt32() != expected[1] || data.GetProperty("failed").GetInt32() != expected[2])
                throw new Exception("incorrect batch count " + id);
            if (id is "convert" or "convert-recycle")
            {
                if (data.GetProperty("issues")[0].GetProperty("reason").GetString() != "conversion_failed") throw new Exception("missing failure reason");
                // Exactly one file is converted, and an original is recycled only in the
                // "convert-recycle" run.
                if (data.GetProperty("converted").GetInt32() != 1 || data.GetProperty("originals_recycled").GetInt32() != (id == "convert-recycle" ? 1 : 0))
                    throw new Exception("incorrect conversion/recycle counts");
            }
        }

        internal bool Exists(string name) => File.Exists(Path.Combine(dir, name));

        internal async Task Mark(string n)
        {
            // The request id comes from the name before its first dot, so "a.png" becomes
            // "mark-a".
            await Send("mark-" + n.Split('.')[0], "mark_image", n);
            if (await shelf.ReceiveOne(config) != "marked") throw new Exception("mark failed");
        }
    }

    // State and callbacks shared by the paste and clipboard checks.
    sealed class PasteProbe
    {
        internal int calls;
        internal Shelf shelf = null!;
        internal string png = "";
        internal string expectedTitle = "";
        internal bool modalSeen;
        internal DispatcherTimer close = null!;
        internal BitmapSource image = null!;
        internal PresentationSource keyboardSource = null!;
        internal string jpeg = "";

        internal void CheckDecoded(BitmapSource decoded)
        {
            // The decoded test image must be 7 by 5 and frozen; each passing check increments
            // calls.
            if (decoded.PixelWidth != 7 || decoded.PixelHeight != 5 || !decoded.IsFrozen) throw new Exception("pixels not decoded as expected");
            calls++;
        }

        /// <summary>
        /// Pushes a nested dispatcher frame until the task finishes, so UI-thread work the task
        /// waits on can still run; it then returns the task's result synchronously.
        /// </summary>
        internal bool Pump(Task<bool> work)
        {
            var frame = new DispatcherFrame();
            work.ContinueWith(_ => shelf.Dispatcher.BeginInvoke(new Action(() => { frame.Continue = false; })));
            Dispatcher.PushFrame(frame);
            return work.GetAwaiter().GetResult();
        }

        internal string CurrentPng() => png;

        /// <summary>
        /// Timer handler that closes the first visible window whose title matches expectedTitle and
        /// stops polling once it has found one.
        /// </summary>
        internal void CloseModal(object? sender, EventArgs e)
        {
            var modal = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title == expectedTitle && w.IsVisible);
            if (modal != null)
            {
                modalSeen = true;
                close.Stop();
                modal.Close();
            }
        }

        internal void CheckClipboard(BitmapSource decoded)
        {
            // Unlike CheckDecoded, this check does not require the clipboard bitmap to be frozen.
            if (decoded.PixelWidth != 7 || decoded.PixelHeight != 5) throw new Exception("wrong clipboard image");
            calls++;
        }

        /// <summary>
        /// Offers the PNG file as a stream under the "PNG" format, while PngBytesData offers the
        /// same bytes as an array under "image/png".
        /// </summary>
        internal IDataObject PngStreamData() => new DataObject("PNG", new MemoryStream(File.ReadAllBytes(png)));

        internal IDataObject BitmapData() => new DataObject(DataFormats.Bitmap, image);

        /// <summary>
        /// Builds a PreviewKeyDown event for V from the primary keyboard, sourced from
        /// keyboardSource.
        /// </summary>
        internal KeyEventArgs PasteKey() => new(Keyboard.PrimaryDevice, keyboardSource, Environment.TickCount, Key.V) { RoutedEvent = Keyboard.PreviewKeyDownEvent };

        internal IDataObject JpegDropData() => FileDropData(new string[] { jpeg });

        internal IDataObject PngBytesData() => new DataObject("image/png", File.ReadAllBytes(png));
    }
}
