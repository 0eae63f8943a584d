using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing.Planning;

/// <summary>The placed footprint of the part on its platform - XY only (the tips' projections plus the floor's).</summary>
public sealed class FootGrid
{
    private readonly bool[] inside;
    private readonly int nx, ny;
    private readonly double x0, y0, cell;
    public double Area { get; }

    public FootGrid(IReadOnlyList<ExPolygon> region, double cell)
    {
        // Bounds grow by one cell. An empty region gives a single empty cell at the origin, so
        // Area is 0 and Points returns nothing.
        this.cell = cell; var b = region.Count > 0 ? Poly2.Bounds(region).Expand(cell) : new Box2(Vec2.Zero, new Vec2(cell, cell));
        // Ceiling and the lower bound of 1 keep at least one cell per axis.
        x0 = b.Min.X; y0 = b.Min.Y; nx = Math.Max(1, (int)Math.Ceiling(b.Width / cell)); ny = Math.Max(1, (int)Math.Ceiling(b.Height / cell));
        inside = new bool[nx * ny];
        var reg = region;
        System.Threading.Tasks.Parallel.For(0, ny, j =>
        {
            // Cells are tested at their centers; each row writes only its own slots.
            for (int i = 0; i < nx; i++) inside[j * nx + i] = reg.Count > 0 && Poly2.Contains(reg, new Vec2(x0 + (i + 0.5) * cell, y0 + (j + 0.5) * cell));
        });
        // Example: 100 inside cells of 0.5 mm give 25 mm2.
        Area = inside.Count(v => v) * cell * cell;
    }

    public bool Contains(double x, double y)
    {
        // Math.Floor, not a cast, so points just left of or below the grid map to -1 and are
        // rejected.
        int i = (int)Math.Floor((x - x0) / cell), j = (int)Math.Floor((y - y0) / cell);
        return i >= 0 && j >= 0 && i < nx && j < ny && inside[j * nx + i];
    }

    /// <summary>Tip sites ~step apart, inside.</summary>
    public List<Vec2> Points(double step)
    {
        var pts = new List<Vec2>();
        // Sites start half a step in and are filtered by cell lookup, so step and cell size are
        // independent.
        for (double y = y0 + step / 2; y < y0 + ny * cell; y += step)
            for (double x = x0 + step / 2; x < x0 + nx * cell; x += step)
                if (Contains(x, y)) pts.Add(new Vec2(x, y));
        return pts;
    }
}

/// <summary>The columns' sphere thickness as a function of height - GraphField gets its last consumer (deferred
/// since 0.1.11): tips on a uniform grid over the part, worst violator of the envelope under each tip's LOCAL
/// derivative (the bone is the same cone, turned by tan = gradient - no refilling loop). Only HEIGHT range pressed
/// into the tip's own basement counts (below the tip: printed part or the plate), sideways clearance and the head's
/// overhang are the user's judgment by contract.</summary>
public static class HeadClearance
{
    /// <summary>A field with its tangent multiplied by k - the same site at a scaled range (cone: arctan(k*tanA) at
    /// the same axis/R0 until the solid core; height field: the multiplier contract below).</summary>
    public static GraphField Scale(GraphField f, double k) => f switch
    {
        ConeField c => new ConeField(c.Axis, Math.Atan(k * c.TanA) * 180.0 / Math.PI, c.R0, c.Sense, c.FlatCore),
        HeightFieldField h => new HeightFieldField(h.Field.Scaled(k), h.Origin),
        _ => f
    };

    /// <summary>Largest fraction of the layer's full gradient at which the field clears the head.</summary>
    public static GraphField Limit(
        GraphField f, HeadEnvelope head, FootGrid part, FootGrid floor,
        double clearance, string what, List<string> notes, CancellationToken ct)
    {
        var full = Check(f, head, part, floor, clearance, ct);
        // Also holds when no tip was tested (Worst is negative infinity); the field is returned
        // unchanged.
        if (full.Worst <= 0) return f;
        double lo = 0, hi = 1;
        // Ten halvings pin the fraction to 1/1024. lo only takes values that cleared, so the
        // returned field has passed Check.
        for (int i = 0; i < 10; i++)                                         // bisection: the problem is monotone
        {
            var mid = 0.5 * (lo + hi);
            // Fields other than cone and height field come back from Scale unchanged, so every
            // step fails like the full check and the result is planar.
            if (Check(Scale(f, mid), head, part, floor, clearance, ct).Worst <= 0) lo = mid; else hi = mid;
        }
        var body = full.Body.Length > 0 ? full.Body : head.Source;
        // Below 5% of the gradient null is returned, meaning planar layers, with the reason put in
        // notes.
        if (lo < 0.05)
        {
            notes.Add($"{what}: head envelope - the {f.Describe()} layers would put the head {full.Worst:0.##} mm into printed material ({body}, near ({full.At.X:0.#}, {full.At.Y:0.#})); no safe amplitude: planar ({head.Source}, clearance {clearance:0.##} mm)");
            return null;
        }
        var g = Scale(f, lo);
        notes.Add($"{what}: head envelope - layer amplitude limited to {lo:P0} (max tilt {f.MaxTiltDeg:0.#} -> {g.MaxTiltDeg:0.#} deg): the full {f.Describe()} layers would put the head {full.Worst:0.##} mm into printed material ({body}, near ({full.At.X:0.#}, {full.At.Y:0.#})); {head.Source}, clearance {clearance:0.##} mm");
        return g;
    }

    /// <summary>Staircase columns: a stair tip's basement is the CYLINDER ITSELF down to the plate (the shells are the
    /// slicer's); clearance applies floor-FROM (the shell's own bottom points are the slicer's
    /// worry, not the head's). Tips on a radius x azimuth grid of every shell band.</summary>
    public static Result CheckShells(CylinderField f, double rFrom, double rTo, double zFloor,
        HeadEnvelope head, FootGrid baseFoot, double clearance)
    {
        var worst = new Result(double.NegativeInfinity, Vec2.Zero, "", 0);
        int tips = 0;
        const int nR = 6, nAz = 36;
        // a starts at 1, so radius rFrom itself is never sampled; the sixth band lies at rTo.
        for (int a = 1; a <= nR; a++)
        {
            double rr = rFrom + (rTo - rFrom) * a / nR;
            for (int j = 0; j < nAz; j++)
            {
                double az = 2 * Math.PI * j / nAz;
                var t = f.PointAt(az, rr, zFloor);
                var dir = t.XY - f.Axis;                              // fall direction = the radial one
                tips++;
                // Samples at 90° tilt, facing along the radial direction flipped by Sense.
                foreach (var (lp, bi) in head.Samples(90, dir * f.Sense))
                {
                    if (!baseFoot.Contains(t.X + lp.X, t.Y + lp.Y)) continue;
                    // Only the sample's height against clearance counts; the cylinder is material
                    // all the way down to the plate.
                    double violation = clearance - lp.Z;
                    if (violation > worst.Worst)
                        worst = new Result(violation, t.XY, bi < head.Profile.Count ? head.Profile[bi].Source : "", 0);
                }
            }
        }
        // Tips is always 6 * 36 = 216. If no sample fell in baseFoot, Worst stays negative
        // infinity.
        return worst with { Tips = tips };
    }

    public static Result Check(GraphField f, HeadEnvelope head,
        FootGrid part, FootGrid floor, double clearance, CancellationToken ct)
    {
        // TIPS: a uniform grid over the part. Step = finer on SMALL parts, coarser on large ones - the site count is
        // the time controller (the bisection must not drag), the envelope check is tens of ops per tip.
        var step = Math.Clamp(Math.Sqrt(Math.Max(1, part.Area)) / 40.0, 0.75, 3.0);
        // Example: part area 10000 mm2 gives a step of 100 / 40 = 2.5 mm; 400 mm2 gives 0.5,
        // clamped to 0.75.
        var tips = part.Points(step);
        // No tips gives negative infinity, which Limit reads as clearing.
        if (tips.Count == 0) return new Result(double.NegativeInfinity, Vec2.Zero, "", 0);
        double hMin = double.MaxValue, hMax = double.MinValue;
        foreach (var t in tips) { double hh = f.H(t.X, t.Y); hMin = Math.Min(hMin, hh); hMax = Math.Max(hMax, hh); }
        // Column-derivative bound (0.2.4): a key-holed head cannot always fit in the cone's SOLID CORE - above
        // about tipZ = hMax - hMin + clearance + eps + columns the body is simply unreachable INSIDE the part,
        // so the tip's own derivative there is an artifact (the tapered envelope would turn by it, the square
        // one does not).
        double zCap = hMax - hMin + clearance + 1.0;
        var worst = new (double W, Vec2 At, int Idx)[tips.Count];
        System.Threading.Tasks.Parallel.For(0, tips.Count, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct }, ti =>
        {
            var tip = tips[ti];
            double tipZ = f.H(tip.X, tip.Y);
            var g = f.GradH(tip.X, tip.Y);
            double tilt = Math.Atan(g.Length) * 180.0 / Math.PI;
            double w = double.NegativeInfinity; int at = -1;
            // Below-clearance ZONES (0.2.4): the body's own band z in [0, clearance) is a no-material envelope in
            // IN-LAYER terms - the plate under the footprint, the part's body under the overhang: a tip whose
            // profile will sweep INSIDE the part below clearance above its height point is deep in the part's own column
            foreach (var (lp, bi) in head.Samples(tilt, g))
            {
                if (lp.Z > zCap) continue;
                var tx = tip.X + lp.X; var ty = tip.Y + lp.Y;
                // Over the part the violation grows with how far the tip's height exceeds the
                // field at the sample point. Over the plate only the sample's own height against
                // clearance counts.
                if (part.Contains(tx, ty)) { double v = tipZ - f.H(tx, ty) + clearance - lp.Z; if (v > w) { w = v; at = bi; } }
                // floor may be null; the plate is then not checked.
                if (floor != null && floor.Contains(tx, ty)) { double v = clearance - lp.Z; if (v > w) { w = v; at = bi; } }   // above the plate
            }
            worst[ti] = (w, tip, at);
        });
        // Ties keep the earliest tip. If no sample landed on part or plate, W stays negative
        // infinity and Idx is -1.
        var pick = worst.OrderByDescending(x => x.W).First();
        // Idx is range-checked because it is -1 when no sample was inside.
        return new Result(pick.W, pick.At, pick.Idx >= 0 && pick.Idx < head.Profile.Count ? head.Profile[pick.Idx].Source : "", tips.Count);
    }

    /// <summary>Worst violation (mm, > 0 = digs up to that far) and its place.</summary>
    /// <param name="Tips">The number of tip sites tested - the bisection's cost monitor.</param>
    public sealed record Result(double Worst, Vec2 At, string Body, int Tips);
}
