using System;
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// FALLBACK <see cref="IMotionPlanner"/> for tests/dev without the native core. Converts sliced toolpaths into a
/// machine program (per-pose X,Y,Z,B,C + cumulative E), subdividing so every segment stays within
/// max_segment_length / max_segment_angle, flags limit violations, and plans simple travels (lift, move, descend).
/// </summary>
[Fallback("Motion")]
public sealed class FallbackMotionPlanner : IMotionPlanner
{
    private readonly IKinematics _kin;
    public FallbackMotionPlanner() : this(new FallbackKinematics()) { }
    public FallbackMotionPlanner(IKinematics kin) => _kin = kin;

    /// <summary>Per-layer end pose index, keyed by the planned result. The collision checker falls back to other
    /// derivations when a result has no entry.</summary>
    public static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MotionResult, int[]> LayerEnds = new();

    public MotionResult Plan(SlicedModel model, ConfigSet s, IProgressSink progress)
    {
        var M = _kin.Machine;
        // The floors keep the subdivision count finite for zero or negative settings.
        double maxMm = Math.Max(0.05, Cfg.F(s, "max_segment_length", 0.5));
        double maxDeg = Math.Max(0.1, Cfg.F(s, "max_segment_angle", 2.0));
        double vTravel = Cfg.F(s, "travel_speed", 150);
        double vB = Math.Min(M.B.VMax, Cfg.F(s, "b_axis_max_speed", 300));
        double vC = Math.Min(M.C.VMax, Cfg.F(s, "c_axis_max_speed", 90));
        // A non-positive travel_lift falls back to z_hop, with at least 0.2 mm.
        double lift = Cfg.F(s, "travel_lift", 2.0); if (lift <= 0) lift = Math.Max(0.2, Cfg.F(s, "z_hop", 0.4));
        double reLift = Math.Max(lift, Cfg.F(s, "travel_lift_reorient", 8.0));
        // vRetract is at least 1 so retract/vRetract stays finite.
        double retract = Cfg.F(s, "retract_length", 0.8), vRetract = Math.Max(1.0, Cfg.F(s, "retract_speed", 35));
        double dia = Cfg.F(s, "filament_diameter", 1.75);
        double filArea = Math.PI * dia * dia / 4;

        // 2% margin under each axis limit.
        var vmax = new[] { M.X.VMax, M.Y.VMax, M.Z.VMax, M.B.VMax, M.C.VMax }.Select(v => 0.98 * v).ToArray();
        var res = new MotionResult();
        var poses = res.Poses;
        double C = 0, E = 0, t = 0;
        (Vec3 p, Vec3 n)? cur = null; (double X, double Y, double Z, double B, double C) prev = default;
        int violations = 0;
        int layerIndex = 0;
        var layerEnds = new int[model.Layers.Count];
        int li = 0, total = model.Layers.Count;

        layerIndex = 0;
        foreach (var layer in model.Layers)
        {
            progress.Token.ThrowIfCancellationRequested();
            foreach (var path in layer.Paths)
            {
                if (path.Points.Count == 0) continue;
                var pts = path.Points.ToList();
                // Close the loop by revisiting the first point, but only for paths with three or
                // more points.
                if (path.Closed && pts.Count > 2) pts.Add(pts[0]);
                if (path.Role is PathRole.Travel or PathRole.WipeTower)
                {
                    // Travel-like paths visit every point, including the first, without extruding.
                    foreach (var pp in pts) Move(pp.P, pp.N.Normalized(), vTravel, false, 0, path.Role);
                    continue;
                }

                // travel to the path start first
                Travel(pts[0].P, pts[0].N.Normalized());
                // Track cross-section is a rectangle with rounded ends, (w - h(1 - π/4))·h,
                // divided by the filament area. For example, w 0.45, h 0.2 and 1.75 mm filament
                // give 0.0814 / 2.405 ≈ 0.034 mm of E per mm. A width below that rounding clamps
                // to zero flow.
                double ePerMm = Math.Max(0.0, (path.Width - path.Height * (1 - Math.PI / 4)) * path.Height * path.FlowFactor) / filArea;
                double feed = path.Speed > 0 ? path.Speed : 40.0;
                for (int i = 1; i < pts.Count; i++)
                    Move(pts[i].P, pts[i].N.Normalized(), feed, true, ePerMm, path.Role);
            }
            // A layer that adds no poses repeats the previous end index. Before any pose exists,
            // the index is -1.
            layerEnds[li++] = poses.Count - 1;
            // Poses planned after this layer are tagged with the next layer index.
            layerIndex = li;
            if ((li % 8) == 0) progress.Report("motion", li / (double)Math.Max(1, total));
        }

        // The final retract is tagged with the last layer.
        layerIndex = Math.Max(0, total - 1);
        // final retract at end
        if (cur is var lastP && lastP.HasValue)
            Move(lastP.Value.p + lastP.Value.n * 10.0, lastP.Value.n, vTravel, false, 0, PathRole.Travel, extraT: retract / vRetract, dE: -retract);

        // Only 50 violations are listed. The rest are summarised here.
        if (violations > res.Violations.Count) res.Violations.Add($"... {violations - res.Violations.Count} more pose violations");
        // record the layers -> poses mapping for the collision check
        LayerEnds.AddOrUpdate(res, layerEnds);
        progress.Report("motion", 1.0);
        return res;

        void Travel(Vec3 p, Vec3 n)
        {
            if (cur is var c && c.HasValue)
            {
                double d = (c.Value.p - p).Length;
                double cosAng = c.Value.n.Dot(n);
                // The angles are 0.01° and 1° in radians. A near-identical pose adds nothing.
                if (d < 1e-4 && cosAng > Math.Cos(0.00017453292519943296)) return;   // already at the start pose
                double h = cosAng > Math.Cos(0.017453292519943295) ? lift : reLift;   // higher lift when the head reorients
                // A move of more than 0.9 mm or more than 1° of reorientation lifts: retract while
                // rising, move above, then descend while unretracting. The dwell is
                // retract/vRetract, e.g. 0.8/35 ≈ 0.023 s.
                if (d > 0.9 || cosAng < Math.Cos(0.017453292519943295))   // >0.9 mm or more than ~1 deg of reorientation -> lift
                {
                    Move(c.Value.p + c.Value.n * h, c.Value.n, vTravel, false, 0, PathRole.Travel, extraT: retract / vRetract, dE: -retract);
                    Move(p + n * h, n, vTravel, false, 0, PathRole.Travel);
                    Move(p, n, vTravel, false, 0, PathRole.Travel, extraT: retract / vRetract, dE: retract);
                }
                else
                    Move(p, n, vTravel, false, 0, PathRole.Travel);
            }
            else
            {
                // start-up: lift, move above, descend
                Move(p + n * 10.0, n, vTravel, false, 0, PathRole.Travel);
                Move(p, n, vTravel, false, 0, PathRole.Travel);
            }
        }

        void Move(Vec3 p, Vec3 n, double v, bool ext, double ePerMm, PathRole role, double extraT = 0, double dE = 0)
        {
            if (cur is not {} c) { Add(p, n, v, ext, ePerMm, role, extraT, dE); return; }
            // The running C is passed in so subdivision and the inverse solve start from the last
            // solved C.
            var sub = SubdivideSafe((c.p, c.n), (p, n), maxMm, maxDeg, C);
            for (int k = 0; k < sub.Count; k++)
                Add(sub[k].Item1, sub[k].Item2, v, ext, ePerMm, role, extraT: k == 0 ? extraT : 0, dE: k == sub.Count - 1 ? dE : 0);
        }

        void Add(Vec3 p, Vec3 n, double v, bool ext, double ePerMm, PathRole role, double extraT, double dE)
        {
            (double X, double Y, double Z, double B, double C) q = _kin.Inverse(p, n, C);
            C = q.C;
            double d = cur is { } c ? (p - c.p).Length : 0;
            // time at the commanded feed rate, raised to what the per-axis speed limits allow
            double moveT = d / Math.Max(1e-3, v);
            // The first pose has no predecessor, so only feed time applies. After that, the
            // slowest axis sets the move time.
            if (poses.Count > 0)
            {
                double dB = Math.Abs(q.B - prev.B), dC = Math.Abs(q.C - prev.C);
                double tCspin = Math.Max(dB / vB, dC / vC);                                                  // B/C limits independent of distance
                double tJoint = Math.Max(Math.Max(Math.Abs(q.X - prev.X) / vmax[0], Math.Abs(q.Y - prev.Y) / vmax[1]),
                                 Math.Max(Math.Abs(q.Z - prev.Z) / vmax[2], Math.Max(dB / vmax[3], dC / vmax[4])));
                moveT = Math.Max(moveT, Math.Max(tCspin, tJoint));
            }
            t += moveT + extraT;
            E += (ext ? d * ePerMm : 0) + dE;
            poses.Add(new MachinePose(q.X, q.Y, q.Z, q.B, q.C, E, t, role, ext) { Layer = layerIndex });
            Validate(q);
            prev = q; cur = (p, n);
        }

        void Validate((double X, double Y, double Z, double B, double C) q)
        {
            string? bad = null;
            // Only the first failing axis is reported. PoseAllowed runs only when X, Y and Z are
            // in range.
            if (q.X < M.X.Min - 1e-6 || q.X > M.X.Max + 1e-6) bad = $"X {q.X:0.00} outside [{M.X.Min}, {M.X.Max}]";
            else if (q.Y < M.Y.Min - 1e-6 || q.Y > M.Y.Max + 1e-6) bad = $"Y {q.Y:0.00} outside [{M.Y.Min}, {M.Y.Max}]";
            else if (q.Z < M.Z.Min - 1e-6 || q.Z > M.Z.Max + 1e-6) bad = $"Z {q.Z:0.00} outside [{M.Z.Min}, {M.Z.Max}]";
            else { var (ok, why) = _kin.PoseAllowed(q.X, q.B); if (!ok) bad = why; }
            if (bad is null) return;
            violations++;
            // Validate runs after Add, so poses.Count - 1 is the pose just checked.
            if (res.Violations.Count < 50) res.Violations.Add($"pose {poses.Count - 1}: {bad}");
        }
    }

    private List<(Vec3, Vec3)> SubdivideSafe((Vec3, Vec3) a, (Vec3, Vec3) b, double maxMm, double maxDeg, double cBias)
    {
        if (_kin is FallbackKinematics fk) return fk.Subdivide(a, b, maxMm, maxDeg, cBias);
        double len = Vec3.Distance(a.Item1, b.Item1);
        // The clamp keeps rounding past ±1 from making Acos return NaN.
        double ang = Math.Acos(Math.Clamp(a.Item2.Dot(b.Item2), -1, 1)) * 180 / Math.PI;
        // linear subdivision for other kinematics
        int n = Math.Max(1, Math.Max((int)Math.Ceiling(len / maxMm), (int)Math.Ceiling(ang / maxDeg)));
        var list = new List<(Vec3, Vec3)>(n);
        for (int k = 1; k <= n; k++)
        {
            var t = k / (double)n;
            list.Add((Vec3.Lerp(a.Item1, b.Item1, t), (a.Item2 + (b.Item2 - a.Item2) * t).Normalized()));
        }
        return list;
    }
}

/// <summary>Head-intersection check by height-field sampling: do the sampled head points at each pose pass below the
/// printed surface at the same (x, y)? FALLBACK for the native collision checker.</summary>
[Fallback("Motion")]
public sealed class FallbackCollisionChecker : ICollisionChecker
{
    private readonly IKinematics _kin;
    public FallbackCollisionChecker() : this(new FallbackKinematics()) { }
    public FallbackCollisionChecker(IKinematics kin) => _kin = kin;

    private const double Cell = 0.5;   // height-field cell (mm) and sampling pitch along printed tracks
    private const double Tol = 0.5;    // mm: grazing / slightly penetrating passes inside Tol are ignored

    // sampled head points: (distance along the nozzle axis, radius, angle around it)
    private static readonly (double along, double radial, double angle)[] HeadPoints = BuildHead();

    public IReadOnlyList<string> Check(SlicedModel model, MotionResult motion, ConfigSet settings, IProgressSink progress)
    {
        var warnings = new List<string>();
        // Cleared first so an early return leaves no stale collision indices.
        motion.CollisionPoses.Clear();
        if (motion.Poses.Count == 0 || model.Layers.Count == 0) return warnings;

        // The planner table is used only if it matches the layer count. Otherwise pose Layer tags
        // are used, then LayerIndexer.
        var ends = FallbackMotionPlanner.LayerEnds.TryGetValue(motion, out var tbl) && tbl.Length == model.Layers.Count
            ? tbl
            : motion.Poses.Any(p => p.Layer >= 0) ? EndsFromPoseLayers(model, motion) : LayerIndexer.LayerEnds(model, motion, _kin);

        var body = BBox3.Empty;
        foreach (var layer in model.Layers)
            foreach (var path in layer.Paths)
                foreach (var pt in path.Points)
                    body = body.Include(pt.P);
        // 80 mm margin around the part. For example, a 100 mm span gives ceil(260 / 0.5) + 1 = 521
        // cells.
        double x0 = body.Min.X - 80, y0 = body.Min.Y - 80;
        int nx = (int)Math.Ceiling((body.Max.X + 80 - x0) / Cell) + 1, ny = (int)Math.Ceiling((body.Max.Y + 80 - y0) / Cell) + 1;
        var hf = new float[nx * ny];
        Array.Fill(hf, 0f);   // bed surface at z = 0 before anything is printed

        int flagged = 0, worstPose = -1;
        double worst = 0;
        // NaN means no pose has been checked yet.
        var prevTip = new Vec3(double.NaN, 0, 0); var prevN = Vec3.UnitZ;

        int from = 0;   // first pose of the layer being swept in
        for (int L = 0; L < model.Layers.Count; L++)
        {
            progress.Token.ThrowIfCancellationRequested();
            // check this layer's poses against the layers printed before it
            int check = Math.Min(ends[L], motion.Poses.Count - 1);
            for (int p = from; p <= check; p++)
            {
                var q = motion.Poses[p];
                var (tip, n) = _kin.Forward(q.X, q.Y, q.Z, q.B, q.C);
                // An extruding pose within 1 mm and about 2° of the last checked pose is skipped.
                // Travel poses are always checked. The distance is measured from the last checked
                // pose, not the last pose.
                if (q.Extruding && !double.IsNaN(prevTip.X) && (tip - prevTip).Length < 1.0 && n.Dot(prevN) > 0.9994)
                { /* close to the last checked extruding pose: skip */ }
                else
                {
                    prevTip = tip; prevN = n;
                    double pen = Penetration(tip, n, hf, x0, y0, nx, ny);
                    if (pen > Tol)
                    {
                        flagged++;
                        motion.CollisionPoses.Add(p);
                        if (pen > worst) { worst = pen; worstPose = p; }
                        if (warnings.Count < 20)
                        {
                            warnings.Add($"layer {L} pose {p} ({q.Role}{(q.Extruding ? ", extruding" : ", travel")}): head {pen:0.00} mm into printed material at part ({tip.X:0.0}, {tip.Y:0.0}, {tip.Z:0.0}), B {q.B:0.0} C {q.C:0.0}");
                        }
                    }
                }
            }

            // lift the just-printed layer L into the height field so the NEXT layer's poses are checked against it
            foreach (var path in model.Layers[L].Paths)
            {
                if (path.Role is PathRole.Travel or PathRole.WipeTower) continue;
                // Narrow tracks (width under 1 mm) mark only the centre cell.
                int rad = Math.Max(0, (int)Math.Floor(path.Width / 2 / Cell));   // sweep the track's width
                for (int i = 0; i < path.Points.Count; i++)
                {
                    var A = path.Points[i].P; var B = path.Points[(i + 1) % path.Points.Count].P;
                    // An open path's last point becomes a single sample instead of wrapping to the
                    // first.
                    if (i == path.Points.Count - 1 && !path.Closed) B = A;
                    int n = Math.Max(1, (int)Math.Ceiling((A - B).Length / Cell));
                    for (int k = 0; k <= n; k++)
                    {
                        var pt = Vec3.Lerp(A, B, k / (double)n);
                        int ci = (int)Math.Round((pt.X - x0) / Cell), ri = (int)Math.Round((pt.Y - y0) / Cell);
                        for (int dy = -rad; dy <= rad; dy++)
                        for (int dx = -rad; dx <= rad; dx++)
                        {
                            int cx = ci + dx, ry = ri + dy;
                            if (cx < 0 || ry < 0 || cx >= nx || ry >= ny) continue;
                            int cell = ry * nx + cx;
                            // Cells keep the highest Z seen, so the field is the top surface.
                            if (pt.Z > hf[cell]) hf[cell] = (float)pt.Z;
                        }
                    }
                }
            }
            // If a layer's end repeats the previous end, the next range is empty.
            from = check + 1;
        }

        if (flagged > 0)
            warnings.Insert(0, $"COLLISION: {flagged} checked poses put the head into printed material or the bed (worst {worst:0.00} mm at pose {worstPose}) - FALLBACK height-field check");
        return warnings;
    }

    /// <summary>How far (mm, +) the deepest head sample plunges below the printed surface at its (x, y); 0 if the
    /// head only touches/clears.</summary>
    private static double Penetration(Vec3 tip, Vec3 n, float[] hf, double x0, double y0, int nx, int ny)
    {
        // The helper axis is chosen away from n so the cross product cannot vanish. u and v span
        // the plane perpendicular to n.
        var u = Math.Abs(n.Z) < 0.9 ? Vec3.UnitZ.Cross(n).Normalized() : Vec3.UnitX.Cross(n).Normalized();
        var v = n.Cross(u);
        double pen = 0;
        foreach (var (along, radial, ang) in HeadPoints)
        {
            var s = tip + n * along + u * (radial * Math.Cos(ang)) + v * (radial * Math.Sin(ang));
            double h = 0;
            int cx = (int)Math.Round((s.X - x0) / Cell), ry = (int)Math.Round((s.Y - y0) / Cell);
            // Samples outside the grid see the bed at height 0.
            if (cx >= 0 && ry >= 0 && cx < nx && ry < ny) h = hf[ry * nx + cx];
            // the tip sample itself is capped at the tip height, so it never counts as penetration
            if (along == 0 && radial == 0) h = Math.Min(h, tip.Z);
            double d = h - s.Z;
            if (d > pen) pen = d;
        }
        return pen;
    }

    private static ValueTuple<double, double, double>[] BuildHead()
    {
        var l = new List<ValueTuple<double, double, double>>();
        // 11 rings × 16 points, plus 2 × 8 at the tip, plus 5 × 32 and 4 × 32 further out, give
        // 480 samples. The r = 0 ring repeats the tip point 8 times.
        foreach (var along in new[] { 0.0, 2, 5, 10, 15, 20, 25, 30, 40, 50, 60 })
            for (int i = 0; i < 16; i++) l.Add((along, 12.0, i * 2 * Math.PI / 16));
        foreach (var r in new[] { 0.0, 6 })
            for (int i = 0; i < 8; i++) l.Add((0.0, r, i * 2 * Math.PI / 8));
        foreach (var radial in new[] { 16.0, 22, 28, 34, 40 })
            for (int i = 0; i < 32; i++) l.Add((25.0, radial, i * 2 * Math.PI / 32));
        foreach (var along in new[] { 32.0, 40, 50, 60 })
            for (int i = 0; i < 32; i++) l.Add((along, 40.0, i * 2 * Math.PI / 32));
        return l.ToArray();
    }

    /// <summary>Per-layer end-pose derivation from MachinePose.Layer, used when no planner-recorded table exists.
    /// Assumes per-layer pose runs are contiguous; missing layers inherit the previous end.</summary>
    public static int[] EndsFromPoseLayers(SlicedModel model, MotionResult motion)
    {
        var ends = new int[model.Layers.Count];
        int prev = 0;
        for (int p = 0; p < motion.Poses.Count; p++)
        {
            int l = motion.Poses[p].Layer;
            // Each layer records the last pose carrying its tag. Out-of-range tags are ignored.
            if (l >= 0 && l < ends.Length) ends[l] = p;
        }
        for (int l = 0; l < ends.Length; l++)
        {
            // Forward fill keeps ends non-decreasing. Layers before any tagged pose stay at 0.
            if (ends[l] < prev) ends[l] = prev;
            prev = ends[l];
        }
        return ends;
    }
}
