// Lifts a 2D UV path onto the layer surface, adaptively subdividing each span
// where the lifted curve leaves its chord or the material thickness steps, so
// seams stay crisp even on long segments.
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;
using static RALRAVIK.Toolpath.Geometry.Geo;

namespace RALRAVIK.Toolpath;

internal static class Lift
{
    /// <summary>
    /// Largest allowed 3D gap between a span's flat chord and the true lifted curve, in To3D units;
    /// Subdivide splits any sub-span that exceeds it.
    /// </summary>
    public const double Tolerance = 0.004;

    public static ExtrusionPath ToPath(Path2 p, ILayerSurface s)
        => Core(p, s, out _, out _);

    private static ExtrusionPath Core(Path2 p, ILayerSurface s, out Lifted lifted, out double nominal)
    {
        var path = new ExtrusionPath
        {
            Role = p.Role,
            Width = p.Width,
            Height = p.Height,
            Speed = p.Speed,
            FlowFactor = p.Flow,
            Retract = p.Role == PathRole.Travel && p.Retract,
            FanPercent = p.Fan,
        };
        var lf = new Lifted();
        // Emit keeps Uv, P and W index-aligned; ToPaths relies on Uv and the path points matching
        // one to one.
        void Emit(Vec2 uv, Vec3 p3, double b) { lf.Uv.Add(uv); lf.P.Add(p3); if (lf.W is not null) lf.W!.Add(b); }
        lifted = lf;
        nominal = s.Thickness > 0.0 ? s.Thickness : 0.0;
        var pts = p.Pts;
        int n = pts.Count;
        if (n == 0) return path;
        // A closed path needs at least 3 points; shorter ones are lifted as open.
        bool closed = p.Closed && n >= 3;
        // Adaptive refinement is skipped for planar surfaces.
        bool planar = s.Kind == SurfaceKind.Planar;
        bool height = p.Role != PathRole.Travel && p.Role != PathRole.WipeTower && p.Height > 0.0;
        // Per-vertex widths are used only when there is exactly one per point; otherwise
        // PointWidths stays unset.
        var wAry = p.W is not null && p.W.Count == n ? p.W : null;
        if (wAry is not null) lf.W = new List<double>();

        Emit(pts[0], s.To3D(pts[0]), wAry is not null ? wAry[0] : 0.0);
        int spans = closed ? n : n - 1;
        var ts = new List<double>();
        for (int i = 0; i < spans; i++)
        {
            Vec2 a = pts[i], b = pts[(i + 1) % n];
            double ba = wAry is not null ? wAry[i] : 0.0, bb = wAry is not null ? wAry[(i + 1) % n] : 0.0;
            ts.Clear();
            if (!planar) Subdivide(s, a, b, 0.0, 1.0, s.To3D(a), s.To3D(b), 0, ts);
            if (height && nominal > 0.0) RefineThickness(s, a, b, ts);
            foreach (var t in ts)
            {
                var q = Lerp(a, b, t);
                Emit(q, s.To3D(q), ba + (bb - ba) * t);
            }
            // On a closed path the wrap span ends at pts[0], already emitted first, so it is not
            // repeated.
            if (!closed || i != spans - 1) Emit(b, s.To3D(b), bb);
        }
        // Spiral Z-ramp: sink along the nozzle axis by a ramp over the fraction
        // of the total UV length travelled.
        double totalLen = 0.0;
        double[]? cum = null;
        var uvPts = lf.Uv;
        if (p.SpiralRamp)
        {
            cum = new double[uvPts.Count];
            for (int i = 1; i < uvPts.Count; i++) cum[i] = cum[i - 1] + Dist(uvPts[i - 1], uvPts[i]);
            totalLen = cum[^1];
        }
        for (int i = 0; i < uvPts.Count; i++)
        {
            var nz = s.NozzleAxis(uvPts[i]);
            var pt = lf.P[i];
            if (cum is not null)
            {
                // u is the fraction of UV length travelled; a zero-length path uses u = 1, so the
                // whole path gets RampEnd.
                double u = totalLen > 0.0 ? cum[i] / totalLen : 1.0;
                double rr = p.RampStart + (p.RampEnd - p.RampStart) * u;
                // Sink by the point's own material thickness so the top stays
                // level over a tapered body; a uniform body gives factor 1.
                double scale = nominal > 0.0 ? s.ThicknessAt(uvPts[i]) / nominal : 1.0;
                // With Height 0.2, scale 1 and rr 0.25, the point sinks 0.15 along the nozzle
                // axis; at rr = 1 it does not sink.
                pt -= nz * (p.Height * scale * (1.0 - rr));
            }
            path.Points.Add(new PathPoint(pt, nz));
        }
        path.Closed = closed;
        if (lf.W is not null) path.PointWidths = new List<double>(lf.W!);
        return path;
    }

    /// <summary>Recursively bisect a span until the flat chord matches the true
    /// lift at the midpoint and at both quartiles. Adds strictly interior T
    /// values, ascending.</summary>
    private static void Subdivide(ILayerSurface s, Vec2 a, Vec2 b, double ta, double tb,
                          Vec3 pa, Vec3 pb, int depth, List<double> ts)
    {
        // Stops at depth 19 or once the sub-span's UV length drops under 1e-5, so one span yields
        // at most 2^19 pieces.
        if (depth > 18 || (tb - ta) * Dist(a, b) < 1e-5) return; // smallest T step
        double tm = 0.5 * (ta + tb);
        var pm = s.To3D(Lerp(a, b, tm));
        if ((pm - (pa + pb) * 0.5).Length > Tolerance)
        {
            Subdivide(s, a, b, ta, tm, pa, pm, depth + 1, ts);
            // Adding the midpoint between the two recursive calls records T values in order, so
            // the list comes out ascending with no sort.
            ts.Add(tm);
            Subdivide(s, a, b, tm, tb, pm, pb, depth + 1, ts);
            return;
        }
        // The quartile probes catch sub-spans whose midpoint happens to sit on the chord while the
        // curve still bows away on either side.
        var q0 = s.To3D(Lerp(a, b, ta + 0.25 * (tb - ta)));
        var q1 = s.To3D(Lerp(a, b, ta + 0.75 * (tb - ta)));
        if ((q0 - Vec3.Lerp(pa, pb, 0.25)).Length > Tolerance
            || (q1 - Vec3.Lerp(pa, pb, 0.75)).Length > Tolerance)
        {
            Subdivide(s, a, b, ta, tm, pa, pm, depth + 1, ts);
            ts.Add(tm);
            Subdivide(s, a, b, tm, tb, pm, pb, depth + 1, ts);
        }
    }

    /// <summary>Thickness refine: samples the thickness in 1 mm steps along the
    /// segment, then binary-searches (relative 2 %, 24 iterations) the T of
    /// each step found, and merges those T values into the list, sorted.</summary>
    private static void RefineThickness(ILayerSurface s, Vec2 a, Vec2 b, List<double> ts)
    {
        double T(double t) => s.ThicknessAt(Lerp(a, b, t));
        static bool Diff(double u, double v) =>
            Math.Abs(u - v) > 0.02 * Math.Max(Math.Abs(v), 1e-9); // relative 2%
        double dist = Dist(a, b);
        // Samples at most 1 unit apart: a 2.5 span gives k = 3 (t = 1/3, 2/3, 1); a zero-length
        // span still gives k = 1.
        int k = Math.Max(1, (int)Math.Ceiling(dist / 1.0));
        double prevT = 0.0;
        double prevV = T(0.0);
        List<double>? bis = null;
        for (int i = 1; i <= k; i++)
        {
            double t = (double)i / k;
            double v = T(t);
            if (Diff(v, prevV))
            {
                double lo = prevT, hi = t;
                for (int it = 0; it < 24; it++)
                {
                    double mid = 0.5 * (lo + hi);
                    // Invariant: lo stays within 2 % of prevV and hi does not; 24 halvings narrow
                    // the step to 1/2^24 of the sample interval.
                    if (Diff(T(mid), prevV)) hi = mid; else lo = mid;
                }
                double tf = 0.5 * (lo + hi);
                // A step found at either end is dropped, because the span's own vertices are
                // already emitted there.
                if (tf > 1e-9 && tf < 0.999999999) (bis ??= new List<double>()).Add(tf);
            }
            prevT = t;
            prevV = v;
        }
        if (bis is null) return;
        ts.AddRange(bis);
        // Sorting merges these T values with Subdivide's ascending ones so points are emitted in
        // order along the span.
        ts.Sort();
    }

    /// <summary>Lift a single path, splitting it where the local thickness
    /// estimate differs by more than 2 % from the running piece; each piece gets
    /// its length-weighted average height. A path whose estimate stays uniform is
    /// not split and keeps one averaged height. Travel, wipe-tower and
    /// height-free paths, and thickness-free surfaces, pass through unsplit.</summary>
    public static List<ExtrusionPath> ToPaths(Path2 p, ILayerSurface s)
    {
        // A passthrough path is returned as is, neither lifted nor split.
        if (p.Passthrough is not null) return new List<ExtrusionPath> { p.Passthrough };
        var base_ = Core(p, s, out var lifted, out var nominal);
        var out_ = new List<ExtrusionPath>();
        bool height = p.Role != PathRole.Travel && p.Role != PathRole.WipeTower && p.Height > 0.0;
        var uv = lifted.Uv;
        if (!height || nominal <= 0.0 || base_.Points.Count < 2 || uv.Count != base_.Points.Count)
        {
            out_.Add(base_);
            return out_;
        }
        var pts = new List<PathPoint>(base_.Points);
        var src = new List<Vec2>(uv);
        var vw = lifted.W is not null ? new List<double>(lifted.W!) : null;
        // Repeating the first point gives the closing edge its own scale and length, and lets the
        // last piece end on it.
        if (base_.Closed)
        {
            pts.Add(pts[0]);
            src.Add(src[0]);
            vw?.Add(vw[0]);
        }
        int n = pts.Count - 1;
        var scale = new double[n];
        var seglen = new double[n];
        for (int i = 0; i < n; i++)
        {
            scale[i] = s.ThicknessAt(Lerp(src[i], src[i + 1], 0.5)) / nominal;
            seglen[i] = Dist(src[i], src[i + 1]);
        }
        double min = scale.Min();
        double max = scale.Max();
        if (max - min <= 0.02 * Math.Max(max, 1e-9)) // relative tolerance
        {
            // Uniform estimate: the whole path keeps one length-weighted
            // average height.
            double L = seglen.Sum();
            double dsum = 0.0;
            for (int i = 0; i < n; i++) dsum += scale[i] * seglen[i];
            // Example: Height 0.2, edges of length 3 and 1 with scales 1.0 and 1.01 give 0.2 ×
            // 4.01/4 = 0.2005.
            base_.Height = p.Height * (L > 0.0 ? dsum / L : scale.Average());
            out_.Add(base_);
            return out_;
        }
        int start = 0;
        // i == n flushes the last piece. A piece holds edges start..i-1 and points start..i, so
        // neighbouring pieces share a point.
        for (int i = 1; i <= n; i++)
        {
            // Each edge is compared with the piece's first edge, not its neighbour, so slow drift
            // still splits once it passes 2 %.
            if (i < n && Math.Abs(scale[i] - scale[start]) <= 0.02 * Math.Max(scale[start], 1e-9))
                continue; // same height as the running segment: keep it whole
            var seg = new ExtrusionPath
            {
                Role = base_.Role,
                Width = base_.Width,
                Speed = base_.Speed,
                FlowFactor = base_.FlowFactor,
                FanPercent = base_.FanPercent,
                NozzleTempC = base_.NozzleTempC,
            };
            double dsum = 0.0, lsum = 0.0;
            for (int k = start; k <= i; k++) seg.Points.Add(pts[k]);
            if (vw is not null) seg.PointWidths = vw.GetRange(start, i - start + 1);
            for (int k = start; k < i; k++)
            {
                dsum += scale[k] * seglen[k];
                lsum += seglen[k];
            }
            seg.Height = p.Height * (lsum > 0.0 ? dsum / lsum : scale[start]);
            out_.Add(seg);
            start = i;
        }
        return out_;
    }

    private sealed class Lifted
    {
        public List<double>? W;
        public List<Vec2> Uv = new();
        public List<Vec3> P = new();
    }
}
