/*
 * Builds closed primitive meshes and brings them to outward winding; Outward flips every triangle
 * when MeshMath.SignedVolume comes out negative. Cylinder, Cone, Tube, Sphere, Torus and the spool
 * each describe an (r,z) profile and pass it to Revolve. Revolve turns each profile point into a
 * ring of vertices, or a single pole on the axis, and stitches neighbouring rings, wrapping from
 * the last point back to the first. Box subdivides its faces through a VertexWelder, and Icosphere
 * subdivides an icosahedron using a shared-midpoint cache. Sphere and Torus are shifted in place
 * by Translate after they are built.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>Analytic and subdivided primitive meshes, all oriented outward (CCW from outside).</summary>
public static class MeshPrimitives
{
    /// <summary>Analytic body volume (mm³) of <see cref="P2Spool"/>.</summary>
    public const double P2SpoolVolume = 144513.2620651305;

    public static TriangleMesh Box(Vec3 min, Vec3 max, int divisions = 1)
    {
        // Divisions below 1 are treated as 1, the plain 8-vertex, 12-triangle box, which is
        // already wound outward and skips the Outward check.
        divisions = Math.Max(1, divisions);
        var m = new TriangleMesh();
        if (divisions == 1)
        {
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            m.Vertices.AddRange(new[]
            {
                new Vec3(x0,y0,z0), new Vec3(x1,y0,z0), new Vec3(x1,y1,z0), new Vec3(x0,y1,z0),
                new Vec3(x0,y0,z1), new Vec3(x1,y0,z1), new Vec3(x1,y1,z1), new Vec3(x0,y1,z1)
            });
            m.Triangles.AddRange(new[]
            {
                (0,2,1),(0,3,2), (4,5,6),(4,6,7),
                (0,1,5),(0,5,4), (3,7,6),(3,6,2),
                (0,4,7),(0,7,3), (1,2,6),(1,6,5)
            });
            return m;
        }

        // Each face is an n×n grid of quads; the welder merges the vertices
        // shared along face borders so the faces form one closed shell.
        var welder = new VertexWelder();
        var size = max - min;
        int n = divisions;
        // Grid index 0 lands exactly on min and index n on max along each axis.
        Vec3 P(int i, int j, int k) => new(min.X + size.X * i / n, min.Y + size.Y * j / n, min.Z + size.Z * k / n);
        void Quad(Func<int, int, (int i, int j, int k)> at)
        {
            for (int a = 0; a < n; a++)
                for (int b = 0; b < n; b++)
                {
                    // Each cell's corners are taken in the order (a,b),(a+1,b),(a+1,b+1),(a,b+1)
                    // and split along v0–v2. The mapping passed in picks the face plane and sets
                    // the winding.
                    var (i0, j0, k0) = at(a, b);
                    var (i1, j1, k1) = at(a + 1, b);
                    var (i2, j2, k2) = at(a + 1, b + 1);
                    var (i3, j3, k3) = at(a, b + 1);
                    int v0 = welder.Add(P(i0, j0, k0)), v1 = welder.Add(P(i1, j1, k1)),
                        v2 = welder.Add(P(i2, j2, k2)), v3 = welder.Add(P(i3, j3, k3));
                    m.Triangles.Add((v0, v1, v2));
                    m.Triangles.Add((v0, v2, v3));
                }
        }
        // Outward orientation (CCW from outside), (u,v) spanning the plane.
        Quad((a, b) => (b, a, 0));   // bottom  z=min   (u=j, v=i)
        Quad((a, b) => (a, b, n));   // top     z=max
        Quad((a, b) => (a, 0, b));   // front   y=min   (u=i, v=k)
        Quad((a, b) => (b, n, a));   // back    y=max   (u=k, v=i)
        Quad((a, b) => (0, b, a));   // left    x=min   (u=k, v=j)
        Quad((a, b) => (n, a, b));   // right   x=max
        // Welder vertices are copied in only after all six faces are built, since the triangles
        // already hold welder indices. With divisions 2, each face gives 8 triangles, 48 in all.
        m.Vertices.AddRange(welder.Vertices);
        return Outward(m);
    }

    /// <summary>Axis-aligned box from x∈[-sx/2,sx/2], y∈[-sy/2,sy/2], z∈[0,sz].</summary>
    public static TriangleMesh Box(double sx, double sy, double sz, int divisions = 1)
        => Box(new Vec3(-sx / 2, -sy / 2, 0), new Vec3(sx / 2, sy / 2, sz), divisions);

    /// <summary>
    /// Sits on z=0 and is centred in x and y, like the sized Box overload.
    /// </summary>
    public static TriangleMesh Cube(double size) => Box(size, size, size, 1);

    /// <summary>
    /// The profile runs from the axis out to the rim at z=0, up the side, then back to the axis at
    /// height, so both axis points become poles. With 64 segments that gives 130 vertices and 256
    /// triangles.
    /// </summary>
    public static TriangleMesh Cylinder(double radius, double height, int segments = 64)
        => Revolve(new[] { new Vec2(0, 0), new Vec2(radius, 0), new Vec2(radius, height), new Vec2(0, height) }, segments);

    /// <summary>
    /// With r2 = 0 the last two profile points coincide and Revolve merges them, leaving a single
    /// apex pole.
    /// </summary>
    public static TriangleMesh Cone(double r1, double r2, double height, int segments = 64)
        => Revolve(new[] { new Vec2(0, 0), new Vec2(r1, 0), new Vec2(r2, height), new Vec2(0, height) }, segments);

    /// <summary>
    /// No profile point lies on the axis, so every ring is a full circle and the inner wall closes
    /// the hole. An innerRadius of 0 or less is clamped to 0 and gives a solid cylinder.
    /// </summary>
    public static TriangleMesh Tube(double outerRadius, double innerRadius, double height, int segments = 64)
        => Revolve(new[] { new Vec2(innerRadius, 0), new Vec2(outerRadius, 0), new Vec2(outerRadius, height), new Vec2(innerRadius, height) }, segments);

    public static TriangleMesh Sphere(double radius, int segments = 64, int rings = 32, Vec3? center = null)
    {
        var profile = new List<Vec2>();
        for (int i = 0; i <= rings; i++)
        {
            double t = Math.PI * i / rings;
            // The end points are forced to r=0 because Math.Sin(Math.PI) is not exactly zero;
            // otherwise the poles would become tiny rings instead of single vertices.
            double r = (i == 0 || i == rings) ? 0 : radius * Math.Sin(t);
            // z runs from -radius at i=0 up to +radius at i=rings, so the sphere is centred on the
            // origin before Translate.
            profile.Add(new Vec2(r, -radius * Math.Cos(t)));
        }
        var m = Revolve(profile, segments);
        return Translate(m, center ?? Vec3.Zero);
    }

    public static TriangleMesh HollowSphere(double outerRadius, double innerRadius,
        int segments = 48, int rings = 24, Vec3? center = null)
    {
        var outer = Sphere(outerRadius, segments, rings, center);
        // The inner sphere is flipped so its triangles face into the cavity. The merged mesh is
        // two unwelded shells whose signed volume is the outer one minus the inner one.
        var inner = MeshMath.Flipped(Sphere(innerRadius, segments, rings, center));
        return MeshMath.Merge(new[] { outer, inner });
    }

    public static TriangleMesh Icosphere(double radius, int subdivisions = 3, Vec3? center = null)
    {
        double phi = (1 + Math.Sqrt(5)) / 2;
        var v = new List<Vec3>
        {
            new(-1,phi,0), new(1,phi,0), new(-1,-phi,0), new(1,-phi,0),
            new(0,-1,phi), new(0,1,phi), new(0,-1,-phi), new(0,1,-phi),
            new(phi,0,-1), new(phi,0,1), new(-phi,0,-1), new(-phi,0,1)
        };
        // Normalizing puts the twelve icosahedron vertices on the unit sphere; radius and center
        // are applied only at the end.
        for (int i = 0; i < v.Count; i++) v[i] = v[i].Normalized();
        var faces = new List<(int, int, int)>
        {
            (0,11,5),(0,5,1),(0,1,7),(0,7,10),(0,10,11),
            (1,5,9),(5,11,4),(11,10,2),(10,7,6),(7,1,8),
            (3,9,4),(3,4,2),(3,2,6),(3,6,8),(3,8,9),
            (4,9,5),(2,4,11),(6,2,10),(8,6,7),(9,8,1)
        };
        for (int s = 0; s < subdivisions; s++)
        {
            // Per-level midpoint cache so shared edges produce shared vertices.
            var cache = new Dictionary<long, int>(EdgeKeyComparer.Instance);
            int Mid(int a, int b)
            {
                // The smaller index goes in the high 32 bits, so (a,b) and (b,a) give the same key
                // and neighbouring faces reuse one midpoint.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (cache.TryGetValue(key, out int cached)) return cached;
                int idx = v.Count;
                // The midpoint is pushed back onto the unit sphere.
                v.Add(((v[a] + v[b]) * 0.5).Normalized());
                cache[key] = idx;
                return idx;
            }
            var next = new List<(int, int, int)>(faces.Count * 4);
            foreach (var (a, b, c) in faces)
            {
                // Each face splits into three corner triangles and one middle one, so faces grow
                // fourfold per level: 20, 80, 320, then 1280 after three subdivisions.
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                next.Add((a, ab, ca));
                next.Add((b, bc, ab));
                next.Add((c, ca, bc));
                next.Add((ab, bc, ca));
            }
            faces = next;
        }
        var m = new TriangleMesh();
        var cen = center ?? Vec3.Zero;
        foreach (var p in v) m.Vertices.Add(cen + p * radius);
        m.Triangles.AddRange(faces);
        return Outward(m);
    }

    public static TriangleMesh Torus(double majorRadius, double minorRadius,
        int segmentsAround = 64, int segmentsTube = 32, Vec3? center = null)
    {
        var profile = new List<Vec2>();
        // Places segmentsTube points on a circle of radius minorRadius centred at r = majorRadius.
        // The profile is not closed explicitly because Revolve stitches the last point back to the
        // first.
        for (int i = 0; i < segmentsTube; i++)
        {
            double a = 2 * Math.PI * i / segmentsTube;
            profile.Add(new Vec2(majorRadius + minorRadius * Math.Cos(a), minorRadius * Math.Sin(a)));
        }
        var m = Revolve(profile, segmentsAround);
        return Translate(m, center ?? Vec3.Zero);
    }

    /// <summary>Spool-shaped body of revolution: a hub of radius 20 with a flange of radius 70.</summary>
    public static TriangleMesh P2Spool(int segments = 128)
    {
        // Hub of radius 20 and height 70, with a flange from r=20 to 70 between z=40 and 44. Its
        // exact volume is π(20²·70 + (70²−20²)·4) = 46000π, which is P2SpoolVolume. The revolved
        // mesh uses inscribed polygons and so encloses slightly less.
        return Revolve(new[]
        {
            new Vec2(0, 0), new Vec2(20, 0), new Vec2(20, 40),
            new Vec2(70, 40), new Vec2(70, 44), new Vec2(20, 44), new Vec2(20, 70), new Vec2(0, 70)
        }, segments);
    }

    /// <summary>
    /// Surface of revolution of a (r,z) polygon about the Z axis. Profile points must be ordered around
    /// the cross-section; negative r is clamped to 0 (points with r≈0 become poles). The profile polygon
    /// must be simple for the result to be a valid closed manifold.
    /// </summary>
    public static TriangleMesh Revolve(IReadOnlyList<Vec2> profile, int segments = 64)
    {
        // Every ring gets at least three segments.
        segments = Math.Max(3, segments);
        var p = new List<Vec2>();
        // Consecutive duplicate points are dropped and negative r is clamped to 0. Trailing points
        // equal to the first are then removed, since the profile is closed implicitly.
        foreach (var pt in profile)
            if (p.Count == 0 || p[^1] != pt) p.Add(new Vec2(Math.Max(0, pt.X), pt.Y));
        while (p.Count > 1 && p[0] == p[^1]) p.RemoveAt(p.Count - 1);

        var m = new TriangleMesh();
        int rings = p.Count;
        var start = new int[rings];
        var isPole = new bool[rings];
        // Gives the vertex for segment si on ring ri. A pole returns its single vertex; otherwise
        // si wraps modulo segments, so si = segments maps back to 0 and closes the ring.
        int V(int ri, int si) => isPole[ri] ? start[ri] : start[ri] + ((si % segments) + segments) % segments;

        var cos = new double[segments];
        var sin = new double[segments];
        for (int s = 0; s < segments; s++)
        {
            double a = 2 * Math.PI * s / segments;
            cos[s] = Math.Cos(a);
            sin[s] = Math.Sin(a);
        }
        for (int ri = 0; ri < rings; ri++)
        {
            start[ri] = m.Vertices.Count;
            // An r at or below 1e-12 counts as on the axis and becomes one vertex instead of a
            // ring of coincident points.
            if (p[ri].X <= 1e-12)
            {
                isPole[ri] = true;
                m.Vertices.Add(new Vec3(0, 0, p[ri].Y));
            }
            else
            {
                for (int s = 0; s < segments; s++)
                    m.Vertices.Add(new Vec3(p[ri].X * cos[s], p[ri].X * sin[s], p[ri].Y));
            }
        }
        for (int ri = 0; ri < rings; ri++)
        {
            // rj wraps to 0, so the last profile point is joined to the first. Two adjacent poles,
            // such as a cylinder's two axis points, enclose nothing and are skipped.
            int rj = (ri + 1) % rings;
            if (isPole[ri] && isPole[rj]) continue;
            for (int s = 0; s < segments; s++)
            {
                int a = V(ri, s), b = V(ri, s + 1), c = V(rj, s + 1), d = V(rj, s);
                // Each cell is a quad with a,b on ring ri and d,c on ring rj. When ri is a pole a
                // equals b, and when rj is a pole c equals d, so the degenerate half is dropped
                // and only a fan triangle remains.
                if (a != b) m.Triangles.Add((a, b, d));
                if (c != d) m.Triangles.Add((b, c, d));
            }
        }
        // The winding here depends on the profile's direction, so Outward decides the final
        // orientation.
        return Outward(m);
    }

    /// <summary>Right wedge with legs sx, sy and height sz.</summary>
    public static TriangleMesh Wedge(double sx, double sy, double sz)
    {
        var m = new TriangleMesh();
        // A right triangle with legs sx along X and sz along Z lies in the y=0 plane and is
        // extruded sy along Y, giving a volume of sx·sz·sy/2.
        m.Vertices.AddRange(new[]
        {
            new Vec3(0,0,0), new Vec3(sx,0,0), new Vec3(0,0,sz),
            new Vec3(0,sy,0), new Vec3(sx,sy,0), new Vec3(0,sy,sz)
        });
        m.Triangles.AddRange(new[]
        {
            (0,2,1), (3,4,5), (0,1,4), (0,4,3), (0,3,5), (0,5,2), (1,2,5), (1,5,4)
        });
        return Outward(m);
    }

    private static TriangleMesh Translate(TriangleMesh m, Vec3 c)
    {
        // Modifies the mesh in place and returns the same instance; a zero offset leaves it
        // untouched.
        if (c == Vec3.Zero) return m;
        for (int i = 0; i < m.Vertices.Count; i++) m.Vertices[i] += c;
        return m;
    }

    /// <summary>Ensures outward (CCW-from-outside) orientation: positive enclosed volume.</summary>
    private static TriangleMesh Outward(TriangleMesh m)
    {
        // Swapping b and c in every triangle negates the signed volume. A mesh with zero signed
        // volume, such as a flat one, is left as built.
        if (MeshMath.SignedVolume(m) < 0)
            for (int i = 0; i < m.Triangles.Count; i++)
            {
                var (a, b, c) = m.Triangles[i];
                m.Triangles[i] = (a, c, b);
            }
        return m;
    }
}
