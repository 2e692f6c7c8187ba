/*
 * Hosts a modal editor that shows a bitmap scaled to fit a black viewport and turns a mouse drag
 * into a pixel rectangle. Each edit goes through ApplyEdit, so Undo can step back through earlier
 * bitmaps. The selection outline, the status text and every tool read the shared pixels field and
 * selection rectangle. Fit and ToPixels convert between viewport and pixel coordinates. Saving
 * goes through SaveEditedAsync: SaveImageAsync encodes to a temporary file, piping through FFmpeg
 * for WebP, and moves it into place without overwriting, then the source's JSON record is copied
 * if requested. VerifyTextTool drives the text tool, saving and undo end to end on hidden windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using Path = System.IO.Path;

/// <summary>Small image-processing tool combining manual crop/effects and text overlay.</summary>
sealed class EditorWindow : Window
{
    /// <summary>
    /// The bitmap currently shown and edited; apart from the constructor, only Replace assigns it,
    /// and every tool reads from it.
    /// </summary>
    BitmapSource pixels;
    /// <summary>
    /// Undo stack of earlier bitmaps, each paired with the selection it had; the newest entry is
    /// Last, and ApplyEdit trims from First.
    /// </summary>
    readonly LinkedList<(BitmapSource Bitmap, Int32Rect Selection)> history = new();
    /// <summary>
    /// Running sum of EstimateBytes over the history entries, kept in step by ApplyEdit and Undo so
    /// trimming never rescans the list.
    /// </summary>
    long historyBytes;
    Button undoButton;
    readonly string sourcePath, saveDirectory;
    readonly CheckBox inheritPrompt = new()
    {
        Content = "プロンプトを引き継ぐ（JSONのみ）",
        Margin = new Thickness(6, 4, 4, 4), VerticalAlignment = VerticalAlignment.Center
    };
    readonly Grid viewport = new() { Background = Brushes.Black, ClipToBounds = true };
    readonly Image preview = new() { Stretch = Stretch.Uniform, IsHitTestVisible = false };
    readonly Canvas overlay = new() { IsHitTestVisible = false };
    readonly Rectangle outline = new()
    {
        Stroke = Brushes.Gold, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(30, 255, 215, 0)),
        Visibility = Visibility.Collapsed
    };
    readonly TextBlock status = new() { Margin = new Thickness(8, 3, 8, 6) };
    /// <summary>
    /// Pixel-space anchor of an ongoing drag, null when no drag is active; cleared on button
    /// release, capture loss or Escape.
    /// </summary>
    Point? dragStart;
    /// <summary>
    /// Selected region in image pixels; an empty or zero-sized rectangle means no selection, which
    /// Cropped and Fill reject.
    /// </summary>
    Int32Rect selection = Int32Rect.Empty;

    /// <summary>
    /// Counts four bytes per pixel whatever the actual format, e.g. 1000 × 800 gives 3,200,000.
    /// </summary>
    static long EstimateBytes(BitmapSource bitmap) => (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
    /// <summary>
    /// Pushes the current bitmap and selection, then drops the oldest entries while more than 10
    /// are held, or while the estimate exceeds 128 MiB and more than one entry remains, so the
    /// latest undo step always survives. keepSelection carries the selection onto the new bitmap
    /// and suits edits that keep the image size.
    /// </summary>
    void ApplyEdit(BitmapSource edited, bool keepSelection = false)
    {
        history.AddLast((pixels, selection));
        historyBytes += EstimateBytes(pixels);
        while (history.Count > 10 || history.Count > 1 && historyBytes > 128L * 1024 * 1024)
        {
            historyBytes -= EstimateBytes(history.First!.Value.Bitmap);
            history.RemoveFirst();
        }
        Replace(edited, keepSelection);
        if (undoButton != null) undoButton.IsEnabled = true;
    }
    /// <summary>
    /// Pops the newest entry and restores its selection along with its bitmap; passing true to
    /// Replace stops it from clearing the selection just restored. Does nothing when history is
    /// empty.
    /// </summary>
    void Undo()
    {
        var item = history.Last; if (item == null) return;
        historyBytes -= EstimateBytes(item.Value.Bitmap);
        history.RemoveLast();
        selection = item.Value.Selection; Replace(item.Value.Bitmap, true);
        if (undoButton != null) undoButton.IsEnabled = history.Count > 0;
    }

    /// <summary>Open the editor for a copied image; saving still writes a new file.</summary>
    internal static void ShowPasted(Window owner, BitmapSource bitmap, string saveDirectory)
=> new EditorWindow(owner, null, bitmap, saveDirectory).ShowDialog();

    /// <summary>
    /// Loads the file through Images.Preview, passing 16383 for anything but PNG and 0 for PNG,
    /// then shows the editor modally. Load failures become a message box, so the caller's await
    /// does not throw them.
    /// </summary>
    internal static async Task Show(Window owner, string sourcePath)
    {
        try
        {
            BitmapImage image = await Images.Preview(sourcePath,
                !Path.GetExtension(sourcePath).Equals(".png", StringComparison.OrdinalIgnoreCase) ? 16383 : 0);
            new EditorWindow(owner, sourcePath, image).ShowDialog();
        }
        catch (Exception error) { MessageBox.Show(owner, error.Message, "画像を開けませんでした", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// sourcePath is null for pasted images, which disables prompt inheritance and makes SaveAsync
    /// suggest a timestamped name in saveDirectory.
    /// </summary>
    EditorWindow(Window owner, string sourcePath, BitmapSource bitmap, string saveDirectory = null)
    {
        Owner = owner; Title = "うちのこ画像棚 · 画像加工"; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 950; Height = 700; MinWidth = 560; MinHeight = 350;
        this.sourcePath = sourcePath;
        this.saveDirectory = saveDirectory;
        pixels = bitmap;

        DockPanel panel = new(); WrapPanel bar = new() { Margin = new Thickness(4) };
        DockPanel.SetDock(bar, Dock.Top); DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(bar); panel.Children.Add(status); panel.Children.Add(viewport);
        viewport.Children.Add(preview); viewport.Children.Add(overlay); overlay.Children.Add(outline);
        Content = panel;

        // Each tool runs inside AddButton's handler, so the InvalidOperationException for a
        // missing selection becomes a warning box. Text and fill keep the selection because they
        // keep the image size; crop and halving drop it.
        AddButton(bar, "文字入れ…", () => { ImageTextWindow dialog = new(this, pixels); if (dialog.ShowDialog() == true && dialog.Result != null) ApplyEdit(dialog.Result, true); });
        AddButton(bar, "切り出し", () => ApplyEdit(Cropped()));
        AddButton(bar, "黒塗り", () => Fill(0));
        AddButton(bar, "白塗り", () => Fill(255));
        // Copies without changing the bitmap, so no history entry is made.
        AddButton(bar, "選択範囲をコピー", () => Clipboard.SetImage(Cropped()));
        AddButton(bar, "50%縮小", () => ApplyEdit(Half(pixels)));
        undoButton = AddButton(bar, "元に戻す (Ctrl+Z)", Undo); undoButton.IsEnabled = false;
        // Ctrl+Z reaches Undo through the standard Undo command; its CanExecute follows the
        // history count separately from the button's IsEnabled.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,
            (_, e) => { Undo(); e.Handled = true; }, (_, e) => { e.CanExecute = history.Count > 0; e.Handled = true; }));

        Button saveButton = new()
        {
            Content = "別ファイルとして保存…", Margin = new Thickness(3), Padding = new Thickness(8, 3, 8, 3)
        };
        saveButton.Click += async (_, _) =>
        {
            // Disabling the button stops a second save while the dialog or encoding is still
            // awaited; the message box is skipped if the window has closed meanwhile.
            saveButton.IsEnabled = false;
            try { await SaveAsync(); }
            catch (Exception error) { if (IsVisible) MessageBox.Show(this, error.Message, "画像の保存", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { saveButton.IsEnabled = true; }
        };
        inheritPrompt.IsEnabled = sourcePath != null;
        inheritPrompt.ToolTip = sourcePath == null
            ? "貼り付け画像には引き継ぐ元ファイルがありません。"
            : "編集元の生成情報を保存先フォルダの台帳にコピーします。画像には埋め込みません。";
        ToolTipService.SetShowOnDisabled(inheritPrompt, true);
        bar.Children.Add(inheritPrompt); bar.Children.Add(saveButton);

        // Manual crop uses an actual mouse drag.
        viewport.MouseLeftButtonDown += (_, e) =>
        {
            Point point = e.GetPosition(viewport);
            // A press on the black margin outside the drawn image starts no drag.
            if (Fit().Contains(point))
            {
                // The anchor is converted to pixels at press time, so it no longer depends on
                // where the image is drawn.
                dragStart = ToPixels(point); selection = Int32Rect.Empty;
                viewport.CaptureMouse(); UpdateStatus();
            }
        };
        // Moves extend the selection only while a drag that began inside the image is active and
        // the button is still down.
        viewport.MouseMove += (_, e) => { if (dragStart != null && e.LeftButton == MouseButtonState.Pressed) SelectTo(e.GetPosition(viewport)); };
        viewport.MouseLeftButtonUp += (_, e) =>
        {
            if (dragStart != null)
            {
                SelectTo(e.GetPosition(viewport)); dragStart = null; viewport.ReleaseMouseCapture();
            }
        };
        // Clearing the anchor here ends the drag whenever capture is lost, while keeping the
        // selection made so far.
        viewport.LostMouseCapture += (_, _) => dragStart = null;
        // The outline is placed in viewport coordinates, so it must be recomputed whenever the
        // viewport resizes.
        viewport.SizeChanged += (_, _) => UpdateStatus();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                dragStart = null; viewport.ReleaseMouseCapture(); selection = Int32Rect.Empty; UpdateStatus(); e.Handled = true;
            }
        };
        // Sets preview.Source and the status text through the same path as every later edit;
        // pixels was already assigned above.
        Replace(bitmap);
    }

    /// <summary>
    /// Returns the button so the caller can keep it, as the constructor does for undoButton.
    /// </summary>
    Button AddButton(Panel bar, string label, Action action)
    {
        Button button = new() { Content = label, Margin = new Thickness(3), Padding = new Thickness(8, 3, 8, 3) };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error) { MessageBox.Show(this, error.Message, "画像加工", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        bar.Children.Add(button);
        return button;
    }

    void Replace(BitmapSource value, bool keepSelection = false)
    {
        pixels = value; preview.Source = value; if (!keepSelection) selection = Int32Rect.Empty; UpdateStatus();
    }

    /// <summary>
    /// Computes where Stretch.Uniform draws the image: the smaller axis scale, centered. Example: a
    /// 950 × 600 viewport and a 1900 × 600 image give scale 0.5 and a 950 × 300 rectangle at (0,
    /// 150). Returns Rect.Empty before layout has given the viewport a size.
    /// </summary>
    Rect Fit()
    {
        double width = viewport.ActualWidth, height = viewport.ActualHeight;
        if (width <= 0 || height <= 0) return Rect.Empty;
        double scale = Math.Min(width / pixels.Width, height / pixels.Height);
        double drawnWidth = pixels.Width * scale, drawnHeight = pixels.Height * scale;
        return new Rect((width - drawnWidth) / 2, (height - drawnHeight) / 2, drawnWidth, drawnHeight);
    }

    /// <summary>
    /// Maps a viewport point to image pixels, clamped to 0 through the full width and height so a
    /// drag past the edge stops at the border. With the example above and 1900 pixels across, x =
    /// 475 gives 475 × 1900 / 950 = 950.
    /// </summary>
    Point ToPixels(Point point)
    {
        Rect rect = Fit();
        return new Point(
            Math.Clamp((point.X - rect.X) * pixels.PixelWidth / rect.Width, 0, pixels.PixelWidth),
            Math.Clamp((point.Y - rect.Y) * pixels.PixelHeight / rect.Height, 0, pixels.PixelHeight));
    }

    void SelectTo(Point point)
    {
        Rect rect = Fit(); if (rect.IsEmpty) return;
        if (dragStart is Point start)
        {
            Point current = ToPixels(point);
            // A drag narrower than 0.01 pixel on either axis counts as no selection, so a plain
            // click clears it.
            if (Math.Abs(current.X - start.X) < 0.01 || Math.Abs(current.Y - start.Y) < 0.01) selection = Int32Rect.Empty;
            else
            {
                // Rounding outward with Floor and Ceiling keeps every partly covered pixel; e.g.
                // 10.4 to 20.2 becomes left 10, width 11. ToPixels clamps to the image size, so
                // the rectangle stays inside the bitmap.
                int left = (int)Math.Floor(Math.Min(start.X, current.X));
                int top = (int)Math.Floor(Math.Min(start.Y, current.Y));
                int right = (int)Math.Ceiling(Math.Max(start.X, current.X));
                int bottom = (int)Math.Ceiling(Math.Max(start.Y, current.Y));
                selection = new Int32Rect(left, top, right - left, bottom - top);
            }
            UpdateStatus();
        }
    }

    void UpdateStatus()
    {
        Rect rect = Fit();
        // No outline is drawn until layout has given the viewport a size, even if a selection
        // exists.
        bool has = selection.Width > 0 && selection.Height > 0 && !rect.IsEmpty;
        outline.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        status.Text = has
            ? $"画像 {pixels.PixelWidth} × {pixels.PixelHeight} / 選択 {selection.Width} × {selection.Height}（Escで解除）"
            : $"画像 {pixels.PixelWidth} × {pixels.PixelHeight} / ドラッグで範囲選択";
        if (has)
        {
            // Inverse of ToPixels: pixel offsets times the drawn size per pixel, added to the
            // drawn image's corner.
            double scaleX = rect.Width / pixels.PixelWidth, scaleY = rect.Height / pixels.PixelHeight;
            Canvas.SetLeft(outline, rect.X + selection.X * scaleX); Canvas.SetTop(outline, rect.Y + selection.Y * scaleY);
            outline.Width = selection.Width * scaleX; outline.Height = selection.Height * scaleY;
        }
    }

    /// <summary>
    /// The crop's origin becomes the selection's corner, which is why the crop button lets
    /// ApplyEdit clear the selection.
    /// </summary>
    BitmapSource Cropped()
    {
        RequireSelection();
        return new CroppedBitmap(pixels, selection);
    }

    void RequireSelection()
    {
        if (selection.Width <= 0 || selection.Height <= 0) throw new InvalidOperationException("画像をドラッグして範囲を選択してください。");
    }

    /// <summary>
    /// Converts to Bgra32 so every pixel is four bytes, then sets blue, green and red to color and
    /// alpha to 255 across the selection, row by row. Checked arithmetic raises OverflowException
    /// instead of allocating a wrapped size. Example: at width 1000 the stride is 4000, so row 5 of
    /// a selection at X = 10 starts at byte 5 × 4000 + 40 = 20040.
    /// </summary>
    void Fill(byte color)
    {
        RequireSelection();
        FormatConvertedBitmap source = new(pixels, PixelFormats.Bgra32, null, 0);
        int stride = checked(pixels.PixelWidth * 4);
        byte[] buffer = new byte[checked(stride * pixels.PixelHeight)];
        source.CopyPixels(buffer, stride, 0);
        for (int y = selection.Y; y < selection.Y + selection.Height; y++)
        {
            int start = y * stride + selection.X * 4, end = start + selection.Width * 4;
            for (int offset = start; offset < end; offset += 4)
            { buffer[offset] = buffer[offset + 1] = buffer[offset + 2] = color; buffer[offset + 3] = 255; }
        }
        ApplyEdit(BitmapSource.Create(pixels.PixelWidth, pixels.PixelHeight, pixels.DpiX, pixels.DpiY, PixelFormats.Bgra32, null, buffer, stride), true);
    }

    /// <summary>
    /// Integer halving floors odd sizes and never goes below 1, e.g. 1001 × 1 becomes 500 × 1. At
    /// 96 DPI one DIP is one pixel, so the destination rectangle is in pixels; the frozen Pbgra32
    /// result does not keep the source DPI.
    /// </summary>
    internal static BitmapSource Half(BitmapSource original)
    {
        int width = Math.Max(1, original.PixelWidth / 2), height = Math.Max(1, original.PixelHeight / 2);
        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen())
            context.DrawImage(original, new Rect(0, 0, width, height));
        RenderTargetBitmap output = new(width, height, 96, 96, PixelFormats.Pbgra32);
        output.Render(visual); output.Freeze(); return output;
    }

    async Task SaveAsync()
    {
        Microsoft.Win32.SaveFileDialog d = new()
        {
            Title = "加工結果を別ファイルとして保存",
            InitialDirectory = sourcePath != null
                ? Path.GetDirectoryName(sourcePath)
                : saveDirectory ?? "",
            FileName = sourcePath == null
                ? "pasted_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                : Path.GetFileNameWithoutExtension(sourcePath) + "_edit",
            Filter = "PNG画像 (*.png)|*.png|WebP画像 (*.webp)|*.webp", DefaultExt = ".png",
            AddExtension = true, OverwritePrompt = false
        };
        if (d.ShowDialog(this) != true) return;
        // The extension follows the chosen filter, not what was typed, so a name ending in .jpg
        // saved under the PNG filter becomes .png.
        string output = Path.ChangeExtension(d.FileName, d.FilterIndex == 2 ? ".webp" : ".png");
        // The checkbox counts only when a source file exists.
        bool copy = inheritPrompt.IsChecked == true && sourcePath != null;
        bool copied = await SaveEditedAsync(pixels, output, copy ? sourcePath : null);
        // The owning window is asked to refresh only when a record was actually copied.
        if (copied && Owner is Shelf shelf) await shelf.RefreshEditedPrompt(output);
        string note = copied ? "（プロンプトをJSONに引き継ぎました）" : copy ? "（編集元に引き継ぐ生成情報がありません）" : "";
        status.Text = "別ファイルに保存しました: " + Path.GetFileName(output) + note;
    }

    /// <summary>Encode and publish an edited image; optionally duplicate its JSON ledger record.</summary>
    internal static async Task<bool> SaveEditedAsync(BitmapSource bitmap, string outputPath, string metadataSource)
    {
        // Reads the record off the UI thread before encoding. It tries the folder's JSON ledger
        // entry for the source first, then PromptInfo's PendingPngRecord for PNG sources only.
        // Returns true only when a record existed and was stored for the new file.
        JsonObject record = metadataSource == null ? null : await Task.Run(() =>
        {
            JsonObject json = PromptCollection.Read(metadataSource);
            if (json != null) return json;
            if (!Path.GetExtension(metadataSource).Equals(".png", StringComparison.OrdinalIgnoreCase)) return null;
            return PromptInfo.Read(metadataSource, false).PendingPngRecord;
        });
        await SaveImageAsync(bitmap, outputPath);
        // The image is already safely on disk; ledger metadata is secondary.
        if (record == null) return false;
        // Retargets the copied record to the new file name before storing it.
        record["Source"] = Path.GetFileName(outputPath);
        // The image has already been published. Treat ledger failures separately
        // so the UI cannot report a failed save when only metadata copying failed.
        try { await Task.Run(() => PromptCollection.Put(outputPath, record)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        { throw new IOException("画像は保存しましたが、プロンプトを引き継げませんでした。" + Environment.NewLine + error.Message, error); }
        return true;
    }

    internal static async Task SaveImageAsync(BitmapSource bitmap, string outputPath)
    {
        // Rejects existing targets and extensions other than .png and .webp before any encoding.
        // Pixels are copied into a fresh Bgra32 bitmap so the encoder always gets the same
        // four-byte layout.
        outputPath = Path.GetFullPath(outputPath); if (File.Exists(outputPath)) throw new IOException("上書きはできません。別のファイル名を指定してください。");
        bool webp = Path.GetExtension(outputPath).Equals(".webp", StringComparison.OrdinalIgnoreCase);
        if (!webp && !Path.GetExtension(outputPath).Equals(".png", StringComparison.OrdinalIgnoreCase)) throw new IOException("保存形式には PNG または WebP を指定してください。");
        PngBitmapEncoder encoder = new(); FormatConvertedBitmap source = new(bitmap, PixelFormats.Bgra32, null, 0);
        int stride = checked(source.PixelWidth * 4); byte[] buffer = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(buffer, stride, 0); encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(source.PixelWidth,
            source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, buffer, stride)));
        // The temp file sits in the target directory, so the move is a rename within one folder;
        // the GUID name keeps concurrent saves from clashing.
        string temp = Path.Combine(Path.GetDirectoryName(outputPath)!, $".shelf-edit-{Guid.NewGuid():N}.tmp");
        try
        {
            if (webp)
            {
                using MemoryStream png = new(); encoder.Save(png); png.Position = 0; await WriteWebpAsync(png, temp);
            }
            else using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) encoder.Save(stream);
            // Moving with overwrite off means a file created at the target after the earlier check
            // is still not replaced. The finally removes the temp file after any failure; after a
            // successful move nothing is left to delete.
            try { File.Move(temp, outputPath, false); }
            catch (IOException) when (File.Exists(outputPath)) { throw new IOException("上書きはできません。別のファイル名を指定してください。"); }
        }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Feeds PNG bytes to FFmpeg's stdin and has it write lossless WebP to path: -n refuses to
    /// overwrite and -map_metadata -1 drops metadata. stderr is drained concurrently so a full
    /// error pipe cannot stall the process. A write failure is held instead of thrown, so the
    /// process is still awaited; a nonzero exit, a held error or a missing output file all become
    /// one IOException.
    /// </summary>
    static async Task WriteWebpAsync(Stream png, string path)
    {
        var codec = Images.Codec;
        if (codec == null) throw new IOException("WebP保存に必要なFFmpegが見つかりません。PNGでは保存できます。");
        ProcessStartInfo start = new(codec) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true };
        foreach (string argument in new[] { "-hide_banner", "-loglevel", "error", "-n", "-f", "png_pipe",
            "-i", "pipe:0", "-map_metadata", "-1", "-frames:v", "1", "-c:v", "libwebp",
            "-lossless", "1", "-compression_level", "4", "-f", "webp", path }) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException("FFmpegを起動できませんでした。");
        Task<string> errors = process.StandardError.ReadToEndAsync();
        IOException inputError = null;
        // Disposing the input stream closes stdin, which tells FFmpeg the input has ended before
        // WaitForExitAsync.
        using (Stream input = process.StandardInput.BaseStream)
        {
            try { await png.CopyToAsync(input); }
            catch (IOException error) { inputError = error; }
        }
        await process.WaitForExitAsync(); _ = await errors;
        if (process.ExitCode != 0 || inputError != null || !File.Exists(path))
            throw new IOException("WebPに保存できませんでした。FFmpegの設定や画像のサイズを確認してください。");
    }

    /// <summary>Exercise the real editor path without exposing a test UI in production.</summary>
    internal static void VerifyTextTool(string directory)
    {
        // Builds an invisible owner and editor around a transparent 320 × 240 bitmap and clicks
        // the text button. It then checks four things: a new bitmap of the same size was
        // committed, it has both a red-dominant and a green-dominant opaque pixel, PNG and WebP
        // saves read back within 1 per channel, and one Undo restores the exact source object.
        Window owner = new() { Width = 320, Height = 240, ShowInTaskbar = false, ShowActivated = false, Opacity = 0 };
        owner.Show();
        try
        {
        BitmapSource source = BitmapSource.Create(320, 240, 96, 96, PixelFormats.Pbgra32, null, new byte[320 * 240 * 4], 1280);
        EditorWindow editor = new(owner, null, source) { ShowInTaskbar = false, ShowActivated = false, Opacity = 0 };
        editor.Show();
        try
        {
        Button textButton = ((DockPanel)editor.Content).Children.OfType<WrapPanel>().First().Children
            .OfType<Button>().Single(b => Equals(b.Content, "文字入れ…"));
        bool dispatched = false;
        // OperationCompleted fires for every dispatcher operation while the modal dialog's loop
        // runs; the flag queues the draft fill only once, at ContextIdle. If filling throws,
        // closing with false lets ShowDialog return so the later checks report the failure.
        DispatcherHookEventHandler hook = (_, _) =>
        {
            if (dispatched) return;
            var dialog = editor.OwnedWindows.OfType<ImageTextWindow>().FirstOrDefault(w => w.IsVisible);
            if (dialog == null) return;
            dispatched = true;
            dialog.Opacity = 0;
            dialog.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
            {
                try { dialog.FillTestDraft(); }
                catch { dialog.DialogResult = false; }
            }));
        };
        Dispatcher.CurrentDispatcher.Hooks.OperationCompleted += hook;
        // RaiseEvent runs the click handler synchronously, so it returns only after the dialog has
        // closed and ApplyEdit has run.
        try { textButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
        finally { Dispatcher.CurrentDispatcher.Hooks.OperationCompleted -= hook; }
        BitmapSource textured = editor.pixels;
        if (ReferenceEquals(source, textured) || textured.PixelWidth != 320 || textured.PixelHeight != 240)
            throw new InvalidOperationException("Text did not commit");
        byte[] pixels = new byte[320 * 240 * 4];
        textured.CopyPixels(pixels, 320 * 4, 0);
        bool red = false, green = false;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Pixels with alpha under 220, such as antialiased edges, are skipped so blended
            // colors cannot satisfy either check.
            if (pixels[i + 3] < 220) continue;
            if (pixels[i + 2] > 190 && pixels[i + 1] < 100) red = true;
            if (pixels[i + 1] > 190 && pixels[i + 2] < 100) green = true;
        }
        if (!red || !green) throw new InvalidOperationException("Text or outline not rasterized");
        byte[] expectedSave = new byte[pixels.Length];
        new FormatConvertedBitmap(textured, PixelFormats.Bgra32, null, 0)
            .CopyPixels(expectedSave, 320 * 4, 0);
        foreach (string ext in new[] { ".png", ".webp" })
        {
            string path = Path.Combine(directory, "text-render" + ext);
            // Runs each save on the thread pool and blocks, so awaits inside it resume off this
            // blocked UI thread.
            Task.Run(() => SaveImageAsync(textured, path)).GetAwaiter().GetResult();
            BitmapImage reloaded = Task.Run(() => Images.Preview(path, ext == ".png" ? 0 : 320)).GetAwaiter().GetResult();
            if (reloaded.PixelWidth != 320 || reloaded.PixelHeight != 240)
                throw new InvalidOperationException("Saved image dimensions changed: " + ext);
            FormatConvertedBitmap reloadedBgra = new(reloaded, PixelFormats.Bgra32, null, 0);
            byte[] readback = new byte[pixels.Length];
            reloadedBgra.CopyPixels(readback, 320 * 4, 0);
            // Alpha bytes must always match within 1, and color bytes only where the pixel is not
            // fully transparent; (i & ~3) + 3 is the alpha index of byte i's pixel, e.g. byte 6
            // maps to 7.
            if (Enumerable.Range(0, pixels.Length).Any(i => (i % 4 == 3 || expectedSave[(i & ~3) + 3] > 0) &&
                Math.Abs(expectedSave[i] - readback[i]) > 1))
                throw new InvalidOperationException("Lossless text pixels changed when saved: " + ext);
        }
        // Only one history entry exists here, so a single Undo must return the original source
        // object itself.
        editor.Undo();
        if (!ReferenceEquals(source, editor.pixels)) throw new InvalidOperationException("Undo did not restore original");
        }
        finally { editor.Close(); }
        }
        finally { owner.Close(); }
    }
}
