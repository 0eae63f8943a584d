using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>
/// Organic tree supports: a single skeletal pass from contacts down to the
/// plate, one layer at a time, with branch radii growing downward and merges
/// where branches meet.
/// </summary>
internal sealed class TreeSupport
{
    private readonly SupportConfig _cfg;
    private readonly SupportStack _st;
    private readonly double _tipR, _maxR, _tanLean, _tanPref, _tanGrow;
    // Avoidance zones per radius bucket and layer. _coll keeps branches off
    // the model; _plate also keeps plate-bound branches off ground from
    // which they could no longer reach the bed.
    private readonly double[] _bucketR;
    private readonly List<ExPolygon>[][] _coll, _plate;

    public int Dropped { get; private set; }
    public List<TreeBranch> Branches { get; } = new();

    public TreeSupport(SupportConfig cfg, SupportStack st)
    {
        _cfg = cfg; _st = st;
        _tipR = cfg.TreeTipDiameter / 2;
        _maxR = cfg.TreeBranchDiameter / 2;
        _tanLean = Math.Tan(cfg.TreeBranchAngleDeg * Math.PI / 180);
        _tanPref = Math.Tan(cfg.TreePreferredAngleDeg * Math.PI / 180);
        _tanGrow = Math.Tan(cfg.TreeDiameterAngleDeg * Math.PI / 180);
        // If tip and max radii are nearly equal, one bucket at _maxR is used. Otherwise one bucket
        // per ~0.3 of span, plus one, clamped to 2..12. A radius span from 0.4 to 2.0 gives
        // ceil(5.33)+1 = 7 buckets about 0.267 apart.
        int nb = _maxR - _tipR < 0.05 ? 1 : Math.Clamp((int)Math.Ceiling((_maxR - _tipR) / 0.3) + 1, 2, 12);
        _bucketR = Enumerable.Range(0, nb).Select(b => nb == 1 ? _maxR : _tipR + b * (_maxR - _tipR) / (nb - 1)).ToArray();
        _coll = new List<ExPolygon>[nb][];
        _plate = new List<ExPolygon>[nb][];
    }

    /// <summary>
    /// Rounds up to the first bucket at least as wide as r, so avoidance is never grown by less
    /// than the branch radius. Radii beyond the last bucket use the widest one.
    /// </summary>
    private int Bucket(double r)
    {
        for (int b = 0; b < _bucketR.Length; b++)
            if (_bucketR[b] >= r - 1e-9) return b;
        return _bucketR.Length - 1;
    }

    private void BuildAvoidance(CancellationToken ct)
    {
        // coll[k]: the model grown by the XY gap and the branch radius.
        // plate[k]: coll[k] plus the plate zone of the layer below, shrunk by
        // one lean step, so a plate-bound branch can still reach the bed.
        int K = _st.K;
        // Buckets are independent and run in parallel. Within one bucket, layers must run
        // bottom-up because plate[k] is built from plate[k - 1].
        Parallel.For(0, _bucketR.Length, new ParallelOptions { CancellationToken = ct }, b =>
        {
            var coll = new List<ExPolygon>[K]; var plate = new List<ExPolygon>[K];
            for (int k = 0; k < K; k++)
            {
                double down = _st.H[k] * _tanLean;
                coll[k] = _st.Solid[k].Count == 0 ? new List<ExPolygon>() : Geo2.Grow(_st.Solid[k], _cfg.XY + _bucketR[b], JoinStyle.Miter);
                // A negative grow shrinks the zone below by one lean step. Layer 0 has nothing
                // below it.
                var belowPlate = k == 0 || plate[k - 1].Count == 0 ? new List<ExPolygon>() : Geo2.Grow(plate[k - 1], -down, JoinStyle.Miter);
                // With no plate zone below, plate[k] is the same list instance as coll[k].
                plate[k] = belowPlate.Count == 0 ? coll[k] : PolyOps.Union(coll[k], belowPlate);
            }
            _coll[b] = coll; _plate[b] = plate;
        });
    }

    /// <summary>Roof + shadow geometry — the step BEFORE tree growth.</summary>
    public List<ExPolygon>[] Roofs(List<ExPolygon>[] g)
    {
        int K = _st.K, interfaceTop = _cfg.InterfaceTop;
        var roof = new List<ExPolygon>[K];
        var shadow = new List<ExPolygon>[K];
        // shadow[k] is set before Top[k] is added, so it holds the union of Top over layers
        // strictly below k. Layers with empty Top share the previous list instance.
        if (_cfg.BuildPlateOnly)
        {
            var sh = new List<ExPolygon>();
            for (int k = 0; k < K; k++)
            {
                shadow[k] = sh;
                if (_st.Top[k].Count > 0) sh = PolyOps.Union(sh, _st.Top[k]);
            }
        }
        Parallel.For(0, K, k =>
        {
            if (interfaceTop <= 0 || g[k].Count == 0) { roof[k] = new List<ExPolygon>(); return; }
            // A roof is the part of g[k] that is no longer present interfaceTop layers higher.
            // Near the top of the stack, all of g[k] counts as roof.
            var roofed = k + interfaceTop < K && g[k + interfaceTop].Count > 0 ? PolyOps.Difference(g[k], g[k + interfaceTop]) : g[k];
            if (_st.Block[k].Count > 0) roofed = PolyOps.Difference(roofed, _st.Block[k]);
            // BuildPlateOnly keeps roofs off the shadow of the model's top
            // surfaces above, grown by the XY gap.
            if (_cfg.BuildPlateOnly && shadow[k].Count > 0)
                roofed = PolyOps.Difference(roofed, Geo2.Grow(shadow[k], _cfg.XY, JoinStyle.Miter));
            // Drops pieces smaller in area than one line-width square.
            roof[k] = Geo2.DropSmall(roofed, _cfg.SupportLineWidth * _cfg.SupportLineWidth);
        });
        return roof;
    }

    public List<ExPolygon>[] Grow(IReadOnlyList<Contact> contacts, CancellationToken ct)
    {
        int K = _st.K;
        var areas = new List<ExPolygon>[K];
        for (int k = 0; k < K; k++) areas[k] = new List<ExPolygon>();
        // Returns before BuildAvoidance, so an empty stack never allocates avoidance zones.
        if (K == 0) return areas;

        BuildAvoidance(ct);
        double dist = _cfg.TreeBranchDistance;
        // Sample spacing on the contact triangles: ~0.7·dist, scaled by the
        // configured contact density.
        double cellH = 0.7 * dist * Math.Sqrt(30.0 / _cfg.TreeTopRate);
        double contactTopZ = _cfg.InterfaceTop * _cfg.StackLayerHeight;
        // Samples go into the layer whose nucleator ceiling they overhang —
        // binary search over the sorted ladder.
        var samples = new List<Vec2>[K];
        for (int k = 0; k < K; k++) samples[k] = new List<Vec2>();
        var seen = new HashSet<(long, long, long)>();
        foreach (var c in contacts)
        {
            double maxEdge = Math.Max((c.B - c.A).Length, Math.Max((c.C - c.B).Length, (c.A - c.C).Length));
            int n = Math.Max(1, (int)Math.Ceiling(maxEdge * 0.7 / cellH));
            for (int i = 0; i <= n; i++) for (int j = 0; i + j <= n; j++)
            {
                // The weights are offset by a third of a cell so samples fall inside the triangle.
                // Grid points with wa + wb > 1 lie outside the triangle and are skipped.
                double wa = (i + 1.0 / 3) / (n + 1), wb = (j + 1.0 / 3) / (n + 1);
                if (wa + wb > 1) continue;
                var s = c.A + (c.B - c.A) * wa + (c.C - c.A) * wb;
                // Samples are deduplicated across all contacts by XY cell of size cellH and Z band
                // of 2. Only the first sample in each cell is kept.
                var key = ((long)Math.Floor(s.X / cellH), (long)Math.Floor(s.Y / cellH), (long)Math.Floor(s.Z / 2.0));
                if (!seen.Add(key)) continue;
                double nucleatorTop = s.Z - _cfg.TopZ - contactTopZ;
                // On a miss, ~k0 is the insertion index, and minus one gives the last layer at or
                // below nucleatorTop. A sample below the first layer becomes -1 and is discarded.
                int k0 = Array.BinarySearch(_st.Z, nucleatorTop + 1e-6);
                if (k0 < 0) k0 = ~k0 - 1;
                if (k0 >= 0) samples[k0].Add(s.XY);
            }
        }

        var active = new List<Node>();
        // Layers are walked from top to bottom, carrying live branch nodes downward.
        for (int k = K - 1; k >= 0; k--)
        {
            ct.ThrowIfCancellationRequested();
            // A node may move two lean steps plus a small slack, which leaves room for TryOut's
            // boundary correction.
            double lean = _st.H[k] * _tanLean, maxStep = 2 * lean + 0.05;
            double pref = _st.H[k] * _tanPref;
            // Neighbour positions are read from this snapshot, so the lean does not depend on the
            // order nodes are processed in.
            var prev = active.Select(n => n.P).ToArray();
            var next = new List<Node>(active.Count);

            for (int i = 0; i < active.Count; i++)
            {
                var n = active[i];
                double wBefore = n.R;
                n.R = Math.Min(_maxR, n.R + _st.H[k] * _tanGrow);
                // Lean toward the nearest neighbour, at most by the preferred
                // angle, so neighbouring branches meet and merge.
                var rep = Vec2.Zero;
                // Neighbours farther than twice the branch distance are ignored. Capping the lean
                // at d/2 lets two nodes meet without crossing.
                double best = 2 * _cfg.TreeBranchDistance;
                for (int j = 0; j < prev.Length; j++)
                {
                    if (j == i) continue;
                    double d = (prev[j] - prev[i]).Length;
                    if (d < best && d > 1e-9)
                    { best = d; rep = (prev[j] - prev[i]) * (Math.Min(pref, d / 2) / d); }
                }

                // Only branches that already left the plate zone may end on the model.
                if (!n.PlateBound && Geo2.Inside(_st.Solid[k], n.P))
                { Branches[n.Branch].End = BranchEnd.Model; continue; }

                if (Place(n, rep, k, maxStep)) { next.Add(n); continue; }

                // Stuck at full width. Thin off and retry before dropping the
                // whole trunk.
                bool placed = false;
                // Radii tried run from wBefore, shrinking by ×0.7 and clamped to the tip radius;
                // after the tip attempt r becomes -1. For example, 2.0, 1.4, 0.98, 0.686, 0.48,
                // 0.4, then stop.
                for (double r = wBefore; !placed && r >= _tipR - 1e-9;
                     r = r > _tipR ? Math.Max(_tipR, r * 0.7) : -1)
                { n.R = r; placed = Place(n, rep, k, maxStep); }
                if (placed) next.Add(n);
                else if (!_cfg.BuildPlateOnly && Geo2.Inside(_st.Block[k], n.P))
                    // A roof rests on this point — the trunk can only END
                    // there.
                    Branches[n.Branch].End = BranchEnd.Model;
                else Drop(Branches[n.Branch], n.P, k);
            }
            active = next;

            // Nucleate a new branch at every sample of this layer; a sample
            // that cannot be placed is dropped right away.
            foreach (var p in samples[k])
            {
                var s = new Node { P = p, R = _tipR, Branch = Branches.Count };
                Branches.Add(new TreeBranch());
                // New tips get a wider step, at least half the branch distance, to find room.
                if (Place(s, Vec2.Zero, k, Math.Max(maxStep, 0.5 * dist))) active.Add(s);
                else Drop(Branches[^1], p, k);
            }

            // Runs after nucleation so fresh tips can merge with existing trunks.
            Dedup(active, k, maxStep);

            // Serialise, drop at the plate, bed the survivors
            var disks = new List<Polygon2>();
            var survivors = new List<Node>(active.Count);
            foreach (var n in active)
            {
                // Records the node at this layer's Z, which Smooth and AreasFromBranches later
                // look up exactly.
                Branches[n.Branch].Nodes.Add((new Vec3(n.P.X, n.P.Y, _st.Z[k]), n.R));
                disks.Add(Geo2.Circle(n.P, n.R, n.R > 1.5 ? 24 : 12));
                if (k == 0) Branches[n.Branch].End = BranchEnd.Plate;
                else survivors.Add(n);
            }
            active = survivors;
            if (disks.Count > 0)
            {
                var area = PolyOps.Union(disks, evenOdd: false);
                if (_st.Block[k].Count > 0) area = PolyOps.Difference(area, _st.Block[k]);
                areas[k] = Geo2.DropSmall(area, 0.25 * _cfg.SupportLineWidth * _cfg.SupportLineWidth);
            }
        }

        if (_cfg.TreeSmooth)
        {
            Smoothed = Smooth();
            // Areas are rebuilt only when smoothing actually moved a node.
            if (Smoothed > 0) areas = AreasFromBranches();
        }
        return areas;
    }

    public int Smoothed { get; private set; }

    /// <summary>
    /// Laplacian-smooth every branch's planned trajectory: each inner node
    /// moves toward its up/down neighbours' midpoint while staying outside
    /// that layer's collision zone (so smoothing can never push a branch into
    /// the model). End nodes and radii are kept.
    /// </summary>
    private int Smooth(int iterations = 10)
    {
        int moved = 0;
        foreach (var br in Branches)
        {
            var n = br.Nodes;
            if (n.Count < 3) continue;
            // Every node must sit exactly on a ladder Z. A branch with any miss is left
            // unsmoothed.
            var zi = n.Select(x => Array.BinarySearch(_st.Z, x.P.Z)).ToArray();
            if (zi.Any(i => i < 0)) continue;
            for (int it = 0; it < iterations; it++)
            {
                int m = 0;
                for (int i = 1; i + 1 < n.Count; i++)
                {
                    var p = n[i].P.XY;
                    // Anchor = up/down midpoint weighted 50/50 with current.
                    var anchor = p * 0.5 + (n[i - 1].P.XY + n[i + 1].P.XY) * 0.25;
                    if ((anchor - p).Length < 1e-4) continue;
                    var coll = _coll[Bucket(n[i].Radius)][zi[i]];
                    // If target is inside the coll, pull back halfway toward p
                    // up to 3 times until it's outside or we give up.
                    for (int tries = 0; tries < 3 && Geo2.InsideFast(coll, anchor); tries++)
                        anchor = (p + anchor) * 0.5;
                    // A rejected anchor leaves the node where it was. The radius is never changed.
                    if (!Geo2.InsideFast(coll, anchor)) { n[i] = (new Vec3(anchor.X, anchor.Y, n[i].P.Z), n[i].Radius); m++; }
                }
                moved += m;
                // Stops early once an iteration moves nothing.
                if (m == 0) break;
            }
        }
        return moved;
    }

    /// <summary>Final avoidance areas rebuilt from the smoothed skeleton —
    /// smoothing moves centre lines, so the planned disks must follow them
    /// (the branch stays outside its own collision zone, so the areas stay
    /// clear of the model by construction).</summary>
    private List<ExPolygon>[] AreasFromBranches()
    {
        int K = _st.K;
        var circles = new List<Polygon2>[K];
        for (int k = 0; k < K; k++) circles[k] = new List<Polygon2>();
        foreach (var br in Branches)
            foreach (var (p, r) in br.Nodes)
            {
                // Nodes whose Z is not an exact ladder value contribute no disk.
                int k = Array.BinarySearch(_st.Z, p.Z);
                if (k >= 0) circles[k].Add(Geo2.Circle(p.XY, r, r > 1.5 ? 24 : 12));
            }
        var areas = new List<ExPolygon>[K];
        Parallel.For(0, K, k =>
        {
            if (circles[k].Count == 0) { areas[k] = new(); return; }
            var area = PolyOps.Union(circles[k], evenOdd: false);
            if (_st.Block[k].Count > 0) area = PolyOps.Difference(area, _st.Block[k]);
            areas[k] = Geo2.DropSmall(area, 0.25 * _cfg.SupportLineWidth * _cfg.SupportLineWidth);
        });
        return areas;
    }

    private void Drop(TreeBranch b, Vec2 p, int k)
    {
        b.End = BranchEnd.Dropped;
        b.DroppedAt = new Vec3(p.X, p.Y, _st.Z[k]);
        Dropped++;
    }

    private bool Place(Node n, Vec2 move, int k, double maxStep)
    {
        int r = Bucket(n.R);
        var prev = n.P;
        // Plate-bound branches (and all branches under BuildPlateOnly) keep
        // off the plate zone; the others only off the model.
        var area = n.PlateBound || _cfg.BuildPlateOnly ? _plate[r][k] : _coll[r][k];
        if (TryOut(area, n, prev, prev + move, maxStep)) return true;
        // Retries in place without the lean.
        if (move != Vec2.Zero && TryOut(area, n, prev, prev, maxStep)) return true;
        // Only plate-bound nodes outside BuildPlateOnly may fall back to the model-only zone.
        if (!n.PlateBound || _cfg.BuildPlateOnly) return false;
        // No room in the plate zone: give up on the plate and only keep
        // clear of the model.
        if (TryOut(_coll[r][k], n, prev, prev + move, maxStep) || TryOut(_coll[r][k], n, prev, prev, maxStep))
        { n.PlateBound = false; return true; }
        return false;
    }

    private static bool TryOut(List<ExPolygon> area, Node n, Vec2 prev, Vec2 p, double maxStep)
    {
        // With an empty zone or a point already outside it, p is accepted as is.
        if (area.Count == 0 || !Geo2.InsideFast(area, p)) { n.P = p; return true; }
        // One correction step: just outside the closest boundary point, but
        // never further than a single-layer move from where the branch is.
        var outside = Geo2.Closest(area, p).Item2;
        var dir = (outside - p).Normalized();
        // Steps 0.02 past the boundary so the result tests as outside.
        var fixedP = outside + dir * 0.02;
        // Fails if the corrected point is still inside, or lies farther from prev than one step.
        if (Geo2.InsideFast(area, fixedP) || (fixedP - prev).Length > maxStep) return false;
        n.P = fixedP;
        return true;
    }

    private void Dedup(List<Node> active, int k, double maxStep)
    {
        // After each merge the scan restarts, because removals shift the indices.
        for (bool m = true; m;)
        {
            m = false;
            for (int i = 0; i < active.Count && !m; i++)
                for (int j = i + 1; j < active.Count && !m; j++)
                {
                    var a = active[i]; var b = active[j];
                    // Nodes merge when their centres are closer than the larger radius.
                    if ((a.P - b.P).Length >= Math.Max(a.R, b.R)) continue;
                    // Merge: cross-section area preserving — two trunks keep
                    // their combined reach instead of averaging.
                    double aA = a.R * a.R, bA = b.R * b.R;
                    // The centre is weighted by r², and radii 1 and 1 merge to √2 ≈ 1.414, capped
                    // at _maxR. The merged node is plate-bound only if both parents were.
                    var merged = new Node
                    {
                        P = (a.P * aA + b.P * bA) / (aA + bA),
                        R = Math.Min(_maxR, Math.Sqrt(aA + bA)),
                        Branch = Branches.Count,
                        PlateBound = a.PlateBound && b.PlateBound,
                    };
                    // If the merged node cannot be placed, the pair stays as it is and the scan
                    // goes on.
                    if (!Place(merged, Vec2.Zero, k, maxStep)) continue;
                    Branches.Add(new TreeBranch());
                    foreach (var n in new[] { a, b })
                    {
                        Branches[n.Branch].Nodes.Add((new Vec3(n.P.X, n.P.Y, _st.Z[k]), n.R));
                        Branches[n.Branch].End = BranchEnd.Merged;
                        Branches[n.Branch].MergedInto = merged.Branch;
                    }
                    // Removing j before i keeps i valid, since j > i.
                    active.RemoveAt(j); active.RemoveAt(i); active.Add(merged);
                    m = true;
                }
        }
    }

    private sealed class Node
    {
        public Vec2 P;
        public double R;
        public int Branch;
        /// <summary>
        /// Every node starts plate-bound.
        /// </summary>
        public bool PlateBound = true;
    }
}
