/*
 * Converts millimetre polygons, polylines and ExPolygons (a contour plus holes) to Clipper2
 * integer paths by multiplying by Scale and rounding, then converts results back by dividing by
 * Scale. Boolean, offset and simplification calls go through Clipper2 in between. Boolean and
 * offset results arrive as a PolyTree64, which FromTree flattens into ExPolygons with
 * positive-area contours and negative-area holes, so results can be fed straight back into further
 * operations. Open-polyline clipping and buffering use the engine's open-path side, while polyline
 * simplification and triangulation merging work on plain lists. No state is shared between calls,
 * since each operation builds its own engine.
 */
using Clipper2Lib;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Polygons;

/// Boolean ops, offset, area on RALRAVIK polygons (mm space) backed by Clipper2.
/// Clipper works on integer paths; we scale mm -> ten-thousandths of a mm.
public static class PolyOps
{
    /// <summary>
    /// One mm becomes 10000 integer units, so coordinates snap to a 0.0001 mm grid; for example,
    /// 1.23456 mm becomes 12346 and reads back as 1.2346 mm. Points closer than that collapse
    /// together.
    /// </summary>
    public const double Scale = 10000.0; // 0.1 micron resolution

    public static Path64 ToPath(Polygon2 p)
    {
        var path = new Path64(p.Points.Count);
        foreach (var v in p.Points)
            path.Add(new Point64(Math.Round(v.X * Scale), Math.Round(v.Y * Scale)));
        return path;
    }

    /// <summary>
    /// Plain division with no rounding, so a round trip loses only what ToPath's rounding lost.
    /// </summary>
    public static Polygon2 FromPath(Path64 p) =>
        new(p.Select(q => new Vec2(q.X / Scale, q.Y / Scale)));

    /// <summary>
    /// Contours and holes are flattened into one list and their nesting is dropped. Clipper
    /// recovers holes from winding under the fill rule, so with NonZero a hole is only cut out when
    /// it winds opposite to its contour.
    /// </summary>
    public static Paths64 ToPaths(IEnumerable<ExPolygon> ex)
    {
        var paths = new Paths64();
        foreach (var e in ex)
        {
            paths.Add(ToPath(e.Contour));
            foreach (var h in e.Holes) paths.Add(ToPath(h));
        }
        return paths;
    }

    public static Paths64 ToPaths(IEnumerable<Polygon2> polys)
    {
        var paths = new Paths64();
        foreach (var p in polys) paths.Add(ToPath(p));
        return paths;
    }

    // ---------------------------------------------------------------------
    // PolyTree -> results. In Clipper2's PolyTree, nesting alternates:
    // level 0 = outer contours, level 1 = their holes, level 2 = islands
    // inside holes...
    // ---------------------------------------------------------------------

    public static List<ExPolygon> FromTree(PolyTree64 tree)
    {
        var res = new List<ExPolygon>();

        // Each call treats the node's children as outer contours and their children as holes.
        // Recursing into a hole turns its children (islands) into new entries of res. Because
        // res.Add runs after the hole loop, an island is listed before the polygon whose hole
        // contains it.
        void Walk(PolyPath64 node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var child = node[i];
                // A node without a path is skipped together with its whole subtree, since the
                // recursion is skipped too.
                if (child.Polygon is null) continue;
                var ex = new ExPolygon { Contour = FromPath(Orient(child.Polygon, ccw: true)) };
                for (int j = 0; j < child.Count; j++)
                {
                    var hole = child[j];
                    if (hole.Polygon is not null)
                        ex.Holes.Add(FromPath(Orient(hole.Polygon, ccw: false)));
                    // islands: recurse
                    Walk(hole);
                }
                res.Add(ex);
            }
        }

        Walk(tree);
        return res;
    }

    /// <summary>
    /// Reverses only when the orientation differs from the one asked for, and then into a new path,
    /// leaving the caller's path untouched. Otherwise the same instance is returned.
    /// </summary>
    static Path64 Orient(Path64 p, bool ccw)
    {
        if (Clipper.IsPositive(p) != ccw)
        {
            var r = new Path64(p);
            r.Reverse();
            return r;
        }
        return p;
    }

    /// <summary>
    /// Clip is optional so that single-set unions can pass null. Under NonZero, a point is filled
    /// when the summed winding of all paths around it is not zero.
    /// </summary>
    static List<ExPolygon> Run(ClipType op, Paths64 subject, Paths64? clip,
        FillRule fill = FillRule.NonZero)
    {
        var c = new Clipper64();
        c.AddSubject(subject);
        if (clip is not null) c.AddClip(clip);
        var tree = new PolyTree64();
        c.Execute(op, fill, tree);
        return FromTree(tree);
    }

    public static List<ExPolygon> Union(IEnumerable<Polygon2> loops, bool evenOdd = false)
        => Run(ClipType.Union, ToPaths(loops), null, evenOdd ? FillRule.EvenOdd : FillRule.NonZero);

    /// <summary>
    /// Positive fills only where the winding count is above zero. A loop wound the other way
    /// therefore subtracts from the loops it overlaps and adds nothing on its own.
    /// </summary>
    public static List<ExPolygon> UnionPositive(IEnumerable<Polygon2> loops)
        => Run(ClipType.Union, ToPaths(loops), null, FillRule.Positive);

    public static List<ExPolygon> Union(IEnumerable<ExPolygon> a)
        => Run(ClipType.Union, ToPaths(a), null);

    public static List<ExPolygon> Union(IEnumerable<ExPolygon> a, IEnumerable<ExPolygon> b)
        => Run(ClipType.Union, ToPaths(a), ToPaths(b));

    public static List<ExPolygon> Difference(IEnumerable<ExPolygon> a, IEnumerable<ExPolygon> b)
        => Run(ClipType.Difference, ToPaths(a), ToPaths(b));

    public static List<ExPolygon> Intersection(IEnumerable<ExPolygon> a, IEnumerable<ExPolygon> b)
        => Run(ClipType.Intersection, ToPaths(a), ToPaths(b));

    public static List<ExPolygon> Xor(IEnumerable<ExPolygon> a, IEnumerable<ExPolygon> b)
        => Run(ClipType.Xor, ToPaths(a), ToPaths(b));

    public static List<ExPolygon> Offset(IEnumerable<ExPolygon> a, double delta,
        JoinStyle join = JoinStyle.Miter, double miterLimit = 3.0)
    {
        // The arguments are the miter limit, the arc tolerance in scaled units (50 is 0.005 mm),
        // and false for both preserving collinear points and reversing the solution.
        var co = new ClipperOffset(miterLimit, 50.0, false, false);
        // Any JoinStyle other than Round or Square maps to Miter.
        var jt = join switch
        {
            JoinStyle.Round => JoinType.Round,
            JoinStyle.Square => JoinType.Square,
            _ => JoinType.Miter,
        };
        // EndType.Polygon offsets the paths as closed outlines. Delta is scaled at Execute:
        // positive grows, negative shrinks.
        co.AddPaths(ToPaths(a), jt, EndType.Polygon);
        var tree = new PolyTree64();
        co.Execute(delta * Scale, tree);
        return FromTree(tree);
    }

    /// Negative offset then positive equal amount removes thin filaments
    /// (morphological opening).
    public static List<ExPolygon> Opening(IEnumerable<ExPolygon> a, double r)
        => Offset(Offset(a, -r), r);

    /// <summary>
    /// Growing then shrinking fills gaps narrower than 2r. With r = 0.5, both sides of a 0.8 mm gap
    /// grow 0.5 and merge, and shrinking back leaves the bridge in place.
    /// </summary>
    public static List<ExPolygon> Closing(IEnumerable<ExPolygon> a, double r)
        => Offset(Offset(a, r), -r);
    /// <summary>Clip open polylines to the inside of polygon areas.</summary>
    public static List<List<Vec2>> ClipLines(IEnumerable<List<Vec2>> lines, IEnumerable<ExPolygon> areas)
    {
        var c = new Clipper64();
        var paths = new Paths64();
        foreach (var l in lines)
        {
            var path = new Path64(l.Count);
            foreach (var v in l)
                path.Add(new Point64(Math.Round(v.X * Scale), Math.Round(v.Y * Scale)));
            paths.Add(path);
        }
        // Lines go in as open subjects and areas as closed clips. Results land only in openSol;
        // closedSol stays empty because no closed subject was added. A line that enters and leaves
        // an area several times yields one piece per inside stretch.
        c.AddOpenSubject(paths);
        c.AddClip(ToPaths(areas));
        var closedSol = new Paths64();
        var openSol = new Paths64();
        c.Execute(ClipType.Intersection, FillRule.NonZero, closedSol, openSol);
        return openSol.Select(p => p.Select(q => new Vec2(q.X / Scale, q.Y / Scale)).ToList()).ToList();
    }

    /// The portion of each polyline outside the given areas.
    public static List<List<Vec2>> ClipLinesOutside(IEnumerable<List<Vec2>> lines, IEnumerable<ExPolygon> areas)
    {
        var c = new Clipper64();
        c.AddOpenSubject(ToOpenPaths(lines));
        c.AddClip(ToPaths(areas));
        var closedSol = new Paths64();
        var openSol = new Paths64();
        // Difference keeps the stretches outside the areas, so a stretch lying inside a hole is
        // kept.
        c.Execute(ClipType.Difference, FillRule.NonZero, closedSol, openSol);
        return openSol.Select(p => p.Select(q => new Vec2(q.X / Scale, q.Y / Scale)).ToList()).ToList();
    }

    /// Expand open polylines into areas of the given radius around them.
    public static List<ExPolygon> Buffer(IEnumerable<IReadOnlyList<Vec2>> polylines, double radius,
        EndCap ends = EndCap.Round, JoinStyle join = JoinStyle.Round, double miterLimit = 3.0)
    {
        // A zero or negative radius gives an empty list rather than an error.
        if (radius <= 0) return [];
        // Each polyline's points form a closed contour. When its Area is positive it is shrunk by
        // radius, otherwise grown, and XOR with the ring leaves only the band between the two. All
        // bands are then unioned, so overlapping bands merge.
        if (ends == EndCap.OneSideLeft) // each path a closed ring: the band between it and its offset to the left
            return Union(polylines.SelectMany(p =>
            {
                var ring = new ExPolygon { Contour = new Polygon2(p) };
                return Xor([ring], Offset([ring], ring.Area() > 0 ? -radius : radius, join, miterLimit));
            }));
        var co = new ClipperOffset(miterLimit, 50.0, false, false);
        var paths = ToOpenPaths(polylines);
        var jt = join switch
        {
            JoinStyle.Round => JoinType.Round,
            JoinStyle.Square => JoinType.Square,
            _ => JoinType.Miter,
        };
        // OneSideLeft never reaches here, and any other unmapped cap falls back to Round.
        var et = ends switch
        {
            EndCap.Butt => EndType.Butt,
            EndCap.Square => EndType.Square,
            EndCap.Joined => EndType.Joined,
            _ => EndType.Round,
        };
        co.AddPaths(paths, jt, et);
        var tree = new PolyTree64();
        // The offset applies to both sides of each line, so a stroke is 2 × radius wide.
        co.Execute(radius * Scale, tree);
        return FromTree(tree);
    }

    public static List<ExPolygon> Buffer(IReadOnlyList<Vec2> polyline, double radius,
        EndCap ends = EndCap.Round, JoinStyle join = JoinStyle.Round, double miterLimit = 3.0)
        => Buffer(new[] { polyline }, radius, ends, join, miterLimit);

    /// <summary>Ramer–Douglas–Peucker simplification; preserves endpoints and sharp turns above tolerance.</summary>
    public static List<Vec2> SimplifyPolyline(IReadOnlyList<Vec2> polyline, double tolerance)
    {
        int n = polyline.Count;
        // Two or fewer points come back as a new list unchanged, without duplicate removal.
        if (n <= 2) return polyline.ToList();
        var keep = new bool[n];
        keep[0] = keep[n - 1] = true;
        double tolSq = tolerance * tolerance;
        // A stack of index ranges replaces recursion. Processing order doesn't matter, because
        // each range only sets keep flags strictly inside it.
        var stack = new Stack<(int, int)>();
        stack.Push((0, n - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            // Adjacent indices have no interior point to test.
            if (b <= a + 1) continue;
            var p0 = polyline[a];
            var p1 = polyline[b];
            var segDir = p1 - p0;
            double segLenSq = segDir.Dot(segDir);
            int idx = -1;
            double maxDistSq = -1;
            for (int i = a + 1; i < b; i++)
            {
                var w = polyline[i] - p0;
                // Clamping t measures distance to the segment rather than the infinite line. If
                // the endpoints coincide, t stays 0 and distance is measured to p0.
                double t = segLenSq > 0 ? Math.Clamp(w.Dot(segDir) / segLenSq, 0, 1) : 0;
                var closest = w - segDir * t;
                double dSq = closest.Dot(closest);
                if (dSq > maxDistSq)
                {
                    maxDistSq = dSq;
                    idx = i;
                }
            }
            // The comparison is strict, so a point exactly at tolerance is dropped. For
            // (0,0),(1,0.2),(2,0) with tolerance 0.1, 0.04 > 0.01 keeps the middle point; with
            // 0.3, 0.04 < 0.09 gives (0,0),(2,0).
            if (maxDistSq > tolSq)
            {
                keep[idx] = true;
                stack.Push((a, idx));
                stack.Push((idx, b));
            }
        }
        var result = new List<Vec2>();
        // Consecutive equal kept points are merged into one.
        for (int i = 0; i < n; i++)
            if (keep[i] && (result.Count == 0 || result[^1] != polyline[i]))
                result.Add(polyline[i]);
        // If every kept point was equal, as in a loop that returns to its start with all points
        // within tolerance, the end point is added again so that two points come back.
        if (result.Count == 1 && n > 1)
            result.Add(polyline[n - 1]);
        return result;
    }

    public static List<List<Vec2>> SimplifyPolylines(IEnumerable<IReadOnlyList<Vec2>> polylines, double tolerance)
        => polylines.Select(p => SimplifyPolyline(p, tolerance)).ToList();

    static Paths64 ToOpenPaths(IEnumerable<IReadOnlyList<Vec2>> lines)
    {
        var paths = new Paths64();
        foreach (var l in lines)
        {
            var path = new Path64(l.Count);
            foreach (var v in l)
                path.Add(new Point64(Math.Round(v.X * Scale), Math.Round(v.Y * Scale)));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>Simplify polygon boundaries (Clipper2 SimplifyPath). Keeps geometry
    /// closed and holes nested.</summary>
    public static List<ExPolygon> Simplify(IEnumerable<ExPolygon> areas, double tolerance)
    {
        var result = new List<ExPolygon>();
        foreach (var area in areas)
        {
            // Tolerance is scaled to integer units. isClosedPath makes the segment from the last
            // point back to the first count as well.
            var contour = Clipper.SimplifyPath(ToPath(area.Contour), tolerance * Scale, isClosedPath: true);
            // A contour that falls below three points drops the whole area, holes included. A hole
            // that collapses is dropped on its own.
            if (contour.Count < 3) continue;
            var ex = new ExPolygon { Contour = FromPath(contour) };
            foreach (var hole in area.Holes)
            {
                var h = Clipper.SimplifyPath(ToPath(hole), tolerance * Scale, isClosedPath: true);
                if (h.Count >= 3) ex.Holes.Add(FromPath(h));
            }
            result.Add(ex);
        }
        return result;
    }

    public static double Area(IEnumerable<ExPolygon> a) => a.Sum(e => e.Area());

    public static (List<Vec2> Vertices, List<(int A, int B, int C)> Triangles) Triangulate(IEnumerable<ExPolygon> areas)
    {
        var allVerts = new List<Vec2>();
        var allTris = new List<(int, int, int)>();
        foreach (var area in areas)
        {
            var (verts, tris) = Triangulator.Triangulate(area);
            // Triangulator returns indices local to each area. Adding the count of earlier
            // vertices makes them index the combined list, so after a 4-vertex area the next
            // area's vertex 0 becomes 4.
            int offset = allVerts.Count;
            allVerts.AddRange(verts);
            foreach (var (a, b, c) in tris)
                allTris.Add((a + offset, b + offset, c + offset));
        }
        return (allVerts, allTris);
    }
}
