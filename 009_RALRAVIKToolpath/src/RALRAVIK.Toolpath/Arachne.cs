using System.Collections;
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

// Arachne — variable-width perimeters by medial axis.
// The island is triangulated and every inner triangle's circumcentre becomes a medial-axis node carrying its local
// half-width. The thickness is distributed into beads, which are offset from the rings to form the wall lines; odd bead
// counts leave a centre bead that is chained along the medial axis. Thin walls and gaps are just narrow thicknesses,
// not special cases. Triangulation via Delaunay with hash-jittered boundary points (engine convention).
internal static class Arachne
{
    internal sealed class BeadParams
    {
        public double SpE, SpI, C;
        /// <summary>
        /// Total optimal width of n beads: one outer, two outer, or two outer plus (n−2) inner;
        /// zero for n ≤ 0. With SpE 0.4 and SpI 0.45, Opt(4) = 0.8 + 0.9 = 1.7.
        /// </summary>
        public double Opt(int n) => n switch { > 0 => n switch { 1 => SpE, 2 => 2*SpE, _ => 2*SpE + (n-2)*SpI }, _ => 0 };
        public double Split = 0.5, Add = 0.75;
        public int DistCount = 1;
        /// <summary>
        /// Thickness at which n beads give way to n+1. Odd n switches at the Split fraction of the
        /// gap to Opt(n+1), even n at Add. With SpE 0.4 and SpI 0.45, Transition(1) = 0.6 and
        /// Transition(2) = 0.8 + 0.75·0.45 = 1.1375.
        /// </summary>
        public double Transition(int n) => Opt(n) + ((n&1)==1 ? Split : Add) * (Opt(n+1) - Opt(n));
        public double MinFill, MinFeature, MinBead, Filter;
        public int N;
    }
    /// <summary>
    /// When Limited, S holds only one side's beads (bp.N of them) while N counts both sides; the
    /// middle is left to infill.
    /// </summary>
    internal sealed class Beading { public int N; public double[] S = Array.Empty<double>(); public bool Limited; public double T;
        public double Depth(int k, double c)
        {
            // The unlimited odd centre bead always sits at mid-thickness, whatever its width.
            if (!Limited && (N&1)==1 && k==N/2) return T/2;
            // Bead k's centre line lies half of (S[0]+c) in from the outline, then half of each
            // neighbouring pair further. With S = [0.4, 0.45] and c = 0.05: Depth(0) = 0.225 and
            // Depth(1) = 0.65.
            double d = 0.5 * (S[0] + c);
            for (int i = 1; i <= k; i++) d += 0.5 * (S[i-1] + S[i]);
            return d;
        }
        /// <summary>
        /// Beads per side, excluding any centre bead.
        /// </summary>
        public int SideBeads => Limited ? S.Length : N/2;
        public bool HasCentre => !Limited && (N&1)==1; }
    /// <summary>
    /// SrcR stays infinite for nodes no central source reaches.
    /// </summary>
    sealed class Node { public Vec2 C; public double R; public bool Central, Ambiguous, SrcAmbiguous; public double SrcR = double.PositiveInfinity; }

    // ---- beading strategy -------------------------------------------------------------------------
    // Distribute the island's local thickness T into the beads it hosts: the line count is the first one whose transition
    // thickness is not reached; the gap T − (n−1)·Sp_inner is spread over the `DistCount` beads nearest the centre line
    // (Cura's distribution), or over all inner beads when the remainder is pathological.
    public static Beading Compute(double T, BeadParams bp)
    {
        // C is taken off the thickness once here, and callers add it back to every bead width.
        var b = new Beading { T = T }; double avail = T - bp.C;
        // Below MinFeature, or with no walls requested, the result has N = 0 and an empty S.
        if (T < bp.MinFeature || bp.N <= 0) return b;
        double full = bp.Opt(2 * bp.N);
        // This is the same threshold AllThick tests: T ≥ C + Opt(2N) + MinFill.
        if (avail >= full + bp.MinFill) // room for all 2N walls
        {
            b.Limited = true; b.N = 2 * bp.N;
            b.S = new double[bp.N];
            for (int i = 0; i < bp.N; i++) b.S[i] = i == 0 ? bp.SpE : bp.SpI;
            return b;
        }
        // n never exceeds 2N.
        int n = 1; while (n < 2 * bp.N && avail >= bp.Transition(n)) ++n; // the cheapest line count this thickness hosts
        b.N = n; b.S = new double[n];
        // The lone bead is at least MinBead − C, so with C added back it reaches MinBead.
        if (n == 1) { b.S[0] = Math.Max(avail, bp.MinBead - bp.C); return b; }      // a lone wall as wide as the gap
        if (n == 2) { b.S[0] = b.S[1] = avail / 2; return b; }                      // two walls sharing it
        b.S[0] = b.S[n - 1] = bp.SpE;
        // rem is negative when the thickness falls short of the optimum; then the centre beads
        // shrink.
        int m = n - 2; double rem = avail - 2 * bp.SpE - m * bp.SpI;
        double mid = (n - 1) / 2.0;
        // Cura's distribution places the extra space over the middle-most walls (and their mirror images).
        var ranked = Enumerable.Range(1, m).OrderBy(k => Math.Abs(k - mid)).ThenBy(k => k).ToList();
        // Clamped to 1..m, even when DistCount is zero or too large.
        int cnt = Math.Min(Math.Max(1, bp.DistCount), m);
        var centre = ranked.Take(cnt).ToHashSet();
        // A copy is iterated because the set grows. Mirroring can double the set: for n = 4 and
        // DistCount 1, {1} becomes {1, 2} and each gets rem/2.
        foreach (int k in centre.ToList()) centre.Add(n - 1 - k);
        for (int k = 1; k < n - 1; k++) b.S[k] = bp.SpI + (centre.Contains(k) ? rem / centre.Count : 0);
        // In every branch below, the widths sum to avail.
        if (b.S.Skip(1).Take(m).Any(x => x < 0.25 * bp.SpI))
            for (int k = 1; k < n - 1; k++) b.S[k] = (avail - 2 * bp.SpE) / m; // degenerate remainder: uniform over the same span
        // Still too narrow: spread the thickness evenly over all beads.
        if (b.S[1] < 0.25 * bp.SpI) for (int k = 0; k < n; k++) b.S[k] = avail / n;
        return b;
    }

    // ---- all-thick test ---------------------------------------------------------------------------
    // True when the classic walls found gap-fill or thin-wall strokes, produced no outer loop, or produced fewer loops at
    // some inner depth than outer ones. Arachne then redoes the region.
    public static bool ClassicFoundThin(WallResult wr, int perimeters)
    {
        if (wr.ThinWalls.Count > 0 || wr.GapFill.Count > 0) return true;
        int outer = wr.Loops.Count(l => l.Depth == 0);
        if (outer == 0) return true;
        // Every depth below the perimeter count must have at least as many loops as depth 0.
        for (int d = 1; d < perimeters; d++) if (wr.Loops.Count(l => l.Depth == d) < outer) return true; // region didn't chew all outlines
        return false;
    }
    // Whether the region admits `bp.N` full walls: the island shrunk by half a 2N-wall set must keep all its holes, and
    // every point of the island's own outline must lie within reach of the shrunk outline.
    public static bool AllThick(ExPolygon island, WallParams p, BeadParams bp)
    {
        // Half of the thickness that makes Compute return a Limited beading.
        double half = 0.5 * (bp.C + bp.Opt(2 * bp.N) + bp.MinFill);
        var core = p.Ops.Offset([island], -half, Core.Polygons.JoinStyle.Miter);
        if (core.Count == 0) return false;
        if (core.Sum(e => e.Holes.Count) < island.Holes.Count) return false; // a hole closes up before the walls fit
        // The reach is widened by PerpMax (at least 1) so anisotropic metrics don't fail the test.
        var lines = SegmentGrid.FromExPolygons(core, 0); double accept = 1.5 * half * Math.Max(p.PerpMax, 1);
        foreach (var ring in Geo.Rings(island))
            foreach (var q in Geo.Densify(ring, Math.Max(half / 2, 0.25), true))
            { double e = lines.Nearest(q, accept, out _, out _); if (e > accept) return false; } // a wall point the shrunk outline doesn't cover
        return true;
    }

    public static WallResult Generate(ExPolygon island, WallParams p, BeadParams bp)
    {
        var r = new WallResult(); var ops = p.Ops; var metric = ops.M;
        // Without walls the whole island is fill.
        if (bp.N <= 0) { r.FillBoundary = new() { island }; return r; }
        // Boundary sample spacing: a quarter of the narrower width clamped to 0.04–0.12, then
        // divided by PerpMax. Widths 0.45 and 0.4 give 0.1.
        double step = Math.Clamp(Math.Min(p.ExtWidth, p.PerimWidth) / 4, 0.04, 0.12) / Math.Max(p.PerpMax, 1);
        // Triangulation points (hash-jittered boundary) and per-ring bookkeeping.
        var px = new List<double>(); var py = new List<double>(); var ringOf = new List<int>(); var arcOf = new List<double>();
        var rs = new List<int>(); var rn = new List<int>(); var ringLen = new List<double>(); var ringIsHole = new List<bool>();
        int nr = 0;
        foreach (var ring in Geo.Rings(island))
        {
            if (ring.Count < 3) continue;
            // The first ring kept counts as the outline; the rest are holes.
            rs.Add(px.Count); ringIsHole.Add(nr++ > 0);
            int n = ring.Count; double L = 0;
            for (int k = 0; k < n; k++)
            {
                // Zero-length edges add neither points nor arc length.
                var a = ring[k]; var d = ring[(k+1) % n] - a; double len = d.Length; if (len < 1e-9) continue;
                // The edge's end point is emitted by the following edge, so each vertex appears
                // once.
                int subs = Math.Max(1, (int)Math.Ceiling(len / step));
                for (int s = 0; s < subs; s++)
                {
                    var q = Geo.Lerp(a, ring[(k+1) % n], (double)s / subs);
                    // The jitter (Hash01 − 0.5)·2e-6 is keyed on the point index alone, so a given
                    // input always triangulates the same way. It keeps cocircular samples from
                    // tying in Delaunay.
                    long h = px.Count; px.Add(q.X + (Geo.Hash01(h, 1, 0) - 0.5) * 2e-6); py.Add(q.Y + (Geo.Hash01(h, 2, 0) - 0.5) * 2e-6);
                    // arcOf holds the unjittered arc position, used by bijective.
                    ringOf.Add(rs.Count - 1); arcOf.Add(L + len * s / subs);
                }
                L += len;
            }
            rn.Add(px.Count - rs[^1]); ringLen.Add(L);
        }
        // Fewer than 3 samples: no walls and no fill.
        int V = px.Count; if (V < 3) { r.FillBoundary = new(); return r; }
        Vec2 P(int i) => new(px[i], py[i]);
        // True when an edge crosses the island rather than running along its outline. Points on
        // different rings always qualify. Points on the same ring qualify only if the shorter arc
        // between them exceeds 1.6 times the chord and 2.2 steps.
        bool bijective(int a, int b)
        {
            if (ringOf[a] != ringOf[b]) return true;
            double arcD = Math.Abs(arcOf[a] - arcOf[b]); arcD = Math.Min(arcD, ringLen[ringOf[a]] - arcD);
            return arcD > 1.6 * Geo.Dist(P(a), P(b)) + 1e-9 && arcD > 2.2 * step;
        }
        double localPerp(Vec2 q, Vec2 tangent) => metric != null ? metric.Perp(q, tangent) : 1;

        var tri = new Delaunay(px.ToArray(), py.ToArray()); int T = tri.TriangleCount;
        var Ts = tri.Triangles; var H = tri.Halfedges;
        var grid = SegmentGrid.FromExPolygons(new[] { island }, 0);
        // Per-triangle circumcentre nodes, kept only where the triangle lies inside the island.
        var nodes = new Node[T]; double tcosM = Math.Cos((180 - 2 * p.TransitionAngle) * Math.PI / 180);
        for (int t = 0; t < T; ++t)
        {
            int a = Ts[3*t], b = Ts[3*t+1], c = Ts[3*t+2];
            var ctr = (P(a) + P(b) + P(c)) / 3;
            // The centroid is tested because the circumcentre itself may lie outside the triangle.
            if (!grid.Inside(ctr)) continue;
            // Skip degenerate triangles; rr is the squared radius.
            var (cx, cy, rr) = tri.Circle(t); if (double.IsNaN(cx) || double.IsInfinity(cx)) continue;
            var C = new Vec2(cx, cy); double R = Math.Sqrt(rr);
            // R is the bead's claim on its locus: the gap to the wall itself, not to the ring step (coarser rings must not
            // inflate narrow strands — point-shape endpoints are the same idea).
            foreach (int q in (int[])[a, b, c])
            {
              int ring = ringOf[q]; int i = q - rs[ring], n = rn[ring];
              int prv = rs[ring] + (i + n - 1) % n, nx = rs[ring] + (i + 1) % n;
              R = Math.Min(R, Math.Sqrt(Math.Min(Geo.PointSegDist2(C, P(prv), P(q), out _), Geo.PointSegDist2(C, P(q), P(nx), out _))));
            }
            var nd = new Node { C = C, R = R };
            // With no bijective edge ce stays 1, so the node is central only when tcosM reaches 1.
            double ce = 1;
            foreach (var (ea, eb) in new[] { (a, b), (b, c), (c, a) })
            {
                if (!bijective(ea, eb)) continue;
                var da = P(ea) - nd.C; var dbv = P(eb) - nd.C; double la = da.Length, lb = dbv.Length;
                if (la < 1e-12 || lb < 1e-12) continue;
                ce = Math.Min(ce, da.Dot(dbv) / (la * lb));
            }
            nd.Central = ce <= tcosM; nodes[t] = nd;
        }
        // Transition-region guard: a central node whose thickness sits within half the transition filter of
        // a bead-count transition is marked ambiguous.
        if (p.TransitionFilter > 0)
            for (int t = 0; t < T; ++t)
            {
                var nd = nodes[t]; if (nd is null || !nd.Central) continue;
                // Node thickness minus C, on the same scale as Compute's avail, so it compares
                // directly with Transition.
                double w = 2 * nd.R * localPerp(nd.C, new Vec2(1, 0)) - bp.C;
                for (int n = 1; n < 2 * bp.N; ++n)
                    if (Math.Abs(w - bp.Transition(n)) < p.TransitionFilter / 2) { nd.Ambiguous = true; break; }
            }
        // Node thickness: the width of the central nodes is transported along the medial axis by Dijkstra (ambiguous
        // sources start TransitionLength behind), and each connected region fed by ambiguous sources reports the average
        // width of its ambiguous central nodes.
        var dist = new double[T]; System.Array.Fill(dist, double.PositiveInfinity);
        var pq = new PriorityQueue<int, double>();
        for (int t = 0; t < T; ++t)
        {
            var nd = nodes[t]; if (nd is null || !nd.Central) continue;
            // Ambiguous sources start TransitionLength behind, so nearby unambiguous sources claim
            // a node first.
            double d0 = nd.Ambiguous ? p.TransitionLength : 0; nd.SrcR = nd.R; nd.SrcAmbiguous = nd.Ambiguous; dist[t] = d0; pq.Enqueue(t, d0);
        }
        while (pq.TryDequeue(out int cur, out double cd))
        {
            // Stale queue entries are skipped, since PriorityQueue has no decrease-key.
            if (cd > dist[cur]) continue;
            for (int e = 0; e < 3; ++e)
            {
                // A negative half-edge is a hull edge with no neighbour; o/3 is the neighbouring
                // triangle.
                int o = H[3*cur+e]; if (o < 0) continue;
                int nb = o / 3; var nn = nodes[nb]; if (nn is null) continue;
                double nd2 = cd + Geo.Dist(nodes[cur].C, nn.C);
                // The comparison is strict, so on equal distance the first settled source keeps
                // the node.
                if (nd2 < dist[nb]) { dist[nb] = nd2; nn.SrcR = nodes[cur].SrcR; nn.SrcAmbiguous = nodes[cur].SrcAmbiguous; pq.Enqueue(nb, nd2); }
            }
        }
        var vis = new bool[T];
        for (int t = 0; t < T; ++t)
        {
            if (vis[t]) continue;
            var nd = nodes[t]; if (nd is null || !nd.SrcAmbiguous) continue;
            // Flood the triangles whose width came from an ambiguous source; each triangle joins
            // at most one component.
            var comp = new List<int>(); var st = new Stack<int>(); st.Push(t); vis[t] = true;
            while (st.Count > 0)
            {
                int u = st.Pop(); comp.Add(u);
                for (int e = 0; e < 3; ++e) { int o = H[3*u+e]; if (o < 0) continue; int v = o / 3; if (vis[v]) continue; nd = nodes[v]; if (nd is null || !nd.SrcAmbiguous) continue; vis[v] = true; st.Push(v); }
            }
            var known = comp.Where(u => nodes[u].Central && nodes[u].Ambiguous).ToList();
            if (known.Count == 0) continue; // no ambiguous source in the component: keep the transported width
            double avg = known.Average(u => nodes[u].R);
            foreach (int u in comp) nodes[u].SrcR = avg;
        }
        // Perimeter chains: each ring edge v→next(v) is owned by the half-edge running along it.
        var nxt = new int[V];
        // nxt[v] is v's successor on its own ring, with wrap-around.
        for (int r2 = 0; r2 < rs.Count; ++r2) for (int i = 0; i < rn[r2]; ++i) nxt[rs[r2]+i] = rs[r2] + (i+1) % rn[r2];
        var ownerT = new int[V]; System.Array.Fill(ownerT, -1);
        // The half-edge from v whose triangle continues to nxt[v]. If several match, the last
        // wins; it stays −1 when the ring edge is missing from the triangulation.
        for (int e = 0; e < T*3; ++e) { int v = Ts[e]; if (Ts[Delaunay.Next(e)] == nxt[v]) ownerT[v] = e; }
        double C0 = bp.C;
        var open = new List<(List<Vec2> pts, List<double> ws, int depth)>();
        var walls = new List<(List<(Vec2 p, double w)> pts, int depth, bool closed, bool hole)>();
        var centre = new List<(List<Vec2> pts, List<double> ws)>();
        for (int r2 = 0; r2 < rs.Count; ++r2)
        {
            int o = rs[r2], n = rn[r2];
            if (n < 3) continue;
            var inx = new Vec2[n]; var outx = new Vec2[n]; var W = new Beading[n];
            var maxOut = new double[n]; var lenS = new double[n];
            for (int i = 0; i < n; ++i)
            {
                int v = o + i, v2 = o + (i+1) % n;
                var d = P(v2) - P(v); double len = d.Length; if (len < 1e-12) continue;
                var t = d / len; outx[i] = new Vec2(-t.Y, t.X); inx[i] = (P(v) + P(v2)) * 0.5;
                int owT = ownerT[v]; if (owT < 0) continue;
                var nd = nodes[owT / 3]; if (nd is null) continue;
                lenS[i] = localPerp((inx[i]), t);
                // How far the owning node lies along outx; beads are rejected beyond it so they
                // stop short of the medial axis.
                maxOut[i] = Math.Max(0, (nd.C - inx[i]).Dot(outx[i]));
                double ws = nd.SrcR;
                // An unreached edge gets a huge thickness, so it takes the full Limited set.
                // MaxValue/4 leaves headroom for T − C.
                W[i] = Compute(double.IsInfinity(ws) ? double.MaxValue / 4 : 2 * ws * lenS[i], bp);
            }
            // Edges with fewer beads than sideN mark bead k as missing there, which breaks that
            // line.
            int sideN = W.Where(b => b is not null).Select(b => b.SideBeads).DefaultIfEmpty(0).Max();
            for (int k = 0; k < sideN; ++k)
            {
                // Per-vertex emission with corner rounding: at a sharp vertex the outer bead adds an arc so the
                // offset path turns with the inner one, keeping the band's wall-gap structure round corners.
                var ch = new List<(Vec2 p, double w, bool ok)>();
                for (int i = 0; i < n; ++i)
                {
                    var Wi = W[i]; bool ok = Wi is not null && k < Wi.SideBeads;
                    double rel = 0, width = 0;
                    // The S index is clamped for widths beyond the stored side beads. The 1e-6
                    // margin keeps a bead from landing on the medial node.
                    if (ok) { rel = Wi.Depth(k, C0) / lenS[i]; width = Wi.S[Math.Min(k, Wi.S.Length-1)] + C0; ok = rel < maxOut[i] - 1e-6; }
                    int pv = (i + n - 1) % n;
                    // The arc is centred on the ring vertex with the bead's offset as radius. Its
                    // end points come from the two edges, so only interior steps are added.
                    if (ok && ch.Count > 0 && ch[^1].ok && W[pv] is not null && outx[pv].Cross(outx[i]) < -1e-3)
                    {
                        // Convex outer corner: round it with an arc between the two ring tangents (bounded to ~10°/step).
                        var Pp = P(o + i); double a1 = Math.Atan2(outx[pv].Y, outx[pv].X), a2 = Math.Atan2(outx[i].Y, outx[i].X) - a1;
                        while (a2 > Math.PI) a2 -= 2 * Math.PI; while (a2 < -Math.PI) a2 += 2 * Math.PI;
                        int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(a2) / (Math.PI/18)));
                        for (int s = 1; s < steps; ++s) { double ap = a1 + a2 * s / steps; ch.Add((Pp + new Vec2(Math.Cos(ap), Math.Sin(ap)) * rel, width, true)); }
                    }
                    // Missing beads stay as placeholders so the run scan below sees the break.
                    ch.Add((ok ? inx[i] + outx[i] * rel : default, width, ok));
                }
                int N = ch.Count; int brk = -1, runM = 0, runStart = -1;
                for (int i = 0; i < N; ++i) if (!ch[i].ok) { brk = i; break; }
                if (brk >= 0)
                {
                    // Find the longest circular run of valid points, scanning from just after the
                    // first break.
                    for (int ii = 1, run = 0, runS = -1; ii <= N; ++ii)
                    {
                        int j = (brk + ii) % N;
                        if (ch[j].ok) { if (run == 0) runS = j; run++; if (run > runM) { runM = run; runStart = runS; } } else run = 0;
                    }
                }
                // With no break, or no valid point at all, the chain keeps its order.
                int rot = runStart >= 0 ? (runStart + runM / 2) % N : 0; // start mid-run — any break is a pinch
                var rch = (rot > 0 ? ch.Skip(rot).Concat(ch.Take(rot)) : ch).ToList();
                // A long jump between adjacent survivors is a split (bead span collapsed): break the loop there.
                var segs = new List<List<(Vec2 p, double w)>>(); var segJoin = new List<HashSet<int>>();
                List<(Vec2 p, double w)>? cur = null; var prev = default(Vec2);
                // The jump tolerance scales with the step and the perimeter width.
                double jumpTol = Math.Max(4 * step, 0.5 * p.PerimWidth) + bp.SpI; bool wasPinched = false;
                foreach (var c in rch)
                {
                    if (!c.ok) { wasPinched = true; continue; }
                    if (cur != null && Geo.Dist(prev, c.p) > jumpTol) cur = null;
                    if (cur == null) { cur = new(); segs.Add(cur); segJoin.Add(new()); }
                    else if (wasPinched) segJoin[^1].Add(cur.Count); // connector between a pinch end and a rotated start
                    cur.Add((c.p, c.w)); wasPinched = false; prev = c.p;
                }
                // The last segment wraps onto the first: merge them and shift the head's join
                // indices by the tail length.
                if (segs.Count >= 2 && Geo.Dist(segs[^1][^1].p, segs[0][0].p) <= jumpTol)
                {
                    int tailJ = segs[^1].Count; var tailC = segJoin[^1]; // the straddling segment's own pinch-connector
                    if (!rch[0].ok || !rch[^1].ok) tailC.Add(tailJ);     // plus the rotation seam at its tail
                    foreach (var c in segJoin[0]) tailC.Add(tailJ + c);  // and anything the former head had
                    segs[^1].AddRange(segs[0]); segs.RemoveAt(0); segJoin.RemoveAt(0);
                }
                // join segment ends at the recorded pinch connectors
                for (int si = 0; si < segs.Count; ++si) segs[si] = Corners(segs[si], segJoin[si], jumpTol);
                // Only a single segment that closes within jumpTol and is longer than 3·jumpTol
                // becomes a loop.
                if (segs.Count == 1 && segs[0].Count >= 3 && Geo.Dist(segs[0][^1].p, segs[0][0].p) <= jumpTol && Geo.Length(segs[0].Select(x => x.p).ToList(), false) > 3 * jumpTol)
                { walls.Add((segs[0], k, true, ringIsHole[r2])); continue; } // closed + large enough to qualify for the seam check
                foreach (var seg in segs) walls.Add((seg, k, false, ringIsHole[r2]));
            }
        }
        // Medial axis: nodes whose bead count is odd host a centre bead; they are linked along bijective edges, short
        // spurs ending at junctions are pruned, and the remaining graph is chained into centre lines.
        var odd = new double[T];
        var oddDepth = new int[T];
        var adj = new Dictionary<int, List<int>>();
        var hasW = new bool[T];
        for (int t = 0; t < T; ++t)
        {
            var nd = nodes[t]; if (nd is null) continue;
            double ws = nd.SrcR; if (double.IsInfinity(ws)) continue;
            int v = Ts[3*t]; var tan = P(v)-nd.C; double ls = tan.Length > 1e-12 ? localPerp(nd.C, new Vec2(-tan.Y, tan.X)) : 1;
            var bdg = Compute(2*ws*ls, bp);
            if (!bdg.HasCentre) continue;
            // Store the centre bead's full width (S plus C) and its depth N/2.
            hasW[t] = true; odd[t] = bdg.S[bdg.N/2] + C0; oddDepth[t] = bdg.N/2;
        }
        for (int e = 0; e < T*3; ++e)
        {
            // Each interior edge is visited once; hull edges (−1) fall out here too.
            int o = H[e]; if (o < e) continue;
            int a = e/3, b = o/3;
            if (!hasW[a] || !hasW[b] || !bijective(Ts[e], Ts[Delaunay.Next(e)])) continue;
            (adj.TryGetValue(a, out var la) ? la : adj[a] = new()).Add(b);
            (adj.TryGetValue(b, out var lb) ? lb : adj[b] = new()).Add(a);
        }
        // Pruning passes are capped at 6; a pass that removes nothing ends early.
        for (int iter = 0; iter < 6; ++iter)
        {
            bool changed = false;
            foreach (var v in adj.Keys.ToList())
            {
                if (!adj.TryGetValue(v, out var adj_v) || adj_v.Count != 1) continue;
                var path = new List<int> { v }; int cur = v, nxtN = adj_v[0]; double pathLen = Geo.Dist(nodes[v].C, nodes[nxtN].C);
                do
                {
                    if (!adj.TryGetValue(nxtN, out var curNb) || curNb.Count != 2) break;
                    int other = curNb[0] == cur ? curNb[1] : curNb[0];
                    path.Add(nxtN); pathLen += Geo.Dist(nodes[nxtN].C, nodes[other].C); cur = nxtN; nxtN = other;
                }
                while (nxtN != v);
                // Drop a spur ending at a junction when it is shorter than the junction's bead width plus two steps.
                if (adj.TryGetValue(nxtN, out var jb) && jb.Count >= 3 && pathLen < odd[nxtN] + 2*step) { foreach (int u in path) { if (adj.TryGetValue(u, out var al)) foreach (var x in al) adj[x].Remove(u); adj.Remove(u); } changed = true;
                }
            }
            if (!changed) break;
        }
        var used = new HashSet<(int, int)>();
        // Chains start from ends and junctions first; a second pass picks up pure cycles. used
        // holds unordered node pairs.
        foreach (int v in adj.Keys) if (adj[v].Count != 2) foreach (int w in adj[v].ToList()) if (!used.Contains((Math.Min(v, w), Math.Max(v, w)))) ChainAxis(v, w);
        foreach (int v in adj.Keys) if (adj[v].Count == 2) { int w = adj[v][0]; if (!used.Contains((Math.Min(v, w), Math.Max(v, w)))) ChainAxis(v, w); }
        // The emitted centre lines form a band with their bead widths; wall points they already cover are dropped below.
        SegmentGrid? band = null; var bandW = new List<double>();
        if (centre.Count > 0)
        {
            var bsegs = new List<(Vec2 p, Vec2 q, int ring)>();
            // Each band segment is tagged with its own index, and its width is the mean of its end
            // widths.
            foreach (var (pts, wsL) in centre) { for (int i = 0; i + 1 < pts.Count; ++i) { bsegs.Add((pts[i], pts[i+1], bandW.Count)); bandW.Add(0.5 * (wsL[Math.Min(i, wsL.Count-1)] + wsL[Math.Min(i+1, wsL.Count-1)])); } }
            band = new SegmentGrid(bsegs, 0);
        }
        foreach (var (pts, depth, closed, hole) in walls)
        {
            var keep = new bool[pts.Count];
            for (int i = 0; i < pts.Count; ++i)
            {
                keep[i] = true;
                if (band is not null)
                {
                    double need = 0.5 * (pts[i].w + bp.SpI);
                    double d = band.Nearest(pts[i].p, need, out int ring, out _);
                    // Drop the point when nearer than a quarter of (wall width + band width − 2C).
                    // Widths 0.45 and 0.45 with C = 0.05 give 0.2.
                    if (ring >= 0 && d < 0.25 * (pts[i].w + bandW[band.Ring(ring)] - 2 * C0)) keep[i] = false;
                }
            }
            // Drop wall points covered by the neighbouring centre band; otherwise the wall bead
            // and the centre bead would double up.
            if (keep.All(x => x) && closed) AddLoop(r, pts.Select(x => x.p).ToList(), pts.Select(x => x.w).ToList(), depth, hole, p);
            else
            {
                var runs = new List<List<(Vec2 p, double w)>>(); List<(Vec2 p, double w)>? run = null;
                for (int i = 0; i < pts.Count; ++i) { if (!keep[i]) { run = null; } else { if (run is null) { run = new(); runs.Add(run); } run.Add(pts[i]); } }
                // For a closed wall kept at both ends, the last run wraps into the first.
                if (closed && runs.Count >= 2 && keep[0] && keep[^1]) { runs[^1].AddRange(runs[0]); runs.RemoveAt(0); }
                foreach (var run2 in runs) // short runs are dropped
                    if (run2.Count >= 2)
                        if (Geo.Length(run2.Select(x => x.p).ToList(), false) > 0.5 * p.PerimWidth) open.Add((run2.Select(x => x.p).ToList(), run2.Select(x => x.w).ToList(), depth));
            }
        }
        foreach (var o2 in open)
        {
            var pts = o2.pts; var wd = o2.ws; int dep = o2.depth;
            var sim = Geo.SimplifyThick(pts, wd, Math.Min(p.Resolution, 5e-3), 0.01);
            pts = sim.pts; wd = sim.ws;
            if (pts.Count >= 2) r.Beads.Add(new WallBead { Pts = pts, W = wd, Depth = dep });
        }
        // Fill boundary: the walls' inner edge (inset by half the outermost bead + the spacing to the next line).
        double rf = 0.5 * C0 + bp.SpE + (bp.N - 1) * bp.SpI; // distance from the outline to the fill boundary
        r.FillBoundary = ops.Offset2([island], -(rf + bp.MinFill / 2), bp.MinFill / 2);
        return r;

        void ChainAxis(int from, int first)
        {
            var ap = new List<Vec2> { nodes[from].C }; var aw = new List<double> { odd[from] };
            int cur = from, nxtN = first; bool closed = false;
            used.Add((Math.Min(from, first), Math.Max(from, first)));
            for (;;)
            {
                if (Geo.Dist(ap[^1], nodes[nxtN].C) > 1e-6) { ap.Add(nodes[nxtN].C); aw.Add(odd[nxtN]); }
                // A chain stops at any node not of degree 2, so junctions end up in every chain
                // touching them.
                if (!adj.TryGetValue(nxtN, out var nxl) || nxl.Count != 2) break;
                if (nxtN == from) { closed = true; break; }
                int other = nxl[0] == cur ? nxl[1] : nxl[0];
                var key = (Math.Min(nxtN, other), Math.Max(nxtN, other));
                if (used.Contains(key)) { if (other == from) closed = true; break; }
                used.Add(key);
                cur = nxtN; nxtN = other;
            }
            if (ap.Count < 2) return;
            int d0 = oddDepth[from];
            // A closed chain with fewer than 4 points is handled as open.
            if (closed && ap.Count >= 4)
            {
                if (Geo.Dist(ap[0], ap[^1]) < 1e-6) { ap.RemoveAt(ap.Count-1); aw.RemoveAt(aw.Count-1); }
                AddLoop(r, ap, aw, d0, false, p);
                // The band copy repeats the first point so the closing segment is covered too.
                centre.Add((new(ap) { ap[0] }, aw));
            }
            else if (Geo.Length(ap, false) > 0.5 * p.PerimWidth) { open.Add((ap, aw, d0)); centre.Add((ap, aw)); }
        }
    }

    static List<(Vec2 p, double w)> Corners(List<(Vec2 p, double w)> ch, HashSet<int> joins, double jump)
    {
        // Returns the same list when there is nothing to join or fewer than 4 points.
        if (joins.Count == 0 || ch.Count < 4) return ch;
        var o = new List<(Vec2 p, double w)>(ch.Count + joins.Count);
        for (int i = 0; i < ch.Count; i++)
        {
            // Join at the rotation seam and at pinch connectors: the incoming and outgoing
            // directions are intersected and the overshooting points on both sides are replaced by the corner.
            if (joins.Contains(i) && i >= 2 && i + 1 < ch.Count && o.Count >= 2)
            {
                // Directions are estimated over up to 6 points back and 5 points ahead.
                var a0 = o[Math.Max(0, o.Count - 6)].p; var a1 = o[^1].p; var b0 = ch[i].p; var b1 = ch[Math.Min(ch.Count - 1, i + 5)].p;
                var da = a1 - a0; var db = b1 - b0; double den = da.Cross(db);
                // Near-parallel directions have no usable intersection, so the points are kept as
                // they are.
                if (Math.Abs(den) > 1e-12 * da.Length * db.Length)
                {
                    double tt = (b0 - a0).Cross(db) / den;
                    var q = a0 + da * tt;
                    if (Geo.Dist(q, a1) < 2 * jump && Geo.Dist(q, b0) < 2 * jump) // corner is local: within twice the jump of both ends
                    {
                        var daN = da.Normalized(); var dbN = db.Normalized();
                        while (o.Count >= 2 && (o[^1].p - q).Dot(daN) > 1e-9) o.RemoveAt(o.Count - 1); // drop in-between shortcut points
                        int i2 = i; while (i2 + 1 < ch.Count && (q - ch[i2].p).Dot(dbN) > 1e-9) i2++;
                        o.Add((q, 0.5 * (o[^1].w + ch[i2].w))); i = i2;
                    }
                }
            }
            o.Add(ch[i]);
        }
        return o;
    }

    // Emit a finished wall loop: resample to manufacturable resolution (curves/simplify — geometry linear between vertices is
    // untouched) and drop only near-degenerate loops.
    static void AddLoop(WallResult r, List<Vec2> pts, List<double> ws, int depth, bool hole, WallParams p)
    {
        // The tolerance is tighter when a metric is present.
        var s = Geo.SimplifyThick(pts, ws, p.Ops.M != null ? Math.Min(p.Resolution, 2e-3) : Math.Min(p.Resolution, 5e-3), 0.01);
        pts = s.pts; ws = s.ws;
        if (pts.Count >= 2 && Geo.Dist(pts[0], pts[^1]) < 1e-9) { pts.RemoveAt(pts.Count - 1); ws.RemoveAt(ws.Count - 1); }
        if (pts.Count < 3) return;
        double mean = ws.Average(); double dev = ws.Max(x => Math.Abs(x - mean));
        // Per-point widths are kept only when some width deviates from the mean by more than 1%.
        r.Loops.Add(new WallLoop { Pts = pts, Depth = depth, IsHole = hole, Width = mean, W = dev > 0.01 * mean ? ws : null });
    }
}
