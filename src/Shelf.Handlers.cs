/*
 * Nested helper classes carry the fields that the Shelf window's event handlers and checks need,
 * so that each handler can be attached as a plain method. SlideBar drives the slideshow toolbar,
 * and SlideProbe polls the slideshow until a playback condition holds. SelfCheck checks thumbnail
 * resizing, folder size totals and key handling against the live window. MainHandlers and
 * StartupArgs hold the main window's button, keyboard, timer and load handlers. Each class's
 * public fields must be filled in by whoever creates it before its methods run, since every
 * constructor is empty. The methods then read and change state shared on the owning Shelf, such as
 * busy, marks, prompts, status and timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;

sealed partial class Shelf : Window
{
    sealed partial class SlideWindow : Window
    {
        /// <summary>
        /// The show that a SlideBar's handlers change: the owning shelf, the window and its order.
        /// </summary>
        sealed class SlideState
        {
            public Shelf shelf;
            public SlideWindow slide;
            public SlideOrder order;
        }
        /// <summary>
        /// Every field stays null until assigned, so controls, loop, shuffle and state must all be
        /// set before AddControl or either change handler runs.
        /// </summary>
        sealed class SlideBar
        {
            public WrapPanel controls;
            public CheckBox loop;
            public CheckBox shuffle;
            public SlideState state;
            /// <summary>
            /// Every toolbar control gets the same margin and vertical centering, and buttons also
            /// get extra inner padding, so buttons and check boxes line up in one row.
            /// </summary>
            internal void AddControl(Control c)
            {
                c.Margin = new Thickness(3, 2, 3, 2);
                c.VerticalAlignment = VerticalAlignment.Center;
                if (c is WpfButton button)
                {
                    button.Padding = new Thickness(8, 4, 8, 4);
                }
                controls.Children.Add(c);
            }
            internal void LoopChanged(object? sender, RoutedEventArgs e)
            {
                // IsChecked is a nullable bool, and GetValueOrDefault treats the indeterminate
                // null state as false, so only a real tick turns looping on.
                state.shelf.slideLoop = loop.IsChecked.GetValueOrDefault();
                state.slide.RestartTimer();
            }
            internal void ShuffleChanged(object? sender, RoutedEventArgs e)
            {
                state.shelf.slideRandom = shuffle.IsChecked.GetValueOrDefault();
                // The play order is reset from the item now showing, using the new shuffle flag.
                // After that the info line is repainted and the timer restarted.
                state.order.Reset(state.order.Current, state.shelf.slideRandom);
                state.slide.PaintInfo("");
                state.slide.RestartTimer();
            }
        }
        /// <summary>
        /// Every WaitFor call on one probe shares the same absolute UTC deadline, so several waits
        /// in a row draw on a single time budget.
        /// </summary>
        sealed class SlideProbe
        {
            public DateTime deadline;
            public SlideWindow slide;
            public string first;
            public string second;
            public string wrapped;
            /// <summary>
            /// The condition is polled every 25 ms until it holds or the deadline passes. For
            /// example, with a deadline two seconds away that is about 80 checks. The condition is
            /// tested once more after the loop, so a state reached during the last delay still
            /// counts. Otherwise the exception carries the slideshow's current info text.
            /// </summary>
            internal async Task WaitFor(Func<bool> match)
            {
                while (!match() && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(25);
                }
                if (!match())
                {
                    throw new Exception("slide playback timed out: " + slide.info.Text);
                }
            }
            internal bool OnFirst()
            {
                // The current item is matched by file name only, not full path, and only once
                // loading has finished and a picture is actually shown.
                return !slide.loading && slide.picture.Source != null && Path.GetFileName(slide.order.Current) == first;
            }
            internal bool OnSecond()
            {
                return !slide.loading && slide.picture.Source != null && Path.GetFileName(slide.order.Current) == second;
            }
            internal bool Idle()
            {
                // Idle means neither loading nor playing, whatever picture is on screen.
                return !slide.loading && !slide.playing;
            }
            internal bool OnWrapped()
            {
                return !slide.loading && slide.picture.Source != null && Path.GetFileName(slide.order.Current) == wrapped;
            }
        }
    }

    sealed partial class SelfCheck
    {
        public string path;
        public Shelf shelf;
        public Image pngThumb;
        public Image webThumb;
        public Entry other;
        public Entry selected;
        public string dir;
        public PresentationSource source;
        /// <summary>
        /// Uses plain string equality, so the match is case-sensitive and the two paths must be
        /// spelled exactly alike.
        /// </summary>
        internal bool MatchesPath(Entry x)
        {
            return x.Path == path;
        }
        /// <summary>
        /// An entry with no record in prompts gives false. An entry with a record counts when any
        /// of its prompts contains "test" in any letter case.
        /// </summary>
        internal bool HasTestPrompt(Entry x)
        {
            return shelf.prompts.TryGetValue(x, out var info)
                && info.Prompts.Any(y => y.Contains("test", StringComparison.OrdinalIgnoreCase));
        }
        internal void CheckThumbnailSwitch(double w, double h)
        {
            // Forces a layout pass first so the thumbnail sizes read below reflect the switch that
            // was just made.
            shelf.UpdateLayout();
            // Both thumbnails must match w and h exactly, the selection must have stayed on other,
            // selected must still be marked, and the preview must still have an image.
            if (pngThumb.Width != w || pngThumb.Height != h || webThumb.Width != w || webThumb.Height != h || !object.Equals(shelf.Selected, other) || !shelf.marks.Contains(selected) || shelf.image.Source == null)
            {
                throw new Exception("thumbnail size switch must preserve marks, selected row and preview");
            }
        }
        internal void CheckFolderTotals()
        {
            foreach (var (label, pattern) in new[] { (shelf.pngTotal, "*.png"), (shelf.webpTotal, "*.webp") })
            {
                // Sums the byte lengths of the files directly in dir that match the pattern,
                // without subfolders.
                long bytes = new DirectoryInfo(dir).EnumerateFiles(pattern).Sum(file => file.Length);
                // Sizes use decimal megabytes (10^6 bytes). For example, 5,000 bytes gives "<0.01
                // MB", 2,500,000 bytes gives "2.50 MB", and 0 bytes gives "0.00 MB" because the
                // small-size branch needs a positive total.
                string expectedText = bytes > 0 && bytes < 10000 ? "合計 <0.01 MB" : string.Format("合計 {0:N2} MB", bytes / 1000000m);
                string expectedToolTip = string.Format("フォルダ直下の全画像（絞り込み前）：{0:N0} バイト", bytes);
                // The ToolTip is compared with object.Equals, so it must be a string with exactly
                // the expected text.
                if (label.Text != expectedText || !Equals(label.ToolTip, expectedToolTip))
                {
                    throw new Exception("folder size did not match " + pattern);
                }
            }
        }
        internal void PressKey(Key k)
        {
            // Builds a synthetic key press on the primary keyboard with the stored presentation
            // source, which must be set first. Raising it as PreviewKeyDown on the window runs the
            // same preview key handlers a real press would.
            shelf.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, k)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            });
        }
    }
    sealed class MainHandlers
    {
        public Shelf shelf;
        public bool ruleOk;
        public Grid pane;
        public StartupArgs startup;
        internal void BrowseFolder(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the current folder when one is open. Cancelling it (false or
            // null) leaves the folder unchanged.
            OpenFolderDialog dialog = new OpenFolderDialog();
            if (shelf.path != null)
            {
                dialog.InitialDirectory = shelf.path;
            }
            if (dialog.ShowDialog(shelf) == true)
            {
                shelf.SetFolder(dialog.FolderName, true);
            }
        }
        internal void ThumbsChecked(object sender, RoutedEventArgs e)
        {
            ApplyThumbnailWidth();
        }
        internal void ThumbsUnchecked(object sender, RoutedEventArgs e)
        {
            ApplyThumbnailWidth();
        }
        internal void SaveThumbnailPref(object sender, RoutedEventArgs e)
        {
            // In isolated mode nothing is written. Otherwise the preference is stored as "1" or
            // "0".
            if (!startup.isolated)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Shelf.ThumbnailPref));
                    File.WriteAllText(Shelf.ThumbnailPref, shelf.largeThumbs.IsChecked.GetValueOrDefault() ? "1" : "0");
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    // Only I/O and access errors are turned into a status message, and any other
                    // exception passes on.
                    shelf.status.Text = "サムネイルの表示設定を保存できませんでした。";
                }
            }
        }
        internal void PreviewWheel(object sender, MouseWheelEventArgs e)
        {
            shelf.PreviewWheel(e);
        }
        internal void PreviewClick(object sender, MouseButtonEventArgs e)
        {
            // A single click does nothing; only a double click opens the full view.
            if (e.ClickCount == 2)
            {
                shelf.Full();
            }
        }
        internal async void ConvertClick(object sender, RoutedEventArgs e)
        {
            await shelf.ConvertOne(true);
        }
        internal async void RemoveMarkedClick(object sender, RoutedEventArgs e)
        {
            await shelf.RemoveMarked(true);
        }
        internal void QualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is cut toward zero, so 79.9 shows as 79.
            shelf.qLabel.Text = "WebP 品質 " + (int)shelf.quality.Value;
        }
        internal void PreviewKeys(object? sender, KeyEventArgs e)
        {
            IInputElement focusedElement = Keyboard.FocusedElement;
            // Keys are left alone while a text box or slider has focus, so typing and slider arrow
            // keys still work.
            if (!(focusedElement is TextBox) && !(focusedElement is Slider))
            {
                if (e.Key == Key.Z)
                {
                    e.Handled = true;
                    // Held keys are still marked handled, but only the first press acts, so
                    // holding Z doesn't flip the mark over and over.
                    if (!e.IsRepeat)
                    {
                        shelf.ToggleSelectedMark();
                    }
                }
                else if (e.Key == Key.Delete)
                {
                    e.Handled = true;
                    if (!e.IsRepeat)
                    {
                        // The removal task isn't awaited, so the key handler returns at once.
                        _ = shelf.RemoveSelected();
                    }
                }
                else if (e.Key == Key.Left || e.Key == Key.Right)
                {
                    // Left switches to the png list and Right to the webp list.
                    shelf.SwitchList((e.Key == Key.Left) ? shelf.png : shelf.webp);
                    e.Handled = true;
                }
                else if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    shelf.Step((e.Key == Key.Up) ? -1 : 1);
                    e.Handled = true;
                }
                // Enter is skipped when a button has focus, so that button keeps
                // its own Enter press.
                else if (e.Key == Key.Return && !(Keyboard.FocusedElement is Button))
                {
                    shelf.Full();
                    e.Handled = true;
                }
            }
        }
        internal void TimerTick(object? sender, EventArgs e)
        {
            // The timer is stopped on its first tick, so each start gives at most one refresh.
            // While busy, the tick does nothing.
            shelf.timer.Stop();
            if (!shelf.busy)
            {
                shelf.Refresh(null);
            }
        }
        internal void WindowClosed(object sender, EventArgs e)
        {
            // watch may be null, so it is disposed only when present.
            shelf.watch?.Dispose();
            shelf.timer.Stop();
        }
        internal void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // In isolated mode no folder is opened and no saved state is read.
            if (startup.isolated)
            {
                shelf.UpdateButtons();
            }
            else
            {
                try
                {
                    // Startup choice in order: an existing file selects it and opens its folder,
                    // and an existing directory is opened. A path that matches neither only sets a
                    // status message. With no path at all, the saved last folder opens if it still
                    // exists.
                    if (startup.startPath != null && File.Exists(startup.startPath))
                    {
                        // SelectPath gets the full path and is assigned before SetFolder runs, so
                        // it is already in place while the folder loads.
                        shelf.SelectPath = Path.GetFullPath(startup.startPath);
                        shelf.SetFolder(Path.GetDirectoryName(shelf.SelectPath), true);
                    }
                    else if (startup.startPath != null && Directory.Exists(startup.startPath))
                    {
                        shelf.SetFolder(Path.GetFullPath(startup.startPath), true);
                    }
                    else if (startup.startPath != null)
                    {
                        shelf.status.Text = "指定された画像・フォルダが見つかりません。";
                    }
                    else if (File.Exists(Shelf.Pref) && Directory.Exists(File.ReadAllText(Shelf.Pref)))
                    {
                        shelf.SetFolder(File.ReadAllText(Shelf.Pref), true);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening the folder only shows its message, and loading
                    // goes on to the checks below.
                    shelf.status.Text = ex.Message;
                }
                // This message replaces any earlier status, including a failure message set just
                // above.
                if (!ruleOk)
                {
                    shelf.status.Text = "暗号化プロンプト設定を読めませんでした。設定を開いて入力し直してください。";
                }
                // Buttons are refreshed on every load path, whether or not a folder was opened.
                shelf.UpdateButtons();
            }
        }
        internal void ApplyThumbnailWidth()
        {
            // Columns 0 and 2 always share one star width, 1.25 when large thumbnails are on and 1
            // otherwise, so both lists grow or shrink together.
            GridLength gridLength = new GridLength(shelf.largeThumbs.IsChecked.GetValueOrDefault() ? 1.25 : 1.0, GridUnitType.Star);
            pane.ColumnDefinitions[0].Width = gridLength;
            pane.ColumnDefinitions[2].Width = gridLength;
        }
    }
    sealed class LiveState
    {
        /// <summary>
        /// Reads the modifier keys held down at the moment of the call, not when any event was
        /// raised.
        /// </summary>
        internal ModifierKeys CurrentModifiers()
        {
            return System.Windows.Input.Keyboard.Modifiers;
        }
        internal bool IsVisible(EditorWindow w)
        {
            return w.IsVisible;
        }
    }
    sealed class StartupArgs
    {
        public Shelf shelf;
        public bool isolated;
        public string? startPath;
        internal void SlideShowClick(object sender, RoutedEventArgs e)
        {
            shelf.OpenSlideShow();
        }
        internal async void EditClick(object? sender, RoutedEventArgs e)
        {
            // Does nothing while the shelf is busy or when no row is selected.
            if (shelf.busy)
            {
                return;
            }
            Entry selected = shelf.Selected;
            if (selected != null)
            {
                await EditorWindow.Show(shelf, selected.Path);
            }
        }
        internal async void PasteClick(object? sender, RoutedEventArgs e)
        {
            await shelf.PasteClipboardImage(true, null);
        }
    }
}
