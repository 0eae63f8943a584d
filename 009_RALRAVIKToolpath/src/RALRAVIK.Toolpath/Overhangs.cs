using System;
using System.Collections.Generic;
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath
{
    /// <summary>Classifies outer wall segments by how far they hang over the slice below.</summary>
    internal static class Overhangs
    {
        /// <summary>Lower edges of the five overhang bins.</summary>
        public static readonly double[] BinLower = { 0d, 0.05d, 0.25d, 0.5d, 0.75d };

        /// <summary>Maps an overhang fraction to one of the five bins (0 = supported … 4 = most overhung).</summary>
        public static int Bin(double f) => f < 0.05 ? 0 : f <= 0.25 ? 1 : f <= 0.5 ? 2 : f <= 0.75 ? 3 : 4;

        /// <summary>Overhang fraction of a wall point <paramref name="p"/> relative to the lower slice, in
        /// [0, 1]: 0 when the point lies at least half a width inside the lower outline, 1 when it lies at
        /// least half a width outside it. The distance is searched up to three widths.
        /// <para>With a metric field and a tangent, the distance is scaled by the metric's perpendicular
        /// factor along the tangent; otherwise it is the plain distance.</para></summary>
        public static double Fraction(Vec2 p, double width, SegmentGrid lower, SurfaceMetric metric = null,
            Vec2? tangent = null)
        {
            // The nearest-edge search is capped at three widths, so the distance can never exceed
            // 3 × width.
            double maxM = width * 3, m = lower.Nearest(p, maxM, out _, out _);
            bool inside = lower.Inside(p);
            // If no lower edge lies within the cap, the point counts as three widths away. Outside
            // the outline, that clamps to fraction 1.
            if (double.IsInfinity(m)) m = maxM;
            if (metric != null && tangent is { } t && t.Length > 1e-9) m *= metric.Perp(p, t);
            // The distance is negative inside the outline. For example, with width 0.4 and a point
            // 0.1 outside, the fraction is (0.1 + 0.2) / 0.4 = 0.75.
            return Math.Clamp(((inside ? -m : m) + width / 2) / width, 0, 1);
        }

        /// <summary>Resamples a closed loop, inserting a point on each edge wherever the overhang bin
        /// changes. Returns the points, the bin of the run that starts at each point, and the largest
        /// overhang distance found (never negative).</summary>
        public static (List<Vec2> Pts, int[] ClassAt, double MaxMm) Classify(
            List<Vec2> loop, double width, SegmentGrid lower, SurfaceMetric metric = null,
            Func<Vec2, double, double?> regionF = null, bool preferRegion = false, Func<Vec2, Vec2> toLower = null)
        {
            int n = loop.Count;
            var pts = new List<Vec2>(n); var cls = new List<int>(n);
            // The spacing floor of 0.05 bounds the sample count for tiny widths. With width 0.4, a
            // 1.0 edge gets 5 samples at v = 0.1, 0.3, … 0.9.
            double spacing = Math.Max(width / 2, 0.05), maxOver = 0;
            for (int i = 0; i < n; i++)
            {
                // The index wraps, so the closing edge from the last point back to the first is
                // classified too.
                var a = loop[i]; var b = loop[(i + 1) % n];
                double len = Geo.Dist(a, b);
                var tan = b - a;
                var inward = len > 1e-12 ? new Vec2(-tan.Y, tan.X) / len : Vec2.Zero;  // CCW loop → left = inward
                // Overhang fraction at parameter v along the edge: measured on the lower slice, and
                // combined with the region measure (sampled half a width inward) where one is given.
                double F(double v)
                {
                    var p = Geo.Lerp(a, b, v);
                    double lo = lower != null ? Fraction(toLower != null ? toLower(p) : p, width, lower, metric, tan) : 0;
                    double? hg = regionF?.Invoke(p + inward * (width / 2), width);
                    if (hg == null) return lo;
                    // preferRegion: the region measure alone decides; otherwise the larger of the two.
                    return preferRegion ? hg.Value : Math.Max(lo, hg.Value);
                }
                int steps = Math.Max(1, (int)Math.Ceiling(len / spacing));
                pts.Add(a);
                // Each run has a constant bin; where the bin changes between two samples, the crossing is
                // located by bisection and a point is inserted there.
                int cur = -1; double curF = 0;
                for (int s = 0; s < steps; s++)
                {
                    double v = (s + .5) / steps, f = F(v);
                    // This inverts the mapping in Fraction: f = 1 at width 0.4 gives 0.2. Because
                    // fractions are clamped, the result never exceeds width / 2.
                    maxOver = Math.Max(maxOver, f * width - width / 2);  // fraction → overhang distance
                    int k = Bin(f);
                    // The first sample's bin also covers the stretch from the edge start up to
                    // that sample.
                    if (cur < 0) { cur = k; curF = v; continue; }
                    if (k != cur)
                    {
                        double lo = curF, hi = v;
                        // Six halvings narrow the crossing to 1/64 of the gap between two samples.
                        for (int it = 0; it < 6; it++) { double mid = .5 * (lo + hi); if (Bin(F(mid)) == cur) lo = mid; else hi = mid; }
                        double cut = .5 * (lo + hi);
                        // Each entry in the class list is the bin of the run that starts at the
                        // matching point, so the two lists stay the same length.
                        pts.Add(Geo.Lerp(a, b, cut)); cls.Add(cur); cur = k;
                    }
                    curF = v;
                }
                cls.Add(cur < 0 ? 0 : cur);
            }
            return (pts, cls.ToArray(), Math.Max(0, maxOver));
        }
    }
}
