/*
 * Lets the user place text on a copy of the image and then burns that text into the image's
 * pixels. The text is one geometry built by BuildText in the image's own pixel coordinates.
 * RenderDraft rebuilds it on every control, mouse or resize change and shows it on an overlay
 * scaled to the previewed picture. Mouse handlers use PictureBounds and Local to turn surface
 * positions into pixel positions for origin. On apply, Composite draws the image and the same
 * geometry at full resolution, and the bitmap is stored in Result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace LocalImageShelf;

// 画像上へ文字を打ち、元画像の画素へ描き込む画面。
internal sealed class ImageTextWindow : Window
{
    /// <summary>
    /// The pixel size of this image defines the coordinate space for origin, geometry and the final
    /// bitmap.
    /// </summary>
    private readonly BitmapSource original;
    private readonly Grid surface = new Grid { Background = Brushes.Black, ClipToBounds = true };
    private readonly Canvas overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
    /// <summary>
    /// label holds the fill. edgeLabel holds the outline and is added to the overlay first, so it
    /// sits under the fill.
    /// </summary>
    private readonly System.Windows.Shapes.Path label = new System.Windows.Shapes.Path();
    private readonly System.Windows.Shapes.Path edgeLabel = new System.Windows.Shapes.Path();
    private readonly TextBox words = new TextBox { Width = 238, MinHeight = 48, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        MaxLength = 2000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ComboBox font = new ComboBox { Width = 210, IsEditable = true, IsTextSearchEnabled = true };
    private readonly TextBox fill = new TextBox { Width = 80, Text = "#FFFFFF", MaxLength = 9 };
    private readonly TextBox edge = new TextBox { Width = 80, Text = "#181818", MaxLength = 9 };
    private readonly TextBlock state = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) };
    private readonly Button apply = new Button { Content = "画像に反映", IsDefault = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(4) };
    private readonly Slider size;
    private readonly Slider width;
    private readonly Slider height;
    private readonly Slider angle;
    private readonly Slider thickness;
    /// <summary>
    /// Image-pixel point where the text layout's top-left corner is placed, and the pivot for its
    /// scaling and rotation; MoveTo keeps it inside the image.
    /// </summary>
    private Point origin;
    /// <summary>
    /// Null when no drag is in progress; otherwise the pointer-to-origin vector that is kept
    /// constant while dragging.
    /// </summary>
    private Vector? dragOffset;
    /// <summary>
    /// Null whenever the current draft is invalid; the apply handler checks it before compositing.
    /// </summary>
    private Geometry? geometry;
    private System.Windows.Media.Color ink, border;
    internal BitmapSource? Result { get; private set; }
    internal ImageTextWindow(Window owner, BitmapSource image)
    {
        this.original = image;
        Owner = owner;
        Title = "画像に文字を入れる";
        Width = 1040; Height = 700; MinWidth = 650; MinHeight = 390; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The text starts 12% in from the top-left corner, e.g. (120, 96) for a 1000×800 image.
        origin = new Point(image.PixelWidth * .12, image.PixelHeight * .12);
        DockPanel root = new DockPanel();
        StackPanel controls = new StackPanel { Margin = new Thickness(10) };
        ScrollViewer sideScroll = new ScrollViewer { Content = controls, Width = 276,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(sideScroll, Dock.Right);
        root.Children.Add(sideScroll);
        root.Children.Add(surface);
        Content = root;
        // The image is centred with Uniform stretch, and PictureBounds repeats that layout so
        // preview and pixel coordinates line up.
        surface.Children.Add(new System.Windows.Controls.Image { Source = original, Stretch = Stretch.Uniform, IsHitTestVisible = false });
        surface.Children.Add(overlay);
        overlay.Children.Add(edgeLabel);
        overlay.Children.Add(label);
        edgeLabel.StrokeLineJoin = PenLineJoin.Round;
        AddControl("文字（改行可）", words);
        foreach (string name in System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
            font.Items.Add(name);
        font.Text = "Yu Gothic";
        AddControl("フォント", font);
        // The maximum is the larger image side clamped to 100..1200, and the start value is 9% of
        // the height clamped to 7..160; a 600×400 image gives max 600 and start 36, and a
        // 4000×3000 image gives max 1200 and start 160.
        size = AddSlider("サイズ (px)", 4, Math.Min(1200, Math.Max(100, Math.Max(image.PixelWidth, image.PixelHeight))), Math.Clamp(image.PixelHeight * .09, 7, 160));
        WrapPanel colors = new WrapPanel();
        colors.Children.Add(ColorField("文字色", fill));
        colors.Children.Add(ColorField("縁の色", edge));
        controls.Children.Add(colors);
        thickness = AddSlider("縁取りの太さ (px、0＝なし)", 0, 80, 3);
        width = AddSlider("横幅 (%)", 20, 300, 100);
        height = AddSlider("高さ (%)", 20, 300, 100);
        angle = AddSlider("回転 (°)", -180, 180, 0);
        WrapPanel actions = new WrapPanel();
        actions.Children.Add(apply);
        actions.Children.Add(new Button { Content = "キャンセル", IsCancel = true, Margin = new Thickness(4), Padding = new Thickness(8, 5, 8, 5) });
        controls.Children.Add(actions);
        controls.Children.Add(state);

        void Changed(object? _, RoutedPropertyChangedEventArgs<double> __) => RenderDraft();
        foreach (Slider slider in new[] { size, width, height, angle, thickness })
            slider.ValueChanged += Changed;
        words.TextChanged += (_, __) => RenderDraft();
        fill.TextChanged += (_, __) => RenderDraft();
        edge.TextChanged += (_, __) => RenderDraft();
        // Deferring runs RenderDraft after the current event finishes, so it reads font.Text once
        // the editable combo box has updated it.
        font.SelectionChanged += (_, __) => Dispatcher.BeginInvoke(new Action(RenderDraft));
        // Typing in the editable combo box raises a bubbling TextChanged from its inner text box,
        // and this handler catches typed font names.
        font.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, __) => Dispatcher.BeginInvoke(new Action(RenderDraft))));
        surface.SizeChanged += (_, __) => RenderDraft();
        surface.MouseLeftButtonDown += (_, e) =>
        {
            Rect picture = PictureBounds(); Point p = e.GetPosition(surface);
            if (geometry == null || !picture.Contains(p)) return;
            Point local = Local(p, picture);
            // The hit area uses the same doubled pen width as the outline, so clicking on the
            // border also counts as clicking the text.
            Rect shape = geometry.GetRenderBounds(new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, thickness.Value * 2));
            // A click on the text keeps its grip point so it does not jump; a click elsewhere
            // moves the origin straight to the click.
            dragOffset = shape.Contains(local) ? local - origin : new Vector();
            MoveTo(local - dragOffset.Value);
            // Capturing the mouse keeps MouseMove arriving while the pointer leaves the surface
            // during a drag.
            surface.CaptureMouse();
        };
        surface.MouseMove += (_, e) =>
        {
            Rect picture = PictureBounds();
            if (dragOffset is Vector offset && e.LeftButton == MouseButtonState.Pressed && !picture.IsEmpty)
                MoveTo(Local(e.GetPosition(surface), picture) - offset);
        };
        surface.MouseLeftButtonUp += (_, __) => { dragOffset = null; surface.ReleaseMouseCapture(); };
        // Clears the drag however capture ends, so later moves without a fresh press do not move
        // the text.
        surface.LostMouseCapture += (_, __) => dragOffset = null;
        apply.Click += (_, __) =>
        {
            try
            {
                // Rebuilding first makes geometry, ink and border match the current controls, and
                // apply.IsEnabled then tells whether they are valid.
                RenderDraft();
                if (geometry == null || !apply.IsEnabled) return;
                // Composite throws for oversized images; the message is shown in state and the
                // dialog stays open.
                Result = Composite(original, geometry, ink, border, thickness.Value);
                DialogResult = true;
            }
            catch (Exception ex) { state.Text = "文字を反映できませんでした: " + ex.Message; }
        };
        Loaded += (_, __) => { RenderDraft(); words.Focus(); };

        // Each call appends a caption and a slider to the side panel, so the order of calls sets
        // the layout; captions show the value rounded to a whole number.
        Slider AddSlider(string name, double min, double max, double chosen)
        {
            TextBlock caption = new TextBlock { Margin = new Thickness(4, 7, 0, 0), Text = $"{name}: {chosen:0}" };
            controls.Children.Add(caption);
            Slider slider = new Slider
            {
                Minimum = min, Maximum = max, Value = chosen, TickFrequency = 1,
                SmallChange = 1, LargeChange = 5, IsMoveToPointEnabled = true,
                AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft,
            };
            slider.ValueChanged += (_, __) => caption.Text = $"{name}: {slider.Value:0}";
            controls.Children.Add(slider);
            return slider;
        }

        void AddControl(string name, System.Windows.Controls.Control control)
        {
            controls.Children.Add(new TextBlock { Text = name, Margin = new Thickness(4, 7, 0, 2) });
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            control.Margin = new Thickness(4, 0, 0, 0);
            controls.Children.Add(control);
        }
    }

    /// <summary>
    /// Swatches only write opaque six-digit hex into the text box, so a picked colour goes through
    /// the same TextChanged, ReadColor and RenderDraft path as typed text.
    /// </summary>
    private static FrameworkElement ColorField(string name, TextBox field)
    {
        StackPanel panel = new StackPanel { Margin = new Thickness(4, 7, 4, 0) };
        panel.Children.Add(new TextBlock { Text = name });
        panel.Children.Add(field);
        WrapPanel swatches = new WrapPanel { Width = 105 };
        foreach (System.Windows.Media.Color color in new[] { System.Windows.Media.Colors.White, System.Windows.Media.Colors.Black, System.Windows.Media.Colors.Gold, System.Windows.Media.Colors.Crimson, System.Windows.Media.Colors.DeepSkyBlue, System.Windows.Media.Colors.LimeGreen })
        {
            Button swatch = new Button { Width = 16, Height = 18, Margin = new Thickness(1, 2, 0, 0), Background = new SolidColorBrush(color),
                ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}" };
            swatch.Click += (_, __) => field.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            swatches.Children.Add(swatch);
        }
        panel.Children.Add(swatches);
        return panel;
    }

    /// <summary>
    /// Repeats Uniform stretch: a surface of 800×600 and an image of 1000×500 units give scale
    /// min(0.8, 1.2) = 0.8 and an 800×400 rect at (0, 100); the rect is empty before layout, which
    /// makes RenderDraft stop early.
    /// </summary>
    private Rect PictureBounds()
    {
        if (surface.ActualWidth <= 0 || surface.ActualHeight <= 0) return Rect.Empty;
        double scale = Math.Min(surface.ActualWidth / original.Width, surface.ActualHeight / original.Height);
        double w = original.Width * scale, h = original.Height * scale;
        return new Rect((surface.ActualWidth - w) / 2, (surface.ActualHeight - h) / 2, w, h);
    }
    /// <summary>
    /// Maps a surface point to image pixels; with the rect above and a 1000×500-pixel image, (400,
    /// 300) becomes (500, 250).
    /// </summary>
    private Point Local(Point p, Rect fit) => new Point((p.X - fit.X) * original.PixelWidth / fit.Width,
        (p.Y - fit.Y) * original.PixelHeight / fit.Height);
    private void MoveTo(Point p)
    {
        // Only the origin is clamped; the text itself may run past the edges and is clipped.
        origin = new Point(Math.Clamp(p.X, 0.0, original.PixelWidth - 1.0), Math.Clamp(p.Y, 0.0, original.PixelHeight - 1.0));
        RenderDraft();
    }

    private static bool ReadColor(string text, out System.Windows.Media.Color color)
    {
        text = text.Trim(); color = System.Windows.Media.Colors.Transparent;
        // Accepts '#' plus 6 or 8 hex digits after trimming, so "#NOTHEX" fails the hex parse. On
        // failure the colour is left Transparent.
        if ((text is not [_, _, _, _, _, _, _] && text is not [_, _, _, _, _, _, _, _, _]) || text[0] != '#' || !uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value)) return false;
        // Seven characters mean opaque: "#FF8000" gives A=255, R=FF, G=80, B=00, while "#80FF0000"
        // takes alpha 0x80 from the top byte.
        color = System.Windows.Media.Color.FromArgb(text.Length == 7 ? (byte)255 : (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    private void RenderDraft()
    {
        // Resetting first means every early return leaves the preview empty and apply disabled.
        geometry = null; apply.IsEnabled = false;
        label.Data = null; edgeLabel.Data = null;
        Rect picture = PictureBounds();
        if (picture.IsEmpty) return;
        if (!ReadColor(fill.Text, out ink) || !ReadColor(edge.Text, out border))
        { state.Text = "色は #RRGGBB または #AARRGGBB で指定してください。"; return; }
        if (string.IsNullOrWhiteSpace(words.Text)) { state.Text = "文字を入力してください。画像上をクリックまたはドラッグして配置を調整できます。"; return; }
        try
        {
            // Percent sliders become factors, e.g. 135 becomes 1.35.
            geometry = BuildText(words.Text, font.Text, size.Value, width.Value / 100, height.Value / 100, angle.Value, origin);
            Canvas.SetLeft(label, picture.X); Canvas.SetTop(label, picture.Y);
            label.Data = geometry; label.Fill = new SolidColorBrush(ink);
            // The pen is centred on the glyph outline and the fill covers its inner half, so twice
            // the thickness leaves that many pixels visible outside, as in Composite.
            edgeLabel.Data = geometry; edgeLabel.Stroke = new SolidColorBrush(border); edgeLabel.StrokeThickness = thickness.Value * 2;
            Canvas.SetLeft(edgeLabel, picture.X); Canvas.SetTop(edgeLabel, picture.Y);
            // The geometry is in image pixels; a 1000-pixel-wide image shown 800 wide gives a
            // factor of 0.8.
            ScaleTransform display = new ScaleTransform(picture.Width / original.PixelWidth, picture.Height / original.PixelHeight);
            label.RenderTransform = display; edgeLabel.RenderTransform = display;
            // Clipping to the picture hides text beyond the image edges, just as the composited
            // bitmap has no pixels there.
            overlay.Clip = new RectangleGeometry(picture);
            state.Text = $"ドラッグで位置調整  X {origin.X:0} / Y {origin.Y:0}";
            apply.IsEnabled = !geometry.Bounds.IsEmpty;
        }
        catch (ArgumentException) { state.Text = "フォントの指定を確認してください。"; }
    }

    /// <summary>
    /// Drives the controls in code and relies on their change handlers running RenderDraft at once.
    /// It checks that an invalid colour disables apply and that a valid draft shows, then raises
    /// Click to composite.
    /// </summary>
    internal void FillTestDraft()
    {
        words.Text = "テスト\nSample"; font.Text = "Yu Gothic"; size.Value = 32; width.Value = 135;
        height.Value = 115; angle.Value = 14; thickness.Value = 3;
        fill.Text = "#NOTHEX"; if (apply.IsEnabled) throw new InvalidOperationException("Invalid color was accepted");
        fill.Text = "#EE3322"; edge.Text = "#00FF00";
        MoveTo(new Point(42, 40));
        if (geometry == null || !apply.IsEnabled || edgeLabel.Data == null) throw new InvalidOperationException("Draft does not display");
        apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// pixelsPerDip 1.0 makes size a pixel height. Scale, then rotation about (0,0), then
    /// translation put the layout's top-left corner at location as the pivot. Freezing lets both
    /// preview paths and Composite share the result. A blank family falls back to Yu Gothic.
    /// </summary>
    internal static Geometry BuildText(string text, string family, double size, double scaleX, double scaleY, double rotate, Point location)
    {
        Typeface typeface = new Typeface(new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(family) ? "Yu Gothic" : family),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        FormattedText formatted = new FormattedText(text, CultureInfo.GetCultureInfo("ja-JP"), FlowDirection.LeftToRight,
            typeface, size, System.Windows.Media.Brushes.Black, 1.0);
        Geometry result = formatted.BuildGeometry(new Point()).Clone();
        TransformGroup transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(scaleX, scaleY));
        transform.Children.Add(new RotateTransform(rotate));
        transform.Children.Add(new TranslateTransform(location.X, location.Y));
        result.Transform = transform;
        result.Freeze();
        return result;
    }

    internal static BitmapSource Composite(BitmapSource source, Geometry lettering,
        System.Windows.Media.Color text, System.Windows.Media.Color stroke, double edge)
    {
        // The long product avoids int overflow; 8000×6000 = 48,000,000 is allowed, and 8001×6000
        // is rejected.
        if ((long)source.PixelWidth * source.PixelHeight > 48000000L) throw new InvalidOperationException("文字入れは4,800万画素までです。先に画像を縮小してください。");
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext drawing = visual.RenderOpen())
        {
            // At 96 DPI one drawing unit is one pixel, the same space the geometry was built in.
            drawing.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
            // The stroke goes under the fill and is skipped when the width is zero or the colour
            // fully transparent.
            if (edge > 0 && stroke.A > 0)
                drawing.DrawGeometry(null, new System.Windows.Media.Pen(new SolidColorBrush(stroke), edge * 2) { LineJoin = PenLineJoin.Round }, lettering);
            drawing.DrawGeometry(new SolidColorBrush(text), null, lettering);
        }
        RenderTargetBitmap rendered = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rendered.Render(visual); rendered.Freeze();
        // 96dpi以外の元画像では、描画した画素はそのままに DPI 属性だけ元の値へ戻す。
        if (source.DpiX == 96 && source.DpiY == 96) return rendered;
        // Four bytes per Pbgra32 pixel; checked arithmetic throws on overflow, and the apply
        // handler catches it.
        int stride = checked(source.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * source.PixelHeight)];
        rendered.CopyPixels(pixels, stride, 0);
        // Same pixels, re-wrapped with the source DPI; the output is always premultiplied Pbgra32,
        // whatever the source format.
        BitmapSource result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY,
            System.Windows.Media.PixelFormats.Pbgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
