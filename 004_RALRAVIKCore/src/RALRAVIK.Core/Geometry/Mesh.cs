/*
 * Measures and rebuilds triangle meshes. Volume, area, centroid and bounds are summed over the
 * triangle list. Copy, merge, transform, flip, compact and subset each return a new TriangleMesh;
 * Append instead writes into its destination. SignedVolume and Centroid share one scheme, a fan of
 * tetrahedra from the first triangle's first vertex, so both rely on consistent winding. Append
 * underlies Merge, Transform and WorldMesh, and reverses the winding when the transform mirrors.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>Pure geometry operations on <see cref="TriangleMesh"/>. No UI or renderer dependencies.</summary>
public static class MeshMath
{
    /// <summary>Signed volume via the divergence theorem. Positive for outward-wound closed meshes.</summary>
    public static double SignedVolume(TriangleMesh m)
    {
        // An empty triangle list returns 0 before v[m.Triangles[0].A] would be read.
        if (m.Triangles.Count == 0) return 0;
        // Fan from vertex 0 keeps the tetrahedra close to the mesh.
        var v = m.Vertices;
        var o = v[m.Triangles[0].A];
        double sum = 0;
        foreach (var (a, b, c) in m.Triangles)
        {
            var pa = v[a] - o; var pb = v[b] - o; var pc = v[c] - o;
            // Each term is six times the signed volume of the tetrahedron (o,a,b,c). For a unit
            // cube wound outward the terms sum to 6, so the result is 1; reversing every triangle
            // gives -1.
            sum += pa.Dot(pb.Cross(pc));
        }
        return sum / 6.0;
    }

    /// <summary>
    /// Taking the absolute value ignores winding direction, but the mesh still has to be closed for
    /// the number to be an enclosed volume.
    /// </summary>
    public static double Volume(TriangleMesh m) => Math.Abs(SignedVolume(m));

    public static double Area(TriangleMesh m)
    {
        var v = m.Vertices;
        double sum = 0;
        foreach (var (a, b, c) in m.Triangles)
            sum += (v[b] - v[a]).Cross(v[c] - v[a]).Length;
        // The cross product's length is twice the triangle's area, hence the halving: the triangle
        // (0,0,0),(1,0,0),(0,1,0) gives length 1 and area 0.5.
        return sum * 0.5;
    }

    public static Vec3 Centroid(TriangleMesh m)
    {
        if (m.Triangles.Count == 0) return Vec3.Zero;
        var v = m.Vertices;
        // Volume-weighted centroid via per-tet centroids with signed weights
        // (fan from v0 for numerical stability).
        var o = v[m.Triangles[0].A];
        double vol = 0, cx = 0, cy = 0, cz = 0;
        foreach (var (a, b, c) in m.Triangles)
        {
            var pa = v[a] - o; var pb = v[b] - o; var pc = v[c] - o;
            // w is six times the tetrahedron's signed volume, and the tetrahedron's centroid
            // relative to o is (pa+pb+pc)/4. Dividing the weighted sums by 4·vol at the end
            // therefore gives the volume centroid, with the 6 cancelling.
            double w = pa.Dot(pb.Cross(pc));
            vol += w;
            cx += w * (pa.X + pb.X + pc.X);
            cy += w * (pa.Y + pb.Y + pc.Y);
            cz += w * (pa.Z + pb.Z + pc.Z);
        }
        // Fall back to the surface centroid when the mesh encloses (near) zero
        // volume, e.g. flat plates and paper-thin panels.
        if (Math.Abs(vol) < 1e-12 * Math.Max(1.0, Area(m))) return SurfaceCentroid(m);
        // Reaching here means |vol| cleared 1e-12 times the area (or 1 for small meshes); a flat
        // plate sums to 0 and takes the surface path instead. o is added back because every
        // position above was taken relative to it.
        return o + new Vec3(cx, cy, cz) / (4.0 * vol);
    }

    /// <summary>Area-weighted mean of triangle centroids (always well-defined for non-degenerate meshes).</summary>
    public static Vec3 SurfaceCentroid(TriangleMesh m)
    {
        var v = m.Vertices;
        double area = 0;
        var sum = Vec3.Zero;
        foreach (var (a, b, c) in m.Triangles)
        {
            var n = (v[b] - v[a]).Cross(v[c] - v[a]);
            // a2 is twice the triangle's area. The factor of two cancels in sum/(3·area), and the
            // 3 averages the three corners.
            double a2 = n.Length;
            area += a2;
            sum += (v[a] + v[b] + v[c]) * a2;
        }
        if (area <= 0)
        {
            // If every triangle is degenerate, or there are none, the result is the plain mean of
            // all vertices, including unreferenced ones. An empty vertex list gives the origin.
            if (v.Count == 0) return Vec3.Zero;
            var s = Vec3.Zero;
            foreach (var p in v) s += p;
            return s / v.Count;
        }
        return sum / (3.0 * area);
    }

    /// <summary>Bounds of the referenced vertices, optionally transformed.</summary>
    public static BBox3 Bounds(TriangleMesh m, Transform3? t = null)
    {
        double minX = double.MaxValue, minY = minX, minZ = minX;
        double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
        // Only vertices that some triangle references are counted, so unused vertices do not widen
        // the box.
        var used = UsedVertices(m);
        for (int i = 0; i < m.Vertices.Count; i++)
        {
            if (!used[i]) continue;
            var p = t is null ? m.Vertices[i] : t.Apply(m.Vertices[i]);
            if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
        }
        // If no vertex was used, min stays at MaxValue above max at MinValue, which is how the
        // empty case is detected.
        return minX > maxX ? BBox3.Empty : new BBox3(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
    }

    /// <summary>Bounds of all mesh volumes in world space.</summary>
    public static BBox3 Bounds(ModelObject o)
    {
        var b = BBox3.Empty;
        // Only Model volumes count, each measured under the object transform composed with its
        // own; empty per-volume boxes are skipped so they add no points.
        foreach (var v in o.Volumes.Where(v => v.Kind == VolumeKind.Model))
        {
            var bb = Bounds(v.Mesh, o.Transform * v.Transform);
            if (bb.IsEmpty) continue;
            b = b.Include(bb.Min);
            b = b.Include(bb.Max);
        }
        return b;
    }

    internal static bool[] UsedVertices(TriangleMesh m)
    {
        var used = new bool[m.Vertices.Count];
        // Marks every index that any triangle uses; indices must lie within the vertex list.
        foreach (var (a, b, c) in m.Triangles) { used[a] = used[b] = used[c] = true; }
        return used;
    }

    public static TriangleMesh Clone(TriangleMesh m)
    {
        var r = new TriangleMesh();
        // The copy gets its own lists, so adding to or removing from one mesh's lists leaves the
        // other's alone.
        r.Vertices.AddRange(m.Vertices);
        r.Triangles.AddRange(m.Triangles);
        return r;
    }

    /// <summary>Appends <paramref name="src"/> (optionally transformed) without welding.</summary>
    public static void Append(TriangleMesh dst, TriangleMesh src, Transform3? t = null)
    {
        int off = dst.Vertices.Count;
        // A mirroring transform reverses handedness and would turn outward triangles inward;
        // swapping b and c below restores the winding.
        bool mirror = t is not null && TransformUtil.IsMirroring(t);
        // Capacity is raised once up front so the adds below do not regrow the list repeatedly.
        dst.Vertices.Capacity = Math.Max(dst.Vertices.Capacity, off + src.Vertices.Count);
        if (t is null) dst.Vertices.AddRange(src.Vertices);
        else foreach (var v in src.Vertices) dst.Vertices.Add(t.Apply(v));
        dst.Triangles.Capacity = Math.Max(dst.Triangles.Capacity, dst.Triangles.Count + src.Triangles.Count);
        // Source indices are shifted by the destination's old vertex count, so with 8 vertices
        // already in dst, (0,1,2) becomes (8,9,10). Positions are not welded, so each appended
        // mesh stays a separate shell.
        foreach (var (a, b, c) in src.Triangles)
            dst.Triangles.Add(mirror ? (a + off, c + off, b + off) : (a + off, b + off, c + off));
    }

    public static TriangleMesh Merge(IEnumerable<TriangleMesh> meshes)
    {
        var r = new TriangleMesh();
        // No transform is passed, so each source mesh keeps its winding.
        foreach (var m in meshes) Append(r, m);
        return r;
    }

    public static TriangleMesh Transform(TriangleMesh m, Transform3 t)
    {
        var r = new TriangleMesh();
        Append(r, m, t);
        return r;
    }

    /// <summary>World-space mesh of all model volumes of an object.</summary>
    public static TriangleMesh WorldMesh(ModelObject o)
    {
        var r = new TriangleMesh();
        // Uses the same Model-only filter and transform composition as Bounds(ModelObject).
        foreach (var v in o.Volumes.Where(v => v.Kind == VolumeKind.Model))
            Append(r, v.Mesh, o.Transform * v.Transform);
        return r;
    }

    /// <summary>Flips triangle orientation (reversed winding). Geometry unchanged.</summary>
    public static TriangleMesh Flipped(TriangleMesh m)
    {
        var r = new TriangleMesh();
        r.Vertices.AddRange(m.Vertices);
        // Swapping the last two indices reverses each triangle, which negates SignedVolume and
        // leaves Area unchanged.
        foreach (var (a, b, c) in m.Triangles) r.Triangles.Add((a, c, b));
        return r;
    }

    /// <summary>Removes unreferenced vertices and remaps indices.</summary>
    public static TriangleMesh Compact(TriangleMesh m)
    {
        var map = new int[m.Vertices.Count];
        Array.Fill(map, -1);
        var r = new TriangleMesh();
        int Map(int i)
        {
            // map holds -1 until an old index is first seen, and vertices are appended in
            // first-use order. Triangles (3,1,2) over four vertices yield old vertices 3,1,2 as
            // 0,1,2 and drop vertex 0.
            if (map[i] < 0) { map[i] = r.Vertices.Count; r.Vertices.Add(m.Vertices[i]); }
            return map[i];
        }
        r.Triangles.Capacity = m.Triangles.Count;
        foreach (var (a, b, c) in m.Triangles)
            r.Triangles.Add((Map(a), Map(b), Map(c)));
        return r;
    }

    /// <summary>Subset of triangles referencing only their own vertices.</summary>
    public static TriangleMesh Subset(TriangleMesh m, IEnumerable<int> triangles)
    {
        var map = new Dictionary<int, int>();
        var r = new TriangleMesh();
        int Map(int i)
        {
            // A dictionary only ever holds the chosen triangles' vertices. Listing a triangle
            // index twice adds that triangle twice but its vertices once.
            if (!map.TryGetValue(i, out int v)) { v = r.Vertices.Count; map[i] = v; r.Vertices.Add(m.Vertices[i]); }
            return v;
        }
        foreach (int t in triangles)
        {
            var (a, b, c) = m.Triangles[t];
            r.Triangles.Add((Map(a), Map(b), Map(c)));
        }
        return r;
    }

    /// <summary>Raw triangle normal (not normalized) — length is 2× area.</summary>
    public static Vec3 RawNormal(Vec3 a, Vec3 b, Vec3 c) => (b - a).Cross(c - a);

    /// <summary>Smallest non-degenerate edge length over all triangles; 0 when there is none.</summary>
    public static double ShortestEdge(TriangleMesh m)
    {
        // MaxValue marks that nothing has been found yet. Zero-length edges from repeated vertices
        // are skipped, so a degenerate triangle cannot make the result 0.
        double best = double.MaxValue;
        var v = m.Vertices;
        foreach (var (a, b, c) in m.Triangles)
        {
            double e0 = (v[b] - v[a]).Length, e1 = (v[c] - v[b]).Length, e2 = (v[a] - v[c]).Length;
            if (e0 > 0 && e0 < best) best = e0;
            if (e1 > 0 && e1 < best) best = e1;
            if (e2 > 0 && e2 < best) best = e2;
        }
        return best == double.MaxValue ? 0 : best;
    }

    /// <summary>
    /// True only when no coordinate is NaN or infinite.
    /// </summary>
    internal static bool IsFinite(Vec3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
