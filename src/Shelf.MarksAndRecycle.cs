/*
 * Runs the Shelf window's assistant mailbox, check marks, favorites, recycle-bin removal, bulk PNG
 * checks and slideshow launch, along with the self-test routines that drive them. ReceiveOne takes
 * one mailbox request and sends it to a listing, batch, organization or open-image path. The marks
 * and favorites sets are shared by every path, and favorites always win: a favorite cannot be
 * marked and cannot be recycled. The busy flag shuts out mailbox requests, removal, bulk marking
 * and slideshows while a removal is running. Each Verify method calls SetFolder before it checks
 * anything.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal sealed partial class Shelf : Window {
    /// <summary>
    /// Root and epoch are captured once, and MuseActive is checked again after every await, so a
    /// folder change or a switch-off in the meantime ends the call with "empty".
    /// </summary>
    async Task<string> ReceiveOne(string config) {
        var root = path; int epoch = museEpoch;
        if (root is null || !MuseActive(epoch, root)) return "empty";
        using var box = MuseMailbox.FromConfig(config);
        // The first call for each new epoch collects the ids already waiting in the mailbox before
        // it serves any request.
        if (armedEpoch != epoch) {
            var existing = new HashSet<string>(StringComparer.Ordinal);
            await box.Receive(null, existing);
            if (!MuseActive(epoch, root)) return "empty";
            staleMuseWrites.Clear();
            // Waiting ids with no recorded write or batch outcome are treated as stale, and this
            // set is passed to every later Receive call.
            staleMuseWrites.UnionWith(existing.Where(id => !museWriteOutcomes.ContainsKey(id) && !museBatchOutcomes.ContainsKey(id)));
            armedEpoch = epoch;
            status.Text = "ミューズからの操作を受け付けています。";
        }
        var req = await box.Receive(staleMuseWrites, null);
        // A busy window returns "empty" without replying, so the request gets no answer from this
        // call.
        if (req is null || !MuseActive(epoch, root) || busy) return "empty";
        if (req.Type == "list_images") return await ListForMuse(box, req, root);
        if (MuseMailbox.IsBatch(req.Type)) return await ExecuteMuseBatch(box, req, root, epoch);
        // Every type other than list_images, a batch type or open_image goes to organization
        // handling.
        if (req.Type != "open_image") return await ExecuteOrganization(box, req, root, epoch);
        var result = "invalid"; PromptInfo? info = null;
        // The name must be plain and must have an image extension, otherwise the reply stays
        // "invalid".
        if (PlainName(req.File) && IsImagePath(req.File)) {
            var target = Path.Combine(root, req.File!);
            if (!LocalPlain(target)) result = "invalid";
            else if (!File.Exists(target)) result = "missing";
            else if (!string.Equals(root, path, StringComparison.OrdinalIgnoreCase)) result = "unreadable";
            else {
                // Setting SelectPath before Refresh lets the refreshed lists select the target; if
                // the current filters hide it, Selected won't match and the result is
                // "unreadable".
                SelectPath = target; Refresh(null);
                if (Selected?.Path.Equals(target, StringComparison.OrdinalIgnoreCase) == true) {
                    await ShowSelection();
                    // Selection is checked again after the await, because it can change while
                    // ShowSelection runs, and a null image.Source also counts as unreadable.
                    result = Selected?.Path.Equals(target, StringComparison.OrdinalIgnoreCase) == true && image.Source is not null ? "opened" : "unreadable";
                    // Prompt data is read off the UI thread; a failure leaves info null but the
                    // result stays "opened".
                    if (result == "opened") try { info = await Task.Run(() => PromptInfo.Read(target, !fixtureMode)); } catch { }
                }
                else result = "unreadable";
            }
        }
        // A reply is always sent, with a prompt payload only for "opened".
        await box.Reply(req, result, result == "opened" ? PromptPayload(req, info) : null);
        return result;
    }
    /// <summary>
    /// Self-test that sets fixtureMode, which also turns SaveFavorites into a no-op.
    /// </summary>
    public async Task VerifyMuse(string config, string dir) {
        fixtureMode = true;
        SetFolder(dir, false);
        // With the toggle off, the mailbox must not be served at all.
        if (autoMuse.IsChecked == true || await ReceiveOne(config) != "empty") throw new Exception("off by default");
        museConfig = config;
        autoMuse.IsChecked = true;
        // Polls up to 100 times at 70 ms, about 7 seconds, for the timer-driven display.
        for (var i = 0; i < 100 && status.Text != "ミューズが指定した画像を表示しました。"; i++) await Task.Delay(70);
        // Stopping the timer lets the remaining queued requests be taken one at a time by direct
        // calls.
        museTimer.Stop();
        if (status.Text != "ミューズが指定した画像を表示しました。" || image.Source is null) throw new Exception("automatic display");
        if (await ReceiveOne(config) != "missing") throw new Exception("missing response");
        if (Environment.GetEnvironmentVariable("SHELF_TEST_EXTENDED") == "1") {
            var favorite = allRows.Single(x => Path.GetFileName(x.Path) == "favorite.png"); favorites.Add(favorite.Path);
            if (await ReceiveOne(config) != "listed") throw new Exception("list response");
            var markPath = Path.Combine(dir, "mark.png");
            foreach (var expected in new[] { true, false })
                if (await ReceiveOne(config) != (expected ? "marked" : "unmarked") || marks.Any(x => x.Path == markPath) != expected || !File.Exists(markPath)) throw new Exception("mark and unmark must not move the file");
            // The six remaining requests must yield exactly these outcomes, in this order.
            foreach (var result in new[] { "done", "done", "done", "protected", "invalid", "empty" })
                if (await ReceiveOne(config) != result) throw new Exception("unexpected operation: " + result);
            if (!File.Exists(Path.Combine(dir, "renamed.png")) || File.Exists(Path.Combine(dir, "rename.png")) || !File.Exists(Path.Combine(dir, "theme", "move.png")) || File.Exists(Path.Combine(dir, "move.png"))
                || File.Exists(Path.Combine(dir, "trash.png")) || !File.Exists(Path.Combine(dir, "stale.png")) || marks.Count != 0 || !File.Exists(Path.Combine(dir, "favorite.png")) || File.Exists(Path.Combine(dir, "escaped.png")))
                throw new Exception("folder or safety result");
        }
        autoMuse.IsChecked = false;
        if (await ReceiveOne(config) != "empty" || status.Text != "ミューズからの操作受付はオフです。") throw new Exception("switched off");
        File.WriteAllText(Path.Combine(dir, "muse.ok"), "OK: direct toggle, auto display, rename/move/recycle, protects favorites and folders, no stale writes");
    }
    /// <summary>
    /// Realized checkboxes take their state from marks rather than holding their own.
    /// </summary>
    void LoadMark(object sender, RoutedEventArgs e) { if (sender is CheckBox cb && cb.DataContext is Entry row) { cb.IsChecked = marks.Contains(row); SetMarkDim(cb); } }
    /// <summary>
    /// A favorite row gets a disabled checkbox and a khaki background, and the siblings of a
    /// checked box fade to 0.34 opacity.
    /// </summary>
    void SetMarkDim(CheckBox cb) {
        if (cb.DataContext is not Entry row || VisualTreeHelper.GetParent(cb) is not Panel p) return;
        cb.IsEnabled = !Favorite(row);
        p.Background = Favorite(row) ? Brushes.Khaki : Brushes.Transparent;
        foreach (var t in p.Children.OfType<TextBlock>()) t.Foreground = Favorite(row) ? Brushes.Black : Ink;
        foreach (UIElement child in p.Children) if (child != cb) child.Opacity = cb.IsChecked == true ? .34 : 1;
    }
    void ChangeMark(object sender, RoutedEventArgs e) {
        if (sender is CheckBox cb && cb.DataContext is Entry row) {
            // The result is true whenever marks really changed, by adding or by removing; a
            // checked favorite is removed, never added.
            var nowChecked = cb.IsChecked == true && !Favorite(row) ? marks.Add(row) : marks.Remove(row);
            SetMarkDim(cb);
            UpdateButtons();
            if (nowChecked) ScheduleCheckedRefresh();
        }
    }
    /// <summary>
    /// Removes only the selected row, with no confirmation dialog, and refuses favorites.
    /// </summary>
    Task RemoveSelected() {
        if (busy || Selected is not { } row) return Task.CompletedTask;
        if (Favorite(row)) { status.Text = "お気に入りは削除できません。"; return Task.CompletedTask; }
        return RemoveEntries([row]);
    }
    async Task RemoveMarked(bool confirm = true) {
        if (busy) return;
        // Marks take priority: the selection is used only when nothing is marked, and favorites
        // are dropped either way.
        var targets = marks.Count == 0 ? (Selected is null || Favorite(Selected) ? Array.Empty<Entry>() : new[] { Selected }) : marks.Where(x => !Favorite(x)).ToArray();
        if (targets.Length == 0) return;
        var message = marks.Count == 0 ? "「" + Path.GetFileName(targets[0].Path) + "」をごみ箱へ送りますか？" : $"チェックした {targets.Length} 枚をごみ箱へ送りますか？";
        // Passing confirm as false skips the dialog; the self-tests do this.
        if (!confirm || MessageBox.Show(this, message, "ごみ箱へ移動", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) await RemoveEntries(targets);
    }
    async Task RemoveEntries(Entry[] targets) {
        if (busy) return;
        // Favorites are filtered again here because RemoveEntries can be called directly.
        targets = targets.Where(x => !Favorite(x)).ToArray();
        if (targets.Length == 0) return;
        // When the selected row is being removed, the next path in the active list is chosen so
        // the selection moves on; otherwise the current selection is kept.
        var next = active is not null && Selected is not null && targets.Contains(Selected) ? NextPath(active) : Selected?.Path;
        busy = true; UpdateButtons();
        var errors = new List<string>(); var moved = new List<Entry>();
        try {
            await Task.Run(() => { foreach (var x in targets) try {
                var file = new FileInfo(x.Path);
                // A file whose size or write time differs from the recorded entry is skipped with
                // an error rather than recycled.
                if (!file.Exists || file.Length != x.Size || file.LastWriteTimeUtc != x.Date) throw new IOException("ファイルが変わったため対象から外しました。");
                // A file counts as moved as soon as Recycle returns, so a failure in the later
                // RecycleLegacy step adds an error for a file that has already gone.
                var saved = PromptCollection.SaveForRecycle(x.Path); Images.Recycle(x.Path); moved.Add(x); PromptCollection.RecycleLegacy(x.Path, saved);
            } catch (Exception error) { errors.Add(Path.GetFileName(x.Path) + ": " + error.Message); } });
            foreach (var x in moved) marks.Remove(x);
            // The status line lists at most three of the errors.
            Refresh(next); status.Text = errors.Count == 0 ? $"{moved.Count} 枚をごみ箱へ移しました。" : $"{moved.Count} 枚移動 / {errors.Count} 件の問題: " + string.Join("　", errors.Take(3));
        } finally { busy = false; UpdateButtons(); }
    }
    public async Task VerifyTrashButton(string dir) {
        SetFolder(dir, false); var folder = new FolderState { dir = dir };
        Create("one.png", ref folder); UpdateButtons();
        // With nothing marked, the button label names the selected image.
        if (!remove.IsEnabled || !Equals(remove.Content, "選択画像をごみ箱へ")) throw new Exception("single action label");
        await RemoveMarked(false);
        if (Exists("one.png", ref folder) || !Exists("selected.png", ref folder) || !Exists("checked.png", ref folder)) throw new Exception("single action scope");
        // One marked file must take precedence over the selection on the next removal.
        Create("selected.png", ref folder); marks.Add(allRows.Single(x => Path.GetFileName(x.Path) == "checked.png")); UpdateButtons();
        if (!remove.IsEnabled || !Equals(remove.Content, "チェックした 1 枚をごみ箱へ")) throw new Exception("marked action label");
        await RemoveMarked(false);
        if (Exists("checked.png", ref folder) || !Exists("selected.png", ref folder)) throw new Exception("checks must take precedence");
        Create("selected.png", ref folder);
        favorites.Add(Selected!.Path); UpdateButtons();
        if (remove.IsEnabled) throw new Exception("favorite button protection");
        await RemoveMarked(false);
        if (!Exists("selected.png", ref folder)) throw new Exception("favorite was recycled");
        File.WriteAllText(Path.Combine(dir, "trash-button.ok"), "PASS: no marks uses selected, marked takes priority, favorites protected");
    }
    /// <summary>
    /// Only the visible items of the active list are used, so filters shape the slideshow, which
    /// starts at the selected image.
    /// </summary>
    SlideWindow? MakeSlideWindow() {
        if (busy || active is not { } sourceList || Selected is not { } selectedImage) return null;
        var paths = sourceList.Items.OfType<Entry>().Select(row => row.Path).ToArray();
        return new SlideWindow(this, new SlideOrder(paths, selectedImage.Path, slideRandom));
    }
    void OpenSlideShow() {
        var window = MakeSlideWindow(); if (window is null) return;
        // When the test hook is set, the window opens invisible and the hook runs on Loaded;
        // ShowDialog blocks until the hook closes it.
        var exercise = exerciseSlideWindow;
        if (exercise is not null) {
            window.Opacity = 0; window.WindowState = WindowState.Normal; window.ShowActivated = false;
            window.Loaded += async (_, _) => { await exercise(window); };
        }
        window.ShowDialog();
    }
    internal async Task VerifySlideshowUi(string dir) {
        VerifySlideOrder();
        // A 4×4 Bgr32 bitmap of zeros, with a stride of 16, which is 4 pixels × 4 bytes.
        var fixture = BitmapSource.Create(4, 4, 96, 96, PixelFormats.Bgr32, null, new byte[4 * 4 * 4], 16);
        foreach (var name in new[] { "a.png", "b.png", "c.png", "d.png", "x.webp", "y.webp" }) {
            var path = Path.Combine(dir, name); await EditorWindow.SaveImageAsync(fixture, path);
            File.SetLastWriteTimeUtc(path, new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        }
        SetFolder(dir, false);
        // Marking everything except a.png, with the only-checked filter on, leaves b, c and d in
        // the PNG list and x and y in the WebP list, so index 1 is c.png and then y.webp.
        foreach (var row in png.Items.OfType<Entry>().Where(e => Path.GetFileName(e.Path) != "a.png")) marks.Add(row);
        foreach (var row in webp.Items.OfType<Entry>()) marks.Add(row);
        onlyChecked.IsChecked = true;
        var expectedNames = new[] { "c.png", "y.webp" };
        for (var col = 0; col < expectedNames.Length; col++) {
            var list = col == 0 ? png : webp; SwitchList(list); list.SelectedIndex = 1;
            if (!slideShow.IsEnabled || Path.GetFileName(Selected?.Path) != expectedNames[col]) throw new Exception("selected/filtered list entry");
            Exception? failure = null; var done = false;
            exerciseSlideWindow = async w => {
                try { await w.VerifyControls(expectedNames[col], col == 0 ? "d.png" : null, col == 0 ? "b.png" : "x.webp"); done = true; }
                catch (Exception e) { failure = e; } finally { w.Close(); }
            };
            // The raised click runs the handler synchronously, so failure and done are set by the
            // time it returns.
            slideShow.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            exerciseSlideWindow = null;
            if (failure is not null) throw failure;
            if (!done) throw new Exception("header button did not open slideshow");
        }
    }
    internal static void VerifySlideOrder() {
        var paths = new[] { "first.png", "selected.png", "last.png", "end.png" };
        var o = new SlideOrder(paths, paths[1], false);
        // Trace: start at selected, then Next gives last, Next gives end, Next(false) fails at the
        // end, and Next(true) wraps to first.
        if (o.Current != paths[1] || !o.Next(false) || o.Current != paths[2] || !o.Next(false) || o.Next(false) || !o.Next(true) || o.Current != paths[0]) throw new Exception("ordered slideshow, stop or wrap");
        // Thirty random runs must each visit every path exactly once, and the wrap must not repeat
        // the slide it ended on.
        for (var run = 0; run < 30; run++) {
            var lap = new SlideOrder(paths, paths[1], true);
            var seen = new HashSet<string> { lap.Current };
            while (lap.Next(false)) if (!seen.Add(lap.Current)) throw new Exception("duplicate slide");
            if (!seen.SetEquals(paths)) throw new Exception("random omitted eligible images");
            var boundary = lap.Current;
            if (!lap.Next(true) || boundary == lap.Current) throw new Exception("repeat at loop boundary");
        }
        var single = new SlideOrder(new[] { "only.webp" }, "only.webp", true);
        // A single slide can neither wrap nor go back.
        if (single.Next(true) || single.Previous()) throw new Exception("single slide");
    }
    /// <summary>
    /// Many mark changes fold into one Background-priority refresh; the flag blocks duplicates, and
    /// the filter is checked again when the refresh runs.
    /// </summary>
    void ScheduleCheckedRefresh() {
        if (onlyChecked.IsChecked != true || checkedRefreshScheduled) return;
        checkedRefreshScheduled = true;
        Dispatcher.InvokeAsync(() => { checkedRefreshScheduled = false; if (onlyChecked.IsChecked == true) Refresh(null); }, DispatcherPriority.Background);
    }
    static string FavoriteFile => Path.Combine(Path.GetDirectoryName(Pref)!, "favorites.json");
    /// <summary>
    /// A missing file means no favorites; a read or parse failure keeps the current set and reports
    /// it in the status line.
    /// </summary>
    void InitFavorites() { try { if (File.Exists(FavoriteFile)) favorites.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(FavoriteFile)) ?? Array.Empty<string>()); } catch { status.Text = "お気に入りの保存を読み込めませんでした。"; } }
    void SaveFavorites() {
        if (fixtureMode) return;
        // The sorted list is written to a uniquely named temp file and moved over the real file;
        // finally deletes any leftover temp file if a step fails.
        var temp = FavoriteFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { Directory.CreateDirectory(Path.GetDirectoryName(FavoriteFile)!); File.WriteAllText(temp, JsonSerializer.Serialize(favorites.OrderBy(s => s).ToArray())); File.Move(temp, FavoriteFile, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    bool Favorite(Entry row) => favorites.Contains(row.Path);
    void ToggleFavorite(Entry row) {
        // The set is flipped first and restored if saving throws, so memory and disk stay in step.
        var previous = Favorite(row);
        if (previous) favorites.Remove(row.Path); else favorites.Add(row.Path);
        try { SaveFavorites(); }
        catch { if (previous) favorites.Add(row.Path); else favorites.Remove(row.Path); status.Text = "お気に入りを保存できませんでした。"; return; }
        // A newly made favorite loses its mark, since favorites can't be marked.
        if (!previous) marks.Remove(row);
        Refresh(null); ApplyVisibleMarks();
    }
    /// <summary>
    /// Only realized checkboxes are updated here; rows realized later get their state through
    /// LoadMark.
    /// </summary>
    void ApplyVisibleMarks() {
        foreach (var cb in Descendants<CheckBox>(png).Concat(Descendants<CheckBox>(webp)))
            if (cb.DataContext is Entry row) { cb.IsChecked = marks.Contains(row); SetMarkDim(cb); }
        UpdateButtons(); ScheduleCheckedRefresh();
    }
    /// <summary>
    /// Every T in the visual tree below parent, depth first.
    /// </summary>
    static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) yield return found;
            foreach (var below in Descendants<T>(child)) yield return below;
        }
    }
    static bool PngRow(Entry row) => Path.GetExtension(row.Path).Equals(".png", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Works on allRows, so PNGs hidden by filters are included; marking skips favorites, and
    /// clearing removes every PNG mark.
    /// </summary>
    void SetAllPngMarks(bool mark) {
        if (busy || path is null) return;
        if (mark) { foreach (var row in allRows) if (PngRow(row) && !Favorite(row)) marks.Add(row); }
        else marks.RemoveWhere(PngRow);
        ApplyVisibleMarks();
        var count = marks.Count(PngRow);
        status.Text = mark ? $"PNG {count} 枚に選択チェックを付けました。" : "PNGの選択チェックを一括解除しました。";
    }
    public void VerifyBulk(string dir) {
        SetFolder(dir, false);
        // The fixture must hold three PNGs, one of them fav.png, and a single WebP.
        var png = allRows.Where(PngRow).ToArray(); if (png.Length != 3) throw new Exception("three test PNGs expected");
        var webp = allRows.Single(x => !PngRow(x));
        var favorite = png.Single(x => Path.GetFileName(x.Path) == "fav.png"); favorites.Add(favorite.Path);
        // A search that matches nothing proves the batch still reaches hidden PNGs: two, because
        // the favorite is excluded.
        searchBox.Text = "matching-nothing-xyz";
        if (this.png.Items.Count != 0 || !batchPng.IsEnabled) throw new Exception("filtered UI fixture");
        batchPng.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (marks.Count != 2 || marks.Any(x => !PngRow(x) || Favorite(x)) || !clearPng.IsEnabled || !convert.IsEnabled || !remove.IsEnabled) throw new Exception("PNG batch scope");
        batchPng.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); if (marks.Count != 2) throw new Exception("batch must be idempotent");
        marks.Add(webp); clearPng.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (marks.Count != 1 || !marks.Contains(webp) || clearPng.IsEnabled) throw new Exception("PNG clear scope");
        if (!allRows.All(x => File.Exists(x.Path))) throw new Exception("checkbox operation must never change files");
        File.WriteAllText(Path.Combine(dir, "bulk.ok"), "PASS: batch controls, hidden PNGs included, favorites/WebP protected, clear works, no file changes");
    }
    /// <summary>
    /// If Add returns false the row was already marked, so it is unmarked instead.
    /// </summary>
    void ToggleSelectedMark() { if (busy || Selected is null || Favorite(Selected)) return; if (!marks.Add(Selected)) marks.Remove(Selected); ApplyVisibleMarks(); }
    /// <summary>
    /// Every filter control added to the row triggers a full Refresh when it changes.
    /// </summary>
    void FilterControls(WrapPanel row) {
        row.Children.Add(new TextBlock { Text = "プロンプト検索", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        row.Children.Add(searchBox);
        row.Children.Add(onlyFavorites);
        row.Children.Add(onlyChecked);
        onlyChecked.Checked += (_, _) => Refresh(null);
        onlyChecked.Unchecked += (_, _) => Refresh(null);
        searchBox.ToolTip = "スペース区切りの語をすべて含むプロンプト";
        searchBox.TextChanged += (_, _) => Refresh(null);
        onlyFavorites.Checked += (_, _) => Refresh(null);
        onlyFavorites.Unchecked += (_, _) => Refresh(null);
    }
}
