/*
 * Builds triangle meshes for the viewer. Every MeshFactory method appends vertices and triangles
 * to a shared MeshAcc and records m.P.Count before adding, so its triangle indices start after
 * whatever shapes are already there. Many shapes can go into one accumulator before ToMesh turns
 * it into a single Helix mesh. Box, Hull and the extrusion walls give each face its own vertices
 * for hard edges. The round shapes share vertices, with a repeated seam column where the angle
 * wraps. Hull and Extrusion hand the geometry work to ConvexHull3D and Triangulator.
 */
using HelixToolkit.SharpDX.Core;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using SharpDX;
using MeshGeometry3D = HelixToolkit.SharpDX.Core.MeshGeometry3D;

namespace RALRAVIK.Viewer.Rendering;

/// <summary>Accumulates an indexed mesh (positions, normals, optional texture coordinates).</summary>
internal sealed class MeshAcc
{
    /// <summary>
    /// Set this before adding vertices, since T only grows while it is true and must end up as long
    /// as P.
    /// </summary>
    public bool WithTex;
    public readonly List<Vector3> P = new(), N = new();
    public readonly List<Vector2> T = new();
    public readonly List<int> I = new();

    /// <summary>
    /// Returns the new vertex's index into P for use in Tri; uv is dropped unless WithTex is set.
    /// </summary>
    public int V(Vector3 p, Vector3 n, Vector2 uv = default)
    {
        P.Add(p); N.Add(n);
        if (WithTex) T.Add(uv);
        return P.Count - 1;
    }

    /// <summary>
    /// The index order is stored as given, so callers choose the winding and thus which side faces
    /// out.
    /// </summary>
    public void Tri(int a, int b, int c) { I.Add(a); I.Add(b); I.Add(c); }

    public MeshGeometry3D ToMesh() => new()
    {
        Positions = new Vector3Collection(P), Normals = new Vector3Collection(N), TriangleIndices = new IntCollection(I),
        TextureCoordinates = WithTex ? new Vector2Collection(T) : null,
    };
}

/// <summary>Primitive meshes (flat-shaded boxes, smooth round shapes) appended to a <see cref="MeshAcc"/>.</summary>
internal static class MeshFactory
{
    /// <summary>
    /// Crossing with Z would give a near-zero vector when a lies almost along Z, so X is used then;
    /// the result is a unit vector perpendicular to a.
    /// </summary>
    static Vector3 Perp(Vector3 a)
    {
        var p = Vector3.Cross(a, Math.Abs(a.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX);
        p.Normalize();
        return p;
    }

    /// <summary>Axis-aligned box centred at <paramref name="c"/>.</summary>
    public static void Box(MeshAcc m, Vector3 c, Vector3 size) => Box(m, c, Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, size);

    /// <summary>Box centred at <paramref name="c"/> along the unit axes x, y, z, <paramref name="size"/> per axis.</summary>
    public static void Box(MeshAcc m, Vector3 c, Vector3 x, Vector3 y, Vector3 z, Vector3 size)
    {
        Vector3[] ax = { x, y, z };
        float[] h = { size.X / 2, size.Y / 2, size.Z / 2 };
        for (int k = 0; k < 3; k++)
            foreach (int s in new[] { 1, -1 })
            {
                // For axis k and side s, u and v are half-extent vectors along the other two axes;
                // v takes the sign s so the quad winds the same way round the normal on both
                // sides. For example, k = 0, s = 1 gives n = +x with u along y and v along z.
                Vector3 n = ax[k] * s, u = ax[(k + 1) % 3] * h[(k + 1) % 3], v = ax[(k + 2) % 3] * h[(k + 2) % 3] * s;
                var f = c + n * h[k];
                // Four corners per face give 24 vertices and 12 triangles per box.
                int a = m.V(f - u - v, n), b = m.V(f + u - v, n), d = m.V(f + u + v, n), e = m.V(f - u + v, n);
                m.Tri(a, b, d); m.Tri(a, d, e);
            }
    }

    /// <summary>Cylinder (a tube when <paramref name="ir"/> &gt; 0) centred at <paramref name="c"/>, <paramref name="len"/> long along <paramref name="axis"/>.</summary>
    public static void Cylinder(MeshAcc m, Vector3 c, Vector3 axis, float r, float ir, float len, int seg = 48)
    {
        // The axis is a copy, so normalizing it here does not affect the caller.
        axis.Normalize();
        var u = Perp(axis); var v = Vector3.Cross(axis, u);
        var bot = c - axis * (len / 2); var top = c + axis * (len / 2);
        // Dir(seg) repeats Dir(0), which closes the seam with duplicated vertices.
        Vector3 Dir(int i) { double a = 2 * Math.PI * i / seg; return u * (float)Math.Cos(a) + v * (float)Math.Sin(a); }
        void Wall(float rad, bool outward)
        {
            // Each column adds a bottom and a top vertex, so column i starts at s + 2i and b is
            // the next column.
            int s = m.P.Count;
            for (int i = 0; i <= seg; i++)
            {
                var d = Dir(i); var n = outward ? d : -d;
                m.V(bot + d * rad, n); m.V(top + d * rad, n);
            }
            for (int i = 0; i < seg; i++)
            {
                int a = s + 2 * i, b = a + 2;
                if (outward) { m.Tri(a, b, b + 1); m.Tri(a, b + 1, a + 1); }
                else { m.Tri(a, b + 1, b); m.Tri(a, a + 1, b + 1); }
            }
        }
        Wall(r, true);
        // The inner wall gets inward normals and reversed winding, so it faces into the hole.
        if (ir > 0) Wall(ir, false);
        foreach (var (p, n) in new[] { (bot, -axis), (top, axis) })
        {
            int s = m.P.Count;
            // Each cap ring pairs an outer vertex with an inner one; when ir is 0 the inner ring
            // sits at the centre and the cap becomes a solid disc.
            for (int i = 0; i <= seg; i++) { m.V(p + Dir(i) * r, n); m.V(p + Dir(i) * ir, n); }
            // The top cap uses the outer wall's winding and the bottom cap reverses it, matching
            // their normals ±axis.
            bool up = n == axis;
            for (int i = 0; i < seg; i++)
            {
                int a = s + 2 * i, b = a + 2;
                if (up) { m.Tri(a, b, b + 1); m.Tri(a, b + 1, a + 1); }
                else { m.Tri(a, b + 1, b); m.Tri(a, a + 1, b + 1); }
            }
        }
    }

    /// <summary>UV sphere: <paramref name="a"/> segments around, <paramref name="b"/> from pole to pole.</summary>
    public static void Sphere(MeshAcc m, Vector3 c, float r, int a = 16, int b = 8)
    {
        int s = m.P.Count;
        for (int j = 0; j <= b; j++)
        {
            // phi runs from 0 at the +Z pole to π at −Z, in world axes around c.
            double phi = Math.PI * j / b;
            for (int i = 0; i <= a; i++)
            {
                double th = 2 * Math.PI * i / a;
                var n = new Vector3((float)(Math.Sin(phi) * Math.Cos(th)), (float)(Math.Sin(phi) * Math.Sin(th)), (float)Math.Cos(phi));
                m.V(c + n * r, n);
            }
        }
        for (int j = 0; j < b; j++)
            for (int i = 0; i < a; i++)
            {
                // Rows hold a + 1 vertices, so q is the same column one row on. The defaults a =
                // 16, b = 8 give 17 × 9 = 153 vertices and 256 triangles.
                int p = s + j * (a + 1) + i, q = p + a + 1;
                m.Tri(p, q, q + 1); m.Tri(p, q + 1, p + 1);
            }
    }

    /// <summary>Torus about <paramref name="axis"/>: ring radius <paramref name="R"/>, tube radius <paramref name="r"/>,
    /// <paramref name="a"/> segments around the ring and <paramref name="b"/> around the tube.</summary>
    public static void Torus(MeshAcc m, Vector3 c, Vector3 axis, float R, float r, int a, int b)
    {
        axis.Normalize();
        var u = Perp(axis); var v = Vector3.Cross(axis, u);
        int s = m.P.Count;
        for (int i = 0; i <= a; i++)
        {
            double t = 2 * Math.PI * i / a;
            var d = u * (float)Math.Cos(t) + v * (float)Math.Sin(t);
            for (int j = 0; j <= b; j++)
            {
                double p = 2 * Math.PI * j / b;
                // The tube normal mixes the ring direction d with the axis, and the vertex sits r
                // along it from the ring centre c + d·R.
                var n = d * (float)Math.Cos(p) + axis * (float)Math.Sin(p);
                m.V(c + d * R + n * r, n);
            }
        }
        for (int i = 0; i < a; i++)
            for (int j = 0; j < b; j++)
            {
                int p = s + i * (b + 1) + j, q = p + b + 1;
                m.Tri(p, q, q + 1); m.Tri(p, q + 1, p + 1);
            }
    }

    /// <summary>Arrow from <paramref name="from"/> along <paramref name="dir"/>, <paramref name="len"/> long overall:
    /// a shaft of radius <paramref name="shaft"/>, then a cone of radius <paramref name="head"/> and length <paramref name="headLen"/>.</summary>
    public static void Arrow(MeshAcc m, Vector3 from, Vector3 dir, float len, float shaft, float head, float headLen, int seg = 24)
    {
        dir.Normalize();
        // With len = 1 and headLen = 0.25, the shaft is 0.75 long and centred 0.375 along dir.
        float body = Math.Max(0, len - headLen);
        Cylinder(m, from + dir * (body / 2), dir, shaft, 0, body, seg);
        var u = Perp(dir); var v = Vector3.Cross(dir, u);
        var baseC = from + dir * body; var tip = from + dir * len;
        int s = m.P.Count;
        for (int i = 0; i <= seg; i++)
        {
            double t = 2 * Math.PI * i / seg;
            var d = u * (float)Math.Cos(t) + v * (float)Math.Sin(t);
            // This normal is perpendicular to the cone's slant edge dir·headLen − d·head, since
            // their dot product is −headLen·head + head·headLen = 0.
            var n = Vector3.Normalize(d * headLen + dir * head);
            // Three vertices per step: a rim point and the tip sharing the slanted normal, and a
            // copy of the rim point facing −dir for the base disc.
            m.V(baseC + d * head, n); m.V(tip, n); m.V(baseC + d * head, -dir);
        }
        int centre = m.V(baseC, -dir);
        for (int i = 0; i < seg; i++)
        {
            int p = s + 3 * i, q = p + 3;
            // This side triangle joins rim i, rim i+1 and the tip of step i. The base triangle
            // fans from the centre with reversed order, so it faces −dir.
            m.Tri(p, q, p + 1);
            m.Tri(centre, q + 2, p + 2);
        }
    }

    /// <summary>Convex hull of <paramref name="pts"/>, flat-shaded.</summary>
    public static void Hull(MeshAcc m, IReadOnlyList<Vector3> pts)
    {
        var hull = ConvexHull3D.Build(pts.Select(Internal.Conv.V).ToList());
        foreach (var (a, b, c) in hull.Faces)
        {
            Vector3 pa = Internal.Conv.V(hull.Vertices[a]), pb = Internal.Conv.V(hull.Vertices[b]), pc = Internal.Conv.V(hull.Vertices[c]);
            // The normal follows the winding of the face as ConvexHull3D returns it. Each face
            // gets its own three vertices, which gives flat shading.
            var n = Vector3.Normalize(Vector3.Cross(pb - pa, pc - pa));
            m.Tri(m.V(pa, n), m.V(pb, n), m.V(pc, n));
        }
    }

    /// <summary>
    /// Same as the overload below but discards the failure detail.
    /// </summary>
    public static bool Extrusion(MeshAcc m, IReadOnlyList<Vector2> outline, IReadOnlyList<IReadOnlyList<Vector2>> cutouts,
        Vector3 o, Vector3 u, Vector3 v, Vector3 n, float t) => Extrusion(m, outline, cutouts, o, u, v, n, t, out _);

    /// <summary>Slab of thickness <paramref name="t"/> along <paramref name="n"/>: the <paramref name="outline"/> (in the u, v
    /// plane through <paramref name="o"/>) minus the <paramref name="cutouts"/>, capped at both ends. False, with
    /// <paramref name="detail"/>, when the cap triangulation comes out short.</summary>
    public static bool Extrusion(MeshAcc m, IReadOnlyList<Vector2> outline, IReadOnlyList<IReadOnlyList<Vector2>> cutouts,
        Vector3 o, Vector3 u, Vector3 v, Vector3 n, float t, out string detail)
    {
        var pts = new List<Vec2>();
        var rings = new List<IReadOnlyList<int>>();
        // The outline is placed first, so rings[0] is always the outer boundary and each ring
        // lists its points' indices into the flattened pts.
        foreach (var ring in cutouts.Prepend(outline))
        {
            rings.Add(Enumerable.Range(pts.Count, ring.Count).ToList());
            pts.AddRange(ring.Select(q => new Vec2(q.X, q.Y)));
        }
        var tris = Triangulator.Triangulate(pts, rings, ccw: true);
        bool flip = Vector3.Dot(Vector3.Cross(u, v), n) < 0;   // ccw in (u, v) faces +n unless the frame is left-handed
        Vector3 At(Vec2 q, float h) => o + u * (float)q.X + v * (float)q.Y + n * h;
        // The top cap at height t faces n and the bottom cap at 0 faces −n. The keep flag reverses
        // the winding on whichever cap needs it.
        foreach (var (h, nn, keep) in new[] { (t, n, !flip), (0f, -n, flip) })
        {
            int s = m.P.Count;
            foreach (var q in pts) m.V(At(q, h), nn);
            foreach (var (a, b, c) in tris)
                if (keep) m.Tri(s + a, s + b, s + c); else m.Tri(s + a, s + c, s + b);
        }
        foreach (var ring in rings)
        {
            double area = 0;
            // Shoelace sum giving twice the signed area; it is positive when the ring runs
            // counter-clockwise in (u, v).
            for (int i = 0; i < ring.Count; i++) area += pts[ring[i]].Cross(pts[ring[(i + 1) % ring.Count]]);
            bool outer = ReferenceEquals(ring, rings[0]);
            bool forward = ((area > 0) == outer) != flip;   // walls face away from the material
            for (int i = 0; i < ring.Count; i++)
            {
                Vec2 p = pts[ring[i]], q = pts[ring[(i + 1) % ring.Count]];
                Vector3 a0 = At(p, 0), b0 = At(q, 0), a1 = At(p, t), b1 = At(q, t);
                // For a counter-clockwise outline edge in a right-handed frame, edge × n points
                // outward. A zero-length edge leaves the normal at zero.
                var wn = Vector3.Cross(b0 - a0, n); if (wn.LengthSquared() > 0) wn.Normalize();
                if (!forward) wn = -wn;
                int a = m.V(a0, wn), b = m.V(b0, wn), c = m.V(b1, wn), d = m.V(a1, wn);
                if (forward) { m.Tri(a, b, c); m.Tri(a, c, d); } else { m.Tri(a, c, b); m.Tri(a, d, c); }
            }
        }
        // A polygon with N points and H holes triangulates into N + 2H − 2 triangles. For example,
        // a square with one square hole gives 8 + 2 − 2 = 8.
        int expected = pts.Count + 2 * (rings.Count - 1) - 2;
        // Caps and walls have already been appended even when the count falls short; only the
        // return value and detail report it.
        detail = tris.Count == expected ? "" : $"{tris.Count} of {expected} cap triangles";
        return tris.Count == expected;
    }
}
