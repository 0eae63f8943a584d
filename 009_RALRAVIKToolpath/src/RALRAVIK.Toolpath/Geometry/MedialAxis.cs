using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>A centerline with a local width per point. <c>FreeStart/FreeEnd</c> mark ends that are
/// leaves of the skeleton rather than junctions.</summary>
internal sealed class ThickPolyline
{
    public List<Vec2> P = new();
    public List<double> W = new();
    public bool Closed;
    public bool FreeStart, FreeEnd;
    public double Length() => Geo.Length(P, Closed);
}

/// <summary>
/// Variable-width medial axis from the Voronoi diagram of densified contour samples, lifted from their
/// Delaunay triangulation (circumcentre = Voronoi vertex, circumradius = half the local width).
/// Voronoi edges are kept where their two sites lie on separate parts of the boundary, nodes outside
/// the width range are dropped, short leaf chains are pruned, and the remaining graph is walked into polylines.
/// </summary>
internal static class MedialAxis
{
    public static List<ThickPolyline> Compute(IEnumerable<ExPolygon> areas, double minWidth, double maxWidth,
                                              double step, double simplifyTol = 0.01, double minIsolated = 0)
    {
        var result = new List<ThickPolyline>();
        foreach (var src in areas)
        {
            if (Math.Abs(src.Area()) < 1e-6) continue;
            foreach (var l in ComputeOne(src, minWidth, maxWidth, step, simplifyTol))
            {
                // Drop open polylines free at both ends whose length plus end half-widths
                // stays below minIsolated.
                if (minIsolated > 0 && !l.Closed && l.FreeStart && l.FreeEnd
                    && l.Length() + 0.5 * (l.W[0] + l.W[^1]) < minIsolated)
                    continue;
                result.Add(l);
            }
        }
        return result;
    }

    private static List<ThickPolyline> ComputeOne(ExPolygon ex, double minWidth, double maxWidth, double step, double simplifyTol)
    {
        // ---- 1. sites: contour samples at most `step` apart, each with its ring and arc position.
        var sxL = new List<double>(); var syL = new List<double>(); var siteRingL = new List<int>();
        var startL = new List<double>(); var totalL = new List<double>();
        int ring = 0;
        foreach (var r in Geo.Rings(ex))
        {
            int n = r.Count; double s0 = 0;
            for (int i = 0; i < n; i++)
            {
                Vec2 a = r[i], b = r[(i + 1) % n];
                double L = Geo.Dist(a, b);
                // A tiny deterministic jitter per site keeps the triangulation free of degenerate cases.
                int m = Math.Max(1, (int)Math.Ceiling(L / step));
                for (int k = 0; k < m; k++)
                {
                    Vec2 p = Geo.Lerp(a, b, (double)k / m);
                    long key = sxL.Count;
                    // The jitter is ±1e-5 per axis. It is keyed by site index, so the same input
                    // always yields the same sites. The second hash argument differs to keep x and
                    // y independent.
                    sxL.Add(p.X + (Geo.Hash01(key, 1) - 0.5) * 2e-5);
                    syL.Add(p.Y + (Geo.Hash01(key, 2) - 0.5) * 2e-5);
                    siteRingL.Add(ring);
                    // Arc position from the ring start. Step 3 uses it to tell boundary neighbours
                    // from sites facing each other.
                    startL.Add(s0 + L * k / m);
                }
                s0 += L;
            }
            totalL.Add(s0);
            ring++;
        }
        // A triangulation needs at least three sites.
        if (sxL.Count < 3) return new();

        var del = new Delaunay(sxL.ToArray(), syL.ToArray());
        if (del.TriangleCount == 0) return new();

        // ---- 2. Voronoi vertices = triangle circumcentres inside the area; nearby centres are merged.
        var grid = SegmentGrid.FromExPolygons(new[] { ex }, 0);   // only used for Inside()
        int nT = del.TriangleCount;
        var triNode = new int[nT];
        Array.Fill(triNode, -1);
        var nodePos = new List<Vec2>();
        var nodeR = new List<double>();
        var nodeMap = new Dictionary<(long, long), int>();
        for (int t = 0; t < nT; t++)
        {
            var (ox, oy, r2) = del.Circle(t);
            // Near-collinear triangles give non-finite centres.
            if (double.IsNaN(ox) || double.IsInfinity(ox)) continue;
            double half = Math.Sqrt(r2);
            // This coarse cut only skips very wide circles early. Step 4a applies the exact width
            // range.
            if (2 * half > maxWidth * 1.6) continue;
            Vec2 c = new(ox, oy);
            if (!grid.Inside(c)) continue;
            // Centres falling in the same 1e-4 cell share one node, which keeps the largest
            // radius.
            var key = ((long)Math.Round(ox / 1e-4), (long)Math.Round(oy / 1e-4));
            if (!nodeMap.TryGetValue(key, out int ni))
            {
                ni = nodePos.Count; nodeMap[key] = ni; nodePos.Add(c); nodeR.Add(half);
            }
            else nodeR[ni] = Math.Max(nodeR[ni], half);
            triNode[t] = ni;
        }
        int nN = nodePos.Count;
        if (nN < 2) return new();

        // ---- 3. Voronoi edges whose dual Delaunay edge joins two separate parts of the boundary.
        var adj = new List<int>[nN];
        for (int i = 0; i < nN; i++) adj[i] = new List<int>(3);
        var T = del.Triangles;
        var H = del.Halfedges;
        for (int e = 0; e < nT * 3; e++)
        {
            int f = H[e];
            // Each shared edge is handled once through its lower half-edge. A negative twin is
            // also skipped.
            if (f < e) continue;
            int ta = triNode[e / 3], tb = triNode[f / 3];
            // Two triangles merged into one node produce no edge.
            if (ta < 0 || tb < 0 || ta == tb) continue;
            int ea2 = T[e], eb2 = T[Delaunay.Next(e)];
            double d = Math.Sqrt(Sq(sxL[ea2] - sxL[eb2]) + Sq(syL[ea2] - syL[eb2]));
            // sites on different rings always face each other across the area
            bool separates;
            if (siteRingL[ea2] != siteRingL[eb2])
            {
                separates = true;
            }
            else
            {
                double perim = totalL[siteRingL[ea2]];
                // Shorter way round the ring: with perimeter 10 and positions 1 and 9, ds is 2.
                double ds = Math.Abs(startL[ea2] - startL[eb2]); ds = Math.Min(ds, perim - ds);
                // far apart along the ring compared with their straight distance
                separates = ds > 1.6 * d + 1e-9 && ds > 2.2 * step;
            }
            if (!separates) continue;
            if (!adj[ta].Contains(tb)) { adj[ta].Add(tb); adj[tb].Add(ta); }
        }

        // ---- 4a. drop nodes whose width lies outside [minWidth, maxWidth]
        var valid = new bool[nN];
        for (int i = 0; i < nN; i++)
            valid[i] = 2 * nodeR[i] >= minWidth * 0.999 && 2 * nodeR[i] <= maxWidth * 1.001 && adj[i].Count > 0;
        // Edges are removed on both sides, so degrees count only valid neighbours.
        for (int i = 0; i < nN; i++) if (!valid[i]) { foreach (int j in adj[i]) adj[j].Remove(i); adj[i].Clear(); }

        // ---- 4b. prune leaf chains that reach a junction (deg >= 3) within 2*R(junction)+step.
        //         Repeat: each pass can expose a new short leaf.
        for (int pass = 0; pass < 4; pass++)
        {
            bool any = false;
            for (int i = 0; i < nN; i++)
            {
                if (!valid[i] || adj[i].Count != 1) continue;
                var chain = new List<int> { i };
                int p = i, c = adj[i][0];
                double acc = Geo.Dist(nodePos[i], nodePos[c]);
                while (adj[c].Count == 2)
                {
                    int nx = adj[c][0] == p ? adj[c][1] : adj[c][0];
                    chain.Add(c);
                    acc += Geo.Dist(nodePos[c], nodePos[nx]);
                    p = c; c = nx;
                    if (c == i) break;               // looped back
                }
                // Only chains ending at a junction are pruned. A chain ending at another leaf is
                // an isolated piece and stays.
                if (adj[c].Count >= 3 && acc < 2 * nodeR[c] + step)
                {
                    foreach (int k in chain)
                    {
                        foreach (int j in adj[k]) adj[j].Remove(k);
                        adj[k].Clear(); valid[k] = false;
                    }
                    any = true;
                }
            }
            if (!any) break;
        }

        // ---- 5. walk polylines from every node of degree != 2, then the remaining closed loops.
        var used = new HashSet<(int, int)>();
        var output = new List<ThickPolyline>();
        void Walk(int start, int first)
        {
            var poly = new ThickPolyline { FreeStart = adj[start].Count == 1 };
            poly.P.Add(nodePos[start]); poly.W.Add(2 * nodeR[start]);
            int prev = start, cur = first;
            // Edges are keyed as unordered pairs, so each one is walked exactly once.
            used.Add((Math.Min(start, first), Math.Max(start, first)));
            while (true)
            {
                poly.P.Add(nodePos[cur]); poly.W.Add(2 * nodeR[cur]);
                // Stops at a junction, a leaf, or on returning to the start.
                if (adj[cur].Count != 2 || cur == start) { poly.FreeEnd = adj[cur].Count == 1; break; }
                int next = adj[cur][0] == prev ? adj[cur][1] : adj[cur][0];
                var key = (Math.Min(cur, next), Math.Max(cur, next));
                if (used.Contains(key)) break;
                used.Add(key);
                prev = cur; cur = next;
            }
            // Returning to a degree-2 start is a pure cycle. The repeated start point is dropped
            // and the line is marked closed.
            if (poly.P.Count >= 2 && cur == start && adj[start].Count == 2)
            {
                poly.P.RemoveAt(poly.P.Count - 1); poly.W.RemoveAt(poly.W.Count - 1);
                poly.Closed = true;
            }
            output.Add(poly);
        }
        for (int i = 0; i < nN; i++)
        {
            int cnt = adj[i].Count;
            if (cnt == 0 || cnt == 2) continue;
            foreach (int j in adj[i].ToArray())
            {
                if (used.Contains((Math.Min(i, j), Math.Max(i, j)))) continue;
                Walk(i, j);
            }
        }
        // Only edges not used by the open walks remain, so these walks are pure cycles.
        for (int i = 0; i < nN; i++) if (adj[i].Count == 2 && !used.Contains((Math.Min(i, adj[i][0]), Math.Max(i, adj[i][0])))) Walk(i, adj[i][0]);

        // ---- 6. clamp widths, simplify, drop near-zero-length pieces.
        var clean = new List<ThickPolyline>();
        foreach (var l in output)
        {
            if (l.P.Count < 2) continue;
            // Clamping comes before simplifying, so the width tolerance compares clamped values.
            // The width tolerance is at least 0.01; maxWidth 0.4 gives 0.02.
            for (int i = 0; i < l.W.Count; i++) l.W[i] = Math.Clamp(l.W[i], minWidth, maxWidth);
            var (pp, ww) = Geo.SimplifyThick(l.P, l.W, simplifyTol, Math.Max(0.01, 0.05 * maxWidth));
            l.P = pp; l.W = ww;
            if (l.Length() < 1e-3) continue;
            clean.Add(l);
        }
        return clean;
    }
    private static double Sq(double v) => v * v;
}
