using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Cutting a triangle mesh with a plane.
///
/// The output is printed, so it must be watertight (every edge shared by exactly two
/// triangles) and consistently wound. The cut is done exactly, along edges, and the new
/// seam is triangulated here.
/// </summary>
public static class MeshCut
{
    /// <summary>What <see cref="Cut"/> returns.</summary>
    public sealed record CutResult(TriangleMesh Above, TriangleMesh Below, int CapLoops)
    {
        /// <summary>
        /// Connector features actually built into the parts, by half. A feature that did
        /// not fit in its cut face, or would have broken through the part, is left out.
        /// </summary>
        public List<CapFeature> BuiltBelow { get; } = new();
        public List<CapFeature> BuiltAbove { get; } = new();
    }

    /// <summary>A connector feature seated in the cut face.</summary>
    /// <param name="Center">Its centre on the cut plane. <paramref name="Radius"/> across.</param>
    /// <param name="Offset">Along the cut's normal: positive pulls the face out (a dowel),
    /// negative sinks it in (a hole).</param>
    /// <param name="Segments">Sides in its polygon.</param>
    public sealed record CapFeature(Vec3 Center, double Radius, double Offset, int Segments = 32);

    /// <summary>
    /// Cut a mesh into the part above and the part below the plane through
    /// <paramref name="planePoint"/> with normal <paramref name="planeNormal"/>, capping
    /// both cuts so each part is watertight.
    /// </summary>
    /// <remarks>
    /// Where the surface lies in the plane (a flat base seated directly on the bed) the
    /// sliver is assigned by the direction of its normal.
    /// </remarks>
    public static CutResult Cut(TriangleMesh mesh, Vec3 planePoint, Vec3 planeNormal,
                                bool cap = true) =>
        Cut(mesh, planePoint, planeNormal, cap, null, null, null);

    /// <summary>
    /// Cut a mesh into the part above and the part below the plane through
    /// <paramref name="planePoint"/> with normal <paramref name="planeNormal"/>, capping
    /// both cuts so each part is watertight. The
    /// <paramref name="belowFeatures"/> / <paramref name="aboveFeatures"/> connectors are
    /// seated in the cut faces of the lower and upper part. A connector is placed only
    /// when it fits inside the cap, and a hole only if it does not break through the
    /// part - else a note is added to <paramref name="warnings"/> and the face stays flat.
    /// </summary>
    /// <remarks>
    /// Where the surface lies in the plane (a flat base seated directly on the bed) the
    /// sliver is assigned by the direction of its normal.
    /// </remarks>
    public static CutResult Cut(TriangleMesh mesh, Vec3 planePoint, Vec3 planeNormal,
                                bool cap, IReadOnlyList<CapFeature>? belowFeatures,
                                IReadOnlyList<CapFeature>? aboveFeatures, List<string>? warnings)
    {
        // Normalising makes the distances true lengths, comparable with eps.
        var n = planeNormal.Normalized();
        double d0 = n.Dot(planePoint);

        // Scale the on-plane tolerance to the model, otherwise vertices that are genuinely
        // on the plane get classified +1 / −1 by float noise and a seam is cut *through* the
        // face they share with their neighbours.
        var bounds = MeshMath.Bounds(mesh);
        // An empty mesh falls back to a scale of 1.
        double scale = bounds.IsEmpty ? 1.0 : (bounds.Max - bounds.Min).Length;
        // Example: a bounding-box diagonal of 200 gives eps = 2e-5. Anything 1 unit or smaller
        // keeps eps at 1e-7.
        double eps = 1e-7 * Math.Max(1.0, scale);

        // verts grows as crossing points are added, but dist and cls stay sized to the input
        // vertices. GetCross is only ever called with original indices.
        var verts = new List<Vec3>(mesh.Vertices.Count + 64);
        var dist = new double[mesh.Vertices.Count];
        var cls = new sbyte[mesh.Vertices.Count]; // -1 below, 0 on, +1 above
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var p = mesh.Vertices[i];
            double s = n.Dot(p) - d0;
            // Snapped vertices lie exactly on the plane. A vertex may move by up to eps here.
            if (Math.Abs(s) <= eps) { p -= n * s; s = 0; }
            verts.Add(p);
            dist[i] = s;
            cls[i] = (sbyte)(s > 0 ? 1 : s < 0 ? -1 : 0);
        }

        // Kept parallel to the vertices. New crossing points and feature rims are appended as
        // on-plane.
        var onPlane = new List<bool>(mesh.Vertices.Count + 64);
        for (int i = 0; i < mesh.Vertices.Count; i++) onPlane.Add(cls[i] == 0);

        // Edge intersections are shared, so the seam welds to the surrounding wall along
        // these rims with no duplicate vertices and no T-junctions.
        var edgeCache = new Dictionary<long, int>(EdgeKeyComparer.Instance);
        int GetCross(int a, int b)
        {
            // The key is order-independent, so both triangles sharing an edge get the same new
            // vertex. Both indices are non-negative, so the low index fits in the lower 32 bits.
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            if (edgeCache.TryGetValue(key, out int v)) return v;

            // Only called on crossing edges, so da and db have opposite signs and t lies strictly
            // between 0 and 1. Example: da = 2, db = −6 gives t = 0.25.
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            double da = dist[lo], db = dist[hi];
            double t = da / (da - db);
            var p = verts[lo] + (verts[hi] - verts[lo]) * t;
            // Snap the interpolated point exactly onto the plane, so cap loops built from it
            // project without rounding drift.
            p -= n * (n.Dot(p) - d0);

            int idx = verts.Count;
            verts.Add(p);
            onPlane.Add(true);
            edgeCache[key] = idx;
            return idx;
        }

        var above = new List<(int, int, int)>();
        var below = new List<(int, int, int)>();

        void Emit(int sign, (int, int, int) t)
        {
            if (sign > 0) above.Add(t); else below.Add(t);
        }

        foreach (var (a, b, c) in mesh.Triangles)
        {
            int sa = cls[a], sb = cls[b], sc = cls[c];

            int mn = Math.Min(sa, Math.Min(sb, sc));
            int mx = Math.Max(sa, Math.Max(sb, sc));

            // A triangle that only touches the plane at a vertex or edge is kept whole.
            if (mn >= 0 && mx > 0) { above.Add((a, b, c)); continue; }
            if (mx <= 0 && mn < 0) { below.Add((a, b, c)); continue; }

            // Coplanar with the cut: the half it belongs to follows its normal.
            if (mn == 0 && mx == 0)
            {
                double sign = MeshMath.RawNormal(verts[a], verts[b], verts[c]).Dot(n);
                // A face whose outward normal points along n is the top of material below the
                // plane. A zero-area face gives sign 0 and goes above.
                Emit(sign > 0 ? -1 : 1, (a, b, c));   // pointing with n → goes below
                continue;
            }

            // Exactly one vertex on the plane: the edge opposite it is the cut line.
            var (ia, ib, ic) = (a, b, c);
            // Signs are mixed here, so at most one vertex can be on the plane.
            int onCount = (sa == 0 ? 1 : 0) + (sb == 0 ? 1 : 0) + (sc == 0 ? 1 : 0);
            if (onCount == 1)
            {
                // Rotate so the on-plane vertex is ia and [ib, ic] crosses the plane.
                while (cls[ia] != 0) (ia, ib, ic) = (ib, ic, ia);
                int p2 = GetCross(ib, ic);
                // Rotating the vertex order keeps the winding, and ib and ic lie on opposite
                // sides.
                Emit(cls[ib], (ia, ib, p2));
                Emit(cls[ic], (ia, p2, ic));
                continue;
            }

            // None on the plane: one vertex is alone on its side. Split so the lone
            // vertex forms its triangle and the other two form the quad beneath it.
            if (cls[ia] == cls[ib])
            {
                (ia, ib, ic) = (ic, ia, ib);      // lone vertex first
            }
            else if (cls[ia] == cls[ic])
            {
                (ia, ib, ic) = (ib, ic, ia);
            }

            // After the rotation, ib and ic share a side and ia is alone. x lies on edge ia–ib and
            // y on edge ic–ia, and all three triangles keep the input winding.
            int x = GetCross(ia, ib);
            int y = GetCross(ic, ia);

            Emit(cls[ia], (ia, x, y));
            Emit(cls[ib], (x, ib, ic));
            // The quad x, ib, ic, y is split along the diagonal x–ic.
            Emit(cls[ib], (x, ic, y));
        }

        var upper = new TriangleMesh();
        // Both parts get the full vertex list so triangle indices stay valid. Unused vertices are
        // dropped by Compact.
        upper.Vertices.AddRange(verts);
        upper.Triangles.AddRange(above);

        var lower = new TriangleMesh();
        lower.Vertices.AddRange(verts);
        lower.Triangles.AddRange(below);

        int capLoops = 0;
        var builtBelow = new List<CapFeature>();
        var builtAbove = new List<CapFeature>();
        if (cap)
        {
            // The lower part's cap is its top, so it faces +n. The upper part's cap faces −n.
            capLoops += AddCap(lower, onPlane, n, capFacesPlus: true,
                belowFeatures, warnings, "lower part", builtBelow);
            capLoops += AddCap(upper, onPlane, n, capFacesPlus: false,
                aboveFeatures, warnings, "upper part", builtAbove);
        }

        // Compact away vertices the plane left behind on either side.
        var aboveMesh = MeshMath.Compact(upper);
        var belowMesh = MeshMath.Compact(lower);

        var result = new CutResult(aboveMesh, belowMesh, capLoops);
        // The Built lists are get-only, so they are filled after construction.
        result.BuiltBelow.AddRange(builtBelow);
        result.BuiltAbove.AddRange(builtAbove);
        return result;
    }

    // -----------------------------------------------------------------------------
    // Capping: the seam loops on the plane are triangulated.
    // -----------------------------------------------------------------------------

    /// <summary>
    /// Cap every planar open loop of <paramref name="part"/> that lies on the cut
    /// plane. This is what makes each half genuinely solid rather than a bowl that
    /// simply has nothing in it.
    /// </summary>
    /// <remarks>
    /// Holes in the cap matter: a tube seam is one outer loop plus one inner loop, and
    /// filling the inner one would leave a plug of cap material where the hole used to
    /// be. The loops are nested by projecting them onto the plane and using containment
    /// plus area sign, so a disc with several holes comes out right.
    /// </remarks>
    private static int AddCap(TriangleMesh part, List<bool> onPlane,
        Vec3 n, bool capFacesPlus, IReadOnlyList<CapFeature>? features, List<string>? warnings,
        string what, List<CapFeature> built)
    {
        if (part.Triangles.Count == 0) return 0;
        var topo = new MeshTopology(part);
        if (topo.OpenEdges == 0) return 0;

        // Only loops that actually lie in the plane belong to the cut. A mesh that was
        // already open elsewhere must not have its own rim capped by accident.
        var loops = topo.BoundaryLoops().Where(l => l.TrueForAll(i => onPlane[i])).ToList();
        if (loops.Count == 0) return 0;

        // Project onto the plane: 2-D work, 3-D output.
        var (uu, vv) = Triangulator.Basis(n);
        // Flipping one axis negates every signed area and mirrors the triangulator's winding. This
        // lets the same area > 0 rule and the same triangulation serve both halves, whose caps
        // face opposite ways.
        if (!capFacesPlus) vv = -vv;   // keep the cap's handedness consistent
        var pts2 = new Dictionary<int, Vec2>();
        foreach (var l in loops)
            foreach (int i in l)
                pts2[i] = new Vec2(part.Vertices[i].Dot(uu), part.Vertices[i].Dot(vv));

        var analyzed = loops
            .Select(l => (ring: l, area: SignedArea(l, pts2)))
            .Where(r => r.area != 0)
            .ToList();

        // Smallest outer ring first, so each hole goes to the tightest outer that holds it.
        var outer = analyzed.Where(r => r.area > 0).OrderBy(r => r.area).ToList();
        var holes = analyzed.Where(r => r.area < 0).ToList();

        var children = outer.Select(o => new List<List<int>> { o.ring }).ToList();
        foreach (var h in holes)
        {
            // The probe is offset to the left of the first edge. For a negative-area ring this
            // puts it just outside the hole, in the face around it. Example: an edge of length 10
            // puts it 1e-5 off.
            var p = Probe(h.ring, pts2);
            for (int k = 0; k < outer.Count; k++)
            {
                // Outer rings are sorted smallest first, so the first match is the tightest.
                if (PointInRing(p, outer[k].ring, pts2)) { children[k].Add(h.ring); break; }
            }
            // A hole inside no outer ring is dropped.
        }

        // Offset of the cut plane along n, to seat features on it.
        double a0 = n.Dot(part.Vertices[loops[0][0]]);

        // Connector features on the cut face. Each is seated over its own face, and only
        // if it fits within that face.
        var perGroupFeatures = outer.Select(_ =>
            new List<(CapFeature Feature, Vec2 Center)>()).ToList();
        if (features is not null && features.Count > 0)
        {
            // Built lazily, only if a hole is asked for, and then shared by all holes.
            MeshBvh? walls = null;
            foreach (var f in features)
            {
                var c2 = new Vec2(f.Center.Dot(uu), f.Center.Dot(vv));
                int home = -1;
                for (int k = 0; k < outer.Count && home < 0; k++)
                {
                    // children[k][0] is the outer ring itself.
                    if (!PointInRing(c2, children[k][0], pts2)) continue;
                    // A feature seated over a hole in this face is not placed there.
                    if (children[k].Skip(1).Any(h => PointInRing(c2, h, pts2))) continue;
                    // Fit: inside the planar face *and* at least its radius plus a margin
                    // away from every rim of it.
                    double clearance = children[k].Min(r => DistanceToRing(c2, r, pts2));
                    // Clearance is measured to the outer rim and to every hole rim. Example: a
                    // radius of 3 needs 3.5 of clear face.
                    if (clearance < f.Radius + 0.5) continue;
                    home = k;
                }
                if (home < 0)
                {
                    warnings?.Add($"{what}: connector at {Fmt(f.Center)} does not fit " +
                        "inside the cut face - skipped");
                    continue;
                }
                // A hole is only built if a slightly larger probe around it stays clear of
                // the part's walls; one that would break through is skipped.
                if (f.Offset < 0)
                {
                    walls ??= new MeshBvh(part, 4);
                    // The feature centre is projected onto the cut plane.
                    var mid = f.Center - n * (n.Dot(f.Center) - a0);
                    // The walls BVH holds no cap triangles yet, because caps are triangulated in
                    // the later loop. Starting the probe 0.05 off the face keeps it clear of the
                    // wall rim that lies on the cut plane.
                    var probe = FeatureProbe(f, mid, uu, vv, capFacesPlus ? n : -n, 0.05, 0.4);
                    if (new MeshBvh(probe, 4).Intersects(walls))
                    {
                        warnings?.Add($"{what}: hole at {Fmt(f.Center)} would break " +
                            "through the part - skipped");
                        continue;
                    }
                }
                perGroupFeatures[home].Add((f, c2));
                built.Add(f);
            }
        }

        for (int gi = 0; gi < outer.Count; gi++)
        {
            var group = children[gi];
            // Feature polygons join the triangulation as holes, so the cap is cut around
            // them and the feature is then glued to its rim below.
            var feats = perGroupFeatures[gi];
            var ring2 = new List<Vec2>();
            var ring3 = new List<int>();          // parallel to ring2: part vertex indices
            var rings = new List<IReadOnlyList<int>>();
            foreach (var hole in group)
            {
                // All rings are flattened into ring2. rings holds indices into ring2, and ring3
                // maps each one back to a part vertex.
                var idx = new int[hole.Count];
                for (int k = 0; k < hole.Count; k++)
                {
                    idx[k] = ring2.Count;
                    ring2.Add(pts2[hole[k]]);
                    ring3.Add(hole[k]);
                }
                rings.Add(idx);
            }
            var featureRings = new List<(CapFeature F, int[] Verts)>();
            foreach (var (f, c2) in feats)
            {
                // Fewer than 8 sides is raised to 8.
                int segs = Math.Max(8, f.Segments);
                var idx = new int[segs];
                var top = new int[segs];
                // The rim is seated on the cut plane, around the feature's centre
                // projected onto it.
                var mid = f.Center - n * (n.Dot(f.Center) - a0);
                for (int k = 0; k < segs; k++)
                {
                    double a = System.Math.Tau * k / segs;
                    var p = c2 + new Vec2(Math.Cos(a), Math.Sin(a)) * f.Radius;
                    // Uses the same uu and vv as the 2-D ring, including the flipped vv, so the
                    // 3-D rim matches the triangulated outline.
                    var q = mid + (uu * (p.X - c2.X) + vv * (p.Y - c2.Y));
                    // Rim vertices are shared by the cap and the feature walls, so the feature
                    // welds to the cap along its rim.
                    top[k] = part.Vertices.Count;
                    part.Vertices.Add(q);
                    onPlane.Add(true);
                    idx[k] = ring2.Count;
                    ring2.Add(p);
                    ring3.Add(top[k]);
                }
                rings.Add(idx);
                featureRings.Add((f, top));
            }

            // Each feature's rim gets its walls and end face.
            foreach (var (f, top) in featureRings)
                AddFeatureWalls(part, top, f, capFacesPlus ? n : -n);

            // Triangulate the face with its holes and feature rims, skipping degenerate
            // triangles.
            var tris = Triangulator.Triangulate(ring2, rings);
            foreach (var (a, b, c) in tris)
            {
                int p = ring3[a], q = ring3[b], sVertex = ring3[c];
                // A triangle whose corners map to the same part vertex would have no area.
                if (p == q || q == sVertex || p == sVertex) continue;
                // Keep the triangulator's winding.
                part.Triangles.Add((p, q, sVertex));
            }
        }
        // Each outer ring and its holes count, but feature rims and dropped holes do not.
        return children.Sum(g => g.Count);
    }

    /// <summary>Millimetres at print precision - an invariant-culture, rounded form,
    /// so a locale's decimal comma and a float's 16 digits both stay out of the log.</summary>
    private static string Fmt(Vec3 p) =>
        FormattableString.Invariant($"({p.X:0.##}, {p.Y:0.##}, {p.Z:0.##})");

    /// <summary>
    /// Closest distance from a point to a polygon's rim, in the same units as the
    /// ring - so a feature can be sized against the space actually left around it.
    /// </summary>
    private static double DistanceToRing(Vec2 q, List<int> ring, Dictionary<int, Vec2> p)
    {
        double best = double.MaxValue;
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var a = p[ring[i]];
            var d = p[ring[(i + 1) % n]] - a;
            double len2 = d.Dot(d);
            // A zero-length edge is measured from its start point. Otherwise the nearest point is
            // clamped to the segment.
            double t = len2 > 0 ? Math.Clamp((q - a).Dot(d) / len2, 0, 1) : 0;
            best = Math.Min(best, (q - (a + d * t)).Length);
        }
        return best;
    }

    /// <summary>
    /// A test body around a feature: its rim widened by <paramref name="wall"/>, set
    /// <paramref name="gap"/> off the cut face, and walled and closed down to the
    /// feature's depth plus <paramref name="wall"/>. Used to check whether a hole would
    /// break through the part.
    /// </summary>
    private static TriangleMesh FeatureProbe(CapFeature f, Vec3 c3,
        Vec3 u, Vec3 v, Vec3 capN, double gap, double wall)
    {
        var d = new TriangleMesh();
        int n = Math.Max(8, f.Segments);
        // Negative for a hole, positive for a dowel. An offset of 0 gives a flat ring.
        double sgn = Math.Sign(f.Offset);
        var idx = new int[n];
        for (int k = 0; k < n; k++)
        {
            double a = System.Math.Tau * k / n;
            idx[k] = d.Vertices.Count;
            d.Vertices.Add(c3 + (u * Math.Cos(a) + v * Math.Sin(a)) * (f.Radius + wall)
                              + capN * (sgn * gap));
        }
        // Worked numbers with the 0.05 gap and 0.4 wall: the probe ring sits 0.05 into the part,
        // and its offset grows by 0.35. For a hole of Offset −5 the probe spans −0.05 to −5.4
        // along the cap normal, so it reaches 0.4 past the hole's floor and 0.4 beyond its rim.
        AddFeatureWalls(d, idx, f with { Offset = f.Offset + sgn * (wall - gap) }, capN);
        return d;
    }

    /// <summary>
    /// Extrude a feature's rim by <paramref name="f"/>'s offset along the cap normal:
    /// side walls from the rim to the offset ring, closed with a fan on its centroid.
    /// </summary>
    private static void AddFeatureWalls(TriangleMesh part, int[] top, CapFeature f, Vec3 capN)
    {
        int n = top.Length;
        var depth = capN * f.Offset;
        var bot = new int[n];
        for (int k = 0; k < n; k++)
        {
            bot[k] = part.Vertices.Count;
            part.Vertices.Add(part.Vertices[top[k]] + depth);
        }
        for (int k = 0; k < n; k++)
        {
            int k1 = (k + 1) % n;
            part.Triangles.Add((top[k], top[k1], bot[k1]));
            part.Triangles.Add((top[k], bot[k1], bot[k]));
        }

        // Close the end with a fan on its centroid.
        var centroid = Vec3.Zero;
        foreach (var b in bot) centroid += part.Vertices[b];
        // For a regular rim this is the rim's centre moved by the offset.
        centroid /= n;
        int center = part.Vertices.Count;
        part.Vertices.Add(centroid);
        for (int k = 0; k < n; k++)
            part.Triangles.Add((center, bot[k], bot[(k + 1) % n]));
    }

    private static double SignedArea(List<int> ring, Dictionary<int, Vec2> p)
    {
        double s = 0;
        for (int k = 0, n = ring.Count; k < n; k++)
        {
            var a = p[ring[k]];
            var b = p[ring[(k + 1) % n]];
            // Shoelace sum. Example: the unit square (0,0), (1,0), (1,1), (0,1) gives area 1.
            s += a.Cross(b);
        }
        return s / 2;
    }

    /// <summary>
    /// A point just beside the loop's first edge, for a containment test.
    /// </summary>
    private static Vec2 Probe(List<int> ring, Dictionary<int, Vec2> p)
    {
        var a = p[ring[0]];
        var b = p[ring[1]];
        var mid = (a + b) * 0.5;
        var d = b - a;
        double len = d.Length;
        if (len == 0) return a;
        var perp = new Vec2(-d.Y, d.X) / len;
        return mid + perp * (len * 1e-6);
    }

    private static bool PointInRing(Vec2 q, List<int> ring, Dictionary<int, Vec2> p)
    {
        bool inside = false;
        for (int i = 0, n = ring.Count, j = n - 1; i < n; j = i++)
        {
            var pi = p[ring[i]];
            var pj = p[ring[j]];
            // Even-odd ray cast towards +X. The half-open Y test counts a vertex on the ray once
            // and skips horizontal edges, so the division never hits a zero denominator.
            if ((pi.Y > q.Y) != (pj.Y > q.Y) &&
                q.X < (pj.X - pi.X) * (q.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    // -----------------------------------------------------------------------------
    // Exact triangle ∩ plane, exposed for the slicer.
    // -----------------------------------------------------------------------------

    /// <summary>
    /// The segment where a triangle crosses a plane, or <c>null</c> if it does not.
    /// Endpoints are ordered so that the segment is directed counter-clockwise about
    /// the triangle's own normal - i.e. outward-facing when turned into a contour.
    /// </summary>
    public static (Vec3 A, Vec3 B)? TrianglePlaneSegment(
        Vec3 p0, Vec3 p1, Vec3 p2, Vec3 n, double d)
    {
        // Exact zero comparisons here, with no tolerance, unlike Cut.
        double s0 = n.Dot(p0) - d;
        double s1 = n.Dot(p1) - d;
        double s2 = n.Dot(p2) - d;

        Span<Vec3> outPts = stackalloc Vec3[3];
        int cnt = 0;

        // A triangle lying in the plane gives no segment. One with an edge in the plane
        // gives that edge, but only when its third vertex is below, so an edge shared
        // with a neighbour above is not emitted twice.
        int onCount = (s0 == 0 ? 1 : 0) + (s1 == 0 ? 1 : 0) + (s2 == 0 ? 1 : 0);
        if (onCount == 3) return null;
        if (onCount == 2)
        {
            // This is the sign of the one vertex off the plane.
            if ((s0 != 0 ? s0 : s1 != 0 ? s1 : s2) > 0) return null;
            // The edge's endpoints keep the triangle's cyclic order.
            if (s0 != 0)       { outPts[cnt++] = p1; outPts[cnt++] = p2; }
            else if (s1 != 0)  { outPts[cnt++] = p2; outPts[cnt++] = p0; }
            else               { outPts[cnt++] = p0; outPts[cnt++] = p1; }
        }
        else
        {
            if (s0 == 0) outPts[cnt++] = p0;
            if (s1 == 0) outPts[cnt++] = p1;
            if (s2 == 0) outPts[cnt++] = p2;

            static void Edge(Vec3 p, Vec3 q, double dp, double dq, Span<Vec3> buf, ref int cnt)
            {
                // Strict signs, so a vertex lying on the plane, already added above, is not added
                // twice.
                if ((dp < 0 && dq > 0) || (dp > 0 && dq < 0))
                    buf[cnt++] = p + (q - p) * (dp / (dp - dq));
            }
            Edge(p0, p1, s0, s1, outPts, ref cnt);
            Edge(p1, p2, s1, s2, outPts, ref cnt);
            Edge(p2, p0, s2, s0, outPts, ref cnt);

            // One point means the triangle only touches the plane at a vertex.
            if (cnt != 2) return null;
        }

        var a = outPts[0];
        var b = outPts[1];

        // Orient with the triangle: the contour must run CCW about the outward normal.
        var fn = MeshMath.RawNormal(p0, p1, p2);
        // The direction is set by n × face normal alone, whatever order the points were found in.
        if ((b - a).Dot(n.Cross(fn)) < 0) (a, b) = (b, a);
        return (a, b);
    }

    /// <summary>Convenience overload: horizontal cut at <paramref name="z"/>.</summary>
    public static CutResult CutZ(TriangleMesh mesh, double z, bool cap = true) =>
        Cut(mesh, new Vec3(0, 0, z), Vec3.UnitZ, cap);
}
