/*
 * Builds the shelf window's info panel and keeps the shared prompts map in step with the folder on
 * show. InfoPanel lays out a toolbar, a scrolling strip of tag chips and the info text. PaintTags
 * and MatchesView both read prompts and tagsSelected, so every change to either is followed by
 * Refresh and then PaintTags. QueuePromptIndex and IndexPrompts read prompts in background
 * batches, stop when the open folder changes, and restart if the queue was replaced mid-run.
 * MigratePromptFiles and RefreshEditedPrompt also work off the UI thread and check the folder
 * again before using their results.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

internal sealed partial class Shelf : Window
{
    /// <summary>
    /// Case-insensitive, so ".PNG" and ".png" both match.
    /// </summary>
    static readonly HashSet<string> ExternalImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".webp", ".jpg", ".jpeg" };

    static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(23, 26, 34));
    static readonly Brush Surface = new SolidColorBrush(Color.FromRgb(34, 39, 50));
    static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(231, 236, 247));
    static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(128, 224, 203));

    UIElement InfoPanel()
    {
        var root = new DockPanel();
        var toolbar = new WrapPanel();
        // Only the left margin varies, so the first button can sit flush at 0 and later ones get a
        // gap of 6.
        Button MakeButton(string text, double left, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(left, 2, 0, 3) };
            button.Click += (_, _) => action();
            return button;
        }

        // Clears both filters, then calls Refresh before PaintTags so the list and the chip
        // colours agree.
        var reset = MakeButton("タグ・検索をリセット", 0, () =>
        {
            tagsSelected.Clear();
            searchBox.Clear();
            Refresh();
            PaintTags();
        });
        reset.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        toolbar.Children.Add(reset);
        toolbar.Children.Add(MakeButton("旧JSONをまとめる", 6,
            async () => await MigratePromptFiles()));
        toolbar.Children.Add(MakeButton("暗号化プロンプト設定", 6, EditCipherRule));
        RestoreControls(toolbar);
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        // MaxHeight caps the chip strip at 96, and a vertical scroll bar appears once more chips
        // than that are shown.
        var chipsScroll = new ScrollViewer
        {
            MaxHeight = 96,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = tagChips,
        };
        DockPanel.SetDock(chipsScroll, Dock.Top);
        root.Children.Add(chipsScroll);
        // Added last and undocked, so it takes whatever space is left in the DockPanel.
        root.Children.Add(info);
        return root;
    }

    async Task MigratePromptFiles()
    {
        // The busy flag blocks a second migration from starting while one runs, and root keeps the
        // folder so a later switch can be detected.
        if (path is null || busy) return;
        var root = path;
        if (!LocalPlain(root))
        {
            status.Text = "このフォルダは移行できません。";
            return;
        }

        // Paths are copied on the UI thread before Task.Run, so the background migration never
        // reads allRows.
        var images = allRows.Select(e => e.Path).ToArray();
        busy = true;
        UpdateButtons();
        status.Text = "旧JSONを集約しています…";
        try
        {
            var result = await Task.Run(() => PromptCollection.Migrate(images, null));
            // Cached prompts are dropped only if the same folder is still open, since the
            // migration can make them stale.
            if (string.Equals(root, path, StringComparison.OrdinalIgnoreCase))
            {
                prompts.Clear();
                Refresh();
            }
            // Migrated and Kept are reported as the merged count and the count left unconfirmed.
            status.Text = $"旧JSON {result.Migrated} 件を集約してごみ箱へ。確認できない {result.Kept} 件や、画像に対応しないJSONはそのままです。";
        }
        catch (Exception)
        {
            status.Text = "集約を完了できませんでした。確認できなかった旧JSONは残しています。";
        }
        finally
        {
            // Runs on success and on failure, so the buttons are never left disabled.
            busy = false;
            UpdateButtons();
            PaintTags();
        }
    }

    void PaintTags()
    {
        PaintRestoreControls();
        tagChips.Children.Clear();
        // The tags come from the selected image, or stay empty when nothing is selected or its
        // prompts are not read yet.
        var tags = Selected is { } selected && prompts.TryGetValue(selected, out var info)
            ? info.Tags
            : [];
        // Selected tags come first, so they stay visible even when this image lacks them. For
        // example, selected {cat} and image tags [Cat, dog] give the chips cat and dog. At most
        // 160 chips are shown.
        foreach (var tag in tagsSelected.Concat(tags).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Take(160))
        {
            var selectedTag = tagsSelected.Contains(tag);
            var button = new Button
            {
                Content = tag,
                Margin = new Thickness(0, 2, 4, 1),
                Padding = new Thickness(5, 2, 5, 2),
                Background = selectedTag ? Accent : Brushes.DarkSlateBlue,
                Foreground = selectedTag ? Bg : Brushes.White,
            };
            button.Click += (_, _) =>
            {
                // Add returns false when the tag is already present, so a click toggles it.
                if (!tagsSelected.Add(tag))
                    tagsSelected.Remove(tag);
                Refresh();
                PaintTags();
            };
            tagChips.Children.Add(button);
        }
    }

    bool MatchesView(Entry entry)
    {
        if (onlyChecked.IsChecked == true && !marks.Contains(entry)) return false;
        if (onlyFavorites.IsChecked == true && !Favorite(entry)) return false;

        // A null separator splits on whitespace, so "  red  hat " gives ["red", "hat"].
        var words = searchBox.Text.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With no filter every entry passes, including entries not yet indexed.
        if (words.Length == 0 && tagsSelected.Count == 0) return true;
        // While a filter is active, entries whose prompts are not read yet stay hidden.
        if (!prompts.TryGetValue(entry, out var info)) return false;
        // Every selected tag and every word must match. A word may match a substring of any one
        // prompt.
        return tagsSelected.All(t => info.Tags.Contains(t, StringComparer.OrdinalIgnoreCase))
            && words.All(w => info.Prompts.Any(p =>
                p.Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    internal async Task RefreshEditedPrompt(string output)
    {
        if (!string.Equals(path, Path.GetDirectoryName(output), StringComparison.OrdinalIgnoreCase))
            return;
        var file = new FileInfo(output);
        if (!file.Exists) return;
        // Built from the file's current path, write time and size, which are the values that key
        // prompts.
        var entry = new Entry(file.FullName, file.LastWriteTimeUtc, file.Length);
        var data = await Task.Run(() => PromptInfo.Read(output, false));
        // Checked again after the await, because the user may have switched folders while the file
        // was read.
        if (!string.Equals(path, file.DirectoryName, StringComparison.OrdinalIgnoreCase)) return;
        prompts[entry] = data;
        Refresh();
        if (Equals(Selected, entry))
        {
            info.Text = data.Display;
            PaintTags();
        }
    }

    void QueuePromptIndex(Entry[] rows)
    {
        indexFolder = path;
        indexQueue = rows;
        // The newest rows always replace the queue. A run starts only when none is active and some
        // row lacks prompts, and it is not awaited.
        if (indexRunning || rows.All(prompts.ContainsKey)) return;
        IndexPrompts();
    }

    async Task IndexPrompts()
    {
        indexRunning = true;
        // Compared in finally to tell whether the queue was replaced during this run.
        var snapshotAtEnd = indexQueue;
        try
        {
            var folderAtStart = indexFolder;
            // Works in batches of 40, so the UI updates between batches: 100 unread rows become
            // 40, 40 and 20.
            foreach (var batch in indexQueue.Where(r => !prompts.ContainsKey(r)).Chunk(40))
            {
                if (!string.Equals(folderAtStart, path, StringComparison.OrdinalIgnoreCase))
                    break;

                await Task.Run(() =>
                {
                    List<PromptCollection.Indexed> records = [];
                    foreach (var row in batch)
                    {
                        try
                        {
                            var data = PromptInfo.Read(row.Path, false);
                            // TryAdd keeps any value already stored for the row.
                            prompts.TryAdd(row, data);
                            if (fixtureMode) continue;

                            // Only results with a PendingPngRecord are collected, and they are
                            // written once per batch through AddMissing.
                            var record = data.PendingPngRecord;
                            if (record is not null)
                                records.Add(new PromptCollection.Indexed(
                                    row.Path, row.Date.Ticks, row.Size, record, data.Ciphertext));
                        }
                        catch (Exception) { }
                    }

                    if (records.Count > 0)
                    {
                        try { PromptCollection.AddMissing(records); }
                        catch (Exception) { }
                    }
                });

                if (Selected is { } selected && prompts.TryGetValue(selected, out var info))
                {
                    this.info.Text = info.Display;
                    PaintTags();
                }
                // Refresh runs only while a filter is active, because only then can newly read
                // prompts change which rows show.
                if (tagsSelected.Count > 0 || searchBox.Text.Length > 0)
                {
                    filterRefresh = true;
                    try { Refresh(); }
                    finally { filterRefresh = false; }
                }
            }
        }
        finally
        {
            indexRunning = false;
            // Restarts when rows are still missing and the queue was replaced during the run.
            // BeginInvoke defers the restart until this run has fully ended.
            if (indexQueue.Length > 0 && indexQueue.Any(r => !prompts.ContainsKey(r))
                && indexFolder != null
                && snapshotAtEnd != indexQueue)
                Dispatcher.BeginInvoke(() => QueuePromptIndex(indexQueue));
        }
    }

    sealed record Proposal(MuseMailbox.Request Request, string Root, Entry Source, string Target);
    sealed record MuseBatchIssue(string file, string reason);
    sealed record MuseBatchResult(
        int requested, int succeeded, int failed, int skipped,
        int converted, int originals_recycled,
        long before_bytes, long after_bytes,
        MuseBatchIssue[] issues, int omitted_issues);

    /// <summary>
    /// The open_image reply as PromptPayload builds it: the prompts kept so far, the seeds, the
    /// image's details and whether a prompt was cut.
    /// </summary>
    struct PayloadState
    {
        public List<string> prompts;
        public string[] seeds;
        public PromptInfo meta;
        public bool shortened;
    }

    static object Payload(ref PayloadState state)
    {
        return new
        {
            prompt = state.prompts.ToArray(),
            seeds = state.seeds,
            has_workflow = state.meta?.Workflow ?? false,
            truncated = state.shortened,
        };
    }

    /// <summary>
    /// Wraps the paths in the FileDrop format used by dragged files.
    /// </summary>
    internal static DataObject FileDropData(params string[] files) => new(DataFormats.FileDrop, files);

    internal static void Toggle(CheckBox box)
    {
        // A null state becomes true. Raising Click makes the usual handlers run, as with a real
        // click.
        box.IsChecked = box.IsChecked != true;
        box.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, box));
    }

    static CheckBox VisibleBox(ListBox list, Entry row)
    {
        // Scrolling and a layout pass make the list create the row's container before it is looked
        // up.
        list.ScrollIntoView(row);
        list.UpdateLayout();
        return Descendant(list.ItemContainerGenerator.ContainerFromItem(row)) ?? throw new Exception("visible check");
    }

    internal static CheckBox? Descendant(DependencyObject? o)
    {
        // Searches depth-first and returns the first CheckBox found, which may be o itself.
        if (o is CheckBox box) return box;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            if (Descendant(VisualTreeHelper.GetChild(o, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// The folder that a self-check creates, looks up and selects its files in.
    /// </summary>
    struct FolderState
    {
        public string dir;
    }

    /// <summary>
    /// Writes the named file into the folder, over one already there, then refreshes the lists and
    /// selects it.
    /// </summary>
    void Create(string leaf, ref FolderState folder)
    {
        File.WriteAllText(Path.Combine(folder.dir, leaf), leaf);
        Refresh();
        Select(leaf, ref folder);
    }

    bool Exists(string leaf, ref FolderState folder) => File.Exists(Path.Combine(folder.dir, leaf));

    /// <summary>
    /// Single throws unless exactly one row has this file name.
    /// </summary>
    void Select(string leaf, ref FolderState folder) => png.SelectedItem = allRows.Single(x => Path.GetFileName(x.Path) == leaf);
}
