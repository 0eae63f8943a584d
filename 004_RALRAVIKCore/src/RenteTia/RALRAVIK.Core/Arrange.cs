using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// Bounded bin packing on the bed: 2D irregular packing with convex
/// collision, rotations from a configured step set, minimum spacing, and edge margins
/// expressed through deterministic collision space (insets + offsets), never through
/// runtime UI checks. This engine ships a convex-hull slide-and-orient engine (no-fit
/// polygon + rotation search) that is fully deterministic.
public static class Arrange
{
    /// <summary>
    /// Null options fall back to a default NestOptions, and no fixed obstacles are used.
    /// </summary>
    public static List<ArrangeResult> Pack(
        IReadOnlyList<IReadOnlyList<Vec2>> footprints,
        NestOptions? options = null) => Pack(footprints, options ?? new NestOptions(), null);

    /// <summary>Pack with additional immovable obstacle footprints (e.g. parts already placed by a
    /// previous prefix placement). Their collision space is offset by half the spacing, matching the
    /// movable footprints, so the queue packs *around* the locked parts and never overlaps them. All
    /// coordinates are absolute plate coordinates (the result positions are absolute too).</summary>
    public static List<ArrangeResult> Pack(
        IReadOnlyList<IReadOnlyList<Vec2>> footprints,
        NestOptions opt,
        IReadOnlyList<IReadOnlyList<Vec2>>? fixedObstacles)
    {
        int n = footprints.Count;
        var hulls = new List<Vec2>[n];
        var centroids = new Vec2[n];
        for (int i = 0; i < n; i++) {
            var hull = ConvexHull2D.Hull(footprints[i]);
            // The true centroid (zero for empty, p0 for degenerate single points).
            var c = hull.Count >= 3
                ? ConvexHull2D.Centroid(hull)
                : hull.Count > 0 ? hull.Aggregate(Vec2.Zero, (s, p) => s + p) / hull.Count
                    : Vec2.Zero;
            // Hulls are stored centred on their centroid, so each piece rotates about that
            // centroid and a result Position is where the centroid lands.
            hulls[i] = hull.Select(p => p - c).ToList();
            centroids[i] = c;          // footprint true centroid for exact placement math
        }

        // With no explicit Target, pieces gather around the circle centre or the rectangle's
        // midpoint.
        Vec2 defTarget = opt.Shape == BedShape.Circle ? opt.CircleCenter : (opt.BedMin + opt.BedMax) * 0.5;
        var results = Greedy(hulls, centroids, opt, opt.Target ?? defTarget, fixedObstacles);

        int placedCount = results.Count(r => r.Placed);
        // The corner retry runs only for rectangles, only when some piece was left out, and only
        // when no Target was given. It replaces the centred result only when it places strictly
        // more pieces.
        if (placedCount < n && opt.Shape == BedShape.Rectangle) {
            // "Lower-left first": try the bin-front/origin start; keep the better result.
            if (opt.Target == null) {
                var alt = Greedy(hulls, centroids, opt, opt.BedMin + new Vec2(opt.EdgeMargin, opt.EdgeMargin), fixedObstacles);
                int altCount = alt.Count(r => r.Placed);
                if (altCount > placedCount) {
                    // Normalise every placed piece onto the bed centre (translation-invariant —
                    // only when no fixed obstacles pin the coordinate frame).
                    if (fixedObstacles == null || fixedObstacles.Count == 0) {
                    // altCount > placedCount >= 0 here, so at least one piece is placed and these
                    // bounds end up finite.
                    double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                    for (int i = 0; i < n; i++) {
                        var r = alt[i];
                        if (r.Placed) {
                            foreach (var p in ConvexHull2D.Rotate(hulls[i], r.Rotation)) {
                                var wp = p + r.Position;
                                minx = Math.Min(minx, wp.X); miny = Math.Min(miny, wp.Y);
                                maxx = Math.Max(maxx, wp.X); maxy = Math.Max(maxy, wp.Y);
                            }
                        }
                    }
                    // The usable area is symmetric about defTarget, so a layout whose box fits
                    // inside it still fits once that box is centred, and a uniform shift keeps
                    // every gap. Example: box x 5..105 on a 0..200 bed gives a shift of +45.
                    var shift = defTarget - new Vec2((minx + maxx) / 2, (miny + maxy) / 2);
                    for (int i = 0; i < n; i++) {
                        var r = alt[i];
                        if (r.Placed) { alt[i] = r with { Position = alt[i].Position + shift }; }
                    }
                    }
                    results = alt;
                    placedCount = altCount;
                }
            }
        }
        return results;
    }

    /// <summary>Deterministic first-fit decreasing engine: largest footprints first, each placed at
    /// the candidate minimizing distance to the configured target across all rotations. Footprints
    /// are inflated by half the configured spacing so the visual gap is at least Spacing; edge
    /// margins clip the usable bed, so no runtime checks ever inspect margins.</summary>
    private static List<ArrangeResult> Greedy(
        List<Vec2>[] hulls, Vec2[] centroids, NestOptions opt, Vec2 target,
        IReadOnlyList<IReadOnlyList<Vec2>>? fixedObstacles)
    {
        int n = hulls.Length;
        var results = new ArrangeResult[n];
        // Pieces and obstacles each grow by half the spacing, so two touching grown outlines leave
        // a full Spacing gap. Spacing 2 grows each by 1.
        double halfSpacing = opt.Spacing / 2.0;

        // Collision space (convex, true outer offset by halfSpacing) of every immovable fixed
        // obstacle — pieces may not intrude into it, so a queue packed around placed parts leaves a
        // genuine spacing gap rather than overlapping them.
        var fixedSpace = new List<List<Vec2>>();
        if (fixedObstacles != null) {
            foreach (var o in fixedObstacles)
                fixedSpace.Add(ConvexHull2D.OffsetConvex(ConvexHull2D.Hull(o), halfSpacing));
        }

        // Largest absolute area goes first, and equal areas keep input order, so the packing order
        // is deterministic.
        var order = Enumerable.Range(0, n).OrderByDescending(i => Math.Abs(ConvexHull2D.SignedArea(hulls[i]))).ThenBy(i => i).ToList();
        foreach (int i in order) {
            // Rotations counts evenly spaced angles over a full turn, so 4 gives 0°, 90°, 180° and
            // 270°. Zero or a negative value means a single unrotated try.
            int steps = Math.Max(1, opt.Rotations);
            bool hasBest = false;
            double bestScore = double.MaxValue;
            Vec2 bestPos = default;
            double bestRot = 0.0;
            List<Vec2>? bestHull = null;
            for (int s = 0; s < steps; s++) {
                double rot = Math.Tau * s / steps;
                var rotated = rot == 0 ? hulls[i] : ConvexHull2D.Rotate(hulls[i], rot);
                var inflated = ConvexHull2D.OffsetConvex(rotated, halfSpacing);     // collision space at origin
                // fs ⊕ (−inflated) is the set of reference points where the grown piece would
                // overlap fs. A point on its boundary is only a touch; a point strictly inside
                // collides.
                var neg = inflated.Select(p => new Vec2(-p.X, -p.Y)).ToList();      // −inflated (for NFPs)
                var obsNfps = fixedSpace.Select(fs => ConvexHull2D.MinkowskiSum(fs, neg)).ToList();

                foreach (var cand in Candidates(obsNfps, target).Concat(BedCandidates(rotated, opt, target, obsNfps))) {
                    // Bed containment uses the un-grown outline, so edge margins are measured to
                    // the piece itself, not to its spacing offset.
                    if (!InsideBed(rotated, cand, opt)) { continue; }
                    bool collides = false;
                    foreach (var nfp in obsNfps) {
                        if (ConvexHull2D.StrictlyInsideConvex(nfp, cand, eps: 1e-6)) { collides = true; break; }
                    }
                    if (collides) { continue; }
                    // Each later rotation step adds 1e-6, and the strict < keeps the earliest
                    // candidate on ties, so equal positions favour fewer rotation steps.
                    double score = (cand - target).Length + 1e-6 * s;
                    if (score < bestScore) {
                        bestScore = score;
                        bestPos = cand;
                        bestRot = rot;
                        hasBest = true;
                        bestHull = inflated;
                    }
                }

                // Also consider placing the piece as-is (without insetting into the bed):
                // accept pieces that barely fit (essentially on the bed edge) so tight
                // "fit exactly on the bed" layouts can still place.
                if (fixedSpace.Count == 0) {
                    var clamped = ClampIntoBed(rotated, target, opt);
                    if (clamped.HasValue && InsideBed(rotated, clamped.Value, opt)) {
                        double s2 = (clamped.Value - target).Length + 1e-6 * s;
                        if (s2 < bestScore) {
                            bestScore = s2;
                            bestPos = clamped.Value;
                            bestRot = rot;
                            hasBest = true;
                            bestHull = inflated;
                        }
                    }
                }
            }

            if (!hasBest) {
                // An unplaced piece reports its own centroid with no rotation, which is its
                // original location.
                results[i] = new ArrangeResult(Placed: false, Position: centroids[i], Rotation: 0.0, Centroid: centroids[i]);
            } else {
                results[i] = new ArrangeResult(Placed: true, Position: bestPos, Rotation: bestRot, Centroid: centroids[i]);
                // The grown outline is stored, so later pieces also grow by half the spacing and
                // the gap between pieces is the full Spacing.
                fixedSpace.Add(bestHull!.Select(p => p + bestPos).ToList());           // treat placed part as collision space immediately
            }
        }
        // Results stay indexed by input order, not by packing order.
        return results.ToList();
    }

    /// <summary>Candidates for the final piece position: the target itself, every NFP vertex, a
    /// nudged point on each NFP edge closest to the target, and the crossings of overlapping NFPs.</summary>
    private static IEnumerable<Vec2> Candidates(List<List<Vec2>> nfps, Vec2 target)
    {
        // The target is yielded first, so when it is free it wins every tie.
        yield return target;
        foreach (var nfp in nfps) {
            int m = nfp.Count;
            for (int k = 0; k < m; k++) {
                var a = nfp[k];
                var b = nfp[(k + 1) % m];
                yield return a;
                // A nudged skim point just outside the edge, where it is closest to the target —
                // a zero-measure contact becomes a strict (resolvable) overlap, pushing the
                // candidate off the edge.
                var ed = b - a;
                // Zero-length edges from repeated vertices are skipped, which avoids a division by
                // zero.
                double el2 = ed.Dot(ed);
                if (el2 > 0) {
                    // Projects the target onto the edge, limited to the segment ends.
                    double tcl = Math.Clamp((target - a).Dot(ed) / el2, 0.0, 1.0);
                    var cp = a + ed * tcl;
                    // (ed.Y, −ed.X) is the right-hand normal, which points outward only for a
                    // counter-clockwise ring.
                    var inN = new Vec2(ed.Y, -ed.X) / Math.Sqrt(el2);
                    yield return cp + inN * 1e-6;
                }
            }
        }
        // Two-sided interior wedges: for pairs of NFPs whose boxes overlap, the points where an
        // edge of one crosses an edge of the other are the only candidates strictly inside BOTH
        // NFPs (so both wedge parts resolve) — a zero-measure touch point would fool the strict
        // collision test, hence the nudged skim candidate too.
        for (int a = 0; a < nfps.Count; a++) {
            var ba = Box(nfps[a]);
            for (int b = a + 1; b < nfps.Count; b++) {
                var bb = Box(nfps[b]);
                if (ba.MaxX < bb.MinX || bb.MaxX < ba.MinX || ba.MaxY < bb.MinY || bb.MaxY < ba.MinY) { continue; }
                var A = nfps[a]; var B = nfps[b];
                for (int i = 0; i < A.Count; i++) {
                    for (int j = 0; j < B.Count; j++) {
                        if (SegSeg(A[i], A[(i + 1) % A.Count], B[j], B[(j + 1) % B.Count], out var x)) {
                            yield return x;
                        }
                    }
                }
            }
        }
    }

    /// <summary>Extra candidates from the bed: the four box corners (for rectangles), touches with
    /// bed edges (NFP vs reversed bed edge segments), and the target projected onto the bed.</summary>
    private static IEnumerable<Vec2> BedCandidates(List<Vec2> shape, NestOptions o, Vec2 target, List<List<Vec2>> nfps)
    {
        if (shape.Count == 0) { yield break; }

        var ring = new List<Vec2>();
        if (o.Shape == BedShape.Rectangle) {
            // lx..hx and ly..hy bound the reference positions that keep every vertex inside the
            // margins. Bed 0..200, margin 5 and x extent −10..10 give 15..185.
            double lx = o.BedMin.X + o.EdgeMargin - shape.Min(p => p.X);
            double hx = o.BedMax.X - o.EdgeMargin - shape.Max(p => p.X);
            double ly = o.BedMin.Y + o.EdgeMargin - shape.Min(p => p.Y);
            double hy = o.BedMax.Y - o.EdgeMargin - shape.Max(p => p.Y);
            // Only this rotation yields no candidates; the other rotations are still tried.
            if (lx > hx || ly > hy) { yield break; }    // does not fit even at no rotation
            ring.AddRange(new[] { new Vec2(lx, ly), new Vec2(hx, ly), new Vec2(hx, hy), new Vec2(lx, hy) });
            // Bed-edge projections of the target: a centred part can only touch a bed edge while the
            // other stays clear, so these clamped positions are the targeted touch points.
            yield return new Vec2(Math.Clamp(target.X, lx, hx), ly);
            yield return new Vec2(Math.Clamp(target.X, lx, hx), hy);
            yield return new Vec2(lx, Math.Clamp(target.Y, ly, hy));
            yield return new Vec2(hx, Math.Clamp(target.Y, ly, hy));
        } else {
            // r is the farthest vertex from the centroid, so any reference point within outer of
            // the centre keeps the whole piece inside. Diameter 220, margin 5 and r 30 give 75.
            double r = shape.Max(p => p.Length);
            double outer = o.CircleDiameter / 2.0 - o.EdgeMargin - r;
            if (outer < 0) { yield break; }
            // The 96 ring points are 3.75° apart; when outer is 0 they all collapse onto the
            // centre.
            for (int k = 0; k < 96; k++) {
                double ang = Math.Tau * k / 96.0;
                ring.Add(o.CircleCenter + new Vec2(Math.Cos(ang), Math.Sin(ang)) * outer);
            }
        }
        foreach (var p in ring) { yield return p; }

        for (int e = 0; e < ring.Count; e++) {
            var a = ring[e];
            var b = ring[(e + 1) % ring.Count];
            // Touch points spread along the bed edge: a piece that is long relative to the bed
            // can only contact the edge at spread positions (a single midpoint contact is not
            // free space, so the sparse NFP candidates would all fail) — checked first so the
            // earliest packed pieces still reach the bed edges.
            for (int k = 1; k < 8; k++) { yield return a + (b - a) * (k / 8.0); }
            foreach (var nfp in nfps) {
                for (int i = 0; i < nfp.Count; i++) {
                    if (SegSeg(a, b, nfp[i], nfp[(i + 1) % nfp.Count], out var x)) { yield return x; }
                }
            }
        }
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) Box(List<Vec2> p)
    {
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        foreach (var q in p) {
            mnx = Math.Min(mnx, q.X); mny = Math.Min(mny, q.Y);
            mxx = Math.Max(mxx, q.X); mxy = Math.Max(mxy, q.Y);
        }
        return (mnx, mny, mxx, mxy);
    }

    private static bool SegSeg(Vec2 a, Vec2 b, Vec2 c, Vec2 d, out Vec2 x)
    {
        x = default;
        var r = b - a;
        var s = d - c;
        double den = r.Cross(s);
        // Parallel, collinear or zero-length segments give no crossing, even when they overlap.
        if (Math.Abs(den) < 1e-15) { return false; }
        double t = (c - a).Cross(s) / den;
        double u = (c - a).Cross(r) / den;
        // Ends are inclusive, so segments meeting at an endpoint still count as crossing.
        if (t < 0 || t > 1 || u < 0 || u > 1) { return false; }
        x = a + r * t;
        return true;
    }

    private static bool InsideBed(List<Vec2> shape, Vec2 pos, NestOptions o)
    {
        // The tolerance lets exact edge contacts and clamped positions pass despite rounding.
        const double eps = 1e-6;
        // For either bed shape, testing vertices is enough, because a convex outline lies inside a
        // convex bed when all its vertices do. An empty shape always fits.
        if (o.Shape == BedShape.Rectangle) {
            foreach (var p0 in shape) {
                var p = p0 + pos;
                if (p.X < o.BedMin.X + o.EdgeMargin - eps || p.X > o.BedMax.X - o.EdgeMargin + eps ||
                    p.Y < o.BedMin.Y + o.EdgeMargin - eps || p.Y > o.BedMax.Y - o.EdgeMargin + eps) {
                    return false;
                }
            }
            return true;
        }
        double r = o.CircleDiameter / 2.0 - o.EdgeMargin + eps;
        foreach (var p0 in shape) {
            if ((p0 + pos - o.CircleCenter).Length > r) { return false; }
        }
        return true;
    }

    /// <summary>Clamp a convex shape into the bed (minimal translation); null if it cannot fit.</summary>
    private static Vec2? ClampIntoBed(List<Vec2> shape, Vec2 target, NestOptions o)
    {
        // An empty shape has nothing to clamp, so the target is kept.
        if (shape.Count == 0) { return target; }
        if (o.Shape == BedShape.Rectangle) {
            double minx = shape.Min(p => p.X), maxx = shape.Max(p => p.X);
            double miny = shape.Min(p => p.Y), maxy = shape.Max(p => p.Y);
            double lx = o.BedMin.X + o.EdgeMargin - minx, hx = o.BedMax.X - o.EdgeMargin - maxx;
            double ly = o.BedMin.Y + o.EdgeMargin - miny, hy = o.BedMax.Y - o.EdgeMargin - maxy;
            if (lx > hx || ly > hy) { return null; }
            return new Vec2(Math.Clamp(target.X, lx, hx), Math.Clamp(target.Y, ly, hy));
        }
        // For a circle the target is ignored: the shape's minimal enclosing circle is centred on
        // the bed centre. It fits when that circle's radius is within the usable radius.
        var (c, r) = ConvexHull2D.MinEnclosingCircle(shape);
        if (r > o.CircleDiameter / 2.0 - o.EdgeMargin) { return null; }
        return o.CircleCenter - c;
    }

    /// <summary>
    /// Pack a project's objects using the same deterministic engine. Each object's XY footprint
    /// comes from its world mesh. Objects too large for the bed stay where
    /// they are (honest report). Returns the number actually moved.
    /// </summary>
    public static int ArrangeObjects(IReadOnlyList<ModelObject> objects, NestOptions? options = null)
    {
        options ??= new NestOptions();
        var footprints = objects.Select(o => ConvexHull2D.FootprintXY(MeshMath.WorldMesh(o))).ToList();
        var results = Pack(footprints, options);
        int n = 0;
        for (int i = 0; i < objects.Count; i++) {
            var r = results[i];
            if (!r.Placed) { continue; }
            n++;
            // Exact placement: rotate the centred footprint by r.Rotation and move so its TRUE
            // centroid lands on the target (a bounding-box centre would drift off-bed rotated).
            var m = Transform3.Translation(new Vec3(r.Position.X, r.Position.Y, 0)) *
                    Transform3.Rotation(Vec3.UnitZ, r.Rotation) *
                    Transform3.Translation(new Vec3(-r.Centroid.X, -r.Centroid.Y, 0));
            Placement.Apply(objects[i], m);
        }
        // Counts every placed object, including one whose placement leaves it where it was.
        return n;
    }

    /// <summary>Footprint of a placed piece (rotation + position applied) — for tests.</summary>
    public static List<Vec2> PlacedFootprint(IReadOnlyList<Vec2> footprint, ArrangeResult r)
        => ConvexHull2D.Rotate(ConvexHull2D.Hull(footprint).Select(p => p - r.Centroid).ToList(), r.Rotation)
            .Select(p => p + r.Position).ToList();
}
