using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Engine;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Planning;
using RALRAVIK.Slicing.Surfaces;
using K = RALRAVIK.Slicing.SlicingKeys;

namespace RALRAVIK.Slicing;

/// <summary>
/// Plans the layer surfaces by slicing_mode. planar: the PlanarHeights ladder (fixed, adaptive, height
/// profile, precise z). conical: a ConeField family (flat core, inward cones), over a planar base up to
/// conical_transition_height when set. cylindrical: CylinderField shells round a planar core of
/// cylindrical_core_radius. curved: a height field growing by tan(curved_angle) with the distance from the
/// footprint (or the section at curved_transition_height, over a planar base), flat over it. auto_5axis picks conical
/// over planar when the cone cuts the overhang area by more than auto_5axis_min_cure_fraction (20%) and the tilted
/// head clears the bed.
/// Cone and cylinder axes default to the footprint centre, their core radius to the footprint radius.
/// </summary>
public sealed class LayerPlanner : ILayerPlanner
{
    public LayerPlan Plan(TriangleMesh mesh, ConfigSet c, IProgressSink progress)
    {
        var s = SlicingSettings.From(c, SettingsUse.Plan);
        var notes = new List<string>();
        if (mesh.Vertices.Count == 0) return new LayerPlan([], "planar", notes);
        string name = Cfg.Str(c, K.SlicingMode, "planar").Trim().ToLowerInvariant();
        var mode = name == "auto" ? SlicingMode.Auto5Axis
            : Enum.TryParse<SlicingMode>(name.Replace("_", ""), true, out var m) ? m : SlicingMode.Planar;
        var md = MeshData.FromMesh(mesh);
        LayerPlan plan;
        if (mode == SlicingMode.Auto5Axis)
        {
            double thr = Cfg.F(c, "support_threshold_angle", 50);
            var (planar, cone) = (Planar(md, s, []), Conical(mesh, md, s, c, []));
            double areaP = OverhangAnalysis.Analyse(mesh, planar, thr).ResidualAreaMm2;
            double areaC = OverhangAnalysis.Analyse(mesh, cone, thr).ResidualAreaMm2;
            var field = cone.Surfaces.OfType<ConicalSurface>().FirstOrDefault()?.Cone;
            double low = field is null ? 0 : md.Z.Where((z, i) => (new Vec2(md.X[i], md.Y[i]) - field.Axis).Length > field.R0 + 0.05)
                .DefaultIfEmpty(double.PositiveInfinity).Min() - md.Z.Min();
            double need = field is null ? 0 : MachineReach.From(c).ClearanceNeeded(field.AlphaDeg);
            bool cures = field is not null && Cfg.Str(c, K.Auto5AxisStrategies, "planar,conical").Contains("conical")
                && areaP > Cfg.F(c, K.Auto5AxisMinCureArea, 1.0) && areaC < (1 - Cfg.F(c, K.Auto5AxisMinCureFraction, 0.2)) * areaP, fits = low >= need;
            plan = cures && fits ? cone : planar;
            notes.Add(field is null ? "auto_5axis: no conical layer in the cone plan" : $"auto_5axis: planar leaves {areaP:0} mm2 of overhang, conical {field.AlphaDeg:0}deg {areaC:0} mm2; lowest cone point {low:0.0} mm up (head needs {need:0.0})");
            notes.Add($"auto_5axis -> {plan.Strategy}{(cures && !fits ? " (the tilted head would hit the bed)" : "")}");
            plan = plan with { Notes = [.. notes, .. plan.Notes] };
        }
        else plan = mode switch
        {
            SlicingMode.Conical => Conical(mesh, md, s, c, notes),
            SlicingMode.Cylindrical => Cylindrical(mesh, md, s, c, notes),
            SlicingMode.Curved => Curved(md, s, c, notes),
            _ => Planar(md, s, notes),
        };
        progress.Report("layer plan", 1.0);
        return plan;
    }

    private static LayerPlan Planar(MeshData md, SlicingSettings s, List<string> notes)
    {
        var list = Base(md, s, md.Z.Min(), md.Z.Max(), notes);
        notes.Add($"planar {list.Count} layers, h {s.LayerHeight:0.###}{(s.Adaptive ? " adaptive" : s.HeightProfile.Count > 0 ? " (height profile)" : "")} (first {s.FirstLayerHeight:0.###})");
        return new LayerPlan(list, "planar", notes);
    }

    /// <summary>Planar layers from z0 to z1, made by <paramref name="make"/> when given.</summary>
    private static List<ILayerSurface> Base(MeshData md, SlicingSettings s, double z0, double z1, List<string> notes,
        Func<(int I, double Top, double H), PlanarSurface>? make = null)
    {
        var list = new List<ILayerSurface>();
        foreach (var (top, h) in PlanarHeights.Build(md, s, z0, z1, true, notes))
            list.Add(make?.Invoke((list.Count, top, h)) ?? new PlanarSurface(list.Count, top, h));
        return list;
    }

    /// <summary>Levels from <paramref name="from"/>: the first layer <paramref name="first"/> thick, then
    /// <paramref name="step"/>, until the layer's middle reaches <paramref name="to"/>.</summary>
    private static IEnumerable<(double Level, double Step)> Ladder(double from, double to, double first, double step)
    {
        for (double level = from + first, h = first; level - step / 2 < to - 1e-9; level += step, h = step) yield return (level, h);
    }

    /// <summary>A graph family over <paramref name="f"/>, above a planar base up to zT when zT is above the mesh bottom.</summary>
    private static List<ILayerSurface> Graph(MeshData md, SlicingSettings s, GraphField f, double zT, double step,
        List<string> notes, Func<int, double, double, double, GraphSurface> make)
    {
        double zMin = md.Z.Min();
        bool based = zT > zMin + 1e-9;
        var list = based ? Base(md, s, zMin, zT, notes) : new List<ILayerSurface>();
        var lv = Enumerable.Range(0, md.NV).Select(i => f.Level(md.P(i))).ToList();
        double lo = based ? zT + Enumerable.Range(0, md.NV).Min(i => f.H(md.X[i], md.Y[i])) : lv.Min();
        foreach (var (level, h) in Ladder(lo, lv.Max(), based ? step : s.FirstLayerHeight, step))
            list.Add(make(list.Count, level, h, based ? zT : double.NegativeInfinity));
        return list;
    }

    /// <summary>The footprint centre (the box centre of the vertices within half a first layer of the
    /// bottom, the origin when that is within 0.5 mm of it) or the configured axis when set, and the
    /// footprint radius about it.</summary>
    private static (Vec2 C, double R) Foot(TriangleMesh m, double h0, Vec2 axis)
    {
        double zmin = m.Vertices.Min(v => v.Z);
        var foot = m.Vertices.Where(v => v.Z <= zmin + Math.Max(0.05, h0 * 0.5)).ToList();
        var c = new Vec2((foot.Min(v => v.X) + foot.Max(v => v.X)) / 2, (foot.Min(v => v.Y) + foot.Max(v => v.Y)) / 2);
        if (axis != Vec2.Zero || c.Length < 0.5) c = axis;
        return (c, foot.Max(v => (v.XY - c).Length) + 0.01);
    }

    private static LayerPlan Conical(TriangleMesh mesh, MeshData md, SlicingSettings s, ConfigSet c, List<string> notes)
    {
        double angle = Math.Min(Math.Max(Cfg.F(c, K.ConicalAngle, 45), 5), Cfg.F(c, K.MaxTiltAngle, Cfg.F(c, K.HeadMaxTilt, 60)));
        var (center, foot) = Foot(mesh, s.FirstLayerHeight, new Vec2(Cfg.F(c, K.ConicalAxisX, 0), Cfg.F(c, K.ConicalAxisY, 0)));
        double r0 = Cfg.F(c, K.ConicalCoreRadius, Cfg.F(c, K.ConeCoreRadius, 0));
        bool inward = Cfg.Str(c, K.ConicalDirection, "outward").Trim() == "inward";
        var field = new ConeField(center, angle, r0 > 0 ? r0 : foot, inward ? -1 : 1, Cfg.B(c, K.ConicalFlatCore, true));
        double zT = Cfg.F(c, K.ConicalTransitionHeight, -1);
        var list = Graph(md, s, field, zT, Cfg.F(c, K.ConicalLayerHeight, s.LayerHeight), notes,
            (i, level, h, dz) => new ConicalSurface(field, i, level, h) { DomainMinZ = dz });
        notes.Add($"conical {list.Count} layers: {field.Describe()}{(zT > md.Z.Min() ? $" above a planar base to z {zT:0.###}" : "")}");
        return new LayerPlan(list, "conical", notes);
    }

    private static LayerPlan Cylindrical(TriangleMesh mesh, MeshData md, SlicingSettings s, ConfigSet c, List<string> notes)
    {
        var (center, foot) = Foot(mesh, s.FirstLayerHeight, new Vec2(Cfg.F(c, K.CylindricalAxisX, 0), Cfg.F(c, K.CylindricalAxisY, 0)));
        double rc = Cfg.F(c, K.CylindricalCoreRadius, 0);
        if (rc <= 0) rc = foot;
        int sense = Cfg.Str(c, K.CylindricalDirection, "outward").Trim() == "inward" ? -1 : 1;
        var field = new CylinderField(center, 0, sense);
        // The planar core: inside the core radius outward, outside it inward.
        var list = Base(md, s, md.Z.Min(), md.Z.Max(), notes, t => sense > 0
            ? new PlanarSurface(t.I, t.Top, t.H) { DomainCenter = center, DomainMaxRadius = rc }
            : new PlanarSurface(t.I, t.Top, t.H) { DomainCenter = center, DomainMinRadius = rc });
        int planar = list.Count;
        double step = Cfg.F(c, K.CylindricalLayerHeight, s.LayerHeight);
        double top = Enumerable.Range(0, md.NV).Max(i => field.Level(md.P(i)));
        foreach (var (level, _) in Ladder(sense * rc, top, step, step))
            if (sense * level > 1e-6) list.Add(new CylindricalSurface(field, list.Count, sense * level, step));
        notes.Add($"cylindrical: {planar} planar core layers (r {(sense > 0 ? "<=" : ">=")} {rc:0.###}), {list.Count - planar} shells, {field.Describe()}");
        return new LayerPlan(list, "cylindrical", notes);
    }

    private static LayerPlan Curved(MeshData md, SlicingSettings s, ConfigSet c, List<string> notes)
    {
        double zMin = md.Z.Min(), zT = Cfg.F(c, K.CurvedTransitionHeight, -1);
        double cell = Cfg.F(c, K.CurvedGridCell, 1.0), angle = Cfg.F(c, K.CurvedAngle, 45);
        double zf = zT > zMin ? zT : zMin + Math.Max(0.05, s.FirstLayerHeight * 0.5);
        var loops = Sectioner.Section(MappedMesh.Build(md, PlanarField.Instance, 0, CancellationToken.None), [zf],
            0.049, CancellationToken.None, null, out _)[0];
        var foot = PolyOps.Union(loops.Where(l => l.Points.Count >= 3).Select(l => new Polygon2(l.Points)));
        var box = Box2.Empty;
        for (int i = 0; i < md.NV; i++) box = box.Include(new Vec2(md.X[i], md.Y[i]));
        // The B-spline blends control values up to 2 cells away along each grid axis: the distance from the footprint
        // grown by 2 cells keeps the field flat over it (to some 0.03 degrees where its edge runs diagonal to the grid).
        var field = new HeightFieldField(HeightField.DistanceTo(PolyOps.Offset(foot, 2 * cell), box.Expand(2 * cell), cell)
            .Scaled(Math.Tan(angle * Math.PI / 180)), $"distance from the section at z {zf:0.###}");
        var list = Graph(md, s, field, zT, Cfg.F(c, K.CurvedLayerHeight, s.LayerHeight), notes,
            (i, level, h, dz) => new HeightFieldSurface(field, i, level, h) { DomainMinZ = dz });
        notes.Add($"curved {list.Count} layers: {field.Describe()}");
        return new LayerPlan(list, "curved", notes);
    }
}
