using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>Mesh-quality helpers: volumetric mass properties (exact, via the
/// divergence theorem), a minimal symmetric eigensolver, and an icosphere
/// generator.</summary>
public static class MeshTools
{
    /// <summary>Volume, surface area, centroid, and the 3x3 second-moment tensor
    /// about the centroid of a (nominally watertight) triangle mesh.</summary>
    public static MeshMass Mass(TriangleMesh m)
    {
        double vol = 0, area = 0;
        Vec3 c = Vec3.Zero;
        // Accumulate second moments about the origin, then shift to the centroid.
        var I = new double[3, 3];
        foreach (var (i, j, k) in m.Triangles)
        {
            Vec3 a = m.Vertices[i], b = m.Vertices[j], d = m.Vertices[k];
            // This is the signed volume to the origin. On a closed mesh the parts lying outside
            // the solid cancel, so the origin may be anywhere.
            double dv = a.Dot(b.Cross(d)) / 6.0;   // signed tet volume to origin
            vol += dv;
            area += 0.5 * (b - a).Cross(d - a).Length;
            c = c + (a + b + d) * (dv / 4.0);      // tet centroid = (0+a+b+d)/4

            Vec3 o = a + b + d;
            var va = new double[] { a.X, a.Y, a.Z };
            var vb = new double[] { b.X, b.Y, b.Z };
            var vc = new double[] { d.X, d.Y, d.Z };
            var vo = new double[] { o.X, o.Y, o.Z };
            for (int p = 0; p < 3; p++)
                for (int q = 0; q < 3; q++)
                {
                    // For the tetrahedron (0, a, b, d), the integral of x_p x_q dV is V/20 times
                    // (the sum of the vertex products plus the product for the vertex sum o).
                    double sum = va[p] * va[q] + vb[p] * vb[q] + vc[p] * vc[q] + vo[p] * vo[q];
                    I[p, q] += (dv / 20.0) * sum;
                }
        }
        // Open or flat meshes give near-zero volume, and returning here avoids dividing by it. The
        // result carries the bounding-box centre and a zero tensor.
        if (Math.Abs(vol) < 1e-12) return new MeshMass(0, area, m.Vertices.Count > 0 ? m.Bounds().Center : Vec3.Zero, new double[3, 3]);

        c = c / vol;
        // Shift to the centroid: subtract V * (c ⊗ c).
        var cv = new double[] { c.X, c.Y, c.Z };
        for (int p = 0; p < 3; p++)
            for (int q = 0; q < 3; q++)
                I[p, q] -= vol * cv[p] * cv[q];
        // Negative vol means inverted corner order; report |vol| and flip the tensor to match.
        if (vol < 0)
        {
            // Flip sign consistently so the tensor is positive semi-definite.
            for (int p = 0; p < 3; p++)
                for (int q = 0; q < 3; q++) I[p, q] = -I[p, q];
        }
        return new MeshMass(Math.Abs(vol), area, c, I);
    }

    /// <summary>Eigen-decomposition of a real symmetric 3x3 matrix via Jacobi
    /// rotations. Returns eigen-values and the vectors as columns.</summary>
    public static (double[] Values, double[,] Vectors) SymmetricEigen(double[,] a0)
    {
        var a = (double[,])a0.Clone();
        var v = new[,] { { 1.0, 0, 0 }, { 0, 1.0, 0 }, { 0, 0, 1.0 } };
        // At most 50 sweeps run; if they do not converge, the current diagonal is returned without
        // notice.
        for (int sweep = 0; sweep < 50; sweep++)
        {
            double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
            // The 1e-300 term lets an all-zero matrix exit on the first sweep.
            double diag = Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]) + 1e-300;
            if (off <= 1e-15 * diag) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    // t is the smaller root of t² + 2θt − 1 = 0, which keeps each rotation at 45°
                    // or less. Math.Sign(0) is 0, so θ = 0 would give no rotation; the next line
                    // sets it to the 45° case.
                    double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    if (theta == 0) t = 1;
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++)
                    {
                        double akp = a[k, p], akq = a[k, q];
                        a[k, p] = c * akp - s * akq;
                        a[k, q] = s * akp + c * akq;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double apk = a[p, k], aqk = a[q, k];
                        a[p, k] = c * apk - s * aqk;
                        a[q, k] = s * apk + c * aqk;
                    }
                    // The columns of v are the eigenvectors, in the same order as the diagonal.
                    for (int k = 0; k < 3; k++)
                    {
                        double vkp = v[k, p], vkq = v[k, q];
                        v[k, p] = c * vkp - s * vkq;
                        v[k, q] = s * vkp + c * vkq;
                    }
                }
        }
        return (new[] { a[0, 0], a[1, 1], a[2, 2] }, v);
    }

    /// <summary>Unit icosphere with <paramref name="subdivisions"/> 1-to-4
    /// midpoint subdivisions; returns the unique vertex directions.</summary>
    public static List<Vec3> Icosphere(int subdivisions)
    {
        double t = (1 + Math.Sqrt(5)) / 2;
        var verts = new List<Vec3>
        {
            new(-1,t,0), new(1,t,0), new(-1,-t,0), new(1,-t,0),
            new(0,-1,t), new(0,1,t), new(0,-1,-t), new(0,1,-t),
            new(t,0,-1), new(t,0,1), new(-t,0,-1), new(-t,0,1)
        };
        for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].Normalized();
        var faces = new List<(int, int, int)>
        {
            (0,11,5),(0,5,1),(0,1,7),(0,7,10),(0,10,11),
            (1,5,9),(5,11,4),(11,10,2),(10,7,6),(7,1,8),
            (3,9,4),(3,4,2),(3,2,6),(3,6,8),(3,8,9),
            (4,9,5),(2,4,11),(6,2,10),(8,6,7),(9,8,1)
        };
        // After s levels there are 10·4^s + 2 vertices: 12, 42 and 162 for s = 0, 1 and 2. The
        // faces are discarded at the end.
        for (int s = 0; s < subdivisions; s++)
        {
            // The cache is keyed by the unordered edge so that neighbouring faces share one
            // midpoint instead of each adding a duplicate.
            var midCache = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                var key = a < b ? (a, b) : (b, a);
                if (!midCache.TryGetValue(key, out int idx))
                {
                    idx = verts.Count;
                    verts.Add(((verts[a] + verts[b]) * 0.5).Normalized());
                    midCache[key] = idx;
                }
                return idx;
            }
            var next = new List<(int, int, int)>(faces.Count * 4);
            foreach (var (a, b, c) in faces)
            {
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                next.Add((a, ab, ca)); next.Add((b, bc, ab));
                next.Add((c, ca, bc)); next.Add((ab, bc, ca));
            }
            faces = next;
        }
        return verts;
    }

    /// <summary>A planar facet: unit normal, plane offset, total area, and the
    /// indices of its triangles.</summary>
    public sealed record Facet(Vec3 Normal, double Offset, double Area, List<int> Triangles);

    /// <summary>Planar facets from coplanar triangle clustering: normals snapped
    /// to a 1/60 grid, offsets to <paramref name="tolMm"/>; area-weighted
    /// normals. Triangle indices per facet for boundary extraction.</summary>
    public static List<Facet> PlanarFacets(TriangleMesh m, double tolMm = 0.05)
    {
        var map = new Dictionary<(long, long, long, long), (Vec3 Nsum, double A, List<int> Tris, double Off)>();
        for (int t = 0; t < m.Triangles.Count; t++)
        {
            double a = m.Area(t);
            if (a <= 1e-12) continue;
            Vec3 n = m.Normal(t);
            var (i, _, _) = m.Triangles[t];
            double off = n.Dot(m.Vertices[i]);
            // The bins have hard edges. With tol 0.05, offsets 10.024 and 10.026 round to 200 and
            // 201 and become separate facets.
            var key = ((long)Math.Round(n.X * 60), (long)Math.Round(n.Y * 60), (long)Math.Round(n.Z * 60),
                       (long)Math.Round(off / Math.Max(tolMm, 1e-6)));
            if (map.TryGetValue(key, out var e))
            {
                e.Tris.Add(t);
                // The tuple is a copy and must be written back. Off stays as the first triangle's
                // offset.
                map[key] = (e.Nsum + n * a, e.A + a, e.Tris, e.Off);
            }
            else map[key] = (n * a, a, new List<int> { t }, off);
        }
        return map.Values
            .Select(g => new Facet(g.Nsum.Normalized(), g.Off, g.A, g.Tris))
            .OrderByDescending(f => f.Area).ToList();
    }

    /// <summary>The rotation taking unit vector <paramref name="from"/> onto
    /// <paramref name="to"/> (axis-angle; identity when already aligned).</summary>
    public static Transform3 RotationOnto(Vec3 from, Vec3 to)
    {
        from = from.Normalized(); to = to.Normalized();
        // The clamp stops rounding past ±1 from making Acos return NaN.
        double c = Math.Clamp(from.Dot(to), -1, 1);
        var axis = from.Cross(to);
        if (axis.Length < 1e-12)
        {
            if (c > 0) return Transform3.Identity;
            // For opposite vectors, rotate 180° about any perpendicular; the X axis is avoided
            // when from lies nearly along it.
            var anyOrth = (Math.Abs(from.X) < 0.9 ? Vec3.UnitX.Cross(from) : Vec3.UnitY.Cross(from)).Normalized();
            return Transform3.Rotation(anyOrth, Math.PI);
        }
        return Transform3.Rotation(axis.Normalized(), Math.Acos(c));
    }

    /// <summary>Andrew monotone-chain 2D convex hull (counter-clockwise).</summary>
    public static List<Vec2> ConvexHull(IEnumerable<Vec2> pts)
    {
        var p = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
        if (p.Count < 3) return p;
        int k = 0;
        var h = new Vec2[2 * p.Count];
        for (int i = 0; i < p.Count; i++)
        {
            while (k >= 2 && (h[k - 1] - h[k - 2]).Cross(p[i] - h[k - 2]) <= 0) k--;
            h[k++] = p[i];
        }
        // Starting t at k + 1 keeps the finished lower hull from being popped.
        for (int i = p.Count - 2, t = k + 1; i >= 0; i--)
        {
            while (k >= t && (h[k - 1] - h[k - 2]).Cross(p[i] - h[k - 2]) <= 0) k--;
            h[k++] = p[i];
        }
        return h.Take(k - 1).ToList();
    }

    /// <summary>Signed distance from a point to a convex CCW polygon: positive
    /// inside (depth to the nearest edge line), negative outside.</summary>
    public static double SignedDistanceInConvex(List<Vec2> hull, Vec2 q)
    {
        // An empty hull is infinitely far away. One or two points measure to the nearest vertex,
        // which is negative even for a point on the segment.
        if (hull.Count < 3) return hull.Count == 0 ? double.NegativeInfinity : -hull.Min(h => (h - q).Length);
        double best = double.MaxValue, bestEdge = double.MaxValue; // best: inside depth; bestEdge: boundary dist
        bool inside = true;
        for (int i = 0; i < hull.Count; i++)
        {
            var a = hull[i]; var b = hull[(i + 1) % hull.Count];
            var e = b - a; double el = e.Length; if (el < 1e-12) continue;
            // The value is positive on the left of the edge, which is inside only for a
            // counter-clockwise hull.
            double cross = e.Cross(q - a) / el;          // signed distance to edge line
            if (cross < 0) inside = false;
            best = Math.Min(best, cross);
            double tproj = Math.Clamp((q - a).Dot(e) / (el * el), 0, 1);
            var onEdge = a + e * tproj;
            bestEdge = Math.Min(bestEdge, (onEdge - q).Length);
        }
        // Outside, the clamped projections give the true distance to the polygon.
        return inside ? best : -bestEdge;
    }
}
