using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public enum ThinFeatureKind { Bridge, FreeWire }

/// <summary>A thin feature: its kind, size, area, centroid and triangles.</summary>
public sealed record ThinFeature(
    ThinFeatureKind Kind,
    double SizeMm,
    double AreaMm2,
    Vec3 Centroid,
    IReadOnlyList<int> Triangles)
{
    public override string ToString() =>
        $"{Kind} {SizeMm:F3} mm, {AreaMm2:F1} mm2 at {Fmt.V(Centroid)}, {Triangles.Count} faces";
}

/// <summary>The thin features of a mesh: those thinner than <see cref="LimitMm"/>.</summary>
public sealed record ThinFeatureReport(double LimitMm, IReadOnlyList<ThinFeature> Features)
{
    public override string ToString() =>
        Features.Count == 0 ? $"no feature thinner than {LimitMm:F2} mm" : $"{Features.Count} features thinner than {LimitMm:F2} mm";
}

/// <summary>
/// Finds walls at the printer's resolution limit: a face is thin when the ray from its centroid along the
/// inward normal leaves the solid (through a face turned the same way) within the limit, analysis_min_gap,
/// by default the nozzle diameter. Thin faces that touch each other, or face each other across the material,
/// form one feature: a <see cref="ThinFeatureKind.FreeWire"/> when their normals spread around an axis (thin in
/// two directions, a strand), else a <see cref="ThinFeatureKind.Bridge"/> (thin in one, a sheet).
/// </summary>
public static class ThinFeatures
{
    public static ThinFeatureReport Detect(TriangleMesh mesh, ConfigSet settings)
    {
        // analysis_min_gap falls back to the nozzle diameter, then to 0.4.
        double limit = Cfg.Float(settings, Cfg.Keys.AnalysisMinGap, Cfg.Float(settings, Cfg.Keys.NozzleDiameter, 0.4));
        int n = mesh.Triangles.Count;
        var bvh = new MeshBvh(mesh);
        var size = new double[n];
        var parent = Enumerable.Range(0, n).ToArray();
        int Root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        void Join(int a, int b) => parent[Root(a)] = Root(b);
        var hit = new int[n];
        for (int t = 0; t < n; t++)
        {
            size[t] = double.PositiveInfinity;
            hit[t] = -1;
            // A degenerate face keeps infinite size, so it is never thin.
            if (mesh.Area(t) <= 1e-12) continue;
            var (a, b, c) = mesh.Triangles[t];
            Vec3 d = -mesh.Normal(t), o = (mesh.Vertices[a] + mesh.Vertices[b] + mesh.Vertices[c]) / 3;
            var (h, dist) = bvh.Cast(o, d, limit, t);
            // Only a face turned along the ray counts, because that is where the ray leaves the
            // solid.
            if (h >= 0 && mesh.Normal(h).Dot(d) > 0) { size[t] = dist; hit[t] = h; }
        }
        // Strict comparison: a wall exactly at the limit is not thin.
        bool Thin(int t) => size[t] < limit;
        var edges = new Dictionary<((long, long, long), (long, long, long)), int>();
        (long, long, long) Key(int v) => ((long)Math.Round(mesh.Vertices[v].X * 1e5), (long)Math.Round(mesh.Vertices[v].Y * 1e5), (long)Math.Round(mesh.Vertices[v].Z * 1e5));
        for (int t = 0; t < n; t++)
        {
            if (!Thin(t)) continue;
            // Faces across the material join only when both are thin.
            if (hit[t] >= 0 && Thin(hit[t])) Join(t, hit[t]);
            var (a, b, c) = mesh.Triangles[t];
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                var (kp, kq) = (Key(p), Key(q));
                // Ordering the keys gives both windings of an edge the same entry.
                var e = kp.CompareTo(kq) < 0 ? (kp, kq) : (kq, kp);
                // Only thin faces are stored, so edges link thin faces only.
                if (edges.TryGetValue(e, out int other)) Join(t, other); else edges[e] = t;
            }
        }
        var features = new List<ThinFeature>();
        foreach (var g in Enumerable.Range(0, n).Where(Thin).GroupBy(Root))
        {
            double area = 0, min = double.PositiveInfinity;
            Vec3 centroid = Vec3.Zero;
            var cov = new double[3, 3];
            foreach (int t in g)
            {
                double at = mesh.Area(t);
                var (a, b, c) = mesh.Triangles[t];
                var nt = mesh.Normal(t);
                double[] v = [nt.X, nt.Y, nt.Z];
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) cov[i, j] += at * v[i] * v[j];
                area += at;
                centroid += (mesh.Vertices[a] + mesh.Vertices[b] + mesh.Vertices[c]) * (at / 3);
                min = Math.Min(min, size[t]);
            }
            // The second-largest eigenvalue over the area measures how far the normals spread. A
            // sheet's normals are ±n, so only one eigenvalue is large. A round strand shares the
            // area between two eigenvalues, about 0.5 each, which is above 0.2. The area is above
            // zero because thin faces have area above 1e-12.
            var spread = MeshTools.SymmetricEigen(cov).Values.OrderByDescending(x => x).ElementAt(1) / area;
            features.Add(new ThinFeature(spread > 0.2 ? ThinFeatureKind.FreeWire : ThinFeatureKind.Bridge,
                min, area, centroid / area, g.ToList()));
        }
        // Thinnest features come first.
        return new ThinFeatureReport(limit, features.OrderBy(f => f.SizeMm).ToList());
    }
}
