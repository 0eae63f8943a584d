/*
 * Estimates print time, filament use, cost and printability for a sliced 5-axis model. Run turns
 * every toolpath into joint-space segments (BuildSegments) and times them with a first-order
 * planner (Plan, Trapezoid). It then adds tool and colour change costs (Changes) and, when a timed
 * motion plan is given, swaps in that plan's times and filament total. Per-tool Slot records are
 * created lazily from per-extruder filament settings and shared by every step; they collect
 * volume, purge and time. Check then tests each segment's poses against the machine envelope, axis
 * rules (AxisProblem, XMinForB) and flow caps, and Project sums per-plate reports by filament
 * name.
 */
using System.Globalization;
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public static class Estimator
{
    /// <summary>
    /// True for a wipe-tower path.
    /// G-code writer of this project: <c>Role == PathRole.WipeTower</c>.
    /// Sliced plates from the BambuStudio CLI: <c>ExtrusionPath.ObjectIndex &lt; 0 &amp;&amp; Role == PathRole.SupportTransition</c>.
    /// </summary>
    public static bool IsWipeTower(ExtrusionPath p) =>
        p.Role == PathRole.WipeTower || (p.ObjectIndex < 0 && p.Role == PathRole.SupportTransition);

    /// <summary>
    /// BuildSegments must run before Plan, and Plan before the time sums, because Plan writes each
    /// segment's Time in place. Changes runs after the volume loop and adds purge to the same
    /// slots, so the summaries see printed, tower and purge volume together. toolFilaments is
    /// indexed by tool number; tools outside it fall back to s.
    /// </summary>
    public static EstimateReport Run(SlicedModel model, MotionResult? motion, ConfigSet s, IReadOnlyList<ConfigSet>? toolFilaments = null)
    {
        var notes = new List<string>();
        var mach = Cfg.Machine(s);

        // --- Filaments as in the G-code: each extruder has its own filament settings, with its own ----
        // ---- filament_type, diameter, density, cost and speed caps.                                  --
        var slots = new SortedDictionary<int, Slot>();
        // Creates a tool's slot on first use, so any tool seen in segments, paths or change events
        // gets one; the SortedDictionary keeps slots in tool order, which fixes the order of the
        // per-tool summaries.
        Slot SlotOf(int t)
        {
            if (!slots.TryGetValue(t, out var sl))
                slots[t] = sl = MakeSlot(t, s, toolFilaments);
            return sl;
        }

        // Segments come back with Time still zero; Plan fills it in on the same objects.
        var segs = BuildSegments(model, s, mach, notes);

        // --- first-order motion planning --------------------------------------------------------------
        Plan(segs, s, mach);

        int nL = model.Layers.Count;
        var layerT = new double[nL];
        var roleT = new Dictionary<PathRole, double>();
        var objT = new Dictionary<int, double>();
        double total = 0;
        foreach (var sg in segs)
        {
            // Extra holds the retraction stop time, so a retracting travel counts its stop in its
            // layer, role, tool and object.
            double dt = sg.Time + sg.Extra;
            total += dt;
            // A segment whose layer index is outside the model's layers still counts toward the
            // total but toward no layer.
            if (sg.Layer >= 0 && sg.Layer < nL) layerT[sg.Layer] += dt;
            roleT[sg.Role] = roleT.GetValueOrDefault(sg.Role) + dt;
            SlotOf(sg.Tool).Time += dt;
            // Wipe-tower segments, including travels flagged as leading to or from the tower, are
            // left out of the per-object times.
            if (!sg.Tower) objT[sg.Obj] = objT.GetValueOrDefault(sg.Obj) + dt;
        }

        // --- filament ---------------------------------------------------------------------------------
        var oObj = new Dictionary<int, double>();                     // mm3 per object
        var oTool = new Dictionary<(int Obj, int Tool), double>();    // mm3 per object per tool
        foreach (var lay in model.Layers)
        foreach (var p in lay.Paths)
        {
            double v = p.Volume();
            // Paths whose Volume is zero or negative add nothing, and they do not create a slot
            // here.
            if (v <= 0) continue;
            var sl = SlotOf(p.Tool);
            // Tower volume is kept per tool only; the object tables get just the printed volume,
            // keyed by ObjectIndex, which may be negative for shared paths.
            if (IsWipeTower(p)) sl.Tower += v;
            else
            {
                sl.Printed += v;
                oObj[p.ObjectIndex] = oObj.GetValueOrDefault(p.ObjectIndex) + v;
                oTool[(p.ObjectIndex, p.Tool)] = oTool.GetValueOrDefault((p.ObjectIndex, p.Tool)) + v;
            }
        }

        // --- changes ----------------------------------------------------------------------------------
        var ch = Changes(model, s, SlotOf, notes, out var timeByTool);
        // Changes returns per-tool change seconds separately; the summed tool change, colour
        // change and pause time is added once to the total and charged to object -1, the shared
        // bucket.
        double changeS = ch.ToolChangeTimeS + ch.ColorChangeTimeS + ch.PauseTimeS;
        foreach (var (t, sec) in timeByTool) SlotOf(t).Time += sec;
        objT[-1] = objT.GetValueOrDefault(-1) + changeS;   // machine changes/pauses: shared, not per object
        total += changeS;
        // t0 keeps the first-order total, change time included, for the note and for scaling layer
        // times when a motion plan replaces it.
        double t0 = total;
        string source = "first-order (toolpaths, per-axis M203/M201/M204 limits, M566 corners)";

        // --- use the motion plan when the caller timed one -------------------------------------------
        if (motion != null && motion.Poses.Count > 1 && motion.PrintTimeS > 0)
        {
            source = "motion plan timestamps";
            var roleMot = new Dictionary<PathRole, double>();
            var toolMot = new Dictionary<int, double>();
            var objMot = new Dictionary<int, double>();
            var layerMot = new double[nL];
            bool anyLayer = false;
            // Each pose's time step since the previous pose is booked to that pose's role, tool,
            // object and layer; steps that are zero or go backwards are ignored.
            for (int i = 1; i < motion.Poses.Count; i++)
            {
                var pose = motion.Poses[i];
                double dt = pose.T - motion.Poses[i - 1].T;
                if (dt <= 0) continue;
                roleMot[pose.Role] = roleMot.GetValueOrDefault(pose.Role) + dt;
                toolMot[pose.Tool] = toolMot.GetValueOrDefault(pose.Tool) + dt;
                // Same wipe-tower rule as IsWipeTower, applied to the pose fields, so tower time
                // stays out of the per-object times.
                if (pose.Role != PathRole.WipeTower && !(pose.Role == PathRole.SupportTransition && pose.ObjectIndex < 0))
                    objMot[pose.ObjectIndex] = objMot.GetValueOrDefault(pose.ObjectIndex) + dt;
                if (pose.Layer >= 0 && pose.Layer < nL) { layerMot[pose.Layer] += dt; anyLayer = true; }
            }
            // Example: a first-order total of 1000 s and a motion total of 1200 s give scale 1.2,
            // which is used only when no pose carried a valid layer. If the first-order total is
            // zero, the motion time is split evenly over the layers.
            double scale = motion.PrintTimeS / t0;
            if (anyLayer) layerT = layerMot;
            else if (t0 > 0) for (int k = 0; k < nL; k++) layerT[k] *= scale;
            else if (nL > 0) for (int k = 0; k < nL; k++) layerT[k] = motion.PrintTimeS / nL;
            notes.Add($"Time from the motion plan: {motion.PrintTimeS:F1} s (first-order model {t0:F1} s, ratio {(t0 > 0 ? motion.PrintTimeS / t0 : double.NaN):F3}); per role / tool / object from the poses{(anyLayer ? ", per layer from MachinePose.Layer." : "; per layer the first-order times scaled to the motion total (the poses carry no layer index).")}");
            // From here the motion plan's role, tool and object times replace the first-order
            // ones, and tools with no poses get zero time. Change time is not added on top, so it
            // counts only as far as the poses carry it.
            total = motion.PrintTimeS;  roleT = roleMot;
            foreach (var sl in slots.Values) sl.Time = toolMot.GetValueOrDefault(sl.Tool);
            objT = objMot;
            // the motion plan knows the filament actually fed through the hotend: with a single
            // filament and no purge its total replaces the bead-volume filament.
            double motFil = motion.FilamentMm;
            // The swap needs exactly one slot and no modelled purge or prime, since only then do
            // bead volume and fed filament describe the same material.
            if (motFil > 0 && slots.Count == 1 && ch.PurgeMm3 + ch.PrimeMm3 <= 0)
            {
                var sl = slots.Values.First();
                // Example: 1.75 mm filament has an area of about 2.405 mm2, so 1000 mm of E is
                // about 2405 mm3. Printed and tower volumes are scaled by that over their sum,
                // which keeps their ratio. A difference over 2 % is noted.
                double areaM = Math.PI * sl.Diam * sl.Diam / 4;
                double totalV = sl.Printed + sl.Tower;
                double mil = motFil * areaM;
                double rel = totalV > 0 ? Math.Abs(mil - totalV) / totalV : 1;
                if (rel > 0.02) notes.Add($"Motion E total {motFil:F1} mm differs from the bead-volume filament {totalV / areaM:F1} mm by {rel * 100:F1} %; the motion value is used.");
                double scaleV = totalV > 0 ? mil / totalV : 1;
                // With no bead volume at all, the whole fed volume is booked as printed.
                sl.Printed = totalV > 0 ? sl.Printed * scaleV : mil;
                sl.Tower *= scaleV;
            }
        }
        else notes.Add($"Time from the first-order model ({source}); no timed motion plan was given.");

        // --- summaries --------------------------------------------------------------------------------
        var byTool = new List<FilamentUse>();
        foreach (var sl in slots.Values)
        {
            // Mass in grams is mm3 / 1000 times density in g/cm3, and cost is grams / 1000 times
            // the price per kg. Example: 10000 mm3 at 1.24 g/cm3 is 12.4 g, which costs 14.88 at
            // 1200 per kg. Length is volume over the filament cross-section.
            double used = sl.Printed + sl.Tower + sl.Purge;
            double area = Math.PI * sl.Diam * sl.Diam / 4;
            double mass = used / 1000 * sl.Density;
            double cost = mass / 1000 * sl.CostKg;
            byTool.Add(new FilamentUse(sl.Tool, sl.Name, sl.Type, sl.Diam, sl.Density, sl.CostKg,
                sl.Printed, sl.Tower, sl.Purge, used, area > 0 ? used / area : 0, mass, cost, sl.Time));
        }
        // The totals are sums over tools, so tower and purge waste are included in them.
        double totalMm3 = byTool.Sum(u => u.TotalMm3);
        double totalLen = byTool.Sum(u => u.LengthMm);
        double totalG = byTool.Sum(u => u.Grams);
        double totalCost = byTool.Sum(u => u.Cost);
        // currency_symbol defaults to empty, so amounts then print without a symbol.
        string cur = Cfg.Str(s, "currency_symbol", "");
        foreach (var u in byTool)
            notes.Add($"T{u.Tool} {u.Filament} ({u.Type}): {u.TotalMm3:F1} mm3 (printed {u.PrintedMm3:F1}, tower {u.TowerMm3:F1}, purge {u.PurgeMm3:F1}) -> {u.LengthMm:F1} mm of {u.DiameterMm:F2} mm -> {u.Grams:F2} g at {u.DensityGcm3:F2} g/cm3 -> {cur}{u.Cost:F2} at {cur}{u.CostPerKg:F0}/kg; {u.TimeS:F1} s active.");

        var byObj = new List<ObjectUse>();
        // The key set is the union of objects with volume and objects with time. Object -1
        // (changes and shared work) and objects with time but no printed volume therefore still
        // get a row.
        var objKeys = oObj.Keys.Union(objT.Keys).OrderBy(k => k);
        foreach (int o in objKeys)
        {
            double grams = 0, cost = 0;
            // Grams and cost come from the per-object, per-tool volumes, so an object printed with
            // several filaments uses each tool's density and price.
            foreach (var ((io, to), v) in oTool)
                if (io == o)
                {
                    var sl = SlotOf(to);
                    double mass = v / 1000 * sl.Density;
                    grams += mass;
                    cost += mass / 1000 * sl.CostKg;
                }
            // All negative indices share one label; a non-negative index past the end of
            // ObjectNames gets a generic name.
            string nm = o >= 0 ? (o < model.ObjectNames.Count ? model.ObjectNames[o] : $"object {o}") : "(shared: support, skirt, brim, tool / colour changes)";
            byObj.Add(new ObjectUse(o, nm, objT.GetValueOrDefault(o), oObj.GetValueOrDefault(o), grams, cost));
        }
        // Per-object notes are written only when there is more than one real object.
        if (byObj.Count(o => o.ObjectIndex >= 0) > 1)
            foreach (var o in byObj)
                notes.Add($"Object {o.ObjectIndex} {o.Name}: {o.TimeS:F1} s, {o.VolumeMm3:F1} mm3, {o.Grams:F2} g, {cur}{o.Cost:F2}.");

        double waste = byTool.Sum(u => u.WasteGrams);
        // Waste cost is the share of each tool's cost that its tower and purge volume make of that
        // tool's total volume.
        double wasteCost = byTool.Sum(u => u.TotalMm3 > 0 ? u.Cost * (u.TowerMm3 + u.PurgeMm3) / u.TotalMm3 : 0);
        // The waste figures are known only after the per-tool summaries, so they are filled into
        // the change summary here.
        ch = ch with { WasteGrams = waste, WasteCost = wasteCost };
        if (ch.ToolChanges + ch.ColorChanges + ch.Pauses > 0 || waste > 0)
            notes.Add($"{ch.ToolChanges} tool change(s) ({ch.ToolChangeTimeS:F0} s), {ch.ColorChanges} colour change(s) ({ch.ColorChangeTimeS:F0} s), {ch.Pauses} pause(s) ({ch.PauseTimeS:F0} s); waste {waste:F2} g ({cur}{wasteCost:F2}) - {ch.PurgeSource}.");

        notes.Add($"Total: {totalMm3:F1} mm3, {totalLen:F1} mm of filament, {totalG:F2} g, cost {cur}{totalCost:F2}.");

        // Check gets the final layer times, so with a motion plan the cooling test uses the
        // motion-based layer times.
        var pr = Check(model, motion, s, mach, SlotOf, segs, layerT);
        // The estimate and the report share the same notes list and layer time array.
        var est = new PrintEstimate(total, totalLen, totalG, totalCost, roleT, layerT, notes);
        return new EstimateReport(est, layerT, totalMm3, t0, source, pr, notes, byTool, byObj, ch);
    }

    // ------------------------------------------------------------------ tool / colour changes, pauses
    private static ChangeSummary Changes(SlicedModel model, ConfigSet s, Func<int, Slot> slotOf, List<string> notes, out Dictionary<int, double> timeByTool)
    {
        // Walks layer events and paths in print order and counts a tool change whenever the
        // extruding tool differs from the active one. Purge is modelled from the flush settings
        // only when the toolpaths hold no wipe-tower paths of their own.
        var tbt = new Dictionary<int, double>();
        timeByTool = tbt;
        double tcTime = Cfg.Float(s, "toolchange_time", 10);
        double colorTime = Cfg.Float(s, "color_change_time", 0);
        double pauseTime = Cfg.Float(s, "pause_time", 0);
        bool tower = Cfg.Bool(s, "wipe_tower", false);
        bool semm = Cfg.Bool(s, "single_extruder_multi_material", false);
        double flushDefault = Cfg.Float(s, "flush_volume_default", 140);
        double flushMul = Cfg.Float(s, "flush_multiplier", 1);
        double prime = Cfg.Float(s, "prime_volume", 45);
        // Reads a comma-separated square matrix row by row; an entry that is not a number becomes
        // NaN, which makes the whole matrix unusable below.
        double[] matrix = Cfg.Str(s, "flush_volumes_matrix", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? z : double.NaN)
            .ToArray();
        // Example: 16 entries give mn = 4. 15 entries also round to 4 but fail the square check,
        // so flush_volume_default is used for every change.
        int mn = (int)Math.Round(Math.Sqrt(matrix.Length));
        bool matrixOk = mn > 0 && mn * mn == matrix.Length && matrix.All(double.IsFinite);
        bool towerPaths = model.Layers.Any(l => l.Paths.Any(IsWipeTower));
        // Purge is modelled only when the wipe tower or single-extruder mode is on and the
        // toolpaths hold no tower paths; otherwise the tower volume is already counted from the
        // paths.
        bool modelPurge = !towerPaths && (tower || semm);

        int active = -1;
        int tc = 0, colorChanges = 0, pauses = 0;
        double purge = 0, primed = 0, tcT = 0;
        var used = new HashSet<int>();

        void Change(int to)
        {
            // The first tool seen just becomes active, with no change counted; a repeat of the
            // active tool does nothing.
            if (active < 0) { active = to; used.Add(to); return; }
            if (to == active) return;
            tc++;
            var sl = slotOf(to);
            // Change time, the base time plus the incoming filament's delay, is credited to the
            // incoming tool.
            double dt = tcTime + sl.ChangeDelay;
            tcT += dt;
            tbt[to] = tbt.GetValueOrDefault(to) + dt;
            if (modelPurge)
            {
                // Flush volume is looked up by outgoing row and incoming column, then scaled by
                // flush_multiplier. Example: tool 1 to tool 2 in a 4x4 matrix reads entry 6. Tools
                // outside the matrix use the default. With a tower enabled, the volume is raised
                // to the incoming filament's minimal purge.
                double v = (matrixOk && active < mn && to < mn ? matrix[active * mn + to] : flushDefault) * flushMul;
                if (tower) v = Math.Max(v, sl.MinPurge);
                sl.Purge += v;
                purge += v;
            }
            used.Add(to);
            active = to;
        }

        foreach (var lay in model.Layers)
        {
            foreach (var ev in lay.EventsBefore)
            {
                switch (ev.Kind)
                {
                    case LayerEventKind.ToolChange:
                        Change(ev.Extruder);
                        break;
                    case LayerEventKind.ColorChange:
                        colorChanges++;
                        // A colour change purges the default flush volume into the active tool's
                        // slot, unless tower paths already carry the waste or no tool is active
                        // yet.
                        if (active >= 0 && !towerPaths)
                        {
                            double v = flushDefault * flushMul;
                            slotOf(active).Purge += v;
                            purge += v;
                        }
                        break;
                    case LayerEventKind.Pause:
                        pauses++;
                        break;
                }
            }
            // Every extruding path with at least two points drives Change, so tool switches are
            // found from the paths even without explicit tool change events.
            foreach (var p in lay.Paths)
                if (p.Role is not (PathRole.Travel or PathRole.CustomGcode) && p.Points.Count > 1)
                    Change(p.Tool);
        }

        // Each used tool, counted once, gets one prime volume, but only when more than one tool
        // was used and purge is modelled.
        if ((tower || semm) && !towerPaths && used.Count > 1)
            foreach (int t in used)
            {
                slotOf(t).Purge += prime;
                primed += prime;
                purge += prime;
            }

        string source = towerPaths ? "wipe-tower paths in the toolpaths"
            : modelPurge ? (matrixOk ? $"flush_volumes_matrix ({mn}x{mn}) x {flushMul:G3}" : $"flush_volume_default {flushDefault:F0} mm3 x {flushMul:G3}") + (primed > 0 ? $", prime_volume {prime:F0} mm3 per tool" : "")
            : tc > 0 ? "no purge: separate nozzles without a wipe tower (ooze prevention)" : "no tool changes";
        if (colorChanges > 0 && !towerPaths)
            source += $"; colour changes purge flush_volume_default {flushDefault:F0} mm3 each (manual swap, estimate)";

        // Colour change and pause time have no tool of their own, so they are charged to the last
        // active tool, or to tool 0 if none was ever active.
        int last = active < 0 ? 0 : active;
        timeByTool[last] = timeByTool.GetValueOrDefault(last) + colorChanges * colorTime + pauses * pauseTime;
        // The purge passed on excludes priming, which is reported separately; the tower volume is
        // the bead volume of all wipe-tower paths. The two zeros are the waste figures that Run
        // fills in later.
        return new ChangeSummary(tc, colorChanges, pauses, tcT, colorChanges * colorTime, pauses * pauseTime,
            model.Layers.Sum(l => l.Paths.Where(IsWipeTower).Sum(p => p.Volume())),
            purge - primed, primed, 0, 0, source);
    }

    /// <summary>
    /// Sums per-plate estimates into one project estimate: totals, plus the filament used from
    /// the same spool on several plates combined (summed per filament name).
    /// </summary>
    public static ProjectEstimate Project(IEnumerable<PlateEstimate> plates)
    {
        // Plates are enumerated once into a list, which is reused for the notes and every sum.
        var list = plates.ToList();
        // Entries from different plates with the same filament name merge into one entry with Tool
        // -1. Volumes, length, mass, cost and time are summed, while diameter, density and price
        // per kg come from the first entry in the group.
        var grouped = list.SelectMany(p => p.Report.ByTool).GroupBy(u => u.Filament)
            .Select(g => g.First() with
            {
                Tool = -1,
                PrintedMm3 = g.Sum(u => u.PrintedMm3), TowerMm3 = g.Sum(u => u.TowerMm3), PurgeMm3 = g.Sum(u => u.PurgeMm3),
                TotalMm3 = g.Sum(u => u.TotalMm3), LengthMm = g.Sum(u => u.LengthMm), Grams = g.Sum(u => u.Grams),
                Cost = g.Sum(u => u.Cost), TimeS = g.Sum(u => u.TimeS)
            }).ToList();
        var notes = list.Select(p => $"{p.Plate}: {p.Report.Estimate.TimeS / 3600:F2} h, {p.Report.Estimate.FilamentG:F1} g, cost {p.Report.Estimate.Cost:F2}.").ToList();
        foreach (var f in grouped)
            notes.Add($"{f.Filament}: {f.Grams:F1} g ({f.LengthMm / 1000:F2} m), cost {f.Cost:F2}, of it waste {f.WasteGrams:F1} g.");
        // Project totals are plain sums of the plate estimates and their change summaries.
        return new ProjectEstimate(list,
            list.Sum(p => p.Report.Estimate.TimeS), list.Sum(p => p.Report.Estimate.FilamentMm),
            list.Sum(p => p.Report.Estimate.FilamentG), list.Sum(p => p.Report.Estimate.Cost),
            list.Sum(p => p.Report.Changes.WasteGrams),
            list.Sum(p => p.Report.Changes.ToolChanges), list.Sum(p => p.Report.Changes.ColorChanges), list.Sum(p => p.Report.Changes.Pauses),
            grouped, notes);
    }

    // ------------------------------------------------------------------------------ speeds per role
    private static double RoleSpeed(ConfigSet s, PathRole r, int layer)
    {
        // Picks a configured speed in mm/s by role. Overhang perimeters use Cfg.PercentOf against
        // the perimeter speed, and any unlisted role uses the perimeter speed.
        double peri = Cfg.Float(s, "perimeter_speed", 60);
        double sp = r switch
        {
            PathRole.ExternalPerimeter => Cfg.Float(s, "external_perimeter_speed", 40),
            PathRole.Perimeter => peri,
            PathRole.OverhangPerimeter => Cfg.PercentOf(s, "overhang_perimeter_speed", peri, 25),
            PathRole.GapFill => Cfg.Float(s, "gap_fill_speed", 30),
            PathRole.Infill => Cfg.Float(s, "infill_speed", 80),
            PathRole.SolidInfill => Cfg.Float(s, "solid_infill_speed", 70),
            PathRole.BottomSurface => Cfg.Float(s, "bottom_solid_infill_speed", 50),
            PathRole.TopSurface => Cfg.Float(s, "top_solid_infill_speed", 40),
            PathRole.Bridge => Cfg.Float(s, "bridge_speed", 25),
            PathRole.Ironing => Cfg.Float(s, "ironing_speed", 20),
            PathRole.Support or PathRole.SupportBase or PathRole.Tree or PathRole.WipeTower => Cfg.Float(s, "support_speed", 60),
            PathRole.SupportInterface => Cfg.Float(s, "support_interface_speed", 40),
            PathRole.Skirt or PathRole.Brim => Cfg.Float(s, "skirt_brim_speed", 40),
            PathRole.Travel or PathRole.CustomGcode => Cfg.Float(s, "travel_speed", 150),
            _ => peri
        };
        // On the first layer every non-travel role is capped at first_layer_speed; for example,
        // infill at 80 becomes 25.
        if (layer == 0 && r is not (PathRole.Travel or PathRole.CustomGcode))
            sp = Math.Min(sp, Cfg.Float(s, "first_layer_speed", 25));
        return sp > 0 ? sp : 10;   // a floor keeps the estimate finite
    }

    // ------------------------------------------------------------------ segments from toolpaths ------
    private sealed class Seg
    {
        /// <summary>
        /// The P and N pairs are the tip position and the nozzle direction at the start and end of
        /// the segment.
        /// </summary>
        public Vec3 P0, P1, N0, N1;
        public PathRole Role;
        public bool Extruding;
        public double Feed, L;                      // mm/s, mm
        /// <summary>
        /// Q0 and Q1 hold the joint coordinates X, Y, Z, B and C as returned by Gz.
        /// </summary>
        public double[] Q0 = new double[5], Q1 = new double[5];
        /// <summary>
        /// Plan fills U as the joint change divided by the tip path length L, so Q at tip distance
        /// s along the segment follows Q0 + s * U.
        /// </summary>
        public double[] U = new double[5];         // unit direction in joint space: Q = Q0 + s * U
        public double FlowArea, FlowFactor = 1;    // bead cross-section (mm2) and flow factor
        public int Layer, Tool, Obj;               // estimate bookkeeping
        public bool RestStart, RestEnd, JointOnly; // rests the planner must keep: move start/end, pose move
        public double VCap, ACap;                  // speed / acceleration caps of the move itself
        public double Extra;                       // retraction stops, seconds
        public bool Tower;                         // wipe tower: not counted per object
        public double Time;                        // final duration
    }

    /// <summary>
    /// Per-tool record that holds the filament settings read once by MakeSlot, plus the volumes
    /// (mm3) and time (s) that Run and Changes accumulate.
    /// </summary>
    private sealed class Slot
    {
        public int Tool;
        public string Name = "", Type = "";
        /// <summary>
        /// MaxVol is the lower of the filament and machine volumetric limits in mm3/s; for example,
        /// 15 against 24 gives 15.
        /// </summary>
        public double Diam, Density, CostKg, MaxVol, MinPurge, ChangeDelay;
        public MaterialClass Mat = Materials.Find("PLA");
        public double Printed, Tower, Purge, Time;
    }

    private static Slot MakeSlot(int tool, ConfigSet s, IReadOnlyList<ConfigSet>? toolFilaments)
    {
        // A per-tool filament set is used only when the list covers that tool index. F reads a key
        // from that set, falling back to s and then to the default.
        var f = toolFilaments != null && tool >= 0 && tool < toolFilaments.Count ? toolFilaments[tool] : null;
        double F(string key, double dflt) => Cfg.Float(f ?? s, key, Cfg.Float(s, key, dflt));
        var mat = Materials.FromSettings(f ?? s);
        // The name is the filament set's own name unless it is empty or "effective"; otherwise it
        // is a T<tool> label with the filament type. Density comes from the material class, not
        // from a settings key.
        return new Slot
        {
            Tool = tool,
            Mat = mat,
            Type = Cfg.Str(f ?? s, "filament_type", mat.Name),
            Name = f?.Name is { Length: > 0 } n && n != "effective" ? n : $"T{tool} {Cfg.Str(f ?? s, "filament_type", mat.Name)}",
            Diam = F("filament_diameter", 1.75),
            Density = mat.DensityGcm3,
            CostKg = F("filament_cost", 1200),
            MaxVol = Math.Min(F("filament_max_volumetric_speed", 15), Cfg.Float(s, "machine_max_volumetric_speed", 24)),
            MinPurge = F("filament_minimal_purge_on_wipe_tower", 15),
            ChangeDelay = F("filament_toolchange_delay", 0),
        };
    }

    private static List<Seg> BuildSegments(SlicedModel model, ConfigSet s, MachineModel mach, List<string> notes)
    {
        // Converts each layer's paths, in order, into straight segments in both tip space and
        // joint space, and inserts a travel wherever one path does not end where the next starts.
        // The closures below share prev, qPrev and cPrev, so the calls must follow print order.
        var segs = new List<Seg>();
        double travelSpeed = Cfg.Float(s, "travel_speed", 150);

        // retraction: length at retract and de-retract speed plus the z-hop up and down.
        // The stop is added to the first segment of every travel that retracts.
        double rLen = Cfg.Float(s, "retract_length", 0.8);
        double rSpeed = Cfg.Float(s, "retract_speed", 35);
        double deSpeed = Cfg.Float(s, "deretract_speed", 0);
        if (deSpeed <= 0) deSpeed = rSpeed;
        double rMin = Cfg.Float(s, "retract_before_travel", 1);
        double hop = Cfg.Float(s, "z_hop", 0.4);
        // Example: 0.8 mm at 35 mm/s both ways is about 0.046 s, plus two Z hop moves, each timed
        // from rest to rest.
        double retractTime = rLen > 0 && rSpeed > 0 ? rLen / rSpeed + rLen / deSpeed : 0;
        if (rLen > 0 && hop > 0) retractTime += 2 * Trapezoid(hop, 0, 0, mach.Z.VMax, mach.Z.AMax);

        // travels the toolpaths mark as retracting.
        bool useMark = model.Layers.Any(l => l.Paths.Any(p => p.Role == PathRole.Travel && p.Retract));
        if (useMark) notes.Add("Retraction on the travels Toolpath marked (ExtrusionPath.Retract); inserted travels between paths use retract_before_travel.");

        PathPoint? prev = null;
        double cPrev = 0;
        double[]? qPrev = null;
        bool prevTower = false;

        void Add(List<PathPoint> pts, ExtrusionPath? src, PathRole role, bool extruding, double feed, double flow,
                 int layer, int tool, int obj, bool? retract, bool tower)
        {
            // first marks where this call's segments begin, so the retraction stop can be put on
            // its first segment.
            int first = segs.Count;
            double len = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                // Example of the rounded bead area: width 0.45 and height 0.2 give (0.45 - 0.2 x
                // 0.2146) x 0.2, about 0.081 mm2. Non-extruding segments keep area 0.
                double area = 0;
                if (extruding && src != null)
                {
                    double w = src.Width;
                    // Per-point widths are used only when there is exactly one per point, and a
                    // segment then takes the mean of its two end widths. The modulo makes the
                    // closing segment of a closed path read the first width again.
                    if (src.PointWidths != null && src.PointWidths.Count == src.Points.Count)
                        w = 0.5 * (src.PointWidths[(i - 1) % src.PointWidths.Count] + src.PointWidths[i % src.PointWidths.Count]);
                    // rounded bead: rectangle w x h less the rounded corners
                    area = Math.Max(0, (w - src.Height * (1 - Math.PI / 4)) * src.Height);
                }
                var sg = new Seg
                {
                    P0 = pts[i - 1].P, P1 = pts[i].P, N0 = pts[i - 1].N, N1 = pts[i].N,
                    Role = role, Extruding = extruding, Feed = feed, Layer = layer,
                    FlowArea = area, FlowFactor = flow, Tool = tool, Obj = obj, Tower = tower,
                };
                // Q0 reuses the previous segment's end joints so joint positions stay continuous
                // along the chain; Gz is called once per new point and advances cPrev.
                sg.Q0 = qPrev ?? Gz(pts[i - 1]);
                sg.Q1 = Gz(pts[i]);
                qPrev = sg.Q1;
                sg.L = Vec3.Distance(sg.P0, sg.P1);
                len += sg.L;
                segs.Add(sg);
            }
            // Without an explicit flag, a travel retracts when its total length reaches
            // retract_before_travel. A retracting travel must start and end at rest, and its stop
            // time goes into Extra on its first segment.
            bool ret = retract ?? len >= rMin;
            if (role == PathRole.Travel && segs.Count > first && retractTime > 0 && ret)
            { segs[first].RestStart = true; segs[^1].RestEnd = true; segs[first].Extra += retractTime; }
        }

        // Gz: invert the 5-axis model to the joint setting (continuity with the previous C).
        double[] Gz(PathPoint p)
        {
            // The previous C angle is passed so the inverse can pick a C near it; the result then
            // becomes the next reference.
            var m = Kinematics5.Inverse(mach, p.P, p.N, cPrev);
            cPrev = m.CDeg;
            return [m.X, m.Y, m.Z, m.BDeg, m.CDeg];
        }

        // backward pass: travels take the wipe-tower flag of the next real path.
        bool[] BackTower(List<ExtrusionPath> paths)
        {
            // A travel or custom G-code path takes the tower flag of the nearest following real
            // path in the layer; travels after the last real path get false here.
            var t = new bool[paths.Count];
            bool nextTower = false;
            for (int i = paths.Count - 1; i >= 0; i--)
            {
                if (paths[i].Role is PathRole.Travel or PathRole.CustomGcode) t[i] = nextTower;
                else { t[i] = IsWipeTower(paths[i]); nextTower = t[i]; }
            }
            return t;
        }

        for (int li = 0; li < model.Layers.Count; li++)
        {
            var paths = model.Layers[li].Paths;
            var tw = BackTower(paths);
            // forward pass: travels also take the flag of the preceding real path
            bool nextTower = prevTower;
            for (int i = 0; i < paths.Count; i++)
                if (paths[i].Role is PathRole.Travel or PathRole.CustomGcode) tw[i] = tw[i] || nextTower; else nextTower = tw[i];

            for (int pi = 0; pi < paths.Count; pi++)
            {
                var p = paths[pi];
                // Empty paths add nothing and do not move prev.
                if (p.Points.Count == 0) continue;
                var pts = new List<PathPoint>(p.Points);
                // A closed path gets its first point appended, so the closing edge becomes a
                // segment.
                if (p.Closed && pts.Count > 1) pts.Add(pts[0]);
                bool travel = p.Role is PathRole.Travel or PathRole.CustomGcode;
                if (prev != null)
                {
                    // join the previous path with a travel unless it ends where this one starts
                    // with the same nozzle direction.
                    var a = prev.Value;
                    // Paths join without a travel only when the end and start points are within
                    // 1e-6 mm and the nozzle directions differ by less than 1e-4 rad.
                    bool join = !(Vec3.Distance(a.P, pts[0].P) < 1e-6 && a.N.Normalized().Dot(pts[0].N.Normalized()) > Math.Cos(1e-4));
                    // The inserted travel uses the next path's tool and object, and it counts as
                    // tower if either neighbour does.
                    if (join) Add([a, pts[0]], null, PathRole.Travel, false, travelSpeed, 1, li, p.Tool, p.ObjectIndex, null, tw[pi] || prevTower);
                }
                else qPrev = Gz(pts[0]);   // first position of the print
                // A path's own positive speed wins; otherwise the role speed for this layer is
                // used.
                double spd = p.Speed > 0 ? p.Speed : RoleSpeed(s, p.Role, li);
                Add(pts, p, p.Role, !travel, spd, p.FlowFactor, li, p.Tool, p.ObjectIndex,
                    useMark && p.Role == PathRole.Travel ? p.Retract : null, tw[pi]);
                prev = pts[^1];
                if (p.Role is not (PathRole.Travel or PathRole.CustomGcode)) prevTower = tw[pi];
            }
        }
        return segs;
    }

    // ------------------------------------------------------------------ first-order limited time model
    /// <summary>
    /// Each segment gets its own velocity cap (feed and per-axis speed limits along its joint-space
    /// direction) and acceleration cap; the junction speed between segments is limited by the per-axis
    /// jerk on the direction change and by a backward and a forward pass of reachable speed. Time of a
    /// move is a trapezoid / triangle profile honouring its caps.
    /// </summary>
    private static void Plan(List<Seg> segs, ConfigSet s, MachineModel m)
    {
        var lim = new[] { m.X, m.Y, m.Z, m.B, m.C };
        var jerk = new[] { Cfg.Float(s, "machine_max_jerk_x", 10), Cfg.Float(s, "machine_max_jerk_y", 10),
                           Cfg.Float(s, "machine_max_jerk_z", 0.4), Cfg.Float(s, "machine_max_jerk_b", 5),
                           Cfg.Float(s, "machine_max_jerk_c", 5) }; // units/s
        double aE = Cfg.Float(s, "machine_max_acceleration_extruding", 2000);
        double aT = Cfg.Float(s, "machine_max_acceleration_travel", 2000);

        foreach (var sg in segs)
        {
            var d = new double[5];
            for (int i = 0; i < 5; i++) d[i] = sg.Q1[i] - sg.Q0[i];
            // With less than 1e-6 mm of tip travel the segment only reorients. It is timed by its
            // slowest joint moving alone from rest to rest and keeps rest at both ends.
            if (sg.L < 1e-6)
            {
                // pose only: time of the slowest joint move, both ends at rest.
                sg.JointOnly = true; sg.RestStart = sg.RestEnd = true;
                double tj = 0;
                for (int i = 0; i < 5; i++) tj = Math.Max(tj, Trapezoid(Math.Abs(d[i]), 0, 0, lim[i].VMax, lim[i].AMax));
                sg.Time = tj;
                continue;
            }
            double v = sg.Feed, a = double.PositiveInfinity;
            // A non-positive configured acceleration leaves the cap open at first; per-axis limits
            // then set it, and if none applies it becomes 1e6.
            double aCap = sg.Extruding ? aE : aT;
            if (aCap > 0) a = aCap;
            for (int i = 0; i < 5; i++)
            {
                sg.U[i] = d[i] / sg.L;
                double au = Math.Abs(sg.U[i]);
                if (au > 1e-12)
                {
                    // Each axis caps speed and acceleration by its limit divided by that axis's
                    // share of the move. Example: a U of 0.6 for X with an X VMax of 200 caps the
                    // speed at about 333.
                    v = Math.Min(v, lim[i].VMax / au);
                    a = Math.Min(a, lim[i].AMax / au);
                }
            }
            sg.VCap = Math.Max(v, 1e-6);
            sg.ACap = double.IsFinite(a) ? a : 1e6;
        }

        // junction speeds, then backward / forward passes.
        int n = segs.Count;
        var jv = new double[n + 1];
        for (int k = 0; k <= n; k++)
        {
            if (k == 0 || k == n) { jv[k] = 0; continue; }
            var A = segs[k - 1]; var B = segs[k];
            // The first and last junctions, and any junction next to a pose-only move or a
            // retraction stop, are held at zero speed.
            if (A.JointOnly || B.JointOnly || A.RestEnd || B.RestStart) { jv[k] = 0; continue; }
            double v = Math.Min(A.VCap, B.VCap);
            for (int i = 0; i < 5; i++)
            {
                double du = Math.Abs(A.U[i] - B.U[i]);
                // Example: a 90 degree turn from +X to +Y changes U by 1 in both X and Y, so with
                // 10 mm/s jerk the corner speed is at most 10.
                if (du > 1e-12) v = Math.Min(v, jerk[i] / du);
            }
            jv[k] = Math.Max(0, v);
        }
        // Backward pass: a junction speed may not exceed what decelerating over the next segment
        // to the following junction allows. Example: sqrt(0 + 2 x 2000 x 1) is about 63 mm/s for a
        // 1 mm segment ending at rest. The forward pass applies the same bound for accelerating
        // from the previous junction.
        for (int k = n - 1; k >= 0; k--)
            if (!segs[k].JointOnly)
                jv[k] = Math.Min(jv[k], Math.Sqrt(jv[k + 1] * jv[k + 1] + 2 * segs[k].ACap * segs[k].L));
        for (int k = 0; k < n; k++)
            if (!segs[k].JointOnly)
                jv[k + 1] = Math.Min(jv[k + 1], Math.Sqrt(jv[k] * jv[k] + 2 * segs[k].ACap * segs[k].L));

        for (int k = 0; k < n; k++)
        {
            var sg = segs[k];
            if (sg.JointOnly) continue;
            sg.Time = Trapezoid(sg.L, jv[k], jv[k + 1], sg.VCap, sg.ACap);
        }
    }

    // trapezoid acceleration profile over L between junction speeds v0,v1 (each <= vc) and limit a.
    // Returns time. Both-end-stop: v0=v1=0. Falls back to L/vc without a finite positive acceleration.
    public static double Trapezoid(double L, double v0, double v1, double vc, double a)
    {
        // Zero length takes no time, a non-positive speed cap gives infinity, and without a finite
        // positive acceleration the move runs at vc throughout.
        if (L <= 0) return 0;
        if (vc <= 0) return double.PositiveInfinity;
        if (a <= 0 || !double.IsFinite(a)) return L / vc;
        v0 = Math.Min(v0, vc); v1 = Math.Min(v1, vc);
        // acc and dec are the distances needed to reach vc from v0 and to slow from vc to v1.
        // Example: L 100, both ends 0, vc 50 and a 1000 give 1.25 mm each, so the time is 0.05 +
        // 0.05 + 97.5 / 50 = 2.05 s.
        double acc = (vc * vc - v0 * v0) / (2 * a);
        double dec = (vc * vc - v1 * v1) / (2 * a);
        if (acc + dec <= L)
            return (vc - v0) / a + (vc - v1) / a + (L - acc - dec) / vc;
        // triangle: never reach vc.
        double apex = Math.Sqrt(Math.Max(0, (2 * a * L + v0 * v0 + v1 * v1) / 2));
        // In the triangle case the apex speed comes from accelerating and braking distances that
        // sum to L. Example: L 1, both ends 0 and a 1000 give an apex of about 31.6 and a time of
        // about 0.063 s. The apex is kept at least as high as the higher end speed.
        apex = Math.Max(apex, Math.Max(v0, v1));
        return Math.Max(0, (apex - v0) / a) + Math.Max(0, (apex - v1) / a);
    }

    // ------------------------------------------- printability: does each move fit the machine range
    private static PrintabilitySummary Check(SlicedModel model, MotionResult? motion, ConfigSet s, MachineModel mach,
        Func<int, Slot> slotOf, List<Seg> segs, double[] layerT)
    {
        // Scans every segment once for flow, envelope, bed, tilt, head clearance and axis rules,
        // counting hits and the first layer where each occurs; layer times are then checked for
        // cooling.
        var issues = new List<PrintIssue>();
        double slowT = Cfg.Float(s, "slow_down_layer_time", 8);
        double rMax = mach.WorkDiameter / 2, hMax = mach.WorkHeight;

        double maxFlow = 0, maxTilt = 0, maxRho = 0, maxZ = double.NegativeInfinity;
        double peakCap = 0;
        int nFlow = 0, nEnv = 0, nBed = 0, nTilt = 0, nAxis = 0, nHead = 0;
        int? fFlow = null, fEnv = null, fBed = null, fTilt = null, fAxis = null, fHead = null;
        string badAxis = "";
        bool anyE = false;

        for (int si = 0; si < segs.Count; si++)
        {
            var sg = segs[si];
            if (sg.Extruding && sg.L > 0) anyE = true;
            if (sg.Extruding && !sg.JointOnly)
            {
                var sl = slotOf(sg.Tool);
                double cap = sl.MaxVol > 0 ? sl.MaxVol : sl.Mat.TypicalMaxVolumetricSpeed;
                // Flow uses the segment's speed cap, not its planned speed, so it is the highest
                // flow the move allows.
                double flow = sg.FlowArea * sg.FlowFactor * sg.VCap;     // mm3/s
                if (flow > maxFlow) { maxFlow = flow; peakCap = cap; }
                // The 1.0001 factor lets a flow equal to the cap pass despite rounding.
                if (flow > cap * 1.0001) { nFlow++; fFlow ??= sg.Layer; }
            }
            // pose: the start of the first segment, then the end of every segment
            for (int end = si == 0 ? 0 : 1; end < 2; end++)
            {
                (Vec3 p, Vec3 nn, double[] q) = end == 0 ? (sg.P0, sg.N0, sg.Q0) : (sg.P1, sg.N1, sg.Q1);
                // Radius is the distance from the Z axis in XY; tilt is the angle of the nozzle
                // direction from +Z in degrees.
                double rho = Math.Sqrt(p.X * p.X + p.Y * p.Y);
                double tilt = Math.Acos(Math.Clamp(nn.Normalized().Z, -1, 1)) * 180 / Math.PI;
                maxRho = Math.Max(maxRho, rho); maxZ = Math.Max(maxZ, p.Z); maxTilt = Math.Max(maxTilt, tilt);
                if (sg.Extruding && (rho > rMax + 1e-6 || p.Z > hMax + 1e-6)) { nEnv++; fEnv ??= sg.Layer; }
                if (p.Z < -1e-6) { nBed++; fBed ??= sg.Layer; }
                // Tilt is compared with the magnitude of the B maximum, and non-extruding poses
                // count here too.
                if (tilt > Math.Abs(mach.B.Max) + 1e-6) { nTilt++; fTilt ??= sg.Layer; }
                // head collision vs bed under the nozzle
                if (sg.Extruding && tilt > 1 && p.Z < Kinematics5.HeadBedClearanceNeeded(tilt) - 1e-6)
                { nHead++; fHead ??= sg.Layer; }
                // Only the first axis problem's text is kept for the message; all of them are
                // counted.
                string? axProb = AxisProblem(mach, q);
                if (axProb != null) { nAxis++; fAxis ??= sg.Layer; if (badAxis.Length == 0) badAxis = axProb; }
            }
        }
        if (!anyE) issues.Add(new PrintIssue(IssueSeverity.Error, "no_extrusion", "The sliced model has no extrusion moves."));
        if (nFlow > 0) issues.Add(new PrintIssue(IssueSeverity.Warning, "volumetric_flow",
            $"{nFlow} extrusion moves need more than the filament / hotend flow limit (peak {maxFlow:F1} mm3/s against {peakCap:F1}); the hotend will under-extrude unless the speed is capped.", nFlow, fFlow));
        if (nEnv > 0) issues.Add(new PrintIssue(IssueSeverity.Error, "envelope", $"{nEnv} extrusion points leave the 5-axis work envelope (diameter {mach.WorkDiameter:F0} x {hMax:F0} mm).", nEnv, fEnv));
        if (nBed > 0) issues.Add(new PrintIssue(IssueSeverity.Error, "below_bed", $"{nBed} tip positions are below the bed (z < 0).", nBed, fBed));
        if (nTilt > 0) issues.Add(new PrintIssue(IssueSeverity.Error, "tilt_limit", $"{nTilt} poses tilt the nozzle more than the B limit of {mach.B.Max:F0} deg from vertical.", nTilt, fTilt));
        if (nHead > 0) issues.Add(new PrintIssue(IssueSeverity.Error, "head_bed_clearance", $"{nHead} tilted extrusion points are too low for the head to clear the bed (head model of toolpath.py: needs z >= max(12 sin B, 40 sin B - 25 cos B); 10.6 mm at 45 deg, 40 mm at 90 deg).", nHead, fHead));
        if (nAxis > 0) issues.Add(new PrintIssue(IssueSeverity.Error, "axis_limit", $"{nAxis} poses break a machine travel rule (first: {badAxis}). The C axis position assumed by this check is the kinematics.py default (part centred on C).", nAxis, fAxis));

        // layer time / cooling
        int nSlow = 0; int? fSlow = null; double minLayerT = double.PositiveInfinity;
        for (int i = 0; i < layerT.Length; i++)
        {
            // Layers with no time are skipped, so they neither count as too fast nor set the
            // shortest time.
            if (layerT[i] <= 0) continue;
            minLayerT = Math.Min(minLayerT, layerT[i]);
            if (layerT[i] < slowT) { nSlow++; fSlow ??= i; }
        }
        if (nSlow > 0) issues.Add(new PrintIssue(IssueSeverity.Warning, "layer_time", $"{nSlow} layers print faster than slow_down_layer_time = {slowT:F0} s (shortest {minLayerT:F1} s): too little time to cool; expect sagging unless the fan / slowdown compensates.", nSlow, fSlow));

        if (motion != null && motion.Violations.Count > 0)
            issues.Add(new PrintIssue(IssueSeverity.Error, "motion_violation", $"Motion planner reports {motion.Violations.Count} violation(s); first: {motion.Violations[0]}", motion.Violations.Count));

        foreach (var w in model.Warnings)
            issues.Add(new PrintIssue(IssueSeverity.Warning, "slicer_warning", w));

        // Printable means no issue has Error severity. The highest Z and the shortest layer time
        // are reported as 0 when no pose or timed layer set them.
        return new PrintabilitySummary(issues.All(i => i.Severity != IssueSeverity.Error), issues, maxFlow, maxTilt, maxRho, double.IsFinite(maxZ) ? maxZ : 0, double.IsFinite(minLayerT) ? minLayerT : 0, nSlow, model.Layers.Count);
    }

    /// <summary>
    /// Machine travel rules: B in its range, X up to its maximum, X above the head's path near the
    /// Z column at this B (interpolated <c>XMinByB</c> curve), the head cable loop past the Z carriage
    /// below X -133 at B under -15, plus the Y and Z linear ranges. Returns null when the pose is
    /// reachable, else the broken rule.
    /// </summary>
    public static string? AxisProblem(MachineModel m, double[] q)
    {
        // q is (X, Y, Z, B, C) as produced by Gz, and C is not checked. Rules are tested in order
        // and only the first broken one is returned; every bound except the cable loop rule has a
        // 1e-6 tolerance.
        double x = q[0], y = q[1], z = q[2], b = q[3];
        if (b < m.B.Min - 1e-6 || b > m.B.Max + 1e-6) return $"B {b:F1} outside +/-{m.B.Max:F0}";
        if (x > m.X.Max + 1e-6) return $"X {x:F1} above {m.X.Max:F0}";
        double xLo = XMinForB(m, b);
        if (x < xLo - 1e-6) return $"X {x:F1} below {xLo:F1} allowed at B {b:F1} (head vs Z carriage)";
        if (b < -15 && x < -133) return $"B {b:F1} with X {x:F1}: head cable loop hits the Z carriage (needs X >= -133)";
        if (y < m.Y.Min - 1e-6 || y > m.Y.Max + 1e-6) return $"Y {y:F1} outside {m.Y.Min:F0}..{m.Y.Max:F0}";
        if (z < m.Z.Min - 1e-6 || z > m.Z.Max + 1e-6) return $"Z {z:F1} outside {m.Z.Min:F0}..{m.Z.Max:F0}";
        return null;
    }

    private static double XMinForB(MachineModel m, double b)
    {
        // Points are read in ascending B order. Below the first point or above the last, the end
        // value holds; between points the X minimum is linear. Example: points (0, -100) and (30,
        // -40) give -70 at B 15.
        var c = m.XMinByB;
        // With no curve the plain X minimum applies.
        if (c.Count == 0) return m.X.Min;
        if (b <= c[0].B) return c[0].XMin;
        for (int i = 1; i < c.Count; i++)
            if (b <= c[i].B)
                return c[i - 1].XMin + (c[i].XMin - c[i - 1].XMin) * (b - c[i - 1].B) / (c[i].B - c[i - 1].B);
        return c[^1].XMin;
    }
}
