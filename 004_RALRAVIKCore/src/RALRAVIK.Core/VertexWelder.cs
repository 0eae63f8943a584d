using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Incremental vertex welder. Vertices map to a stable index; new vertices (within tolerance of an
/// existing one) return the existing index. Supports incremental use (add one vertex at a time) and
/// batch welding (given a list of vertices, produce a welded mesh).
///
/// Tolerance 0 does exact coordinate matching (no spatial hash needed).
/// Tolerance >0 uses a spatial grid where cell size = 4 * tolerance; neighbouring cells are searched
/// only when the vertex lies within tolerance of a cell boundary.
/// </summary>
public sealed class VertexWelder
{
    private readonly double _tol;
    private readonly double _tol2;
    private readonly double _cell;
    private readonly double _inv;

    // tol == 0: exact coordinate index. tol > 0: spatial grid with per-cell chains.
    private readonly Dictionary<ExactKey, int>? _exact;
    private readonly Dictionary<CellKey, int>? _head;
    private readonly List<int>?                _next;

    public List<Vec3> Vertices { get; }
    public double Tolerance => _tol;

    public VertexWelder(double tolerance = 0, int capacity = 0)
    {
        _tol = Math.Max(0, tolerance);
        Vertices = new List<Vec3>(capacity);
        if (_tol == 0)
        {
            _exact = new Dictionary<ExactKey, int>(capacity);
        }
        else
        {
            _tol2 = _tol * _tol;
            // Cell size is four times the tolerance, so a match is never more than one cell away.
            // Example: tolerance 0.5 gives cell 2, and x = 1.9 lies in cell 0 with offset 0.95.
            _cell = _tol * 4;
            _inv = 1.0 / _cell;
            _head = new Dictionary<CellKey, int>(capacity);
            _next = new List<int>(capacity);
        }
    }

    /// <summary>Add a vertex; return index of existing welded vertex or new one.</summary>
    public int Add(Vec3 p)
    {
        if (_exact != null)
        {
            var k = new ExactKey(p.X + 0.0, p.Y + 0.0, p.Z + 0.0); // +0.0 normalises -0.0
            if (_exact.TryGetValue(k, out var ei)) return ei;
            int ni = Vertices.Count;
            Vertices.Add(p);
            _exact.Add(k, ni);
            return ni;
        }

        double fx = p.X * _inv, fy = p.Y * _inv, fz = p.Z * _inv;
        long cx = (long)Math.Floor(fx), cy = (long)Math.Floor(fy), cz = (long)Math.Floor(fz);
        double ox = fx - cx, oy = fy - cy, oz = fz - cz;
        double tf = _tol * _inv;      // tolerance as a fraction of one cell
        // A neighbour cell is searched only when the offset is within a quarter cell of that side.
        // In the example, 0.95 > 0.75 also searches cell +1 on x.
        int dx0 = ox < tf ? -1 : 0, dx1 = ox > 1 - tf ? 1 : 0;
        int dy0 = oy < tf ? -1 : 0, dy1 = oy > 1 - tf ? 1 : 0;
        int dz0 = oz < tf ? -1 : 0, dz1 = oz > 1 - tf ? 1 : 0;

        int best = -1; double bestD = double.MaxValue;
        for (int dx2 = dx0; dx2 <= dx1; dx2++)
        for (int dy2 = dy0; dy2 <= dy1; dy2++)
        for (int dz2 = dz0; dz2 <= dz1; dz2++)
        {
            if (!_head!.TryGetValue(new CellKey(cx + dx2, cy + dy2, cz + dz2), out int idx)) continue;
            while (idx >= 0)
            {
                var v = Vertices[idx];
                double ex = v.X - p.X, ey = v.Y - p.Y, ez = v.Z - p.Z;
                double d2 = ex * ex + ey * ey + ez * ez;
                if (d2 <= _tol2)
                {
                    // Keeps the nearest match, and the lower index on a tie, so the result does
                    // not depend on cell visit order.
                    if (d2 < bestD || (d2 == bestD && idx < best)) { best = idx; bestD = d2; }
                }
                idx = _next![idx];
            }
        }
        // The matched vertex keeps its first-seen position and is never moved toward later ones.
        if (best >= 0) return best;

        int ni2 = Vertices.Count;
        Vertices.Add(p);
        var ck = new CellKey(cx, cy, cz);
        // Head insertion into the cell's chain: _next[i] holds the previous head, and -1 ends the
        // chain. _next stays parallel to Vertices.
        _next!.Add(_head.TryGetValue(ck, out int h) ? h : -1);
        _head[ck] = ni2;
        return ni2;
    }

    /// <summary>
    /// Weld an entire mesh. Returns the welded mesh plus the number of merged vertices and of
    /// degenerate triangles removed.
    /// </summary>
    public static TriangleMesh Weld(TriangleMesh m, double tolerance, out int mergedVertices, out int removedTriangles)
    {
        var map = WeldMap(m.Vertices, tolerance, out var welded);

        var result = new TriangleMesh();
        result.Vertices.AddRange(welded);
        removedTriangles = 0;
        result.Triangles.Capacity = m.Triangles.Count;

        foreach (var (a, b, c) in m.Triangles)
        {
            int ma = map[a], mb = map[b], mc = map[c];
            // A triangle with two corners welded together is dropped and counted.
            if (ma == mb || mb == mc || ma == mc) { removedTriangles++; continue; }
            result.Triangles.Add((ma, mb, mc));
        }

        // Counts merges from both the exact and the tolerant stage.
        mergedVertices = m.Vertices.Count - welded.Count;
        return result;
    }

    /// <summary>
    /// Weld a vertex list into a compact set of unique vertices and an index map from each original
    /// vertex to its (final) welded index. Returns the map as an int[]. `welded` receives the unique
    /// vertex list in order of first occurrence.
    /// </summary>
    public static int[] WeldMap(IReadOnlyList<Vec3> vertices, double tolerance, out List<Vec3> welded)
    {
        // Stage 1: exact-coordinate welding
        var exact = new VertexWelder(0, vertices.Count);
        var rawMap = new int[vertices.Count];
        for (int i = 0; i < vertices.Count; i++) rawMap[i] = exact.Add(vertices[i]);

        // Non-positive tolerance stops after exact matching.
        if (tolerance <= 0)
        {
            welded = exact.Vertices;
            return rawMap;
        }

        // Stage 2: tolerant welding over the exact-unique set
        var tol = new VertexWelder(tolerance, exact.Vertices.Count);
        var tolOf = new int[exact.Vertices.Count];
        // Feeding the exact-unique set in order keeps welded vertices in order of first
        // occurrence.
        for (int i = 0; i < tolOf.Length; i++) tolOf[i] = tol.Add(exact.Vertices[i]);

        // Composes the maps: original index, then exact index, then tolerant index.
        for (int i = 0; i < rawMap.Length; i++) rawMap[i] = tolOf[rawMap[i]];

        welded = tol.Vertices;
        return rawMap;
    }

    private readonly struct ExactKey : IEquatable<ExactKey>
    {
        private readonly double X, Y, Z;
        public ExactKey(double x, double y, double z) { X = x; Y = y; Z = z; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(ExactKey o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object? obj) => obj is ExactKey o && Equals(o);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            unchecked
            {
                // The hash mixes the raw bit patterns while Equals compares with ==, so -0.0 and
                // 0.0 would be equal keys with different hashes; this is why Add normalises the
                // sign before building a key. A NaN coordinate never equals itself, so each such
                // vertex is added as new.
                ulong h = (ulong)BitConverter.DoubleToInt64Bits(X) * 11400714819323198485UL;
                h ^= (ulong)BitConverter.DoubleToInt64Bits(Y) * 14029467366897019727UL + (h << 6) + (h >> 2);
                h ^= (ulong)BitConverter.DoubleToInt64Bits(Z) * 1609587929392839161UL + (h << 6) + (h >> 2);
                return (int)(h ^ (h >> 32));
            }
        }
    }

    private readonly struct CellKey : IEquatable<CellKey>
    {
        private readonly long X, Y, Z;
        public CellKey(long x, long y, long z) { X = x; Y = y; Z = z; }
        public bool Equals(CellKey o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object? obj) => obj is CellKey o && Equals(o);
        public override int GetHashCode()
        {
            unchecked
            {
                ulong h = (ulong)X * 73856093UL ^ (ulong)Y * 19349663UL ^ (ulong)Z * 83492791UL;
                return (int)(h ^ (h >> 32));
            }
        }
    }
}
