/*
 * Loads a machine model from a JSON geometry file and turns it into renderable meshes. Joint
 * groups are read into JointDef records first. Each part's primitives, and each belt, are then
 * triangulated into accumulators that are shared by (group, colour), so every part with the same
 * key ends up in one mesh. An optional head file supplies the nozzle-tip offset, the pivot-to-tip
 * distance and extra parts placed at the B pivot. A failing primitive or belt is recorded in Notes
 * instead of aborting the load, but a malformed group entry or a missing top-level property throws
 * out of Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using HelixToolkit.SharpDX.Core;
using SharpDX;
using RALRAVIK.Viewer.Rendering;

namespace RALRAVIK.Viewer.Machine;

/// <summary>
/// The machine definition, loaded from the geometry file plus an optional
/// head geometry file. Meshes are grouped by joint group and colour.
/// </summary>
public sealed class MachineDefinition
{
    /// <summary>
    /// Keyed by the property names of the file's "groups" object; if a name appears twice, the
    /// later entry overwrites the earlier one.
    /// </summary>
    public Dictionary<string, JointDef> Groups { get; } = new();
    public Dictionary<(string Group, string Colour), MeshGeometry3D> Meshes { get; } = new();

    /// <summary>distance (mm) from the B pivot to the nozzle tip</summary>
    public double PivotToTip { get; private set; } = 60.0;
    /// <summary>nozzle-tip home position in the machine frame</summary>
    public Vector3 TipHome { get; private set; }

    /// <summary>
    /// Counts main-file parts that were not skipped by SkipTags.
    /// </summary>
    public int PartCount { get; private set; }
    /// <summary>
    /// Includes head-file primitives, and counts a primitive even when it fails and is skipped.
    /// </summary>
    public int PrimitiveCount { get; private set; }
    public int TriangleCount { get; private set; }
    public int HeadPartsFromHeadFile { get; private set; }
    public List<string> Notes { get; } = new();

    /// <summary>
    /// Matched against part tags after the HD- check, so a skipped part could still set the head
    /// flag.
    /// </summary>
    public HashSet<string> SkipTags { get; } = new() { "TB-03" };

    // ---------------------------------------------------------------- load

    public static MachineDefinition Load(string geometryJson, string? headGeometryJson = null)
    {
        var def = new MachineDefinition();
        // GetProperty throws KeyNotFoundException for a missing key, and nothing in the groups
        // loop catches it.
        using var doc = JsonDocument.Parse(File.ReadAllText(geometryJson));
        var root = doc.RootElement;

        foreach (var g in root.GetProperty("groups").EnumerateObject())
        {
            var o = g.Value;
            var parent = o.TryGetProperty("parent", out var pr) && pr.ValueKind == JsonValueKind.String
                ? pr.GetString() : null;
            // "joint" is required; only a JSON null value falls back to "fixed".
            string joint = o.GetProperty("joint").GetString() ?? "fixed";
            var axis = o.TryGetProperty("axis", out var ax) && ax.ValueKind == JsonValueKind.Array ? V3(ax) : Vector3.Zero;
            var o0 = o.TryGetProperty("origin", out var orj) && orj.ValueKind == JsonValueKind.Array ? V3(orj) : Vector3.Zero;
            string? variable = o.TryGetProperty("variable", out var vr) && vr.ValueKind == JsonValueKind.String ? vr.GetString() : null;
            double? lo = null, hi = null;
            if (o.TryGetProperty("range", out var rg) && rg.ValueKind == JsonValueKind.Array)
            {
                // Only the first two elements are read; an array with fewer than two elements
                // throws.
                lo = rg[0].GetDouble(); hi = rg[1].GetDouble();
            }
            def.Groups[g.Name] = new JointDef(g.Name, parent, joint, axis, o0, variable, lo, hi);
        }

        var acc = new Dictionary<(string, string), MeshAcc>();

        // Creates the accumulator on first use, so primitives from any part with the same group
        // and colour merge into one mesh.
        MeshAcc Acc(string grp, string col)
        {
            if (!acc.TryGetValue((grp, col), out var m))
                acc[(grp, col)] = m = new MeshAcc();
            return m;
        }

        bool lockbarFromHead = false;
        foreach (var part in root.GetProperty("parts").EnumerateArray())
        {
            string tag = part.GetProperty("tag").GetString() ?? "";
            string grp = part.GetProperty("group").GetString() ?? "base";
            string col = part.TryGetProperty("colour", out var cl) ? cl.GetString() ?? "aluminium" : "aluminium";
            // head parts already present in the B group make the head file's parts redundant
            if (grp == "b" && tag.StartsWith("HD-", StringComparison.Ordinal)) lockbarFromHead = true;
            if (def.SkipTags.Contains(tag)) continue;
            def.PartCount++;
            foreach (var prim in part.GetProperty("primitives").EnumerateArray())
            {
                def.PrimitiveCount++;
                try
                {
                    // A false return only adds a note; the primitive is still counted, and
                    // whatever the extrusion produced stays in the accumulator.
                    if (!AddPrimitive(Acc(grp, col), prim, Vector3.Zero, out string detail))
                        def.Notes.Add($"{tag}: cap triangulation incomplete ({detail})");
                }
                catch (Exception ex) { def.Notes.Add($"{tag}: primitive skipped ({ex.Message})"); }
            }
        }

        // tensioner belts - bands around their pulleys
        if (root.TryGetProperty("belts", out var belts))
            foreach (var belt in belts.EnumerateArray())
            {
                // Belts always use the "belt" colour, so every belt in a group shares one mesh.
                try { AddBelt(Acc(belt.GetProperty("group").GetString() ?? "base", "belt"), belt); }
                catch (Exception ex) { def.Notes.Add($"belt skipped ({ex.Message})"); }
            }

        // --- tip home position, from the B pivot
        var pivotPos = def.Groups.TryGetValue("b", out var bDef) ? bDef.Origin : new Vector3(0f, 0f, 60f);
        // Default tip is 60 mm straight below the pivot in Z, with Y forced to 0. For example,
        // pivot (100, 20, 300) gives a tip at (100, 0, 240).
        def.TipHome = new Vector3(pivotPos.X, 0, pivotPos.Z - 60f);

        // --- head library parts, placed at the B pivot in the B group
        if (headGeometryJson != null && File.Exists(headGeometryJson))
        {
            using var hd = JsonDocument.Parse(File.ReadAllText(headGeometryJson));
            // "nozzle_tip" is an offset from the pivot, not an absolute position.
            if (hd.RootElement.TryGetProperty("nozzle_tip", out var nt))
                def.TipHome = pivotPos + V3(nt);
            if (hd.RootElement.TryGetProperty("pivot_to_tip", out var pt))
                def.PivotToTip = pt.GetDouble();

            // When the main file already had HD- parts in group "b", only the tip and distance are
            // taken from the head file.
            if (!lockbarFromHead && hd.RootElement.TryGetProperty("parts", out var hp))
                foreach (var part in hp.EnumerateArray())
                {
                    string colour = part.TryGetProperty("colour", out var cl) ? cl.GetString() ?? "black" : "black";
                    def.HeadPartsFromHeadFile++;
                    foreach (var prim in part.GetProperty("primitives").EnumerateArray())
                    {
                        def.PrimitiveCount++;
                        // Parts are shifted by the pivot position, and cap-triangulation results
                        // are ignored here, unlike in the main-file loop.
                        try { AddPrimitive(Acc("b", colour), prim, pivotPos, out _); }
                        catch (Exception ex) { def.Notes.Add($"head primitive skipped ({ex.Message})"); }
                    }
                }
        }

        // sanity: tip is one nozzle-length from the pivot
        double dTip = Vector3.Distance(def.TipHome, pivotPos);
        // Without a head file, a pivot with non-zero Y trips this check. For example, Y = 20 gives
        // sqrt(60² + 20²) ≈ 63.246 against 60.
        if (Math.Abs(dTip - def.PivotToTip) > 1e-6)
            def.Notes.Add($"nozzle tip {def.TipHome} is {dTip:0.000} mm from the B pivot, file says {def.PivotToTip}");

        // Accumulators that received no indices produce no mesh entry.
        foreach (var (key, m) in acc)
            if (m.I.Count > 0)
            {
                def.Meshes[key] = m.ToMesh();
                // Three indices per triangle.
                def.TriangleCount += m.I.Count / 3;
            }

        return def;
    }

    // ------------------------------------------------------------- helpers

    static Vector3 V3(JsonElement a) => new((float)a[0].GetDouble(), (float)a[1].GetDouble(), (float)a[2].GetDouble());
    static Vector2 V2(JsonElement a) => new((float)a[0].GetDouble(), (float)a[1].GetDouble());

    /// <summary>
    /// Any string other than "x" or "y" maps to Z; array axes are normalised.
    /// </summary>
    static Vector3 AxisOf(JsonElement e)
        => e.ValueKind == JsonValueKind.String
            ? (e.GetString() == "x" ? Vector3.UnitX : e.GetString() == "y" ? Vector3.UnitY : Vector3.UnitZ)
            : Vector3.Normalize(V3(e));

    /// <summary>x, y, z axes: the columns of Rx·Ry·Rz from the angles in degrees.</summary>
    static (Vector3 X, Vector3 Y, Vector3 Z) Euler(JsonElement e)
    {
        // Angles arrive in degrees and are converted to radians.
        double a = e[0].GetDouble() * Math.PI / 180, b = e[1].GetDouble() * Math.PI / 180, c = e[2].GetDouble() * Math.PI / 180;
        double cx = Math.Cos(a), sx = Math.Sin(a), cy = Math.Cos(b), sy = Math.Sin(b), cz = Math.Cos(c), sz = Math.Sin(c);
        var Rx = new[,] { { 1, 0, 0 }, { 0, cx, -sx }, { 0, sx, cx } };
        var Ry = new[,] { { cy, 0, sy }, { 0, 1, 0 }, { -sy, 0, cy } };
        var Rz = new[,] { { cz, -sz, 0 }, { sz, cz, 0 }, { 0, 0, 1 } };
        // Each column of R is the image of a unit axis. For example, angles (0, 0, 90) give column
        // 0 = (0, 1, 0), so the local X axis points along world Y.
        double[,] R = Mul(Mul(Rx, Ry), Rz);
        Vector3 Col(int i) => new((float)R[0, i], (float)R[1, i], (float)R[2, i]);
        return (Col(0), Col(1), Col(2));
    }

    /// <summary>
    /// Plain 3×3 product: r[i, j] = Σ m[i, k]·n[k, j].
    /// </summary>
    static double[,] Mul(double[,] m, double[,] n)
    {
        var r = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++)
                    r[i, j] += m[i, k] * n[k, j];
        return r;
    }

    /// <summary>Returns false when an extrusion's cap triangulation is incomplete; <paramref name="detail"/> says why.</summary>
    static bool AddPrimitive(MeshAcc m, JsonElement p, Vector3 offset, out string detail)
    {
        // Stays empty unless the extrusion branch fills it.
        detail = "";
        switch (p.GetProperty("type").GetString())
        {
            case "box":
                {
                    Vector3 X, Y, Z;
                    // Without a rotation, the box stays aligned to the world axes.
                    if (p.TryGetProperty("rotation_deg", out var rd) && rd.ValueKind == JsonValueKind.Array)
                        (X, Y, Z) = Euler(rd);
                    else (X, Y, Z) = (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ);
                    MeshFactory.Box(m, V3(p.GetProperty("center")) + offset, X, Y, Z, V3(p.GetProperty("size")));
                    return true;
                }
            case "cylinder":
                {
                    float r = (float)p.GetProperty("radius").GetDouble();
                    float ir = p.TryGetProperty("inner_radius", out var ir2) && ir2.ValueKind == JsonValueKind.Number
                        ? (float)ir2.GetDouble() : 0f;
                    // Only the centre is offset; the axis is a direction and stays unchanged.
                    MeshFactory.Cylinder(m, V3(p.GetProperty("center")) + offset, AxisOf(p.GetProperty("axis")),
                                         r, ir, (float)p.GetProperty("length").GetDouble());
                    return true;
                }
            case "hull":
                MeshFactory.Hull(m, p.GetProperty("points").EnumerateArray().Select(x => V3(x) + offset).ToList());
                return true;
            case "extrusion":
                {
                    // Outline and cutouts are 2D coordinates in the slab's (u, v) plane.
                    var outline = p.GetProperty("outline").EnumerateArray().Select(V2).ToList();
                    var cutouts = new List<IReadOnlyList<Vector2>>();
                    if (p.TryGetProperty("cutouts", out var co) && co.ValueKind == JsonValueKind.Array)
                        foreach (var c in co.EnumerateArray())
                            cutouts.Add(c.EnumerateArray().Select(V2).ToList());
                    // As with the cylinder, only the origin receives the offset; the u, v and n
                    // directions are left as given.
                    Vector3 origin = V3(p.GetProperty("origin")) + offset;
                    Vector3 u = V3(p.GetProperty("u_dir")), v = V3(p.GetProperty("v_dir")), n = V3(p.GetProperty("n_dir"));
                    float thickness = (float)p.GetProperty("thickness").GetDouble();

                    // round holes are drilled into the slab as pseudo-cutout polygons.
                    // Holes not normal to the face, not spanning the whole thickness,
                    // outside the material, or touching an outline/cut edge are skipped.
                    if (p.TryGetProperty("holes", out var hls) && hls.ValueKind == JsonValueKind.Array)
                    {
                        var holes = new List<(float A, float V, float R)>();
                        foreach (var hl in hls.EnumerateArray())
                        {
                            Vector3 an = V3(hl.GetProperty("axis"));
                            // Either direction along n is accepted; when both vectors are unit
                            // length, |dot| ≥ 0.999 means within about 2.6°.
                            if (Math.Abs(Vector3.Dot(an, n)) < 0.999f) continue;          // not normal to this face
                            var dep = hl.GetProperty("depth");
                            // A string depth is treated as a through hole; a numeric depth must
                            // reach the thickness to within 0.001.
                            if (dep.ValueKind != JsonValueKind.String &&
                                !(dep.ValueKind == JsonValueKind.Number && dep.GetDouble() >= thickness - 1e-3)) continue;
                            // Projects the hole centre onto u and v relative to the slab origin;
                            // "d" is a diameter and is halved to a radius.
                            Vector3 d = V3(hl.GetProperty("c")) - origin;
                            float a0 = Vector3.Dot(d, u), v0 = Vector3.Dot(d, v), r = (float)hl.GetProperty("d").GetDouble() / 2f;
                            var pt = new Vector2(a0, v0);
                            // The centre must lie in the outline and outside every existing
                            // cutout, using the even-odd test.
                            bool inside = InPoly(outline, pt) && !cutouts.Any(c => InPoly(c, pt));
                            if (!inside) continue;
                            float dmin = float.MaxValue;
                            foreach (var ring in cutouts.Prepend(outline))
                                for (int q = 0; q < ring.Count; q++)
                                    dmin = Math.Min(dmin, SegDist(pt, ring[q], ring[(q + 1) % ring.Count]));
                            // Needs 0.2 mm clearance beyond the radius. For example, with r = 3
                            // any edge within 3.2 mm skips the hole.
                            if (dmin <= r + 0.2f) continue;                                // on a boundary already
                            // The first accepted hole wins; a later one whose circle comes within
                            // 0.2 mm of it is dropped.
                            if (holes.Any(c => new Vector2(c.A - a0, c.V - v0).Length() <= c.R + r + 0.2f)) continue; // duplicate drawing copy
                            holes.Add((a0, v0, r));
                        }
                        foreach (var (a0, v0, r) in holes)
                        {
                            // Four segments per started 12 mm of circumference, clamped to 12–48.
                            // For example, r = 5 gives 12, r = 20 gives ceil(10.47) × 4 = 44, and
                            // r = 30 gives 64, clamped to 48.
                            int seg = Math.Max(12, Math.Min(48, 4 * (int)Math.Ceiling(2 * Math.PI * r / 12.0)));
                            // Each hole becomes a polygon traced counter-clockwise in (u, v) and
                            // is passed to the extrusion like any other cutout.
                            cutouts.Add(Enumerable.Range(0, seg).Select(i =>
                                new Vector2(a0 + r * (float)Math.Cos(2 * Math.PI * i / seg),
                                            v0 + r * (float)Math.Sin(2 * Math.PI * i / seg))).ToList());
                        }
                    }

                    return MeshFactory.Extrusion(m, outline, cutouts, origin, u, v, n, thickness, out detail);
                }
            default:
                // Unknown types throw; every caller catches the exception and writes a note.
                throw new NotSupportedException($"primitive type '{p.GetProperty("type").GetString()}'");
        }
    }

    /// <summary>
    /// A tensioner belt: a band of the given width around the convex hull of its pulleys.
    /// </summary>
    static void AddBelt(MeshAcc m, JsonElement b)
    {
        var n = V3(b.GetProperty("plane_normal"));
        // Picks a world axis for U based on which components of n are non-zero, then sets W = n ×
        // U. For example, n = (0, 0, 1) gives U = X and W = Y.
        Vector3 U = n.Z != 0 ? Vector3.UnitX : n.Y != 0 ? Vector3.UnitZ : Vector3.UnitY;
        Vector3 W = Vector3.Cross(n, U);
        float width = (float)b.GetProperty("width").GetDouble();
        // The band is centred on off along n, since the extrusion starts at n·(off − width/2) and
        // runs for width.
        float off = (float)b.GetProperty("plane_offset").GetDouble();

        var circles = b.GetProperty("pulleys").EnumerateArray().Select(p =>
        {
            var c = V3(p.GetProperty("centre"));
            // Pulley centres are projected onto U and W; the radius is half the pitch diameter.
            return (A: Vector3.Dot(c, U), V: Vector3.Dot(c, W), R: (float)p.GetProperty("pitch_diameter").GetDouble() / 2f);
        }).ToList();
        // Each pulley circle is sampled at 96 points before taking the hull.
        const int seg = 96;
        List<Vector2> Hull(float dr)
        {
            var pts = new List<Vector2>();
            foreach (var (a, v, r) in circles)
                for (int i = 0; i < seg; i++)
                    pts.Add(new Vector2(a + (r + dr) * (float)Math.Cos(2 * Math.PI * i / seg),
                                        v + (r + dr) * (float)Math.Sin(2 * Math.PI * i / seg)));
            // The hull of all sampled circles approximates the belt path, with tangent runs
            // between pulleys and arcs around them. With no pulleys, the hull step throws and the
            // belt is noted as skipped.
            return ConvexHull2(pts);
        }
        // band from 0.38 mm outside to 1 mm inside the pitch circles
        MeshFactory.Extrusion(m, Hull(0.38f), new List<IReadOnlyList<Vector2>> { Hull(-1f) },
                              n * (off - width / 2f), U, W, n, width);
    }

    /// <summary>
    /// Monotone-chain hull: points sorted by X then Y, one chain built forward and one backward.
    /// Popping on a cross product ≤ 0 drops collinear points and leaves the result
    /// counter-clockwise.
    /// </summary>
    static List<Vector2> ConvexHull2(List<Vector2> p)
    {
        p = p.OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
        static float Cr(Vector2 o, Vector2 a, Vector2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var h = new List<Vector2>();
        var lo = new List<Vector2>();
        foreach (var pt in p)
        {
            while (h.Count >= 2 && Cr(h[^2], h[^1], pt) <= 0) h.RemoveAt(h.Count - 1);
            h.Add(pt);
        }
        for (int i = p.Count - 1; i >= 0; i--)
        {
            var pt = p[i];
            while (lo.Count >= 2 && Cr(lo[^2], lo[^1], pt) <= 0) lo.RemoveAt(lo.Count - 1);
            lo.Add(pt);
        }
        // The last point of each chain is the first point of the other, so both are removed before
        // joining. An empty input throws here because both chains are empty.
        h.RemoveAt(h.Count - 1); lo.RemoveAt(lo.Count - 1);
        h.AddRange(lo);
        return h;
    }

    /// <summary>
    /// Even-odd ray cast toward +X. The crossing condition guarantees the two Y values differ, so
    /// the division cannot divide by zero. Points lying exactly on an edge may land on either side.
    /// </summary>
    static bool InPoly(IReadOnlyList<Vector2> P, Vector2 p)
    {
        bool r = false;
        for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
            if ((P[i].Y > p.Y) != (P[j].Y > p.Y) &&
                p.X < (P[j].X - P[i].X) * (p.Y - P[i].Y) / (P[j].Y - P[i].Y) + P[i].X)
                r = !r;
        return r;
    }

    static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // Projects p onto the segment and clamps t to [0, 1]. For example, a = (0, 0), b = (10,
        // 0), p = (15, 3) gives t = 1.5 → 1, so the distance is to (10, 0), about 5.83. A
        // zero-length segment uses a.
        float t = ab.LengthSquared() > 0 ? Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0f, 1f) : 0f;
        return (p - (a + ab * t)).Length();
    }
}
