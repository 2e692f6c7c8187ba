/*
 * Runs a full-screen slideshow over a list of picture paths, and declares the result records used
 * for batch conversion and restore. SlideOrder holds the play sequence: either the listed order,
 * or a shuffled run that starts with a chosen picture. SlideWindow owns one SlideOrder and drives
 * it from buttons, keys and a DispatcherTimer, loading each picture on a worker task through
 * Images.Preview. Every handler shares the loading, playing and closed flags. Loop, shuffle and
 * interval changes are written back to the owning Shelf so they carry over to the next show.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal sealed partial class Shelf : Window
{
	private sealed record MuseBatchOutcome(string Status, MuseBatchResult Data);

	private sealed record RestoreReport(Entry[] Restored, int Skipped, string[] Errors);

	private sealed record Entry(string Path, DateTime Date, long Size)
	{
		/// <summary>
		/// The second line shows local time and the size with group separators, so a Size of 12345
		/// prints as "12,345 B".
		/// </summary>
		public override string ToString() => $"{System.IO.Path.GetFileName(Path)}\n{Date.ToLocalTime():yyyy/MM/dd HH:mm}　{Size:N0} B";
	}

	private sealed class SlideOrder
	{
		private readonly string[] all;
		/// <summary>
		/// When not shuffling, this is the same array as all; when shuffling, it is a reordered
		/// copy.
		/// </summary>
		private string[] sequence = Array.Empty<string>();
		private int index;
		private bool random;
		public string Current => sequence[index];
		public int Count => all.Length;
		/// <summary>
		/// When shuffling, this is the step within the current run; otherwise it is the place in
		/// the listed order. For example, a five-picture shuffle always shows 1/5 first, whatever
		/// the picture's listed place.
		/// </summary>
		public int Position => random ? index + 1 : Array.IndexOf(all, Current) + 1;
		public bool AtEnd => index == sequence.Length - 1;
		public SlideOrder(string[] visible, string first, bool shuffle) { all = visible; Reset(first, shuffle); }
		public void Reset(string first, bool shuffle)
		{
			random = shuffle;
			if (shuffle)
			{
				// Taking first out and putting it in front keeps the current picture current, with
				// the rest in random order behind it.
				string[] rest = all.Where(p => p != first).ToArray();
				Random.Shared.Shuffle(rest);
				sequence = [first, .. rest];
				index = 0;
			}
			else
			{
				sequence = all;
				// Expects first to be one of the listed paths.
				index = Array.IndexOf(all, first);
			}
		}
		public bool Next(bool loop)
		{
			if (index + 1 < sequence.Length) { index++; return true; }
			// Stops at the end when not looping, and also with fewer than two pictures, because
			// there is nothing else to move to.
			if (!loop || Count < 2) return false;
			if (!random) { index = 0; return true; }
			string last = Current;
			// The new run starts with a picture other than the one just shown, so a wrap never
			// repeats it back to back. With Count of at least 2, rest is not empty for distinct
			// paths.
			string[] rest = all.Where(p => p != last).ToArray();
			Random.Shared.Shuffle(rest);
			Reset(rest[0], true);
			return true;
		}
		public bool Previous()
		{
			// Never wraps, even with loop on. After a reshuffle, the pictures of the earlier run
			// are no longer reachable.
			if (index == 0) return false;
			index--;
			return true;
		}
	}

	private sealed partial class SlideWindow : Window
	{
		private readonly Shelf shelf;
		private readonly SlideOrder order;
		private readonly Image picture = new() { Stretch = Stretch.Uniform };
		private readonly TextBlock info = new() { Foreground = Brushes.White, Margin = new(12, 6, 12, 4), TextTrimming = TextTrimming.CharacterEllipsis };
		private readonly Button pause = new() { Content = "一時停止" };
		private readonly Slider interval = new() { Minimum = 0.5, Maximum = 15, TickFrequency = 0.5, IsSnapToTickEnabled = true, Width = 110, VerticalAlignment = VerticalAlignment.Center };
		private readonly TextBlock seconds = new() { Foreground = Brushes.White, Width = 58, VerticalAlignment = VerticalAlignment.Center, Margin = new(5, 0, 4, 0) };
		private readonly DispatcherTimer timer = new();
		/// <summary>
		/// loading blocks re-entry into Move, playing gates the timer, and closed stops finished
		/// loads from touching the UI.
		/// </summary>
		private bool loading, playing = true, closed;
		public SlideWindow(Shelf shelf, SlideOrder order)
		{
			this.shelf = shelf; this.order = order; Owner = shelf;
			Title = "うちのこ画像棚：スライドショー"; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
			WindowState = WindowState.Maximized; Background = Brushes.Black; ShowInTaskbar = false;
			DockPanel layout = new();
			StackPanel top = new() { Background = Surface };
			WrapPanel controls = new() { Margin = new(8, 0, 8, 6) };
			top.Children.Add(info); top.Children.Add(controls);
			// The control strip is docked at the bottom, and the picture, as the last child, fills
			// the space left over.
			DockPanel.SetDock(top, Dock.Bottom); layout.Children.Add(top); layout.Children.Add(picture); Content = layout;
			Button prev = new() { Content = "← 前へ" }, next = new() { Content = "次へ →" }, close = new() { Content = "閉じる（Esc）" };
			CheckBox loop = new() { Content = "ループ", Foreground = Brushes.White, IsChecked = shelf.slideLoop };
			CheckBox shuffle = new() { Content = "ランダム", Foreground = Brushes.White, IsChecked = shelf.slideRandom };
			SlideBar bar = new() { controls = controls, loop = loop, shuffle = shuffle, state = new SlideState { shelf = shelf, slide = this, order = order } };
			bar.AddControl(prev); bar.AddControl(pause); bar.AddControl(next);
			controls.Children.Add(new TextBlock { Text = "間隔", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 4, 0) });
			bar.AddControl(interval); controls.Children.Add(seconds); bar.AddControl(loop); bar.AddControl(shuffle); bar.AddControl(close);
			// The value is set before ValueChanged is hooked, so the first setting neither writes
			// back nor restarts the timer.
			interval.Value = shelf.slideSeconds; PaintInterval();
			interval.ValueChanged += (_, _) => { shelf.slideSeconds = interval.Value; PaintInterval(); RestartTimer(); };
			loop.Click += bar.LoopChanged;
			// Rebuilds the order around the picture on screen, so switching shuffle never jumps to
			// another picture.
			shuffle.Click += bar.ShuffleChanged;
			prev.Click += async (_, _) => await Move(-1, false); next.Click += async (_, _) => await Move(1, false);
			pause.Click += async (_, _) => await Toggle(); close.Click += (_, _) => Close();
			Loaded += async (_, _) => await Move(0, false);
			Closed += (_, _) => { closed = true; timer.Stop(); };
			// Timer steps pass auto=true, so the show pauses at the end and skips pictures that
			// fail to load.
			timer.Tick += async (_, _) => await Move(1, true);
			PreviewKeyDown += async (_, e) =>
			{
				switch (e.Key)
				{
					case Key.Escape: Close(); break;
					case Key.Space: await Toggle(); break;
					case Key.Right or Key.Down or Key.Next: await Move(1, false); break;
					case Key.Left or Key.Up or Key.Prior: await Move(-1, false); break;
					// Other keys stay unhandled so they still reach the focused control.
					default: return;
				}
				e.Handled = true;
			};
		}
		private void PaintInterval() => seconds.Text = $"{interval.Value:0.#} 秒";
		private void PaintInfo(string suffix = "") => info.Text = $"{Path.GetExtension(order.Current).TrimStart('.').ToUpperInvariant()}  {order.Position}/{order.Count}    {Path.GetFileName(order.Current)}{suffix}";
		private void RestartTimer()
		{
			timer.Stop();
			// Arms the timer only while open, playing, idle and holding at least two pictures.
			if (!closed && playing && !loading && order.Count > 1)
			{
				timer.Interval = TimeSpan.FromSeconds(interval.Value);
				timer.Start();
			}
		}
		/// <summary>
		/// Self-check of the controls, with 12 seconds for all its waits, each of which throws when
		/// it runs out. It waits for first to show, then pauses at a 0.5 second interval and
		/// confirms nothing advanced. It then plays through second to the end, where the show stops
		/// with loop off, switches loop on until wrapped and then first come back, and ends with
		/// loop off.
		/// </summary>
		public async Task VerifyControls(string first, string second, string wrapped)
		{
			SlideProbe probe = new() { deadline = DateTime.UtcNow.AddSeconds(12), slide = this, first = first, second = second, wrapped = wrapped };
			await probe.WaitFor(probe.OnFirst);
			// A null second means two pictures are expected, otherwise three.
			if (order.Count != (second == null ? 2 : 3)) throw new Exception("wrong filtered slideshow count");
			SetPlaying(false); interval.Value = .5; await Task.Delay(650);
			if (!probe.OnFirst() || timer.IsEnabled) throw new Exception("paused timer");
			SetPlaying(true); RestartTimer();
			if (second != null) await probe.WaitFor(probe.OnSecond);
			await probe.WaitFor(probe.Idle);
			shelf.slideLoop = true; SetPlaying(true); RestartTimer();
			await probe.WaitFor(probe.OnWrapped);
			await probe.WaitFor(probe.OnFirst);
			shelf.slideLoop = false;
		}
		private async Task Toggle()
		{
			// Resuming is ignored while a picture is still loading.
			if (closed || (loading && !playing)) return;
			SetPlaying(!playing);
			// Resuming at the end without loop starts over: Next(true) wraps or reshuffles, and
			// Move(0) shows the result. A single picture stays paused.
			if (playing && order.AtEnd && !shelf.slideLoop)
			{
				if (order.Count > 1) { order.Next(true); await Move(0, false); }
				else SetPlaying(false);
			}
			RestartTimer();
		}
		private void SetPlaying(bool value) { playing = value; pause.Content = playing ? "一時停止" : "再生"; }
		private async Task Move(int direction, bool auto)
		{
			if (loading || closed) return;
			timer.Stop();
			// A direction of 0 reloads the current picture without moving.
			if (direction != 0 && !(direction > 0 ? order.Next(shelf.slideLoop) : order.Previous()))
			{
				// Only a timer step that runs off the end pauses; a button or key press leaves the
				// play state alone.
				if (auto) SetPlaying(false);
				RestartTimer();
				return;
			}
			loading = true;
			try
			{
				// Records each picture that was tried, so a run where every load fails ends
				// instead of cycling forever.
				HashSet<string> tried = new(StringComparer.OrdinalIgnoreCase);
				while (!closed && tried.Add(order.Current))
				{
					PaintInfo("    読み込み中…");
					try
					{
						string path = order.Current;
						BitmapImage image = await Task.Run(() => Images.Preview(path, 2560));
						// The window may have closed during the await, so the result is only shown
						// if it is still open.
						if (!closed) { picture.Source = image; PaintInfo(); }
						if (order.Count == 1) SetPlaying(false);
						// The finally block still clears loading and re-arms the timer.
						return;
					}
					catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or FormatException or System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException)
					{
						if (closed) return;
						// A manual move stops at the first failure, while a timer step skips ahead
						// to the next picture.
						if (!auto || !order.Next(shelf.slideLoop)) break;
					}
				}
				if (!closed)
				{
					// Clears the last shown picture so the failure message does not sit over an
					// older image.
					picture.Source = null;
					PaintInfo("    画像を読み込めませんでした");
					SetPlaying(false);
				}
			}
			finally { loading = false; RestartTimer(); }
		}
	}
}
