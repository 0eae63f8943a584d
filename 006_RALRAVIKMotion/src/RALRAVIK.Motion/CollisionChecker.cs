using System.Diagnostics;
using RALRAVIK.Contracts;

namespace RALRAVIK.Motion;

/// <summary>
/// Dry run of a planned motion for crashes: at each pose the head's clearance bodies (<see cref="HeadGeometry"/>) and the
/// machine's carriage and gantry (<see cref="MachineBodies"/>) are measured against the material printed before that pose
/// and against the bed (the plane z = 0 of the part frame). Head primitives are in the head frame: the nozzle tip at
/// <see cref="HeadGeometry.NozzleTip"/>, +Z along the nozzle axis toward the B pivot, +X the way a positive B tilts the
/// axis. Machine bodies are in the untilted B-pivot frame: the carriage follows X, Y and Z, the gantry only Y and Z.
/// </summary>
public sealed class CollisionChecker : ICollisionChecker
{
    private const double Cell = 2.0;     // cell size of the printed-material grid, mm
    private const double Voxel = 0.5;    // the printed material keeps one bead point per voxel, mm
    private const double Window = 1.0;   // clearances beyond the asked clearance plus this are not measured (read as infinite)
    private const double CellReach = Cell * 0.8660254 + 1.0;   // a cell's half diagonal plus the widest bead radius
    private const int Block = 4;         // cells per side of a block of the occupied-cell index
    private const double BlockReach = Block * Cell * 0.8660254 + 1.0;

    private readonly MachineModel? _machine;
    private readonly HeadGeometry? _head;
    private readonly MachineBodies? _bodies;
    private readonly string? _profilesDir;

    public CollisionChecker(MachineModel? machine = null, HeadGeometry? head = null, MachineBodies? bodies = null,
        string? profilesDir = null)
    {
        _machine = machine;
        _head = head;
        _bodies = bodies;
        _profilesDir = profilesDir;
    }

    /// <summary>Every pose checked: the report's violations, with the colliding poses in <see cref="MotionResult.CollisionPoses"/>.</summary>
    public IReadOnlyList<string> Check(SlicedModel model, MotionResult motion, ConfigSet settings, IProgressSink progress)
    {
        var r = Analyse(motion, settings, progress, null, 0, null);
        motion.CollisionPoses.Clear();
        for (int i = 0; i < motion.Poses.Count; i++)
            if (r.PartClearance[i] < 0 || r.BedClearance[i] < 0) motion.CollisionPoses.Add(i);
        return r.Violations;
    }

    private readonly record struct Bead(double X, double Y, double Z, double R);

    /// <summary>Clearances of the poses <paramref name="mask"/> selects (all when null); a part clearance below
    /// <paramref name="clearance"/> or a bed clearance below 0 is a violation.</summary>
    public CollisionReport Analyse(MotionResult motion, ConfigSet settings, IProgressSink progress, Func<int, bool>? mask,
        double clearance, object? extra)
    {
        var sw = Stopwatch.StartNew();
        var machine = MachineModels.FromSettings(settings, _machine);
        var k = new Kinematics(machine);
        var (head, headSource) = _head is not null ? (_head, _head.Source) : HeadGeometry.Resolve(settings, _profilesDir);
        var (bodies, bodySource) = _bodies is not null ? (_bodies, _bodies.Source) : MachineBodies.Resolve(settings, _profilesDir);
        var r = new CollisionReport
        {
            Head = head, HeadSource = headSource, MachineSource = bodySource,
            MachineBodies = bodies.Carriage.Concat(bodies.Gantry).ToList(),
        };
        var prims = head.Primitives.Concat(r.MachineBodies).ToList();
        // 0 head, 1 carriage, 2 gantry
        var kind = head.Primitives.Select(_ => 0).Concat(bodies.Carriage.Select(_ => 1)).Concat(bodies.Gantry.Select(_ => 2)).ToArray();
        var corners = prims.Select(p => Enumerable.Range(0, 8).Select(f => new Vec3((f & 1) != 0 ? p.BoxMax.X : p.BoxMin.X,
            (f & 2) != 0 ? p.BoxMax.Y : p.BoxMin.Y, (f & 4) != 0 ? p.BoxMax.Z : p.BoxMin.Z)).ToArray()).ToArray();

        var poses = motion.Poses;
        int n = poses.Count;
        r.PartClearance = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        r.BedClearance = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        r.PartPrimitive = Enumerable.Repeat(-1, n).ToArray();
        r.BedPrimitive = Enumerable.Repeat(-1, n).ToArray();
        var tips = poses.Select(p => k.Forward(p.X, p.Y, p.Z, p.B, p.C).P).ToArray();

        // printed material: bead points in grid cells, with the top of each column over the part's footprint
        double x0 = 0, y0 = 0;
        int nx = 0, ny = 0;
        var printed = Enumerable.Range(0, n).Where(i => poses[i].Extruding).ToList();
        if (printed.Count > 0)
        {
            x0 = printed.Min(i => tips[i].X);
            y0 = printed.Min(i => tips[i].Y);
            nx = (int)((printed.Max(i => tips[i].X) - x0) / Cell) + 1;
            ny = (int)((printed.Max(i => tips[i].Y) - y0) / Cell) + 1;
        }
        var cells = new Dictionary<(int, int, int), List<Bead>>();
        var blocks = new Dictionary<(int, int, int), List<(int, int, int)>>();
        var top = Enumerable.Repeat(double.NegativeInfinity, nx * ny).ToArray();
        var voxels = new HashSet<(long, long, long)>();
        double win = Math.Max(clearance, 0) + Window;
        r.BuildMs = sw.Elapsed.TotalMilliseconds;

        for (int i = 0; i < n; i++)
        {
            if ((i & 4095) == 0)
            {
                progress.Token.ThrowIfCancellationRequested();
                progress.Report("collision", (double)i / Math.Max(1, n), $"pose {i}/{n}");
            }
            var q = poses[i];
            if (mask is null || mask(i))
            {
                double b = q.B * PyMath.DegToRad, c = -q.C * PyMath.DegToRad;
                double sb = Math.Sin(b), cb = Math.Cos(b), c2 = Math.Cos(c), s2 = Math.Sin(c);
                var tip = tips[i];
                var ex = new Vec3(c2 * cb, s2 * cb, -sb);
                var ey = new Vec3(-s2, c2, 0);
                var ez = new Vec3(c2 * sb, s2 * sb, cb);
                var cx = new Vec3(c2, s2, 0);
                var pivot = tip + ez * machine.PivotL;
                double part = double.PositiveInfinity, bed = double.PositiveInfinity;
                int partAt = -1, bedAt = -1;
                for (int j = 0; j < prims.Count; j++)
                {
                    var prim = prims[j];
                    if (!prim.ClearanceBody) continue;
                    // the body's frame in the part frame: world = o + R local
                    var (ax, ay, az) = kind[j] == 0 ? (ex, ey, ez) : (cx, ey, Vec3.UnitZ);
                    var o = kind[j] switch
                    {
                        0 => tip - (ax * head.NozzleTip.X + ay * head.NozzleTip.Y + az * head.NozzleTip.Z),
                        1 => pivot,
                        _ => pivot - cx * q.X,
                    };
                    Vec3 World(Vec3 l) => o + ax * l.X + ay * l.Y + az * l.Z;

                    // bed: the body's lowest point, measured where its bounding sphere comes near
                    if (World(prim.BoundCenter).Z - prim.BoundRadius < Math.Min(bed, win))
                    {
                        var low = World(Lowest(prim, new Vec3(ax.Z, ay.Z, az.Z))).Z;
                        if (low < bed) { bed = low; bedAt = j; }
                    }

                    if (top.Length == 0) continue;
                    var lo = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
                    var hi = -lo;
                    foreach (var cn in corners[j])
                    {
                        var w = World(cn);
                        lo = new Vec3(Math.Min(lo.X, w.X), Math.Min(lo.Y, w.Y), Math.Min(lo.Z, w.Z));
                        hi = new Vec3(Math.Max(hi.X, w.X), Math.Max(hi.Y, w.Y), Math.Max(hi.Z, w.Z));
                    }
                    lo -= new Vec3(win, win, win);
                    hi += new Vec3(win, win, win);
                    int i0 = Math.Max(0, (int)Math.Floor((lo.X - x0) / Cell)), i1 = Math.Min(nx - 1, (int)Math.Floor((hi.X - x0) / Cell));
                    int j0 = Math.Max(0, (int)Math.Floor((lo.Y - y0) / Cell)), j1 = Math.Min(ny - 1, (int)Math.Floor((hi.Y - y0) / Cell));
                    int k0 = (int)Math.Floor(lo.Z / Cell), k1 = (int)Math.Floor(hi.Z / Cell);
                    void Measure(int gx, int gy, int gz, List<Bead> cell)
                    {
                        // a cell whose centre is farther from the body than the cell reaches holds nothing nearer
                        var cc = new Vec3(x0 + (gx + 0.5) * Cell, y0 + (gy + 0.5) * Cell, (gz + 0.5) * Cell) - o;
                        if (prim.Sdf(cc.Dot(ax), cc.Dot(ay), cc.Dot(az)) - CellReach > Math.Min(part, win)) return;
                        foreach (var p in cell)
                        {
                            r.WindowChecks++;
                            if (p.X < lo.X || p.X > hi.X || p.Y < lo.Y || p.Y > hi.Y || p.Z < lo.Z || p.Z > hi.Z) continue;
                            r.ExactChecks++;
                            var d = new Vec3(p.X, p.Y, p.Z) - o;
                            var dist = prim.Sdf(d.Dot(ax), d.Dot(ay), d.Dot(az)) - p.R;
                            if (dist < part) { part = dist; partAt = j; }
                        }
                    }
                    // walk the occupied cells, block by block, when there are fewer of them than cells in the body's box
                    if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) * (k1 - k0 + 1) > cells.Count)
                    {
                        foreach (var ((bx, by, bz), members) in blocks)
                        {
                            var bc = new Vec3(x0 + (bx + 0.5) * Block * Cell, y0 + (by + 0.5) * Block * Cell, (bz + 0.5) * Block * Cell) - o;
                            if (prim.Sdf(bc.Dot(ax), bc.Dot(ay), bc.Dot(az)) - BlockReach > Math.Min(part, win)) continue;
                            foreach (var (gx, gy, gz) in members)
                                if (gx >= i0 && gx <= i1 && gy >= j0 && gy <= j1 && gz >= k0 && gz <= k1) Measure(gx, gy, gz, cells[(gx, gy, gz)]);
                        }
                        continue;
                    }
                    for (int gy = j0; gy <= j1; gy++)
                        for (int gx = i0; gx <= i1; gx++)
                        {
                            if (top[gy * nx + gx] < lo.Z) { r.HeightFieldSkips++; continue; }
                            for (int gz = k0, gz1 = (int)Math.Floor(Math.Min(hi.Z, top[gy * nx + gx]) / Cell); gz <= gz1; gz++)
                                if (cells.TryGetValue((gx, gy, gz), out var cell)) Measure(gx, gy, gz, cell);
                        }
                }
                r.PartClearance[i] = part; r.PartPrimitive[i] = partAt;
                r.BedClearance[i] = bed; r.BedPrimitive[i] = bedAt;
                if (part < clearance) r.PartViolations++;
                if (bed < 0) r.BedViolations++;
            }

            if (q.Extruding)
            {
                var t = tips[i];
                if (!voxels.Add(((long)Math.Floor(t.X / Voxel), (long)Math.Floor(t.Y / Voxel), (long)Math.Floor(t.Z / Voxel)))) continue;
                int gx = Math.Clamp((int)((t.X - x0) / Cell), 0, nx - 1), gy = Math.Clamp((int)((t.Y - y0) / Cell), 0, ny - 1);
                var key = (gx, gy, (int)Math.Floor(t.Z / Cell));
                if (!cells.TryGetValue(key, out var cell))
                {
                    cells[key] = cell = new();
                    var bk = (gx / Block, gy / Block, Math.DivRem(key.Item3, Block, out int rem) - (rem < 0 ? 1 : 0));
                    if (!blocks.TryGetValue(bk, out var members)) blocks[bk] = members = new();
                    members.Add(key);
                }
                cell.Add(new Bead(t.X, t.Y, t.Z, q.Width / 2));
                top[gy * nx + gx] = Math.Max(top[gy * nx + gx], t.Z);
                r.BeadSamples++;
            }
        }

        if (r.PartViolations > 0)
        {
            var (c, i) = r.MinPart();
            r.Violations.Add($"collision: {r.PartViolations} poses bring the head closer than {clearance:0.###} mm to the printed part " +
                $"(closest {c:F2} mm: {r.Body(r.PartPrimitive[i]).Label} at pose {i}, layer {poses[i].Layer})");
        }
        if (r.BedViolations > 0)
        {
            var (c, i) = r.MinBed();
            r.Violations.Add($"collision: {r.BedViolations} poses bring the head into the bed " +
                $"(deepest {-c:F2} mm: {r.Body(r.BedPrimitive[i]).Label} at pose {i}, layer {poses[i].Layer})");
        }
        r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        progress.Report("collision", 1.0, $"{r.PartViolations} part / {r.BedViolations} bed violations");
        return r;
    }

    /// <summary>The primitive's point lowest along <paramref name="up"/> (its own frame).</summary>
    private static Vec3 Lowest(HeadPrimitive p, Vec3 up) => p switch
    {
        CylinderPrimitive cy => cy.Lowest(up),
        HullPrimitive h => h.Points.MinBy(v => v.Dot(up)),
        _ => p.Samples.MinBy(v => v.Dot(up)),
    };
}
