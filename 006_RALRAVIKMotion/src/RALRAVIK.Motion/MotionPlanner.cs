/*
 * Turns a sliced model into a timed list of five-axis machine poses (X, Y, Z, B, C plus extruder
 * E), with per-pose bookkeeping and a trace of counts and notes. Plan calls PlanOnce, which walks
 * layers and paths through a Builder that appends raw poses for prints, travels, retractions,
 * wipes, tool and pause events and cancel-safe object blocks. The Builder's Save/Restore lets a
 * travel be redone on the other table branch, at an object's table angle, or rerouted at the safe
 * height. PlanOnce then retimes the raw poses against the axis limits, splits moves that would
 * excite the frame, and builds layer times and limit violations. When travel verification is on,
 * Plan checks travels against the part and bed, raises offending travels in a level dictionary the
 * Builder reads, and re-plans until nothing liftable is left or the round limit is reached.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Settings;

namespace RALRAVIK.Motion;

/// <summary>
/// Converts the sliced toolpath into machine poses (X, Y, Z, B, C, E) time-parameterised with
/// the printer's own M201/M203/M205 limits.
/// </summary>
public sealed class MotionPlanner : IMotionPlanner
{
    /// <summary>
    /// Optional machine model; PlanOnce hands it to MachineModels.Kinematics and Plan hands it to
    /// the CollisionChecker.
    /// </summary>
    private readonly MachineModel? _machine;

    public MotionPlanner(MachineModel? machine = null) => _machine = machine;

    /// <summary>
    /// Sums f over each pair of consecutive poses and books the result on the later pose's tool.
    /// The array has one slot per tool up to the highest tool number, and always at least one slot.
    /// Example: tools [0, 0, 1] with E [0, 2, 5] and f = c.E − a.E give acc[0] = 2 and acc[1] = 3.
    /// An empty or single-pose list gives all zeros.
    /// </summary>
    private static double[] PerTool(List<MachinePose> poses, Func<MachinePose, MachinePose, double> f)
    {
        var n = poses.Count == 0 ? 0 : poses.Max(p => p.Tool) + 1;
        var acc = new double[Math.Max(1, n)];
        for (var i = 1; i < poses.Count; i++) acc[poses[i].Tool] += f(poses[i - 1], poses[i]);
        return acc;
    }

    /// <summary>
    /// When false, PlanOnce skips every branch test: no swap before the first move, no flip to the
    /// other branch, and no vertical reroute after a travel.
    /// </summary>
    internal bool BranchSelect { get; init; } = true;

    /// <summary>
    /// For each nozzle tilt up to the index (degrees, either sign), how far the head reaches
    /// below the nozzle tip, plus 0.5 mm.
    /// </summary>
    internal static double[] HeadDropTable(HeadGeometry head)
    {
        var corners = new List<Vec3>();
        foreach (var prim in head.Primitives)
        {
            for (var f = 0; f < 8; f++)
            {
                // The three low bits of f choose min or max on each axis, so each box yields its 8
                // corners. They are taken relative to the nozzle tip.
                corners.Add(new Vec3((f & 1) != 0 ? prim.BoxMax.X : prim.BoxMin.X,
                    (f & 2) != 0 ? prim.BoxMax.Y : prim.BoxMin.Y,
                    (f & 4) != 0 ? prim.BoxMax.Z : prim.BoxMin.Z) - head.NozzleTip);
            }
        }

        // One entry for each whole degree from 0 to 180. SafeZ and ExitTip index it with the
        // ceiling of a tilt, clamped to this range.
        var table = new double[181];
        // Declared outside the degree loop, so each entry keeps the worst drop of every smaller
        // tilt as well. The table therefore never decreases: table[30] covers all tilts up to 30°,
        // on both signs.
        var drop = 0.0;
        for (var deg = 0; deg <= 180; deg++)
        {
            foreach (var sign in new[] { -1, 1 })
            {
                var a = sign * deg * (Math.PI / 180.0);
                var sin = Math.Sin(a);
                var cos = Math.Cos(a);
                // −sin·x + cos·z is the corner's height after tilting about Y by a; its negation
                // is how far the corner hangs below the tip. Since drop starts at 0, a head lying
                // wholly above the tip gives 0.5 in every entry. Example: a corner 10 mm to the
                // side and level with the tip hangs 10 mm below it at 90°.
                foreach (var c in corners) drop = Math.Max(drop, -(-sin * c.X + cos * c.Z));
            }
            table[deg] = drop + 0.5;
        }
        return table;
    }

    /// <summary>
    /// Runs one planning pass. If travel verification is on and the pass produced travels and
    /// poses, it then alternates collision checks with re-plans. The returned result carries a
    /// rebuilt trace with the verification figures.
    /// </summary>
    public MotionResult Plan(SlicedModel model, ConfigSet settings, IProgressSink progress)
    {
        var s0 = PlannerSettings.From(settings);
        // Lift level per travel number: 1 = 2 mm, 2 = travel_lift_reorient, 3 = safe height.
        var levels = new Dictionary<int, int>();
        Diag.Log($"plan: {model.Layers.Count} layers");
        // The out value is the first pass's travel count. It is kept for the final note; later
        // passes discard theirs.
        var first = PlanOnce(model, settings, progress, levels, out var travels);
        Diag.Log($"plan: first pass {first.Poses.Count} poses, {travels} travels");
        // Without verification, travels or poses, the first pass returns as is, carrying the trace
        // PlanOnce attached.
        if (!s0.TravelVerify || travels == 0 || first.Poses.Count == 0) return first;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A single checker serves every round. Each round, its Analyse call is limited by a
        // predicate to the poses flagged in check.
        var checker = new CollisionChecker(_machine, null, null, null);
        var rounds = 0;
        var unsafeTravels = 0;
        // Null on the first round: every travel is checked.
        HashSet<int>? recheck = null;
        while (true)
        {
            rounds++;
            // PlanOnce labels every travel with its number; the poses' travels only
            // change on a re-plan, so build the map inside the round.
            var trace0 = MotionTrace.Of(first);
            // From round 2 on, only the travels lifted in the previous round are scanned.
            var recheck0 = rounds == 1 ? null : recheck;
            var poseCount = first.Poses.Count;
            // Per-pose mask of what the checker analyses this round. It covers the scanned
            // travels' poses plus the print pose just before and just after each one.
            var check = new bool[poseCount];
            // sf and sl hold the first and last pose index of each scanned travel number. Poses
            // between them may belong to other travels, so the verdict loop below filters by
            // PoseTravel again.
            var sf = new Dictionary<int, int>();
            var sl = new Dictionary<int, int>();
            for (var p = 0; p < poseCount; p++)
            {
                var t = trace0.PoseTravel[p];
                // Poses with a negative travel number are print or non-travel poses and are
                // skipped here. Pose indices index both check and the report's clearance arrays.
                if (t < 0 || recheck0 is not null && !recheck0.Contains(t)) continue;
                check[p] = true;
                if (!sf.ContainsKey(t)) sf[t] = p;
                sl[t] = p;
            }

            // Include the scanned travel's neighboring print poses.
            foreach (var t in sf.Keys)
            {
                // The neighbouring print poses are analysed so their part clearance can cap the
                // limit each travel must keep.
                if (sf[t] > 0) check[sf[t] - 1] = true;
                if (sl[t] + 1 < poseCount) check[sl[t] + 1] = true;
            }

            Diag.Log($"verify round {rounds}: {check.Count(x => x)} poses to check");
            var report = checker.Analyse(first, settings, new StageAs(progress, "motion", rounds),
                p => check[p], s0.TravelVerifyClearance, null);
            Diag.Log($"verify round {rounds}: done, {report.PartViolations} part / {report.BedViolations} bed hits, " +
                $"{report.ElapsedMs:F0} ms");
            // Only the per-travel verdict below goes into the result, so the CollisionPoses list
            // is emptied after the analysis.
            first.CollisionPoses.Clear();

            var bad = new HashSet<int>();
            unsafeTravels = 0;
            string? badWhat = null;
            foreach (var t in sf.Keys)
            {
                var f = sf[t];
                var l = sl[t];
                // Smallest part clearance of the print poses on either side of the travel. A
                // travel at the very start or end of the pose list has no neighbour there, which
                // counts as infinity.
                var clear = Math.Min(f > 0 ? report.PartClearance[f - 1] : double.PositiveInfinity,
                    l + 1 < poseCount ? report.PartClearance[l + 1] : double.PositiveInfinity);
                // A travel need not keep more clearance than the print poses it joins.
                var limit = Math.Min(s0.TravelVerifyClearance, clear) - 1e-9;
                for (var p = f; p <= l; p++)
                {
                    // A pose fails if it is closer to the part than the limit or has negative bed
                    // clearance, that is, sits inside the bed. unsafeTravels counts failing poses,
                    // not travels.
                    if (trace0.PoseTravel[p] != t || report.PartClearance[p] >= limit && report.BedClearance[p] >= 0) continue;
                    bad.Add(t);
                    unsafeTravels++;
                    // Only the first failure is described. Bed clearance is negated so the message
                    // gives a positive depth into the bed.
                    badWhat ??= $"pose {p} travel {t}: " + (report.PartClearance[p] < limit
                        ? $"{report.Body(report.PartPrimitive[p]).Label} {report.PartClearance[p]:F3} mm from the printed part"
                        : $"{report.Body(report.BedPrimitive[p]).Label} {-report.BedClearance[p]:F3} mm into the bed");
                }
            }

            // Travels already at the safe height, and exit / flip / reroute / object-turn
            // travels, cannot be lifted any further.
            var exits = trace0.ExitTravels.Concat(trace0.FlipTravels)
                .Concat(trace0.RerouteTravels).Concat(trace0.ObjectTurnTravels).ToHashSet();
            // Travels already at level 3, and exit, flip, reroute or object-turn travels, drop out
            // of bad. Their poses still count in unsafeTravels and show up in the final violation.
            bad.RemoveWhere(t => levels.GetValueOrDefault(t, 0) >= 3 || exits.Contains(t));

            // The loop stops when nothing liftable remains or the configured round count is used
            // up. Any poses still failing become one violation line for the result.
            if (bad.Count == 0 || rounds >= s0.TravelVerifyRounds)
            {
                if (unsafeTravels > 0)
                {
                    first.Violations.Add($"travel: {unsafeTravels} travel poses closer than " +
                        $"{s0.TravelVerifyClearance:0.###} mm to the printed part (or into the bed) after " +
                        $"{rounds} verification rounds" + (badWhat != null ? " (first: " + badWhat + ")" : ""));
                }
                break;
            }
            // Lift the offending travels one level higher (straight to the safe height under
            // the fixed policy) and re-plan; only those travels are checked next round.
            progress.Report("motion", 0.97, $"travel check round {rounds}: {bad.Count} travels lifted higher");
            foreach (var t in bad)
                levels[t] = s0.TravelLiftPolicy == "fixed" ? 3 : Math.Min(3, levels.GetValueOrDefault(t, 0) + 1);
            recheck = bad;
            Diag.Log($"verify round {rounds}: re-plan, {bad.Count} travels lifted higher, " +
                $"{levels.Count(kv => kv.Value >= 3)} safe travels");
            // Re-plans the whole model with the new levels. The result replaces first, and its
            // travels are what the next round checks.
            first = PlanOnce(model, settings, progress, levels, out _);
            Diag.Log($"verify round {rounds}: re-planned, {first.Poses.Count} poses");
        }

        // Builds a trace from the final pass, then a copy in which SafeTravels and LiftedTravels
        // come from the level dictionary. The copy also adds round count, remaining unsafe poses
        // and verification time.
        var trace = MotionTrace.Of(first);
        var result = new MotionTrace
        {
            PoseLayer = trace.PoseLayer,
            PoseWidth = trace.PoseWidth,
            PoseHeight = trace.PoseHeight,
            PosePath = trace.PosePath,
            PoseTravel = trace.PoseTravel,
            PausePoses = trace.PausePoses,
            EventPoses = trace.EventPoses,
            FilamentByTool = trace.FilamentByTool,
            TimeByTool = trace.TimeByTool,
            ToolChangeTimeS = trace.ToolChangeTimeS,
            ColorChangeTimeS = trace.ColorChangeTimeS,
            PoseBlock = trace.PoseBlock,
            ResyncPoses = trace.ResyncPoses,
            CancelSafeExits = trace.CancelSafeExits,
            ExitTravels = trace.ExitTravels,
            ExitLiftMm = trace.ExitLiftMm,
            BranchFlips = trace.BranchFlips,
            FlipTravels = trace.FlipTravels,
            FlipTurnDeg = trace.FlipTurnDeg,
            BranchFailures = trace.BranchFailures,
            VerticalReroutes = trace.VerticalReroutes,
            RerouteTravels = trace.RerouteTravels,
            ObjectTurns = trace.ObjectTurns,
            ObjectTurnTravels = trace.ObjectTurnTravels,
            ObjectTurnDeg = trace.ObjectTurnDeg,
            ObjectCOffsets = trace.ObjectCOffsets,
            ObjectCTiltedPaths = trace.ObjectCTiltedPaths,
            LayerStart = trace.LayerStart,
            LayerTime = trace.LayerTime,
            LayerSlowdown = trace.LayerSlowdown,
            LayerDwell = trace.LayerDwell,
            UntimedS = trace.UntimedS,
            RetimedS = trace.RetimedS,
            RetimeIterations = trace.RetimeIterations,
            RetimeWorstRatio = trace.RetimeWorstRatio,
            TimeModel = trace.TimeModel,
            DetuneSplits = trace.DetuneSplits,
            F1 = trace.F1,
            Retractions = trace.Retractions,
            Travels = trace.Travels,
            PlanMs = trace.PlanMs,
            SafeTravels = levels.Count(kv => kv.Value >= 3),
            LiftedTravels = levels.Count(kv => kv.Value is > 0 and < 3),
            VerifyRounds = rounds,
            UnsafeTravelPoses = unsafeTravels,
            VerifyMs = sw.Elapsed.TotalMilliseconds,
        };
        result.Notes.AddRange(trace.Notes);
        // Adds a summary note only when at least one travel was lifted. It counts travels per
        // level.
        if (levels.Count > 0)
            result.Notes.Add($"travel check: {levels.Count(kv => kv.Value == 1)} travels lifted 2 mm, " +
                $"{levels.Count(kv => kv.Value == 2)} lifted travel_lift_reorient, " +
                $"{levels.Count(kv => kv.Value >= 3)} re-planned the safe way, of {travels} ({rounds} rounds, " +
                $"{sw.Elapsed.TotalSeconds:F1} s)");
        // Replaces the trace on the final pass with the enriched one.
        MotionTrace.Attach(first, result);
        return first;
    }

    /// <summary>
    /// One full planning pass. It builds raw poses with a Builder, applies cooling slow-down per
    /// layer, retimes, splits for detune, maps raw indices to final ones and attaches the trace.
    /// travelLevels is read by the Builder to choose each numbered travel's lift.
    /// </summary>
    private MotionResult PlanOnce(SlicedModel model, ConfigSet settings, IProgressSink progress,
        Dictionary<int, int> travelLevels, out int travels)
    {
        // Maps an angle into (−180, 180]. C#'s % keeps the sign, so 350 → −10 and −190 → 170.
        double Wrap180(double pu) { pu %= 360; if (pu > 180) pu -= 360; if (pu <= -180) pu += 360; return pu; }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var s = PlannerSettings.From(settings);
        var k = MachineModels.Kinematics(settings, _machine, s.VerticalEpsDeg);
        var m = k.Machine;
        // The Builder gets the caller's level dictionary itself, so travel levels set in Plan take
        // effect by travel number in this pass.
        var b = new Builder(k, s) { TravelLevels = travelLevels };
        // Drop table from the resolved head geometry; SafeZ and ExitTip read it.
        b.DropUpTo = HeadDropTable(HeadGeometry.Resolve(settings, null).Item1);
        travels = 0;
        var r = new MotionResult();
        var layerCount = model.Layers.Count;
        // −1 marks a layer that printed nothing. Otherwise this holds the raw index of the first
        // pose of the travel into the layer, or 0 for the first printed layer. After expansion it
        // is remapped to final indices.
        var layerStart = Enumerable.Repeat(-1, layerCount).ToArray();
        var layerSlow = Enumerable.Repeat(1.0, layerCount).ToArray();
        var layerDwell = new double[layerCount];
        var pending = new List<PathPoint>();
        var notes = new List<string>();
        var pause = new HashSet<int>(new Cfg(settings).IntList("pause_at_layers"));
        var fil = s.FilamentArea;
        // False until the first printed path has been reached through Builder.Start. Until then
        // there is no current pose to travel from.
        var achieved = false;
        var branchFail = new List<string>();
        var swapped = 0;
        var objC = s.ObjectCOffsets;
        // Per object with a C offset: paths printed with a tilted nozzle, and with a vertical one.
        var tiltedPaths = new Dictionary<int, int>();
        var verticalPaths = new Dictionary<int, int>();
        // Object blocks with exits at the safe height, only when the print holds at least two objects.
        var cancelSafe = s.CancelSafeExit && s.LabelObjects == "firmware" &&
            model.Layers.SelectMany(l => l.Paths)
                .Where(p => p.ObjectIndex >= 0 && p.Points.Count > 0 && p.Role is not (PathRole.Wipe or PathRole.Travel))
                .Select(p => p.ObjectIndex).Distinct().Take(2).Count() >= 2;
        // Object whose block is open, or −1 when no block is open.
        var activeObj = -1;

        // Nozzle tilt from vertical, in degrees.
        static double Tilt(PathPoint pt) => Math.Acos(Math.Clamp(pt.N.Z / Math.Max(1e-12, pt.N.Length), -1.0, 1.0)) * (180.0 / Math.PI);
        // Table angle wanted for an object. It is null when the offset list is empty or the path
        // has no object. Objects beyond the list use its first entry.
        double? ObjC(int obj)
        {
            if (objC.Length == 0 || obj < 0) return null;
            return obj < objC.Length ? objC[obj] : objC[0];
        }
        bool Vertical(ExtrusionPath p) => p.Points.All(pt => Tilt(pt) < s.VerticalEpsDeg);
        // Item5 of Inverse is the table angle C chosen for point p, starting from the hint c.
        double AngleAt(PathPoint p, double c) => k.Inverse(p.P, p.N, c).Item5;

        for (var li = 0; li < layerCount; li++)
        {
            progress.Token.ThrowIfCancellationRequested();
            // Progress is reported every 8th layer and spans 0 to 0.8 of the motion stage; the
            // rest is used by retiming and checks.
            if ((li & 7) == 0)
                progress.Report("motion", 0.8 * li / Math.Max(1, layerCount), $"layer {li + 1}/{layerCount}");
            var layer = model.Layers[li];
            b.Layer = li;
            // The first layer's speed limits apply to the first print layers of the finished part.
            var first = layer.Surface.Index == 0;
            // True only until the layer's first print path. That path alone gets the layer's
            // events, sets layerStart and may wipe and retract for the layer change.
            var allowWipe = true;
            pending.Clear();
            // Null means no slicer travel came before the path, so Travel decides retraction from
            // distance. Otherwise it is the OR of the preceding travels' retract flags.
            bool? retractNext = null;
            for (var pi = 0; pi < layer.Paths.Count; pi++)
            {
                var path = layer.Paths[pi];
                if (path.Points.Count == 0) continue;

                if (path.Role == PathRole.Travel)
                {
                    // Slicer travels become the via points of the next planned travel.
                    pending.AddRange(path.Points);
                    retractNext = (retractNext ?? false) || path.Retract;
                    continue;
                }

                var first0 = path.Points[0];
                List<LayerEvent>? events = null;
                // Events are attached only to the first print path of a layer. A layer listed in
                // pause_at_layers gets a pause event unless one is already there.
                if (allowWipe)
                {
                    events = new List<LayerEvent>(layer.EventsBefore);
                    if (pause.Contains(li) && !events.Any(e => e.Kind == LayerEventKind.Pause))
                        events.Add(new LayerEvent(first0.P.Z, LayerEventKind.Pause, 0, ""));
                }

                // Tool in effect after the layer's events; a path on another tool gets its
                // own tool change.
                var evTool = events?.LastOrDefault(e => e.Kind == LayerEventKind.ToolChange)?.Extruder;
                var tool = evTool ?? b.CurTool;
                // If the path's tool differs from the tool in effect, a tool change is appended at
                // the path's start height. This holds even on paths after the first, where events
                // was still null.
                if (path.Tool != tool)
                {
                    events ??= [];
                    events.Add(new LayerEvent(first0.P.Z, LayerEventKind.ToolChange, path.Tool, ""));
                }

                // An object block spans consecutive paths of one object; events or another
                // object end it.
                var obj = cancelSafe && path.Role != PathRole.Wipe ? path.ObjectIndex : -1;
                // The path continues the open block only if it is on the same object and brings no
                // events. Any event, another object or a wipe path closes the block.
                var inBlock = activeObj >= 0 && obj == activeObj && (events == null || events.Count == 0);
                if (activeObj >= 0 && !inBlock) { b.EndBlock(); activeObj = -1; }
                // A new block is only marked pending. Builder opens it once the travel reaches the
                // path, through SafeTravel and OverAndDown or directly in the first-path branch.
                if (obj >= 0 && !inBlock) b.PendingBlock = obj;

                // Objects with a C offset in the many-object table: their vertical-nozzle
                // paths print at that table angle.
                var target = path.Role == PathRole.Wipe ? null : ObjC(path.ObjectIndex);
                var vert = target.HasValue && Vertical(path);
                // Counts, per object with an offset, how many of its paths print with a vertical
                // and how many with a tilted nozzle, for the notes after the layer loop.
                if (target.HasValue) (vert ? verticalPaths : tiltedPaths)[path.ObjectIndex] = 1 + (vert ? verticalPaths : tiltedPaths).GetValueOrDefault(path.ObjectIndex);
                // Before the first move, C is set to the target angle nearest the current C.
                // Example: C = 370 and target 15 give round(355/360) = 1, so C becomes 375.
                if (!achieved && vert) b.C = target!.Value + 360.0 * Math.Round((b.C - target.Value) / 360.0, MidpointRounding.ToEven);
                if (!achieved)
                {
                    if (BranchSelect)
                    {
                        var why = b.PathBlocked(path, b.C);
                        if (why is not null)
                        {
                            // Before the first move the table may still start on the other
                            // (B, C) branch.
                            var other = AngleAt(first0, b.C) + 180;
                            var otherW = b.PathBlocked(path, other);
                            if (otherW is not null)
                            {
                                // When both branches are blocked, the failure is only recorded and
                                // the path is still printed on the current branch.
                                branchFail.Add($"layer {li} path {pi} ({path.Role}{ObjTag(path)}): neither nozzle branch keeps it inside the machine limits - {why}; other branch: {otherW}");
                            }
                            else
                            {
                                b.C = other;
                                swapped++;
                            }
                        }
                    }
                    b.CurTool = path.Tool;
                    // The first pose sits StartLift above the first point, along its normal. The
                    // Move below brings the nozzle down onto the path.
                    b.Start(new PathPoint(first0.P + first0.N * s.StartLift, first0.N));
                    layerStart[li] = 0;
                    if (events != null)
                    {
                        // The first path starts on its own tool: only the other events are held.
                        foreach (var ev in events.Where(e => e.Kind != LayerEventKind.ToolChange)) b.HoldEvent(ev);
                    }
                    if (b.PendingBlock >= 0) b.BeginBlock();
                    b.Move(first0, PathRole.Travel, false, s.TravelSpeed, 0, 0, 0);
                    achieved = true;
                }
                else
                {
                    // The layer starts at the first pose of the travel into it, which is also
                    // where SlowDown begins counting.
                    if (allowWipe) layerStart[li] = b.P.Count;
                    // A via point where the head already is, or where the path starts, adds nothing.
                    if (pending.Count > 0 && Vec3.Distance(pending[0].P, b.Cur.P) < 1e-6) pending.RemoveAt(0);
                    if (pending.Count > 0 && Vec3.Distance(pending[^1].P, first0.P) < 1e-6) pending.RemoveAt(pending.Count - 1);
                    var travelEvents = events is { Count: > 0 } ? events : null;
                    // A snapshot is taken only when a retry may follow: branch selection is on, or
                    // the path is vertical for an object angle.
                    var snap = BranchSelect || vert ? b.Save() : null;
                    // The layer-change flag is true only for the first path of a layer other than
                    // the first layer.
                    b.Travel(first0, pending, allowWipe && li > 0, retractNext, travelEvents);
                    // A vertical path of an object with an offset must start at the object's angle
                    // modulo 360. A residue above 1e-6° after wrapping triggers the redo.
                    if (vert && Math.Abs(Wrap180(b.C - target!.Value)) > 1e-6)
                    {
                        // The travel ended off the object's table angle: redo it with a turn
                        // to that angle at the safe height.
                        b.Restore(snap!);
                        b.FlipC = target.Value;
                        b.ObjectTurn = true;
                        // FlipC forces SafeTravel, and ObjectTurn makes OverAndDown count the
                        // travel as an object turn rather than a branch flip.
                        b.Travel(first0, pending, allowWipe && li > 0, retractNext, travelEvents);
                    }
                    // The branch test runs after the travel, on the C the travel ended with. A
                    // successful flip restores the snapshot, so any object-turn redo above is
                    // discarded with it.
                    if (snap is not null && BranchSelect)
                    {
                        // A path blocked on the current branch is tried on the other one,
                        // reached by a flip at the safe height.
                        var why = b.PathBlocked(path, b.C);
                        if (why is not null)
                        {
                            var other = b.C + 180;
                            var otherW = b.PathBlocked(path, other);
                            if (otherW is not null)
                            {
                                branchFail.Add($"layer {li} path {pi} ({path.Role}{ObjTag(path)}): neither nozzle branch keeps it inside the machine limits - {why}; other branch: {otherW}");
                            }
                            else
                            {
                                b.Restore(snap);
                                b.FlipC = other;
                                b.Travel(first0, pending, allowWipe && li > 0, retractNext, travelEvents);
                                var still = b.PathBlocked(path, b.C);
                                // A flip that still leaves the path blocked is recorded as a
                                // failure. The path is printed anyway.
                                if (still is not null) branchFail.Add($"layer {li} path {pi} ({path.Role}{ObjTag(path)}): branch flip did not reach an allowed branch - {still}");
                            }
                        }
                    }
                    // Scans every pose added since the snapshot, which covers the travel and any
                    // flip, for pose_allowed or Y / Z limit failures.
                    if (snap is not null && BranchSelect && b.PosesBlocked(snap.NP) is not null)
                    {
                        // Travel poses outside the limits: re-plan the travel the vertical way
                        // at the safe height, unless it already flipped or turned.
                        var ti = b.TravelIndexAt(snap.NP);
                        if (ti != null)
                        {
                            var c0 = b.C;
                            // Only a plain travel is rerouted: one that added no flip and no
                            // object turn since the snapshot.
                            if (b.FlipTravelIds.Count == snap.NFlip && b.ObjectTurnTravelIds.Count == snap.NObjectTurn)
                            {
                                b.Restore(snap);
                                // FlipC set to the current C keeps the branch. RerouteOnly makes
                                // OverAndDown count it as a reroute and cross with a vertical
                                // nozzle at the safe height.
                                b.FlipC = c0;
                                b.RerouteOnly = true;
                                b.Travel(first0, pending, allowWipe && li > 0, retractNext, travelEvents);
                            }
                        }
                    }
                }
                pending.Clear();
                retractNext = null;
                allowWipe = false;
                if (obj >= 0 && !inBlock) activeObj = obj;

                b.ActivePath = pi;
                b.CurObject = path.ObjectIndex;
                var isWipe = path.Role == PathRole.Wipe;
                // A path's own speed wins when positive; otherwise the role's configured speed
                // applies.
                var pathV = path.Speed > 0 ? path.Speed : s.RoleSpeed(path.Role);
                // Cross-section of a bead as a rectangle with rounded sides: (w − h·(1 − π/4))·h,
                // times the flow factor. Example: w = 0.45 and h = 0.2 give (0.45 − 0.0429)·0.2 ≈
                // 0.0814 mm². It is clamped at zero for very narrow beads.
                var area = Math.Max(0.0, (path.Width - path.Height * (1 - Math.PI / 4)) * path.Height) * path.FlowFactor;
                if (!isWipe)
                {
                    if (first) pathV = s.FirstLayerSpeed(pathV);
                    // The single volumetric cap, applied to the whole path.
                    if (s.MaxVolumetricSpeed > 0 && area > 0) pathV = Math.Min(pathV, s.MaxVolumetricSpeed / area);
                }
                // The negated test also catches NaN speeds, not just zero or negative ones.
                if (!(pathV > 0))
                {
                    notes.Add($"layer {li}: path with non-positive speed, {s.PerimeterSpeed} mm/s used");
                    pathV = s.PerimeterSpeed;
                }
                // Filament length per mm of path.
                var eRate = isWipe ? 0.0 : area * s.ExtrusionMultiplier / fil;
                // The note is skipped when per-point widths can still give the path its extrusion.
                if (!isWipe && area <= 0 && (path.PointWidths?.Count ?? 0) != path.Points.Count)
                    notes.Add($"layer {li}: {path.Role} path with width {path.Width} / height {path.Height}: no extrusion");
                // Trail collects the points of the path being printed. A retraction after the path
                // walks back along it for the wipe.
                b.Trail.Clear();
                b.Trail.Add(first0);
                var np = path.Points.Count;
                // Per-point widths are used only when there is exactly one per point, and never
                // for wipes.
                var pw = path.PointWidths is { Count: var ws } && ws == np && !isWipe ? path.PointWidths : null;
                // A closed path takes one extra segment back to point 0 through i % np.
                for (var i = 1; i <= (path.Closed ? np : np - 1); i++)
                {
                    var to = path.Points[i % np];
                    if (pw is null)
                    {
                        b.Move(to, path.Role, !isWipe && eRate > 0, pathV, eRate, path.Width, path.Height);
                    }
                    else
                    {
                        // Per-point widths: each segment takes the mean width of its ends, with
                        // its own flow cap and extrusion.
                        var w1 = 0.5 * (pw[i - 1] + pw[i % np]);
                        // Same bead formula as the path area, but on the segment's mean width.
                        // Each segment thus gets its own extrusion rate and volumetric cap.
                        var area1 = Math.Max(0.0, (w1 - path.Height * (1 - Math.PI / 4)) * path.Height) * path.FlowFactor;
                        var v1 = s.MaxVolumetricSpeed > 0 && area1 > 0 ? Math.Min(pathV, s.MaxVolumetricSpeed / area1) : pathV;
                        var e1 = area1 * s.ExtrusionMultiplier / fil;
                        b.Move(to, path.Role, e1 > 0, v1, e1, w1, path.Height);
                    }
                    b.Trail.Add(to);
                }
            }
            // A block still open at the layer's end is closed, so blocks never span layers.
            if (activeObj >= 0) { b.EndBlock(); activeObj = -1; }

            // Slow the layer's extrusion down to the slow-down layer time; what is still short
            // of the minimum layer time becomes a dwell before the next layer.
            if (layerStart[li] >= 0 && s.Cooling)
            {
                // Stretches the layer's poses in place from its first travel pose on. It returns
                // the factor used and the layer time that results.
                var (stretch, time) = SlowDown(b.P, layerStart[li], s);
                layerSlow[li] = stretch;
                // Time still short of the minimum layer time becomes a dwell, taken at the next
                // travel. The last layer gets none.
                if (s.MinLayerTime > 0 && time < s.MinLayerTime && li + 1 < layerCount)
                {
                    b.PendingDwell = s.MinLayerTime - time;
                    layerDwell[li] = b.PendingDwell;
                }
            }
        }

        // Nothing was printed: the result has no poses, and its trace holds only the layer starts
        // (all −1).
        if (!achieved)
        {
            MotionTrace.Attach(r, new MotionTrace { LayerStart = layerStart });
            return r;
        }

        // Closes any pending object exit and parks the head above the print.
        b.EndPark();

        if (b.FlipCount + swapped > 0)
            notes.Add($"nozzle branch: {b.FlipCount + swapped} paths printed on the other (B, C) / (-B, C + 180) " +
                $"branch to stay inside pose_allowed ({b.FlipCount} flips at the safe height, table turned " +
                $"{b.FlipTurnDeg:F0} deg in all)");

        if (objC.Length > 0)
        {
            var keys = verticalPaths.Keys.Concat(tiltedPaths.Keys).Distinct().OrderBy(o => o).ToList();
            notes.Add($"object table angles (object_c_offset): {string.Join(", ", keys.Select(o => $"object {o} C {ObjC(o):0.###}"))}; " +
                $"{b.ObjectTurnCount} table turns at the safe height ({b.ObjectTurnDeg:F0} deg)");
            foreach (var (o, tiltedCount) in tiltedPaths.OrderBy(kv => kv.Key))
                notes.Add($"object {o}: object_c_offset {ObjC(o)!.Value:0.###} requested, but {tiltedCount} of its paths have a tilted nozzle " +
                    "(non-planar layers): C follows their geometry there" +
                    (verticalPaths.TryGetValue(o, out var verticalCount) ? $", held on its {verticalCount} vertical-nozzle paths" : ""));
        }

        if (b.RerouteCount > 0) notes.Add($"pose_allowed: {b.RerouteCount} travels re-planned the vertical way at the safe height (their planned poses left the limits)");
        if (b.CancelSafeExits > 0) notes.Add($"cancel-safe object labels: {b.CancelSafeExits} block exits, {b.ExitLiftMm:F0} mm of Z lift (cancel_safe_exit = 0 turns them off)");
        progress.Report("motion", 0.85, "retime to M201");
        Diag.Log($"planonce: {b.P.Count} raw poses, retime");
        var raw = b.P;
        var n = raw.Count;
        // Flat pose vector, five entries per pose in X Y Z B C order, as the retimers take it.
        var q = new double[n * 5];
        var times = new double[n];
        var locked = new bool[n];
        double run = 0;
        for (var i = 0; i < n; i++)
        {
            var x = raw[i];
            q[i * 5] = x.X;
            q[i * 5 + 1] = x.Y;
            q[i * 5 + 2] = x.Z;
            q[i * 5 + 3] = x.B;
            q[i * 5 + 4] = x.C;
            // Cumulative untimed schedule. Pose 0 is at t = 0, and each later pose adds the Dt the
            // Builder gave it.
            run += i == 0 ? 0 : x.Dt;
            times[i] = run;
            locked[i] = x.Locked;
        }

        var untimed = times[^1];
        // Axis order: X Y Z B C.
        var vmax = new[] { m.X.VMax, m.Y.VMax, m.Z.VMax, m.B.VMax, m.C.VMax };
        var amax = new[] { m.X.AMax, m.Y.AMax, m.Z.AMax, m.B.AMax, m.C.AMax };
        // Without retiming, the Builder's times stand. "junction" uses the pass-limited retimer
        // with locked poses; any other method uses the lookahead scheduler with per-axis speed,
        // acceleration and jerk.
        var res = !s.Retime ? new MotionLimits.RetimeResult(times, 0, 0)
            : s.RetimeMethod == "junction" ? RetimeLocked(q, times, amax, s.AccelMargin, locked, s)
            : LookaheadSchedule(q, raw, locked, vmax, amax, s.Jerk, s.AccelMargin);
        var t = res.T;
        // Number of equal pieces each move is cut into to keep off the frame's resonance. With
        // detune off, every move stays one piece.
        int[] piece = s.Detune ? MotionLimits.DetunePieces(t, m.FrameModeHz,
            s.DetuneLow, s.DetuneHigh, s.DetuneMargin) : Enumerable.Repeat(1, n).ToArray();
        // Locked poses are stationary holds: retractions, dwells and events. They are never split.
        for (var i = 1; i < n; i++)
            if (locked[i]) piece[i] = 1;
        progress.Report("motion", 0.92, "vertex-rate detune");
        Diag.Log($"planonce: retimed in {res.Iterations} passes (worst {res.WorstRatio:F3}), detune");
        // Events reference poses by raw index until the expansion shifts them.
        var detuneSplits = 0;
        // Capacity leaves an eighth extra room for detune splits.
        var poseLayer = new List<int>(n + n / 8);
        var poseWidth = new List<float>(n + n / 8);
        var poseHeight = new List<float>(n + n / 8);
        var posePath = new List<int>(n + n / 8);
        var poseTravel = new List<int>(n + n / 8);
        var poseBlock = cancelSafe ? new List<int>(n + n / 8) : null;
        var resyncPoses = new List<int>();
        // Final index of each raw pose after the expansion. Event, pause and layer indices are
        // remapped through it.
        var newIdx = new int[n];
        for (var i = 0; i < n; i++)
        {
            var p = raw[i];
            // Records the index the next added pose will get. For a split move that is its first
            // piece, not the raw pose itself.
            if (p.Resync) resyncPoses.Add(r.Poses.Count);
            // Moves that would excite the frame's resonance are split into equal pieces.
            if (i > 0 && piece[i] > 1)
            {
                detuneSplits++;
                var a = raw[i - 1];
                var t0 = t[i - 1];
                var dt = t[i] - t[i - 1];
                // A move cut into pi pieces gets pi − 1 interpolated poses at j/pi, followed by
                // the raw pose itself. Example: pi = 3 adds poses at 1/3 and 2/3 of the way, in
                // both position and time.
                for (int pi = piece[i], j = 1; j < pi; j++)
                {
                    var f = (double)j / pi;
                    r.Poses.Add(new MachinePose(a.X + (p.X - a.X) * f, a.Y + (p.Y - a.Y) * f, a.Z + (p.Z - a.Z) * f,
                        a.B + (p.B - a.B) * f, a.C + (p.C - a.C) * f, a.E + (p.E - a.E) * f, t0 + dt * f, p.Role, p.Extruding)
                    { Layer = p.Layer, Width = p.W, Height = p.H, Tool = p.Tool, ObjectIndex = p.Obj });
                    poseLayer.Add(p.Layer); poseWidth.Add((float)p.W); poseHeight.Add((float)p.H); posePath.Add(p.Path); poseTravel.Add(p.Travel);
                    poseBlock?.Add(p.Blk);
                }
            }
            r.Poses.Add(new MachinePose(p.X, p.Y, p.Z, p.B, p.C, p.E, t[i], p.Role, p.Extruding)
            { Layer = p.Layer, Width = p.W, Height = p.H, Tool = p.Tool, ObjectIndex = p.Obj });
            poseLayer.Add(p.Layer); poseWidth.Add((float)p.W); poseHeight.Add((float)p.H); posePath.Add(p.Path); poseTravel.Add(p.Travel);
            poseBlock?.Add(p.Blk);
            newIdx[i] = r.Poses.Count - 1;
        }

        var newLayerStart = new int[layerCount];
        var layerTime = new double[layerCount];
        for (var li = 0; li < layerCount; li++)
        {
            var ls = layerStart[li];
            // A layer starts right after the final index of the raw pose before it, so split
            // pieces of its first move belong to it. Example: with raw pose 119 mapped to 140, a
            // layer starting at raw 120 starts at 141.
            newLayerStart[li] = ls < 0 ? -1 : ls == 0 ? 0 : newIdx[ls - 1] + 1;
        }

        var firstPose = Enumerable.Repeat(-1, layerCount).ToArray();
        var lastPose = Enumerable.Repeat(-1, layerCount).ToArray();
        for (var i = 0; i < r.Poses.Count; i++)
        {
            var layer = poseLayer[i];
            if (layer < 0 || layer >= layerCount || !r.Poses[i].Extruding) continue;
            // A layer's timing starts one pose before its first extruding pose, where that move
            // begins.
            if (firstPose[layer] < 0) firstPose[layer] = Math.Max(0, i - 1);
            lastPose[layer] = i;
        }

        for (var li = 0; li < layerCount; li++)
        {
            if (firstPose[li] < 0) continue;
            var end = -1;
            for (var j = li + 1; j < layerCount; j++)
                if (firstPose[j] >= 0) { end = firstPose[j]; break; }
            // Layer time runs to the start of the next layer that extrudes, or to the layer's own
            // last extruding pose when no such layer follows.
            layerTime[li] = r.Poses[end >= 0 ? end : lastPose[li]].T - r.Poses[firstPose[li]].T;
        }

        progress.Report("motion", 0.96, "pose_allowed / limits");
        r.Violations.AddRange(branchFail);
        // Branch failures come first, then the per-pose limit runs found by Violations.
        Violations(r, k, poseLayer);
        var trace = new MotionTrace
        {
            PoseLayer = poseLayer.ToArray(),
            PoseWidth = poseWidth.ToArray(),
            PoseHeight = poseHeight.ToArray(),
            PosePath = posePath.ToArray(),
            PoseTravel = poseTravel.ToArray(),
            LayerStart = newLayerStart,
            PausePoses = b.PausePoints.Select(pp => (newIdx[pp.Pose], pp.Layer)).ToArray(),
            EventPoses = b.EventPoints.Select(ep => new PlannedEvent(newIdx[ep.Pose], ep.Layer, ep.Event, ep.FromExtruder)).ToArray(),
            FilamentByTool = PerTool(r.Poses, (a, c) => c.E - a.E),
            TimeByTool = PerTool(r.Poses, (a, c) => c.T - a.T),
            ToolChangeTimeS = b.EventPoints.Where(e => e.Item3.Kind == LayerEventKind.ToolChange).Sum(e => raw[e.Item1].Dt),
            ColorChangeTimeS = b.EventPoints.Where(e => e.Item3.Kind == LayerEventKind.FilamentChange).Sum(e => raw[e.Item1].Dt),
            LayerTime = layerTime,
            LayerSlowdown = layerSlow,
            LayerDwell = layerDwell,
            UntimedS = untimed,
            RetimedS = t[^1],
            RetimeIterations = res.Iterations,
            RetimeWorstRatio = res.WorstRatio,
            TimeModel = s.Retime ? s.RetimeMethod : "none",
            DetuneSplits = detuneSplits,
            F1 = m.FrameModeHz,
            Retractions = b.Retractions,
            Travels = b.Travels,
            PlanMs = sw.Elapsed.TotalMilliseconds,
            SafeTravels = b.SafeTravelCount,
            PoseBlock = poseBlock?.ToArray() ?? [],
            ResyncPoses = resyncPoses.ToArray(),
            CancelSafeExits = b.CancelSafeExits,
            ExitTravels = b.ExitTravelIds.ToArray(),
            ExitLiftMm = b.ExitLiftMm,
            BranchFlips = b.FlipCount + swapped,
            FlipTravels = b.FlipTravelIds.ToArray(),
            FlipTurnDeg = b.FlipTurnDeg,
            BranchFailures = branchFail.Count,
            VerticalReroutes = b.RerouteCount,
            RerouteTravels = b.RerouteTravelIds.ToArray(),
            ObjectTurns = b.ObjectTurnCount,
            ObjectTurnTravels = b.ObjectTurnTravelIds.ToArray(),
            ObjectTurnDeg = b.ObjectTurnDeg,
            ObjectCOffsets = objC,
            ObjectCTiltedPaths = tiltedPaths.Values.Sum(),
        };
        // Duplicate notes are dropped, and at most 50 are kept.
        trace.Notes.AddRange(notes.Distinct().Take(50));
        MotionTrace.Attach(r, trace);
        travels = b.Travels;
        progress.Report("motion", 1.0, $"{r.Poses.Count} poses, {t[^1]:F1} s");
        return r;
    }

    internal static string ObjTag(ExtrusionPath p) => p.ObjectIndex < 0 ? "" : $", object {p.ObjectIndex}";

    /// <summary>
    /// Passes null instead of the mask when no pose is locked.
    /// </summary>
    private static MotionLimits.RetimeResult RetimeLocked(double[] axes, double[] t, double[] amax, double margin,
        bool[] locked, PlannerSettings s) =>
        MotionLimits.Retime(axes, t, amax, margin, locked.Any(x => x) ? locked : null, s.RetimeMaxPasses);

    internal static MotionLimits.RetimeResult RetimeCore(double[] axes, double[] t, double[] amax, double margin,
        bool[] locked, int maxPasses) => MotionLimits.Retime(axes, t, amax, margin, locked, maxPasses);

    /// <summary>
    /// Lookahead returns one duration per pose. Running sums of them give the new times; index 0
    /// stays at 0. Iteration count and worst ratio are reported as 0 for this method.
    /// </summary>
    private static MotionLimits.RetimeResult LookaheadSchedule(double[] q, List<Raw> raw, bool[] locked,
        double[] vmax, double[] amax, double[] jerk, double margin)
    {
        var n = raw.Count;
        var dt = new double[n];
        for (var i = 1; i < n; i++) dt[i] = raw[i].Dt;
        var v = MotionLimits.Lookahead(q, dt, locked, vmax, amax, jerk, margin);
        var t = new double[n];
        for (var i = 1; i < n; i++) t[i] = t[i - 1] + v[i];
        return new MotionLimits.RetimeResult(t, 0, 0);
    }

    /// <summary>
    /// Stretches the layer's extrusion moves so the layer takes at least the slow-down layer
    /// time, never below the minimum print speed. Returns the stretch factor and the layer
    /// time that results.
    /// </summary>
    private static (double Stretch, double Time) SlowDown(List<Raw> p, int from, PlannerSettings s)
    {
        // Slow-down tests the whole layer (perimeters after the infill, travels between).
        var i0 = Math.Max(1, from);
        var other = 0.0;
        var extrT = 0.0;
        for (var i = i0; i < p.Count; i++)
        {
            if (p[i].Dwell) continue;
            if (p[i].Extruding) extrT += p[i].Dt; else other += p[i].Dt;
        }

        var t0 = other + extrT;
        var target = s.SlowDownLayerTime;
        // No target, a layer already long enough, or nothing extruded leaves the layer unchanged.
        if (!(target > 0) || t0 >= target || extrT <= 0) return (1.0, t0);

        // Each extrusion move stretches by l, capped where it would fall below the minimum
        // print speed.
        var vMin = Math.Max(0.001, s.MinPrintSpeed);
        // Layer time when every extrusion move is scaled by l. A move is never shortened and never
        // slowed below vMin. Example: Dt 0.1 s over 5 mm with vMin 10 mm/s caps at 0.5 s, so l = 3
        // gives 0.3 s and l = 8 gives 0.5 s.
        double Time(double l)
        {
            var total = other;
            for (var i = i0; i < p.Count; i++)
            {
                if (!p[i].Extruding) continue;
                var d = p[i].Dt;
                total += Math.Min(d * l, Math.Max(d, p[i].Dist / vMin));
            }

            return total;
        }

        // hi doubles until it reaches the target or passes 1e4. If the vMin caps keep the target
        // out of reach, hi stays at that bound and the bisection below does not run.
        double lo = 1.0, hi = 2.0;
        while (Time(hi) < target && hi < 1e4) hi *= 2;
        // Bisection keeps Time(hi) ≥ target. After 60 halvings hi is the smallest tested factor
        // that still meets the target.
        for (var k = 0; k < 60 && Time(hi) >= target; k++)
        {
            var mid = 0.5 * (lo + hi);
            if (Time(mid) < target) lo = mid; else hi = mid;
        }

        // The upper bound hi is applied, so the stretched layer takes at least the target time
        // when that is reachable.
        for (var i = i0; i < p.Count; i++)
        {
            if (!p[i].Extruding) continue;
            var raw = p[i];
            raw.Dt = Math.Min(raw.Dt * hi, Math.Max(raw.Dt, raw.Dist / vMin));
            p[i] = raw;
        }

        // Dt already holds the stretched values, so Time(1.0) is now the layer's new length.
        return (hi, Time(1.0));
    }

    /// <summary>
    /// Every pose must pass pose_allowed and the Y / Z travel limits. Consecutive poses failing
    /// the same way are reported as one run, with the reason of its worst pose.
    /// </summary>
    internal static void Violations(MotionResult r, Kinematics k, List<int> poseLayer)
    {
        var m = k.Machine;
        var runStart = -1;
        var runKind = 0;
        var runWhy = "";
        // Writes the open run as one violation, stamped with the layer and time of its first pose.
        void Flush(int end)
        {
            if (runStart < 0) return;
            var span = runStart == end ? $"pose {runStart}" : $"poses {runStart}-{end}";
            r.Violations.Add($"{span} (layer {poseLayer[runStart]}, t {r.Poses[runStart].T:F2} s): {runWhy}");
            runStart = -1;
        }

        var worst = 0.0;
        var total = 0;
        for (var i = 0; i < r.Poses.Count; i++)
        {
            var p = r.Poses[i];
            var (ok, why) = k.PoseAllowed(p.X, p.B);
            var kind = 0;
            double over = 0;
            if (!ok)
            {
                // The run kind is read from the words of pose_allowed's reason: outside, above,
                // head vs, or any other reason. For these kinds the size of |X| ranks how bad a
                // pose is.
                kind = why!.Contains("outside") ? 1 : why.Contains("above") ? 2 : why.Contains("head vs") ? 3 : 4;
                over = Math.Abs(p.X);
            }
            else if (p.Y < m.Y.Min || p.Y > m.Y.Max)
            {
                kind = 5;
                why = $"Y {p.Y:F3} outside {m.Y.Min:0.###}..{m.Y.Max:0.###}";
                over = Math.Abs(p.Y);
            }
            else if (p.Z < m.Z.Min || p.Z > m.Z.Max)
            {
                kind = 6;
                why = $"Z {p.Z:F3} outside {m.Z.Min:0.###}..{m.Z.Max:0.###}";
                over = Math.Abs(p.Z);
            }

            // A run ends when the kind changes or a pose passes. Consecutive failures of one kind
            // stay in a single run.
            if (kind != runKind || kind == 0) Flush(i - 1);
            if (kind != 0)
            {
                total++;
                if (runStart < 0)
                {
                    runStart = i;
                    runKind = kind;
                    runWhy = why!;
                    worst = over;
                }
                else if (over > worst)
                {
                    worst = over;
                    runWhy = why!;
                }
            }

            runKind = kind;
        }

        Flush(r.Poses.Count - 1);
        if (total > 0)
            r.Violations.Insert(0, $"{total} of {r.Poses.Count} poses violate pose_allowed or the travel limits");
    }

    /// <summary>Builds the raw pose list: moves, retractions, travels, events and object blocks.</summary>
    private sealed class Builder
    {
        public readonly Kinematics K;
        public readonly PlannerSettings S;
        public readonly MachineModel M;
        /// <summary>
        /// Nozzle tip position and direction in part coordinates where the last Move or LiftZ left
        /// the head.
        /// </summary>
        public PathPoint Cur;
        /// <summary>
        /// Table angle used as the hint for every Inverse call, so each pose follows on from the
        /// last one in C. Save/Restore and branch flips reset it.
        /// </summary>
        public double C;
        /// <summary>
        /// Cumulative extruder position. Retractions lower it, unretractions and extrusion raise
        /// it.
        /// </summary>
        public double E;
        public bool Retracted;
        public int Retractions;
        public int Travels;
        /// <summary>
        /// Minimum-layer-time dwell, waiting to be spent at the next travel.
        /// </summary>
        public double PendingDwell;
        public int CurTool;
        /// <summary>
        /// Length to push back after a tool change. Unretract uses it instead of the normal
        /// restart.
        /// </summary>
        private double _pendingToolUnretract;
        public int SafeTravelCount;
        public int LiftedTravelCount;
        public double BlockStartTilt;
        public double ExitTilt;
        public bool ExitPending;
        public int CancelSafeExits;
        public double ExitLiftMm;
        private bool _resyncNext;
        public double? FlipC;
        public bool RerouteOnly;
        public bool ObjectTurn;
        public int FlipCount;
        public int RerouteCount;
        public int ObjectTurnCount;
        public double ObjectTurnDeg;
        public double FlipTurnDeg;
        /// <summary>
        /// Raw poses in order. Each Dt is the time from the pose before it.
        /// </summary>
        public readonly List<Raw> P = new();
        public int Layer = -1;
        public int ActivePath = -1;
        public List<PathPoint> Trail = new();
        public int CurTravel = -1;
        public int CurObject = -1;
        /// <summary>
        /// How far each parked tool was retracted when it was swapped out. It is restored when that
        /// tool comes back.
        /// </summary>
        public readonly Dictionary<int, double> ToolRetracted = new();
        public readonly List<(int Pose, int Layer, LayerEvent Event, int FromExtruder)> EventPoints = new();
        /// <summary>
        /// Travel number to lift level: 1 = 2 mm, 2 = travel_lift_reorient, 3 or more = safe-height
        /// travel.
        /// </summary>
        public Dictionary<int, int> TravelLevels = new();
        /// <summary>
        /// Highest Z of any extruding pose so far. Negative infinity until the first extrusion, in
        /// which case safe heights fall back to a given Z.
        /// </summary>
        public double MaxPrintedZ = double.NegativeInfinity;
        public double[] DropUpTo = new double[181];
        public int CurBlock = -1;
        /// <summary>
        /// Object index of a block to open at the next travel, or −1. While set, Travel retracts
        /// and goes through SafeTravel.
        /// </summary>
        public int PendingBlock = -1;
        public readonly List<int> ExitTravelIds = new();
        public readonly List<int> RerouteTravelIds = new();
        public readonly List<int> ObjectTurnTravelIds = new();
        public readonly List<int> FlipTravelIds = new();
        /// <summary>
        /// Scratch buffers reused for subdivision in Move and PathBlocked.
        /// </summary>
        private readonly List<PathPoint> _sub = new();
        private readonly List<PathPoint> _chk = new();
        /// <summary>
        /// Axis speed limits scaled by the margin, in X Y Z B C order, used by AxisTime.
        /// </summary>
        private readonly double[] _vmax = new double[5];
        public readonly List<(int Pose, int Layer)> PausePoints = new();

        private const double Deg = Math.PI / 180.0;

        public Builder(Kinematics k, PlannerSettings s)
        {
            K = k;
            S = s;
            M = k.Machine;
            _vmax[0] = s.AxisSpeedMargin * M.X.VMax;
            _vmax[1] = s.AxisSpeedMargin * M.Y.VMax;
            _vmax[2] = s.AxisSpeedMargin * M.Z.VMax;
            _vmax[3] = s.AxisSpeedMargin * M.B.VMax;
            _vmax[4] = s.AxisSpeedMargin * M.C.VMax;
            C = s.StartC;
        }

        /// <summary>
        /// First pose of the plan. It resolves C from the starting hint and has Dt 0, since times
        /// start here.
        /// </summary>
        public void Start(PathPoint at)
        {
            var (x, y, z, bDeg, c) = K.Inverse(at.P, at.N, C);
            C = c;
            Cur = at;
            P.Add(new Raw
            {
                X = x, Y = y, Z = z, B = bDeg, C = c, E = E, Role = PathRole.Travel, Layer = Layer,
                Path = -1, Travel = -1, Tool = CurTool, Obj = -1, Blk = -1,
            });
        }

        // The slowest axis' time for a step from one pose to the next.
        private double AxisTime(in Raw from, double x, double y, double z, double bDeg, double c) =>
            Math.Max(Math.Max(Math.Abs(x - from.X) / _vmax[0], Math.Abs(y - from.Y) / _vmax[1]),
                Math.Max(Math.Max(Math.Abs(z - from.Z) / _vmax[2], Math.Abs(bDeg - from.B) / _vmax[3]),
                    Math.Abs(c - from.C) / _vmax[4]));

        /// <summary>
        /// Subdivides the move by segment length and angle, then solves each piece with C carried
        /// forward. Each piece takes the longest of path feed time, B/C rotation time and
        /// slowest-axis time. Example: 2 mm at 50 mm/s is 0.04 s, but a 5° B step at 50°/s makes it
        /// 0.1 s.
        /// </summary>
        public void Move(PathPoint to, PathRole role, bool extruding, double speed, double eRate, double w, double h)
        {
            var from = Cur;
            // A move with no change in position or direction adds nothing.
            if (Vec3.Distance(from.P, to.P) < 1e-9 && Vec3.Distance(from.N, to.N) < 1e-12) return;
            _sub.Clear();
            K.Subdivide(from, to, S.MaxSegmentLength, S.MaxSegmentAngle, C, _sub, S.SphericalAxis);
            var prevP = from.P;
            var prev = P[^1];
            foreach (var pt in _sub)
            {
                var (x, y, z, bDeg, c) = K.Inverse(pt.P, pt.N, C);
                C = c;
                // After an object exit, the first pose that barely moves X and Y gets a separate 1
                // mm X nudge before it, flagged as the resync pose.
                if (_resyncNext && Math.Abs(x - prev.X) < 0.002 && Math.Abs(y - prev.Y) < 0.002)
                {
                    // The first move after an exit barely moves X / Y: a 1 mm X step marks the resync.
                    var step = prev.X + 1 <= M.X.Max - 1 && K.PoseAllowed(prev.X + 1, prev.B).Item1 ? 1.0 : -1.0;
                    var nudge = prev;
                    nudge.X = prev.X + step;
                    nudge.Dt = Math.Max(1 / S.TravelSpeed, 1 / _vmax[0]);
                    nudge.Dist = 1;
                    nudge.E = E;
                    nudge.Role = PathRole.Travel;
                    nudge.Extruding = false;
                    nudge.Locked = false;
                    nudge.Dwell = false;
                    nudge.Path = -1;
                    nudge.Travel = CurTravel;
                    nudge.Tool = CurTool;
                    nudge.Obj = -1;
                    nudge.Blk = CurBlock;
                    nudge.Resync = true;
                    nudge.W = 0;
                    nudge.H = 0;
                    nudge.Layer = Layer;
                    P.Add(nudge);
                    prev = nudge;
                    _resyncNext = false;
                }

                var dist = PyMath.Dist(prevP.X, prevP.Y, prevP.Z, pt.P.X, pt.P.Y, pt.P.Z);
                var rot = Math.Max(Math.Abs(bDeg - prev.B) / S.MaxBSpeed, Math.Abs(c - prev.C) / S.MaxCSpeed);
                var dt = Math.Max(Math.Max(dist / speed, rot), AxisTime(prev, x, y, z, bDeg, c));
                if (extruding)
                {
                    // Extrusion follows path length, not time. Only extruding poses raise
                    // MaxPrintedZ.
                    E += dist * eRate;
                    if (pt.P.Z > MaxPrintedZ) MaxPrintedZ = pt.P.Z;
                }

                var raw = new Raw
                {
                    X = x, Y = y, Z = z, B = bDeg, C = c, E = E, Dt = dt, Dist = dist, Role = role,
                    Extruding = extruding, Layer = Layer,
                    Path = role is PathRole.Wipe or PathRole.Travel ? -1 : ActivePath,
                    W = extruding ? w : 0, H = extruding ? h : 0,
                    Travel = CurTravel, Tool = CurTool, Obj = extruding ? CurObject : -1, Blk = CurBlock,
                    Resync = _resyncNext,
                };
                _resyncNext = false;
                P.Add(raw);
                prevP = pt.P;
                prev = raw;
            }
            Cur = to;
        }

        /// <summary>
        /// Stationary pose at the last pose's axes, used for retractions, holds and dwells. It is
        /// Locked, so PlanOnce never splits it and the junction retimer gets it in the locked mask.
        /// </summary>
        private void Still(double dE, double dt, PathRole role, bool dwell = false)
        {
            var last = P[^1];
            E += dE;
            P.Add(new Raw
            {
                X = last.X, Y = last.Y, Z = last.Z, B = last.B, C = last.C, E = E, Dt = dt, Role = role,
                Layer = Layer, Path = -1, Locked = true, Dwell = dwell, Travel = CurTravel, Tool = CurTool,
                Obj = -1, Blk = CurBlock,
            });
        }

        public void Dwell(double s)
        {
            if (s > 1e-6) Still(0, s, PathRole.Travel, true);
        }

        // Points back along the printed trail, up to the wipe distance.
        private List<PathPoint> WipePoints()
        {
            var points = new List<PathPoint>();
            var left = S.WipeDistance;
            var at = Cur;
            for (var i = Trail.Count - 2; i >= 0 && left > 1e-9; i--)
            {
                var next = Trail[i];
                var d = Vec3.Distance(at.P, next.P);
                if (d < 1e-9) continue;
                if (d > left)
                {
                    var f = left / d;
                    next = new PathPoint(Vec3.Lerp(at.P, next.P, f), Vec3.Lerp(at.N, next.N, f).Normalized());
                    d = left;
                }
                points.Add(next);
                left -= d;
                at = next;
            }
            return points;
        }

        public void Retract(bool allowWipe)
        {
            // Does nothing when already retracted or when the retract length is zero.
            if (Retracted || S.RetractLength <= 0) return;
            var len = S.RetractLength;
            var firmware = S.FirmwareRetraction;
            var wipe = allowWipe && S.Wipe && S.WipeDistance > 0 && Trail.Count > 1 ? WipePoints() : null;
            if (wipe != null && wipe.Count > 0)
            {
                // Part of the retraction is done standing before the wipe, but only for
                // non-firmware retraction.
                var before = firmware ? 0 : len * S.RetractBeforeWipe;
                if (before > 0) Still(-before, before / S.RetractSpeed, PathRole.Travel);
                var start = P.Count;
                foreach (var pt in wipe) Move(pt, PathRole.Wipe, false, S.WipeSpeed, 0, 0, 0);
                if (firmware)
                {
                    Still(-len, len / S.RetractSpeed, PathRole.Travel);
                }
                else
                {
                    // The rest of the retraction is spread along the wipe.
                    var rest = len - before;
                    var total = 0.0;
                    var done = 0.0;
                    var e0 = E;
                    for (var i = start; i < P.Count; i++) total += P[i].Dist;
                    for (var i = start; i < P.Count; i++)
                    {
                        var raw = P[i];
                        done += raw.Dist;
                        raw.E = e0 - rest * (total > 0 ? done / total : 1);
                        P[i] = raw;
                    }
                    E = e0 - rest;
                    // The last pose is set exactly to the final E so rounding leaves no residue.
                    var last = P[^1];
                    last.E = E;
                    P[^1] = last;
                }
            }
            else
            {
                Still(-len, len / S.RetractSpeed, PathRole.Travel);
            }
            Retracted = true;
            Retractions++;
        }

        /// <summary>
        /// The final travel: finishes any pending object exit, rises to at least the safe height
        /// and ParkLift above the current Z, then turns the nozzle vertical.
        /// </summary>
        public void EndPark()
        {
            CurTravel = Travels;
            if (ExitPending)
            {
                ExitTravelIds.Add(CurTravel);
                ContinueExit(0);
            }
            var at = Cur;
            var zs = Math.Max(SafeZ(TiltDeg(at.N), at.P.Z), at.P.Z + S.ParkLift);
            RiseTo(zs, false);
            Move(new PathPoint(Cur.P, Vec3.UnitZ), PathRole.Travel, false, S.TravelSpeed, 0, 0, 0);
            CurTravel = -1;
            Travels++;
        }

        public void HoldEvent(LayerEvent ev)
        {
            var fromTool = CurTool;
            var hold = ev.Kind switch
            {
                LayerEventKind.ToolChange => S.ToolChangeTime,
                LayerEventKind.FilamentChange => S.ColorChangeTime,
                LayerEventKind.Pause => S.PauseTime,
                _ => 0.0,
            };
            // A tool change tops up the outgoing tool's retraction to its tool-change length,
            // remembers it, holds for the change time, and queues the incoming tool's restore.
            if (ev.Kind == LayerEventKind.ToolChange)
            {
                if (ev.Extruder == CurTool) return;
                var already = Retracted ? S.RetractLength : 0;
                var want = S.FirmwareRetraction ? S.RetractLength : Math.Max(S.ToolchangeRetract(CurTool), already);
                if (want > already) Still(-(want - already), (want - already) / S.RetractSpeed, PathRole.Travel);
                if (want > 0) ToolRetracted[CurTool] = want;
                // Cleared so the normal Unretract does not restore the outgoing tool's length. The
                // tool-change restore below replaces it.
                Retracted = false;
                CurTool = ev.Extruder;
                Still(0, hold, PathRole.Travel, true);
                var back = ToolRetracted.Remove(CurTool, out var len) ? len : 0;
                // With firmware retraction, only a tool that was retracted before gets its length
                // plus the restart extra. Otherwise the tool's own tool-change restart extra is
                // always added.
                _pendingToolUnretract = S.FirmwareRetraction
                    ? back > 0 ? back + S.RetractRestartExtra : 0
                    : back + S.ToolchangeRestartExtra(CurTool);
            }
            else
            {
                Still(0, hold, PathRole.Travel, true);
            }
            // Events are anchored to the raw index of their hold pose. PlanOnce remaps it after
            // splitting.
            EventPoints.Add((P.Count - 1, Layer, ev, fromTool));
            if (ev.Kind == LayerEventKind.Pause) PausePoints.Add((P.Count - 1, Layer));
        }

        public void Unretract()
        {
            // A pending tool-change restore takes the place of a normal unretract and clears the
            // retracted state.
            if (_pendingToolUnretract > 0)
            {
                var len = _pendingToolUnretract;
                _pendingToolUnretract = 0;
                Retracted = false;
                Still(len, len / S.DeretractSpeed, PathRole.Travel);
                return;
            }
            if (!Retracted) return;
            var back = S.RetractLength + S.RetractRestartExtra;
            Still(back, back / S.DeretractSpeed, PathRole.Travel);
            Retracted = false;
        }

        /// <summary>
        /// Plans one numbered travel to target through the via points. It takes the pending-exit
        /// path, the safe-height path, or a straight lift of a few millimetres, depending on state
        /// and the travel's level.
        /// </summary>
        public void Travel(PathPoint target, List<PathPoint> via, bool layerChange, bool? retractFlag = null,
            List<LayerEvent>? events = null)
        {
            // After an object exit, the travel keeps the safe height: the exit lift is topped up
            // for the largest tilt along the way, then the head goes over and down.
            if (ExitPending)
            {
                CurTravel = Travels;
                ExitTravelIds.Add(CurTravel);
                var tilt = TiltDeg(target.N);
                foreach (var pt in via) tilt = Math.Max(tilt, TiltDeg(pt.N));
                var zs = ContinueExit(tilt);
                OverAndDown(target, via, events, zs);
                CurTravel = -1;
                Travels++;
                return;
            }

            var hasEvents = events is { Count: > 0 };
            var from = Cur;
            var dist = Vec3.Distance(from.P, target.P);
            // Counts as a reorientation when the angle between the two normals exceeds the
            // threshold, that is, when their dot product is not above its cosine.
            var reorient = !(PyMath.Sum3(from.N.X * target.N.X, from.N.Y * target.N.Y, from.N.Z * target.N.Z) >
                Math.Cos(S.ReorientThresholdDeg * Deg));
            // With nothing to do, the travel adds no pose and takes no travel number.
            if (dist < 1e-9 && !reorient && via.Count == 0 && PendingDwell <= 0 && retractFlag != true && !hasEvents &&
                PendingBlock < 0 && !FlipC.HasValue)
                return;

            // A slicer retract flag wins over the distance rule. A layer change with its option
            // set, or a pending block, always retracts.
            var retract = S.RetractLength > 0 &&
                ((retractFlag ?? dist >= S.RetractBeforeTravel) || layerChange && S.RetractWhenChangingLayer || PendingBlock >= 0);
            CurTravel = Travels;
            var level = TravelLevels.GetValueOrDefault(CurTravel, 0);
            // Level 3, events, a block to open or a requested branch flip all send the travel over
            // the safe height.
            if (level >= 3 || hasEvents || PendingBlock >= 0 || FlipC.HasValue)
            {
                SafeTravel(target, via, events);
            }
            else
            {
                // The lift is the largest applicable height. Example: travel lift 0.4 and z-hop
                // 0.6 with a retraction give 0.6; level 1 raises it to 2 mm.
                var lift = S.TravelLift;
                if (retract) lift = Math.Max(lift, S.ZHop);
                if (S.TravelLiftPolicy == "fixed" && reorient) lift = Math.Max(lift, S.TravelLiftReorient);
                if (level == 1) lift = Math.Max(lift, 2);
                if (level == 2) lift = Math.Max(lift, S.TravelLiftReorient);
                if (level > 0) LiftedTravelCount++;
                if (retract) Retract(true);
                var v = S.TravelSpeed;
                // The lift runs along the start normal. Via points and the target are offset along
                // their own normals.
                if (lift > 0) Move(new PathPoint(from.P + from.N * lift, from.N), PathRole.Travel, false, v, 0, 0, 0);
                if (PendingDwell > 0)
                {
                    Dwell(PendingDwell);
                    PendingDwell = 0;
                }
                foreach (var pt in via) Move(new PathPoint(pt.P + pt.N * lift, pt.N), PathRole.Travel, false, v, 0, 0, 0);
                Move(new PathPoint(target.P + target.N * lift, target.N), PathRole.Travel, false, v, 0, 0, 0);
                if (lift > 0) Move(target, PathRole.Travel, false, v, 0, 0, 0);
                Unretract();
            }
            CurTravel = -1;
            Travels++;
        }

        /// <summary>
        /// Angle of n from vertical in degrees, clamped so rounding cannot push acos out of range.
        /// </summary>
        private static double TiltDeg(Vec3 n) =>
            Math.Acos(Math.Clamp(n.Z / Math.Max(1e-12, n.Length), -1.0, 1.0)) * (180.0 / Math.PI);

        // How far the head may move along its own axis before X leaves its limits at this B.
        private double AllowedAlongAxis(double x0, double bDeg, double want)
        {
            // A positive B sine moves X up as the head backs out along its axis, a negative one
            // moves it down. The allowed length keeps X 1 mm inside the limit, or 1 mm above the
            // cable-loop minimum below its B bound. Example: x0 = 50, X min 10 and sin −0.5 allow
            // (50 − 10 − 1)/0.5 = 78 mm.
            var sin = Math.Sin(bDeg * Deg);
            var along = want;
            if (sin < -1e-9)
            {
                var xMin = K.XMinForB(bDeg);
                if (bDeg < K.CableLoopBMax) xMin = Math.Max(xMin, K.CableLoopXMin);
                along = Math.Min(along, Math.Max(0, (x0 - xMin - 1) / -sin));
            }
            else if (sin > 1e-9)
            {
                along = Math.Min(along, Math.Max(0, (M.X.Max - 1 - x0) / sin));
            }
            return along;
        }

        private double SafeZ(double tiltDeg, double fallbackZ)
        {
            // Safe height is the top of the print plus the clearance plus the head drop at this
            // tilt, rounded up to the next whole degree.
            var drop = DropUpTo[Math.Clamp((int)Math.Ceiling(tiltDeg), 0, 180)];
            return (double.IsNegativeInfinity(MaxPrintedZ) ? fallbackZ : MaxPrintedZ) + S.TravelSafeClearance + drop;
        }

        /// <summary>
        /// Retracts, then backs out along the nozzle axis toward zs as far as X allows. If that
        /// leaves it short, it climbs straight up the rest.
        /// </summary>
        private void RiseTo(double zs, bool allowWipe)
        {
            var minLift = Math.Max(Math.Max(S.ZHop, S.TravelLift), 0.1);
            var v = S.TravelSpeed;
            if (S.RetractLength > 0) Retract(allowWipe);
            var from = Cur;
            var last = P[^1];
            // For a nozzle no more than about 75° from vertical (N.z ≥ 0.25) the length reaches zs
            // along the axis. Example: zs 30, z 10, N.z 0.5 gives 40 mm. Flatter nozzles back out
            // a fixed reorient length.
            var want = from.N.Z >= 0.25 ? Math.Max(minLift, (zs - from.P.Z) / from.N.Z) : Math.Max(minLift, S.TravelLiftReorient);
            var up = from.P + from.N * AllowedAlongAxis(last.X, last.B, want);
            Move(new PathPoint(up, from.N), PathRole.Travel, false, v, 0, 0, 0);
            if (up.Z < zs) Move(new PathPoint(new Vec3(up.X, up.Y, zs), from.N), PathRole.Travel, false, v, 0, 0, 0);
        }

        public void BeginBlock()
        {
            CurBlock = PendingBlock;
            PendingBlock = -1;
            // The block remembers its starting tilt, the larger of |B| and the nozzle tilt, so the
            // exit clears at least that.
            BlockStartTilt = Math.Max(Math.Abs(P[^1].B), TiltDeg(Cur.N));
        }

        // Nozzle tip height that clears the printed part at this tilt.
        private double ExitTip(double tilt) =>
            (double.IsNegativeInfinity(MaxPrintedZ) ? Cur.P.Z : MaxPrintedZ) + S.TravelSafeClearance +
            DropUpTo[Math.Clamp((int)Math.Ceiling(tilt), 0, 180)] + M.PivotL * (1 - Math.Cos(tilt * Deg));

        /// <summary>
        /// Closes a block with its own numbered exit travel. It retracts and lifts to the height
        /// needed for the worst tilt seen in the block, then flags the exit for the next travel to
        /// continue.
        /// </summary>
        public void EndBlock()
        {
            CurTravel = Travels;
            ExitTravelIds.Add(CurTravel);
            CancelSafeExits++;
            if (S.RetractLength > 0) Retract(true);
            ExitTilt = Math.Max(BlockStartTilt, Math.Max(Math.Abs(P[^1].B), TiltDeg(Cur.N)));
            var z0 = P[^1].Z;
            var minLift = Math.Max(Math.Max(S.ZHop, S.TravelLift), 0.1);
            // The tip target becomes a pose Z by adding PivotL·(cos B − 1) at the current B, and
            // is at least the minimum lift above the current pose.
            var top = Math.Max(ExitTip(ExitTilt) + M.PivotL * (Math.Cos(P[^1].B * Deg) - 1), z0 + minLift);
            // The last step is at most one segment and at most half the rise. Example: a 10 mm
            // rise with 1 mm segments keeps 9 mm in the block and 1 mm outside it.
            var lastStep = Math.Min(S.MaxSegmentLength, (top - z0) / 2);
            // The block ends one step below the top; the last step belongs to no block.
            LiftZ(top - lastStep - z0);
            CurBlock = -1;
            LiftZ(top - P[^1].Z);
            ExitLiftMm += top - z0;
            CurTravel = -1;
            Travels++;
            ExitPending = true;
        }

        /// <summary>
        /// Continues an exit once the next travel's tilt is known. It tops up the Z if the larger
        /// tilt needs more, flags the next pose for resync, and returns the tip height the travel
        /// stays at.
        /// </summary>
        private double ContinueExit(double tilt)
        {
            ExitPending = false;
            tilt = Math.Max(tilt, ExitTilt);
            var tip = ExitTip(tilt);
            var z0 = P[^1].Z;
            var need = tip + M.PivotL * (Math.Cos(P[^1].B * Deg) - 1);
            if (need > z0 + 1e-9)
            {
                LiftZ(need - z0);
                ExitLiftMm += need - z0;
            }
            _resyncNext = true;
            return tip;
        }

        /// <summary>
        /// Pure Z climb in steps of at most one segment: the last pose is copied and only its Z
        /// changes. Example: 5 mm with 2 mm segments gives three steps of about 1.67 mm. Rises of
        /// 0.0005 mm or less are ignored.
        /// </summary>
        private void LiftZ(double dz)
        {
            if (!(dz > 0.0005)) return;
            var last = P[^1];
            var steps = Math.Max(1, (int)Math.Ceiling(dz / Math.Max(0.001, S.MaxSegmentLength) - 1e-9));
            var step = dz / steps;
            for (var i = 1; i <= steps; i++)
            {
                var raw = last;
                raw.Z = i == steps ? last.Z + dz : last.Z + dz * i / steps;
                raw.Dt = Math.Max(step / S.TravelSpeed, step / _vmax[2]);
                raw.Dist = step;
                raw.Role = PathRole.Travel;
                raw.Extruding = false;
                raw.Locked = false;
                raw.Dwell = false;
                raw.Path = -1;
                raw.Travel = CurTravel;
                raw.Tool = CurTool;
                raw.Obj = -1;
                raw.Blk = CurBlock;
                raw.Resync = false;
                raw.W = 0;
                raw.H = 0;
                raw.Layer = Layer;
                P.Add(raw);
            }
            Cur = new PathPoint(new Vec3(Cur.P.X, Cur.P.Y, Cur.P.Z + dz), Cur.N);
        }

        // Turns the table to cTo with a vertical nozzle, in steps of at most the segment angle.
        private void Spin(double cTo)
        {
            var last = P[^1];
            var c0 = last.C;
            var dc = cTo - c0;
            C = cTo;
            if (Math.Abs(dc) < 1e-9) return;
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(dc) / Math.Max(0.001, S.MaxSegmentAngle) - 1e-9));
            var prev = last;
            for (var i = 1; i <= steps; i++)
            {
                var ci = i == steps ? cTo : c0 + dc * i / steps;
                var (x, y, z, bDeg, c) = K.Inverse(Cur.P, Vec3.UnitZ, ci);
                var dt = Math.Max(Math.Abs(c - prev.C) / S.MaxCSpeed, AxisTime(prev, x, y, z, bDeg, c));
                var raw = new Raw
                {
                    X = x, Y = y, Z = z, B = bDeg, C = c, E = E, Dt = dt, Dist = 0, Role = PathRole.Travel,
                    Layer = Layer, Path = -1, Travel = CurTravel, Tool = CurTool, Obj = -1, Blk = CurBlock,
                    Resync = _resyncNext,
                };
                _resyncNext = false;
                P.Add(raw);
                prev = raw;
            }
        }

        /// <summary>Null when every pose of the path, starting at table angle c0, is allowed.</summary>
        public string? PathBlocked(ExtrusionPath path, double c0)
        {
            if (FitsEitherBranch(path)) return null;
            var bad = 0;
            string? first = null;
            void Check(double px, double py, double pz, double pb)
            {
                var (ok, why) = K.PoseAllowed(px, pb);
                if (ok && (py < M.Y.Min || py > M.Y.Max))
                {
                    ok = false;
                    why = $"Y {PyMath.F1(py)} outside {M.Y.Min:0.###}..{M.Y.Max:0.###}";
                }
                if (ok && (pz < M.Z.Min || pz > M.Z.Max))
                {
                    ok = false;
                    why = $"Z {PyMath.F1(pz)} outside {M.Z.Min:0.###}..{M.Z.Max:0.###}";
                }
                if (ok) return;
                bad++;
                first ??= why;
            }

            var prev = path.Points[0];
            // The first point's C seeds the chain, so later poses follow the same table rotation
            // the print would use.
            var (x0, y0, z0, b0, c) = K.Inverse(prev.P, prev.N, c0);
            Check(x0, y0, z0, b0);
            var np = path.Points.Count;
            for (var i = 1; i <= (path.Closed ? np : np - 1); i++)
            {
                var to = path.Points[i % np];
                if (Vec3.Distance(prev.P, to.P) < 1e-9 && Vec3.Distance(prev.N, to.N) < 1e-12) continue;
                _chk.Clear();
                K.Subdivide(prev, to, S.MaxSegmentLength, S.MaxSegmentAngle, c, _chk, S.SphericalAxis);
                foreach (var pt in _chk)
                {
                    (var x, var y, var z, var bDeg, c) = K.Inverse(pt.P, pt.N, c);
                    Check(x, y, z, bDeg);
                }
                prev = to;
            }
            // Reports the number of failing poses and the first reason.
            return first != null ? $"{bad} poses, first: {first}" : null;
        }

        // Quick sufficient test: the whole path fits the limits at its worst tilt on either B sign.
        private bool FitsEitherBranch(ExtrusionPath path)
        {
            // True only when the path's worst tilt fits on both B signs. False means the
            // pose-by-pose check is needed, not that the path fails.
            var radius = 0.0;
            var tilt = 0.0;
            var zMin = double.PositiveInfinity;
            var zMax = double.NegativeInfinity;
            foreach (var pt in path.Points)
            {
                radius = Math.Max(radius, Math.Sqrt(pt.P.X * pt.P.X + pt.P.Y * pt.P.Y));
                tilt = Math.Max(tilt, TiltDeg(pt.N));
                zMin = Math.Min(zMin, pt.P.Z);
                zMax = Math.Max(zMax, pt.P.Z);
            }
            // Tilts above 85°, or beyond either B limit, are left to the full check.
            if (tilt > 85 || tilt > M.B.Max || -tilt < M.B.Min) return false;

            // X window: the table centre plus or minus the path's radius about the table axis,
            // widened by the pivot's sideways reach at the worst tilt.
            var reach = M.PivotL * Math.Sin(tilt * Deg);
            var xLow = M.CX - radius - reach;
            if (M.CX + radius + reach > M.X.Max) return false;
            // The X minimum is the strictest across −tilt, +tilt, every table entry between them,
            // and the cable-loop limit.
            var xMin = Math.Max(K.XMinForB(-tilt), K.XMinForB(tilt));
            foreach (var (bAt, xAt) in M.XMinByB)
                if (bAt > -tilt && bAt < tilt) xMin = Math.Max(xMin, xAt);
            if (-tilt < K.CableLoopBMax) xMin = Math.Max(xMin, K.CableLoopXMin);
            if (xLow < xMin) return false;

            var yc = M.HY - M.CY0;
            if (yc - radius < M.Y.Min || yc + radius > M.Y.Max) return false;
            // The lowest point loses PivotL·(1 − cos tilt) when tilted. The highest point is
            // checked as is.
            if (zMin + M.PivotL * (Math.Cos(tilt * Deg) - 1) < M.Z.Min || zMax > M.Z.Max) return false;
            return true;
        }

        /// <summary>
        /// Number of the first travel among poses from index from, or null if none carries one.
        /// </summary>
        public int? TravelIndexAt(int from)
        {
            for (var i = from; i < P.Count; i++)
                if (P[i].Travel >= 0) return P[i].Travel;
            return null;
        }

        /// <summary>
        /// Same limit test as PathBlocked, applied to poses already in the list from index from on.
        /// </summary>
        public string? PosesBlocked(int from)
        {
            var bad = 0;
            string? first = null;
            for (var i = from; i < P.Count; i++)
            {
                var raw = P[i];
                var (ok, why) = K.PoseAllowed(raw.X, raw.B);
                if (ok && (raw.Y < M.Y.Min || raw.Y > M.Y.Max || raw.Z < M.Z.Min || raw.Z > M.Z.Max))
                {
                    ok = false;
                    why = $"Y {PyMath.F1(raw.Y)} / Z {PyMath.F1(raw.Z)} outside the travel limits";
                }
                if (!ok)
                {
                    bad++;
                    first ??= why;
                }
            }
            return first != null ? $"{bad} poses, first: {first}" : null;
        }

        /// <summary>
        /// Records list lengths rather than copies. Restore truncates the lists back to them, which
        /// requires that entries were only appended after the Save.
        /// </summary>
        public State Save() => new()
        {
            NP = P.Count,
            NEvents = EventPoints.Count,
            NPause = PausePoints.Count,
            NExit = ExitTravelIds.Count,
            NFlip = FlipTravelIds.Count,
            NReroute = RerouteTravelIds.Count,
            RerouteCount = RerouteCount,
            RerouteOnly = RerouteOnly,
            NObjectTurn = ObjectTurnTravelIds.Count,
            ObjectTurnCount = ObjectTurnCount,
            ObjectTurn = ObjectTurn,
            ObjectTurnDeg = ObjectTurnDeg,
            Cur = Cur,
            C = C,
            E = E,
            PendingDwell = PendingDwell,
            MaxPrintedZ = MaxPrintedZ,
            PendingToolUnretract = _pendingToolUnretract,
            BlockStartTilt = BlockStartTilt,
            ExitTilt = ExitTilt,
            ExitLiftMm = ExitLiftMm,
            FlipTurnDeg = FlipTurnDeg,
            Retracted = Retracted,
            ExitPending = ExitPending,
            ResyncNext = _resyncNext,
            Layer = Layer,
            Retractions = Retractions,
            Travels = Travels,
            ActivePath = ActivePath,
            CurTravel = CurTravel,
            CurTool = CurTool,
            CurObject = CurObject,
            SafeTravelCount = SafeTravelCount,
            LiftedTravelCount = LiftedTravelCount,
            CurBlock = CurBlock,
            PendingBlock = PendingBlock,
            CancelSafeExits = CancelSafeExits,
            FlipCount = FlipCount,
            FlipC = FlipC,
            ToolRetracted = ToolRetracted.ToArray(),
        };

        /// <summary>
        /// Undoes everything since the Save: trims poses, events, pauses and travel-id lists, and
        /// puts back each saved counter and flag. ToolRetracted is rebuilt from its saved copy.
        /// </summary>
        public void Restore(State s)
        {
            P.RemoveRange(s.NP, P.Count - s.NP);
            EventPoints.RemoveRange(s.NEvents, EventPoints.Count - s.NEvents);
            PausePoints.RemoveRange(s.NPause, PausePoints.Count - s.NPause);
            ExitTravelIds.RemoveRange(s.NExit, ExitTravelIds.Count - s.NExit);
            FlipTravelIds.RemoveRange(s.NFlip, FlipTravelIds.Count - s.NFlip);
            RerouteTravelIds.RemoveRange(s.NReroute, RerouteTravelIds.Count - s.NReroute);
            RerouteCount = s.RerouteCount;
            RerouteOnly = s.RerouteOnly;
            ObjectTurnTravelIds.RemoveRange(s.NObjectTurn, ObjectTurnTravelIds.Count - s.NObjectTurn);
            ObjectTurnCount = s.ObjectTurnCount;
            ObjectTurn = s.ObjectTurn;
            ObjectTurnDeg = s.ObjectTurnDeg;
            Cur = s.Cur;
            C = s.C;
            E = s.E;
            PendingDwell = s.PendingDwell;
            MaxPrintedZ = s.MaxPrintedZ;
            _pendingToolUnretract = s.PendingToolUnretract;
            BlockStartTilt = s.BlockStartTilt;
            ExitTilt = s.ExitTilt;
            ExitLiftMm = s.ExitLiftMm;
            FlipTurnDeg = s.FlipTurnDeg;
            Retracted = s.Retracted;
            ExitPending = s.ExitPending;
            _resyncNext = s.ResyncNext;
            Layer = s.Layer;
            Retractions = s.Retractions;
            Travels = s.Travels;
            ActivePath = s.ActivePath;
            CurTravel = s.CurTravel;
            CurTool = s.CurTool;
            CurObject = s.CurObject;
            SafeTravelCount = s.SafeTravelCount;
            LiftedTravelCount = s.LiftedTravelCount;
            CurBlock = s.CurBlock;
            PendingBlock = s.PendingBlock;
            CancelSafeExits = s.CancelSafeExits;
            FlipCount = s.FlipCount;
            FlipC = s.FlipC;
            ToolRetracted.Clear();
            foreach (var kv in s.ToolRetracted) ToolRetracted[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Picks a safe height for the largest tilt at the start, the via points and the target,
        /// then rises to it and goes over and down. Without any print yet, the higher of the two
        /// end Zs stands in for the print top.
        /// </summary>
        private void SafeTravel(PathPoint target, List<PathPoint> via, List<LayerEvent>? events = null)
        {
            SafeTravelCount++;
            var from = Cur;
            var tilt = Math.Max(TiltDeg(from.N), TiltDeg(target.N));
            foreach (var pt in via) tilt = Math.Max(tilt, TiltDeg(pt.N));
            var zs = SafeZ(tilt, Math.Max(from.P.Z, target.P.Z));
            RiseTo(zs, true);
            OverAndDown(target, via, events, zs);
        }

        // From the safe height zs: over the via points to above the target, then down onto it.
        private void OverAndDown(PathPoint target, List<PathPoint> via, List<LayerEvent>? events, double zs)
        {
            var minLift = Math.Max(Math.Max(S.ZHop, S.TravelLift), 0.1);
            var v = S.TravelSpeed;
            if (PendingDwell > 0)
            {
                Dwell(PendingDwell);
                PendingDwell = 0;
            }
            if (events != null && events.Count > 0)
            {
                Move(new PathPoint(Cur.P, Vec3.UnitZ), PathRole.Travel, false, v, 0, 0, 0);
                foreach (var ev in events) HoldEvent(ev);
            }

            // Same length rule as RiseTo, but along the target's normal: the distance from zs down
            // to the target, or a fixed reorient length for flat nozzles.
            var drop = target.N.Z >= 0.25
                ? Math.Max(minLift, (zs - target.P.Z) / target.N.Z)
                : Math.Max(minLift, S.TravelLiftReorient);
            if (FlipC is { } cFlip)
            {
                FlipC = null;
                // A FlipC request counts as a branch flip unless it was marked as a reroute or an
                // object turn. Both marks are cleared once it is used.
                var flip = !RerouteOnly && !ObjectTurn;
                var turn = ObjectTurn;
                if (turn)
                {
                    ObjectTurnCount++;
                    ObjectTurnTravelIds.Add(CurTravel);
                }
                else if (flip)
                {
                    FlipCount++;
                    FlipTravelIds.Add(CurTravel);
                }
                else
                {
                    RerouteCount++;
                    RerouteTravelIds.Add(CurTravel);
                }
                RerouteOnly = false;
                ObjectTurn = false;

                // Cross with a vertical nozzle, turn the table at the safe height, then tilt.
                var (tx, _, _, tb, tc) = K.Inverse(target.P, target.N, cFlip);
                // Entry point above the target on its axis, limited so X stays inside its limits
                // at the target's B on the new branch.
                var entry = target.P + target.N * AllowedAlongAxis(tx, tb, drop);
                Move(new PathPoint(Cur.P, Vec3.UnitZ), PathRole.Travel, false, v, 0, 0, 0);
                foreach (var pt in via)
                    Move(new PathPoint(new Vec3(pt.P.X, pt.P.Y, Math.Max(zs, Cur.P.Z)), Vec3.UnitZ), PathRole.Travel, false, v, 0, 0, 0);
                var over = new Vec3(entry.X, entry.Y, Math.Max(zs, entry.Z));
                Move(new PathPoint(over, Vec3.UnitZ), PathRole.Travel, false, v, 0, 0, 0);
                var c0 = C;
                // Turns to the target angle nearest the current C. Example: C 10 and target 190
                // give round(−0.5) = 0 under ToEven, so the table turns to 190.
                Spin(tc + 360.0 * Math.Round((C - tc) / 360.0, MidpointRounding.ToEven));
                if (flip) FlipTurnDeg += Math.Abs(C - c0);
                if (turn) ObjectTurnDeg += Math.Abs(C - c0);
                Move(new PathPoint(over, target.N), PathRole.Travel, false, v, 0, 0, 0);
                // A pending block opens once the head is above the target, so the descent and the
                // print belong to it.
                if (PendingBlock >= 0) BeginBlock();
                if (entry.Z < zs) Move(new PathPoint(entry, target.N), PathRole.Travel, false, v, 0, 0, 0);
                Move(target, PathRole.Travel, false, v, 0, 0, 0);
                Unretract();
                return;
            }

            Move(new PathPoint(Cur.P, target.N), PathRole.Travel, false, v, 0, 0, 0);
            foreach (var pt in via)
                Move(new PathPoint(new Vec3(pt.P.X, pt.P.Y, Math.Max(zs, Cur.P.Z)), target.N), PathRole.Travel, false, v, 0, 0, 0);
            var (x, _, _, bDeg, _) = K.Inverse(target.P, target.N, C);
            var above = target.P + target.N * AllowedAlongAxis(x, bDeg, drop);
            Move(new PathPoint(new Vec3(above.X, above.Y, Math.Max(zs, above.Z)), target.N), PathRole.Travel, false, v, 0, 0, 0);
            if (PendingBlock >= 0) BeginBlock();
            if (above.Z < zs) Move(new PathPoint(above, target.N), PathRole.Travel, false, v, 0, 0, 0);
            Move(target, PathRole.Travel, false, v, 0, 0, 0);
            Unretract();
        }

        /// <summary>
        /// Snapshot used by Save/Restore. The N fields are list lengths to truncate to, the rest
        /// are copied values.
        /// </summary>
        public sealed class State
        {
            public int NP;
            public int NEvents;
            public int NPause;
            public int NExit;
            public int NFlip;
            public int NReroute;
            public int RerouteCount;
            public int NObjectTurn;
            public int ObjectTurnCount;
            public bool RerouteOnly;
            public bool ObjectTurn;
            public double ObjectTurnDeg;
            public PathPoint Cur;
            public double C;
            public double E;
            public double PendingDwell;
            public double MaxPrintedZ;
            public double PendingToolUnretract;
            public double BlockStartTilt;
            public double ExitTilt;
            public double ExitLiftMm;
            public double FlipTurnDeg;
            public bool Retracted;
            public bool ExitPending;
            public bool ResyncNext;
            public int Layer;
            public int Retractions;
            public int Travels;
            public int ActivePath;
            public int CurTravel;
            public int CurTool;
            public int CurObject;
            public int SafeTravelCount;
            public int LiftedTravelCount;
            public int CurBlock;
            public int PendingBlock;
            public int CancelSafeExits;
            public int FlipCount;
            public double? FlipC;
            public KeyValuePair<int, double>[] ToolRetracted = [];
        }
    }

    /// <summary>Maps the travel check's progress into the last 3 % of the motion stage.</summary>
    private sealed class StageAs : IProgressSink
    {
        private readonly IProgressSink _p;
        private readonly string _stage;
        private readonly int _round;

        public StageAs(IProgressSink p, string stage, int round)
        {
            _p = p;
            _stage = stage;
            _round = round;
        }

        /// <summary>
        /// The incoming stage name is replaced with the motion stage. The fraction is clamped and
        /// mapped into 0.97 to 1.0, and without a detail the percentage is shown.
        /// </summary>
        public void Report(string stage, double fraction, string? detail = null) =>
            _p.Report(_stage, 0.97 + 0.03 * Math.Clamp(fraction, 0.0, 1.0),
                $"travel check round {_round}: {detail ?? $"{fraction:P0}"}");

        public CancellationToken Token => _p.Token;
    }

    /// <summary>
    /// One raw pose before retiming and splitting. It holds axis positions, E and bookkeeping
    /// indices.
    /// </summary>
    private struct Raw
    {
        public double X;
        public double Y;
        public double Z;
        public double B;
        public double C;
        public double E;
        /// <summary>
        /// Time from the previous pose. It is 0 on the first pose.
        /// </summary>
        public double Dt;
        /// <summary>
        /// Nozzle-tip distance from the previous pose. SlowDown uses it to enforce the minimum
        /// print speed.
        /// </summary>
        public double Dist;
        public PathRole Role;
        public bool Extruding;
        /// <summary>
        /// Stationary hold: never split by detune, and passed as locked to the junction retimer.
        /// </summary>
        public bool Locked;
        /// <summary>
        /// Dwell poses are left out of SlowDown's layer time.
        /// </summary>
        public bool Dwell;
        public int Layer;
        public int Path;
        /// <summary>
        /// Travel number the pose belongs to, or −1 outside travels. Plan's verification keys on
        /// it.
        /// </summary>
        public int Travel;
        public int Tool;
        public int Obj;
        /// <summary>
        /// Object block the pose belongs to, or −1.
        /// </summary>
        public int Blk;
        /// <summary>
        /// Marks the pose where position is re-established after an object exit.
        /// </summary>
        public bool Resync;
        public double W;
        public double H;
    }
}
