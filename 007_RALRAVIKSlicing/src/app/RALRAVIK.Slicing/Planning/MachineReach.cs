using System.Text.Json;
using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Planning;

/// <summary>
/// The machine's head model in the orientation solver: which print orientations (B, degrees) are
/// mechanically reachable at all. B-axis travel defaults to -105..+105, X travel to -195..+195, with an
/// X minimum that depends on B. When a head geometry file is configured, its body points are used for the
/// clearance the head needs above the deck at a given tilt.
/// </summary>
public sealed record MachineReach
{
    public double PivotL { get; init; } = 60.0;
    public double CX { get; init; }
    public double MinX { get; init; } = -195.0;
    public double MaxX { get; init; } = 195.0;
    public double MinB { get; init; } = -105.0;
    public double MaxB { get; init; } = 105.0;
    /// <summary>The minimum nozzle-tip height above the deck needed at any tilt beyond one degree.</summary>
    public double BedClearance { get; init; } = 6.0;
    public IReadOnlyList<(double BDeg, double XMin)> XMinByB { get; init; } = new MachineModel().XMinByB;
    /// <summary>The body points (B = 0, bed-origin frame) from the head geometry file; null = no head model
    /// loaded.</summary>
    public IReadOnlyList<Vec3> HeadPoints { get; init; }
    public Vec3 HeadTip { get; init; } = new(0, 0, -60);
    public string HeadSource { get; init; } = "toolpath.py head model";

    public static MachineReach From(ConfigSet c)
    {
        var pairs = new List<(double B, double X)>();
        var xb = Cfg.List(c, "machine_x_min_by_b");
        // The config list is read as flat (B, Xmin) pairs. An odd trailing value is ignored.
        for (int k = 0; k + 1 < xb.Length; k += 2) pairs.Add((xb[k], xb[k + 1]));
        MachineReach result = new()
        {
            PivotL = Cfg.F(c, "machine_pivot_length", 60.0),
            CX = Cfg.F(c, "machine_c_axis_x", 0.0),
            MinX = Cfg.F(c, "machine_min_x", -195.0),
            MaxX = Cfg.F(c, "machine_max_x", 195.0),
            MinB = Cfg.F(c, "machine_min_b", -105.0),
            MaxB = Cfg.F(c, "machine_max_b", 105.0),
            BedClearance = Math.Max(0, Cfg.F(c, "head_bed_clearance_height", 6.0)),
            XMinByB = pairs.Count >= 2 ? pairs.OrderBy(t => t.B).ToList() : new MachineModel().XMinByB,
        };
        var hf = Cfg.Raw(c, "head_geometry_file");
        // If the file is absent or fails to load, the head fields keep their defaults, and
        // clearance then comes from the cone and bed terms only.
        if (!string.IsNullOrWhiteSpace(hf) && TryLoadHead(hf, out var pts, out var tip, out var path))
        {
            result = result with { HeadPoints = pts, HeadTip = tip, HeadSource = $"head geometry {Path.GetFileName(path)} ({pts.Count} body points)" };
        }
        return result;
    }

    /// <summary>The fixed point model of the head's clearance at a tilt (used when no head file is given).</summary>
    public static double ToolpathHeadClearance(double tiltDeg)
    {
        double t = Math.Abs(tiltDeg) * Math.PI / 180.0;
        double sin = Math.Sin(t), cos = Math.Cos(t);
        double r = 12.0 * sin, zs = 40.0 * sin - 25.0 * cos;   // the cone in print frame, axis -Z
        return Math.Max(0.0, Math.Max(r, zs));
    }

    /// <summary>How far the head-file body pokes below the nozzle tip when tilted by +-tiltDeg:
    /// max over the body points and the two tilt signs of (tip_z - point_z). 0 when the body stays above
    /// the tip.</summary>
    public double HeadFileClearance(double tiltDeg)
    {
        if (HeadPoints is null) return 0.0;
        double req = 0.0;
        // B can tilt either way, so both signs are tried and the worse clearance is kept.
        foreach (int sign in new[] { 1, -1 })
        {
            double th = sign * tiltDeg * Math.PI / 180.0;
            double sin = Math.Sin(th), cos = Math.Cos(th);
            // This is the z of a point rotated about Y by th.
            double tipRot = -HeadTip.X * sin + HeadTip.Z * cos;
            foreach (var p in HeadPoints)
            {
                double pointRot = -p.X * sin + p.Z * cos;
                req = Math.Max(req, tipRot - pointRot);
            }
        }
        return req;
    }

    /// <summary>The nozzle-Z offset the tilt needs - the largest of the cone's points, the bed clearance,
    /// and the head file's body.</summary>
    public double ClearanceNeeded(double tiltDeg)
    {
        // Tilts within one degree need no extra height, not even BedClearance.
        if (Math.Abs(tiltDeg) <= 1.0) return 0.0;
        return Math.Max(Math.Max(ToolpathHeadClearance(tiltDeg), BedClearance), HeadFileClearance(tiltDeg));
    }

    public double XMinForB(double b)
    {
        var pairs = XMinByB;
        // Outside the table the end values hold, with no extrapolation. The table must be
        // non-empty and sorted by B; From guarantees both.
        if (b <= pairs[0].BDeg) return pairs[0].XMin;
        for (int k = 1; k < pairs.Count; k++)
        {
            if (b <= pairs[k].BDeg)
            {
                // This division is never by zero. An equal-B pair would have matched the earlier
                // entry first, because b is already above pairs[k-1].BDeg.
                double t = (b - pairs[k - 1].BDeg) / (pairs[k].BDeg - pairs[k - 1].BDeg);
                return pairs[k - 1].XMin + t * (pairs[k].XMin - pairs[k - 1].XMin);
            }
        }
        return pairs[^1].XMin;
    }

    public bool PoseAllowed(double x, double b)
    {
        if (b < MinB || b > MaxB) return false;
        if (x > MaxX) return false;
        if (x < Math.Max(MinX, XMinForB(b))) return false;
        // This is a fixed forbidden corner checked in addition to the X-min-by-B table.
        if (b < -15.0 && x < -133.0) return false;
        return true;
    }

    /// <summary>Can the printer print top = p (mm, origin) tilted toward n (unit, toward the print top),
    /// given the head model? Checks the head clearance at the tilt, then the X travel for B = +tilt and
    /// B = -tilt. Returns reachable + a reason.</summary>
    public (bool Ok, string Reason) Reachable(Vec3 p, Vec3 n)
    {
        // The tilt is the angle between n and +Z, in degrees. At most one degree counts as upright
        // and is always reachable.
        double theta = Math.Acos(Math.Clamp(n.Z, -1.0, 1.0)) * 180.0 / Math.PI;
        if (theta <= 1.0) return (true, "");
        double need = ClearanceNeeded(theta);
        // The 1e-9 margin keeps a tip exactly at the required height from failing through
        // rounding.
        if (p.Z < need - 1e-9)
        {
            return (false, $"tip z {p.Z:0.##} below the {need:0.#} mm the head needs at {theta:0.#} deg ({HeadSource})");
        }
        // This is the horizontal direction of the tilt. It is non-zero here because theta is above
        // one degree.
        var h = new Vec2(n.X, n.Y).Normalized();
        double du = p.X * h.X + p.Y * h.Y;
        double amp = PivotL * Math.Sin(theta * Math.PI / 180.0);
        // The pose is accepted if either tilt sign fits. The negative B uses the mirrored X
        // offset.
        if (PoseAllowed(CX + du + amp, theta) || PoseAllowed(CX - du - amp, -theta)) return (true, "");
        return (false, $"X {CX + du + amp:0.#} / {CX - du - amp:0.#} not allowed at B +-{theta:0.#} (X-min-by-B, X travel)");
    }

    private static bool TryLoadHead(string file, out List<Vec3> pts, out Vec3 tip, out string path)
    {
        pts = new List<Vec3>();
        tip = new Vec3(0, 0, -60);
        path = HeadEnvelope.ResolveFile(file) ?? "";
        if (path.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("nozzle_tip", out var tipEl) && tipEl.GetArrayLength() == 3)
                tip = V(tipEl);
            if (!root.TryGetProperty("parts", out var parts)) return false;
            foreach (var part in parts.EnumerateArray())
            {
                if (!part.TryGetProperty("primitives", out var prims)) continue;
	                foreach (var pr in prims.EnumerateArray())
                {
                    // Only an explicit false excludes a primitive. A missing flag counts it as
                    // body.
                    if (pr.TryGetProperty("clearance_body", out var cb) && cb.ValueKind == JsonValueKind.False) continue;
                    pts.AddRange(PrimitivePoints(pr));
                }
            }
            // A file that yields no points counts as not loaded.
            return pts.Count > 0;
        }
        catch (Exception)
        {
            // A parse failure discards any points already collected.
            pts.Clear();
            return false;
        }
    }

    /// <summary>Sample points of one head primitive (box corners, cylinder rims, hull points).</summary>
    public static List<Vec3> PrimitivePoints(JsonElement pr)
    {
        var outPts = new List<Vec3>();
        string type = pr.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
        if (type == "box" && pr.TryGetProperty("center", out var c) && pr.TryGetProperty("size", out var s))
        {
            var ce = V(c);
            var hh = V(s) * 0.5;
            for (int k = 0; k < 8; k++)
            {
                // The three low bits of k choose the sign on each axis, giving all eight corners.
                outPts.Add(ce + new Vec3(((k & 1) != 0) ? hh.X : -hh.X, ((k & 2) != 0) ? hh.Y : -hh.Y,
                                     ((k & 4) != 0) ? hh.Z : -hh.Z));
            }
        }
        else if (type == "cylinder" && pr.TryGetProperty("center", out var cc) && pr.TryGetProperty("axis", out var ax))
        {
            var ce = V(cc);
            var axis = V(ax).Normalized();
            double rad = pr.TryGetProperty("radius", out var r0) ? r0.GetDouble() : 0.0;
            double len = pr.TryGetProperty("length", out var l0) ? l0.GetDouble() : 0;
            // The reference axis is swapped when the cylinder axis is near Z, so the cross product
            // does not collapse to zero.
            var u = Math.Abs(axis.Z) < 0.9 ? axis.Cross(Vec3.UnitZ).Normalized() : axis.Cross(Vec3.UnitX).Normalized();
            var v2 = axis.Cross(u);
            for (int end = -1; end <= 1; end += 2)
            {
                for (int k2 = 0; k2 < 72; k2++)
                {
                    double ph = 2.0 * Math.PI * k2 / 72.0;
                    // Dividing the radius by cos(pi/72), half the 5-degree step, makes the
                    // 72-sided ring circumscribe the true circle, so no part of the rim falls
                    // inside the sampled polygon.
                    outPts.Add(ce + axis * (end * len / 2.0) + (u * Math.Cos(ph) + v2 * Math.Sin(ph)) * (rad / Math.Cos(0.04363323129985824)));
                }
            }
        }
        else if (type == "hull")
        {
            foreach (var k in new[] { "points", "vertices" })
            {
                if (!pr.TryGetProperty(k, out var pts)) continue;
                // Entries from both keys are appended. Entries that are not 3-element arrays are
                // skipped.
                foreach (var pe in pts.EnumerateArray()) if (pe.GetArrayLength() == 3) outPts.Add(V(pe));
            }
        }
        return outPts;
    }

    private static Vec3 V(JsonElement e) => new(e[0].GetDouble(), e[1].GetDouble(), e[2].GetDouble());
}

/// <summary>The total overhang area an orientation produces: downskin facing -Z plus any facet more than
/// the threshold off the build axis.</summary>
public sealed record OverhangResult(double PlanarOverhangAreaMm2, double ResidualAreaMm2, int ResidualFacets,
                                    IReadOnlyList<int> ResidualTriangles);

/// <summary>Predicted overhang area for a mesh under a layer plan: a planar downskin (normal facing -Z
/// beyond the threshold) and the residual facets whose normal points more than the threshold against the
/// plan's local build axis. Facets resting on the bed never count. Computed on per-facet sample points -
/// an advisory cost estimate.</summary>
public static class OverhangAnalysis
{
    public static OverhangResult Analyse(TriangleMesh mesh, LayerPlan plan, double thresholdDeg)
    {
        var md = Engine.MeshData.FromMesh(mesh);
        var fs = FacetSet.From(md);
        var fam = PlanFamilies.Of(plan);
        double cosT = Math.Sin((thresholdDeg + 0.001) * Math.PI / 180.0);
        // The bed is taken at the mesh's lowest z but never below zero. An empty mesh uses zero.
        double bedZ = Math.Max(0.0, md.NT > 0 ? md.Bounds().Min.Z : 0.0);
        double planar = 0, residual = 0;
        // A triangle has many samples, so the set stores each triangle index once and keeps the
        // indices in ascending order.
        var face = new SortedSet<int>();
        for (int k = 0; k < fs.N; k++)
        {
            if (fs.OnBed(k, bedZ)) continue;
            var nrm = fs.Nrm[k];
            if (-nrm.Z > cosT) planar += fs.Area[k];
            // Facets facing almost straight up never count as residual.
            if (-nrm.Z <= -0.999) continue;
            var axis = fam.AxisAt(fs.Inner[k]);
            if (-nrm.Dot(axis) > cosT) { residual += fs.Area[k]; face.Add(fs.Tri[k]); }
        }
        return new OverhangResult(planar, residual, face.Count, face.ToList());
    }
}

/// <summary>Per-facet sample points for whole-shape analysis: each triangle is split into a regular
/// lattice of sub-triangles and every sub-triangle's centroid becomes a sample. The lattice has roughly
/// 4 mm cells (clamped to 1..64 per edge), so large facets get denser samples.</summary>
internal sealed class FacetSet
{
    private const double SampleEdge = 4.0;
    public int N;
    public int[] Tri = Array.Empty<int>();
    public Vec3[] Nrm = Array.Empty<Vec3>();
    public Vec3[] Inner = Array.Empty<Vec3>();
    public double[] Area = Array.Empty<double>();
    public double[] Zmin = Array.Empty<double>();
    public double[] Zmax = Array.Empty<double>();

    public static FacetSet From(Engine.MeshData md)
    {
        var offsets = new int[md.NT + 1];
        // Prefix sums of K*K give each triangle its own disjoint range of sample slots, so the
        // parallel loop below can write without locking. For example, a 10 mm longest edge gives K
        // = 3 and 9 slots.
        for (int t = 0; t < md.NT; t++) offsets[t + 1] = offsets[t] + K(md, t) * K(md, t);
        var f = new FacetSet();
        f.N = offsets[md.NT];
        f.Tri = new int[f.N]; f.Nrm = new Vec3[f.N]; f.Inner = new Vec3[f.N];
        f.Area = new double[f.N]; f.Zmin = new double[f.N]; f.Zmax = new double[f.N];
        System.Threading.Tasks.Parallel.For(0, md.NT, t =>
        {
            var va = md.P(md.T[3 * t]);
            var vb = md.P(md.T[(3 * t) + 1]);
            var vc = md.P(md.T[(3 * t) + 2]);
            var cross = (vb - va).Cross(vc - va);
            double len = cross.Length;
            var nrm = len > 0.0 ? cross / len : Vec3.Zero;
            double zmin = Math.Min(va.Z, Math.Min(vb.Z, vc.Z));
            double zmax = Math.Max(va.Z, Math.Max(vb.Z, vc.Z));
            int k = K(md, t);
            int o = offsets[t];
            // Each sample carries an equal share of the facet area, so the samples of one facet
            // sum to its full area.
            double area = 0.5 * len / (k * k);
            var e1 = (vb - va) / k;
            var e2 = (vc - va) / k;
            // A K-per-edge lattice holds K(K+1)/2 upright and K(K-1)/2 inverted sub-triangles, K*K
            // in all, which matches the slots reserved. The second Put skips the last row, which
            // has no inverted cell.
            for (int i = 0; i < k; i++)
            {
                for (int j = 0; i + j < k; j++)
                {
                    Put(f, o++, t, nrm, area, va + (e1 * (i + (1.0 / 3.0))) + (e2 * (j + (1.0 / 3.0))), zmin, zmax);
                    if (i + j < k - 1) Put(f, o++, t, nrm, area, va + (e1 * (i + (2.0 / 3.0))) + (e2 * (j + (2.0 / 3.0))), zmin, zmax);
                }
            }
        });
        return f;
    }

    private static int K(Engine.MeshData md, int t)
    {
        var va = md.P(md.T[3 * t]);
        var vb = md.P(md.T[(3 * t) + 1]);
        var vc = md.P(md.T[(3 * t) + 2]);
        double longest = Math.Max((vb - va).Length, Math.Max((vc - vb).Length, (va - vc).Length));
        return Math.Clamp((int)Math.Ceiling(longest / SampleEdge), 1, 64);
    }

    private static void Put(FacetSet f, int o, int t, Vec3 n, double area, Vec3 p, double zmin, double zmax)
    {
        f.Tri[o] = t; f.Nrm[o] = n; f.Area[o] = area;
        // The sample is moved 0.001 mm against the facet normal so that it lies just on the
        // normal's back side.
        f.Inner[o] = p - (n * 0.001); f.Zmin[o] = zmin; f.Zmax[o] = zmax;
    }

    /// <summary>A facet whose whole z-range sits on the deck never counts as an overhang.</summary>
    public bool OnBed(int k, double bedZ) => Zmax[k] <= bedZ + 0.001;
}
