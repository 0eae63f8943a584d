using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>IAnalysis fallback: extrusion-only print estimate, and a coarse isotropic-weakened strength rule.
/// The real RALRAVIK.Analysis strength profiler takes over on registration.</summary>
[Fallback("Analysis")]
public sealed class FallbackAnalysis : IAnalysis
{
    public PrintEstimate Estimate(SlicedModel model, MotionResult motion, ConfigSet s)
    {
        double dia = Cfg.F(s, "filament_diameter", 1.75);
        double dens = Cfg.F(s, "filament_density", 1.24);
        double price = Cfg.F(s, "filament_cost", 20);
        // Grams from extruded length: mm times cross-section mm² gives mm³, /1000 gives cm³, times
        // density in g/cm³. Example: 1000 mm of 1.75 mm filament is 2405 mm³, about 2.98 g at
        // 1.24.
        double filamentG = motion.FilamentMm * System.Math.PI * dia * dia / 4.0 / 1000.0 * dens;

        var byRole = new Dictionary<PathRole, double>();
        // Starts at 1 because each interval is charged to the role of the pose that ends it. An
        // empty or single-pose list gives an empty map.
        for (int i = 1; i < motion.Poses.Count; i++)
        {
            var pose = motion.Poses[i];
            double dt = pose.T - motion.Poses[i - 1].T;
            byRole[pose.Role] = byRole.TryGetValue(pose.Role, out double cur) ? cur + dt : dt;
        }
        // Cost treats price as per kg (grams / 1000 x price). Example: 2.98 g at 20 costs about
        // 0.06.
        return new PrintEstimate(motion.PrintTimeS, motion.FilamentMm, filamentG, filamentG / 1000.0 * price, byRole, null, null);
    }

    /// <summary>Coarse version of the real FDM "weak axis" model (per-plane, no tetra FEA):
    /// in-layer strength = tensile x (solid fraction + (1 - solid fraction) x fill density),
    /// inter-layer strength = half the in-layer value.
    /// Orientation weighting: squared alignment of the mean deposit normal with each axis.</summary>
    public StrengthReport Strength(SlicedModel model, TriangleMesh mesh, ConfigSet s)
    {
        double tensile = Cfg.F(s, "filament_tensile_strength", 50);
        // A zero or negative tensile value would zero every component, so it falls back to 50.
        if (tensile <= 0) tensile = 50;
        double fill = System.Math.Clamp(Cfg.Pct(s, "fill_density", 0.15), 0, 1);
        int perim = Cfg.I(s, "perimeters", 2);

        // Orientation + solid fraction from the planned paths.
        Vec3 nMean = Vec3.Zero; double totalVol = 0, solidVol = 0;
        foreach (var layer in model.Layers)
            foreach (var p in layer.Paths)
            {
                double v = p.Volume();
                // Skipping empty or zero-volume paths keeps them out of both totals and avoids
                // indexing an empty point list.
                if (v <= 0 || p.Points.Count == 0) continue;
                totalVol += v;
                // Each path contributes its middle point's normal, weighted by volume.
                nMean += p.Points[p.Points.Count / 2].N * v; // deposit direction ~ path tangent
                // Support volume counts in the total but not in the solid volume, so support
                // lowers the solid fraction.
                if (p.Role is PathRole.SupportBase or PathRole.SupportInterface) continue;
                solidVol += v;
            }
        // With no volume, default to +Z and a fully solid part.
        Vec3 n = totalVol > 0 ? nMean.Normalized() : Vec3.UnitZ;
        double solidFrac = totalVol > 0 ? solidVol / totalVol : 1.0;

        // Coarse isotropic model: in-layer (XY) planes carry tensile x (walls + fill fraction),
        // out-of-layer planes carry roughly half (bond-limited). Map onto X/Y/Z by orientation weighting.
        double effXY = solidFrac + (1 - solidFrac) * fill;   // = 1 at 100 % infill
        double inPlane = tensile * effXY;                    // XY plane: walls trap most of it
        double across = 0.5 * tensile * effXY;               // both Z and build-plane-normal faces bond-limited
        var comp = new[] { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ }.Select(d =>
        {
            // w is the squared cosine between axis d and the mean normal, in 0..1. With n = +Z,
            // tensile 50 and effXY 0.66: X and Y get 33, Z gets 16.5.
            double w = System.Math.Pow(d.Dot(n), 2);
            return inPlane * (1 - w) + across * w;   // material direction d: part weakest where few deposits run along d
        }).ToArray();

        double mass = 3500.0 * fill * fill;
        var lim = new List<string> { "FALLBACK strength rule of thumb (RALRAVIK.Analysis not wired): in-layer = tensile x fill, across layers = 50 %",
            $"mean layer normal ({n.X:0.00}, {n.Y:0.00}, {n.Z:0.00}); solid fraction {solidFrac:P0}, {perim} walls" };
        // Overhang is the angle in degrees between the mean normal and +Z. n.Z is clamped so
        // rounding cannot push Acos out of its domain.
        double overhang = System.Math.Acos(System.Math.Clamp(n.Z, -1, 1)) * 180.0 / System.Math.PI;
        return new StrengthReport(comp, mass, overhang, lim, null, null, 0);
    }

    /// <summary>Pick among the 24 axis-aligned rotations: minimise overhang area, tie-break on height.
    /// loadDirection (when supplied) favours the orientation where the load runs along the layers.</summary>
    public Transform3 AutoOrient(TriangleMesh mesh, ConfigSet s, Vec3? loadDirection = null)
    {
        double thr = Cfg.F(s, "support_threshold_angle", 50);
        Transform3 best = Transform3.Identity; double bestScore = double.MaxValue;
        // 6 base directions x 4 spins = 24 candidates.
        foreach (var r in AxisRotations())
        {
            var m = mesh.Transformed(r);
            var onBed = DropToBed(m);
            // Item2 is the overhang area measured against a fixed +Z build direction.
            double over = OverhangMath.Analyse(onBed, _ => Vec3.UnitZ, thr).Item2;
            var b = m.Bounds();
            double avgZ = m.Vertices.Average(v => v.Z);
            // Example: a mean height of 10 mm above the lowest vertex adds only 0.01.
            double score = over + 0.001 * (avgZ - b.Min.Z);   // minuscule height tie-break, real terms dominate

            if (loadDirection is { } load)
            {
                // A vertical load runs across every FDM layer seam; orientations that align the
                // load axis with a part axis reduce that, so weigh the load direction by alignment.
                var along = r.ApplyVector(load).Normalized();
                // The penalty grows with the load's vertical component after rotation. The +1
                // keeps it active when overhang area is zero: a vertical load with no overhang
                // adds 0.5.
                score += 0.5 * System.Math.Abs(along.Z) * (over + 1.0);
            }
            // The 1e-9 margin means ties keep the earlier candidate. The first candidate is the
            // identity and always beats MaxValue.
            if (score < bestScore - 1e-9) { bestScore = score; best = r; }
        }
        return best;
    }

    static TriangleMesh DropToBed(TriangleMesh m)
    {
        // Min and Average throw on a mesh with no vertices.
        double z = m.Vertices.Min(v => v.Z);
        return m.Transformed(Transform3.Translation(new Vec3(0, 0, -z)));
    }

    /// <summary>Candidate orientations: each axis direction to build-Z, each of four spins about Z.</summary>
    static IEnumerable<Transform3> AxisRotations()
    {
        var dirs = new[] { Vec3.UnitZ, -Vec3.UnitZ, Vec3.UnitX, -Vec3.UnitX, Vec3.UnitY, -Vec3.UnitY };
        foreach (var r0 in dirs)
        {
            var axis = r0.Cross(Vec3.UnitZ);
            // When r0 is parallel to Z the cross product is zero and gives no axis. +Z needs no
            // turn and -Z is flipped by a half turn about X. Otherwise rotate about r0 x Z by the
            // angle between them.
            var r = axis.Length < 1e-9
                ? (r0.Z > 0 ? Transform3.Identity : Transform3.Rotation(Vec3.UnitX, System.Math.PI))
                : Transform3.Rotation(axis, System.Math.Acos(System.Math.Clamp(r0.Dot(Vec3.UnitZ), -1, 1)));
            for (int k = 0; k < 4; k++)
                yield return Transform3.Rotation(Vec3.UnitZ, k * System.Math.PI / 2) * r;
        }
    }
}
