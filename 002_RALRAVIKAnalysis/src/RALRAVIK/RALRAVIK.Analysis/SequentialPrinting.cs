using System;
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// Order and clearance check for by-object (sequential) printing: each object is printed completely before the next one starts,
/// and the machine's solids (head, X carriage, X beam) must clear every object already on the bed.
/// The table rotation C can be chosen per object, so an object may print at an angle where the machine's slim side faces the
/// finished objects. Objects sliced with a tilted nozzle are checked with the head's full reach around the tip and the beam
/// lowered by L (1 - cos B).
/// </summary>
public static class SequentialPrinting
{
    public static SequentialObject FromMesh(string name, TriangleMesh worldMesh, double maxTiltDeg = 0.0)
    {
        var hull = MeshTools.ConvexHull(worldMesh.Vertices.Select(v => new Vec2(v.X, v.Y)));
        // An empty mesh has height 0.
        double top = worldMesh.Vertices.Count == 0 ? 0.0 : worldMesh.Vertices.Max(v => v.Z);
        return new SequentialObject(name, hull, top, maxTiltDeg);
    }

    public static SequentialPlan Plan(Scene scene)
    {
        var printable = scene.Objects.Where(o => o.Printable).ToList();
        var cfg = scene.Effective();
        // Any mode other than planar is checked with the configured maximum tilt.
        double tilt = (StrategyModel.Parse(Cfg.Str(cfg, "slicing_mode", "planar")) == StrategyKind.Planar)
            ? 0.0
            : Cfg.Float(cfg, "max_tilt_angle", 60.0);
        return Plan(printable.Select(o => FromMesh(o.Name, o.WorldMesh(), tilt)).ToList(), cfg);
    }

    public static SequentialPlan Plan(
        IReadOnlyList<SequentialObject> objects,
        ConfigSet s,
        MachineEnvelope? envelope = null)
    {
        var env = envelope ?? MachineEnvelope.FromSettings(s);
        var mach = Cfg.Machine(s);
        // The stricter of the two clearance settings wins.
        double margin = Math.Max(Cfg.Float(s, "sequential_clearance_margin", 2.0), Cfg.Float(s, "collision_min_clearance", 0.0));
        // Example: step 15 gives 0, ±15 … ±165 and 180, which is 24 angles. Step 1 gives 360
        // angles, cut to 0, ±1 … ±31 and 32. Step 180 or more gives only 0 and possibly 180.
        double cStep = Math.Clamp(Cfg.Float(s, "sequential_c_step", 15.0), 1.0, 360.0);
        double firstZ = Cfg.Float(s, "first_layer_height", 0.25);
        // A first layer outside (0, 2] mm falls back to 0.25 mm.
        if (firstZ <= 0 || firstZ > 2) firstZ = 0.25;

        var notes = new List<string>();
        int n = objects.Count;
        var hulls = objects.Select(o => MeshTools.ConvexHull(o.Footprint)).ToArray();
        bool hasTilted = objects.Any(o => o.MaxTiltDeg > 1.0);

        // Table angles C to try: 0, then +/- each step up to 180 degrees; at most 64 so each angle fits one bit.
        var angles = new List<double> { 0.0 };
        // The tolerance keeps 180 when repeated additions of the step land a hair above it.
        for (double c = cStep; c < 180.0 + 1e-9; c += cStep)
        {
            angles.Add(c);
            // Only +180 is added, because -180 is the same table position.
            if (c < 180.0 - 1e-9) angles.Add(-c);
        }
        if (angles.Count > 64) angles = angles.Take(64).ToList();

        var (clearanceRadius, clearanceHeight, radiusSource, heightSource) = env.ClassicEquivalent(mach.WorkDiameter / 2.0, mach.CX);
        notes.Add(
            $"Envelope: {env.Source}; {env.Solids.Count} bodies (head, X carriage, X beam), margin {margin:F1} mm, first layer at {firstZ:F2} mm.");
        notes.Add(
            $"Classic equivalents for this machine: extruder_clearance_height = {clearanceHeight:F1} mm ({heightSource}), extruder_clearance_radius = {clearanceRadius:F1} mm ({radiusSource}) - conservative; the table rotation lets objects stand much closer on the head's slim side.");

        // conflict: bit i of conflict[v, u] set when object v, already printed, blocks object u at table angle angles[i].
        // Objects sliced with a tilted nozzle are only checked at angle 0; the other angles take that result.
        // meta keeps the first blocking solid and its height for each blocked pair and angle.
        var conflict = new ulong[n, n];
        var meta     = new Dictionary<(int v, int u, int i), (string dn, double dh)>();
        for (int u = 0; u < n; u++)
            for (int v = 0; v < n; v++)
                if (v != u)
                    for (int i = 0; i < angles.Count; i++)
                    {
                        if (objects[u].MaxTiltDeg > 1.0 && i > 0)
                        {
                            // This relies on i = 0 being evaluated first for the same pair, so bit
                            // 0 already holds the real result.
                            if ((conflict[v, u] & 1UL) != 0UL) conflict[v, u] |= 1UL << i;
                            continue;
                        }

                        var hit = Hit(env, objects[v], hulls[v], objects[u], hulls[u], angles[i], margin, firstZ, mach);
                        if (hit != null)
                        {
                            conflict[v, u] |= 1UL << i;
                            meta.TryAdd((v, u, i), hit.Value);
                        }
                    }

        // C# masks a ulong shift count to six bits, so 1UL << 64 would equal 1 and the mask would
        // become 0. With 64 angles every bit is therefore set directly.
        ulong all = angles.Count >= 64 ? ulong.MaxValue : ((1UL << angles.Count) - 1UL);

        // Try lower objects first, so the depth-first search below meets a feasible order early
        var byHeight = Enumerable.Range(0, n).OrderBy(i => objects[i].HeightMm).ThenBy(i => i).ToArray();

        var failed = new HashSet<ulong>();
        List<int>? found      = null;
        var        bestPartial = new List<int>();

        bool Search(List<int> order, ulong set)
        {
            // The longest prefix reached is kept so a failed plan can still report how far it got.
            if (order.Count > bestPartial.Count) bestPartial = new List<int>(order);
            if (order.Count == n) { found = new List<int>(order); return true; }

            // Reachability of the set depends only on its members, so orders that print the same set share one entry. Up to 20
            // objects dead sets are cached; beyond that the search follows only the first branch at each step.
            if (n <= 20 && failed.Contains(set)) return false;

            foreach (int k in byHeight)
            {
                if ((set & (1UL << k)) != 0) continue;
                ulong mask = all;
                // An angle stays usable only if no object printed so far blocks k at it. One C per
                // object must clear all of them together.
                foreach (int j in order) mask &= ~conflict[j, k];
                if (mask == 0) continue;          // no safe angle right now
                order.Add(k);
                if (Search(order, set | (1UL << k))) return true;
                order.RemoveAt(order.Count - 1);
                // Above 20 objects this makes the search greedy: a false result covers only the
                // first printable candidate at each step.
                if (n > 20) return false;
            }

            if (n <= 20) failed.Add(set);
            return false;
        }

        // The printed set is a ulong with one bit per object index, so the search only runs for 1
        // to 63 objects. Otherwise order stays empty and the plan reports nothing printable.
        if (n > 0 && n <= 63) Search(new List<int>(), 0UL);

        var order = found ?? bestPartial;

        // Table angle per object: the first clear angle in the list, 0 when none is clear
        var cDeg = new double[n];
        for (int idx = 0; idx < order.Count; idx++)
        {
            ulong mask = all;
            foreach (int j in order.Take(idx)) mask &= ~conflict[j, order[idx]];
            int h = 0;
            while (h < angles.Count && (mask & (1UL << h)) == 0) h++;
            // Every object in a searched order was added with a non-zero mask against the same
            // prefix, so the 0 fallback is not reached for it.
            cDeg[order[idx]] = h < angles.Count ? angles[h] : 0.0;
        }

        var conflicts = new List<SequentialConflict>();
        if (found == null)
        {
            // For each object left out of the order, list every other object that blocks it at every table angle
            var done = order.ToList();
            foreach (int k in Enumerable.Range(0, n).Where(k => !done.Contains(k)))
            {
                // Printed objects are checked first, then the other left-out objects. A pair is
                // only reported when it blocks at every angle.
                foreach (int x in done.Concat(Enumerable.Range(0, n).Where(x => x != k && !done.Contains(x))))
                {
                    if ((conflict[x, k] & all) != all) continue;
                    // A pair blocked at every angle has bit 0 set, which came from Hit (directly,
                    // or copied for tilted objects), so the angle-0 entry normally exists.
                    var (dn, dh) = meta.GetValueOrDefault((x, k, 0), ("?", 0.0));
                    conflicts.Add(new SequentialConflict(x, k, 0.0, dn, dh, objects[x].HeightMm,
                        $"'{objects[x].Name}' ({objects[x].HeightMm:F1} mm) is hit by {dn} (from {dh:F1} mm above the tip) at every table angle while '{objects[k].Name}' prints - move them apart, lower one, or print it after."));
                }
            }
            // No single pair blocks at all angles, so the failure comes from combining angle
            // constraints.
            if (conflicts.Count == 0)
                notes.Add("No order lets every object print: each pair alone is possible, but the combination is not - increase the spacing.");
            notes.Add($"NOT PRINTABLE by object: at most {order.Count} of {n} objects in a row ({string.Join(" -> ", order.Select(i => objects[i].Name))}).");
        }
        else
        {
            notes.Add("Printable by object: " + string.Join(" -> ", order.Select(i => $"{objects[i].Name} (C {cDeg[i]:F0} deg)")) + ".");
        }
        if (hasTilted)
            notes.Add(
                "Objects sliced with a tilted nozzle are checked with the head's full reach around the tip (C turns during their print) " +
                "and the beam lowered by L (1 - cos B); by-object printing of 5-axis objects is otherwise unverified.");
        return new SequentialPlan(found != null, order, cDeg, conflicts, clearanceRadius, clearanceHeight, env.RadiusProfile(), notes);
    }

    /// <summary>Null when <paramref name="ok"/> can start printing (first layer at <paramref name="z0"/>) with <paramref name="oi"/> already on the bed at table angle <paramref name="cDeg"/>; otherwise the name of the first solid that hits and that solid's base above the tip.</summary>
    private static (string SolidName, double Height)? Hit(MachineEnvelope env, SequentialObject oi, List<Vec2> hi, SequentialObject ok, List<Vec2> hk, double cDeg, double margin, double z0, MachineModel mach)
    {
        double c = cDeg * Math.PI / 180.0;
        double cc = Math.Cos(c), sc = Math.Sin(c);
        List<Vec2> Rot(List<Vec2> h) => h.Select(v => new Vec2(cc * v.X - sc * v.Y, sc * v.X + cc * v.Y)).ToList();
        // Both hulls turn about the table origin, so their spacing from each other is unchanged.
        // Only their position against the unrotated machine solids changes.
        var a = Rot(hi);
        var b = Rot(hk);

        // Overlapping footprints block at any height.
        if (!Separated(a, b, 0.0))
            return ("the object itself (footprints overlap)", 0.0);

        // Nozzle tilt of the object being printed; zero for untilted objects.
        double bmax = ok.MaxTiltDeg > 1.0 ? ok.MaxTiltDeg * Math.PI / 180.0 : 0.0;

        // Y extent of the printing object's footprint, over which the carriage outline is swept.
        double ymin = b.Count > 0 ? b.Min(v => v.Y) : 0.0;
        double ymax = b.Count > 0 ? b.Max(v => v.Y) : 0.0;

        foreach (var s in env.Solids.OrderBy(b => b.BottomMm))
        {
            double bz = s.BottomMm;
            if (bmax > 0.0)
            {
                // With a tilted nozzle the beam is lowered by L (1 - cos B) and the head's solids by their tilted reach.
                bz = s.Group == EnvelopeGroup.Gantry
                    ? s.BottomMm - mach.PivotL * (1.0 - Math.Cos(bmax))
                    : Math.Max(0.0, s.BottomMm * Math.Cos(bmax) - s.Reach * Math.Sin(bmax));
            }
            // Solids are taken lowest first, so the first hit reported is the lowest blocking
            // solid.
            if (oi.HeightMm + margin <= z0 + bz) continue;
            List<Vec2> t;
            if (s.Group == EnvelopeGroup.Gantry)
            {
                if (bmax > 0.0)
                {
                    // For tilted objects any gantry solid below the finished object's top counts as a hit.
                    return (s.Name, bz);
                }
                // Gantry outline relative to the table centre, swept across the printing object's Y extent
                var shifted = s.Outline.Select(v => new Vec2(v.X - mach.CX, v.Y)).ToList();
                // The hull of the outline at ymin and at ymax covers every Y position in between.
                t = MeshTools.ConvexHull(shifted.Select(v => v + new Vec2(0, ymin)).Concat(shifted.Select(v => v + new Vec2(0, ymax))));
            }
            else if (bmax > 0.0)
            {
                double reach = s.Reach + mach.PivotL * Math.Sin(bmax);    // reach of the tilted head around the tip
                // Dividing by cos(π/16) makes the 16-gon's edges touch the circle, so the polygon
                // contains the full reach. Example: reach 20 puts the vertices at about 20.39.
                var md = Enumerable.Range(0, 16).Select(k => new Vec2(reach * Math.Cos(k * Math.PI / 8), reach * Math.Sin(k * Math.PI / 8)) / Math.Cos(Math.PI / 16)).ToList();
                // This covers every place the head can occupy while the tip is anywhere over the
                // footprint.
                t = Minkowski(b, md);
            }
            else
            {
                t = Minkowski(b, s.Outline.ToList());
            }
            if (Separated(a, t, margin)) continue;
            return (s.Name, bz);
        }
        return null;
    }

    private static List<Vec2> Minkowski(List<Vec2> a, List<Vec2> b)
    {
        // For convex inputs, the hull of all pairwise sums is their Minkowski sum.
        var r = new List<Vec2>(a.Count * b.Count);
        foreach (var p in a) foreach (var q in b) r.Add(p + q);
        return MeshTools.ConvexHull(r);
    }

    /// <summary>True when <paramref name="a"/> and <paramref name="b"/> are more than <paramref name="gap"/> apart (SAT over both edge sets; point and segment sets also try the line between the centres).</summary>
    private static bool Separated(List<Vec2> a, List<Vec2> b, double gap)
    {
        // An empty set never blocks.
        if (a.Count == 0 || b.Count == 0) return true;
        foreach (var verts in new[] { a, b })
        {
            int m = verts.Count;
            // A single point has no edges, so it contributes no axis.
            if (m == 1) continue;
            for (int i = 0; i < m; i++)
            {
                var e = verts[(i + 1) % m] - verts[i];
                // Zero-length edges from repeated vertices give no usable normal.
                if (e.Length < 1e-12) continue;
                var axis = new Vec2(-e.Y, e.X) / e.Length;
                double minA = double.MaxValue, maxA = double.MinValue, minB = double.MaxValue, maxB = double.MinValue;
                foreach (var p in a) { double d = p.Dot(axis); minA = Math.Min(minA, d); maxA = Math.Max(maxA, d); }
                foreach (var p in b) { double d = p.Dot(axis); minB = Math.Min(minB, d); maxB = Math.Max(maxB, d); }
                // The comparison is strict, so sets exactly gap apart count as not separated.
                if (minB - maxA > gap || minA - maxB > gap)
                    return true;
            }
        }
        // A point or segment has too few edge normals to separate it, so the line between the
        // centres is tried as well.
        if (a.Count <= 2 || b.Count <= 2)
        {
            var ca = a.Aggregate(Vec2.Zero, (s, p) => s + p) / a.Count;
            var cb = b.Aggregate(Vec2.Zero, (s, p) => s + p) / b.Count;
            var axis = cb - ca;
            if (axis.Length > 1e-12)
            {
                axis /= axis.Length;
                double maxA = a.Max(p => p.Dot(axis));
                double minB = b.Min(p => p.Dot(axis));
                if (minB - maxA > gap)
                    return true;
            }
        }
        return false;
    }
}
