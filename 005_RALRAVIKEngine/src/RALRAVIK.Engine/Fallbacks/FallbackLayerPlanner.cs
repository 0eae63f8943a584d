using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// Fallback planner with the <c>planar</c> and <c>conical</c> strategies; <c>auto</c> picks
/// between them. <c>cylindrical</c> and <c>curved</c> are planned as planar here.
/// </summary>
[Fallback("Slicing")]
public sealed class FallbackLayerPlanner : ILayerPlanner
{
    public LayerPlan Plan(TriangleMesh mesh, ConfigSet s, IProgressSink progress)
    {
        var diags = new List<string> { "FALLBACK planner (RALRAVIK.Slicing not wired)" };
        string mode = Cfg.S(s, "slicing_mode", "planar").Trim().ToLowerInvariant();
        // Heights below 0.02 mm are raised to 0.02 so the layer loops always advance.
        double h = Math.Max(0.02, Cfg.F(s, "layer_height", 0.2));
        double h0 = Math.Max(0.02, Cfg.Abs(s, "first_layer_height", h, h));
        // The angle is held to 5..60 degrees; it also sizes the head-rim check in auto mode.
        double angle = Math.Clamp(Cfg.F(s, "conical_angle", 45), 5, 60);
        double r0 = Cfg.F(s, "conical_core_radius", 0);
        double overhang = Cfg.F(s, "support_threshold_angle", 50);

        // An empty mesh yields no layers; the Min and Max calls below would throw on it.
        if (mesh.Vertices.Count == 0)
            return new LayerPlan(Array.Empty<ILayerSurface>(), "planar", diags);

        // Footprint centre: the vertices within half a first-layer height (at least 0.05 mm)
        // of the lowest point. Nonzero conical_axis_x/y settings override it.
        var (center, footRadius) = Footprint(mesh, h0);
        var ax = new Vec2(Cfg.F(s, "conical_axis_x", 0), Cfg.F(s, "conical_axis_y", 0));
        // An explicit axis wins. A footprint centre within 0.5 mm of the origin also falls back to
        // the axis, which is the origin when no axis is set.
        if (ax != Vec2.Zero || center.Length < 0.5)
            center = ax;
        // The radius is recomputed about the final centre, since the axis may have moved it.
        footRadius = FootRadius(mesh, h0, center);
        // r0 = 0 takes the whole footprint as the planar core.
        double ccr = r0 > 0 ? r0 : footRadius;

        if (Cfg.S(s, "conical_direction", "outward").Trim() == "inward")
            diags.Add("conical_direction = inward is not in the fallback planner - outward cones used");

        // cylindrical and curved need the full planner.
        if (mode is "cylindrical" or "curved")
        {
            diags.Add($"strategy '{mode}' is not available in the fallback planner - planar used");
            mode = "planar";
        }

        if (mode is "auto_5axis" or "auto")
        {
            // Pick conical only when it cuts the support area by more than 20% and the
            // tilted head clears the bed.
            var (_, areaP, _) = OverhangMath.Analyse(mesh, p => Vec3.UnitZ, overhang);
            var (_, areaC, _) = OverhangMath.Analyse(mesh, p => ConeAxis(p, center, ccr, angle), overhang);
            // The lowest point outside the core must sit above the rim of the tilted head.
            double lowestOutsideZ = LowestOutside(mesh, center, ccr);
            // Example: 45 deg gives 12 * 0.707 + 1 = 9.5 mm.
            double radialMin = 12.0 * Math.Sin(angle * Math.PI / 180) + 1.0; // conical head radius + clearance
            diags.Add($"auto_5axis: planar needs {areaP:0} mm2 of support, conical {angle:0}deg (core r {ccr:0.0} about ({center.X:0.0},{center.Y:0.0})) needs {areaC:0} mm2; lowest cone point z {lowestOutsideZ:0.0} (head rim needs {radialMin:0.0})");
            // Less than 1 mm2 of planar support never switches to conical; 0.8 is the 20% cut.
            bool coneCures = areaP > 1.0 && areaC < 0.8 * areaP;
            bool coneFits  = lowestOutsideZ >= radialMin;
            mode = coneCures && coneFits ? "conical" : "planar";
            diags.Add($"auto_5axis -> {mode}{(coneCures && !coneFits ? " (conical would cure overhangs but the tilted head would hit the bed)" : "")}");
        }

        var surfaces = new List<ILayerSurface>();
        if (mode == "conical")
        {
            double tan = Math.Tan(angle * Math.PI / 180);
            // The largest field value over all vertices sets where the conical stack stops.
            double f0 = mesh.Vertices.Max(v => ConicalSurface.FieldOf(v, ccr, tan, center));
            double f = h0;
            int n = 0;
            // A layer is added while its mid-height lies below the top field value; the 1e-9 keeps
            // rounding from adding one more.
            while (f - h / 2 < f0 - 1e-9)
            {
                // The first layer takes the first-layer height
                surfaces.Add(new ConicalSurface(n, f, n == 0 ? h0 : h, angle, ccr, center));
                // Centres are computed as h0 + n*h rather than summed, so error does not
                // accumulate.
                n++; f = h0 + n * h;
            }
            diags.Add($"conical {angle:0.#}deg, core r0 {ccr:0.###} mm about ({center.X:0.###}, {center.Y:0.###}), {n} layers to f = {f0:0.###}");
        }
        else
        {
            double zTop = mesh.Vertices.Max(v => v.Z);
            double zMin = mesh.Vertices.Min(v => v.Z);
            double f0 = zMin + h0;
            int n = 0;
            // n == 0 forces one layer even for a flat mesh. Example: zMin 0, h0 0.3, h 0.2 and
            // zTop 1.0 give layers at 0.3, 0.5, 0.7 and 0.9; the next, 1.1 - 0.1, is not below
            // 1.0.
            while (f0 - h / 2 < zTop - 1e-9 || n == 0)
            {
                surfaces.Add(new PlanarSurface(n, f0, n == 0 ? h0 : h));
                n++; f0 = zMin + h0 + n * h;
            }
            diags.Add($"planar {n} layers, h {h:0.###} (first {h0:0.###}), top {zTop:0.###}");
            mode = "planar";
        }

        progress.Report("layer plan", 1.0);
        return new LayerPlan(surfaces, mode, diags);
    }

    /// <summary>Conical shell normal about a vertical axis through the core centre.</summary>
    public static Vec3 ConeAxis(Vec3 p, Vec2 center, double r0, double angleDeg)
    {
        var rel = p.XY - center;
        double radial = rel.Length;
        // Inside the core, plus 1e-9, the normal stays vertical.
        if (radial <= r0 + 1e-9) return Vec3.UnitZ;
        double a = angleDeg * Math.PI / 180;
        Vec2 d = rel / radial;
        // A unit vector tilted outward by the angle; 45 deg gives (0.707 d, 0.707).
        return new Vec3(Math.Sin(a) * d.X, Math.Sin(a) * d.Y, Math.Cos(a));
    }

    public static (Vec2 Center, double Radius) Footprint(TriangleMesh m, double h0)
    {
        double zmin = m.Vertices.Min(v => v.Z);
        // The foot band is max(0.05, h0/2) above the lowest point, e.g. 0.1 mm for h0 = 0.2.
        var foot = m.Vertices.Where(v => v.Z <= zmin + Math.Max(0.05, h0 * 0.5)).ToList();
        if (foot.Count == 0) foot = m.Vertices;
        double x0 = foot.Min(v => v.X), x1 = foot.Max(v => v.X);
        double y0 = foot.Min(v => v.Y), y1 = foot.Max(v => v.Y);
        var c = new Vec2((x0 + x1) / 2, (y0 + y1) / 2);
        if (c.Length < 0.5) c = Vec2.Zero; // RALRAVIK jobs are centred on the origin
        double r = foot.Max(v => (v.XY - c).Length);
        // The 0.01 mm pad keeps the outermost foot vertex inside the radius.
        return (c, r + 0.01);
    }

    /// <summary>Footprint radius about a centre that may be off the bed centre.</summary>
    private static double FootRadius(TriangleMesh m, double h0, Vec2 c)
    {
        double zmin = m.Vertices.Min(v => v.Z);
        return (m.Vertices.Where(v => v.Z <= zmin + Math.Max(0.05, h0 * 0.5))
                          .Select(v => (v.XY - c).Length)
                          .DefaultIfEmpty(0).Max()) + 0.01;
    }

    private static double LowestOutside(TriangleMesh m, Vec2 c, double r0)
    {
        double z = double.PositiveInfinity;
        foreach (var v in m.Vertices)
            if ((v.XY - c).Length > r0 + 0.05) z = Math.Min(z, v.Z);
        // With no vertex outside the core this is infinity, so the head-clearance check passes.
        return double.IsInfinity(z) ? double.PositiveInfinity : z;
    }
}
