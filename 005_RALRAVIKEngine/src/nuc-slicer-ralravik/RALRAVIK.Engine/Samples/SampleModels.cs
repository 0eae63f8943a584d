using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Samples;

/// <summary>
/// Programmatic test parts, built as meshes directly so they are
/// reproducible down to the triangle.
/// </summary>
public static class SampleModels
{
    public sealed record Sample(string Name, string Description, TriangleMesh Mesh);

    public static IReadOnlyList<Sample> All() => new[]
    {
        new Sample("calibration_cube", "20 mm calibration cube",
            Box(new Vec3(-10, -10, 0), new Vec3(10, 10, 20))),

        new Sample("p2_spool",
            "Test P2 support-free spool: stem r 20 z 0-40, flange r 20-70 z 40-44, top stem r 20 to z 70 (the jalbetor toolpath.py part)",
            Spool()),

        new Sample("overhang_test",
            "Overhang ladder: 30, 45, 60, 75 deg from vertical, then a 90 deg (flat) ledge",
            OverhangTest()),

        new Sample("bridge_test",
            "Bridge 20 mm between two 10 mm pillars, deck 2 mm",
            BridgeTest()),

        new Sample("closed_ceiling_box",
            "30 x 30 x 20 box, 2 mm walls, sealed cavity: the 26 x 26 ceiling must be flagged as needing support in every strategy",
            ClosedBox()),

        new Sample("thin_wall_test",
            "Fins 0.3 / 0.4 / 0.6 / 0.8 / 1.0 / 1.2 mm wide on a 1 mm base",
            ThinWalls()),

        new Sample("fiveaxis_showcase",
            "Trunk r 8 x 60 with six branches tilted 60 deg from vertical (planar needs support under every branch; conical cures them)",
            Showcase()),
    };

    public static Sample Get(string name) =>
        All().FirstOrDefault(s => s.Name == name) ?? throw new ArgumentException($"no sample '{name}'");

    /// <summary>Two colours, two volumes (one extruder each), like a real MMU model saved from PrusaSlicer.</summary>
    public static ModelObject TwoColour() => new()
    {
        Name = "two_colour",
        SourcePath = "two_colour",
        Volumes =
        {
            new ModelVolume { Name = "left (extruder 1)", Mesh = Box(new Vec3(-15, -10, 0), new Vec3(0, 10, 15)), Extruder = 0 },
            new ModelVolume { Name = "right (extruder 2)", Mesh = Box(new Vec3(0, -10, 0), new Vec3(15, 10, 15)), Extruder = 1 },
        },
    };

    /// <summary>
    /// An object with everything 3MF paint data carries: per-triangle support
    /// enforcers and blockers, seam marks and multi-material assignments.
    /// </summary>
    public static ModelObject Painted()
    {
        var m = OverhangTest();
        var v = new ModelObject { Name = "painted", SourcePath = "painted" };
        var vol = new ModelVolume { Name = "painted ladder", Mesh = m };
        int n = m.Triangles.Count;
        var support = new byte[n];
        var seam = new byte[n];
        var mmu = new byte[n];
        double top = m.Bounds().Max.Z;
        for (int i = 0; i < n; i++)
        {
            var nrm = m.Normal(i);
            var (a, b, c) = m.Triangles[i];
            double z = (m.Vertices[a].Z + m.Vertices[b].Z + m.Vertices[c].Z) / 3;
            // An outer face tilted θ from vertical has normal Z = -sin θ. That gives 30 deg -0.5
            // (blocked, 2), 45 deg -0.707 (0) and 60 deg -0.87, 75 deg -0.97 and the ledge -1
            // (enforced, 1). The tiers start at z 5, 10, 15 and 20, so only the 60 and 75 deg
            // tiers lie above z 14.
            if (nrm.Z < -0.3)
                // enforce the flattest overhangs and all overhangs above z 14,
                // block the band nearest vertical
                support[i] = (byte)(nrm.Z < -0.8 || z > 14 ? 1 : nrm.Z > -0.6 ? 2 : 0);
            // Only the +y end cap of the extrusion has normal Y above 0.9.
            if (nrm.Y > 0.9) seam[i] = 1;
            // Only upward faces at the ladder's top, z 28, pass both tests.
            if (nrm.Z > 0.9 && z > top - 1e-6) mmu[i] = 2;     // tip on extruder 3
        }
        vol.Paint["support"] = support;
        vol.Paint["seam"] = seam;
        vol.Paint["mmu"] = mmu;
        v.Volumes.Add(vol);
        return v;
    }

    /// <summary>A multi-plate project: two plates, the first holding two parts
    /// positioned by translation only (no rotation) so the solver's overhang
    /// verdicts stay meaningful on what it is given.</summary>
    public static Project MultiPlate()
    {
        var p = new Project { Name = "multi_plate" };
        // This clears the list so the project holds only the two plates added below.
        p.Plates.Clear();
        var p1 = new Scene { Name = "Cube and ladder" };
        var cube = AsObject(Get("calibration_cube"));
        // one marker, so the cube is printed with a break at z 8
        cube.LayerEvents.Add(new LayerEvent(8, LayerEventKind.Pause, 0, ""));
        var ladder = AsObject(Get("overhang_test"));
        // The cube spans x -35 to -15 and the ladder, about 36 mm wide, spans roughly 7 to 43, so
        // the parts do not overlap.
        cube.Transform = Transform3.Translation(new Vec3(-25, 0, 0));
        ladder.Transform = Transform3.Translation(new Vec3(25, 0, 0));
        p1.Objects.Add(cube);
        p1.Objects.Add(ladder);
        var p2 = new Scene { Name = "Two colours" };
        p2.Objects.Add(TwoColour());
        p.Plates.Add(p1);
        p.Plates.Add(p2);
        return p;
    }

    public static ModelObject AsObject(Sample s) => new()
    {
        Name = s.Name,
        SourcePath = s.Name,
        Volumes = { new ModelVolume { Name = s.Name, Mesh = s.Mesh } },
    };

    /// <summary>jalbetor test_p2_support_free.stl rebuilt: stem, flange, top stem.</summary>
    public static TriangleMesh Spool(int segments = 180)
    {
        // toolpath.py: stem r20 z0-40, flange r20-70 z40-44, top stem r20 z44-70
        return Revolve(new[] { (20.0, 0.0), (20.0, 40), (70, 40), (70, 44), (20, 44), (20, 70) }, segments);
    }

    /// <summary>
    /// Overhang ladder: 30, 45, 60, 75 deg from vertical, then a flat ledge,
    /// built as an extruded profile.
    /// </summary>
    public static TriangleMesh OverhangTest()
    {
        // X-Z profile: each tier's outer face tilts by `angle`
        var profile = new List<Vec2> { new(0, 0), new(10, 0), new(10, 5) };
        double x = 10, y = 5;
        foreach (double angle in new[] { 30.0, 45, 60, 75 })
        {
            double rise = 3;
            // For a 3 mm rise the runs are about 1.73, 3, 5.20 and 11.20 mm, so the last tier ends
            // near x 31.12, z 23.
            double run = rise * Math.Tan(angle * Math.PI / 180);
            x += run; y += rise;
            profile.Add(new Vec2(x, y));
            y += 2;
            profile.Add(new Vec2(x, y));
        }
        // The ledge steps 5 mm out, to about x 36.12, then 3 mm up, which puts the top at z 28.
        x += 5; profile.Add(new Vec2(x, y)); y += 3; profile.Add(new Vec2(x, y));
        profile.Add(new Vec2(0, y));
        return Center(ExtrudeXZ(profile, 10));
    }

    /// <summary>
    /// Two pillars with a deck between them.
    /// </summary>
    public static TriangleMesh BridgeTest()
    {
        // The deck spans x -10 to 10 at z 10 to 12 over pillars 10 mm wide.
        return Center(ExtrudeXZ(new List<Vec2>
        {
            new(-20, 0), new(-10, 0), new(-10, 10), new(10, 10), new(10, 0), new(20, 0),
            new(20, 12), new(-20, 12),
        }, 10));
    }

    /// <summary>
    /// A sealed cavity under a ceiling that every strategy must flag as
    /// needing support.
    /// </summary>
    public static TriangleMesh ClosedBox()
    {
        var outer = Box(new Vec3(-15, -15, 0), new Vec3(15, 15, 20));
        var hole = Box(new Vec3(-13, -13, 2), new Vec3(13, 13, 18));
        // The flipped inner box subtracts its volume: 18000 - 10816 = 7184 mm³. Its top face at z
        // 18 now faces down, forming the cavity ceiling.
        return Combine(outer, Flip(hole));
    }

    /// <summary>
    /// Fins stepping from 1.2 down to 0.3 mm over a 1 mm base.
    /// </summary>
    public static TriangleMesh ThinWalls()
    {
        var profile = new List<Vec2>
        {
            new(0, 0), new(46, 0), new(46, 1),
        };
        // from the right, stepping in: 1.2, 1.0, 0.8, 0.6, 0.4, 0.3
        double[] thick = { 1.2, 1.0, 0.8, 0.6, 0.4, 0.3 };
        var fins = new List<Vec2>();
        // Fin centres are 43, 35.5, 28, 20.5, 13 and 5.5, each rising from z 1 to z 11. The gap
        // between the 1.2 and 1.0 fins is 6.4 mm.
        double x = 43;
        foreach (var t in thick)
        {
            fins.Add(new(x + t / 2, 1)); fins.Add(new(x + t / 2, 11));
            fins.Add(new(x - t / 2, 11)); fins.Add(new(x - t / 2, 1));
            x -= 7.5;
        }
        profile.AddRange(fins);
        profile.Add(new(0, 1));
        return Center(ExtrudeXZ(profile, 20));
    }

    /// <summary>
    /// Trunk with radial branches tilted 60 deg from vertical: planar slicing
    /// needs support under every branch.
    /// </summary>
    public static TriangleMesh Showcase()
    {
        var trunk = Cylinder(new Vec3(0, 0, 0), new Vec3(0, 0, 60), 8, 64);
        int k = 0;
        double tilt = 60 * Math.PI / 180;                         // from vertical
        foreach (var (rotZ, baseZ) in new[]
        {
            (0.0, 16.0), (120.0, 24), (240.0, 32), (60.0, 40), (180.0, 48), (300.0, 54),
        })
        {
            double az = rotZ * Math.PI / 180;
            var dir = new Vec3(Math.Sin(tilt) * Math.Cos(az),
                               Math.Sin(tilt) * Math.Sin(az),
                               Math.Cos(tilt));
            var p0 = new Vec3(0, 0, baseZ);
            // A 30 mm branch rises 15 mm and reaches about 26 mm out.
            var p1 = p0 + dir * (k % 2 == 0 ? 30 : 24);            // alternating branch lengths
            // Combine only concatenates meshes. Each branch starts on the axis inside the trunk,
            // so the surfaces intersect rather than merge. The z 54 branch is 24 mm long and ends
            // at z 66, above the trunk top at z 60.
            trunk = Combine(trunk, Cylinder(p0, p1, 3, 32));
            k++;
        }
        return trunk;
    }

    // ---------- primitives ----------

    /// <summary>Watertight box spanning a..b with outward windings.</summary>
    public static TriangleMesh Box(Vec3 a, Vec3 b)
    {
        var m = new TriangleMesh();
        // The windings are outward only when a is below b on every axis.
        for (int i = 0; i < 8; i++)
            m.Vertices.Add(new Vec3((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z));
        // vertices: bit0 = x, bit1 = y, bit2 = z
        void Quad(int p, int q, int r, int s)
        {
            m.Triangles.Add((p, q, r));
            m.Triangles.Add((p, r, s));
        }
        Quad(0, 2, 3, 1);   // -z
        Quad(4, 5, 7, 6);   // +z
        Quad(0, 1, 5, 4);   // -y
        Quad(2, 6, 7, 3);   // +y
        Quad(0, 4, 6, 2);   // -x
        Quad(1, 3, 7, 5);   // +x
        return m;
    }

    /// <summary>Surface of revolution about Z; profile is (radius, z) from bottom to top.</summary>
    public static TriangleMesh Revolve(IReadOnlyList<(double r, double z)> profile, int n)
    {
        var m = new TriangleMesh();
        int bottom = m.Vertices.Count; m.Vertices.Add(new Vec3(0, 0, profile[0].z));
        var rings = new List<int>();
        foreach (var (r, z) in profile)
        {
            rings.Add(m.Vertices.Count);
            for (int k = 0; k < n; k++)
            {
                double a = 2 * Math.PI * k / n;
                m.Vertices.Add(new Vec3(r * Math.Cos(a), r * Math.Sin(a), z));
            }
        }
        int top = m.Vertices.Count; m.Vertices.Add(new Vec3(0, 0, profile[^1].z));

        // Vertex layout is the bottom centre, then one ring of n per profile point, then the top
        // centre. There is no signed-volume check, so the windings are outward only when the
        // profile runs bottom to top.
        for (int k = 0; k < n; k++)
        {
            int k1 = (k + 1) % n;
            m.Triangles.Add((bottom, rings[0] + k1, rings[0] + k));
            for (int s = 0; s + 1 < rings.Count; s++)
            {
                int a = rings[s] + k, b = rings[s] + k1, c = rings[s + 1] + k, d = rings[s + 1] + k1;
                m.Triangles.Add((a, b, d));
                m.Triangles.Add((a, d, c));
            }
            m.Triangles.Add((top, rings[^1] + k, rings[^1] + k1));
        }
        return Clean(m);
    }

    /// <summary>Alternative revolve without caps: the profile is closed, its last ring joins the first.</summary>
    public static TriangleMesh Revolve2(IReadOnlyList<(double r, double z)> profile, int n)
    {
        var m = new TriangleMesh();
        int rings = profile.Count;
        for (int q = 0; q < rings; q++)
            for (int k = 0; k < n; k++)
            {
                double a = 2 * Math.PI * k / n;
                m.Vertices.Add(new Vec3(profile[q].r * Math.Cos(a), profile[q].r * Math.Sin(a), profile[q].z));
            }
        for (int q = 0; q < rings; q++)
        {
            int q1 = (q + 1) % rings;
            for (int k = 0; k < n; k++)
            {
                int k1 = (k + 1) % n;
                int a = q * n + k, b = q * n + k1, c = q1 * n + k, d = q1 * n + k1;
                m.Triangles.Add((a, b, d));
                m.Triangles.Add((a, d, c));
            }
        }
        // orient outward from the mesh's own signed volume, whichever way
        // the caller wrote the profile
        return SignedVolume(m) < 0 ? Flip(m) : m;
    }

    /// <summary>Cylinder from p0 to p1 about the connecting axis.</summary>
    public static TriangleMesh Cylinder(Vec3 p0, Vec3 p1, double r, int n)
    {
        var w = (p1 - p0).Normalized();
        // Crossing with UnitZ gives a near-zero vector when the axis is close to vertical, so an
        // axis with |w.Z| >= 0.9 uses UnitX instead. The 60 deg branches have w.Z = 0.5 and use
        // UnitZ; the vertical trunk uses UnitX.
        var u = Math.Abs(w.Z) < 0.9 ? w.Cross(Vec3.UnitZ).Normalized() : w.Cross(Vec3.UnitX).Normalized();
        var v = w.Cross(u);
        var m = new TriangleMesh();
        int c0 = 0; m.Vertices.Add(p0);
        int c1 = 1; m.Vertices.Add(p1);
        for (int k = 0; k < n; k++)
        {
            double a = 2 * Math.PI * k / n;
            var off = u * (r * Math.Cos(a)) + v * (r * Math.Sin(a));
            m.Vertices.Add(p0 + off);
            m.Vertices.Add(p1 + off);
        }
        for (int k = 0; k < n; k++)
        {
            int k1 = (k + 1) % n;
            // Vertices 0 and 1 are the axis ends. Ring step k sits at 2 + 2k on the p0 end and 3 +
            // 2k on the p1 end.
            int a0 = 2 + 2 * k, b0 = 2 + 2 * k1, a1 = a0 + 1, b1 = b0 + 1;
            m.Triangles.Add((c0, b0, a0));
            m.Triangles.Add((c1, a1, b1));
            m.Triangles.Add((a0, b0, b1));
            m.Triangles.Add((a0, b1, a1));
        }
        // The handedness of u and v changes with the axis, so the winding is settled from the
        // signed volume rather than by construction.
        return SignedVolume(m) < 0 ? Flip(m) : m;
    }

    /// <summary>Extrude an X-Z profile along Y, centred on y = 0.</summary>
    public static TriangleMesh ExtrudeXZ(List<Vec2> profileXZ, double depth)
    {
        var p = profileXZ.ToList();
        // EarClip expects counter-clockwise order, so a clockwise profile is reversed here; the
        // ToList copy leaves the caller's list in its own order.
        if (SignedArea(p) < 0) p.Reverse();
        var cap = EarClip(p);
        var m = new TriangleMesh();
        int rings = p.Count;
        double y0 = -depth / 2, y1 = depth / 2;
        foreach (var v in p) m.Vertices.Add(new Vec3(v.X, y0, v.Y));
        foreach (var v in p) m.Vertices.Add(new Vec3(v.X, y1, v.Y));
        foreach (var (a, b, c) in cap)
        {
            m.Triangles.Add((a, b, c));
            // The near cap at y0 faces -y. The far cap gets reversed windings so that it faces +y.
            m.Triangles.Add((rings + a, rings + c, rings + b));
        }
        for (int k = 0; k < rings; k++)
        {
            int k1 = (k + 1) % rings;
            m.Triangles.Add((k, rings + k, rings + k1));
            m.Triangles.Add((k, rings + k1, k1));
        }
        return SignedVolume(m) < 0 ? Flip(m) : m;
    }

    public static TriangleMesh Combine(TriangleMesh a, TriangleMesh b)
    {
        var m = new TriangleMesh();
        m.Vertices.AddRange(a.Vertices);
        m.Triangles.AddRange(a.Triangles);
        int offset = m.Vertices.Count;
        m.Vertices.AddRange(b.Vertices);
        // b's indices shift by a's vertex count. Shared positions are not merged.
        foreach (var (i, j, k) in b.Triangles) m.Triangles.Add((i + offset, j + offset, k + offset));
        return m;
    }

    /// <summary>Reverse every triangle. Used to carve a hole (negative volume) into a shell.</summary>
    public static TriangleMesh Flip(TriangleMesh a)
    {
        var m = new TriangleMesh();
        m.Vertices.AddRange(a.Vertices);
        foreach (var (i, j, k) in a.Triangles) m.Triangles.Add((i, k, j));
        return m;
    }

    /// <summary>Signed volume; positive for a closed mesh wound outward.</summary>
    public static double SignedVolume(TriangleMesh m)
    {
        double s = 0;
        foreach (var (i, j, k) in m.Triangles)
            s += m.Vertices[i].Dot(m.Vertices[j].Cross(m.Vertices[k]));
        return s / 6;
    }

    private static TriangleMesh Center(TriangleMesh m)
    {
        var b = m.Bounds();
        // X and Y are centred on zero, while Z is shifted so that the lowest point sits at z 0.
        return m.Transformed(Transform3.Translation(new Vec3(-(b.Min.X + b.Max.X) / 2,
                                                             -(b.Min.Y + b.Max.Y) / 2, -b.Min.Z)));
    }

    private static TriangleMesh Clean(TriangleMesh m)
    {
        var n = new TriangleMesh();
        n.Vertices.AddRange(m.Vertices);
        for (int t = 0; t < m.Triangles.Count; t++)
            if (m.Area(t) > 1e-12) n.Triangles.Add(m.Triangles[t]);
        return n;
    }

    private static double SignedArea(List<Vec2> p)
    {
        double s = 0;
        for (int i = 0; i < p.Count; i++) s += p[i].Cross(p[(i + 1) % p.Count]);
        return s / 2;
    }

    private static List<(int, int, int)> EarClip(List<Vec2> p)
    {
        var idx = Enumerable.Range(0, p.Count).ToList();
        var tris = new List<(int, int, int)>();
        int guard = 0;
        // The guard bounds the work. When no ear is found the loop stops and the triangles clipped
        // so far are returned.
        while (idx.Count > 3 && guard++ < 100000)
        {
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                var a = p[ia];
                var b = p[ib];
                var c = p[ic];
                // Only strict left turns count as ears, which fits a counter-clockwise polygon.
                // Collinear and reflex corners are skipped until a neighbour is clipped away.
                if ((b - a).Cross(c - b) <= 1e-12) continue;
                bool blocked = false;
                foreach (int j in idx)
                {
                    if (j == ia || j == ib || j == ic) continue;
                    // Points on an edge count as inside, so an ear touching another vertex is not
                    // clipped.
                    if (InTri(p[j], a, b, c)) { blocked = true; break; }
                }
                if (blocked) continue;
                tris.Add((ia, ib, ic));
                idx.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) break;
        }
        if (idx.Count == 3) tris.Add((idx[0], idx[1], idx[2]));
        return tris;
    }

    private static bool InTri(Vec2 q, Vec2 a, Vec2 b, Vec2 c)
    {
        return (b - a).Cross(q - a) >= -1e-12
            && (c - b).Cross(q - b) >= -1e-12
            && (a - c).Cross(q - c) >= -1e-12;
    }
}
