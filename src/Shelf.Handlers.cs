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
            public SlideBar()
            {
            }
            /// <summary>
            /// Every toolbar control gets the same margin and vertical centering, and buttons also
            /// get extra inner padding, so buttons and check boxes line up in one row.
            /// </summary>
            internal void AddControl(Control c)
            {
                c.Margin = new Thickness(3.0, 2.0, 3.0, 2.0);
                c.VerticalAlignment = VerticalAlignment.Center;
                WpfButton button = c as WpfButton;
                if (button != null)
                {
                    button.Padding = new Thickness(8.0, 4.0, 8.0, 4.0);
                }
                this.controls.Children.Add(c);
            }
            internal void LoopChanged(object? b, RoutedEventArgs c)
            {
                // IsChecked is a nullable bool, and GetValueOrDefault treats the indeterminate
                // null state as false, so only a real tick turns looping on.
                this.state.shelf.slideLoop = this.loop.IsChecked.GetValueOrDefault();
                this.state.slide.RestartTimer();
            }
            internal void ShuffleChanged(object? b, RoutedEventArgs c)
            {
                this.state.shelf.slideRandom = this.shuffle.IsChecked.GetValueOrDefault();
                // The play order is reset from the item now showing, using the new shuffle flag.
                // After that the info line is repainted and the timer restarted.
                this.state.order.Reset(this.state.order.Current, this.state.shelf.slideRandom);
                this.state.slide.PaintInfo("");
                this.state.slide.RestartTimer();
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
            public SlideProbe()
            {
            }
            /// <summary>
            /// The condition is polled every 25 ms until it holds or the deadline passes. For
            /// example, with a deadline two seconds away that is about 80 checks. The condition is
            /// tested once more after the loop, so a state reached during the last delay still
            /// counts. Otherwise the exception carries the slideshow's current info text.
            /// </summary>
            internal async Task WaitFor(Func<bool> match)
            {
                while (!match() && DateTime.UtcNow < this.deadline)
                {
                    await Task.Delay(25);
                }
                if (!match())
                {
                    throw new Exception("slide playback timed out: " + this.slide.info.Text);
                }
            }
            internal bool OnFirst()
            {
                // The current item is matched by file name only, not full path, and only once
                // loading has finished and a picture is actually shown.
                return !this.slide.loading && this.slide.picture.Source != null && Path.GetFileName(this.slide.order.Current) == this.first;
            }
            internal bool OnSecond()
            {
                return !this.slide.loading && this.slide.picture.Source != null && Path.GetFileName(this.slide.order.Current) == this.second;
            }
            internal bool Idle()
            {
                // Idle means neither loading nor playing, whatever picture is on screen.
                return !this.slide.loading && !this.slide.playing;
            }
            internal bool OnWrapped()
            {
                return !this.slide.loading && this.slide.picture.Source != null && Path.GetFileName(this.slide.order.Current) == this.wrapped;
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
        public SelfCheck()
        {
        }
        /// <summary>
        /// Uses plain string equality, so the match is case-sensitive and the two paths must be
        /// spelled exactly alike.
        /// </summary>
        internal bool MatchesPath(Entry x)
        {
            return x.Path == this.path;
        }
        /// <summary>
        /// An entry with no record in prompts gives false. An entry with a record counts when any
        /// of its prompts contains "test" in any letter case.
        /// </summary>
        internal bool HasTestPrompt(Entry x)
        {
            PromptInfo info;
            bool flag = this.shelf.prompts.TryGetValue(x, out info);
            return flag && info.Prompts.Any<string>(delegate(string y)
            {
                return y.Contains("test", StringComparison.OrdinalIgnoreCase);
            });
        }
        internal void CheckThumbnailSwitch(double w, double h)
        {
            // Forces a layout pass first so the thumbnail sizes read below reflect the switch that
            // was just made.
            this.shelf.UpdateLayout();
            // Both thumbnails must match w and h exactly, the selection must have stayed on other,
            // selected must still be marked, and the preview must still have an image.
            bool flag = this.pngThumb.Width != w || this.pngThumb.Height != h || this.webThumb.Width != w || this.webThumb.Height != h || !object.Equals(this.shelf.Selected, this.other) || !this.shelf.marks.Contains(this.selected) || this.shelf.image.Source == null;
            if (flag)
            {
                throw new Exception("thumbnail size switch must preserve marks, selected row and preview");
            }
        }
        internal void CheckFolderTotals()
        {
            ValueTuple<TextBlock, string>[] array = new ValueTuple<TextBlock, string>[]
            {
                new ValueTuple<TextBlock, string>(this.shelf.pngTotal, "*.png"),
                new ValueTuple<TextBlock, string>(this.shelf.webpTotal, "*.webp")
            };
            foreach (ValueTuple<TextBlock, string> valueTuple in array)
            {
                TextBlock item = valueTuple.Item1;
                string item2 = valueTuple.Item2;
                // Sums the byte lengths of the files directly in dir that match the pattern,
                // without subfolders.
                long num = new DirectoryInfo(this.dir).EnumerateFiles(item2).Sum((FileInfo fileInfo) => (long)fileInfo.Length);
                // Sizes use decimal megabytes (10^6 bytes). For example, 5,000 bytes gives "<0.01
                // MB", 2,500,000 bytes gives "2.50 MB", and 0 bytes gives "0.00 MB" because the
                // small-size branch needs a positive total.
                string expectedText = ((num > 0L && num < 10000L) ? "合計 <0.01 MB" : string.Format("合計 {0:N2} MB", (decimal)num / 1000000m));
                string expectedToolTip = string.Format("フォルダ直下の全画像（絞り込み前）：{0:N0} バイト", num);
                // The ToolTip is compared with object.Equals, so it must be a string with exactly
                // the expected text.
                bool flag2 = item.Text != expectedText || !object.Equals(item.ToolTip, expectedToolTip);
                if (flag2)
                {
                    throw new Exception("folder size did not match " + item2);
                }
            }
        }
        internal void PressKey(Key k)
        {
            // Builds a synthetic key press on the primary keyboard with the stored presentation
            // source, which must be set first. Raising it as PreviewKeyDown on the window runs the
            // same preview key handlers a real press would.
            KeyEventArgs keyEventArgs = new KeyEventArgs(Keyboard.PrimaryDevice, this.source, Environment.TickCount, k)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            };
            this.shelf.RaiseEvent(keyEventArgs);
        }
    }
    sealed class MainHandlers
    {
        public Shelf shelf;
        public bool ruleOk;
        public Grid pane;
        public Shelf.StartupArgs startup;
        public MainHandlers()
        {
        }
        internal void BrowseFolder(object b, RoutedEventArgs c)
        {
            // The dialog starts in the current folder when one is open. Cancelling it (false or
            // null) leaves the folder unchanged.
            OpenFolderDialog openFolderDialog = new OpenFolderDialog();
            bool flag = this.shelf.path != null;
            if (flag)
            {
                openFolderDialog.InitialDirectory = this.shelf.path;
            }
            bool valueOrDefault = openFolderDialog.ShowDialog(this.shelf).GetValueOrDefault();
            if (valueOrDefault)
            {
                this.shelf.SetFolder(openFolderDialog.FolderName, true);
            }
        }
        internal void ThumbsChecked(object b, RoutedEventArgs c)
        {
            this.ApplyThumbnailWidth();
        }
        internal void ThumbsUnchecked(object b, RoutedEventArgs c)
        {
            this.ApplyThumbnailWidth();
        }
        internal void SaveThumbnailPref(object b, RoutedEventArgs c)
        {
            // In isolated mode nothing is written. Otherwise the preference is stored as "1" or
            // "0".
            bool isolated = this.startup.isolated;
            if (!isolated)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Shelf.ThumbnailPref));
                    File.WriteAllText(Shelf.ThumbnailPref, this.shelf.largeThumbs.IsChecked.GetValueOrDefault() ? "1" : "0");
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    // Only I/O and access errors are turned into a status message, and any other
                    // exception passes on.
                    this.shelf.status.Text = "サムネイルの表示設定を保存できませんでした。";
                }
            }
        }
        internal void PreviewWheel(object b, MouseWheelEventArgs e)
        {
            this.shelf.PreviewWheel(e);
        }
        internal void PreviewClick(object b, MouseButtonEventArgs e)
        {
            // A single click does nothing; only a double click opens the full view.
            bool flag = e.ClickCount == 2;
            if (flag)
            {
                this.shelf.Full();
            }
        }
        internal async void ConvertClick(object b, RoutedEventArgs c)
        {
            await this.shelf.ConvertOne(true);
        }
        internal async void RemoveMarkedClick(object b, RoutedEventArgs c)
        {
            await this.shelf.RemoveMarked(true);
        }
        internal void QualityChanged(object b, RoutedPropertyChangedEventArgs<double> c)
        {
            // The slider value is cut toward zero, so 79.9 shows as 79.
            this.shelf.qLabel.Text = "WebP 品質 " + ((int)this.shelf.quality.Value).ToString();
        }
        internal void PreviewKeys(object? b, KeyEventArgs e)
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
                        this.shelf.ToggleSelectedMark();
                    }
                }
                else
                {
                    bool flag = e.Key == Key.Delete;
                    if (flag)
                    {
                        e.Handled = true; 
                        if (!e.IsRepeat)
                        {
                          // The removal task isn't awaited, so the key handler returns at once.
                          _ = this.shelf.RemoveSelected();
                        }
                    }
                    else
                    {
                        bool flag2 = e.Key == Key.Left || e.Key == Key.Right;
                        if (flag2)
                        {
                            // Left switches to the png list and Right to the webp list.
                            this.shelf.SwitchList((e.Key == Key.Left) ? this.shelf.png : this.shelf.webp);
                            e.Handled = true;
                        }
                        else
                        {
                            bool flag3 = e.Key == Key.Up || e.Key == Key.Down;
                            if (flag3)
                            {
                                this.shelf.Step((e.Key == Key.Up) ? -1 : 1);
                                e.Handled = true;
                            }
                            else
                            {
                                // Enter is skipped when a button has focus, so that button keeps
                                // its own Enter press.
                                bool flag4 = e.Key == Key.Return && !(Keyboard.FocusedElement is Button);
                                if (flag4)
                                {
                                    this.shelf.Full();
                                    e.Handled = true;
                                }
                            }
                        }
                    }
                }
            }
        }
        internal void TimerTick(object? b, EventArgs c)
        {
            // The timer is stopped on its first tick, so each start gives at most one refresh.
            // While busy, the tick does nothing.
            this.shelf.timer.Stop();
            bool flag = !this.shelf.busy;
            if (flag)
            {
                this.shelf.Refresh(null);
            }
        }
        internal void WindowClosed(object b, EventArgs c)
        {
            // watch may be null, so it is disposed only when present.
            this.shelf.watch?.Dispose();
            this.shelf.timer.Stop();
        }
        internal void WindowLoaded(object b, RoutedEventArgs c)
        {
            // In isolated mode no folder is opened and no saved state is read.
            bool isolated = this.startup.isolated;
            if (isolated)
            {
                this.shelf.UpdateButtons();
            }
            else
            {
                try
                {
                    // Startup choice in order: an existing file selects it and opens its folder,
                    // and an existing directory is opened. A path that matches neither only sets a
                    // status message. With no path at all, the saved last folder opens if it still
                    // exists.
                    bool flag = this.startup.activate != null && File.Exists(this.startup.activate);
                    if (flag)
                    {
                        // SelectPath gets the full path and is assigned before SetFolder runs, so
                        // it is already in place while the folder loads.
                        this.shelf.SelectPath = Path.GetFullPath(this.startup.activate);
                        this.shelf.SetFolder(Path.GetDirectoryName(this.shelf.SelectPath), true);
                    }
                    else
                    {
                        bool flag2 = this.startup.activate != null && Directory.Exists(this.startup.activate);
                        if (flag2)
                        {
                            this.shelf.SetFolder(Path.GetFullPath(this.startup.activate), true);
                        }
                        else
                        {
                            bool flag3 = this.startup.activate != null;
                            if (flag3)
                            {
                                this.shelf.status.Text = "指定された画像・フォルダが見つかりません。";
                            }
                            else
                            {
                                bool flag4 = File.Exists(Shelf.Pref) && Directory.Exists(File.ReadAllText(Shelf.Pref));
                                if (flag4)
                                {
                                    this.shelf.SetFolder(File.ReadAllText(Shelf.Pref), true);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening the folder only shows its message, and loading
                    // goes on to the checks below.
                    this.shelf.status.Text = ex.Message;
                }
                // This message replaces any earlier status, including a failure message set just
                // above.
                if (!this.ruleOk)
                {
                    this.shelf.status.Text = "暗号化プロンプト設定を読めませんでした。設定を開いて入力し直してください。";
                }
                // Buttons are refreshed on every load path, whether or not a folder was opened.
                this.shelf.UpdateButtons();
            }
        }
        internal void ApplyThumbnailWidth()
        {
            // Columns 0 and 2 always share one star width, 1.25 when large thumbnails are on and 1
            // otherwise, so both lists grow or shrink together.
            GridLength gridLength = new GridLength(this.shelf.largeThumbs.IsChecked.GetValueOrDefault() ? 1.25 : 1.0, GridUnitType.Star);
            this.pane.ColumnDefinitions[0].Width = gridLength;
            this.pane.ColumnDefinitions[2].Width = gridLength;
        }
    }
    sealed class Lambdas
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
        public string? activate;
        public StartupArgs() { }
        internal void SlideShowClick(object b, System.Windows.RoutedEventArgs c)
        {
            this.shelf.OpenSlideShow();
        }
        internal async void EditClick(object? b, RoutedEventArgs c)
        {
            // Does nothing while the shelf is busy or when no row is selected.
            bool flag = this.shelf.busy;
            if (flag)
            {
                return;
            }
            Entry selected = this.shelf.Selected;
            if (selected != null)
            {
                await EditorWindow.Show(this.shelf, selected.Path);
            }
        }
        internal async void PasteClick(object? b, RoutedEventArgs c)
        {
            await this.shelf.PasteClipboardImage(true, null);
        }
    }
}
