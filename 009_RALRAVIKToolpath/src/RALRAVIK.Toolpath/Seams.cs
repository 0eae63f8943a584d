/*
 * Picks the start vertex of each closed loop. Choose first projects onto enforced paint by
 * sampling the loop by arc length. Otherwise ChooseMode ranks vertices by a mode-specific mix of
 * position and the corner scores from CornerAngles and Score. A result that lands on blocked paint
 * is then walked outward until it is clear. InsertAt and NearestTo may add a vertex to pts and a
 * matching entry to bins, so callers must index the modified lists with the returned index.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>
/// Seam placement: for every closed loop, where does it start and end?  Modes (aligned, rear, back, random,
/// sharpest corner, user point) plus paint-projection (enforcers pull in, blockers push out).
/// </summary>
internal static class Seams
{
    /// <summary>Signed outward turn at each vertex, using only material at <paramref name="r"/> away on either side.</summary>
    public static double[] CornerAngles(List<Vec2> pts, bool materialLeft, double r)
    {
        int n = pts.Count;
        double[] a = new double[n];
        // The code reads cum[n] as the closed perimeter, so cum holds n+1 entries.
        double[] cum = Geo.Cumulative(pts, true);
        double L = cum[n];
        // Capping r at a quarter of the perimeter keeps the backward and forward probes within
        // half the loop, e.g. perimeter 0.8 with r 0.3 gives r 0.2.
        r = Math.Min(r, L / 4);
        for (int i = 0; i < n; i++)
        {
            Vec2 pr = pts[i];
            Vec2 d0 = pr - Geo.PointAt(pts, cum, cum[i] - r);
            Vec2 d1 = Geo.PointAt(pts, cum, cum[i] + r) - pr;
            // A zero-length probe leaves the angle at 0, which scores as no corner.
            if (d0.Length < 1e-9 || d1.Length < 1e-9) continue;
            d0 = d0.Normalized(); d1 = d1.Normalized();
            double turn = Math.Atan2(d0.Cross(d1), d0.Dot(d1));
            // Atan2 gives a signed turn in (-π, π]; flipping it when material is on the right
            // keeps the sign meaning the same for both windings.
            a[i] = materialLeft ? turn : -turn;
        }
        return a;
    }

    public static double Score(double angle, CornerPref pref)
    {
        // Both parts saturate at 90°: angle -π/4 gives concave 0.5 and convex 0, so Smart for a
        // convex π/2 corner yields 0.5.
        double concave = Math.Clamp(-angle / (Math.PI / 2), 0, 1);
        double convex = Math.Clamp(angle / (Math.PI / 2), 0, 1);
        return pref switch
        {
            CornerPref.Hide => concave,
            CornerPref.Expose => convex,
            CornerPref.HideOrExpose => Math.Max(concave, convex),
            CornerPref.Smart => Math.Max(concave, 0.5 * convex),
            _ => 0,
        };
    }

    /// <summary>Paint projection: returns the index of the seam vertex (inserting if needed), or -1 if none.</summary>
    public static int Choose(List<Vec2> pts, ref int[]? bins, bool materialLeft, Context c)
    {
        // An empty loop returns index 0 even though no vertex exists.
        int n = pts.Count; if (n == 0) return 0;

        if (c.Enforced is { } en)
        {
            double[] cum0 = Geo.Cumulative(pts, true);
            // Samples every half reach, at least 0.05: Reach 0.4 samples every 0.2 along the loop.
            double step = Math.Max(c.Reach / 2, 0.05);
            double bestS = -1, bestD = double.MaxValue;
            for (double s = 0; s < cum0[n]; s += step)
            {
                double d = en.Nearest(Geo.PointAt(pts, cum0, s), c.Reach, out _, out _);
                if (d < bestD) { bestD = d; bestS = s; }
            }
            if (bestS >= 0 && bestD <= c.Reach)
            {
                // Sampling starts at s = 0, so a match at a vertex reuses it rather than inserting
                // a duplicate.
                for (int i = 0; i < n; i++) if (Math.Abs(cum0[i] - bestS) < 1e-6) return i;
                return InsertAt(pts, ref bins, cum0, bestS);
            }
        }

        int v = ChooseMode(pts, ref bins, materialLeft, c);
        if (c.Blocked != null && c.Blocked.Nearest(pts[v], c.Reach, out _, out _) <= c.Reach)
        {
            // n is re-read because ChooseMode may have inserted a vertex in Random mode.
            n = pts.Count;
            // Alternates forward and backward up to half the loop; if every candidate is blocked,
            // the original v is kept.
            for (int step = 1; step <= n / 2; step++)
                foreach (int cand in new[] { (v + step) % n, (v - step + n) % n })
                    if (c.Blocked.Nearest(pts[cand], c.Reach, out _, out _) > c.Reach)
                        return cand;
        }
        return v;
    }

    private static int ChooseMode(List<Vec2> pts, ref int[]? bins, bool materialLeft, Context c)
    {
        int n = pts.Count; if (n == 0) return 0;
        // Only this local pref maps None to Hide; where c.Pref is passed directly, None scores
        // every corner 0.
        CornerPref pref = c.Pref == CornerPref.None ? CornerPref.Hide : c.Pref;
        // Probe radius is 1.5 nozzle widths, at least 0.3: nozzle 0.4 gives 0.6.
        double r = Math.Max(c.Nozzle * 1.5, 0.3);
        double[] ang = CornerAngles(pts, materialLeft, r);
        Vec3 P3(int i) => c.Surface != null ? c.Surface.To3D(pts[i]) : new Vec3(pts[i].X, pts[i].Y, 0);
        // W turns a corner score into a distance bonus: nozzle 0.4 gives max(1.2, 1.2) = 1.2, so a
        // full corner is worth 1.2 of distance.
        double W = Math.Max(1.2, 3 * c.Nozzle);
        switch (c.Mode)
        {
            case SeamMode.Aligned:
                // Continuity: follow the nearest previous seam IF there is one near us, else take a good corner.
                if (c.Previous is { Count: > 0 })
                {
                    Vec2 target = default; double best = double.MaxValue;
                    foreach (var prev in c.Previous)
                        for (int i = 0; i < n; i++)
                        {
                            // Squared distances are compared; target ends up as the previous seam
                            // point closest to any vertex of this loop.
                            double d = Geo.Dist2(prev, pts[i]);
                            if (d < best) { best = d; target = prev; }
                        }
                    // With nozzle 0.4 the follow radius is 5 × max(1, 2) = 10.
                    if (Math.Sqrt(best) < 5 * Math.Max(1, c.Nozzle * 5))
                        return ArgMin(n, i => Geo.Dist(pts[i], target) - W * Score(ang[i], c.Pref));
                }
                int corner = ArgMax(n, i => Score(ang[i], pref));
                // The 0.15 threshold requires a turn of at least 0.15 × 90° before a corner beats
                // the rear fallback.
                if (Score(ang[corner], pref) > 0.15) return corner;          // we do have a sharp corner
                return Rear(n, P3);                                      // otherwise put it somewhere sane
            case SeamMode.Rear:
                return Rear(n, P3);
            case SeamMode.Back:
            {
                // The "back" belt = within 15% of rear-Y; among those the corner matters.
                double ymax = double.MinValue, ymin = double.MaxValue;
                for (int i = 0; i < n; i++) { double y = P3(i).Y; ymax = Math.Max(ymax, y); ymin = Math.Min(ymin, y); }
                // The belt is at least 1, e.g. a loop 40 tall gives a belt of 6.
                double belt = Math.Max(1.0, 0.15 * (ymax - ymin));
                int best = -1; double bestScore = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    double y = P3(i).Y; if (y < ymax - belt) continue;
                    // The corner term is scaled by 10 so it outweighs the height term, which lies
                    // in [-1, 0] inside the belt.
                    double sc = Score(ang[i], c.Pref) * 10 + (y - ymax) / belt;
                    if (sc > bestScore) { bestScore = sc; best = i; }
                }
                return best < 0 ? Rear(n, P3) : best;
            }
            case SeamMode.Random:
            {
                double[] cum = Geo.Cumulative(pts, true);
                // Hashing layer and loop id gives a repeatable position for the same loop on the
                // same layer.
                double s = Geo.Hash01(c.Layer, c.LoopId, 77L) * cum[n];
                return InsertAt(pts, ref bins, cum, s);
            }
            case SeamMode.SharpestCorner:
            {
                // The tiny Y term breaks equal scores toward the rear.
                int k = ArgMax(n, i => Score(ang[i], pref) + 1e-6 * P3(i).Y);
                return Score(ang[k], pref) > 0.05 ? k : Rear(n, P3);
            }
            case SeamMode.User:
                return ArgMin(n, i => { Vec3 q = P3(i); return Math.Sqrt((q.X - c.User.X) * (q.X - c.User.X) + (q.Y - c.User.Y) * (q.Y - c.User.Y)) - W * Score(ang[i], c.Pref); });
            default: return -1;
        }
    }

    /// <summary>Corner nearest to a point.</summary>
    public static int Nearest(List<Vec2> pts, double[]? ang, CornerPref pref, Vec2 from, double nozzle)
    {
        double W = Math.Max(1.2, 3 * nozzle);
        return ArgMin(pts.Count, i => Geo.Dist(pts[i], from) - (ang is null ? 0 : W * Score(ang[i], pref)));
    }
    private static int Rear(int n, Func<int, Vec3> p3)
    {
        double mx = 0;
        // Rear prefers the highest Y, and among vertices within 1e-3 of it, the one closest to the
        // mean X.
        for (int i = 0; i < n; i++) mx += p3(i).X; mx /= n;          // mean X of the loop
        int best = 0; double bestY = double.MinValue, bestDx = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            Vec3 q = p3(i);
            // bestY only ever rises, so a near-tie within tolerance never lowers the rear line
            // being compared against.
            if (q.Y > bestY + 1e-3 || (Math.Abs(q.Y - bestY) <= 1e-3 && Math.Abs(q.X - mx) < bestDx))
            { bestY = Math.Max(bestY, q.Y); bestDx = Math.Abs(q.X - mx); best = i; }
        }
        return best;
    }
    private static int ArgMin(int n, Func<int, double> f) { int i0 = 0; double best = double.MaxValue; for (int i = 0; i < n; i++) { double v = f(i); if (v < best) { best = v; i0 = i; } } return i0; }
    private static int ArgMax(int n, Func<int, double> f) { int i0 = 0; double best = double.MinValue; for (int i = 0; i < n; i++) { double v = f(i); if (v > best) { best = v; i0 = i; } } return i0; }

    /// <summary>Insert a point at arc length s on a closed polygon (and into its per-vertex stride bins), return its index.</summary>
    public static int InsertAt(List<Vec2> pts, ref int[]? bins, double[] cum, double s)
    {
        int n = pts.Count; double L = cum[n];
        // Wraps s into [0, L): s = -1 on a perimeter of 10 becomes 9.
        s = ((s % L) + L) % L;
        int lo = 0, hi = n - 1;
        // Binary search for the last segment whose start cum[seg] is not past s.
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (cum[mid] <= s) lo = mid; else hi = mid - 1; }
        int seg = lo; double segLen = cum[seg + 1] - cum[seg];
        double t = segLen > 0 ? (s - cum[seg]) / segLen : 0;
        // Points within 1e-6 of either end of the segment reuse that vertex instead of inserting
        // one.
        if (t < 1e-6) return seg;
        if (t > 1 - 1e-6) return (seg + 1) % n;
        Vec2 np = Geo.Lerp(pts[seg], pts[(seg + 1) % n], t);
        pts.Insert(seg + 1, np);
        // The new vertex copies the bin of its segment's start so bins stays aligned with pts.
        if (bins is not null) { var l = new List<int>(bins); l.Insert(seg + 1, bins[seg]); bins = l.ToArray(); }
        return seg + 1;
    }

    /// <summary>Nearest vertex to a user-clicked point on this polygon.</summary>
    public static int NearestTo(List<Vec2> pts, ref int[]? bins, Vec2 target, double shift)
    {
        int n = pts.Count; int best = 0; double bd = double.MaxValue; double bseg = 0;
        for (int i = 0; i < n; i++)
        {
            // segOff is used as the fraction along the segment, scaled by the segment length
            // below.
            double d = Geo.PointSegDist2(target, pts[i], pts[(i + 1) % n], out double segOff);
            if (d < bd) { bd = d; best = i; bseg = segOff; }
        }
        double[] cum = Geo.Cumulative(pts, true);
        // shift slides the seam along the loop; InsertAt wraps the result back into the perimeter.
        double s = cum[best] + bseg * (cum[best + 1] - cum[best]) + shift;
        // Move to a vertex if within 0.05 mm of one, else insert a vertex where clicked.
        Vec2 pt = Geo.PointAt(pts, cum, s);
        for (int i = 0; i < n; i++) if (Geo.Dist(pts[i], pt) < 0.05) return i;
        return InsertAt(pts, ref bins, cum, s);
    }

    /// <summary>
    /// Per-loop settings read by Choose and ChooseMode.
    /// </summary>
    public sealed class Context
    {
        public SeamMode Mode;
        public CornerPref Pref;
        public double Nozzle;
        public List<Vec2>? Previous;     // the seam we last made on this loop (Aligned mode only)
        public ILayerSurface? Surface;
        public int Layer;
        public int LoopId;
        public Vec2 User;                // User mode
        public SegmentGrid? Enforced;
        public SegmentGrid? Blocked;
        /// <summary>
        /// Distance within which paint counts as touching; it also sets the enforced-paint sampling
        /// step.
        /// </summary>
        public double Reach;
    }
}
