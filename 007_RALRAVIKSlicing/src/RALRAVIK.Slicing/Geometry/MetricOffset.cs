using Clipper2Lib;

namespace RALRAVIK.Slicing.Geometry;

/// <summary>Curvilinear offsetting by polygon support function.</summary>
public static class MetricOffset {
    /// <summary>Input segment length cap before offsetting.</summary>
    private const double MaxSegment = 0.5;

    /// <summary>Arc discretization step.</summary>
    private const double ArcStep = 0.2617993877991494;   // π/12

    /// <summary>Non-convex turn above which the original vertex is emitted at the joint.</summary>
    private const double MinJointTurn = 0.03490658503988659;     // 2°

    /// <summary>Offset every solid by signed distance <paramref name="d"/>, moving each edge by the support of the local <paramref name="metric"/> ball and filling convex joints with arcs, then union the results.</summary>
    public static System.Collections.Generic.List<RALRAVIK.Contracts.ExPolygon> OffsetSolids(
        System.Collections.Generic.IReadOnlyList<RALRAVIK.Contracts.Polygon2> solids, double d,
        System.Func<RALRAVIK.Contracts.Vec2, (double MXX, double MXZ, double MZZ)> metric) {
        var union = new Paths64();
        var mag = System.Math.Abs(d);
        var outward = d > 0;
        foreach (var raw in solids) {
            if (raw.Points.Count < 3) continue;
            // Making every outline counter-clockwise makes (e.Y, -e.X) the outward normal and
            // gives every path positive winding for the union.
            var pts = Densify(raw.SignedArea() >= 0 ? raw.Points : raw.Points.AsEnumerable().Reverse().ToList(), MaxSegment);
            // A zero offset still sends the densified, reoriented outline through the union.
            if (d == 0) { union.Add(RALRAVIK.Core.Polygons.PolyOps.ToPath(new RALRAVIK.Contracts.Polygon2(pts))); continue; }
            var n = pts.Count;
            var disp = new RALRAVIK.Contracts.Vec2[n]; var unit = new RALRAVIK.Contracts.Vec2[n]; var keep = new bool[n];
            for (var i = 0; i < n; i++) {
                RALRAVIK.Contracts.Vec2 e = pts[(i + 1) % n] - pts[i];
                var l = e.Length;
                // Near-zero edges get no displacement and are skipped both as edges and as joint
                // partners.
                if (l < 1e-9) continue;
                RALRAVIK.Contracts.Vec2 nrm = new(e.Y / l, -e.X / l);
                var s = Support((pts[i] + pts[(i + 1) % n]) * 0.5, nrm, mag, metric);
                // The metric ball is symmetric, so the inward displacement is the negated outward
                // support.
                disp[i] = outward ? s : s * -1;
                unit[i] = e / l;
                keep[i] = true;
            }
            var raw2 = new System.Collections.Generic.List<RALRAVIK.Contracts.Vec2>(2 * n + 16);
            for (var i = 0; i < n; i++) {
                if (!keep[i]) continue;
                var end = pts[(i + 1) % n];
                raw2.Add(pts[i] + disp[i]);
                raw2.Add(end + disp[i]);
                var j = (i + 1) % n;
                // This finds the next non-degenerate edge. Landing back on i means only one edge
                // remains, so there is no joint.
                for (var guard = 0; guard < n && !keep[j]; j = (j + 1) % n, guard++) { }
                if (j == i) continue;
                var turn = System.Math.Atan2(unit[i].Cross(unit[j]), unit[i].Dot(unit[j]));
                // Left turns are convex on a counter-clockwise outline, so they get an arc when
                // growing and right turns get one when shrinking. On the other side, turns past
                // MinJointTurn pass through the original vertex, and the Positive union resolves
                // the crossing.
                if (outward ? turn > 1e-12 : turn < -1e-12)
                    AddArc(raw2, end, disp[i], disp[j], mag, metric(end), outward);
                else if (System.Math.Abs(turn) > MinJointTurn) raw2.Add(end);
            }
            if (raw2.Count >= 3) union.Add(RALRAVIK.Core.Polygons.PolyOps.ToPath(new RALRAVIK.Contracts.Polygon2(raw2)));
        }
        if (union.Count == 0) return new System.Collections.Generic.List<RALRAVIK.Contracts.ExPolygon>();
        var cl = new Clipper64();
        cl.AddSubject(union);
        var tree = new PolyTree64();
        cl.Execute(ClipType.Union, FillRule.Positive, tree);
        return RALRAVIK.Core.Polygons.PolyOps.FromTree(tree);
    }

    /// <summary>Farthest point of the metric ball {x : xᵀGx ≤ d²}, G taken from <paramref name="metric"/> at <paramref name="at"/>, along unit <paramref name="n"/>.</summary>
    public static RALRAVIK.Contracts.Vec2 Support(RALRAVIK.Contracts.Vec2 at, RALRAVIK.Contracts.Vec2 n, double d,
                                             System.Func<RALRAVIK.Contracts.Vec2, (double MXX, double MXZ, double MZZ)> metric) {
        // G must be positive definite. If det ≤ 0, the code divides by zero or takes the root of a
        // negative.
        var (a, b, c) = metric(at);
        var det = a * c - b * b;
        // w = G⁻¹n and the support is d·w/√(nᵀG⁻¹n). Example: G = diag(4, 1) and n = (1, 0) give w
        // = (0.25, 0) and support (d/2, 0).
        RALRAVIK.Contracts.Vec2 w = new((c * n.X - b * n.Y) / det, (-b * n.X + a * n.Y) / det);
        return w * (d / System.Math.Sqrt(n.Dot(w)));
    }

    /// <summary>Elliptic arc of the local metric ball centred at the vertex, from offset <paramref name="s0"/> to <paramref name="s1"/>, stepped at equal parametric angles along the ellipse's principal axes.</summary>
    private static void AddArc(System.Collections.Generic.List<RALRAVIK.Contracts.Vec2> raw, RALRAVIK.Contracts.Vec2 c,
                                RALRAVIK.Contracts.Vec2 s0, RALRAVIK.Contracts.Vec2 s1, double d, (double a, double b, double c) g, bool ccw) {
        var (a, b, e) = g;
        // p ≥ q are the eigenvalues of G, and (p − e, b) is the eigenvector for p. When b is near
        // zero, the axis of the larger diagonal entry is used instead.
        var f = System.Math.Sqrt(System.Math.Max(0, (a - e) * (a - e) / 4 + b * b));
        var sum = a + e;
        var p = sum / 2 + f;
        var q = sum / 2 - f;
        RALRAVIK.Contracts.Vec2 t1 = System.Math.Abs(b) > 1e-15 ? new RALRAVIK.Contracts.Vec2(p - e, b).Normalized() : a >= e ? new RALRAVIK.Contracts.Vec2(1, 0) : new RALRAVIK.Contracts.Vec2(0, 1);
        RALRAVIK.Contracts.Vec2 t2 = t1.Perp;
        // The larger eigenvalue gives the shorter semi-axis, and q must be positive.
        var r1 = d / System.Math.Sqrt(p);
        var r2 = d / System.Math.Sqrt(q);
        // Only the directions of s0 and s1 are used, since they come from edge-midpoint metrics
        // and need not lie on this ellipse.
        var a0 = System.Math.Atan2(s0.Dot(t2) / r2, s0.Dot(t1) / r1);
        var span = System.Math.Atan2(s1.Dot(t2) / r2, s1.Dot(t1) / r1) - a0;
        // The sweep is forced to follow the offset direction. Equal angles turn into a full turn,
        // which the reflex check then rejects.
        if (ccw) { while (span <= 0) span += 2 * System.Math.PI; } else { while (span >= 0) span -= 2 * System.Math.PI; }
        if (System.Math.Abs(span) > System.Math.PI) return;    // numeric sanity: joints are never reflex
        // Only interior points are added, because the endpoints come from the adjacent offset
        // edges. Example: a quarter turn gives m = 6 and five points.
        var m = (int)System.Math.Ceiling(System.Math.Abs(span) / ArcStep);
        for (var k = 1; k < m; k++) { var x = a0 + span * k / m; raw.Add(c + t1 * (r1 * System.Math.Cos(x)) + t2 * (r2 * System.Math.Sin(x))); }
    }

    /// <summary>Split every edge longer than <paramref name="maxSeg"/> with straight-line segments.</summary>
    private static System.Collections.Generic.List<RALRAVIK.Contracts.Vec2> Densify(System.Collections.Generic.IReadOnlyList<RALRAVIK.Contracts.Vec2> pts, double maxSeg) {
        var dense = new System.Collections.Generic.List<RALRAVIK.Contracts.Vec2>(pts.Count);
        for (int i = 0, n = pts.Count; i < n; i++) {
            RALRAVIK.Contracts.Vec2 a = pts[i], b = pts[(i + 1) % n];
            dense.Add(a);
            // Example: length 1.2 with maxSeg 0.5 gives three parts, inserting points at 0.4 and
            // 0.8 of the edge. A zero-length edge adds only its start.
            var parts = (int)System.Math.Ceiling((b - a).Length / maxSeg);
            for (var k = 1; k < parts; k++) dense.Add(a + (b - a) * ((double)k / parts));
        }
        return dense;
    }

}
