using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RALRAVIK.Viewer.Controls;

/// <summary>
/// Dual-thumb range selector for the layer preview. It runs VERTICALLY because
/// the model is a column — the bottom end of the rail is the base plate (bottom
/// of the print), the top end is the top of the object, so "min" sits at the
/// bottom and landing exactly on it means layer 1 only.
///
/// <para>Dragging a thumb accumulates the movement and applies it in whole
/// layers. Arrow keys and the wheel step one layer, page keys ten; with Shift
/// held they move the lower thumb instead of the upper one.</para>
/// </summary>
public sealed class LayerRangeSlider : Grid
{
    /// <summary>A marker pinned to a layer on the rail. The grid supplies the
    /// concrete visual — the slider stays independent of RALRAVIK.Core.</summary>
    public sealed record Marker(int Value, Color Color, string Glyph, string Tooltip);
    private readonly List<FrameworkElement> markerElements = new();
    private IReadOnlyList<Marker> markers = Array.Empty<Marker>();
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(LayerRangeSlider),
            new PropertyMetadata(0, (d, _) => ((LayerRangeSlider)d).LimitsChanged()));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(LayerRangeSlider),
            new PropertyMetadata(0, (d, _) => ((LayerRangeSlider)d).LimitsChanged()));

    public static readonly DependencyProperty LowerValueProperty =
        DependencyProperty.Register(nameof(LowerValue), typeof(int), typeof(LayerRangeSlider),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((LayerRangeSlider)d).Changed(),
                (d, v) => ((LayerRangeSlider)d).CoerceLow((int)v)));

    public static readonly DependencyProperty UpperValueProperty =
        DependencyProperty.Register(nameof(UpperValue), typeof(int), typeof(LayerRangeSlider),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((LayerRangeSlider)d).Changed(),
                (d, v) => ((LayerRangeSlider)d).CoerceHigh((int)v)));

    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>Bottom of the kept range (inclusive) — lower Z.</summary>
    public int LowerValue
    {
        get => (int)GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    /// <summary>Top of the kept range (inclusive) — greater Z.</summary>
    public int UpperValue
    {
        get => (int)GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    /// <summary>Optional text for a thumb's label; when null or returning null
    /// the 1-based layer number is shown.</summary>
    public Func<int, string>? LabelFor { get; set; }

    public event EventHandler? RangeChanged;

    // The "+" button: add a pause/colour-change G-code at the upper thumb's layer.
    public event EventHandler<(int Layer, int Kind)>? AddRequested;
    public void SetMarkers(IReadOnlyList<Marker> list) { markers = list; Layout(); }

    /// <summary>Fired when the user clicks a marker to remove it.</summary>
    public event EventHandler<int>? MarkerClicked;

    private readonly Button addButton;
    private readonly Canvas canvas;
    private readonly Rectangle track;
    private readonly Rectangle span;
    private readonly Thumb low;
    private readonly Thumb high;
    private readonly TextBlock lowLabel;
    private readonly TextBlock highLabel;

    // Rail length = canvas height minus this overhang (10 top + 10 bottom), so
    // Minimum is drawn AT the bottom end and Maximum AT the top end exactly.
    private const double Pad = 10;
    private double acc;

    public LayerRangeSlider()
    {
        addButton = new Button
        {
            Content = "+", Width = 18, Height = 18,
            Padding = new Thickness(0, -3, 0, 0),
            FontWeight = FontWeights.Bold,
            ToolTip = "Add a colour change at this layer (right-click: pause / custom G-code)",
        };
        // The labels are placed at width - 14 - their own width, which can be a negative x in a
        // 40-wide control. Clipping would cut them off.
        canvas = new Canvas { ClipToBounds = false };
        track = new Rectangle { Width = 4, RadiusX = 2, RadiusY = 2 };
        span = new Rectangle { Width = 4 };

        // Both thumbs are drawn as the same amber chip.
        low = MakeThumb();
        high = MakeThumb();
        lowLabel = MakeLabel();
        highLabel = MakeLabel();

        Width = 40;
        // KeyDown only arrives while the control holds keyboard focus.
        Focusable = true;
        // A null background is not hit-testable in WPF. The transparent brush lets rail clicks and
        // wheel input reach this control.
        Background = Brushes.Transparent;

        track.Fill = new SolidColorBrush(Color.FromArgb(0x90, 0x80, 0x80, 0x80));
        span.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x8A, 0x1F));

        Children.Add(canvas);
        canvas.Children.Add(track);
        canvas.Children.Add(span);
        canvas.Children.Add(low);
        canvas.Children.Add(high);
        canvas.Children.Add(lowLabel);
        canvas.Children.Add(highLabel);
        canvas.Children.Add(addButton);

        // A single click drops a plain M600 at the upper thumb; right-click
        // exposes the other common kinds.
        addButton.Click += (_, _) => AddRequested?.Invoke(this, (UpperValue, 0));
        var menu = new ContextMenu();
        foreach (var (label, kind) in new[] { ("Colour change (M600)", 0), ("Pause print", 1), ("Custom G-code", 2) })
        {
            var k = kind;
            var mi = new MenuItem { Header = label };
            mi.Click += (_, _) => AddRequested?.Invoke(this, (UpperValue, k));
            menu.Items.Add(mi);
        }
        addButton.ContextMenu = menu;

        low.DragDelta += (_, e) => Drag(false, e.VerticalChange);
        high.DragDelta += (_, e) => Drag(true, e.VerticalChange);
        // Taking focus here lets the arrow and page keys act on this slider right after a drag.
        low.DragStarted += (_, _) => { acc = 0; Focus(); };
        high.DragStarted += (_, _) => { acc = 0; Focus(); };
        SizeChanged += (_, _) => Layout();
        MouseWheel += (_, e) =>
        {
            Step(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
                e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            var step = e.Key switch
            {
                Key.Up => 1,
                Key.Down => -1,
                Key.PageUp => 10,
                Key.PageDown => -10,
                _ => 0,
            };
            if (step != 0)
            {
                Step(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), step);
                e.Handled = true;
            }
        };

        // Clicking the rail itself snaps the nearest thumb to that spot — a
        // faster way to land a range end than grabbing it.
        MouseLeftButtonDown += (_, e) =>
        {
            // The click's OriginalSource is usually the Border from the thumb's template, not the
            // Thumb itself, so the visual tree must be walked as well.
            if (e.OriginalSource is Thumb || IsInsideThumb(e.OriginalSource as DependencyObject))
                return;
            var layer = ValueAt(e.GetPosition(canvas).Y);
            // Ties, including both thumbs on the same layer, go to the upper thumb.
            if (Math.Abs(layer - UpperValue) <= Math.Abs(layer - LowerValue))
                UpperValue = layer;
            else
                LowerValue = layer;
            Focus();
        };
    }

    /// <summary>Walks up from the clicked element to see if it belongs to a thumb's visual tree.</summary>
    private bool IsInsideThumb(DependencyObject? o)
    {
        while (o is not null)
        {
            if (o is Thumb) return true;
            o = System.Windows.Media.VisualTreeHelper.GetParent(o);
        }
        return false;
    }

    private void Drag(bool upper, double dy)
    {
        // Screen y grows downward, rail value grows upward — hence negation.
        var range = Math.Max(1, ActualHeight - Pad * 2);
        var layers = Math.Max(1, Maximum - Minimum);
        // Worked example: with 200 px of rail, 100 layers and a drag of -4 px, the value is 4 /
        // 200 * 100 = 2, so the thumb moves up two layers. Any fraction below one whole layer
        // moves nothing.
        acc = -dy / Math.Max(1, range) * layers;
        var whole = (int)Math.Truncate(acc);
        if (whole == 0) return;
        acc -= whole;
        if (upper) UpperValue += whole;
        else LowerValue += whole;
    }

    private void Step(bool upper, int d)
    {
        // Stepping past either end is absorbed by coercion. PageUp within ten layers of Maximum
        // stops at Maximum.
        if (upper) UpperValue += d;
        else LowerValue += d;
    }

    private int ValueAt(double y)
    {
        var range = Math.Max(1, ActualHeight - Pad * 2);
        // Worked example: with ActualHeight 220 the rail is 200 px, so y = 10 gives t = 1
        // (Maximum) and y = 210 gives t = 0 (Minimum). Clicks in the padding are clamped to the
        // ends.
        var t = 1 - (y - Pad) / Math.Max(1, range);
        return Math.Clamp((int)Math.Round(Minimum + t * (Maximum - Minimum)), Minimum, Maximum);
    }

    private object CoerceLow(int v) =>
        Math.Clamp(v, Minimum, Math.Max(Minimum, UpperValue));

    private object CoerceHigh(int v) =>
        Math.Clamp(v, Math.Min(Maximum, LowerValue), Maximum);

    // Draggable grab target shared by both ends: a small ControlTemplate
    // draws the thumb as a single amber chip with a white border.
    private static Thumb MakeThumb()
    {
        var tpl = new FrameworkElementFactory(typeof(Border));
        tpl.SetValue(WidthProperty, 18.0);
        tpl.SetValue(HeightProperty, 14.0);
        tpl.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        tpl.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xF5, 0x8A, 0x1F)));
        tpl.SetValue(Border.BorderBrushProperty, Brushes.White);
        tpl.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));

        return new Thumb
        {
            Template = new ControlTemplate(typeof(Thumb)) { VisualTree = tpl },
            Width = 18,
            Height = 14,
            Cursor = Cursors.SizeNS,
        };
    }

    /// <summary>Sits beside each thumb showing the layer it stands on.</summary>
    private static TextBlock MakeLabel() => new()
    {
        FontSize = 11,
        Padding = new Thickness(4, 1, 4, 1),
        Background = new SolidColorBrush(Color.FromArgb(0xD8, 0x20, 0x24, 0x2A)),
        Foreground = Brushes.White,
        IsHitTestVisible = false,
    };

    // A value that the new limits move raises RangeChanged through its own callback.
    private void LimitsChanged()
    {
        CoerceValue(LowerValueProperty);
        CoerceValue(UpperValueProperty);
        Layout();
    }

    private void Changed()
    {
        // Re-coercing both values keeps each one inside the bound the other just set. Layout then
        // redraws before listeners read the range.
        LimitsChanged();
        RangeChanged?.Invoke(this, EventArgs.Empty);
    }

    private double Y(int v)
    {
        // Value → pixel. Minimum (full Z height / bottom) draws AT the lower end,
        // Maximum at the top — so landing on Minimum means the same as layer 1.
        var range = ActualHeight - Pad * 2;
        var span = Maximum - Minimum;
        // With Maximum equal to Minimum there is no span to divide by. Every value then draws at
        // the top end.
        var t = span > 0 ? (double)(v - Minimum) / span : 1;
        // Worked example: ActualHeight 220, Minimum 0, Maximum 100 and v = 25 give t = 0.25, so y
        // = 10 + 0.75 * 200 = 160.
        return Pad + (1 - t) * range;
    }

    private void Layout()
    {
        // Before the first layout pass there is no height to map onto. SizeChanged calls Layout
        // again once the control has one, which also places markers handed in earlier.
        if (ActualHeight <= 0) return;

        var width = ActualWidth - 12;
        var trackHeight = Math.Max(0, ActualHeight - Pad * 2);

        Canvas.SetLeft(track, width - 2);
        Canvas.SetTop(track, Pad);
        track.Height = trackHeight;

        var lowY = Y(LowerValue);
        var upY = Y(UpperValue);
        Canvas.SetLeft(span, width - 2);
        Canvas.SetTop(span, upY);
        span.Height = Math.Max(0, lowY - upY);

        // The 18-wide thumb at width - 9 and the 4-wide track at width - 2 share the centre line x
        // = width. The -7 centres the 14-high thumb on its layer.
        Canvas.SetLeft(low, width - 9);
        Canvas.SetTop(low, lowY - 7);
        Canvas.SetLeft(high, width - 9);
        Canvas.SetTop(high, upY - 7);

        // Values are 0-based, and the label shows them 1-based.
        lowLabel.Text = LabelFor?.Invoke(LowerValue) ?? (LowerValue + 1).ToString();
        highLabel.Text = LabelFor?.Invoke(UpperValue) ?? (UpperValue + 1).ToString();
        lowLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        highLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // Labels open away from the range (left of the rail) so neither
        // thumb's number is ever hidden behind the other thumb or the track.
        Canvas.SetLeft(lowLabel, width - 14 - lowLabel.DesiredSize.Width);
        Canvas.SetTop(lowLabel, lowY - lowLabel.DesiredSize.Height / 2);
        Canvas.SetLeft(highLabel, width - 14 - highLabel.DesiredSize.Width);
        Canvas.SetTop(highLabel, upY - highLabel.DesiredSize.Height / 2);
        Canvas.SetLeft(addButton, width + 6 - 30);
        Canvas.SetTop(addButton, upY - 18 - 9);

        // Markers ride just right of the rail, one per custom layer.
        foreach (var m in markerElements)
            canvas.Children.Remove(m);
        markerElements.Clear();
        foreach (var mk in markers)
        {
            var y = Y(mk.Value);
            // Sized to read as a separate mark, not a sliver cut off at the
            // rail: 14 wide, a white ring so it still stands out where it
            // overlaps the layer band, and a readable 8px glyph.
            var glyph = new TextBlock
            {
                Text = mk.Glyph, FontSize = 8, Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            var chip = new Border
            {
                Width = 14, Height = 12, CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(mk.Color),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
                Child = glyph,
                ToolTip = mk.Tooltip + " (click to remove)",
                Cursor = Cursors.Hand, Tag = mk.Value,
            };
            chip.MouseLeftButtonDown += (s, e) =>
            {
                // Setting Handled stops the click from bubbling to the slider's own
                // MouseLeftButtonDown, which would otherwise also snap a thumb to the marker's
                // spot.
                MarkerClicked?.Invoke(this, (int)((FrameworkElement)s).Tag);
                e.Handled = true;
            };
            Canvas.SetLeft(chip, width + 4);
            // The -6 centres the 12-high chip on its layer.
            Canvas.SetTop(chip, y - 6);
            canvas.Children.Add(chip);
            markerElements.Add(chip);
        }

        // When the thumbs are close, stack the labels rather than overlapping.
        var close = Math.Abs(lowY - upY) < highLabel.DesiredSize.Height + 2;
        // Equal values would show the same number twice, so the lower label is hidden. Otherwise
        // it is pushed just below the upper label.
        lowLabel.Visibility = close && LowerValue == UpperValue ? Visibility.Collapsed : Visibility.Visible;
        if (close && LowerValue != UpperValue)
            Canvas.SetTop(lowLabel, upY + highLabel.DesiredSize.Height / 2 + 2);
    }
}
