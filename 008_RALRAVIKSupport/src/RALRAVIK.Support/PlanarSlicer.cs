using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>
/// Planar scanline slicer. Buckets each triangle by its vertical span then
/// cuts in Z, so each slice only visits the triangles of one height bucket.
/// </summary>
public sealed class PlanarSlicer
{
    readonly Vec3[] _v;
    readonly int[] _w;                        // welded vertex id per corner
    readonly (int, int, int)[] _t;
    readonly List<int>[] _buckets;
    readonly double _z0, _dz;

    public PlanarSlicer(TriangleMesh mesh, double bucket = 1.0)
    {
        _v = mesh.Vertices.ToArray();
        _t = mesh.Triangles.ToArray();

        // Parsers emit "face soup" — every triangle carries its own copies of
        // its corners, so neighbouring triangles share no vertex index and the
        // mesh looks non-manifold. Weld positionally so a slice can still find
        // a closed loop at edges that happen to carry different normals.
        _w = new int[_v.Length];
        var map = new Dictionary<(long, long, long), int>();
        for (int i = 0; i < _v.Length; i++)
        {
            var p = _v[i];
            // Quantises to 1e-5 model units, so corners closer than that usually share a key; for
            // example X 1.000001 and 1.000004 both become 100000.
            var k = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5), (long)Math.Round(p.Z * 1e5));
            if (!map.TryGetValue(k, out int id)) { id = map.Count; map[k] = id; }
            _w[i] = id;
        }
        var b = mesh.Bounds();
        _z0 = b.IsEmpty ? 0 : b.Min.Z;
        _dz = bucket;
        // One extra bucket holds the top plane itself: Z from 0 to 10 with 1 mm buckets gives
        // ceil(10)+1 = 11 buckets, and a mesh with no bounds gets one.
        int nb = b.IsEmpty ? 1 : Math.Max(1, (int)Math.Ceiling((b.Max.Z - _z0) / _dz) + 1);
        _buckets = new List<int>[nb];
        for (int i = 0; i < nb; i++) _buckets[i] = new List<int>();

        for (int ti = 0; ti < _t.Length; ti++)
        {
            var (a, c, d) = _t[ti];
            double lo = Math.Min(_v[a].Z, Math.Min(_v[c].Z, _v[d].Z));
            double hi = Math.Max(_v[a].Z, Math.Max(_v[c].Z, _v[d].Z));
            int i0 = Math.Clamp((int)Math.Floor((lo - _z0) / _dz), 0, nb - 1);
            int i1 = Math.Clamp((int)Math.Floor((hi - _z0) / _dz), 0, nb - 1);
            // A triangle spanning several buckets is listed in each, so one bucket is enough for a
            // slice.
            for (int b2 = i0; b2 <= i1; b2++) _buckets[b2].Add(ti);
        }
    }

    /// <summary>Cross-section at height z, unioned. Empty if nothing crosses.</summary>
    public List<ExPolygon> Slice(double z)
    {
        if (_t.Length == 0) return new();
        int bi = (int)Math.Floor((z - _z0) / _dz);
        if (bi < 0 || bi >= _buckets.Length) return new();

        // Chain edges into closed loops, keyed by the welded vertex ids of the
        // two cut points so a shared boundary edge cancels exactly. Guard
        // against the degenerate walks a non-manifold shell (a cube carrying a
        // cavity, a surface with a hole) produces: stop on a repeat, honour
        // holes only when the chain really closes.
        var next = new Dictionary<(int, int), ((int, int), Vec2)>();
        foreach (int ti in _buckets[bi])
        {
            var (a, b, c) = _t[ti];
            int[] tv = { a, b, c };
            (int, int)? i0 = null, i1 = null;
            Vec2 p0 = default;
            for (int e = 0; e < 3; e++)
            {
                int iv = tv[e], j = tv[(e + 1) % 3];
                // A vertex exactly at z counts as above, so every triangle has either zero or two
                // crossing edges and i0, i1 are set together.
                bool au = _v[iv].Z >= z, bu = _v[j].Z >= z;
                if (au == bu) continue;
                var k2 = _w[iv] < _w[j] ? (_w[iv], _w[j]) : (_w[j], _w[iv]);
                // The above-to-below edge carries the cut point and maps to the below-to-above
                // edge, so loops follow the triangle winding.
                if (au) { i0 = k2; p0 = Cut(iv, j, z); }
                else i1 = k2;
            }
            if (i0 is null || i1 is null) continue;
            // Both cut points on one welded edge give no segment.
            if (i0.Value == i1.Value) continue;
            // A second segment entering at the same edge replaces the first.
            next[i0.Value] = (i1.Value, p0);
        }

        var polys = new List<Polygon2>();
        var used = new HashSet<(int, int)>();
        foreach (var start in next.Keys)
        {
            if (used.Contains(start)) continue;
            var poly = new Polygon2();
            var key = start;
            bool closed = false;
            for (int guard = 0; guard <= next.Count; guard++)
            {
                // Returning to an edge already on this chain means the walk is
                // orbiting a cycle it can never leave; only simple loops count.
                if (!used.Add(key)) { closed = key == start; break; }
                if (!next.TryGetValue(key, out var nx)) break;
                poly.Points.Add(nx.Item2);
                key = nx.Item1;
            }
            if (closed && poly.Points.Count >= 3) polys.Add(poly);
        }
        if (polys.Count == 0) return new();

        // Union per layer.
        return PolyOps.Union(polys, false);
    }

    Vec2 Cut(int p, int q, double z)
    {
        var u = _v[p]; var w = _v[q];
        // Only crossing edges reach here, so the endpoint heights differ and the divisor is never
        // zero.
        double t = (z - u.Z) / (w.Z - u.Z);
        return new Vec2(u.X + (w.X - u.X) * t, u.Y + (w.Y - u.Y) * t);
    }
}
