namespace RALRAVIK.Core;

using RALRAVIK.Contracts;

/// <summary>Ear-clipping triangulation of planar rings with holes (holes are bridged into the outer ring first).</summary>
public static class Triangulator
{
    /// <summary>Two unit axes spanning the plane of <paramref name="n"/>, with U × V = n.</summary>
    public static (Vec3 U, Vec3 V) Basis(Vec3 n)
    {
        n = n.Normalized();
        var a = Math.Abs(n.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY;
        var u = (a - n * a.Dot(n)).Normalized();
        return (u, n.Cross(u));
    }

    /// <summary>Unit normal of a (possibly non-planar) ring by Newell's method; zero for a degenerate ring.</summary>
    public static Vec3 NewellNormal(IReadOnlyList<Vec3> ring)
    {
        var s = Vec3.Zero;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            s += new Vec3((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
        }
        return s.Normalized();
    }

    /// <summary>Triangles over a 3-D ring, indices into it, wound like the ring; null when it can't be triangulated.</summary>
    public static List<(int A, int B, int C)>? TriangulateRing3D(IReadOnlyList<Vec3> ring)
    {
        var n = NewellNormal(ring);
        if (ring.Count < 3 || n.Length == 0) return null;
        var (u, v) = Basis(n);
        var pts = ring.Select(p => new Vec2(p.Dot(u), p.Dot(v))).ToList();
        var tris = new List<(int A, int B, int C)>();
        return Clip(pts, Enumerable.Range(0, pts.Count).ToList(), tris, false) ? tris : null;
    }

    /// <summary>Triangulates an area with its holes: its own vertex list (contour, then holes) and counter-clockwise triangles.</summary>
    public static (List<Vec2> Vertices, List<(int A, int B, int C)> Triangles) Triangulate(ExPolygon area)
    {
        var verts = new List<Vec2>();
        var rings = new List<IReadOnlyList<int>>();
        foreach (var ring in area.Holes.Prepend(area.Contour))
        {
            rings.Add(Enumerable.Range(verts.Count, ring.Points.Count).ToList());
            verts.AddRange(ring.Points);
        }
        return (verts, Triangulate(verts, rings, true));
    }

    /// <summary>Triangulates the first ring (outer) minus the others (holes), whatever their winding; indices into
    /// <paramref name="pts"/>. The triangles follow the outer ring's winding, or are counter-clockwise when
    /// <paramref name="ccw"/> is set.</summary>
    public static List<(int A, int B, int C)> Triangulate(IReadOnlyList<Vec2> pts, IReadOnlyList<IReadOnlyList<int>> rings, bool ccw = false)
    {
        var tris = new List<(int A, int B, int C)>();
        if (rings.Count == 0 || rings[0].Count < 3) return tris;
        bool outerCcw = Area(pts, rings[0]) >= 0;
        var poly = Oriented(pts, rings[0], true);
        var holes = rings.Skip(1).Where(r => r.Count >= 3).Select(r => Oriented(pts, r, false))
            .OrderByDescending(h => h.Max(i => pts[i].X)).ToList();
        for (int k = 0; k < holes.Count; k++)
            Bridge(pts, poly, holes[k], holes.Skip(k + 1));
        Clip(pts, poly, tris, true);
        if (!ccw && !outerCcw)
            for (int i = 0; i < tris.Count; i++) tris[i] = (tris[i].A, tris[i].C, tris[i].B);
        return tris;
    }

    private static double Area(IReadOnlyList<Vec2> pts, IReadOnlyList<int> ring)
    {
        double a = 0;
        for (int i = 0; i < ring.Count; i++) a += pts[ring[i]].Cross(pts[ring[(i + 1) % ring.Count]]);
        return a / 2;
    }

    private static List<int> Oriented(IReadOnlyList<Vec2> pts, IReadOnlyList<int> ring, bool counterClockwise)
    {
        var r = ring.ToList();
        if ((Area(pts, r) >= 0) != counterClockwise) r.Reverse();
        return r;
    }

    private static double Turn(Vec2 a, Vec2 b, Vec2 c) => (b - a).Cross(c - b);

    /// <summary>Joins a hole into the polygon through a cut from its rightmost vertex to the nearest visible polygon vertex.</summary>
    private static void Bridge(IReadOnlyList<Vec2> pts, List<int> poly, List<int> hole, IEnumerable<List<int>> others)
    {
        int hi = 0;
        for (int i = 1; i < hole.Count; i++) if (pts[hole[i]].X > pts[hole[hi]].X) hi = i;
        var m = pts[hole[hi]];
        var edges = new List<(Vec2, Vec2)>();
        foreach (var ring in others.Prepend(hole).Prepend(poly))
            for (int i = 0; i < ring.Count; i++) edges.Add((pts[ring[i]], pts[ring[(i + 1) % ring.Count]]));
        int best = -1;
        foreach (int j in Enumerable.Range(0, poly.Count).OrderBy(j => (pts[poly[j]] - m).Length))
        {
            var p = pts[poly[j]];
            var prev = pts[poly[(j + poly.Count - 1) % poly.Count]];
            var next = pts[poly[(j + 1) % poly.Count]];
            bool inside = Turn(prev, p, next) >= 0
                ? (p - prev).Cross(m - p) >= 0 && (next - p).Cross(m - p) >= 0
                : !((p - prev).Cross(m - p) < 0 && (next - p).Cross(m - p) < 0);
            if (!inside || edges.Any(e => Crosses(m, p, e.Item1, e.Item2))) continue;
            best = j;
            break;
        }
        if (best < 0) best = Enumerable.Range(0, poly.Count).MinBy(j => (pts[poly[j]] - m).Length);
        var cut = new List<int>();
        for (int i = 0; i <= hole.Count; i++) cut.Add(hole[(hi + i) % hole.Count]);
        cut.Add(poly[best]);
        poly.InsertRange(best + 1, cut);
    }

    /// <summary>Whether segments ab and cd cross at a point that is not an end of both.</summary>
    private static bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        if (a == c || a == d || b == c || b == d) return false;
        double d1 = (b - a).Cross(c - a), d2 = (b - a).Cross(d - a);
        double d3 = (d - c).Cross(a - c), d4 = (d - c).Cross(b - c);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>Clips ears off a counter-clockwise ring. When no proper ear is left, <paramref name="force"/> clips
    /// the flattest convex corner instead of giving up.</summary>
    private static bool Clip(IReadOnlyList<Vec2> pts, List<int> ring, List<(int A, int B, int C)> tris, bool force)
    {
        var r = ring.ToList();
        if (Area(pts, r) < 0) r.Reverse();
        while (r.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < r.Count && ear < 0; i++)
                if (IsEar(pts, r, i)) ear = i;
            if (ear < 0)
            {
                if (!force) return false;
                ear = Enumerable.Range(0, r.Count).MaxBy(i => Turn(pts[r[(i + r.Count - 1) % r.Count]], pts[r[i]], pts[r[(i + 1) % r.Count]]));
            }
            tris.Add((r[(ear + r.Count - 1) % r.Count], r[ear], r[(ear + 1) % r.Count]));
            r.RemoveAt(ear);
        }
        if (r.Count == 3) tris.Add((r[0], r[1], r[2]));
        return true;
    }

    private static bool IsEar(IReadOnlyList<Vec2> pts, List<int> r, int i)
    {
        int n = r.Count;
        Vec2 a = pts[r[(i + n - 1) % n]], b = pts[r[i]], c = pts[r[(i + 1) % n]];
        if (Turn(a, b, c) <= 0) return false;
        for (int k = 0; k < n; k++)
        {
            var p = pts[r[k]];
            if (p == a || p == b || p == c) continue;
            if ((b - a).Cross(p - a) >= 0 && (c - b).Cross(p - b) >= 0 && (a - c).Cross(p - c) >= 0) return false;
        }
        return true;
    }
}
