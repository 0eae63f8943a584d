/*
 * Works out, for a triangle mesh, which faces overhang by more than the support threshold and how
 * much of that area a layer strategy prints without support. FaceData computes each face's area,
 * unit normal and centroid. Placed shifts the mesh so its lowest vertex sits at z = 0 and marks
 * the faces lying flat on the bed. Overhangs.Evaluate sums overhang, cured and residual area
 * against each face's layer normal, and Best picks the strategy for auto mode. Heatmap takes layer
 * normals from a LayerPlan when one has surfaces, and otherwise from the analytic model; it
 * returns per-face arrays and notes.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// The per-face arrays share one face index; AngleToVerticalDeg, LayerNormal and the flags line up
/// with AreaMm2. CuredAreaMm2 is overhang area that does not need support, so overhang equals cured
/// plus the residual faces that also overhang.
/// </summary>
public sealed record OverhangHeatmap(double[] AngleToVerticalDeg, double[] AngleToLayerNormalDeg,
    Vec3[] LayerNormal,
    bool[] OnBed, bool[] Overhang, bool[] Residual, double[] AreaMm2,
    double ThresholdDeg, double OverhangAreaMm2, double CuredAreaMm2, double ResidualAreaMm2,
    string Source, IReadOnlyList<string> Notes)
{
    public override string ToString() =>
        $"{AreaMm2.Length} faces, overhang {OverhangAreaMm2:F1} mm2, cured {CuredAreaMm2:F1}, residual {ResidualAreaMm2:F1} ({Source})";
}

internal sealed class FaceData
{
    public required Vec3[] V, N, C;
    public required double[] A;
    public required (int, int, int)[] T;
    public double TotalArea;

    /// <summary>
    /// The area is half the length of the edge cross product, and the normal follows the winding
    /// a→b→c. A zero-area face gets UnitZ as its normal, which keeps it out of every overhang
    /// count.
    /// </summary>
    public static FaceData From(TriangleMesh m)
    {
        int n = m.Triangles.Count;
        var d = new FaceData { V = m.Vertices.ToArray(), N = new Vec3[n], C = new Vec3[n],
            A = new double[n], T = m.Triangles.ToArray() };
        for (int f = 0; f < n; f++)
        {
            (int a, int b, int c) = d.T[f];
            Vec3 cr = (d.V[b] - d.V[a]).Cross(d.V[c] - d.V[a]);
            double area = 0.5 * cr.Length;
            d.A[f] = area;
            d.N[f] = area > 0 ? cr.Normalized() : Vec3.UnitZ;
            d.C[f] = (d.V[a] + d.V[b] + d.V[c]) / 3;
            d.TotalArea += area;
        }
        return d;
    }
}

internal sealed class Placed
{
    public required Vec3[] V;
    public required Vec3[] N;
    public required Vec3[] C;
    public required (int, int, int)[] T;
    public required double[] A;
    public required bool[] OnBed;
    public double TotalArea;
    public double ContactArea;
    public double FootprintRadius;
    public double Height;
    public double MaxRadius;
    public double ZMin;
    public List<Vec2> Footprint = new();

    public static Placed From(TriangleMesh m, double tol) => From(FaceData.From(m), tol);

    /// <summary>
    /// The placed copy gets new vertex and centroid arrays but keeps the same N, T and A array
    /// instances as fd. MaxRadius and FootprintRadius are distances from the z axis at x = y = 0,
    /// not from the mesh centre.
    /// </summary>
    public static Placed From(FaceData fd, double tol)
    {
        int n = fd.V.Length;
        int t = fd.T.Length;
        double zMin = n == 0 ? 0 : fd.V.Min(p => p.Z);
        double zMax = n == 0 ? 0 : fd.V.Max(p => p.Z);
        // Subtracting zMin puts the lowest vertex exactly on the bed, so bed tests compare z
        // against tol alone.
        var p = new Vec3(0, 0, -zMin);
        var pl = new Placed
        { V = new Vec3[n], N = fd.N, C = new Vec3[t], T = fd.T, A = fd.A, OnBed = new bool[t],
          TotalArea = fd.TotalArea, ZMin = zMin, Height = zMax - zMin };
        // cos 5° ≈ 0.9962; a face counts as on-bed only if its normal points within 5° of straight
        // down.
        double cutoff = Math.Cos(5 * Math.PI / 180);
        double maxR2 = 0, footR2 = 0;
        var contour = new HashSet<Vec2>();
        for (int i = 0; i < n; i++)
        {
            Vec3 v = fd.V[i] + p;
            pl.V[i] = v;
            double r2 = v.X * v.X + v.Y * v.Y;
            if (r2 > maxR2) maxR2 = r2;
            // Only vertices within tol of the bed count towards the footprint contour and radius.
            if (v.Z <= tol)
            {
                contour.Add(new Vec2(v.X, v.Y));
                if (r2 > footR2) footR2 = r2;
            }
        }
        pl.MaxRadius = Math.Sqrt(maxR2);
        pl.FootprintRadius = Math.Sqrt(footR2);
        for (int i = 0; i < t; i++)
        {
            pl.C[i] = fd.C[i] + p;
            if (fd.N[i].Z < -cutoff)
            {
                var (a, b, c) = fd.T[i];
                // Having a downward normal is not enough; all three vertices must also touch the
                // bed, so a down-facing face higher up stays a real overhang.
                if (pl.V[a].Z <= tol && pl.V[b].Z <= tol && pl.V[c].Z <= tol)
                {
                    pl.OnBed[i] = true;
                    pl.ContactArea += fd.A[i];
                }
            }
        }
        // The HashSet drops duplicate bed vertices, and the list order is unspecified.
        pl.Footprint = contour.ToList();
        return pl;
    }

    public StrategyModel Resolve(StrategyModel sm) => sm.Resolve(V, T, i => N[i], i => OnBed[i]);
}

/// <summary>
/// Overhang, Cured and Residual are areas in mm²; Model is the strategy that produced them.
/// </summary>
internal readonly record struct OverhangSums(StrategyModel Model, double Overhang, double Cured, double Residual);

public static class Overhangs
{
    /// <summary>
    /// The optional perFace callback receives the face index, its layer normal, and the overhang
    /// and support flags. When a callback is given, every face is reported, including the planar
    /// ones that the fast path would skip.
    /// </summary>
    internal static OverhangSums Evaluate(Placed p, StrategyModel sm,
        Action<int, Vec3, bool, bool>? perFace = null)
    {
        double overhang = 0, cured = 0, residual = 0;
        // The extra 1e-9° keeps a face lying exactly at the threshold from counting. At 45° the
        // limit is about 0.7071, so a normal with z = −0.5 is not an overhang, while one pointing
        // straight down is.
        double sinThreshold = Math.Sin(
            (sm.ThresholdDeg + 1e-9) * Math.PI / 180);

        for (int i = 0; i < p.N.Length; i++)
        {
            if (p.OnBed[i]) // the bed below the object is the substrate, not part of the print
            {
                perFace?.Invoke(i, Vec3.UnitZ, false, false);
                continue;
            }
            Vec3 n = p.N[i];

            // The overwhelmingly common case: a face the printer lays on its printed layer, doesn't
            // count.
            if (sm.Kind == StrategyKind.Planar && -n.Z <= sinThreshold && perFace is null) continue;

            // For planar strategies the layer normal is UnitZ, so needsSupport equals isOverhang
            // and nothing is ever counted as cured.
            Vec3 ln = sm.Kind == StrategyKind.Planar ? Vec3.UnitZ : sm.LayerNormal(n, p.C[i]);

            bool isOverhang = -n.Z > sinThreshold;
            // A face needs support when it points away from its own layer normal by more than the
            // threshold, even if it does not overhang the vertical.
            bool needsSupport = -n.Dot(ln) > sinThreshold;
            perFace?.Invoke(i, ln, isOverhang, needsSupport);
            if (isOverhang) overhang += p.A[i];
            if (needsSupport) residual += p.A[i];
            else if (isOverhang) cured += p.A[i];
        }
        return new OverhangSums(sm, overhang, cured, residual);
    }

    /// <summary>
    /// The planar candidate is not resolved against the mesh, because its layer normal is a
    /// constant. Auto mode scores each candidate as residual + tiltedWeight·cured. For example,
    /// flat with residual 100 and cured 0 scores 100, while conical with residual 60 and cured 300
    /// scores 60 + 30 = 90, so conical wins. A tie goes to flat.
    /// </summary>
    internal static OverhangSums Best(Placed p, StrategyModel sm, double tiltedWeight = 0.1)
    {
        if (sm.Kind != StrategyKind.Auto)
            return Evaluate(p, p.Resolve(sm));

        var flat = Evaluate(p, sm with { Kind = StrategyKind.Planar });
        var conical = Evaluate(p, p.Resolve(sm with { Kind = StrategyKind.Conical }));
        double Obj(OverhangSums r) => r.Residual + tiltedWeight * r.Cured;
        return Obj(conical) < Obj(flat) - 1e-9 ? conical : flat;
    }

    /// <summary>
    /// Every face of the mesh with its angle to vertical and to the layer normal, flags for
    /// bed contact, overhang and residual, and the totals overhang / printed by the strategy /
    /// left for support.
    /// With a <see cref="LayerPlan"/> the layer normal of each face is the nozzle axis of the
    /// planned surface found for its centroid, and "printed by the strategy" is whatever is
    /// overhanging that the head can still reach; without one, the analytic strategy
    /// (<see cref="StrategyModel"/>) is used.
    /// </summary>
    public static OverhangHeatmap Heatmap(TriangleMesh mesh, ConfigSet s, LayerPlan? plan = null)
    {
        var sm = StrategyModel.FromSettings(s);
        var b = mesh.Bounds();
        // The bed tolerance grows with the bounding-box diagonal but never drops below 0.02 mm. A
        // 500 mm diagonal gives 0.05, and a 100 mm diagonal stays at 0.02.
        double tol =
            Math.Max(0.02, 0.0001 * (b.IsEmpty ? 0 : b.Size.Length));
        var p = Placed.From(mesh, tol);
        int n = p.N.Length;

        var angle = new double[n];
        for (int i = 0; i < n; i++)
            angle[i] = StrategyModel.OverhangAngle(p.N[i], Vec3.UnitZ);

        var notes = new List<string>();
        bool[] over, res;
        var norms = new Vec3[n];
        var angles = new double[n];
        double ov = 0, cu = 0, re = 0;
        string source;
        if (plan is not null && plan.Surfaces.Count > 0)
        {
            double sinThreshold = Math.Sin((sm.ThresholdDeg + 1e-9) * Math.PI / 180);
            var lookup = new PlanLookup(plan);
            source =
                $"layer plan '{plan.Strategy}' ({plan.Surfaces.Count} surfaces)";
            over = new bool[n];
            res = new bool[n];
            int onLowTilt = 0;
            for (int i = 0; i < n; i++)
            {
                // Adding ZMin undoes the placement shift, so the plan is queried in the mesh's own
                // coordinates. The clearance test below still uses the bed-relative height.
                var at = p.C[i] + new Vec3(0, 0, p.ZMin);
                var surf = lookup.At(at);
                // With no surface at the point, or an axis whose normalised length is under 0.5,
                // the layer is taken as flat.
                Vec3 ln = surf is null ? Vec3.UnitZ : surf.NozzleAxis(new Vec2(at.X, at.Y)).Normalized();
                if (ln.Length < 0.5) ln = Vec3.UnitZ;
                norms[i] = ln;
                angles[i] = StrategyModel.OverhangAngle(p.N[i], ln);
                over[i] = !p.OnBed[i] && -p.N[i].Z > sinThreshold;

                // A face below the clearance height for its tilt cannot be reached by the
                // tilted head, so its overhang counts as residual.
                double atDeg = Math.Acos(Math.Clamp(ln.Z, -1.0, 1.0)) * 180.0 / Math.PI;
                bool clear = p.C[i].Z >= sm.Clearance(atDeg);
                if (!clear && !p.OnBed[i]) onLowTilt++;

                // A residual face either points away from the nozzle axis beyond the threshold or
                // overhangs on a layer too low for the tilted head.
                res[i] = !p.OnBed[i]
                    && (-p.N[i].Dot(ln) > sinThreshold || (!clear && over[i]));
                if (over[i]) ov += p.A[i];
                if (res[i]) re += p.A[i];
                else if (over[i]) cu += p.A[i];
            }
            notes.Add("Layer normal at a face = NozzleAxis of the nearest planned surface, " +
                "evaluated at the centroid's (x, y) (the (u, v) of planar and conical surfaces; " +
                "an assumption for curved ones).");
            if (onLowTilt > 0)
                notes.Add($"{onLowTilt} faces lie on tilted layers too low for the head to " +
                    "clear the bed; their overhangs count as residual.");
            return Build();
        }
        // Best already holds the totals, but its evaluation ran without a callback, so the model
        // it chose is evaluated again here to fill the per-face arrays.
        var best = Best(p, sm);
        var used = best.Model;
        string key = used.Kind.ToString().ToLowerInvariant();
        string autoNote = sm.Kind == StrategyKind.Auto ? " (auto_5axis: the better of planar and conical)" : "";
        string spec = used.Kind is StrategyKind.Conical or StrategyKind.Curved
            ? $", tilt {used.TiltDeg:F0} deg {(used.Inward ? "inward" : "outward")}, core radius {used.CoreRadius:F1} mm, planar below z {used.TransitionZ:F1} mm"
            : "";
        string up = used.Kind is not StrategyKind.Curved ? ""
            : $", up to {used.TiltDeg:F0} deg above z {used.TransitionZ:F1} mm";
        source = $"strategy model '{key}'{autoNote}{spec}{up}";
        over = new bool[n];
        res = new bool[n];
        Evaluate(p, used, (i, dn, o, r) =>
        {
            norms[i] = dn;
            angles[i] = StrategyModel.OverhangAngle(p.N[i], dn);
            over[i] = o;
            res[i] = r;
        });
        ov = best.Overhang;
        cu = best.Cured;
        re = best.Residual;
        return Build();

        // Build captures the arrays and totals from whichever branch ran and appends the summary
        // note last. OnBed and AreaMm2 are Placed's own arrays.
        OverhangHeatmap Build()
        {
            notes.Add($"Threshold {sm.ThresholdDeg:F0} deg from the layer normal " +
                $"(support_threshold_angle). Overhang {ov:F1} mm2, printed by the strategy " +
                $"{cu:F1} mm2, residual (needs support) {re:F1} mm2.");
            return new OverhangHeatmap(angle, angles, norms, p.OnBed, over, res, p.A, sm.ThresholdDeg, ov, cu, re, source, notes);
        }
    }
}
