using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RALRAVIK.Viewer.Internal;
using RALRAVIK.Viewer.Rendering;

namespace RALRAVIK.Viewer.Controls;

/// <summary>
/// The adaptive layer-height paint-map: a vertical strip showing build
/// height on the height axis and layer height on the span axis,
/// colour-mapped from min to max. You drag a stroke to push the local
/// layer height toward a target; shift-drag or right-drag smooths.
/// </summary>
public sealed class LayerHeightPanel : Border
{
    private readonly Canvas canvas;
    private readonly Polyline curve;
    private readonly Rectangle band;
    private readonly TextBlock title;
    private readonly TextBlock info;

    private double[] z = [];
    private double[] h = [];
    private double[] original = [];
    private bool dragging;
    private bool smoothing;

    public double MinLayerHeight { get; private set; }
    public double MaxLayerHeight { get; private set; }

    /// <summary>Brush reach along Z. <see cref="Load"/> sets this to 6% of
    /// the model height, at least 1 mm.</summary>
    public double BrushZ { get; set; }

    /// <summary>Fires after a brush stroke mutates the profile.</summary>
    public event EventHandler? Edited;

    /// <summary>Fires once when a drag ends (pointer up).</summary>
    public event EventHandler? EditFinished;

    /// <summary>Title on top, the canvas (swatch band and profile curve) in the middle, the readout and the
    /// Smooth all / Reset buttons below.</summary>
    public LayerHeightPanel()
    {
        title = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        info = new TextBlock { FontSize = 11, Margin = new Thickness(0, 4, 0, 4) };
        band = new Rectangle();
        curve = new Polyline { StrokeThickness = 1.5 };
        canvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true, Cursor = Cursors.Cross };
        canvas.Children.Add(band);
        canvas.Children.Add(curve);
        canvas.SizeChanged += OnCanvasSizeChanged;
        canvas.MouseLeftButtonDown += OnCanvasLeftButtonDown;
        canvas.MouseRightButtonDown += OnCanvasRightButtonDown;
        canvas.MouseMove += OnCanvasMouseMove;
        canvas.MouseLeftButtonUp += OnCanvasButtonUp;
        canvas.MouseRightButtonUp += OnCanvasButtonUp;
        var smoothAll = new Button { Content = "Smooth all", Margin = new Thickness(0, 0, 4, 0) };
        smoothAll.Click += OnSmoothAllClick;
        var reset = new Button { Content = "Reset" };
        reset.Click += OnResetClick;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(smoothAll);
        buttons.Children.Add(reset);
        var dock = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(info, Dock.Bottom);
        dock.Children.Add(title);
        dock.Children.Add(buttons);
        dock.Children.Add(info);
        dock.Children.Add(canvas);
        Child = dock;
        Padding = new Thickness(8);
        CornerRadius = new CornerRadius(4);
    }

    public void SetTheme(System.Windows.Media.Brush bg, System.Windows.Media.Brush fg)
    {
        Background = bg;
        title.Foreground = fg;
        info.Foreground = fg;
        curve.Stroke = fg;
    }

    public void Load(string name, IReadOnlyList<(double z, double height)> profile,
        double height, double minH, double maxH)
    {
        MinLayerHeight = minH;
        MaxLayerHeight = maxH;
        // Sample spacing is height/1000 but never finer than 0.1 mm, so a 50 mm model gets 501
        // samples and a 200 mm model 1001. A zero height still yields two samples.
        int n = Math.Max(2, (int)Math.Ceiling(height / Math.Max(0.1, height / 1000.0)) + 1);
        z = new double[n];
        h = new double[n];
        // Interp walks the points in order, so they must be sorted by z first.
        var p = profile.OrderBy(q => q.z).ToList();
        for (int i = 0; i < n; i++)
        {
            // Samples are evenly spaced from 0 to height inclusive. HeightAt, Smooth and Redraw
            // all rely on this even spacing.
            z[i] = height * i / (n - 1);
            // An empty profile falls back to the midpoint of the allowed range. Every sample is
            // clamped into [minH, maxH].
            h[i] = Math.Clamp(Interp(p, z[i], (minH + maxH) / 2.0), minH, maxH);
        }
        // Snapshot taken for Reset, which copies it back sample by sample.
        original = (double[])h.Clone();
        title.Text = "Layer height: " + name;
        BrushZ = Math.Max(1.0, height * 0.06);
        Redraw();
    }

    private static double Interp(List<(double z, double h)> p, double at, double fallback)
    {
        if (p.Count == 0) return fallback;
        if (at <= p[0].z) return p[0].h;
        for (int i = 1; i < p.Count; i++)
            if (at <= p[i].z)
            {
                var (za, ha) = p[i - 1];
                var (zb, hb) = p[i];
                // Points with the same z take the later value, which also avoids dividing by zero.
                if (zb <= za) return hb;
                return ha + (hb - ha) * (at - za) / (zb - za);
            }
        return p[^1].h;
    }

    /// <summary>Current profile, for the host to push back to the slicer.</summary>
    public IReadOnlyList<(double z, double height)> Profile =>
        z.Select((zz, i) => (z: zz, h: h[i])).ToList();

    /// <summary>Interpolate the profile at an arbitrary height.</summary>
    public double HeightAt(double at)
    {
        if (z.Length == 0) return (MinLayerHeight + MaxLayerHeight) / 2;
        // This index arithmetic holds only because z is evenly spaced from 0. The 1e-9 floor
        // covers a zero-height model, whose samples all sit at 0.
        double t = Math.Clamp(at / Math.Max(1e-9, z[^1]), 0, 1) * (z.Length - 1);
        // At the very top t equals Length-1. Capping i keeps i+1 in range, and f becomes 1 there.
        int i = Math.Min((int)t, z.Length - 2);
        double f = t - i;
        return h[i] + (h[i + 1] - h[i]) * f;
    }

    /// <summary>Apply a brush stroke: a raised-cosine bump toward
    /// <paramref name="height"/> centred at <paramref name="atZ"/>,
    /// <paramref name="strength"/> in (0,1].</summary>
    public void Brush(double atZ, double height, double strength = 1.0)
    {
        height = Math.Clamp(height, MinLayerHeight, MaxLayerHeight);
        for (int i = 0; i < z.Length; i++)
        {
            double dz = Math.Abs(z[i] - atZ);
            if (dz > BrushZ) continue;
            // The weight is strength at the centre and falls to 0 at BrushZ; at dz = BrushZ/2 it
            // is strength/2. Each sample moves only part of the way toward the clamped target, so
            // it stays inside the range while strength is at most 1.
            double k = strength * 0.5 * (1 + Math.Cos(Math.PI * dz / BrushZ));
            h[i] += (height - h[i]) * k;
        }
        Redraw();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Box-smooth the profile within <see cref="BrushZ"/> of
    /// <paramref name="atZ"/>; a negative <paramref name="atZ"/> smooths
    /// all of it. <paramref name="radiusMm"/> is a physical distance along
    /// z, so the same gesture has the same reach on every model.</summary>
    public void Smooth(double atZ, double radiusMm, int passes)
    {
        // This converts millimetres to samples, with the radius floored at 1 mm. At 0.1 mm
        // spacing, a 1 mm radius gives 10 samples each side, a 21-sample window.
        int reach = Math.Max(1, (int)Math.Round(
            Math.Max(radiusMm, 1.0) / Math.Max(1e-9, z.Length > 1 ? z[1] - z[0] : 1)));
        for (int pass = 0; pass < passes; pass++)
        {
            // Each pass reads from a copy so that values already smoothed in this pass don't feed
            // their neighbours.
            var prev = (double[])h.Clone();
            for (int i = 0; i < z.Length; i++)
            {
                if (atZ >= 0 && Math.Abs(z[i] - atZ) > BrushZ) continue;
                double s = 0; int n = 0;
                // Near either end the window is cut short, and n counts only the samples actually
                // summed.
                for (int j = Math.Max(0, i - reach); j <= Math.Min(z.Length - 1, i + reach); j++) { s += prev[j]; n++; }
                h[i] = s / n;
            }
        }
        Redraw();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pointer position to (z mm, height mm).</summary>
    private (double z, double height) ToProfile(Point p)
    {
        double w = Math.Max(1, canvas.ActualWidth), ht = Math.Max(1, canvas.ActualHeight);
        // Screen Y grows downward, so the top of the canvas maps to the top of the model.
        double t = Math.Clamp(1 - p.Y / ht, 0, 1);
        double zz = t * (z.Length > 0 ? z[^1] : 1);
        // Pointer X across the full width maps linearly from min to max layer height. Values
        // outside that range are clamped in Brush.
        double hh = MinLayerHeight + (MaxLayerHeight - MinLayerHeight) * p.X / w;
        return (zz, hh);
    }

    private string Describe(Point p)
    {
        var (zz, _) = ToProfile(p);
        return $"z {zz:0.0} mm: {HeightAt(zz):0.000} mm";
    }

    private void Stroke(Point p)
    {
        var (zz, hh) = ToProfile(p);
        if (smoothing) Smooth(zz, BrushZ / 3, 1);
        else Brush(zz, hh, 0.35);
        info.Text = Describe(p);
    }

    private void Redraw()
    {
        double w = canvas.ActualWidth, ht = canvas.ActualHeight;
        // Nothing is drawn before layout gives the canvas a size or before Load fills the samples.
        if (w <= 0 || ht <= 0 || z.Length < 2) return;
        // The swatch strip down the right edge.
        band.Width = 14;
        band.Height = ht;
        Canvas.SetLeft(band, w - 14);
        var stops = new GradientStopCollection();
        // The stride caps the gradient at roughly 64 stops; 1001 samples use a stride of 15. The
        // offsets are reversed so the top of the band shows the top of the model.
        for (int i = 0; i < z.Length; i += Math.Max(1, z.Length / 64))
            stops.Add(new GradientStop(Conv.Wpf(Palette.RampColor(
                (float)((h[i] - MinLayerHeight) / Math.Max(1e-9, MaxLayerHeight - MinLayerHeight)))),
                1.0 - (double)i / (z.Length - 1)));
        band.Fill = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1));
        var points = new PointCollection(z.Length);
        // The curve is thinned to roughly 400 points. Its X span is w-16 so it stays clear of the
        // 14-pixel swatch band.
        for (int i = 0; i < z.Length; i += Math.Max(1, z.Length / 400))
            points.Add(new Point(
                (h[i] - MinLayerHeight) / Math.Max(1e-9, MaxLayerHeight - MinLayerHeight) * (w - 16),
                (1 - z[i] / z[^1]) * ht));
        curve.Points = points;
    }

    /// <summary>
    /// A radius of 0 becomes the 1 mm floor, and -1 selects the whole profile.
    /// </summary>
    private void OnSmoothAllClick(object? sender, RoutedEventArgs e) { Smooth(-1, 0, 3); EditFinished?.Invoke(this, EventArgs.Empty); }
    private void OnResetClick(object? sender, RoutedEventArgs e) { Array.Copy(original, h, h.Length); Redraw(); EditFinished?.Invoke(this, EventArgs.Empty); }
    private void OnCanvasSizeChanged(object? sender, SizeChangedEventArgs e) => Redraw();
    private void OnCanvasLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Shift is read only at press time, so the mode is fixed for the whole drag.
        dragging = true; smoothing = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Capturing the mouse keeps moves and the button-up arriving even when the pointer leaves
        // the canvas.
        canvas.CaptureMouse(); Stroke(e.GetPosition(canvas)); e.Handled = true;
    }
    private void OnCanvasRightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Right drag always smooths, without having to hold shift.
        dragging = true; smoothing = true;
        canvas.CaptureMouse(); Stroke(e.GetPosition(canvas)); e.Handled = true;
    }
    private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
    {
        if (dragging) Stroke(e.GetPosition(canvas));
        else info.Text = Describe(e.GetPosition(canvas));
    }
    private void OnCanvasButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (!dragging) return;
        dragging = false; canvas.ReleaseMouseCapture();
        // Edited fires on every stroke. This fires once per drag.
        EditFinished?.Invoke(this, EventArgs.Empty); e.Handled = true;
    }
}
