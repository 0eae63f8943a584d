using System;
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

using static Geo;

/// <summary>Emits one layer group's paths: support first, then the islands in
/// tour order. Every emitted path is tagged with its island, object and tool,
/// and travels and wipes are inserted between consecutive paths.</summary>
internal sealed class Emitter
{
    private readonly LayerGroup _g;
    private readonly bool _naive;
    // Cross-island route planner, built at most once per emitter.
    private VisibilityRouter? _obstacles;
    private bool _obstaclesBuilt;
    // The signed azimuth turning emitted so far: left turns positive. Tilted
    // sweeps alternate direction to keep it near zero.
    private double _net;
    // The active tool, carried across groups.
    private int _tool;
    private int _toolAtStart;
    // Every island of the group in Members → Island order.
    private readonly List<(ObjectJob Obj, LayerJob Layer, IslandWork Island)> _islands = new();
    private readonly Dictionary<int, VisibilityRouter?> _comb = new();
    private readonly Dictionary<int, SegmentGrid?> _sparseGrid = new();
    // The azimuth the machine was last committed to on a tilted layer.
    private double _az = double.NaN;
    // Azimuths memoised per ring, so each ring's azimuths are computed once.
    private readonly Dictionary<List<Vec2>, double[]> _azPts = new(ReferenceEqualityComparer.Instance);

    public Emitter(LayerGroup g, bool naive)
    {
        _g = g;
        _naive = naive;
    }

    public void Run(ref Vec2? pos)
    {
        double net = 0;
        int tool = 0;
        Run(ref pos, ref net, ref tool);
    }

    // Net-turn and tool state thread across groups.
    public void Run(ref Vec2? pos, ref double net, ref int tool)
    {
        _net = net;
        _tool = tool;
        _toolAtStart = tool;
        // net and tool are written back even if emission throws.
        try { RunCore(ref pos); }
        finally { net = _net; tool = _tool; }
    }

    private void RunCore(ref Vec2? pos)
    {
        foreach (var (o, L) in _g.Members)
            foreach (var iw in L.Islands)
                _islands.Add((o, L, iw));
        var seq = new List<Path2>();
        // Without a known position, the first island's first contour point is used, or the origin
        // for an empty group.
        var cur = pos ?? (_islands.Count > 0 ? _islands[0].Island.Island.Contour.Points[0] : Vec2.Zero);
        // A tilted group entered from a known position commits to that position's azimuth before
        // anything is ordered.
        if (pos != null && _g.Members.Count > 0 && _g.Members[0].Layer.Tilted && !_g.Members[0].Layer.CHold)
            TrackAz(_g.Members[0].Layer, cur);
        // Support before the model, ordered nearest-first across members.
        Ordering.EmitNearest(_g.Members.SelectMany(m => m.Layer.SupportChunks).ToList(), ref cur, seq);

        int N = _islands.Count;
        int[] order;
        if (_naive || N <= 1) order = Enumerable.Range(0, N).ToArray();
        else
        {
            // Tour sites are island bounding-box centres.
            order = Ordering.Tour(_islands.Select(t => t.Island.Bounds.Center).ToList(),
                cur, N > 400 ? 2 : 50);
        }
        foreach (var k in order)
        {
            // Tag the paths this island emitted with island, object and tool.
            int cy0 = seq.Count;
            var (o, L, iw) = _islands[k];
            EmitIsland(o, L, iw, ref cur, seq);
            for (int x = cy0; x < seq.Count; x++)
            {
                seq[x].Island = k;
                seq[x].Obj = o.PlateIndex;
                seq[x].Tool = MultiMaterial.ToolFor(o.S, iw, seq[x].Role);
            }
        }
        _tool = MultiMaterial.OrderByTool(seq, _tool);
        foreach (var (o, L) in _g.Members) o.PrevSeams = L.SeamsOut;
        _g.Paths = InsertTravels(seq);
        // Wipes and travels take the object and tool of the path that
        // follows them; wipes then take the tool of the path before them.
        int lastObj = -1;
        int lastTool = _tool;
        // Backward pass: each wipe and travel takes the object and tool of the next extruding
        // path. Trailing ones get the tool OrderByTool ended on, and Obj -1 if they had none.
        for (int i = _g.Paths.Count - 1; i >= 0; i--)
        {
            var p = _g.Paths[i];
            if (p.Role is PathRole.Wipe or PathRole.Travel)
            {
                if (p.Obj < 0) p.Obj = lastObj;
                p.Tool = lastTool;
                continue;
            }
            lastObj = p.Obj;
            lastTool = p.Tool;
        }
        int ob2 = -1;
        int t2 = _toolAtStart;
        // Forward pass: wipes are re-tagged with the tool of the previous extruding path, starting
        // from the tool active when the group began. The net effect is that a travel carries the
        // tool after it and a wipe the tool before it.
        for (int i = 0; i < _g.Paths.Count; i++)
        {
            var p = _g.Paths[i];
            if (p.Role == PathRole.Wipe) p.Tool = t2;
            // `is PathRole.Wipe or PathRole.Travel` is a single pattern, so this reads as Obj < 0
            // && (Wipe or Travel). A wipe or travel left without an object by the backward pass
            // (nothing extruded after it) takes the object of the last path before it. Any other
            // path updates that object.
            if (p.Obj < 0 && p.Role is PathRole.Wipe or PathRole.Travel) p.Obj = ob2;
            else ob2 = p.Obj;
            if (p.Role is not (PathRole.Wipe or PathRole.Travel)) t2 = p.Tool;
        }
        if (_g.Paths.Count > 0) pos = _g.Paths[^1].End;
    }

    /// <summary>Walls → thin walls → gap-fill → infill → ironing, each phase
    /// nearest-first. With infill-first (or an inner-first first layer) the
    /// infill leads and the walls print after it.</summary>
    private void EmitIsland(ObjectJob o, LayerJob L, IslandWork iw, ref Vec2 cur, List<Path2> seq)
    {
        var s = o.S;
        // A spiral layer's loop is emitted by the island that owns it.
        if (L.Spiral && L.SpiralIsland == iw.Index && L.SpiralLoop != null)
        {
            EmitSpiral(o, L, ref cur, seq);
        }
        // A spiral island still emits its remaining paths after the loop; only tilted layers leave
        // early.
        if (L.Tilted && !L.Spiral && !L.CHold)
        {
            EmitIslandTilted(o, L, iw, ref cur, seq);
            return;
        }
        bool infillFirst = s.InfillFirst || (L.First && s.FirstLayerInnerFirst);
        int rand0 = -1;
        // Deterministic per layer and island, scaled by the fill-chunk count to pick a start
        // chunk. It stays −1 when random start is off or there is no fill.
        if (iw.RandomStart && iw.FillChunks.Count > 0)
            rand0 = (int)(Geo.Hash01(L.Surface.Index, iw.Index, 5) * iw.FillChunks.Count);
        if (infillFirst) Ordering.EmitNearest(iw.FillChunks, ref cur, seq, rand0);
        EmitWalls(o, L, iw, ref cur, seq);
        Ordering.EmitNearest(iw.ThinChunks, ref cur, seq);
        Ordering.EmitNearest(iw.GapChunks, ref cur, seq);
        if (!infillFirst) Ordering.EmitNearest(iw.FillChunks, ref cur, seq, rand0);
        Ordering.EmitNearest(iw.IroningChunks, ref cur, seq);
    }

    // --- Tilt move ordering: azimuth helpers ---

    private static double Az(LayerJob L, Vec2 p)
    {
        var nA = L.Surface.NozzleAxis(p);
        // The azimuth is NaN when the nozzle axis is within 0.001 of vertical in the horizontal
        // plane.
        return System.Math.Sqrt(nA.X * nA.X + nA.Y * nA.Y) < 0.001 ? double.NaN : System.Math.Atan2(nA.Y, nA.X);
    }

    private static double Wrap(double a)
    {
        // C# % keeps the dividend's sign, so both folds are needed. The result lies in [−π, π],
        // e.g. Wrap(3π/2) = −π/2.
        a %= 2 * System.Math.PI;
        if (a > System.Math.PI) a -= 2 * System.Math.PI;
        if (a < -System.Math.PI) a += 2 * System.Math.PI;
        return a;
    }

    /// <summary>
    /// Even surface indices sweep +1 and odd ones −1, so layers alternate.
    /// </summary>
    private static int SweepDir(LayerJob L) => (L.Surface.Index & 1) == 0 ? +1 : -1;

    private static double AzWinding(LayerJob L, List<Vec2> ring)
    {
        // Closed ring measure: sum of vertex-to-vertex wrapped deltas; the
        // sign carries the direction.
        double total = 0; double prev = double.NaN;
        int n = ring.Count;
        // Runs one past the end to include the closing edge. NaN vertices are skipped, and the
        // delta spans across them. A ring circling the axis totals about ±2π.
        for (int i = 0; i <= n; i++)
        {
            double a = Az(L, ring[i % n]);
            if (double.IsNaN(a)) continue;
            if (!double.IsNaN(prev)) total += Wrap(a - prev);
            prev = a;
        }
        return total;
    }

    /// <summary>
    /// Entry point of a closed ring. Without an azimuth commitment: the vertex
    /// nearest to `cur`. Otherwise the nearest point where an edge's azimuth
    /// crosses the committed azimuth (snapped to a vertex when within 1 µm),
    /// falling back to the vertex minimising 20·azimuth deviation +
    /// 0.05·distance.
    /// </summary>
    private (int fromVertex, double t, Vec2 point) AzEntry(LayerJob L, List<Vec2> pts, Vec2 cur)
    {
        int n = pts.Count;
        if (double.IsNaN(_az))                        // no azimuth commitment yet
        {
            int idx = 0; double bd = double.MaxValue;
            for (int i = 0; i < n; i++) { double d = Geo.Dist2(cur, pts[i]); if (d < bd) { bd = d; idx = i; } }
            return (idx, 0, pts[idx]);
        }
        var az = AzOfPts(L, pts);
        int split = -1;
        double tSp = 0, bestCost = double.MaxValue;
        Vec2 spPt = default;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double a0 = az[i], a1 = az[j];
            if (double.IsNaN(a0) || double.IsNaN(a1)) continue;
            double p0 = Wrap(a0 - _az), d = Wrap(a1 - a0);
            if (System.Math.Abs(d) < 1e-12 || System.Math.Abs(d) > System.Math.PI / 2) continue; // flat / >90°
            // Linear estimate of where the edge's azimuth reaches _az. Edges with no azimuth
            // change, or more than 90° of it, are skipped and never interpolated.
            double t = -p0 / d;                        // p(t) = p0 + d*t = 0
            if (t < 0 || t >= 1) continue;             // no crossing on this edge
            // Vertex azimuths only give a linear estimate: refine on the real field.
            for (int it = 0; t > 0 && it < 2; it++)
            {
                double ar = Az(L, Geo.Lerp(pts[i], pts[j], t));
                if (double.IsNaN(ar)) break;
                double pr = Wrap(ar - _az);
                t = System.Math.Clamp(t - pr / d, 0, 0.999999999);
            }
            Vec2 pt = Geo.Lerp(pts[i], pts[j], t);
            double geo = Geo.Dist(cur, pt);
            if (geo >= bestCost) continue;
            bestCost = geo;
            split = i; tSp = t; spPt = pt;
        }
        if (split >= 0)
        {
            // Entries within 0.001 of either end of the edge snap to that vertex, so no
            // near-zero-length edge is spliced in.
            if (tSp * Geo.Dist(pts[split], pts[(split + 1) % n]) < .001) return (split, 0, pts[split]);
            if ((1 - tSp) * Geo.Dist(pts[split], pts[(split + 1) % n]) < .001) return ((split + 1) % n, 0, pts[(split + 1) % n]);
            return (split, tSp, spPt);
        }
        int bi = 0; double best = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            // Fallback cost: 20 per radian of azimuth deviation plus 0.05 per unit of distance. A
            // NaN azimuth counts as π. Example: 0.1 rad off at distance 10 costs 2 + 0.5 = 2.5.
            double daz = (double.IsNaN(az[i]) ? System.Math.PI : System.Math.Abs(Wrap(az[i] - _az))) * 20 + 0.05 * Geo.Dist(cur, pts[i]);
            if (daz < best) { best = daz; bi = i; }
        }
        return (bi, 0, pts[bi]);
    }

    /// <summary>Splice a new vertex into a wall ring, interpolating the
    /// per-edge width alongside the position; returns the new vertex index.</summary>
    private static int InsertVertex(WallLoop wl, int i, Vec2 p)
    {
        int n = wl.Pts.Count;
        // Sizes are compared against the count before the point is inserted. Widths and edge bins
        // are only kept in step when they were already one per vertex.
        if (wl.W is { Count: var wn } && wn == n) wl.W.Insert(i + 1, 0.5 * (wl.W[i] + wl.W[(i + 1) % n]));
        wl.Pts.Insert(i + 1, p);
        // The new vertex's edge keeps the overhang bin of the edge it splits, so both halves print
        // the same way.
        if (wl.EdgeBin is { Length: var bn } && bn == n) { var L = new List<int>(wl.EdgeBin); L.Insert(i + 1, wl.EdgeBin[i]); wl.EdgeBin = L.ToArray(); }
        // The new vertex gets angle π. ScarfApplies scores that as 180 − 180 = 0, so the vertex
        // never counts as a sharp corner.
        if (wl.Angles is { Length: var an } && an == n) { var L = new List<double>(wl.Angles); L.Insert(i + 1, System.Math.PI); wl.Angles = L.ToArray(); }
        // Keeps SeamIndex on the same vertex after the shift.
        if (wl.SeamIndex > i) wl.SeamIndex++;
        return i + 1;
    }

    private void TrackAz(LayerJob L, Vec2 p)
    {
        double a = Az(L, p);
        if (!double.IsNaN(a)) _az = a;
    }

    private double[] AzOfPts(LayerJob L, List<Vec2> pts)
    {
        // Keyed by list reference. The length check rebuilds the cache after InsertVertex has
        // grown the same list in place.
        if (_azPts.TryGetValue(pts, out var cached) && cached.Length == pts.Count) return cached;
        var az = new double[pts.Count];
        for (int i = 0; i < az.Length; i++) az[i] = Az(L, pts[i]);
        _azPts[pts] = az;
        return az;
    }

    /// <summary>Tilted-layer island emission: each phase is emitted as an
    /// azimuth sweep whose direction counteracts the net turn accumulated so
    /// far, and the phase's turning is added to that total.</summary>
    private void EmitIslandTilted(ObjectJob o, LayerJob L, IslandWork iw, ref Vec2 cur, List<Path2> seq)
    {
        bool infillFirst = o.S.InfillFirst || (L.First && o.S.FirstLayerInnerFirst);
        if (double.IsNaN(_az)) TrackAz(L, cur);
        var walls = BuildWallGrid(iw);
        var at = cur;
        // Sweeps works on the copy `at` because a ref parameter cannot be used inside a lambda or
        // local function. The pass sweeps against the sign of the accumulated turn. Within ±1e-6
        // it falls back to the layer's alternating direction. Every new path with at least two
        // points then adds its AzTurn to _net.
        void Sweeps(Action<int> emit)
        {
            int b = seq.Count; emit(_net > 1e-6 ? -1 : _net < -1e-6 ? 1 : SweepDir(L));
            for (int i = b; i < seq.Count; i++) if (seq[i].Pts.Count >= 2) _net += AzTurn(L, seq[i]);
        }
        if (infillFirst) Sweeps(d => EmitSweep(L, iw.FillChunks, ref at, seq, d, walls));
        Sweeps(d => EmitWallsTilted(o, L, iw, ref at, seq, d));
        Sweeps(d => EmitSweep(L, iw.ThinChunks, ref at, seq, d, walls));
        Sweeps(d => EmitSweep(L, iw.GapChunks, ref at, seq, d, walls));
        if (!infillFirst) Sweeps(d => EmitSweep(L, iw.FillChunks, ref at, seq, d, walls));
        Sweeps(d => EmitSweep(L, iw.IroningChunks, ref at, seq, d, walls));
        cur = at;
    }

    /// <summary>
    /// Signed azimuth turn along a path: the sum of wrapped vertex-to-vertex
    /// deltas, closing back to the start for a closed path.
    /// </summary>
    private static double AzTurn(LayerJob L, Path2 p)
    {
        double total = 0; double prev = double.NaN;
        // A closed path adds its closing edge back to the first vertex.
        int n = p.Pts.Count, last = p.Closed ? n + 1 : n;
        for (int i = 0; i < last; i++)
        {
            double a = Az(L, p.Pts[i % n]);
            if (double.IsNaN(a)) continue;
            if (!double.IsNaN(prev)) total += Wrap(a - prev);
            prev = a;
        }
        return total;
    }

    /// <summary>
    /// Perimeters on a tilted layer: with "auto" wall direction every ring
    /// that winds in azimuth is turned to the pass's sweep direction; groups
    /// and rings are then taken nearest-first, each ring entered at its
    /// azimuth crossing (splitting the edge there when needed).
    /// </summary>
    private void EmitWallsTilted(ObjectJob o, LayerJob L, IslandWork iw, ref Vec2 cur, List<Path2> seq, int passDir = 0)
    {
        var s = o.S;
        var loops = iw.Loops;
        if (loops.Count == 0) return;
        int swp = passDir != 0 ? passDir : SweepDir(L);   // the pass's shared azimuth sweep direction
        if (s.WallDirection == "auto")                    // orient each ring to the shared sweep direction
            foreach (var l in loops)
            {
                double ang = AzWinding(L, l.Pts);
                // Only rings that wind around the nozzle axis (more than π of total turn) are
                // reoriented. Other rings keep their direction.
                if (Math.Abs(ang) > Math.PI && Math.Sign(ang) != swp) PathGen.ReverseLoop(l);
            }
        // No azimuth yet: take it from the seam of the first outer ring.
        if (double.IsNaN(_az))
        {
            var first = loops.FirstOrDefault(l => l.Depth == 0) ?? loops[0];
            // Only seeds _az from the seam's azimuth; SeamIndex is not set here. Nearest mode is
            // replaced by Rear. Choose can replace the edge bins, so they are stored back.
            var fctx = new Seams.Context { Mode = s.Seam == SeamMode.Nearest ? SeamMode.Rear : s.Seam,
                Pref = s.Corner, Nozzle = s.Nozzle, Previous = o.PrevSeams,
                Surface = L.Surface, Layer = L.Surface.Index, LoopId = iw.Index };
            var fb = first.EdgeBin;
            int fsi = Seams.Choose(first.Pts, ref fb, first.MaterialLeft, fctx);
            first.EdgeBin = fb;
            TrackAz(L, first.Pts[fsi]);
        }
        // Loops with no group (Group < 0) each get a singleton key above 100000. Real group ids
        // must stay below that.
        var byGroup = loops.Select((l, i) => (l, i)).GroupBy(t => t.l.Group >= 0 ? t.l.Group : 100000 + t.i)
            .Select(g => g.Select(t => t.l).ToList()).ToList();
        List<int> DepthOrder(List<WallLoop> gl) {
            // Depths {0,1,2,3} give 0,1,2,3 for OuterInner, 1,0,2,3 for InnerOuterInner, and
            // 3,2,1,0 otherwise.
            var ds = gl.Select(l => l.Depth).Distinct().OrderBy(d => d).ToList();
            switch (s.Order)
            {
                case WallOrder.OuterInner: return ds;
                case WallOrder.InnerOuterInner:
                    if (ds.Contains(1) && ds.Contains(0)) return new List<int> { 1, 0 }.Concat(ds.Where(d => d >= 2)).ToList();
                    return ds;
                default: ds.Reverse(); return ds;
            }
        }
        var active = new List<List<WallLoop>>(byGroup);
        while (active.Count > 0)                              // nearest-first across groups
        {
            int gi = 0; double bd = double.MaxValue;
            for (int i = 0; i < active.Count; i++)
            {
                // AzEntry depends on _az, which moves after every ring, so entry points are
                // recomputed on each pick.
                int firstDepth = DepthOrder(active[i])[0];
                foreach (var l in active[i].Where(l => l.Depth == firstDepth))
                { double d = Geo.Dist(cur, AzEntry(L, l.Pts, cur).point); if (d < bd) { bd = d; gi = i; } }
            }
            var gl = active[gi]; active.RemoveAt(gi);
            foreach (int depth in DepthOrder(gl))
            {
                var ring = gl.Where(l => l.Depth == depth).ToList();
                while (ring.Count > 0)
                {
                    int qi = 0; double bestD = double.MaxValue;
                    for (int j = 0; j < ring.Count; j++)
                    {
                        double d = Geo.Dist(cur, AzEntry(L, ring[j].Pts, cur).point);
                        if (d < bestD) { bestD = d; qi = j; }
                    }
                    var wl = ring[qi]; ring.RemoveAt(qi);
                    var (ins, frac, point) = AzEntry(L, wl.Pts, cur);
                    // The seam is always a vertex, so a fractional entry is first spliced into the
                    // ring.
                    int seam = frac > 0 ? InsertVertex(wl, ins, point) : ins;  // edges split at their crossing
                    var paths = LoopPaths(wl, seam, s, !L.First && !L.Spiral);
                    if (paths.Count == 0) continue;
                    seq.AddRange(paths);
                    cur = paths[^1].End;
                    TrackAz(L, cur);
                    if (wl.Depth == 0) L.SeamsOut.Add(wl.Pts[seam]);   // outer walls record the layer's seams
                }
            }
        }
    }

    // --- Sweep-ordered fill ---

    /// <summary>Circular mean azimuth of a chunk, or NaN when its azimuth is
    /// undefined end to end.</summary>
    private static double MeanAz(LayerJob L, PathChunk pc)
    {
        double sx = 0, sy = 0; int n = 0;
        foreach (var p in pc.Paths)
        {
            // Samples about 24 points per path, e.g. 100 points gives step 4 and 25 samples.
            int step = Math.Max(1, p.Pts.Count / 24);
            for (int i = 0; i < p.Pts.Count; i += step)
            {
                double a = Az(L, p.Pts[i]);
                if (double.IsNaN(a)) continue;
                sx += Math.Cos(a); sy += Math.Sin(a); n++;
            }
        }
        // NaN also when opposing azimuths cancel.
        return n == 0 || sx * sx + sy * sy < 1e-18 ? double.NaN : Math.Atan2(sy, sx);
    }

    /// <summary>Full wall outline for join checks: island contour + loop rings.</summary>
    private static SegmentGrid BuildWallGrid(IslandWork iw)
    {
        var rings = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vec2>>(Geo.Rings(iw.Island));
        foreach (var l in iw.Loops) rings.Add(l.Pts);
        return SegmentGrid.FromRings(rings);
    }

    /// <summary>
    /// Sweep-ordered chunks on a tilted layer: closed rings are taken nearest-
    /// first, entered at their azimuth crossing and, where they wind in
    /// azimuth, opened and chained onto the previous open ring when the link
    /// is short and crosses no wall. Open path chunks follow in order of
    /// their mean azimuth along the sweep; everything else is nearest-first.
    /// </summary>
    private void EmitSweep(LayerJob L, List<Chunk> chunks, ref Vec2 cur, List<Path2> seq, int dir = 0, SegmentGrid? walls = null)
    {
        if (chunks.Count == 0) return;
        if (dir == 0) dir = SweepDir(L);
        Path2? open = null;
        var rings = new List<LoopChunk>();
        var paths = new List<PathChunk>();
        var rest = new List<Chunk>();
        foreach (var ch in chunks) switch (ch) { case LoopChunk lc: rings.Add(lc); break; case PathChunk pc: paths.Add(pc); break; default: rest.Add(ch); break; }
        var rb = rings.Select(l => Geo.Bounds(l.Loop.Pts)).ToList();
        double BoxDist(Box2 b, Vec2 q)
        {
            double dx = Math.Max(0, Math.Max(b.MinX - q.X, q.X - b.MaxX));
            double dy = Math.Max(0, Math.Max(b.MinY - q.Y, q.Y - b.MaxY));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        while (rings.Count > 0)
        {
            int bi = 0; double best = double.MaxValue; (int ins, double t, Vec2 point) bInfo = default;
            for (int i = 0; i < rings.Count; i++)
            {
                // The box distance is a lower bound on the distance to any entry point of the
                // ring. Rings whose box is already farther than the best found skip the AzEntry
                // computation.
                if (BoxDist(rb[i], cur) >= best) continue;
                var info = AzEntry(L, rings[i].Loop.Pts, cur);
                double d = Geo.Dist(cur, info.point);
                if (d < best) { best = d; bi = i; bInfo = info; }
            }
            var chosen = rings[bi].Loop;
            // Swap-remove keeps `rings` and `rb` index-aligned. Their order carries no meaning.
            rings[bi] = rings[^1]; rings.RemoveAt(rings.Count - 1);
            rb[bi] = rb[^1]; rb.RemoveAt(rb.Count - 1);
            var p = EnterLoop(chosen, bInfo.ins, bInfo.t, bInfo.point);
            double turn = AzWinding(L, p.Pts);
            if (Math.Abs(turn) > Math.PI && Math.Sign(turn) != dir) ReverseClosed(p);
            if (open != null && seq.Count > 0 && ReferenceEquals(seq[^1], open) && open.Role == p.Role
                && Math.Abs(turn) > Math.PI
                && Joinable(open.Pts[^1], p.Start, p.Width, walls))
            {
                AppendRing(open, p); cur = open.Pts[^1];
                TrackAz(L, cur);
                continue;
            }
            // A winding ring is opened so later rings can chain onto it. A non-winding ring ends
            // the chain.
            if (Math.Abs(turn) > Math.PI) { p = OpenRing(p); open = p; } else open = null;
            seq.Add(p);
            cur = p.End;
            TrackAz(L, cur);
        }
        if (paths.Count > 0)                                   // open paths sorted by azimuth along the sweep
        {
            var dirs = new List<Chunk>();
            var placed = new List<(PathChunk c, double d)>();
            double curAz = _az;
            foreach (var c in paths)
            {
                double a = MeanAz(L, c);
                if (double.IsNaN(a) || double.IsNaN(curAz)) { dirs.Add(c); continue; }
                // Angular distance from the current azimuth, measured in the sweep direction and
                // folded into [0, 2π). Anything above 350° becomes slightly negative. Example: dir
                // = +1, curAz = 0, a = −5° gives 355°, which becomes −5° and sorts before a chunk
                // at +1°.
                double d = ((dir * (a - curAz)) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (d > 35 * Math.PI / 18) d -= 2 * Math.PI;             // up to 10° behind sorts first
                placed.Add((c, d));
            }
            Ordering.EmitNearest(dirs, ref cur, seq);                // chunks without an azimuth
            foreach (var (c, _) in placed.OrderBy(t => t.d))
            {
                int fromEnd = 0;
                // Open chunks: enter at the end closer in azimuth and position.
                if (c.Reversible && c.Paths is [.., { Closed: false }])
                {
                    var here = cur;
                    // Local copy `here` exists because `cur` is a ref parameter and cannot be
                    // captured. Cost is 20 per radian off the committed azimuth plus 0.25 per unit
                    // of distance. A NaN azimuth adds no azimuth cost.
                    double Cost(Vec2 q)
                    {
                        double a = Az(L, q);
                        return (double.IsNaN(a) || double.IsNaN(_az) ? 0 : Math.Abs(Wrap(a - _az))) * 20
                            + .25d * Geo.Dist(here, q);
                    }
                    if (Cost(c.Paths[^1].End) < Cost(c.Paths[0].Start)) fromEnd = 1;
                }
                var ps = c.Emit(fromEnd);
                if (ps.Count == 0) continue;
                seq.AddRange(ps);
                cur = ps[^1].End;
                TrackAz(L, cur);
            }
        }
        Ordering.EmitNearest(rest, ref cur, seq);                // non-sweepable chunks keep nearest ordering
    }

    private static Path2 OpenRing(Path2 p)
    {
        var q = p.CloneShallow();
        // The first point is repeated at the end, so the opened ring still prints its closing
        // edge. New lists leave the source chunk's ring untouched.
        q.Pts = new List<Vec2>(p.Pts) { p.Pts[0] };
        if (p.W != null) q.W = new List<double>(p.W) { p.W[0] };
        q.Closed = false;
        return q;
    }

    /// <summary>A ring may join the open path when it starts close by and the
    /// link crosses no wall.</summary>
    private static bool Joinable(Vec2 a, Vec2 b, double width, SegmentGrid? walls)
    {
        // The link limit is max(6·width, 3): width 0.45 gives 3, width 0.6 gives 3.6.
        if (Geo.Dist(a, b) > Math.Max(6 * width, 3)) return false;
        return walls == null || !walls.Intersects(a, b);
    }

    private static void AppendRing(Path2 into, Path2 ring)
    {
        int fromV = into.Pts.Count;
        into.Pts.AddRange(ring.Pts);
        into.Pts.Add(ring.Pts[0]);
        if (into.W != null || ring.W != null)
        {
            // Keeps W at one width per point. If `into` had no widths, its existing points get its
            // uniform Width. The ring's contribution includes the repeated closing point.
            var w = into.W ?? Enumerable.Repeat(into.Width, fromV).ToList();
            if (ring.W != null) { w.AddRange(ring.W); w.Add(ring.W[0]); } else w.AddRange(Enumerable.Repeat(ring.Width, ring.Pts.Count + 1));
            into.W = w;
        }
    }

    private static Path2 EnterLoop(Path2 ring, int i, double t, Vec2 p)
    {
        int n = ring.Pts.Count;
        var np = ring.CloneShallow();
        bool hasW = ring.W != null && ring.W.Count == n;
        var pl = new List<Vec2>(n + 1);
        var wl = hasW ? new List<double>(n + 1) : null;
        // With a fractional entry the split point leads, followed by all n vertices starting after
        // edge i, giving n+1 points. The width at the split is interpolated along the edge. Widths
        // are dropped when they are not one per vertex.
        int start = t > 0 ? (i + 1) % n : i;     // fractional entry → start at the split point
        if (t > 0) { pl.Add(p); if (wl != null) wl.Add(ring.W![i] + t * (ring.W[(i + 1) % n] - ring.W[i])); }
        for (int k = 0; k < n; k++) { pl.Add(ring.Pts[(start + k) % n]); if (wl != null) wl.Add(ring.W![(start + k) % n]); }
        np.Pts = pl; np.W = wl; np.Closed = true;
        return np;
    }

    private static void ReverseClosed(Path2 p)
    {
        // The first vertex stays first, so the ring still starts at its chosen entry: [A,B,C,D]
        // becomes [A,D,C,B].
        var np = new List<Vec2>(p.Pts.Count) { p.Pts[0] };
        for (int i = p.Pts.Count - 1; i >= 1; i--) np.Add(p.Pts[i]);
        p.Pts = np;
        if (p.W != null)
        {
            var wl = new List<double>(p.W.Count) { p.W[0] };
            for (int i = p.W.Count - 1; i >= 1; i--) wl.Add(p.W[i]);
            p.W = wl;
        }
    }

    // --- Walls ---

    /// <summary>
    /// Perimeters on a flat layer. Unless the seam mode is Nearest, every
    /// outer wall chooses its seam up front and the inner walls take the
    /// point nearest to their group's outer seam (optionally staggered).
    /// Groups and rings then print nearest-first in the configured depth order.
    /// </summary>
    private void EmitWalls(ObjectJob o, LayerJob L, IslandWork iw, ref Vec2 cur, List<Path2> seq)
    {
        var s = o.S;
        var loops = iw.Loops;
        if (loops.Count == 0) return;
        bool nearest = s.Seam == SeamMode.Nearest;
        var outerSeams = new Dictionary<int, Vec2>();
        for (int k = 0; k < loops.Count; k++)
        {
            var l = loops[k];
            if (l.Depth != 0 || nearest) continue;
            var ctx = new Seams.Context { Mode = s.Seam, Pref = s.Corner, Nozzle = s.Nozzle,
                Previous = o.PrevSeams, Surface = L.Surface, Layer = L.Surface.Index, LoopId = iw.Index * 1000 + k,
                User = s.SeamUser, Enforced = L.SeamPaint.Enforced, Blocked = L.SeamPaint.Blocked,
                Reach = System.Math.Max(l.Width, s.Nozzle) };
            var eb = l.EdgeBin;
            // Choose may change the vertex list, so the old points are kept to remap the widths.
            // Corner angles are recomputed when their count no longer matches.
            var pw = l.W is not null ? new List<Vec2>(l.Pts) : null;
            int si = Seams.Choose(l.Pts, ref eb, l.MaterialLeft, ctx);
            l.EdgeBin = eb;
            if (pw != null && l.W.Count != l.Pts.Count) l.W = WidthMap.Remap(pw, l.W, l.Pts);
            if (l.Angles != null && l.Angles.Length != l.Pts.Count)
                l.Angles = Seams.CornerAngles(l.Pts, l.MaterialLeft, System.Math.Max(s.Nozzle * 1.5, .3));
            l.SeamIndex = si;
            outerSeams[k] = l.Pts[si];
            L.SeamsOut.Add(l.Pts[si]);   // next layer aligns with the outer walls
        }
        if (!nearest)                                            // inner walls follow the outer seam
        {
            foreach (var l in loops)
            {
                if (l.Depth == 0) continue;
                // Inner loops look up outerSeams by their Group, which is keyed by the outer
                // loop's index in `loops`. A group id therefore has to be the loop index of its
                // outer wall. Without a match, the first vertex is the target.
                var outer = l.Group >= 0 && outerSeams.TryGetValue(l.Group, out var p) ? p : l.Pts[0];
                var eb = l.EdgeBin;
                var pw = l.W is not null ? new List<Vec2>(l.Pts) : null;
                // Staggering grows with depth. Example: depth 2 with a 0.4 nozzle asks for 1.6
                // clearance from the outer seam.
                double clearance = s.StaggeredInnerSeams ? l.Depth * 2 * s.Nozzle : 0;
                l.SeamIndex = Seams.NearestTo(l.Pts, ref eb, outer, clearance);
                l.EdgeBin = eb;
                if (pw != null && l.W.Count != l.Pts.Count) l.W = WidthMap.Remap(pw, l.W, l.Pts);
                if (l.Angles != null && l.Angles.Length != l.Pts.Count)
                    l.Angles = Seams.CornerAngles(l.Pts, l.MaterialLeft, System.Math.Max(s.Nozzle * 1.5, .3));
            }
        }
        var byGroup = loops.Select((l, i) => (l, i)).GroupBy(t => t.l.Group >= 0 ? t.l.Group : 100000 + t.i)
            .Select(g => g.Select(t => t.l).ToList()).ToList();
        List<int> DepthOrder(List<WallLoop> gl)
        {
            var ds = gl.Select(l => l.Depth).Distinct().OrderBy(d => d).ToList();
            switch (s.Order)
            {
                case WallOrder.OuterInner: return ds;
                case WallOrder.InnerOuterInner:
                    if (ds.Contains(1) && ds.Contains(0)) return new List<int> { 1, 0 }.Concat(ds.Where(d => d >= 2)).ToList();
                    return ds;
                default: ds.Reverse(); return ds;   // inner walls first
            }
        }
        var active = new List<List<WallLoop>>(byGroup);
        while (active.Count > 0)
        {
            // Next group: nearest remaining entry to the current position.
            int gi = 0; double bd = double.MaxValue;
            for (int i = 0; i < active.Count; i++)
            {
                int firstDepth = DepthOrder(active[i])[0];
                foreach (var l in active[i].Where(l => l.Depth == firstDepth))
                {
                    double d = Geo.Dist(cur, EntryPoint(l, cur, s));
                    if (d < bd) { bd = d; gi = i; }
                }
            }
            var gl = active[gi]; active.RemoveAt(gi);
            foreach (int depth in DepthOrder(gl))
            {
                var ring = gl.Where(l => l.Depth == depth).ToList();
                while (ring.Count > 0)
                {
                    // Nearest remaining entry within this depth.
                    int qi = 0; double bestD = double.MaxValue;
                    for (int j = 0; j < ring.Count; j++)
                    {
                        double d = Geo.Dist(cur, EntryPoint(ring[j], cur, s));
                        if (d < bestD) { bestD = d; qi = j; }
                    }
                    var wl = ring[qi]; ring.RemoveAt(qi);
                    int seam = wl.SeamIndex >= 0 && !nearest ? wl.SeamIndex
                        : Seams.Nearest(wl.Pts, wl.Angles, s.Corner, cur, s.Nozzle);
                    var paths = LoopPaths(wl, seam, s, !L.First && !L.Spiral);
                    if (paths.Count == 0) continue;
                    seq.AddRange(paths);
                    cur = paths[^1].End;
                    // In Nearest mode no seam was chosen up front, so the outer seam is recorded
                    // once it is known.
                    if (nearest && wl.Depth == 0) L.SeamsOut.Add(wl.Pts[seam]);
                }
            }
        }
    }

    /// <summary>Where a loop is entered: its chosen seam, or the nearest
    /// point under the Nearest seam mode or when no seam was chosen.</summary>
    private static Vec2 EntryPoint(WallLoop wl, Vec2 cur, ToolpathSettings s)
    {
        if (wl.SeamIndex >= 0 && s.Seam != SeamMode.Nearest) return wl.Pts[wl.SeamIndex];
        return wl.Pts[Seams.Nearest(wl.Pts, wl.Angles, s.Corner, cur, s.Nozzle)];
    }

    /// <summary>Whether a wall loop gets a scarf seam: scarf enabled and
    /// allowed, the loop's depth covered, its overhang under the threshold
    /// and, when conditional, its sharpest corner sharp enough.</summary>
    internal static bool ScarfApplies(WallLoop wl, ToolpathSettings s, bool allowed)
    {
        // `&&` binds before `||`: a non-positive scarf length only disables the scarf when the
        // entire-loop option is off.
        if (!allowed || s.ScarfType == "none" || s.ScarfLength <= 0 && !s.ScarfEntireLoop) return false;
        if (wl.Depth > 0 && s.ScarfType != "all" && !s.ScarfInnerWalls) return false;
        // The threshold is a percentage of the line width. Example: 50 with width 0.4 rejects
        // overhangs above 0.2.
        if (wl.MaxOverhang > s.ScarfOverhangThreshold / 100d * wl.Width) return false;
        if (s.ScarfConditional && wl.Angles is { Length: > 0 })
            if (180.0 - wl.Angles.Max(a => Math.Abs(a)) * 180 / Math.PI < s.ScarfAngleThreshold) return false;
        return true;
    }

    /// <summary>One closed perimeter as paths starting at `seam`, with the
    /// loop's per-vertex widths mapped onto them.</summary>
    public static List<Path2> LoopPaths(WallLoop wl, int seam, ToolpathSettings s, bool scarfAllowed = false)
    {
        var paths = LoopPathsCore(wl, seam, s, scarfAllowed);
        if (wl.W is { Count: var wc } && wc == wl.Pts.Count)
            foreach (var p in paths) p.W = WidthMap.Remap(wl.Pts, wl.W, p.Pts);
        return paths;
    }

    private static List<Path2> LoopPathsCore(WallLoop wl, int seam, ToolpathSettings s, bool scarfAllowed)
    {
        int n = wl.Pts.Count;
        var res = new List<Path2>();
        // Fewer than three points yields no paths; callers skip loops with an empty result.
        if (n < 3) return res;
        var rot = new List<Vec2>(n);
        var bins = new int[n];
        for (int i = 0; i < n; i++)
        {
            rot.Add(wl.Pts[(seam + i) % n]);
            bins[i] = (wl.EdgeBin is { Length: var bl } && bl == n) ? wl.EdgeBin[(seam + i) % n] : 0;
        }
        double total = Geo.Length(rot, true);
        // Scarf only on loops longer than four line widths.
        if (ScarfApplies(wl, s, scarfAllowed) && total > 4 * wl.Width)
            return ScarfPaths(wl, rot, bins, total, s);
        double gap = s.SeamGap;
        // A gap of 30% or more of the perimeter is dropped rather than leaving most of the loop
        // open.
        if (gap >= .3 * total) gap = 0;
        bool external = wl.Depth == 0;
        var baseRole = external ? PathRole.ExternalPerimeter : PathRole.InternalPerimeter;
        // Overhang bins at or above the role threshold print in the overhang role.
        int roleBin = 1;
        while (roleBin < 4 && Overhangs.BinLower[roleBin] < s.OverhangRoleThreshold - 1e-9) roleBin++;
        PathRole BinRole(int bin) => bin >= roleBin && bin > 0 ? PathRole.Overhang : baseRole;
        Path2 MakeBin(List<Vec2> pts, int raw)
        {
            // The low three bits hold the bin. CurlFlag additionally caps speed at the bin-2
            // overhang speed. Bin 4 also takes bridge flow.
            int bin = raw & 7; bool lim = (raw & WallLoop.CurlFlag) != 0;
            var role = BinRole(bin);
            double sp = wl.Speed;
            if (bin > 0 && s.EnableOverhangSpeed) sp = Math.Min(sp, s.OverhangSpeed[bin]);
            if (lim) sp = Math.Min(sp, s.OverhangSpeed[2]);
            double f = wl.Flow * (bin == 4 ? s.BridgeFlow : 1);
            double? fan = role == PathRole.Overhang && s.OverhangFan && s.OverhangFanSpeed >= 0
                ? s.OverhangFanSpeed : null;
            return new Path2 { Role = role, Pts = pts, Width = wl.Width, Height = wl.Height, Speed = sp, Flow = f, Fan = fan };
        }
        if (bins.All(b => b == bins[0]) && gap <= 1e-9)
        {
            var whole = MakeBin(new List<Vec2>(rot), bins[0]);
            whole.Closed = true;
            whole.LoopEnd = new LoopInfo { Ring = rot, External = external,
                MaterialLeft = wl.MaterialLeft, Width = wl.Width };
            res.Add(whole);
            return res;
        }
        double close = total - gap;
        var pts = new List<Vec2> { rot[0] };
        int curBin = bins[0];
        double acc = 0;
        // bins[i] belongs to the edge rot[i]→rot[i+1]. A bin change ends the current path at the
        // vertex. The walk stops `gap` short of the full length, e.g. total 50 and gap 0.5 stop at
        // 49.5.
        for (int i = 0; i < n && acc < close - 1e-9; i++)
        {
            var a = rot[i]; var b = rot[(i + 1) % n];
            double el = Geo.Dist(a, b);
            if (bins[i] != curBin)                       // speed/role boundary: finish at the vertex
            {
                if (pts.Count >= 2) res.Add(MakeBin(pts, curBin));
                pts = new List<Vec2> { a };
                curBin = bins[i];
            }
            if (acc + el > close)                        // gap start mid-edge: split here
            {
                pts.Add(Geo.Lerp(a, b, (close - acc) / el));
                acc = close;
                break;
            }
            pts.Add(b);
            acc += el;
        }
        if (pts.Count >= 2) res.Add(MakeBin(pts, curBin));
        if (res.Count > 0)
            res[^1].LoopEnd = new LoopInfo { Ring = rot, External = external,
                MaterialLeft = wl.MaterialLeft, Width = wl.Width };
        return res;
    }

    /// <summary>Closed ring with a scarf seam: the scarf length rises in steps
    /// from the start height at the seam speed, the remainder prints in its
    /// overhang bins, and the scarf length is then retraced with the
    /// complementary flow to close the seam.</summary>
    private static List<Path2> ScarfPaths(WallLoop wl, List<Vec2> ring, int[] binAt, double L, ToolpathSettings s)
    {
        var res = new List<Path2>();
        var closed = new List<Vec2>(ring) { ring[0] };
        var cum = new double[closed.Count];
        for (int i = 1; i < closed.Count; i++) cum[i] = cum[i - 1] + Geo.Dist(closed[i - 1], closed[i]);
        bool external = wl.Depth == 0;
        var role = external ? PathRole.ExternalPerimeter : PathRole.InternalPerimeter;
        double cLen = s.ScarfEntireLoop ? L : Math.Min(s.ScarfLength, L);
        // A non-negative start height is a fraction of the layer. A negative one is an absolute
        // height divided by the layer height, clamped to [0,1]. Example: −0.1 at height 0.2 gives
        // 0.5.
        double f0 = s.ScarfStartHeight >= 0 ? s.ScarfStartHeight
            : Math.Clamp(-s.ScarfStartHeight / Math.Max(wl.Height, 1e-6), 0, 1);
        List<Vec2> Sub(double a, double b)
        {
            var p = new List<Vec2> { PointAt(closed, cum, a) };
            for (int i = 0; i < closed.Count; i++)
                if (cum[i] > a + 1e-9 && cum[i] < b - 1e-9) p.Add(closed[i]);
            p.Add(PointAt(closed, cum, b));
            return p;
        }
        double Rise(double u) => f0 + (1 - f0) * u;
        int steps = Math.Max(1, s.ScarfSteps);
        // An absolute seam speed wins. Otherwise the percentage setting multiplies the wall speed
        // directly.
        double seamSp = s.ScarfSpeedAbs > 0 ? s.ScarfSpeedAbs : wl.Speed * s.ScarfSpeedPct;
        // Rising pass. Example: f0 = 0.5 with two steps ramps 0.5→0.75→1 at flow ×0.625 and ×0.875
        // (times ScarfFlow).
        for (int k = 0; k < steps; k++)
        {
            double a = cLen * k / steps, b = cLen * (k + 1) / steps;
            double r0 = Rise(k / (double)steps), r1 = Rise((k + 1) / (double)steps);
            res.Add(new Path2 { Role = role, Pts = Sub(a, b), Width = wl.Width, Height = wl.Height,
                Speed = seamSp, Flow = wl.Flow * s.ScarfFlow * .5 * (r0 + r1), SpiralRamp = true,
                RampStart = r0, RampEnd = r1 });
        }
        if (L - cLen > 1e-6)
        {
            int roleBin = 1;
            while (roleBin < 4 && Overhangs.BinLower[roleBin] < s.OverhangRoleThreshold - 1e-9) roleBin++;
            int m = ring.Count;
            var cur = new List<Vec2> { PointAt(closed, cum, cLen) };
            int curBin = -1;
            void Flush()
            {
                if (cur.Count < 2) return;
                int bin = Math.Max(curBin, 0) & 7; bool lim = (Math.Max(curBin, 0) & WallLoop.CurlFlag) != 0;
                var binRole = bin >= roleBin && bin > 0 ? PathRole.Overhang : role;
                double sp = wl.Speed;
                if (bin > 0 && s.EnableOverhangSpeed) sp = Math.Min(sp, s.OverhangSpeed[bin]);
                if (lim) sp = Math.Min(sp, s.OverhangSpeed[2]);
                double? fan = binRole == PathRole.Overhang && s.OverhangFan && s.OverhangFanSpeed >= 0
                    ? s.OverhangFanSpeed : null;
                res.Add(new Path2 { Role = binRole, Pts = cur, Width = wl.Width, Height = wl.Height,
                    Speed = sp, Flow = wl.Flow * (bin == 4 ? s.BridgeFlow : 1), Fan = fan });
            }
            for (int i = 0; i < m; i++)
            {
                // Edges ending inside the scarf length are skipped. binAt[i] is the bin of edge i.
                // curBin starts at −1 so the first edge opens a run without flushing.
                if (cum[i + 1] <= cLen + 1e-9) continue;
                int bin = binAt[i];
                if (curBin >= 0 && bin != curBin) { Flush(); cur = new List<Vec2> { cur[^1] }; }
                curBin = bin;
                cur.Add(closed[i + 1]);
            }
            Flush();
        }
        // The retrace uses the complementary flow: ×0.375 and ×0.125 in that example. Each step's
        // two passes together sum to ScarfFlow × Flow.
        for (int k = 0; k < steps; k++)
        {
            double a = cLen * k / steps, b = cLen * (k + 1) / steps;
            double r0 = Rise(k / (double)steps), r1 = Rise((k + 1) / (double)steps);
            res.Add(new Path2 { Role = role, Pts = Sub(a, b), Width = wl.Width, Height = wl.Height,
                Speed = seamSp, Flow = wl.Flow * s.ScarfFlow * (1 - .5 * (r0 + r1)) });
        }
        res[^1].LoopEnd = new LoopInfo { Ring = ring, External = external,
            MaterialLeft = wl.MaterialLeft, Width = wl.Width };
        return res;
    }

    /// <summary>Spiral-vase layer: one loop starting nearest the previous
    /// layer's end (or at a rear seam on the first), optionally smoothed toward
    /// the previous loop. The first spiral layer ramps its flow up in ten
    /// steps.</summary>
    private void EmitSpiral(ObjectJob o, LayerJob L, ref Vec2 cur, List<Path2> seq)
    {
        var s = o.S;
        var pl = new List<Vec2>(L.SpiralLoop!);
        int n = pl.Count;
        if (n < 3) return;
        int si;
        if (o.SpiralPrevEnd is { } prev)
        {
            int[]? eb0 = null;
            si = Seams.NearestTo(pl, ref eb0, prev, 0);
        }
        else
        {
            int[]? eb0 = null;
            si = Seams.Choose(pl, ref eb0, true, new Seams.Context { Mode = SeamMode.Rear,
                Pref = CornerPref.None, Nozzle = s.Nozzle, Surface = L.Surface });
        }
        // Re-read because the seam chooser takes the list by reference and may change its length.
        // rot closes back to its start, so it holds n+1 points.
        n = pl.Count;
        var rot = new List<Vec2>(n + 1);
        for (int i = 0; i <= n; i++) rot.Add(pl[(si + i) % n]);
        if (s.SpiralSmooth && o.SpiralPrevLoop != null && s.SpiralMaxSmoothing > 0)
        {
            var hull = SegmentGrid.FromRings(new IReadOnlyList<Vec2>[] { o.SpiralPrevLoop });
            double total = Geo.Length(rot, false), acc = 0;
            for (int t = 0; t < rot.Count; t++)
            {
                // Length is measured on the unsmoothed points. u runs 0→1 along the loop, so the
                // start sits on the previous loop and the end is unchanged. At u = 0.25 a point
                // moves 75% of the way toward the previous loop.
                if (t > 0) acc += Geo.Dist(pl[(si + t - 1) % n], pl[(si + t) % n]);
                double u = total > 0 ? acc / total : 1;
                var near = hull.NearestPoint(rot[t], s.SpiralMaxSmoothing);
                if (near != null) rot[t] = near.Value + (rot[t] - near.Value) * u;
            }
        }
        double width = s.WidthFor(PathRole.ExternalPerimeter, L.First);
        double speed = s.SpeedFor(PathRole.ExternalPerimeter, L.Surface.Index);
        double flow = L.First ? s.FirstLayerFlow : 1.0;
        if (!o.SpiralStarted)
        {
            var cumC = new double[rot.Count];
            for (int i = 1; i < rot.Count; i++) cumC[i] = cumC[i - 1] + Geo.Dist(rot[i - 1], rot[i]);
            double totC = cumC[^1];
            for (int k = 0; k < 10; k++)
            {
                double a = totC * k / 10, b = totC * (k + 1) / 10;
                var p = new List<Vec2> { PointAt(rot, cumC, a) };
                // First spiral layer: ten equal-length pieces at flow 0.05, 0.15, … 0.95 of the
                // full flow.
                for (int i = 0; i < rot.Count; i++) if (cumC[i] > a + 1e-9 && cumC[i] < b - 1e-9) p.Add(rot[i]);
                p.Add(PointAt(rot, cumC, b));
                seq.Add(new Path2 { Role = PathRole.ExternalPerimeter, Pts = p, Width = width,
                    Height = L.H, Speed = speed, Flow = flow * (k + .5) / 10, SpiralRamp = true,
                    RampStart = k / 10d, RampEnd = (k + 1) / 10d });
            }
        }
        else
        {
            seq.Add(new Path2 { Role = PathRole.ExternalPerimeter, Pts = rot, Width = width,
                Height = L.H, Speed = speed, Flow = flow, SpiralRamp = true });
        }
        cur = rot[^1];
        o.SpiralPrevEnd = rot[^1];
        // The unsmoothed loop is stored as the next layer's smoothing target.
        o.SpiralPrevLoop = pl;
        o.SpiralStarted = true;
    }

    private static Vec2 PointAt(List<Vec2> pl, double[] cum, double s)
    {
        for (int i = 1; i < pl.Count; i++)
            if (cum[i] >= s)
            {
                double seg = cum[i] - cum[i - 1];
                // Zero-length segments return their vertex. An `s` past the end returns the last
                // point.
                return seg > 0 ? Geo.Lerp(pl[i - 1], pl[i], (s - cum[i - 1]) / seg) : pl[i];
            }
        return pl[^1];
    }

    // --- Travels and retraction placement ---

    private List<Path2> InsertTravels(List<Path2> seq)
    {
        var outp = new List<Path2>(seq.Count * 2);
        Path2? prev = null;
        foreach (var p in seq)
        {
            if (prev != null)
            {
                var from = prev.End;
                // Settings come from the previous path's island, or the next one's when the
                // previous is untagged.
                var so = SettingsOf(prev.Island >= 0 ? prev.Island : p.Island);
                // Inward wipe before leaving a closed external loop.
                if (so.WipeOnLoops && prev.LoopEnd is { External: true } && InwardWipe(prev, so) is { } iw)
                {
                    outp.Add(iw); from = iw.Pts[^1];
                }
                if (Geo.Dist(from, p.Start) > .001)
                {
                    var trav = MakeTravel(from, p.Start, prev.Island, p.Island);
                    // The plain wipe is only used when the travel would retract, no inward wipe
                    // moved the start, and the previous path extruded. The travel is rebuilt from
                    // the wipe's end with retraction forced on, since the shorter travel might
                    // fall under the retract threshold.
                    if (trav.Retract && so.Wipe && so.WipeDistance > 0 && prev.Role is not (PathRole.Wipe or PathRole.Travel)
                        && from.Equals(prev.End) && Wipe(prev, so) is { } wb)
                    {
                        outp.Add(wb);
                        trav = MakeTravel(wb.Pts[^1], p.Start, prev.Island, p.Island);
                        trav.Retract = true;
                    }
                    outp.Add(trav);
                }
            }
            outp.Add(p);
            prev = p;
        }
        return outp;
    }

    /// <summary>The object settings governing an island, or the first
    /// member's settings when the index is out of range.</summary>
    private ToolpathSettings SettingsOf(int island)
    {
        if (island >= 0 && island < _islands.Count) return _islands[island].Obj.S;
        if (_g.Members.Count <= 0)
            throw new System.InvalidOperationException("empty layer group");
        return _g.Members[0].Obj.S;
    }

    private LayerJob LayerOf(int island)
    {
        if (island < 0 || island >= _islands.Count) return _g.Members[0].Layer;
        return _islands[island].Layer;
    }

    /// <summary>Travel between two points: combed within an island, routed
    /// around islands between them (within the detour limit), with a
    /// retract decision.</summary>
    private Path2 MakeTravel(Vec2 a, Vec2 b, int fromIsland, int toIsland)
    {
        var s = SettingsOf(toIsland >= 0 ? toIsland : fromIsland);
        var L = LayerOf(toIsland >= 0 ? toIsland : fromIsland);
        var pts = new List<Vec2> { a, b };
        bool avoid = false;
        // Same-island comb: route the travel over the island's own area
        // instead of retracting.
        if (fromIsland >= 0 && fromIsland == toIsland && s.Combing != CombMode.Off
            && CombRouter(fromIsland) is { } cr)
        {
            var ca = cr.Settle(a); var cb = cr.Route(ca, cr.Settle(b));
            if (cb != null)
            {
                pts = Dedup(new[] { a }.Concat(cb).Append(b));
                // A combed travel never retracts; cross-island routes can still retract.
                avoid = true;
            }
        }
        else if (s.AvoidCrossing && fromIsland != toIsland && Obstacles(s) is { } router)
        {
            var ra = router.Settle(a); var rb = router.Settle(b);
            var route = router.Route(ra, rb);
            if (route != null)
            {
                var cand = Dedup(new[] { a }.Concat(route).Append(b));
                double direct = Geo.Dist(a, b), detour = Geo.Length(cand, false) - direct;
                // The percentage limit wins over the absolute one and is a plain multiplier of the
                // direct distance. Example: 0.5 over a 10 mm direct move allows 5 mm of detour.
                // With neither limit set, any route is taken.
                double max = s.MaxDetourPct > 0 ? s.MaxDetourPct * direct
                    : s.MaxDetourAbs > 0 ? s.MaxDetourAbs : double.MaxValue;
                // A route over the limit is dropped and the straight move is kept.
                if (detour <= max) pts = cand;
            }
        }
        bool retract = Geo.Length(pts, false) >= s.RetractMinTravel && !avoid;
        // A travel that stays within the island's sparse infill needs no retraction.
        if (retract && s.ReduceInfillRetraction && fromIsland >= 0 && fromIsland == toIsland
            && InsideSparse(fromIsland, pts)) retract = false;
        return new Path2 { Role = PathRole.Travel, Pts = pts,
            Speed = s.SpeedFor(PathRole.Travel, L.Surface.Index),
            Width = 0, Height = 0, Retract = retract, Island = toIsland };
    }

    private static List<Vec2> Dedup(IEnumerable<Vec2> p)
    {
        var o = new List<Vec2>();
        // Drops consecutive points closer than 1e-5. A single remaining point is duplicated so a
        // travel always has two points.
        foreach (var q in p) if (o.Count == 0 || Geo.Dist2(o[^1], q) > 1e-10) o.Add(q);
        if (o.Count == 1) o.Add(o[0]);
        return o;
    }

    /// <summary>One comb router per island: the island shrunk by the travel
    /// margin (at least half a line width, falling back to a quarter), minus
    /// expanded skin under NotInSkin or limited to sparse infill under
    /// InfillOnly. An island with nothing left to route over gets none.</summary>
    private VisibilityRouter? CombRouter(int gi)
    {
        // A null router is cached too, so an island with no comb area is not rebuilt.
        if (_comb.TryGetValue(gi, out var cached)) return cached;
        var (o, L, island) = _islands[gi];
        var s = o.S;
        double w = s.WidthFor(PathRole.ExternalPerimeter, L.First);
        var src = new List<ExPolygon> { island.Island };
        double margin = Math.Max(s.TravelAvoid, w * .5);
        var shrunk = Offset(src, -margin);
        // If shrinking by the margin removes the island, a quarter line width is tried instead.
        if (shrunk.Count == 0) shrunk = Offset(src, -w * .25);
        if (s.Combing == CombMode.NotInSkin && island.SkinAreas.Count > 0)
            shrunk = PolyOps.Difference(shrunk, Offset(island.SkinAreas, w / 2));
        else if (s.Combing == CombMode.InfillOnly)
            shrunk = island.Fill.TryGetValue(FillKind.Sparse, out var sp)
                ? PolyOps.Intersection(shrunk, sp) : new List<ExPolygon>();
        var router = shrunk.Count > 0 ? new VisibilityRouter(shrunk, true, 0.05) : null;
        _comb[gi] = router;
        return router;
    }

    /// <summary>Cross-island obstacle router, built once per emitter from the
    /// union of all islands expanded by the travel margin.</summary>
    private VisibilityRouter? Obstacles(ToolpathSettings s)
    {
        // The router is built with the settings of the first call. Later calls reuse it whatever
        // settings they pass. The flag also caches a null result.
        if (_obstaclesBuilt) return _obstacles;
        _obstaclesBuilt = true;
        var islands = _islands.Select(t => t.Island.Island).ToList();
        if (islands.Count == 0) return null;
        var avoid = Offset(PolyOps.Union(islands), Math.Max(s.TravelAvoid, .1));
        _obstacles = new VisibilityRouter(avoid, false, 0.05) { MaxNodes = 800 };
        return _obstacles;
    }

    /// <summary>True when every path vertex lies inside the island's sparse
    /// fill and no path edge crosses its outline. Grid-cached per island.</summary>
    private bool InsideSparse(int gi, List<Vec2> pts)
    {
        if (!_sparseGrid.TryGetValue(gi, out var grid))
        {
            var area = _islands[gi].Island.Fill.TryGetValue(FillKind.Sparse, out var sp) ? sp : new();
            grid = area.Count > 0 ? SegmentGrid.FromExPolygons(area, 0) : null;
            _sparseGrid[gi] = grid;
        }
        // No sparse area means the travel keeps its retraction.
        if (grid == null) return false;
        foreach (var p in pts)
            if (!grid.Inside(p)) return false;
        for (int i = 1; i < pts.Count; i++)
            if (grid.Intersects(pts[i - 1], pts[i])) return false;
        return true;
    }

    /// <summary>Wipe of up to WipeDistance after the last extrusion: a closed
    /// loop continues from its seam along the ring; any other path is walked
    /// back in reverse.</summary>
    private static Path2? Wipe(Path2 last, ToolpathSettings s)
    {
        double remain = s.WipeDistance;
        var move = new List<Vec2> { last.End };
        if (last.LoopEnd is { } info)
        {
            var fwd = new List<Vec2>(info.Ring) { info.Ring[0] };
            var walk = new List<Vec2> { fwd[0] };
            for (int i = 1; i < fwd.Count; i++) walk.Add(fwd[i]);
            Walk(move, walk, remain);
        }
        else
        {
            var rev = new List<Vec2>(last.Pts);
            rev.Reverse();
            // For a closed path the walk returns to the first point before going back along the
            // rest. The first target is the end itself and is skipped.
            if (last.Closed) rev.Insert(0, last.Pts[0]);   // back to the duplicated seam
            Walk(move, rev.Skip(1).ToList(), remain);
        }
        // No movement, e.g. a zero wipe distance or only zero-length targets, gives no wipe.
        if (move.Count < 2) return null;
        return new Path2 { Role = PathRole.Wipe, Pts = move, Speed = s.WipeSpeed, Island = last.Island };
    }

    private static void Walk(List<Vec2> pts, List<Vec2> targets, double dist)
    {
        double left = dist;
        foreach (var t in targets)
        {
            var cur = pts[^1];
            double seg = Geo.Dist(cur, t);
            if (seg < 1e-9) continue;
            // The walk stops exactly at `dist` by interpolating inside the last segment.
            if (seg >= left) { pts.Add(Geo.Lerp(cur, t, left / seg)); break; }
            pts.Add(t);
            left -= seg;
        }
    }

    /// <summary>Inward wipe from a closed external loop: one move from the
    /// loop end to a point one line width (at least 0.4 mm) from the seam
    /// along the corner bisector toward the material; dropped when that point
    /// falls outside the island.</summary>
    private Path2? InwardWipe(Path2 last, ToolpathSettings s)
    {
        var info = last.LoopEnd!;
        var ring = info.Ring;
        if (ring.Count < 3) return null;
        var end = last.End;
        var prev = ring[^1];                    // last perimeter vertex (pre-seam)
        var seam = ring[0];
        var next = ring[1];                     // first vertex past the seam
        var inD = seam - prev;
        var outD = next - seam;
        if (inD.Length < 1e-9 || outD.Length < 1e-9) return null;
        inD = inD.Normalized(); outD = outD.Normalized();
        // Left normals of the edges into and out of the seam. Their sum is the corner bisector,
        // which is flipped when the material lies to the right. Example: east then north gives
        // (0,1)+(−1,0), the diagonal (−1,1)/√2.
        var lIn = new Vec2(-inD.Y, inD.X);
        var lOut = new Vec2(-outD.Y, outD.X);
        var dir = lIn + lOut;                   // central direction of the corner
        // Opposite edges (a 180° spike) cancel and leave no direction.
        if (dir.Length < 1e-9) return null;
        dir = dir.Normalized() * (info.MaterialLeft ? 1 : -1);
        double len = Math.Max(info.Width, 0.4);
        var p = seam + dir * len;
        var contour = last.Island >= 0 && last.Island < _islands.Count ? _islands[last.Island].Island.Island : null;
        // A wipe point outside the island contour is dropped rather than clipped.
        if (contour != null && !Geo.Inside(new[] { contour }, p)) return null;
        return new Path2
        {
            Role = PathRole.Wipe,
            Pts = new List<Vec2> { end, p },
            Speed = s.WipeSpeed,
            Island = last.Island,
        };
    }
}
