/*
 * Builds and drives the window's two thumbnail lists, one for PNG and one for WebP, and keeps them
 * in step with the chosen folder on disk. SetFolder installs a FileSystemWatcher whose image
 * events go through Kick to restart the shared timer. Refresh rescans the folder, filters the
 * rows, reassigns each list only when its contents change and restores the selection. It then
 * calls ShowSelection, which loads the preview and generation details off the UI thread and drops
 * results that a newer call has overtaken. The lists share the active list, the marks set, the
 * prompts cache, the refreshing flag and allRows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

internal sealed partial class Shelf : Window
{
    /// <summary>
    /// Null when no list is active or the active list has nothing selected.
    /// </summary>
    Entry Selected => active?.SelectedItem as Entry;

    static TextBlock NewTotalLabel() => new TextBlock
    {
        Text = "合計 0.00 MB",
        Foreground = Ink,
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Right,
        ToolTip = "開いているフォルダ直下の画像の合計容量（絞り込み前）"
    };

    /// <summary>
    /// A cache hit sets the source at once. Otherwise the decode waits for a thumbJobs slot, which
    /// limits how many thumbnails decode together.
    /// </summary>
    async void ThumbLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Image thumb || thumb.DataContext is not Entry entry) return;
        if (thumbs.TryGetValue(entry, out var cached))
        {
            thumb.Source = cached;
            return;
        }
        await thumbJobs.WaitAsync();
        try
        {
            // While waiting, the row may have been unloaded or reused for another entry by
            // virtualization, so it is checked again. The cache is also checked again because
            // another job may have filled it meanwhile.
            if (!thumb.IsLoaded || !Equals(thumb.DataContext, entry)) return;
            if (!thumbs.TryGetValue(entry, out var bitmap))
            {
                bitmap = await Task.Run(() => Images.Preview(entry.Path, 216));
                // The whole cache is cleared once it holds 250 bitmaps, which bounds memory
                // without tracking per-entry use.
                if (thumbs.Count >= 250) thumbs.Clear();
                thumbs[entry] = bitmap;
            }
            if (thumb.IsLoaded && Equals(thumb.DataContext, entry)) thumb.Source = bitmap;
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs even when decoding throws, so a failed thumbnail never keeps its slot; the
            // image is simply left without a source.
            thumbJobs.Release();
        }
    }

    /// <summary>
    /// Builds the row template (tick box, thumbnail, name), the header with its size total, and the
    /// PNG-only batch tools, then wires the list's wheel, selection and focus events.
    /// </summary>
    void PlaceList(Grid pane, ListBox list, int col, string label)
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        check.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
        check.SetValue(AutomationProperties.NameProperty, "選択チェック");
        check.SetValue(FrameworkElement.ToolTipProperty, "選択チェック");
        check.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(LoadMark));
        // The same Checked and Unchecked handler serves both states; Click additionally moves the
        // preview to a row that was just ticked.
        check.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, _) => PreviewCheckedRow(list, sender)));
        check.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(ChangeMark));
        check.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(ChangeMark));
        row.AppendChild(check);

        var picture = new FrameworkElementFactory(typeof(Image));
        var pictureStyle = new Style(typeof(Image));
        pictureStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, 60d));
        pictureStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, 48d));
        // While largeThumbs is checked, thumbnails grow from 60×48 to 108×86.
        var large = new DataTrigger { Binding = new Binding("IsChecked") { Source = largeThumbs }, Value = true };
        large.Setters.Add(new Setter(FrameworkElement.WidthProperty, 108d));
        large.Setters.Add(new Setter(FrameworkElement.HeightProperty, 86d));
        pictureStyle.Triggers.Add(large);
        picture.SetValue(FrameworkElement.StyleProperty, pictureStyle);
        picture.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 8, 3));
        picture.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(ThumbLoaded));
        row.AppendChild(picture);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // A binding with no path binds to the Entry itself, so the name shows the Entry's string
        // form.
        name.SetBinding(TextBlock.TextProperty, new Binding());
        row.AppendChild(name);

        // A double click anywhere on the row toggles the favourite flag, except when the click
        // came from within the tick box. Marking it handled stops the list from also acting on it.
        row.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, e) =>
        {
            if (e.ClickCount != 2 || sender is not StackPanel panel || panel.DataContext is not Entry entry) return;
            for (var node = e.OriginalSource as DependencyObject; node is Visual && node != panel; node = VisualTreeHelper.GetParent(node))
            {
                if (node is CheckBox) return;
            }
            e.Handled = true;
            ToggleFavorite(entry);
        }));

        list.ItemTemplate = new DataTemplate { VisualTree = row };
        // Without a horizontal scrollbar, rows are held to the list width, so long names end in an
        // ellipsis.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);

        var dock = new DockPanel { Background = Surface };
        var header = new DockPanel { Margin = new Thickness(8) };
        var total = list == png ? pngTotal : webpTotal;
        DockPanel.SetDock(total, Dock.Right);
        header.Children.Add(total);
        header.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            Foreground = Accent,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        // These Click handlers are added on every call for the PNG list, so PlaceList must run
        // once per list.
        if (list == png)
        {
            var tools = new WrapPanel { Margin = new Thickness(8, 0, 8, 5) };
            DockPanel.SetDock(tools, Dock.Top);
            tools.Children.Add(batchPng);
            tools.Children.Add(clearPng);
            dock.Children.Add(tools);
            batchPng.Click += (_, _) => SetAllPngMarks(true);
            clearPng.Click += (_, _) => SetAllPngMarks(false);
        }
        dock.Children.Add(list);
        Grid.SetColumn(dock, col);
        pane.Children.Add(dock);

        list.Background = Surface;
        list.Foreground = Ink;
        list.BorderThickness = new Thickness(0);
        // Pixel scrolling lets the fixed 86-pixel wheel step, the large thumbnail height, land
        // between items.
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        // Every wheel event is consumed. A notch scrolls only if WheelAllowed accepts it, so
        // repeats in the same direction within 48 ms are dropped.
        list.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            var scroller = Scroller(list);
            if (scroller != null && WheelAllowed(list, e.Delta, 48))
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + (e.Delta > 0 ? -86 : 86));
        };
        list.SelectionChanged += (_, _) =>
        {
            // Refresh reselects items while refreshing is set and calls ShowSelection itself, so
            // selections made here during a refresh are ignored.
            if (!refreshing && list.SelectedItem is Entry)
            {
                active = list;
                ShowSelection();
            }
        };
        list.GotKeyboardFocus += (_, e) =>
        {
            // Focus or a click in another list makes it the active list when it already has a
            // selection. Events from a tick box are excluded, so ticking in the other list does
            // not switch the preview; PreviewCheckedRow handles that case.
            if (!FromRowCheck(e.OriginalSource, list) && list.SelectedItem is Entry && active != list)
            {
                active = list;
                ShowSelection();
            }
        };
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!FromRowCheck(e.OriginalSource, list) && list.SelectedItem is Entry && active != list)
            {
                active = list;
                ShowSelection();
            }
        };
    }

    /// <summary>
    /// Walks parents from the event source up to the list. A node that is not a Visual, such as
    /// text content, ends the walk and returns false.
    /// </summary>
    static bool FromRowCheck(object source, ListBox list)
    {
        for (var node = source as DependencyObject; node is Visual && node != list; node = VisualTreeHelper.GetParent(node))
        {
            if (node is CheckBox) return true;
        }
        return false;
    }

    void PreviewCheckedRow(ListBox list, object sender)
    {
        if (sender is not CheckBox box || box.IsChecked != true || box.DataContext is not Entry entry) return;
        // Acts only on a box that was ticked, whose entry is already in marks and shown in this
        // list.
        if (!marks.Contains(entry) || !list.Items.Contains(entry)) return;
        if (!Equals(list.SelectedItem, entry))
        {
            // Selecting raises SelectionChanged, which makes the list active and shows the entry,
            // so nothing more is needed here.
            list.SelectedItem = entry;
            return;
        }
        if (active != list)
        {
            active = list;
            ShowSelection();
        }
    }

    void SetFolder(string value, bool remember = true)
    {
        // Paths are compared case-insensitively. Opening the same folder again keeps autoMuse, the
        // marks, tag selections and cached prompts.
        if (!string.Equals(path, value, StringComparison.OrdinalIgnoreCase)) autoMuse.IsChecked = false;
        var watcher = new FileSystemWatcher(value) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
        FileSystemEventHandler changed = (_, e) =>
        {
            // Watcher events arrive off the UI thread, so Kick is marshalled to the dispatcher.
            if (IsImagePath(e.FullPath)) Dispatcher.InvokeAsync(Kick);
        };
        watcher.Created += changed;
        watcher.Changed += changed;
        watcher.Deleted += changed;
        watcher.Renamed += (_, e) =>
        {
            // A rename counts when either name is an image, e.g. a.tmp → a.png or a.png → a.bak.
            if (IsImagePath(e.FullPath) || IsImagePath(e.OldFullPath)) Dispatcher.InvokeAsync(Kick);
        };
        // After an error, individual events may have been lost, so any error schedules a full
        // rescan.
        watcher.Error += (_, _) => Dispatcher.InvokeAsync(Kick);
        try
        {
            // The new watcher is enabled before the old one is disposed. If enabling throws, for
            // example for a missing folder, the old watcher and path stay in place and the
            // exception reaches the caller.
            watcher.EnableRaisingEvents = true;
        }
        catch
        {
            watcher.Dispose();
            throw;
        }
        watch?.Dispose();
        watch = watcher;
        if (!string.Equals(path, value, StringComparison.OrdinalIgnoreCase))
        {
            marks.Clear();
            tagsSelected.Clear();
            prompts.Clear();
        }
        path = value;
        folder.Text = value;
        // Failing to save the folder to Pref is ignored, so the folder still opens.
        try
        {
            if (remember)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Pref));
                File.WriteAllText(Pref, value);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        Refresh(null);
    }

    /// <summary>
    /// Case-insensitive: "a.PNG" matches, "a.png.tmp" does not.
    /// </summary>
    static bool IsImagePath(string p)
    {
        string extension = Path.GetExtension(p).ToLowerInvariant();
        return extension == ".png" || extension == ".webp";
    }

    /// <summary>
    /// Restarting the timer collapses a burst of watcher events into one timer run after the last
    /// one.
    /// </summary>
    void Kick()
    {
        timer.Stop();
        timer.Start();
    }

    void Refresh(string preferred = null)
    {
        if (path == null) return;
        try
        {
            // allRows keeps every image in the folder, newest first with ties by path, before any
            // view filter.
            Entry[] rows = allRows = new DirectoryInfo(path).EnumerateFiles()
                .Where(f => IsImagePath(f.Name))
                .Select(f => new Entry(f.FullName, f.LastWriteTimeUtc, f.Length))
                .OrderByDescending(f => f.Date)
                .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            UpdateFolderTotals();
            // Drops ticks for files that no longer exist.
            marks.IntersectWith(rows);
            UpdateButtons();
            string previous = Selected?.Path;
            if (!filterRefresh) QueuePromptIndex(rows);
            // While SelectPath is pending, the view filter is skipped so the target is sure to be
            // listed; only the only-checked filter still applies.
            if (SelectPath == null) rows = rows.Where(MatchesView).ToArray();
            else if (onlyChecked.IsChecked == true) rows = rows.Where(marks.Contains).ToArray();
            refreshing = true;
            try
            {
                foreach (var (list, ext) in new[] { (png, ".png"), (webp, ".webp") })
                {
                    string keep = (list.SelectedItem as Entry)?.Path;
                    Entry[] items = rows.Where(x => Path.GetExtension(x.Path).Equals(ext, StringComparison.OrdinalIgnoreCase)).ToArray();
                    // ItemsSource is replaced only when the entries differ, so unchanged lists
                    // keep their containers. After a replacement, the old scroll offset is
                    // restored once layout has run.
                    if (list.ItemsSource is not Entry[] shown || !shown.SequenceEqual(items))
                    {
                        var scroller = Scroller(list);
                        double offset = scroller?.VerticalOffset ?? 0;
                        list.ItemsSource = items;
                        if (scroller != null)
                            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => scroller.ScrollToVerticalOffset(offset)));
                    }
                    // Selection priority is SelectPath, then preferred (only for the active list),
                    // then the list's own previous selection.
                    var match = items.FirstOrDefault(x => x.Path.Equals(SelectPath ?? (active == list ? preferred : null) ?? keep, StringComparison.OrdinalIgnoreCase));
                    list.SelectedItem = match ?? items.FirstOrDefault(x => x.Path.Equals(keep, StringComparison.OrdinalIgnoreCase));
                    if (SelectPath != null && match != null) active = list;
                }
                // SelectPath is used once.
                SelectPath = null;
                if (active?.SelectedItem == null)
                {
                    // With nothing selected in the active list, the PNG list is used if it has
                    // items, otherwise the WebP list, and its first item is selected.
                    active = png.Items.Count > 0 ? png : webp;
                    if (active.Items.Count > 0) active.SelectedIndex = 0;
                }
            }
            finally
            {
                refreshing = false;
            }
            // The preview reloads only when the selected path changed or no preview is shown; the
            // task is not awaited.
            if (Selected?.Path != previous || image.Source == null) ShowSelection();
            PaintTags();
            StatusCounts();
        }
        catch (Exception error)
        {
            // Any scan failure, e.g. a deleted folder, is reported in the status bar instead of
            // being thrown.
            status.Text = "一覧を更新できません: " + error.Message;
        }
    }

    void UpdateFolderTotals()
    {
        long pngBytes = 0;
        long webpBytes = 0;
        foreach (var row in allRows)
        {
            // Any row that is not a PNG row counts toward WebP. Because allRows is used, totals
            // ignore filters.
            if (PngRow(row)) pngBytes += row.Size;
            else webpBytes += row.Size;
        }
        UpdateTotal(pngTotal, pngBytes);
        UpdateTotal(webpTotal, webpBytes);
    }

    static void UpdateTotal(TextBlock label, long bytes)
    {
        // Sizes use decimal megabytes. 5,000 bytes shows "<0.01 MB", 0 shows "0.00 MB", and
        // 2,345,678 rounds to "2.35 MB".
        label.Text = bytes > 0 && bytes < 10000 ? "合計 <0.01 MB" : $"合計 {bytes / 1000000m:N2} MB";
        label.ToolTip = $"フォルダ直下の全画像（絞り込み前）：{bytes:N0} バイト";
    }

    void StatusCounts()
    {
        status.Text = $"PNG {png.Items.Count} 枚\u3000·\u3000WebP {webp.Items.Count} 枚\u3000\u3000← → 一覧切り替え\u3000↑ ↓ / プレビュー上のホイールで移動\u3000·\u3000Enterで全画面";
    }

    void UpdateButtons()
    {
        // While busy, every action button is disabled.
        editImage.IsEnabled = !busy && Selected != null;
        slideShow.IsEnabled = editImage.IsEnabled;
        pasteImage.IsEnabled = !busy;
        PaintRestoreControls();
        int checkedPng = marks.Count(x => Path.GetExtension(x.Path).Equals(".png", StringComparison.OrdinalIgnoreCase));
        // Enabled while any unfiltered PNG is not a favourite.
        batchPng.IsEnabled = !busy && allRows.Any(x => PngRow(x) && !Favorite(x));
        clearPng.IsEnabled = !busy && checkedPng > 0;
        // Converts the ticked PNGs, or else the selected image when the PNG list is active.
        convert.IsEnabled = !busy && (checkedPng > 0 || active == png && Selected != null);
        convert.Content = checkedPng > 0 ? $"チェックしたPNG {checkedPng} 枚をWebPへ" : "WebPに変換";
        // Ticked images of either type, or else a selected image that is not a favourite.
        remove.IsEnabled = !busy && (marks.Count > 0 || Selected is { } selected && !Favorite(selected));
        remove.Content = marks.Count > 0 ? $"チェックした {marks.Count} 枚をごみ箱へ" : "選択画像をごみ箱へ";
    }

    async Task ShowSelection()
    {
        // Each call takes a new ticket. After each await, results are applied only if no newer
        // call has started, so quick arrow-key moves never end on an older image.
        int ticket = ++revision;
        var sel = Selected;
        UpdateButtons();
        title.Text = sel == null ? "画像を選択" : Path.GetFileName(sel.Path);
        image.Source = null;
        info.Text = "";
        if (sel == null) return;
        try
        {
            var bitmap = await Task.Run(() => Images.Preview(sel.Path, 1600));
            if (ticket == revision) image.Source = bitmap;
        }
        catch (Exception error)
        {
            if (ticket == revision) status.Text = "プレビューを表示できません: " + error.Message;
        }
        try
        {
            // Generation details are read even if the preview failed, and each entry's details are
            // read only once while cached.
            if (!prompts.TryGetValue(sel, out var prompt))
                prompt = await Task.Run(() => PromptInfo.Read(sel.Path, !fixtureMode));
            if (ticket == revision)
            {
                prompts.TryAdd(sel, prompt);
                info.Text = prompt.Display;
                PaintTags();
            }
        }
        catch (Exception error)
        {
            if (ticket == revision) info.Text = "生成情報を読み込めません: " + error.Message;
        }
    }

    /// <summary>
    /// Depth-first search for the first ScrollViewer in the visual tree. It returns null before the
    /// list's template has been applied.
    /// </summary>
    static ScrollViewer Scroller(DependencyObject parent)
    {
        if (parent is ScrollViewer viewer) return viewer;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var found = Scroller(VisualTreeHelper.GetChild(parent, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Throttles wheel notches per target. Example with interval 48: notches down at 0 ms and 30 ms
    /// keep only the first, while one at 50 ms passes because rejected notches do not update the
    /// stored time. A change of direction always passes.
    /// </summary>
    bool WheelAllowed(object target, int delta, int interval)
    {
        if (delta == 0) return false;
        int direction = Math.Sign(delta);
        long now = Environment.TickCount64;
        if (wheel.TryGetValue(target, out var last) && last.Step == direction && now - last.When < interval) return false;
        wheel[target] = (now, direction);
        return true;
    }

    void PreviewWheel(MouseWheelEventArgs e)
    {
        e.Handled = true;
        // Wheel down, a negative delta, steps forward by one and wheel up steps back, with a 90 ms
        // same-direction throttle.
        if (WheelAllowed(image, e.Delta, 90)) Step(e.Delta <= 0 ? 1 : -1);
    }
}
