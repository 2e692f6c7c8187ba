/*
 * Holds the self-checks, external image opening, and restore-key handling of the shelf window. A
 * picked, dropped or pasted picture goes through OpenExternalImage, and the self-check swaps in
 * the PresentImageForTest hook for the editor. A restore key path is saved next to the folder
 * preference and loaded at startup, outside fixture mode. RestoreSelectedPrompt sends marked or
 * selected entries to RestoreMarkedData on a worker thread. That method decrypts per file and
 * saves per collection chunk. Every user action checks the shared busy flag first, and a restore
 * clears the prompts cache for the rows it restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;

internal sealed partial class Shelf : Window
{
    /// <summary>
    /// Drives a full generator batch cycle against a fixture endpoint. Each step checks the folder
    /// contents and throws with a short reason on the first mismatch. The muse-batch.ok marker is
    /// written only when every step passes.
    /// </summary>
    public async Task VerifyMuseBatch(string config, string dir, string fixtureEndpoint)
    {
        // Fixture mode is set before the folder and config so that startup-only behaviour such as
        // loading a saved restore key is skipped.
        fixtureMode = true;
        SetFolder(dir, false);
        museConfig = config;
        autoMuse.IsChecked = true;
        // Waits at most 50 × 50 ms = 2.5 s for the automatic receive started by checking autoMuse
        // to finish.
        for (int i = 0; i < 50 && receiving; i++)
        {
            await Task.Delay(50);
        }
        // Stops the automatic timer so later batches run only through the explicit ExpectBatch
        // calls below.
        museTimer.Stop();
        using HttpClient fixture = new() { BaseAddress = new Uri(fixtureEndpoint) };
        MuseFixture muse = new(this, fixture, config, dir);
        using (HttpResponseMessage response = await fixture.GetAsync("fixture/stale-trash"))
        {
            // The fixture reports 404 for the stale trash request only if that request was never
            // made, so any other status means an old batch ran.
            if (response.StatusCode != HttpStatusCode.NotFound) throw new Exception("old batch executed");
        }
        // A second receive right after startup must find nothing, so a batch seen earlier is not
        // delivered again.
        if (await ReceiveOne(config) != "empty") throw new Exception("old batch was not ignored");
        await muse.ExpectBatch("empty-convert", "convert_checked", "no_checked");
        await muse.ExpectBatch("empty-trash", "trash_checked", "no_checked");
        // The favorite is added before marking, and it must survive both the convert and trash
        // passes below.
        favorites.Add(Path.Combine(dir, "favorite.png"));
        await muse.Mark("convert.png");
        await muse.Mark("broken.png");
        await muse.Mark("trashweb.webp");
        await muse.ExpectBatch("convert", "convert_checked", "partial");
        // After a partial convert, each marked source keeps its PNG. Only convert.png gains
        // exactly one WebP, while the favorite and unmarked files get none.
        if (!muse.Exists("convert.png") || !muse.Exists("convert.webp")
            || !muse.Exists("broken.png") || !muse.Exists("trashweb.webp")
            || muse.Exists("favorite.webp") || muse.Exists("untouched.webp")
            || Directory.EnumerateFiles(dir, "convert*.webp").Count() != 1)
            throw new Exception("conversion scope");
        // Asking again after the convert must not replay the same batch ID.
        if (await ReceiveOne(config) != "empty") throw new Exception("processed ID replayed");
        await muse.ExpectBatch("trash", "trash_checked", "done");
        // Trash removes only the marked broken.png and trashweb.webp, and leaves converted,
        // favorite and unmarked files.
        if (muse.Exists("broken.png") || muse.Exists("trashweb.webp")
            || !muse.Exists("convert.png") || !muse.Exists("convert.webp")
            || !muse.Exists("favorite.png") || !muse.Exists("untouched.png"))
            throw new Exception("trash scope");
        await muse.ExpectBatch("empty-after", "trash_checked", "no_checked");
        // Each empty-* step sends an action with nothing checked and expects the no_checked result
        // without any file changes.
        await muse.ExpectBatch("empty-convert-recycle", "convert_checked_recycle", "no_checked");
        await muse.Mark("finish.png");
        await muse.Mark("invalid.png");
        await muse.ExpectBatch("convert-recycle", "convert_checked_recycle", "partial");
        // Convert-and-recycle recycles finish.png only after its WebP is saved. Because
        // finish.webp already exists, the new file becomes "finish (2).webp" and carries prompt
        // data. invalid.png fails conversion, so it stays and gets no WebP.
        if (muse.Exists("finish.png") || !muse.Exists("finish (2).webp")
            || !muse.Exists("finish.webp") || !muse.Exists("invalid.png")
            || muse.Exists("invalid.webp") || !muse.Exists("favorite.png")
            || !muse.Exists("untouched.png") || !muse.Exists("convert.png")
            || PromptCollection.Read(Path.Combine(dir, "finish (2).webp")) == null)
            throw new Exception("recycle after confirmed save scope");
        // A failed conversion keeps its mark so it can be retried, and a recycled source loses its
        // mark.
        if (!marks.Any(x => Path.GetFileName(x.Path) == "invalid.png")
            || marks.Any(x => Path.GetFileName(x.Path) == "finish.png"))
            throw new Exception("preserve mark of failed conversion");
        File.WriteAllText(Path.Combine(dir, "muse-batch.ok"),
            "PASS: keep/convert/recycle batches, empty safety, save and archive before recycling, no overwrite, failure retains source, no replay");
    }

    /// <summary>
    /// When set, this replaces the file dialog. The self-check returns a fixed path or null to
    /// imitate a cancel.
    /// </summary>
    internal Func<string?>? PickImageFileForTest { get; set; }
    /// <summary>
    /// The self-check sets this to count opened images without showing the editor, then clears it
    /// to see the real editor window appear.
    /// </summary>
    internal Action<BitmapSource>? PresentImageForTest { get; set; }

    /// <summary>
    /// An async void handler, so callers cannot await it. Clicks are ignored while the shelf is
    /// busy or another external open is running, and a null pick means the dialog was cancelled.
    /// </summary>
    private async void OpenImage_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || openingExternalImage) return;
        string? file = (PickImageFileForTest ?? PickExternalImageFile)();
        if (file != null)
        {
            await OpenExternalImage(file);
        }
    }

    /// <summary>
    /// Uses the window's preview drag events, so a drop is judged and handled at the window before
    /// any child control sees it.
    /// </summary>
    private void EnableExternalImageOpening()
    {
        openImage.Click += OpenImage_Click;
        AllowDrop = true;
        PreviewDragEnter += SetExternalImageDropEffect;
        PreviewDragOver += SetExternalImageDropEffect;
        PreviewDrop += async (_, e) =>
        {
            // Marks the drop handled before awaiting so child controls do not also process it.
            e.Handled = true;
            await OpenDroppedImage(e.Data);
        };
    }

    /// <summary>
    /// Starts in the current shelf folder when it exists, and returns null when the dialog is
    /// cancelled.
    /// </summary>
    private string? PickExternalImageFile()
    {
        OpenFileDialog dialog = new()
        {
            Title = "加工する画像を開く",
            Filter = "画像ファイル (*.png;*.webp;*.jpg;*.jpeg)|*.png;*.webp;*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false
        };
        if (Directory.Exists(path)) dialog.InitialDirectory = path;
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Returns null when no file-drop format is present. The as-cast also yields null if the
    /// payload is not a string array.
    /// </summary>
    private static string[]? DroppedFiles(IDataObject data)
    {
        if (!data.GetDataPresent(DataFormats.FileDrop, false)) return null;
        return data.GetData(DataFormats.FileDrop, false) as string[];
    }

    /// <summary>
    /// Shows Copy only when the shelf is idle, the source allows copying, and exactly one file with
    /// a supported extension is dragged. Only the extension is checked here, so a corrupt .png
    /// still shows Copy and is rejected when opened.
    /// </summary>
    private void SetExternalImageDropEffect(object sender, DragEventArgs e)
    {
        string[]? files = busy || openingExternalImage
            || !e.AllowedEffects.HasFlag(DragDropEffects.Copy)
            ? null : DroppedFiles(e.Data);
        e.Effects = files != null && files.Length == 1
            && ExternalImageExtensions.Contains(Path.GetExtension(files[0]))
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    internal async Task<bool> OpenDroppedImage(IDataObject data)
    {
        // Returns quietly while busy. Only a wrong file count gets a status hint.
        if (busy || openingExternalImage) return false;
        string[]? files = DroppedFiles(data);
        if (files == null || files.Length != 1)
        {
            status.Text = "PNG・WebP・JPEG画像を1枚ずつドロップしてください。";
            return false;
        }
        return await OpenExternalImage(files[0]);
    }

    /// <summary>
    /// Self-check for picking, dropping and pasting. It uses a 7×5 Bgra32 blank image (stride 7×4 =
    /// 28 bytes, buffer 140 bytes) saved as PNG, WebP and JPEG, plus a text file with a .png name.
    /// </summary>
    internal static void VerifyExternalImageOpening(string root)
    {
        string shelfPath = Path.Combine(root, "shelf");
        string outside = Path.Combine(root, "outside");
        Directory.CreateDirectory(shelfPath); Directory.CreateDirectory(outside);
        BitmapSource image = BitmapSource.Create(7, 5, 96, 96,
            PixelFormats.Bgra32, null, new byte[7 * 5 * 4], 7 * 4);
        image.Freeze();
        string png = Path.Combine(outside, "試験.PNG"), webp = Path.Combine(outside, "試験.webp"),
            jpeg = Path.Combine(outside, "試験.jpg");
        EditorWindow.SaveImageAsync(image, png).GetAwaiter().GetResult();
        EditorWindow.SaveImageAsync(image, webp).GetAwaiter().GetResult();
        using (FileStream output = File.Create(jpeg))
        {
            JpegBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(image)); encoder.Save(output);
        }
        string invalid = Path.Combine(outside, "壊れた.png");
        File.WriteAllText(invalid, "not an image");
        // Snapshots the bytes of every outside file so the check can prove that opening never
        // rewrites a source.
        var originals = Directory.EnumerateFiles(outside)
            .ToDictionary(f => f, File.ReadAllBytes);
        Shelf shelf = new(shelfPath, true);
        if (!shelf.AllowDrop || !shelf.openImage.IsEnabled)
            throw new Exception("open or drop not available");

        // The probe counts each image presented and checks its decoded size.
        PasteProbe probe = new() { shelf = shelf, png = png, jpeg = jpeg, image = image };
        shelf.PresentImageForTest = probe.CheckDecoded;
        shelf.PickImageFileForTest = () => png;
        shelf.openImage.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // The click handler is async void, so the check runs the dispatcher in 20 ms frames until
        // the open finishes instead of awaiting it.
        while (shelf.openingExternalImage)
        {
            DispatcherFrame frame = new();
            DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(20) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start(); Dispatcher.PushFrame(frame);
        }
        if (probe.calls != 1) throw new Exception("open button did not load PNG");
        // A null pick imitates Cancel and must not present anything, so calls stays at 1.
        shelf.PickImageFileForTest = () => null;
        shelf.openImage.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (probe.calls != 1) throw new Exception("cancel opened an image");

        // WebP and JPEG drops each present once, bringing calls to 3.
        if (!Opened(shelf.OpenDroppedImage(Files(webp)))
            || !Opened(shelf.OpenDroppedImage(Files(jpeg))) || probe.calls != 3)
            throw new Exception("drop did not load WebP and JPEG");
        // Two files, a non-image extension, and a file that is not really an image are all
        // refused, leaving calls at 3.
        if (Opened(shelf.OpenDroppedImage(Files(png, jpeg)))
            || Opened(shelf.OpenDroppedImage(Files(Path.Combine(outside, "file.txt"))))
            || Opened(shelf.OpenDroppedImage(Files(invalid))) || probe.calls != 3)
            throw new Exception("invalid drop loaded an editor");
        // Opening must never copy anything into the shelf folder.
        if (Directory.EnumerateFiles(shelfPath).Any()
            || originals.Any(x => !File.ReadAllBytes(x.Key).SequenceEqual(x.Value)))
            throw new Exception("shelf or original file was modified");

        shelf.PresentImageForTest = null;
        string expectedTitle = "うちのこ画像棚 · 画像加工";
        bool modalSeen = false;
        // While running, this timer closes any visible non-shelf window titled as the editor. That
        // proves the real editor opened without leaving a modal window blocking the check.
        DispatcherTimer close = new() { Interval = TimeSpan.FromMilliseconds(20) };
        close.Tick += (_, _) =>
        {
            foreach (Window window in Application.Current.Windows.OfType<Window>())
            {
                if (ReferenceEquals(window, shelf) || !window.IsVisible) continue;
                if (window.Title != expectedTitle) continue;
                modalSeen = true; window.Close();
            }
        };
        // The shelf is shown so it has a PresentationSource, which the synthetic key events below
        // need.
        shelf.Show();
        shelf.PresentImageForTest = probe.CheckClipboard;

        // ClipboardData and PasteModifiers replace the real clipboard and keyboard state. A PNG
        // stream on the clipboard opens through the paste button (calls 4).
        shelf.ClipboardData = probe.PngStreamData;
        shelf.pasteImage.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (probe.calls != 4) throw new Exception("PNG-only clipboard did not open");

        shelf.ClipboardData = probe.PngBytesData;
        shelf.PasteModifiers = () => ModifierKeys.Control;
        PresentationSource keyboardSource = PresentationSource.FromVisual(shelf)
            ?? throw new Exception("missing keyboard target");
        KeyEventArgs paste = PasteKeyArgs();
        shelf.RaiseEvent(paste);
        // Ctrl+V with PNG bytes must be marked handled and open the image (calls 5).
        if (!paste.Handled || probe.calls != 5) throw new Exception("Ctrl+V PNG did not open");

        shelf.ClipboardData = () => new DataObject(DataFormats.UnicodeText, "plain text");
        KeyEventArgs textPaste = PasteKeyArgs();
        shelf.RaiseEvent(textPaste);
        // Ctrl+V with plain text must stay unhandled, so normal text pasting into controls keeps
        // working.
        if (textPaste.Handled || probe.calls != 5) throw new Exception("Ctrl+V intercepted normal text");

        // A file-drop clipboard opens asynchronously, so the dispatcher is run until the open
        // finishes (calls 6).
        shelf.ClipboardData = () => Files(png);
        KeyEventArgs filePaste = PasteKeyArgs();
        shelf.RaiseEvent(filePaste);
        while (shelf.openingExternalImage)
        {
            DispatcherFrame frame = new();
            DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(20) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start(); Dispatcher.PushFrame(frame);
        }
        if (!filePaste.Handled || probe.calls != 6) throw new Exception("Ctrl+V file copy did not open");
        shelf.PresentImageForTest = null;

        // With the hook cleared, pasting a bitmap must launch the actual editor, which the close
        // timer detects and closes.
        shelf.ClipboardData = probe.BitmapData;
        close.Start(); shelf.pasteImage.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); close.Stop();
        if (!modalSeen) throw new Exception("clipboard did not launch actual editor");

        modalSeen = false; close.Start();
        try
        {
            if (!Opened(shelf.OpenDroppedImage(Files(png))) || !modalSeen)
                throw new Exception("actual editing window not opened");
        }
        finally { close.Stop(); shelf.Close(); }
        return;

        static IDataObject Files(params string[] values) => new DataObject(DataFormats.FileDrop, values);
        // Runs dispatcher frames until the task completes instead of blocking on it, since
        // blocking the UI thread would stall continuations that need the dispatcher.
        static bool Opened(Task<bool> task)
        {
            while (!task.IsCompleted)
            {
                DispatcherFrame frame = new();
                DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(20) };
                timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
                timer.Start(); Dispatcher.PushFrame(frame);
            }
            return task.GetAwaiter().GetResult();
        }
        // Builds a V key-down event on the shelf's source with timestamp 0. The Ctrl state comes
        // from the PasteModifiers hook, not from the physical keyboard.
        KeyEventArgs PasteKeyArgs()
        {
            return new KeyEventArgs(Keyboard.PrimaryDevice, keyboardSource, 0, Key.V)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };
        }
    }

    private static string RestoreKeyPreference
    {
        // Stored in the same folder as the folder preference file.
        get => Path.Combine(Path.GetDirectoryName(Pref)!, "restore-key-path.txt");
    }

    /// <summary>
    /// Outside fixture mode, a saved key path is accepted only when its preference file holds 1 to
    /// 4096 bytes and LocalPlain accepts the text. Read errors are swallowed, so the shelf simply
    /// starts with no key registered.
    /// </summary>
    private void RestoreControls(WrapPanel row)
    {
        if (!fixtureMode)
        {
            try
            {
                FileInfo f = new(RestoreKeyPreference);
                if (f != null && f.Exists && f.Length is > 0 and <= 4096)
                {
                    string t = File.ReadAllText(RestoreKeyPreference);
                    if (LocalPlain(t)) restoreKeyFile = t;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }
        row.Children.Add(restoreKeyButton);
        row.Children.Add(forgetRestoreKey);
        row.Children.Add(restorePromptButton);
        restoreKeyButton.Click += (_, _) => RegisterRestoreKey();
        // Forgetting deletes only the preference file and never touches the key file itself. A
        // failed delete keeps the key registered.
        forgetRestoreKey.Click += (_, _) =>
        {
            if (busy) return;
            try
            {
                File.Delete(RestoreKeyPreference);
                restoreKeyFile = null;
                PaintRestoreControls();
                status.Text = "復元キーの登録を解除しました。元の鍵ファイルは変更していません。";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                status.Text = "キーの登録を解除できませんでした。";
            }
        };
        restorePromptButton.Click += async (_, _) => await RestoreSelectedPrompt();
        PaintRestoreControls();
    }

    private void PaintRestoreControls()
    {
        // The buttons are rebuilt from restoreKeyFile and busy each time. Restore is enabled only
        // for a selected entry whose cached prompt info has ciphertext but no positive prompt yet.
        restoreKeyButton.Content = restoreKeyFile == null ? "復元キーを登録" : "復元キーを変更";
        restoreKeyButton.IsEnabled = !busy;
        forgetRestoreKey.Visibility = restoreKeyFile != null ? Visibility.Visible : Visibility.Collapsed;
        forgetRestoreKey.IsEnabled = !busy;
        restorePromptButton.IsEnabled = !busy && restoreKeyFile != null
            && Selected is Entry e && prompts.TryGetValue(e, out PromptInfo? p)
            && p.Ciphertext != null && p.Positive == null;
    }

    /// <summary>
    /// The chosen file is checked with LocalPlain and ValidateKey before the path is saved, so an
    /// unusable key is never persisted. All failures show the same message.
    /// </summary>
    private void RegisterRestoreKey()
    {
        if (busy) return;
        OpenFileDialog dialog = new()
        {
            Title = "ミューズの生成時の鍵ファイルを選ぶ",
            Filter = "鍵ファイル (*.bin)|*.bin|すべてのファイル (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (!LocalPlain(dialog.FileName)) throw new IOException();
            LocalPromptRestore.ValidateKey(dialog.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(Pref)!);
            File.WriteAllText(RestoreKeyPreference, dialog.FileName);
            restoreKeyFile = dialog.FileName;
            PaintRestoreControls();
            status.Text = "復元キーを登録しました。対象をチェックするか1枚選んで、プロンプトの復元ボタンを押してください。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            status.Text = "鍵ファイルを登録できませんでした。生成時の32バイトの鍵ファイルを選んでください。";
        }
    }

    /// <summary>
    /// Runs off the UI thread. Entries are grouped by their collection file, case-insensitively,
    /// and split into chunks of 24 for SaveRestoredBatch; for example, 50 entries sharing one file
    /// mean saves of 24, 24 and 2. A LoadKey failure happens before the try block and goes to the
    /// caller. After loading, the key bytes are always zeroed.
    /// </summary>
    private static RestoreReport RestoreMarkedData(Entry[] work, string keyPath)
    {
        if (!LocalPlain(keyPath)) throw new IOException();
        byte[] key = LocalPromptRestore.LoadKey(keyPath);
        try
        {
            List<Entry> restored = new();
            List<string> errors = new();
            int skipped = 0;

            void Fail(Entry row, string why)
            {
                errors.Add(Path.GetFileName(row.Path) + ": " + why);
            }

            // A chunk that fails to save only affects its own rows. Chunks that were already saved
            // stay saved.
            foreach (Entry[] group in work.GroupBy(row => PromptCollection.FileFor(row.Path),
                         StringComparer.OrdinalIgnoreCase).SelectMany(g => g.Chunk(24)))
            {
                List<(Entry Row, PromptCollection.Restored Item)> ready = new();
                foreach (Entry row in group)
                {
                    try
                    {
                        if (!LocalPlain(row.Path)) throw new IOException();
                        PromptCollection.Restored? item = LocalPromptRestore.Prepare(row.Path,
                            row.Date.Ticks, row.Size, key);
                        // A null result from Prepare is counted as skipped, not failed. The
                        // self-check relies on this for plaintext images and prompts that were
                        // already restored.
                        if (item == null) { skipped++; continue; }
                        ready.Add((row, item));
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        Fail(row, "鍵が違うか非対応");
                    }
                    catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
                    {
                        Fail(row, "暗号文の形式が不正");
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or JsonException or InvalidOperationException)
                    {
                        Fail(row, "画像・台帳を読めません");
                    }
                }
                // Chunks with nothing prepared are not saved, so skipped or failed entries never
                // cause a write.
                if (ready.Count == 0) continue;
                try
                {
                    HashSet<string> saved = PromptCollection.SaveRestoredBatch(
                        ready.Select(x => x.Item).ToList());
                    foreach (Entry row in ready.Select(x => x.Row))
                    {
                        // A prepared row missing from the returned set was not saved and is
                        // reported as an image change.
                        if (saved.Contains(row.Path)) restored.Add(row);
                        else Fail(row, "画像が変更されました");
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or JsonException or InvalidOperationException)
                {
                    // When the whole save throws, every prepared row in that chunk is reported as
                    // failed.
                    foreach (Entry row in ready.Select(x => x.Row)) Fail(row, "生成情報JSONへ保存できません");
                }
            }
            return new RestoreReport(restored.ToArray(), skipped, errors.ToArray());
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    private async Task RestoreSelectedPrompt()
    {
        if (busy || restoreKeyFile is not { } keyPath) return;
        // Marked entries win over the selection. With neither, the method does nothing.
        Entry[] work = marks.Count > 0 ? marks.ToArray() : Selected is { } selected
            ? [selected] : Array.Empty<Entry>();
        if (work.Length == 0) return;
        busy = true; UpdateButtons(); status.Text = $"{work.Length} 枚のプロンプトを確認中…";
        try
        {
            // Only key-file errors reach the catch below. Per-image errors are returned in the
            // report instead.
            RestoreReport result = await Task.Run(() => RestoreMarkedData(work, keyPath));
            // Removing the restored rows from the prompts cache makes their prompt data be read
            // again.
            foreach (Entry row in result.Restored) prompts.TryRemove(row, out _);
            // The list is rebuilt only when a tag or search filter is active.
            if (tagsSelected.Count > 0 || searchBox.Text.Length > 0) Refresh(null);
            if (Selected is { } current && result.Restored.Contains(current))
                await ShowSelection();
            // Shows the restored, skipped and failed counts, then at most three error lines joined
            // by an ideographic space.
            status.Text = $"復元 {result.Restored.Length} 枚 / 対象外・復元済み {result.Skipped} 枚 / 失敗 {result.Errors.Length} 枚"
                + (result.Errors.Length == 0 ? "" : "  " + string.Join("\u3000", result.Errors.Take(3)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            status.Text = "復元キーを読めませんでした。32バイトの鍵ファイルを登録し直してください。";
        }
        finally
        {
            busy = false; UpdateButtons();
        }
    }

    /// <summary>No network: exercise every required key, scope and non-overwrite invariant.</summary>
    public void VerifyLocalBatch(string dir)
    {
        // Captures the file's current size and write time, which Prepare receives with the path.
        Entry Row(string leaf)
        {
            FileInfo f = new(Path.Combine(dir, leaf));
            return new(f.FullName, f.LastWriteTimeUtc, f.Length);
        }
        Entry target = Row("muse.png"), sameBatch = Row("second.png"), plain = Row("plain.png");
        string keyPath = Path.Combine(dir, "fixture.bin");
        byte[] oldBytes = File.ReadAllBytes(target.Path);
        // Restores one encrypted image; the plaintext image is skipped and gains no collection
        // record.
        RestoreReport first = RestoreMarkedData([target, plain], keyPath);
        if (first.Restored.Length != 1 || first.Skipped != 1 || first.Errors.Length != 0
            || PromptCollection.Read(plain.Path) != null) throw new Exception("plaintext changed");
        // The earlier target is skipped, second.png is restored, and the target image's bytes stay
        // unchanged.
        RestoreReport second = RestoreMarkedData([target, sameBatch, plain], keyPath);
        if (second.Restored.Length != 1 || second.Skipped != 2 || second.Errors.Length != 0
            || PromptInfo.Read(sameBatch.Path, false).Positive == null
            || !oldBytes.SequenceEqual(File.ReadAllBytes(target.Path))
            || PromptCollection.Read(plain.Path) != null) throw new Exception("batch restore or skipped metadata mismatch");
        // A wrong key gives exactly one error for third.png and writes nothing for it.
        RestoreReport failed = RestoreMarkedData([Row("third.png"), plain], Path.Combine(dir, "bad.bin"));
        if (failed.Restored.Length != 0 || failed.Skipped != 1 || failed.Errors.Length != 1
            || PromptCollection.Read(Path.Combine(dir, "third.png")) != null)
            throw new Exception("bad key or skip changed index");
        File.WriteAllText(Path.Combine(dir, "batch-restore.ok"),
            "PASS: mixed batch, plaintext omitted with no writes, prior restores skipped, wrong key leaves files unmodified");
    }

    private static string ThumbnailPref
    {
        // Kept in the same folder as the folder preference file.
        get => Path.Combine(Path.GetDirectoryName(Pref)!, "large-thumbnails.txt");
    }

    /// <summary>
    /// The folder preference lives at LocalApplicationData\LocalImageShelf\folder.txt. The other
    /// preference paths take their folder from this one, so changing it moves them all.
    /// </summary>
    private static string Pref
    {
        get
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(folder, "LocalImageShelf", "folder.txt");
        }
    }
}
