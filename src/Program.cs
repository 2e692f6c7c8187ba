/*
 * Runs the shelf window, or with a self-test switch runs one check and reports through marker
 * files in a given folder. Main first looks for an ffmpeg.exe in the application folder, then on
 * PATH, and hands the result to Images. It then matches the arguments against the test switches in
 * order. UI tests build a hidden Shelf, run the check from its Loaded handler, close it, and
 * return the exit code the handler set. File-level tests call PromptInfo, PromptCollection, Images
 * and the restore types directly. Each writes a pass or failure marker and returns 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

static class Program
{
    /// <summary>
    /// Checks that saving an edited image copies the source's ledger row to the destination
    /// folder's ledger, changing only Source to the new file name. It also checks that nothing is
    /// embedded in the saved file, that an existing file is never overwritten, and that a failed
    /// ledger write keeps the saved image. Returns 0 after writing edit-prompt.ok, or 1 after
    /// writing the exception text to edit-prompt.error.
    /// </summary>
    static int VerifyEditPrompt(string root)
    {
        try
        {
            // Source and destination are separate folders, so the copied row must go to a
            // different ledger than the source row.
            var source = Path.Combine(root, "src");
            var destination = Path.Combine(root, "dst");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            // A 4x4 Bgra32 image has a stride of 4 pixels × 4 bytes = 16, and 16 × 4 rows = 64
            // bytes in the buffer.
            var image = System.Windows.Media.Imaging.BitmapSource.Create(4, 4, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, new byte[64], 16);
            // Freezing makes the bitmap immutable, so the asynchronous save and the later edits
            // can use it from other threads.
            image.Freeze();
            var sourceImage = Path.Combine(source, "original.png");
            EditorWindow.SaveImageAsync(image, sourceImage).GetAwaiter().GetResult();
            // The seed is stored as text in both the parameters string and the workflow node, so
            // the checks below compare its exact digits rather than a parsed number.
            var workflow = System.Text.Json.JsonSerializer.SerializeToElement(new
            {
                nodes = new[] { new { type = "KSampler", widgets_values = new[] { "18446744073709551615" } } }
            });
            var raw = new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["parameters"] = System.Text.Json.JsonSerializer.SerializeToElement("fixture prompt\nSteps: 1, Seed: 18446744073709551615"),
                ["workflow"] = workflow
            };
            var sourceRecord = PromptInfo.BuildRecord(sourceImage, raw, new[] { "fixture prompt" }, new[] { "18446744073709551615" });
            PromptCollection.Put(sourceImage, sourceRecord);
            // The same copy rules are checked once for a PNG destination and once for a WebP
            // destination.
            foreach (var extension in new[] { ".png", ".webp" })
            {
                var destinationImage = Path.Combine(destination, "edited" + extension);
                // A true result means a ledger row was copied; the cases after the loop expect
                // false when no copy should happen.
                if (!EditorWindow.SaveEditedAsync(EditorWindow.Half(image), destinationImage, sourceImage)
                    .GetAwaiter().GetResult()) throw new Exception("copy not reported");
                // The expected row is a deep clone of the source row. Only Source changes, and it
                // holds the bare file name, not the full path.
                var expected = (System.Text.Json.Nodes.JsonObject)sourceRecord.DeepClone();
                expected["Source"] = Path.GetFileName(destinationImage);
                if (!System.Text.Json.Nodes.JsonNode.DeepEquals(expected, PromptCollection.Read(destinationImage)))
                    throw new Exception("wrong ledger row");
                // Reading back through PromptInfo shows that the shelf finds prompt, seed and
                // workflow from the ledger row alone, because the checks below forbid embedded
                // metadata.
                var copiedInfo = PromptInfo.Read(destinationImage, true);
                if (!copiedInfo.Prompts.Contains("fixture prompt") || !copiedInfo.Seeds.Contains("18446744073709551615")
                    || !copiedInfo.Workflow) throw new Exception("shelf display lost prompt");
                if (extension == ".png" && Images.Fields(destinationImage).Count != 0)
                    throw new Exception("embedded PNG metadata");
                if (extension == ".webp")
                {
                    using var reader = new BinaryReader(File.OpenRead(destinationImage));
                    // Position 12 skips the RIFF header: 4 bytes "RIFF", 4 bytes of size, 4 bytes
                    // "WEBP". The loop then walks chunk by chunk.
                    reader.BaseStream.Position = 12;
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        var chunk = new string(reader.ReadChars(4));
                        var size = reader.ReadUInt32();
                        if (chunk is "EXIF" or "XMP " or "ICCP") throw new Exception("embedded WebP metadata");
                        // RIFF chunks are padded to an even length, so a 5-byte chunk is followed
                        // by 6 bytes: 5 + (5 & 1) = 6.
                        reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                    }
                }
                // The saved image came from Half of a 4-pixel-wide source, so a width of 2 shows
                // that the edited pixels, not the original ones, were written.
                var preview = Images.Preview(destinationImage, extension == ".png" ? 0 : 100).GetAwaiter().GetResult();
                if (preview.PixelWidth != 2) throw new Exception("crop/rescale not saved");
                try
                {
                    // Saving again to the same path must throw IOException. The filter also
                    // requires the ledger row to be unchanged; if either condition fails, the
                    // exception reaches the outer catch and the test fails.
                    EditorWindow.SaveEditedAsync(image, destinationImage, sourceImage).GetAwaiter().GetResult();
                    throw new Exception("overwrite allowed");
                }
                catch (System.IO.IOException) when (System.Text.Json.Nodes.JsonNode
                    .DeepEquals(expected, PromptCollection.Read(destinationImage)))
                {
                }
            }
            // With no source path, the save must report no copy and leave no ledger row for the
            // new file.
            var uncheckedCopy = Path.Combine(destination, "unchecked.png");
            if (EditorWindow.SaveEditedAsync(image, uncheckedCopy, null).GetAwaiter().GetResult()
                || PromptCollection.Read(uncheckedCopy) is not null) throw new Exception("unchecked copy");
            // The source here is a file that has no ledger row, so again nothing may be copied.
            var noPromptCopy = Path.Combine(destination, "no-prompt.png");
            if (EditorWindow.SaveEditedAsync(image, noPromptCopy, uncheckedCopy).GetAwaiter().GetResult()
                || PromptCollection.Read(noPromptCopy) is not null) throw new Exception("empty source copied");
            // Using the WebP written in the loop as the source shows that a copied row can itself
            // be copied again.
            var copyAgain = Path.Combine(destination, "copy-again.webp");
            if (!EditorWindow.SaveEditedAsync(image, copyAgain, Path.Combine(destination, "edited.webp"))
                .GetAwaiter().GetResult() || !PromptInfo.Read(copyAgain, false).Prompts.Contains("fixture prompt"))
                throw new Exception("WebP source copy");
            var failureFolder = Path.Combine(root, "invalid-ledger");
            Directory.CreateDirectory(failureFolder);
            var failureDestination = Path.Combine(failureFolder, "edited.png");
            // The destination folder's ledger file is created ahead of time with content {}. The
            // save must then fail with IOException, yet the image file must exist and the ledger
            // text must be left as it was.
            var ledger = PromptCollection.FileFor(failureDestination);
            File.WriteAllText(ledger, "{}");
            try
            {
                EditorWindow.SaveEditedAsync(image, failureDestination, sourceImage).GetAwaiter().GetResult();
                throw new Exception("ledger error not returned");
            }
            catch (System.IO.IOException) when (File.Exists(failureDestination) && File.ReadAllText(ledger) == "{}")
            {
            }
            // Copying must never change the source image's own ledger row.
            if (!System.Text.Json.Nodes.JsonNode.DeepEquals(sourceRecord, PromptCollection.Read(sourceImage)))
                throw new Exception("source changed");
            File.WriteAllText(Path.Combine(root, "edit-prompt.ok"),
                "PNG and WebP copy to separate destination ledger; preview readback; no embedded metadata; " +
                "disabled copy and missing metadata; no overwrite; metadata failure preserves image");
            return 0;
        }
        catch (Exception failure)
        {
            File.WriteAllText(Path.Combine(root, "edit-prompt.error"), failure.ToString());
            return 1;
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // PATH entries are split on semicolons, with empty entries dropped, and surrounding quotes
        // are trimmed from each entry. The application folder comes first, so a bundled ffmpeg.exe
        // wins over one on PATH. Codec is null when none is found.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        Images.Codec = new[] { AppContext.BaseDirectory }.Concat(paths)
            .Select(path => Path.Combine(path.Trim('"'), "ffmpeg.exe")).FirstOrDefault(File.Exists);
        if (args.Length == 2 && args[0] == "--self-test-open-image")
        {
            Directory.CreateDirectory(args[1]);
            try
            {
                // OnExplicitShutdown keeps the Application alive while the test opens and closes
                // its own windows.
                new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                Shelf.VerifyExternalImageOpening(args[1]);
                File.WriteAllText(Path.Combine(args[1], "open-image.ok"),
                    "PASS: button, cancel, valid inputs, rejected inputs, unchanged files, " +
                    "actual editor, PNG and bitmap clipboard, file clipboard, keyboard and text preservation");
                return 0;
            }
            catch (Exception failure)
            {
                File.WriteAllText(Path.Combine(args[1], "open-image.error"), failure.ToString());
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--self-test-edit-text")
        {
            Directory.CreateDirectory(args[1]);
            try
            {
                new System.Windows.Application();
                EditorWindow.VerifyTextTool(args[1]);
                File.WriteAllText(Path.Combine(args[1], "text.ok"),
                    "PASS: edit toolbar, multiline Japanese, color and outline, scaling and rotation, placement, "
                    + "PNG and WebP lossless save, undo");
                return 0;
            }
            catch (Exception failure)
            {
                File.WriteAllText(Path.Combine(args[1], "text.error"), failure.ToString());
                return 1;
            }
        }
        // The Shelf is made invisible and kept out of the taskbar and focus. The async Loaded
        // handler runs the check, and closing the window in finally ends Run, which then returns
        // the code the handler set.
        if (args.Length == 2 && args[0] == "--self-test-slideshow")
        {
            var application = new System.Windows.Application();
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            int code = 1;
            window.Loaded += async (_, _) =>
            {
                try
                {
                    await window.VerifySlideshowUi(args[1]);
                    File.WriteAllText(Path.Combine(args[1], "slideshow.ok"),
                        "PASS: header, selected image, filtered PNG and WebP separately, timer, pause, loop, "
                        + "no repetition in shuffle");
                    code = 0;
                }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[1], "slideshow.error"), failure.ToString()); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        // Not a UI test, so it runs without creating an Application.
        if (args.Length == 2 && args[0] == "--self-test-edit-prompt")
            return VerifyEditPrompt(args[1]);
        // Converts the same image twice. Different output paths and a surviving source file show
        // that conversion neither overwrites nor removes anything.
        if (args.Length == 2 && args[0] == "--self-test")
        {
            try
            {
                var image = args[1];
                var first = Images.Convert(image, 86, false).GetAwaiter().GetResult();
                var second = Images.Convert(image, 86, false).GetAwaiter().GetResult();
                if (first.Path == second.Path || !File.Exists(image)) throw new Exception("collision");
                var info = PromptInfo.Read(first.Path, false);
                // The workflow must survive conversion, and the described parameters must still
                // contain the seed's full digits.
                if (!info.Raw.ContainsKey("workflow") || !Images.Describe(info.Raw).Contains("18446744073709551615"))
                    throw new Exception("metadata");
                using var data = File.OpenRead(first.Path);
                using var reader = new BinaryReader(data);
                // The WebP header is checked field by field: "RIFF", a size that is skipped, then
                // "WEBP". Chunks are then walked with even padding, as in VerifyEditPrompt.
                if (new string(reader.ReadChars(4)) != "RIFF") throw new Exception("not RIFF");
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WEBP") throw new Exception("not WebP");
                while (data.Position < data.Length)
                {
                    var name = new string(reader.ReadChars(4));
                    var size = reader.ReadUInt32();
                    if (name is "EXIF" or "XMP " or "ICCP") throw new Exception("unexpected metadata");
                    data.Seek(size + (size & 1), SeekOrigin.Current);
                }
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(image)!, "test.ok"),
                    "OK: metadata exact seed, no embedded metadata, valid WebP, source retained, no overwrite");
                return 0;
            }
            catch (Exception failure)
            {
                // Only the exception message is written here, not the stack trace.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(args[1])!, "test.error"), failure.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--self-test-trash-button")
        {
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            var application = new System.Windows.Application();
            int code = 1;
            window.Loaded += async (_, _) =>
            {
                try { await window.VerifyTrashButton(args[1]); code = 0; }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[1], "trash-button.error"), failure.Message); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        if (args.Length == 2 && args[0] == "--self-test-bulk")
        {
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            var application = new System.Windows.Application();
            int code = 1;
            window.Loaded += (_, _) =>
            {
                try { window.VerifyBulk(args[1]); code = 0; }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[1], "bulk.error"), failure.Message); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        if (args.Length == 2 && args[0] == "--self-test-ui")
        {
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            var application = new System.Windows.Application();
            int code = 1;
            window.Loaded += async (_, _) =>
            {
                try { await window.VerifyUi(args[1]); code = 0; }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[1], "ui.error"), failure.Message); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        if (args.Length == 4 && args[0] == "--self-test-muse-batch")
        {
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            var application = new System.Windows.Application();
            int code = 1;
            window.Loaded += async (_, _) =>
            {
                try { await window.VerifyMuseBatch(args[1], args[2], args[3]); code = 0; }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[2], "muse-batch.error"), failure.ToString()); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        if (args.Length == 3 && args[0] == "--self-test-muse")
        {
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            var application = new System.Windows.Application();
            int code = 1;
            window.Loaded += async (_, _) =>
            {
                try { await window.VerifyMuse(args[1], args[2]); code = 0; }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[2], "muse.error"), failure.Message); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        // The same cipher-rule.ok file receives either the pass text or the failure message, so a
        // caller must read its content.
        if (args.Length == 2 && args[0] == "--self-test-cipher-rule")
        {
            var folder = args[1];
            var marker = Path.Combine(folder, "cipher-rule.ok");
            try
            {
                var encryptedPath = Path.Combine(folder, "encrypted.png");
                var customPath = Path.Combine(folder, "custom.png");
                var ciphertext = "Zml4dHVyZQ==";
                // With the default rule, encrypted.png yields its ciphertext and custom.png yields
                // none.
                if (PromptInfo.Read(encryptedPath, false).Ciphertext != ciphertext
                    || PromptInfo.Read(customPath, false).Ciphertext != null)
                    throw new Exception("default format");

                var settingsPath = Path.Combine(folder, "config-test.json");
                // A custom node and field rule must survive saving and loading and compare equal
                // to the rule that was built.
                var rule = PromptCipherRule.Validate("OtherDecrypt", "opaque_data");
                rule.Save(settingsPath);
                var loaded = PromptCipherRule.Load(settingsPath);
                if (loaded != rule) throw new Exception("setting round-trip");

                // Once active, the custom rule reads the ciphertext from custom.png instead of
                // encrypted.png. Reading with true then places the same text in the PNG's ledger
                // row under ciphertext_b64.
                PromptCipherRule.Activate(loaded);
                if (PromptInfo.Read(encryptedPath, false).Ciphertext != null
                    || PromptInfo.Read(customPath, true).Ciphertext != ciphertext
                    || PromptCollection.Read(customPath)?["ciphertext_b64"]?.GetValue<string>() != ciphertext)
                    throw new Exception("custom format to PNG ledger");

                // A rule built from blank names stops ciphertext from being read, but the
                // ciphertext_b64 already in the ledger must stay as it was.
                PromptCipherRule.Validate("", "").Save(settingsPath);
                PromptCipherRule.Activate(PromptCipherRule.Load(settingsPath));
                if (PromptInfo.Read(customPath, true).Ciphertext != null
                    || PromptCollection.Read(customPath)?["ciphertext_b64"]?.GetValue<string>() != ciphertext)
                    throw new Exception("disabled or old data changed");

                File.WriteAllText(marker,
                    "PASS: existing default, saved custom node/field, exact ledger export, disabled preserves old data");
                return 0;
            }
            catch (Exception failure)
            {
                File.WriteAllText(marker, failure.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--self-test-batch-restore")
        {
            var window = new Shelf(null, true) { Opacity = 0, ShowInTaskbar = false, ShowActivated = false };
            var application = new System.Windows.Application();
            int code = 1;
            window.Loaded += (_, _) =>
            {
                try { window.VerifyLocalBatch(args[1]); code = 0; }
                catch (Exception failure) { File.WriteAllText(Path.Combine(args[1], "batch-restore.error"), failure.Message); }
                finally { window.Close(); }
            };
            application.Run(window);
            return code;
        }
        if (args.Length == 2 && args[0] == "--self-test-local-restore")
        {
            var folder = args[1];
            var marker = Path.Combine(folder, "local-restore.ok");
            try
            {
                var source = Path.Combine(folder, "muse.png");
                var key = Path.Combine(folder, "fixture.bin");
                var wrongKey = Path.Combine(folder, "bad.bin");

                // The key file must decode the reference ciphertext to this exact Unicode text
                // before the test touches any image.
                var expected = "decryption test prompt, 復号テスト用の文です。1girl, solo, white dress";
                var providedCiphertext =
                    "AAECAwQFBgcICQoLYyOAL+aXq6Vi7w6hfcYPMLU6pVAHuwM3OMdYP/yj4RuCE0IRtLut" +
                    "rrqJ6mp9f2xnbJvLsKN8GX+NZszvsucgLNq06VKFo7tAP2F6YE24Iv3fnIasWlAwM0op" +
                    "DwkWn6OI7g==";
                if (LocalPromptRestore.Decode(providedCiphertext, File.ReadAllBytes(key)) != expected)
                    throw new Exception("provided reference vector mismatch");

                // The file's last-write ticks and length are captured once and passed to every
                // Restore call below.
                var info = new FileInfo(source);
                PromptInfo.Read(source, true);
                bool wrongKeyRejected = false;
                // A wrong key must throw CryptographicException and leave Positive unset on the
                // record.
                try { LocalPromptRestore.Restore(source, wrongKey, info.LastWriteTimeUtc.Ticks, info.Length); }
                catch (System.Security.Cryptography.CryptographicException) { wrongKeyRejected = true; }
                if (!wrongKeyRejected || PromptInfo.Read(source, false).Positive != null)
                    throw new Exception("wrong key changed record");

                if (!LocalPromptRestore.Restore(source, key, info.LastWriteTimeUtc.Ticks, info.Length))
                    throw new Exception("not restored");
                var after = PromptInfo.Read(source, false);
                // The restored positive prompt must match, must not appear among the original
                // prompts, and must come with the single seed "41". The PNG bytes must equal
                // original.png, so restoring writes only to the ledger.
                if (after.Positive != "ローカル復元テスト🌙, " + new string('x', 150)
                    || after.OriginalPrompts.Contains(after.Positive)
                    || after.Seeds.Single() != "41"
                    || !File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(Path.Combine(folder, "original.png"))))
                    throw new Exception("positive, seed, privacy, or source mismatch");

                // Flipping one bit of the stored ciphertext must make decoding throw, so a changed
                // input is rejected rather than decoded.
                var modifiedCiphertext = Convert.FromBase64String(after.Ciphertext!.Replace('-', '+').Replace('_', '/'));
                modifiedCiphertext[13] ^= 1;
                wrongKeyRejected = false;
                try { LocalPromptRestore.Decode(Convert.ToBase64String(modifiedCiphertext), File.ReadAllBytes(key)); }
                catch (System.Security.Cryptography.CryptographicException) { wrongKeyRejected = true; }
                if (!wrongKeyRejected) throw new Exception("tampered input accepted");

                // A second Restore on a record that is already restored returns false.
                if (LocalPromptRestore.Restore(source, key, info.LastWriteTimeUtc.Ticks, info.Length))
                    throw new Exception("duplicate restoration");

                // Converting to WebP must carry the restored positive prompt over to the new file.
                var webp = Images.Convert(source, 86, false).GetAwaiter().GetResult().Path;
                if (PromptInfo.Read(webp, false).Positive != after.Positive)
                    throw new Exception("restored data missing after WebP conversion");

                File.WriteAllText(marker,
                    "PASS: compatible with actual ComfyUI node, Unicode, wrong key and changed tag rejected, "
                    + "PNG unchanged, local JSON only");
                return 0;
            }
            catch (Exception failure)
            {
                // The exception type name is kept because CryptographicException failures are part
                // of what this test checks.
                File.WriteAllText(marker, failure.GetType().Name + ": " + failure.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--self-test-png-export")
        {
            var folder = args[1];
            var marker = Path.Combine(folder, "export.ok");
            try
            {
                var encryptedPath = Path.Combine(folder, "encrypted.png");
                var plainPath = Path.Combine(folder, "plain.png");
                var encrypted = PromptInfo.Read(encryptedPath, false);
                // Reading the graph must give the ciphertext, exactly one original (negative)
                // prompt, and one seed.
                if (encrypted.Ciphertext != "Zml4dHVyZQ==" || encrypted.OriginalPrompts.Single() != "fixture negative"
                    || encrypted.Seeds.Single() != "18446744073709551615")
                    throw new Exception("wrong graph extraction");

                // An extra unknown field is put into the ledger row to check that exporting keeps
                // fields it does not recognise.
                var before = PromptInfo.BuildRecord(encryptedPath, encrypted.Raw, encrypted.OriginalPrompts, encrypted.Seeds);
                before["UnknownField"] = "preserved";
                PromptCollection.Put(encryptedPath, before);
                PromptInfo.Read(encryptedPath, true);
                PromptInfo.Read(plainPath, true);

                var after = PromptCollection.Read(encryptedPath) ?? throw new Exception("missing record");
                // Exporting may only add ciphertext_b64. It must not add Positive, and once
                // ciphertext_b64 is removed, the row must equal the row that was put.
                if (after["ciphertext_b64"]?.GetValue<string>() != encrypted.Ciphertext || after.ContainsKey("Positive"))
                    throw new Exception("ciphertext not exported correctly");
                after.Remove("ciphertext_b64");
                if (!System.Text.Json.Nodes.JsonNode.DeepEquals(before, after))
                    throw new Exception("existing metadata changed");

                var legacy = Path.Combine(folder, "legacy.png");
                File.Copy(encryptedPath, legacy);
                before["Source"] = "legacy.png";
                // The legacy case keeps its row in a companion JSON next to the image, not in the
                // ledger. Reading it with true must still export the ciphertext to the ledger.
                File.WriteAllText(PromptInfo.Companion(legacy), before.ToJsonString());
                PromptInfo.Read(legacy, true);
                if (PromptCollection.Read(legacy)?["ciphertext_b64"]?.GetValue<string>() != encrypted.Ciphertext)
                    throw new Exception("legacy PNG export missing");

                // Migrate hands each companion file it has handled to the callback. Here the
                // callback renames the file to .checked, and the test expects exactly one
                // migration and no conflicts.
                var (migrated, conflicts) = PromptCollection.Migrate(new[] { legacy }, side =>
                {
                    File.Move(side, side + ".checked");
                });
                if (migrated != 1 || conflicts != 0 || !File.Exists(PromptInfo.Companion(legacy) + ".checked"))
                    throw new Exception("verified legacy metadata not migrated");

                if ((PromptCollection.Read(plainPath) ?? throw new Exception("plain metadata missing"))
                        .ContainsKey("ciphertext_b64")
                    || !PromptInfo.Read(plainPath, false).Prompts.Contains("fixture plain"))
                    throw new Exception("plaintext regression");

                // Reading both images again must leave the ledger bytes unchanged, and the folder
                // must hold only one .json file. That file is the ledger, since the legacy
                // companion was renamed away.
                var indexFile = PromptCollection.FileFor(encryptedPath);
                var bytesBefore = File.ReadAllBytes(indexFile);
                PromptInfo.Read(encryptedPath, true);
                PromptInfo.Read(plainPath, true);
                if (!File.ReadAllBytes(indexFile).SequenceEqual(bytesBefore) || Directory.GetFiles(folder, "*.json").Length != 1)
                    throw new Exception("duplicate export");

                // The ciphertext in the prompt JSON is replaced by 12000 characters, and Cipher
                // must return all of them without shortening.
                var workflow = new Dictionary<string, System.Text.Json.JsonElement>(encrypted.Raw);
                workflow["prompt"] = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(
                    encrypted.Raw["prompt"].GetRawText().Replace("Zml4dHVyZQ==", new string('A', 12000)));
                var legacyCiphertext = PromptRestore.Cipher(workflow);
                if (legacyCiphertext == null || legacyCiphertext.Length != 12000) throw new Exception("legacy mailbox limit");

                File.WriteAllText(marker,
                    "PASS: existing PNG ledger enriched losslessly, plaintext unchanged, no duplicate JSON, long ciphertext retained");
                return 0;
            }
            catch (Exception failure)
            {
                File.WriteAllText(marker, failure.Message);
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--self-test-collection")
        {
            var folder = args[1];
            var marker = Path.Combine(folder, "collection.ok");
            try
            {
                Directory.CreateDirectory(folder);
                var first = Path.Combine(folder, "a.png");
                var second = Path.Combine(folder, "a.webp");
                var broken = Path.Combine(folder, "broken.webp");
                var conflict = Path.Combine(folder, "conflict.webp");
                var orphan = Path.Combine(folder, "orphan.prompt.json");
                // The image files are 3-byte placeholders; the test only needs files that exist,
                // not valid images.
                foreach (var image in new[] { first, second, broken, conflict }) File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
                var expected = System.Text.Json.JsonSerializer.SerializeToNode(new
                {
                    Version = 3, Source = "a.png", Metadata = new { parameters = "fixture, Seed: 18446744073709551615" },
                    Positive = "fixture restored", PositiveCipherSha256 = "ABC", UnknownField = new { keep = true }
                }, options: null)!.AsObject();
                // a.png, a.webp and conflict.webp get identical companion rows; conflict.webp also
                // gets a different row already in its ledger.
                foreach (var image in new[] { first, second, conflict })
                    File.WriteAllText(PromptInfo.Companion(image), expected.ToJsonString());
                // orphan.prompt.json has no image and must be left alone. broken.webp's companion
                // is not JSON.
                File.WriteAllText(orphan, "{}");
                File.WriteAllText(PromptInfo.Companion(broken), "not JSON");
                var conflicting = (System.Text.Json.Nodes.JsonObject)expected.DeepClone();
                conflicting["Positive"] = "another record";
                PromptCollection.Put(conflict, conflicting);

                var safeMoved = new System.Collections.Generic.List<string>();
                // The expected outcome is 2 migrated (a.png and a.webp) and 2 protected (the
                // unreadable broken.webp and conflict.webp with its differing row). The callback
                // runs only for the 2 migrated companions, and every protected or orphan companion
                // stays on disk.
                var (migrated, protectedPairs) = PromptCollection.Migrate(
                    new[] { first, second, broken, conflict }, side =>
                {
                    safeMoved.Add(side);
                    File.Move(side, side + ".fixture-recycled");
                });
                if (migrated != 2 || protectedPairs != 2 || safeMoved.Count != 2 || !File.Exists(orphan)
                    || !File.Exists(PromptInfo.Companion(broken)) || !File.Exists(PromptInfo.Companion(conflict)))
                    throw new Exception("unsafe migration");
                // PNG and WebP images in one folder end up in two separate *-data.json files. The
                // a.webp row equals the companion exactly, Source "a.png" included, so migration
                // copies a row as it is.
                if (Directory.EnumerateFiles(folder, "*-data.json").Count() != 2
                    || !System.Text.Json.Nodes.JsonNode.DeepEquals(PromptCollection.Read(second), expected))
                    throw new Exception("wrong grouped metadata");

                var movedDirectory = Path.Combine(folder, "sub");
                Directory.CreateDirectory(movedDirectory);
                var moved = Path.Combine(movedDirectory, "new.webp");
                // MoveImage must move the file into another folder and carry its ledger row along.
                PromptCollection.MoveImage(second, moved);
                if (File.Exists(second) || !File.Exists(moved) || PromptCollection.Read(moved)?["Positive"]?.GetValue<string>()
                        != "fixture restored") throw new Exception("move lost metadata");

                var originalTime = File.GetLastWriteTimeUtc(moved);
                var imageRecycled = moved + ".recycled";
                // A new 4-byte file at the same path must not pick up the old row. Putting back
                // the original file and its last-write time must bring the row back, which matches
                // how restoring from the recycle bin behaves.
                File.Move(moved, imageRecycled);
                File.WriteAllBytes(moved, new byte[] { 1, 2, 3, 4 });
                if (PromptCollection.Read(moved) != null) throw new Exception("new file received old prompt");
                File.Delete(moved);
                File.Move(imageRecycled, moved);
                File.SetLastWriteTimeUtc(moved, originalTime);
                if (PromptCollection.Read(moved)?["Positive"]?.GetValue<string>() != "fixture restored")
                    throw new Exception("recycle restore lost prompt");

                var unrelated = Path.Combine(folder, "unrelated");
                Directory.CreateDirectory(unrelated);
                var imageWithUnrelatedRecord = Path.Combine(unrelated, "case.webp");
                File.WriteAllBytes(imageWithUnrelatedRecord, new byte[] { 1 });
                File.WriteAllText(PromptInfo.Companion(imageWithUnrelatedRecord), expected.ToJsonString());
                // The ledger path for this image already holds unrelated JSON. Migration must
                // count the pair as blocked, must never call the callback (which throws here), and
                // must keep both files.
                var unrelatedRecord = PromptCollection.FileFor(imageWithUnrelatedRecord);
                File.WriteAllText(unrelatedRecord, "{\"unrelated\":true}");
                var (unrelatedMigrated, blockedPairs) = PromptCollection.Migrate(new[] { imageWithUnrelatedRecord },
                    _ => throw new Exception("wrong recycle"));
                if (unrelatedMigrated != 0 || blockedPairs != 1 || !File.Exists(PromptInfo.Companion(imageWithUnrelatedRecord))
                    || !File.ReadAllText(unrelatedRecord).Contains("unrelated"))
                    throw new Exception("overwrote unrelated file");
                File.WriteAllText(marker,
                    "PASS: two indexes, full legacy preservation, conflicts/invalid/orphans left intact, "
                    + "move and recycle restore, unrelated JSON preserved");
                return 0;
            }
            catch (Exception failure)
            {
                File.WriteAllText(marker, failure.Message);
                return 1;
            }
        }
        // "--folder" and "--image" both pass their path to Shelf as the start path; any other
        // arguments open the shelf with none. Run's exit code becomes the process exit code.
        var startPath = args.Length == 2 && (args[0] is "--folder" or "--image") ? args[1] : null;
        return new System.Windows.Application().Run(new Shelf(startPath, false));
    }
}
