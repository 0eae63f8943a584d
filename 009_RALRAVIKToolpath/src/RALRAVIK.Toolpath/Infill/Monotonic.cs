using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath.Infill;

/// <summary>
/// Monotonic traversal of a set of parallel infill lines: a line is printed only after every
/// overlapping line of the previous offset index, chosen greedily by distance from the current
/// position. In bidirectional mode a line of the next offset index is linked along the boundary
/// (via <see cref="BoundaryIndex"/>) when the link is short and clear; otherwise a new chain starts
/// and the extruder travels instead.
/// </summary>
internal static class Monotonic
{
    private sealed class Seg
    {
        public Vec2 A, B; public int J; public double T0, T1;
        public bool Done; public int Pending;
        public List<int> Succ = [];
    }

    public static List<List<Vec2>> Order(List<List<Vec2>> lines, double angle, double D, double phase,
        IEnumerable<ExPolygon> area, bool unidirectional, double maxLink, Func<Vec2, Vec2, bool>? artificial = null)
    {
        var T = new Vec2(Math.Cos(angle), Math.Sin(angle));
        var N = new Vec2(-T.Y, T.X);

        // Direction oriented along travel (t0 < t1); the offset index is measured from the midpoint
        // and phase-relative, so a kept pass's label never shifts when others around it are clipped.
        var segs = new List<Seg>();
        foreach (var l in lines)
        {
            // Lines with fewer than two points are dropped entirely.
            if (l.Count < 2) continue;
            var a = l[0]; var b = l[^1];
            // After this swap A always has the smaller projection on T, so T0 <= T1.
            if (a.Dot(T) > b.Dot(T)) (a, b) = (b, a);
            var m = (a + b) * 0.5;
            // Example: D = 2, phase = 0.5 and m·N = 4.4 give J = round(1.95) = 2.
            segs.Add(new Seg { A = a, B = b, J = (int)Math.Round((m.Dot(N) - phase) / D), T0 = a.Dot(T), T1 = b.Dot(T) });
        }
        if (segs.Count == 0) return [];

        var byOffset = segs.Select((s, i) => (s, i)).GroupBy(x => x.s.J).ToDictionary(g => g.Key, g => g.Select(x => x.i).ToList());
        for (int i = 0; i < segs.Count; i++)
        {
            var si = segs[i];
            if (!byOffset.TryGetValue(si.J + 1, out var next)) continue;
            foreach (int j in next)
            {
                var sj = segs[j];
                // The 1e-6 tolerance means lines that only touch end to end still count as
                // overlapping.
                if (sj.T1 <= si.T0 - 1e-6 || sj.T0 >= si.T1 + 1e-6) continue;
                // Edges only run from J to J+1, so the graph is acyclic and every segment
                // eventually becomes a root.
                si.Succ.Add(j); sj.Pending++;
            }
        }

        var bi = new BoundaryIndex(area, artificial);
        var roots = new List<int>();
        for (int i = 0; i < segs.Count; i++) if (segs[i].Pending == 0) roots.Add(i);
        var result = new List<List<Vec2>>();
        List<Vec2>? cur = null;
        int curIdx = -1;
        // The cursor starts at the lowest-offset line, at its smaller-T end.
        var cursor = segs.OrderBy(s => s.J).ThenBy(s => s.T0).First().A;

        while (roots.Count > 0)
        {
            int k = -1;
            double bestD = double.MaxValue;
            bool flipped = false;
            // Cost = distance to the nearer entry END under the CURRENT cursor — distance-sorted
            // in both modes; unidirectional only forbids reversing.
            foreach (int r in roots)
            {
                var s = segs[r];
                double dA = Geo.Dist(cursor, s.A);
                double dB = unidirectional ? double.MaxValue : Geo.Dist(cursor, s.B);
                double d = Math.Min(dA, dB);
                if (curIdx >= 0 && s.J == segs[curIdx].J + 1) d *= 0.5; // the next offset line is preferred
                // The strict < means ties keep the earliest root in list order.
                if (d < bestD) { bestD = d; k = r; flipped = dB < dA; }
            }

            var seg = segs[k]; roots.Remove(k); seg.Done = true;
            var first = flipped ? seg.B : seg.A;
            var last = flipped ? seg.A : seg.B;

            // Link: a boundary-following arc in bidirectional mode when the link is short and
            // clear, else a new open chain starts.
            bool linked = false;
            // The straight distance must already be within maxLink before any arc is measured
            // along the ring.
            if (!unidirectional && cur != null && curIdx >= 0
                && seg.J == segs[curIdx].J + 1 && Geo.Dist(cursor, first) <= maxLink
                && bi.Locate(cursor, 0.002, out int r1, out double s1)
                && bi.Locate(first, 0.002, out int r2, out double s2) && r1 == r2)
            {
                // Shorter of the two directions along the ring; an arc that is not clear is not used.
                double fwd = bi.Forward(r1, s1, s2), bwd = bi.Forward(r1, s2, s1);
                if (!bi.Clear(r1, s1, s2)) fwd = double.MaxValue;
                if (!bi.Clear(r1, s2, s1)) bwd = double.MaxValue;
                if (Math.Min(fwd, bwd) <= maxLink)
                {
                    // Rev reverses the arc in place, so both cases run from the cursor to first.
                    var arc = fwd <= bwd ? bi.Arc(r1, s1, s2) : Rev(bi.Arc(r1, s2, s1));
                    for (int p = 1; p < arc.Count - 1; p++) cur.Add(arc[p]); // endpoints sit ON the lines
                    linked = true;
                }
            }
            if (!linked)
            {
                if (cur != null) result.Add(cur);
                cur = [first];
            }
            else cur!.Add(first);
            // Only each line's two end points are emitted; any interior points of the input
            // polyline are dropped.
            cur.Add(last);
            cursor = last;
            curIdx = k;
            // Successors become roots only once every overlapping line of the previous offset is
            // done.
            foreach (int d in seg.Succ)
            {
                if (--segs[d].Pending == 0) roots.Add(d);
            }
        }
        if (cur != null) result.Add(cur);
        return result;
    }

    private static List<Vec2> Rev(List<Vec2> l) { l.Reverse(); return l; }
}
