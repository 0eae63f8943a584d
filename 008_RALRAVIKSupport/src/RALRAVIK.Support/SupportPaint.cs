/*
 * Maps per-triangle support paint, stored as bytes under the "support" key, onto a world mesh, and
 * grows painted regions across neighbouring triangles. ForWorldMesh joins the paint of all Part
 * volumes in volume order. When the triangle counts differ, it matches triangle centroids rounded
 * to thousandths. SmartFill and GrowOverOverhangs both run a breadth-first search over an edge
 * adjacency built by welding vertices. Each admits a neighbour only when its normal is within the
 * angle limit of the current triangle's normal.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

/// <summary>
/// Paint channel keys and fill tools. Paint lives on ModelVolume as byte-per-
/// triangle arrays.
/// </summary>
public static class SupportPaint
{
    public const string Channel = "support";
    public const byte Enforce = 1, Block = 2;

    /// <summary>
    /// Paint for a possibly-transformed world mesh: exact blocks when triangle
    /// counts match, otherwise a centroid remap (painted centroids shifted by the
    /// bounds offset must match a target centroid to the nearest micron).
    /// </summary>
    public static byte[]? ForWorldMesh(ModelObject obj, TriangleMesh worldMesh)
    {
        if (obj == null) return null;
        var parts = obj.Volumes.Where(v => v.Kind == VolumeKind.Part).ToList();
        // When no Part volume has any non-zero support paint, this returns null so the caller can
        // skip painting.
        if (!parts.Any(v => v.Paint.TryGetValue(Channel, out var p) && p.Any(b => b != 0))) return null;
        var paint = new List<byte>();
        foreach (var v in parts)
        {
            v.Paint.TryGetValue(Channel, out var pp);
            // Pads with 0 when a volume has no paint array or a short one, so the flat list stays
            // aligned with the volumes' triangles taken in order.
            for (int t = 0; t < v.Mesh.Triangles.Count; t++)
                paint.Add(pp != null && t < pp.Length ? pp[t] : (byte)0);
        }
        // Equal counts are taken to mean the same triangle order, so the list is returned without
        // remapping.
        if (paint.Count == worldMesh.Triangles.Count) return paint.ToArray();
        var corpus = obj.WorldMesh();
        // Only translation is compensated. For example, a target moved by +10 in X gives off =
        // (10, 0, 0), which shifts the corpus centroids onto the target's centroids.
        var off = worldMesh.Bounds().Min - corpus.Bounds().Min;
        var map = new Dictionary<(long, long, long), byte>();
        // Zero-paint triangles are left out of the map. Painted triangles that round to the same
        // key overwrite earlier ones.
        for (int t = 0; t < corpus.Triangles.Count && t < paint.Count; t++)
            if (paint[t] != 0) map[Key(Centroid(corpus, t) + off)] = paint[t];
        var remap = new byte[worldMesh.Triangles.Count];
        for (int t = 0; t < remap.Length; t++)
            if (map.TryGetValue(Key(Centroid(worldMesh, t)), out var c)) remap[t] = c;
        // Returns null rather than an all-zero array when no centroid matched.
        return remap.Any(b => b != 0) ? remap : null;
    }

    private static Vec3 Centroid(TriangleMesh m, int t)
    {
        var (a, b, c) = m.Triangles[t];
        return (m.Vertices[a] + m.Vertices[b] + m.Vertices[c]) / 3;
    }

    /// <summary>
    /// Keys are in thousandths, so X = 12.3456 becomes 12346. Centroids that round to the same key
    /// collide.
    /// </summary>
    private static (long, long, long) Key(Vec3 p) =>
        ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000), (long)Math.Round(p.Z * 1000));

    /// <summary>
    /// Smart fill: grow the region connected to the seed triangle across
    /// normals within the angle limit.
    /// Returns triangle indices; caller merges/erases as needed.
    /// </summary>
    public static List<int> SmartFill(TriangleMesh mesh, int seed, double maxAngleDeg, Func<int, bool>? accept = null)
    {
        var result = new List<int>();
        if (seed < 0 || seed >= mesh.Triangles.Count) return result;
        var adj = Adjacency(mesh);
        var nrm = Normals(mesh);
        // For example, 30° gives cosLim ≈ 0.866. A neighbour is skipped when its normal's dot
        // product with the current triangle's normal falls below this, less a 1e-12 tolerance.
        var cosLim = Math.Cos(maxAngleDeg * Math.PI / 180);
        var visited = new bool[mesh.Triangles.Count];
        var q = new Queue<int>();
        // The seed is always returned, even if accept would reject it. Marking triangles before
        // enqueueing keeps each one in the result at most once.
        visited[seed] = true;
        q.Enqueue(seed);
        while (q.Count > 0)
        {
            int t = q.Dequeue();
            result.Add(t);
            foreach (var u in adj[t])
            {
                // The angle is measured against the current triangle, not the seed, so the region
                // can curve gradually past the limit.
                if (visited[u] || nrm[t].Dot(nrm[u]) < cosLim - 1e-12) continue;
                if (accept != null && !accept(u)) continue;
                visited[u] = true; q.Enqueue(u);
            }
        }
        return result;
    }

    /// <summary>Grow painted support over overhang neighbours (downward normal
    /// exceeding the critical angle) within a limited angle, for "paint up and
    /// over" support painting.</summary>
    public static byte[] GrowOverOverhangs(TriangleMesh mesh, byte[] paint, byte value, double maxAngleDeg,
        double overhangSlopeDeg = 45)
    {
        // Works on a copy, so the caller's array is left unchanged.
        var result = (byte[])paint.Clone();
        var adj = Adjacency(mesh);
        var nrm = Normals(mesh);
        var cosLim = Math.Cos(maxAngleDeg * Math.PI / 180);
        // With the default of 45°, a triangle is an overhang when -normal.Z is at least about
        // 0.707.
        var minDown = Math.Cos(overhangSlopeDeg * Math.PI / 180);
        bool Overhang(int t) => -nrm[t].Z >= minDown;
        var q = new Queue<int>();
        for (int t = 0; t < result.Length && t < mesh.Triangles.Count; t++) if (result[t] == value) q.Enqueue(t);
        while (q.Count > 0)
        {
            int t = q.Dequeue();
            foreach (var u in adj[t])
            {
                // Only unpainted overhang triangles are claimed, so other values such as Block are
                // never overwritten. Each triangle is queued at most once.
                if (u >= result.Length || result[u] != 0 || !Overhang(u)) continue;
                if (nrm[t].Dot(nrm[u]) < cosLim - 1e-12) continue;
                result[u] = value; q.Enqueue(u);
            }
        }
        return result;
    }

    private static Vec3[] Normals(TriangleMesh m) => Enumerable.Range(0, m.Triangles.Count).Select(m.Normal).ToArray();

    private static List<int>[] Adjacency(TriangleMesh m)
    {
        // Vertices whose positions agree after rounding to 1e-5 share an id, so triangles with
        // duplicated corner vertices still count as neighbours.
        var vid = new int[m.Vertices.Count];
        var weld = new Dictionary<(long, long, long), int>();
        for (int i = 0; i < vid.Length; i++)
        {
            var pt = m.Vertices[i];
            var wk = ((long)Math.Round(pt.X * 100000), (long)Math.Round(pt.Y * 100000), (long)Math.Round(pt.Z * 100000));
            if (!weld.TryGetValue(wk, out var id)) { id = weld.Count; weld[wk] = id; }
            vid[i] = id;
        }
        var edges = new Dictionary<(int, int), List<int>>();
        for (int t = 0; t < m.Triangles.Count; t++)
        {
            var (a, b, c) = m.Triangles[t];
            var v = new[] { vid[a], vid[b], vid[c] };
            for (int k = 0; k < 3; k++)
            {
                int p = v[k], q = v[(k + 1) % 3];
                var key = p < q ? (p, q) : (q, p);
                if (!edges.TryGetValue(key, out var l)) edges[key] = l = new List<int>(2);
                l.Add(t);
            }
        }
        var adj = new List<int>[m.Triangles.Count];
        for (int i = 0; i < adj.Length; i++) adj[i] = new List<int>(3);
        // Every pair of triangles on an edge becomes mutual neighbours. A non-manifold edge with
        // three triangles gives each of them two entries.
        foreach (var e in edges.Values)
            for (int x = 0; x < e.Count; x++)
                for (int y = 0; y < e.Count; y++)
                    if (x != y) adj[e[x]].Add(e[y]);
        return adj;
    }
}
