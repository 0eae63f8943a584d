/*
 * Builds the infill polylines for one layer from a pattern name, a fill area and a PatternContext.
 * Canonical maps a requested name onto an entry of Known; Generate then derives the line distance
 * from ctx.Spacing, the density (capped at 1) and, for the cubic patterns, ctx.Level, and lays out
 * lines over the area's bounding box widened by one line width. Most generators return unclipped
 * lines, and Generate clips them to the area in a single final step. Line patterns come from
 * Family in the world frame. Honeycomb, cross hatch, Hilbert and cross build in a frame turned by
 * the negative layer angle and rotate their points back with Geo.Rot. Concentric rings bypass
 * clipping, and lightning yields an empty result; the Sierpinski cache is shared under a lock and
 * the octagram length constant is computed lazily once.
 */
using System.Numerics;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath.Infill;

/// <summary>Infill pattern generation: pattern name normalisation and the per pattern line sets
/// laid out in the world frame and clipped to the fill area.</summary>
internal static class Patterns
{
    /// <summary>
    /// Aliases return their target directly. Any other normalised name is returned only if it is in
    /// Known; otherwise the normalised name is reported through warnings, when a list is given, and
    /// rectilinear is used.
    /// </summary>
    public static string Canonical(string p, List<string>? warnings = null)
    {
        p = Cfg.Norm(p);
        switch (p)
        {
            case "rectilineargrid": return "grid";
            case "tetrahedral": return "octet";
            case "lines": return "line";
            case "hilbert": return "hilbertcurve";
            case "archimedean": return "archimedeanchords";
            case "octagram": return "octagramspiral";
            case "honeycomb3d": return "3dhoneycomb";
        }
        // Every alias target above is itself in Known, so this check only matters for names that
        // reach it unchanged.
        if (Array.IndexOf(Known, p) >= 0) return p;
        warnings?.Add($"unknown infill pattern '{p}'; using rectilinear");
        return "rectilinear";
    }

    // Alternating patterns rotate a quarter turn every odd layer.
    private static bool Alternates(string p) => p is "rectilinear" or "zigzag" or "line" or "monotonic" or "monotonicline";

    /// <summary>
    /// Example: AngleDeg 45 gives 135 for rectilinear on layer 3 and 45 on layer 2; with
    /// NoAlternate, or for grid or alignedrectilinear, every layer stays at 45.
    /// </summary>
    public static double LayerAngle(string p, PatternContext ctx) =>
        ctx.AngleDeg + ((!ctx.NoAlternate && Alternates(p) && (ctx.Layer & 1) == 1) ? 90.0 : 0.0);

    /// <summary>
    /// Chooses the layout per pattern and fills the PatternResult fields that branch sets. Fields a
    /// branch does not touch keep their defaults, so only the single-family line patterns set
    /// Connect, ConnectAll, Monotonic and Unidirectional.
    /// </summary>
    public static PatternResult Generate(string pattern, List<ExPolygon> area, PatternContext ctx)
    {
        var res = new PatternResult();
        // An empty area or a density of zero (up to 1e-6) returns the empty result with no lines.
        if (area.Count == 0 || ctx.Density <= 1e-6) return res;
        Box2 bb = Geo.Bounds(area).Expand(ctx.Width); // one extra line width so edge lines clear
        double D = ctx.Spacing;
        // Densities above 1 are capped, so the spacing never drops below ctx.Spacing; lvl =
        // 2^Level only widens the cubic family spacing.
        double dens = Math.Min(ctx.Density, 1.0);
        double lvl = Math.Pow(2, ctx.Level);
        var output = new List<List<Vec2>>();
        double ang = LayerAngle(pattern, ctx);
        switch (pattern)
        {
            case "rectilinear": case "alignedrectilinear": case "zigzag": case "line":
            case "monotonic": case "monotonicline":
            {
                double dd = D / dens;
                Family(output, bb, ang, dd, 0, ctx, 0);
                res.LineDistance = dd; res.LineAngle = ang * Math.PI / 180.0;
                // line and monotonicline leave their lines unconnected, zigzag asks for every line
                // to be joined, and monotonicline is the only unidirectional pattern.
                res.Connect = pattern != "line" && pattern != "monotonicline";
                res.ConnectAll = pattern == "zigzag";
                res.Monotonic = pattern == "monotonic" || pattern == "monotonicline";
                res.Unidirectional = pattern == "monotonicline";
                break;
            }
            case "grid":
            {
                // With two families, doubling the spacing keeps the line length per area at
                // dens/D, the same as one family at D/dens; spacing 0.4 at density 0.2 gives 4.0
                // per direction.
                double dd = 2 * D / dens;
                Family(output, bb, ang, dd, 0, ctx, 0);
                Family(output, bb, ang + 90, dd, 0, ctx, 0);
                res.LineDistance = dd;
                break;
            }
            case "triangles": case "stars": case "trihexagon":
            {
                // Three families at 3D/dens keep the same total length per area. trihexagon moves
                // the 60 degree family by half a spacing and stars moves the 120 degree family;
                // triangles moves none.
                double dd = 3 * D / dens;
                Family(output, bb, ang, dd, 0, ctx, 0);
                Family(output, bb, ang + 60, dd, pattern == "trihexagon" ? dd / 2 : 0, ctx, 0);
                Family(output, bb, ang + 120, dd, pattern == "stars" ? dd / 2 : 0, ctx, 0);
                res.LineDistance = dd;
                break;
            }
            case "adaptivecubic": case "cubic": case "supportcubic":
            {
                // The nonzero zc makes Family move each family with Z, or bend it over a
                // non-planar surface, while 2^Level spreads the lines further apart.
                double dd = 3 * D / dens * lvl;
                double zc = 1.0 / Sqrt2; // d(coord)/dz of the wave
                Family(output, bb, ang, dd, 0, ctx, zc);
                Family(output, bb, ang + 120, dd, 0, ctx, zc);
                Family(output, bb, ang + 240, dd, 0, ctx, zc);
                res.LineDistance = dd;
                break;
            }
            case "octet": case "quartercubic":
            {
                double dd = 4 * D / dens;
                double shift = pattern == "octet" ? 0.5 : 0.0;
                // The double modulo keeps v in [0, dd) for negative Z as well; octet adds dd to Z
                // before the division by sqrt 2, so its pairs run out of phase with quartercubic.
                double v = ((ctx.Z + shift * dd * 2) / Sqrt2 % dd + dd) % dd;
                // Folding gives a triangular wave in [0, dd/2]. Example: dd 4, Z 2 and
                // quartercubic give 2/sqrt2 ≈ 1.414, already under 2, and the width clamps of 1.8
                // and 0.2 leave it at 1.414.
                v = Math.Min(v, dd - v);
                v = Math.Min(v, dd / 2 - ctx.Width / 2); // keeps the two members of a pair apart
                // The lower bound is applied last, so if dd is under two widths, v ends at
                // Width/2.
                v = Math.Max(v, ctx.Width / 2);
                // Each direction gets a pair of families at +v and -v around the same grid; the
                // pairs approach and separate as Z rises.
                Family(output, bb, ang, dd, v, ctx, 0);
                Family(output, bb, ang, dd, -v, ctx, 0);
                Family(output, bb, ang + 90, dd, v, ctx, 0);
                Family(output, bb, ang + 90, dd, -v, ctx, 0);
                res.LineDistance = dd;
                break;
            }
            case "gyroid":
                output = Gyroid.Generate(bb, ctx, ang);
                break;
            case "honeycomb":
                output = Honeycomb(bb, ctx, ang);
                break;
            case "3dhoneycomb":
                output = Honeycomb3D(bb, ctx);
                break;
            case "crosshatch":
                output = CrossHatch(bb, ctx, ang);
                break;
            case "cross": case "cross3d":
                output = Cross(bb, ctx, ang, pattern == "cross3d");
                break;
            case "hilbertcurve":
                output = Hilbert(bb, ctx, ang);
                // Solid Hilbert fill packs its points closer in Hilbert by this factor, and
                // FlowScale reports the same factor alongside the lines.
                if (ctx.Density >= 0.999) res.FlowScale = SolidHilbertTighten;
                break;
            case "archimedeanchords":
                output = Archimedean(bb, ctx, ang);
                break;
            case "octagramspiral":
                output = Octagram(bb, ctx, ang);
                break;
            case "concentric":
                // The remainder output is discarded here. Loops stay unclipped because the rings
                // are already inside the area.
                res.Loops = Concentric(area, ctx, MOps.Plain, out _);
                res.Connect = false;
                return res; // loops are their own paths; nothing to clip
            case "lightning":
                return res;
            default:
                // Every canonical name has its own case above, so this branch only serves names
                // that did not pass through Canonical, laying single parallel lines at D/dens.
                Family(output, bb, ang, D / dens, 0, ctx, 0);
                break;
        }
        // Clipping can split one generated line into several pieces; any piece shorter than two
        // points is dropped.
        res.Lines = PolyOps.ClipLines(output, area).Where(l => l.Count >= 2).ToList();
        return res;
    }

    /// <summary>
    /// Hilbert uses this to shrink its step for solid fill, and Generate reports it as FlowScale.
    /// </summary>
    public const double SolidHilbertTighten = 0.93;

    private static readonly double Sqrt2 = Math.Sqrt(2.0);
    private static readonly double Sqrt3 = Math.Sqrt(3.0);

    public static readonly string[] Known =
    {
        "rectilinear", "alignedrectilinear", "zigzag", "line", "monotonic", "monotonicline", "grid",
        "triangles", "trihexagon", "stars", "cubic", "adaptivecubic", "quartercubic", "octet", "supportcubic",
        "lightning", "concentric", "honeycomb", "3dhoneycomb", "gyroid", "hilbertcurve", "archimedeanchords",
        "octagramspiral", "crosshatch", "cross", "cross3d",
    };

    /// <summary>
    /// About 1.309 (1 + (sqrt5 - 1)/4); Honeycomb3D multiplies the spacing by it before dividing by
    /// density.
    /// </summary>
    public static readonly double Honeycomb3DFactor = 1.0 + (Math.Sqrt(5.0) - 1.0) / 4.0;

    /// <summary>
    /// Keyed by recursion depth and accessed only inside a lock on itself, so concurrent layers
    /// build each depth once.
    /// </summary>
    private static readonly Dictionary<int, List<Vec2>> SierpinskiCache = new();

    // === parallel lines of the world frame =================================================
    // Lines of direction dirDeg spaced D apart across the box, offset by phase; with a Z
    // coefficient the offset follows the layer height, or the surface when it is not planar.
    public static void Family(List<List<Vec2>> output, Box2 bb, double dirDeg, double D, double phase,
                            PatternContext ctx, double zCoef)
    {
        // A spacing of zero or below adds nothing, and it also avoids dividing by zero further
        // down.
        if (D <= 1e-6) return;
        double dr = dirDeg * Math.PI / 180.0;
        var along = new Vec2(Math.Cos(dr), Math.Sin(dr));
        // Points on one family line share the same dot product with this vector, which serves as
        // the line's coordinate.
        var across = new Vec2(-along.Y, along.X); // unit vector of constant coordinate
        double cMin = double.MaxValue, cMax = double.MinValue, tMin = double.MaxValue, tMax = double.MinValue;
        // The coordinate and along-line ranges come from projecting the four box corners, which is
        // enough to cover the whole box for any direction.
        foreach (var c in bb.Corners())
        {
            double cu = c.Dot(across), ta = c.Dot(along);
            cMin = Math.Min(cMin, cu); cMax = Math.Max(cMax, cu);
            tMin = Math.Min(tMin, ta); tMax = Math.Max(tMax, ta);
        }
        // On a planar surface a Z coefficient only moves the phase by zCoef * Z, so the lines stay
        // straight; only a non-planar surface bends them.
        bool wave = zCoef != 0 && !ctx.Planar;
        double phaseC = phase + (zCoef != 0 && !wave ? zCoef * ctx.Z : 0.0);
        double zLo = 0, zHi = 0;
        if (wave)
        {
            zLo = double.MaxValue; zHi = double.MinValue;
            foreach (var c in bb.Corners().Append(bb.Center))
            {
                double q = ctx.Surface.To3D(c).Z;
                zLo = Math.Min(zLo, q); zHi = Math.Max(zHi, q);
            }
        }
        // A bent line may cross the box at coordinates shifted by up to zCoef times the surface
        // height range, so the index range is widened by that amount plus one spacing each side.
        double loG = wave ? (cMin - zCoef * Math.Max(zHi, zLo) - Math.Abs(zCoef) * (zHi - zLo) - D) : cMin;
        double hiG = wave ? (cMax - zCoef * Math.Min(zHi, zLo) + Math.Abs(zCoef) * (zHi - zLo) + D) : cMax;
        // Example, planar: cMin -10, cMax 10, phase 0.5 and D 2 give n from -5 to 4, so lines at
        // coordinates -9.5 to 8.5.
        long nStart = (long)Math.Ceiling((loG - phaseC) / D);
        long nEnd = (long)Math.Floor((hiG - phaseC) / D);
        // An oversized line count drops the whole family rather than emitting part of it.
        if (nEnd - nStart > 200000) return; // degenerate geometry guard
        for (long n = nStart; n <= nEnd; n++)
        {
            double cIso = phaseC + n * D;
            if (!wave)
            {
                // Straight lines overhang the projected box by one unit at both ends so clipping,
                // not the generator, sets their endpoints.
                output.Add(new List<Vec2> { across * cIso + along * (tMin - 1), across * cIso + along * (tMax + 1) });
                continue;
            }
            double span = tMax - tMin + 2;
            // One sample about every 0.5 along the line, never fewer than 2 or more than 4000.
            int samples = System.Math.Clamp((int)Math.Ceiling(span / 0.5), 2, 4000);
            var line = new List<Vec2>(samples + 1);
            // First guess for the sample at the near end: the coordinate corrected by the surface
            // height at the straight position.
            double seedC = cIso + zCoef * ctx.Surface.To3D(across * cIso + along * (tMin - 1)).Z;
            for (int s = 0; s <= samples; s++)
            {
                double t = tMin - 1 + span * s / samples;
                double cc = seedC;
                // Newton iteration for the coordinate c where c - zCoef * surfaceZ(c, t) equals
                // cIso, with a central difference slope over ±1e-3, for at most six steps.
                for (int it = 0; it < 6; it++)
                {
                    double f = cc - zCoef * ctx.Surface.To3D(across * cc + along * t).Z - cIso;
                    double fp = 1 - zCoef * (ctx.Surface.To3D(across * (cc + 1e-3) + along * t).Z
                                             - ctx.Surface.To3D(across * (cc - 1e-3) + along * t).Z) / 2e-3;
                    // Clamping the slope magnitude to at least 0.2 limits each step to five times
                    // the residual, which keeps the iteration from jumping when the surface is
                    // steep.
                    if (Math.Abs(fp) < 0.2) fp = Math.Sign(fp == 0 ? 1 : fp) * 0.2; // bounded damping
                    double step = f / fp;
                    cc -= step;
                    if (Math.Abs(step) < 1e-7) break;
                }
                seedC = cc; // continuity along t keeps the family line on one branch of the wave
                line.Add(across * cc + along * t);
            }
            output.Add(line);
        }
    }

    // === honeycomb =========================================================================
    private static List<List<Vec2>> Honeycomb(Box2 bb, PatternContext ctx, double angleDeg)
    {
        // Finds the cell size Z by fixed-point iteration: each pass models density as line length
        // per cell area times D and scales Z by the square root of the ratio to the target.
        double D = ctx.Spacing, dens = Math.Min(ctx.Density, 1.0);
        double xHalf = D / 2;
        // Starting guess, where xHalf is half a spacing, the inset of each column's walls from the
        // column edge.
        double Z = 8 * D / (3 * Sqrt3 * dens);
        for (int it = 0; it < 20; it++)
        {
            double side = Sqrt3 / 2 * Z;
            double d = Math.Max(side - 2 * xHalf, 0);
            double lenOct = Math.Sqrt(d * d + Z * Z / 4);
            double want = (2 * Z + 2 * lenOct) * D / (3 * Z * side);
            Z *= Math.Sqrt(want / dens);
        }
        // Columns are sqrt3/2 * Z wide, and each column's zigzag repeats every 3Z.
        double colStep = Sqrt3 / 2 * Z, rowStep = 3 * Z;
        double cs = Math.Cos(angleDeg * Math.PI / 180), sn = Math.Sin(angleDeg * Math.PI / 180);
        Box2 bbL = RotatedBox(bb, -angleDeg * Math.PI / 180);
        // One extra column and row on each side so the pattern still covers the box after turning
        // back.
        int cLo = (int)Math.Floor(bbL.MinX / colStep) - 1, cHi = (int)Math.Ceiling(bbL.MaxX / colStep) + 1;
        double yOff = rowStep;
        int rLo = (int)Math.Floor(bbL.MinY / yOff) - 1, rHi = (int)Math.Ceiling(bbL.MaxY / yOff) + 1;
        var output = new List<List<Vec2>>();
        for (int c = cLo; c <= cHi; c++)
        {
            bool even = (c & 1) == 0;
            // Even columns start at their right inset and odd columns at their left. At each
            // column boundary the two neighbours therefore run straight segments one spacing (2 *
            // xHalf) apart, and these pairs form the hexagon walls.
            double alongLo = c * colStep + xHalf, alongHi = (c + 1) * colStep - xHalf;
            double x0 = even ? alongHi : alongLo, x1 = even ? alongLo : alongHi; // zigzag
            var line = new List<Vec2>();
            for (int r = rLo; r <= rHi; r++)
            {
                double yb = r * yOff;
                // Each repeat is a diagonal, a straight run of length Z, a second diagonal back,
                // and then the straight run leading into the next repeat.
                line.Add(new Vec2(x0, yb)); line.Add(new Vec2(x1, yb + Z / 2));
                line.Add(new Vec2(x1, yb + 1.5 * Z)); line.Add(new Vec2(x0, yb + 2 * Z));
            }
            line.Add(new Vec2(x0, (rHi + 1) * yOff)); // exit the cell edge before the rotation & clip
            // Odd columns are reversed so consecutive columns run in opposite directions.
            if ((c & 1) == 1) line.Reverse();
            output.Add(line.Select(p => Geo.Rot(p, cs, sn)).ToList());
        }
        return output;
    }

    /// <summary>
    /// Bounding box of the box corners turned by th. Generators pass the negative layer angle so
    /// their local grid covers the area once turned back.
    /// </summary>
    private static Box2 RotatedBox(Box2 bb, double th)
    {
        double ct = Math.Cos(th), sn = Math.Sin(th);
        Box2 outp = Box2.Empty;
        foreach (var c in bb.Corners()) outp = outp.Include(Geo.Rot(c, ct, sn));
        return outp;
    }

    // === 3d honeycomb ======================================================================
    // One honeycomb sheet per layer, alternating orientation with the layer parity.
    private static List<List<Vec2>> Honeycomb3D(Box2 bb, PatternContext ctx)
    {
        double dens = Math.Min(ctx.Density, 1.0);
        // Example: Spacing 0.4 at density 0.5 gives D ≈ 0.4 * 1.309 / 0.5 ≈ 1.047.
        double D = ctx.Spacing * Honeycomb3DFactor / dens;
        double steps = ctx.Z / D, L = Sqrt2;
        // Triangular wave of Z / D with period sqrt2 ranging over [-0.5, 0.5]: 0.5 at the start of
        // a period and -0.5 halfway through.
        double zOff = (Math.Abs(((steps % L + L) % L) - L / 2) / L * 4 - 1) * 0.5;
        double d = Math.Abs(zOff);
        // Even layers run their lines along X and odd layers along Y.
        bool horizontal = (ctx.Layer & 1) == 0;
        var output = new List<List<Vec2>>();
        double spanA0 = horizontal ? bb.MinX : bb.MinY, spanA1 = horizontal ? bb.MaxX : bb.MaxY;
        double spanB0 = horizontal ? bb.MinY : bb.MinX, spanB1 = horizontal ? bb.MaxY : bb.MaxX;
        long alLo = (long)Math.Floor(spanA0 / D) - 1, alHi = (long)Math.Ceiling(spanA1 / D) + 1;
        long brLo = (long)Math.Floor(spanB0 / D) - 1, brHi = (long)Math.Ceiling(spanB1 / D) + 1;
        // Above four million cells, no lines are produced for the layer.
        if ((alHi - alLo) * (brHi - brLo) > 4_000_000) return output;
        for (long alt = alLo; alt <= alHi; alt++)
        {
            var line = new List<Vec2>();
            for (long br = brLo; br <= brHi; br++)
            {
                // The offset side flips with the parity of cell plus line index, so neighbouring
                // lines bend toward and away from each other. The segment ends are pulled in by
                // d/2 of a cell, where d is the wave magnitude.
                double sgn = (br + alt) % 2 == 0 ? 1 : -1;
                double al = (alt + sgn * zOff) * D;
                double br0 = (br + d / 2) * D, br1 = (br + 1 - d / 2) * D;
                line.Add(horizontal ? new Vec2(al, br0) : new Vec2(br0, al));
                line.Add(horizontal ? new Vec2(al, br1) : new Vec2(br1, al));
            }
            if ((alt & 1) == 1) line.Reverse(); // boustrophedon, no travel back to the edge
            output.Add(line);
        }
        return output;
    }

    // === cross hatch =======================================================================
    // Parallel lines that hold one orientation for a stretch of Z, then pass through zigzag
    // transition layers into the perpendicular orientation and back.
    private static List<List<Vec2>> CrossHatch(Box2 bb, PatternContext ctx, double angleDeg)
    {
        static Vec2 P(bool alongX, double along, double across) =>
            alongX ? new Vec2(along, across) : new Vec2(across, along);

        double dens = Math.Min(ctx.Density, 1.0);
        double D = ctx.Spacing / dens;
        // One period of 6D holds 2D of one orientation, D of transition, 2D of the other, and D
        // back. With D = 1, Z in [0, 2) is swapped and straight, [2, 3) ramps, [3, 5) is unswapped
        // and straight, and [5, 6) ramps back.
        double prewalk = 2 * D, postwalk = D, span = 2 * (prewalk + postwalk);
        // The double modulo keeps z in [0, span) for negative Z.
        double z = ((ctx.Z % span) + span) % span;
        bool swap; double degree;
        if (z < prewalk) { swap = true; degree = 0; }
        else if (z < prewalk + postwalk)
        {
            // degree rises from 0 to 1 in the first half of the ramp and falls back in the second
            // half; the orientation changes at the midpoint, where the zigzag is steepest.
            double ramp = (z - prewalk) / postwalk;
            if (ramp < 0.5) { swap = true; degree = 2 * ramp; }
            else { swap = false; degree = 2 * (1 - ramp); }
        }
        else if (z < 2 * prewalk + postwalk) { swap = false; degree = 0; } // the other family
        else
        {
            double ramp = (z - 2 * prewalk - postwalk) / postwalk;
            if (ramp < 0.5) { swap = false; degree = 2 * ramp; }
            else { swap = true; degree = 2 * (1 - ramp); }
        }
        // A zigzag of slope degree is sqrt(1 + degree²) times longer than its span, so widening
        // the pitch by the same factor keeps the line length per area at 1/D.
        double pitch = D * Math.Sqrt(1 + degree * degree);
        double tha = angleDeg * Math.PI / 180;
        double cs = Math.Cos(tha), sn = Math.Sin(tha);
        Box2 bbL = RotatedBox(bb, -tha);
        var output = new List<List<Vec2>>();
        double across0 = swap ? bbL.MinY : bbL.MinX, across1 = swap ? bbL.MaxY : bbL.MaxX;
        double along0 = swap ? bbL.MinX : bbL.MinY, along1 = swap ? bbL.MaxX : bbL.MaxY;
        // The pitch sets both the line spacing and the zigzag step along each line, and one step
        // of padding on each side covers the box.
        long aLo = (long)Math.Floor(across0 / pitch) - 1, aHi = (long)Math.Ceiling(across1 / pitch) + 1;
        double alongStep = pitch;
        long tLo = (long)Math.Floor(along0 / alongStep) - 1, tHi = (long)Math.Ceiling(along1 / alongStep) + 1;
        for (long a = aLo; a <= aHi; a++)
        {
            var seg = new List<Vec2>();
            if (degree < 1e-9)
            {
                seg.Add(P(swap, tLo * alongStep, a * pitch)); seg.Add(P(swap, tHi * alongStep, a * pitch));
            }
            else
            {
                for (long t = tLo; t <= tHi; t++)
                {
                    // The sign flips with t + a, so at the same t adjacent lines bend toward each
                    // other; at degree 1 each deflection is half a pitch and neighbouring lines
                    // touch.
                    long q = ((t + a) % 2 == 0) ? 1L : -1L;
                    seg.Add(P(swap, t * alongStep, a * pitch + q * degree * alongStep / 2));
                }
            }
            output.Add(seg.Select(p => Geo.Rot(p, cs, sn)).ToList());
        }
        return output;
    }

    // === hilbert curve =====================================================================
    private static List<List<Vec2>> Hilbert(Box2 bb, PatternContext ctx, double angleDeg)
    {
        double dens = Math.Min(ctx.Density, 1.0);
        double step = ctx.Spacing / dens; // solid fill is tightened a little
        if (ctx.Density >= 0.999) step *= SolidHilbertTighten;
        double tha = angleDeg * Math.PI / 180;
        double cs = Math.Cos(tha), sn = Math.Sin(tha);
        Box2 b = RotatedBox(bb, -tha);
        // Snapping the origin to the step grid keeps curve points at the same world positions on
        // every layer with the same angle.
        double ox = Math.Floor(b.MinX / step) * step, oy = Math.Floor(b.MinY / step) * step;
        double span = Math.Max(b.MaxX - ox, b.MaxY - oy) / step + 2;
        // n is the smallest power of two, up to 4096, that spans the box in steps plus two.
        int n = 1;
        while (n < span && n < 4096) n *= 2;
        long count = (long)n * n;
        // At 4096 the grid has about 16.8 million cells, so it exceeds this limit and the layer
        // gets no Hilbert lines.
        if (count > 16_000_000) return new List<List<Vec2>>();
        var runs = new List<List<Vec2>>();
        var cur = new List<Vec2>((int)Math.Min(count, int.MaxValue));
        double xLim = b.MaxX + step, yLim = b.MaxY + step;
        // The whole n by n curve is walked in order; points beyond the box plus one step end the
        // current run, so the curve leaves as separate pieces.
        for (long d = 0; d < count; d++)
        {
            var (ix, iy) = D2XY(n, d);
            double x = ox + ix * step, y = oy + iy * step;
            if (x > xLim || y > yLim)
            {
                if (cur.Count >= 2) runs.Add(cur);
                cur = new List<Vec2>();
            }
            else cur.Add(new Vec2(x, y));
        }
        if (cur.Count >= 2) runs.Add(cur);
        return runs.Select(l => l.Select(p => Geo.Rot(p, cs, sn)).ToList()).ToList();
    }

    // === cross =============================================================================
    // A closed Sierpinski square curve, scaled to the requested density and centred on the
    // area; the 3D variant shifts it diagonally with Z in a triangular wave.
    private static List<List<Vec2>> Cross(Box2 bb, PatternContext ctx, double angleDeg, bool threeD)
    {
        // The 0.001 floor keeps the spacing divisions finite when density is zero.
        double dens = Math.Min(Math.Max(ctx.Density, 0.001), 1.0);
        double tha = angleDeg * Math.PI / 180;
        double cs = Math.Cos(tha), sn = Math.Sin(tha);
        Box2 b = RotatedBox(bb, -tha);
        // Needed side length: the larger box side plus four scaled spacings.
        double need = Math.Max(b.Width, b.Height) + 4 * ctx.Spacing / dens;
        List<Vec2>? unit = null;
        double scale = 0;
        // perArea is the unit curve's length per unit box area. Scaling by perArea * Spacing /
        // dens leaves length per area at dens / Spacing, and the depth rises until the scaled
        // curve covers need or reaches 9.
        for (int level = 1; level <= 9; level++)
        {
            unit = SierpinskiSquare(level);
            Box2 ub = Geo.Bounds(unit);
            double perArea = Geo.Length(unit, true) / Math.Max(ub.Width * ub.Height, 1e-9);
            scale = perArea * ctx.Spacing / dens;
            if (scale * Math.Min(ub.Width, ub.Height) >= need || level == 9) break;
        }
        if (unit == null || scale <= 0) return new List<List<Vec2>>();
        Box2 unitBox = Geo.Bounds(unit);
        double shift = 0;
        if (threeD)
        {
            // Triangular wave of Z with period 2 * scale and peak shift scale. With scale 2, Z 1
            // gives m 0.25 and shift 1, and Z 3 gives m 0.75 and again shift 1.
            double m = ctx.Z / (2 * scale);
            m -= Math.Floor(m);
            shift = scale * (m < 0.5 ? 2 * m : 2 - 2 * m);
        }
        var cc = new Vec2((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2);
        var uc = new Vec2((unitBox.MinX + unitBox.MaxX) / 2, (unitBox.MinY + unitBox.MaxY) / 2);
        // Centres the unit curve on the local box centre, scales it, shifts it along the diagonal,
        // then turns it back into the world frame.
        var path = unit.Select(p => Geo.Rot(cc + (p - uc) * scale + new Vec2(shift, shift), cs, sn)).ToList();
        // The cached walk has its duplicate end removed, so the first point is appended again to
        // close the path.
        path.Add(path[0]);
        return new List<List<Vec2>> { path };
    }

    /// <summary>
    /// Closed Sierpinski square curve of the given recursion depth, built by the L-system
    ///   F+XF+F+XF with X -> XF-F+F-XF+F+XF-F+F-X, unit steps, '+' turning left and '-' right;
    /// the walk is turned by forty five degrees and cached per depth.
    /// </summary>
    private static List<Vec2> SierpinskiSquare(int n)
    {
        // The cached list itself is returned, so callers must only read it; Cross copies it
        // through Select.
        lock (SierpinskiCache)
        {
            if (!SierpinskiCache.TryGetValue(n, out var cached))
            {
                string s = "F+XF+F+XF";
                // Each pass replaces every X with its rule and keeps the other symbols, for n
                // passes.
                for (int i = 0; i < n; i++)
                {
                    var sb = new System.Text.StringBuilder(s.Length * 5);
                    foreach (char c in s) sb.Append(c == 'X' ? "XF-F+F-XF+F+XF-F+F-X" : c.ToString());
                    s = sb.ToString();
                }
                var p = new List<Vec2> { Vec2.Zero };
                int h = 0; int x = 0, y = 0;
                // Heading 0 is +x and '+' steps the heading counterclockwise, so '+' turns left
                // and '-' turns right.
                int[] dx = { 1, 0, -1, 0 }, dy = { 0, 1, 0, -1 };
                foreach (char c in s)
                {
                    if (c == 'F') { x += dx[h]; y += dy[h]; p.Add(new Vec2(x, y)); }
                    else if (c == '+') h = (h + 1) & 3;
                    else if (c == '-') h = (h + 3) & 3;
                }
                // Drops the end point when it equals the start, so the stored walk is open.
                if (p.Count > 1 && p[^1].Equals(p[0])) p.RemoveAt(p.Count - 1);
                double a = Math.Sqrt(0.5); // the one forty five degree revolution of the stored walk
                // Rotates each point counterclockwise by 45 degrees; step lengths are kept.
                p = p.Select(q => new Vec2((q.X - q.Y) * a, (q.X + q.Y) * a)).ToList();
                SierpinskiCache[n] = p; cached = p;
            }
            return cached;
        }
    }

    /// <summary>Maps index d along the Hilbert curve of an n by n grid to its cell coordinates.</summary>
    private static (int x, int y) D2XY(int n, long d)
    {
        int x = 0, y = 0; long t = d;
        for (int s = 1; s < n; s *= 2)
        {
            // rx and ry are the quadrant bits taken from the next two bits of d. For n 2, d from 0
            // to 3 gives (0,0), (0,1), (1,1), (1,0).
            int rx = (int)(1 & (t / 2)), ry = (int)(1 & (t ^ rx));
            if (ry == 0)
            {
                // Quadrants with ry 0 reflect and transpose the sub-curve found so far so that its
                // ends join its neighbours.
                if (rx == 1) { x = s - 1 - x; y = s - 1 - y; }
                (x, y) = (y, x);
            }
            x += s * rx; y += s * ry; t /= 4;
        }
        return (x, y);
    }

    // === archimedean chords ===============================================================
    // One Archimedean spiral around the centre with pitch D, r = D * theta / (2 pi), sampled
    // in chords that follow the resolution.
    private static List<List<Vec2>> Archimedean(Box2 bb, PatternContext ctx, double angleDeg)
    {
        double dens = Math.Min(ctx.Density, 1.0);
        double D = ctx.Spacing / dens;
        var cen = ctx.Center;
        // The spiral runs until it passes the farthest box corner by one pitch.
        double rMax = bb.Corners().Max(p => Geo.Dist(p, cen)) + D;
        double th0 = angleDeg * Math.PI / 180;
        var pts = new List<Vec2> { cen };
        double theta = 0, r = 0, res = Math.Max(ctx.Resolution, 0.005);
        while (r <= rMax)
        {
            // The angle step sqrt(8 res / r) keeps the sagitta of each chord near the resolution,
            // capped at 0.5 radians.
            double chord = r > 1e-6 ? Math.Min(0.5, Math.Sqrt(8 * res / r)) : 0.5;
            // Also limits the arc per step to about one unit once r exceeds 1, with 0.05 radians
            // as the smallest limit.
            chord = Math.Min(chord, Math.Max(0.05, 1.0 / Math.Max(r, 1e-3)));
            theta += Math.Max(chord, 1e-3);
            r = D / (2 * Math.PI) * theta;
            pts.Add(new Vec2(cen.X + r * Math.Cos(theta + th0), cen.Y + r * Math.Sin(theta + th0)));
        }
        return new List<List<Vec2>> { pts };
    }

    // === octagram spiral ==========================================================
    private static double InsideCircle(Vec2 a, Vec2 b, double R)
    {
        // Solves |a + t dv|² = R² for t and clamps the roots to [0, 1]; the result is the length
        // of segment a to b inside the circle about the origin, or 0 if it misses or is
        // degenerate.
        var dv = b - a;
        double aa = dv.Dot(dv), bb = 2 * a.Dot(dv), cc = a.Dot(a) - R * R;
        if (aa < 1e-18) return 0;
        double disc = bb * bb - 4 * aa * cc;
        if (disc <= 0) return 0;
        double sq = Math.Sqrt(disc);
        double t0 = Math.Max(0, (-bb - sq) / (2 * aa)), t1 = Math.Min(1, (-bb + sq) / (2 * aa));
        return t1 > t0 ? (t1 - t0) * Math.Sqrt(aa) : 0;
    }

    /// <summary>
    /// Line length per unit area of the unscaled octagram, measured inside radius 90 of a curve
    /// built out to 160 so that every ring inside the circle is present.
    /// </summary>
    private static readonly Lazy<double> _octagramL0 = new(() =>
    {
        var pts = OctagramUnit(160);
        double L = 0;
        for (int i = 1; i < pts.Count; i++) L += InsideCircle(pts[i - 1], pts[i], 90);
        return L / (Math.PI * 90 * 90);
    });

    private static List<Vec2> OctagramUnit(double rmax)
    {
        var pts = new List<Vec2> { new(0, 0) };
        // Each turn grows the radius by sqrt2. ri = r / sqrt2 and ro = r + ri give axis points and
        // inner diagonal points at distance r, and star tips at (ro, ri) and their mirrors.
        double r = 0; double step = Sqrt2;
        while (r < rmax)
        {
            r += step;
            double ri = r / Sqrt2, ro = r + ri;
            pts.Add(new Vec2(r, 0)); pts.Add(new Vec2(ro, ri)); pts.Add(new Vec2(ri, ri));
            pts.Add(new Vec2(ri, ro)); pts.Add(new Vec2(0, r)); pts.Add(new Vec2(-ri, ro));
            pts.Add(new Vec2(-ri, ri)); pts.Add(new Vec2(-ro, ri)); pts.Add(new Vec2(-r, 0));
            pts.Add(new Vec2(-ro, -ri)); pts.Add(new Vec2(-ri, -ri)); pts.Add(new Vec2(-ri, -ro));
            pts.Add(new Vec2(0, -r)); pts.Add(new Vec2(ri, -ro)); pts.Add(new Vec2(ri, -ri));
            // The last point of a turn reaches one step further out and leads into the next turn.
            pts.Add(new Vec2(ro + step, -ri));
        }
        return pts;
    }

    private static List<List<Vec2>> Octagram(Box2 bb, PatternContext ctx, double angleDeg)
    {
        double dens = Math.Min(ctx.Density, 1.0);
        double I = _octagramL0.Value * ctx.Spacing / dens;
        var cen = ctx.Center;
        // Farthest corner in unit coordinates, with 1.5 times margin plus 2, so the spiral
        // outgrows the box.
        double rmax = bb.Corners().Max(p => Geo.Dist(p, cen)) / I * 1.5 + 2;
        double th0 = angleDeg * Math.PI / 180;
        double cs = Math.Cos(th0), sn = Math.Sin(th0);
        var unit = OctagramUnit(rmax);
        return new List<List<Vec2>> { unit.Select(p => cen + Geo.Rot(p * I, cs, sn)).ToList() };
    }

    // === concentric ========================================================================
    // Inward offset rings, each simplified to the resolution; for solid fill the area the rings
    // leave uncovered is returned, with the ring widths scaled by the surface metric when given.
    private static double MeanPerpAlong(SurfaceMetric m, List<Vec2> loop)
    {
        double s = 0; int n = 0;
        // Samples about sixteen points around the loop, each with its tangent to the next point;
        // zero-length steps are skipped, and a loop with no usable sample gives 1.
        int step = Math.Max(1, loop.Count / 16);
        for (int i = 0; i < loop.Count; i += step)
        {
            var tdir = loop[(i + 1) % loop.Count] - loop[i];
            if (tdir.Length > 1e-9) { s += m.Perp(loop[i], tdir); n++; }
        }
        return n > 0 ? s / n : 1;
    }

    public static List<List<Vec2>> Concentric(List<ExPolygon> area, PatternContext ctx, MOps ops,
                                              out List<ExPolygon> remainder, RALRAVIK.Toolpath.Geometry.SurfaceMetric? metric = null)
    {
        double dens = Math.Min(Math.Max(ctx.Density, 0.001), 1.0);
        double D = ctx.Spacing / dens;
        var output = new List<List<Vec2>>();
        var centre = new List<List<Vec2>>(); // unsimplified rings
        // ew never exceeds the spacing, so at low density it stays at ctx.Spacing while D grows.
        double ew = Math.Min(ctx.Spacing, D);
        // The first call moves in by D/2 + ew/2 and every later call by D + ew/2, so the outermost
        // rings are half a step from the boundary.
        var cur = ops.Offset2(area, -(D / 2 + ew / 2), ew / 2);
        double bbSmall = Math.Min(Geo.Bounds(area).Width, Geo.Bounds(area).Height);
        // Example: a smallest box side of 20 with D 2 allows 4 * 5 + 8 = 28 passes.
        int maxIter = 4 * (int)Math.Ceiling(0.5 * bbSmall / D) + 8;
        double prev = double.MaxValue;
        for (int it = 0; cur.Count > 0 && it < maxIter; it++)
        {
            double aa = Math.Abs(PolyOps.Area(cur));
            // Stops once the total area no longer shrinks by more than one part in a million,
            // which also ends loops where offsetting stalls.
            if (aa >= prev * 0.999999) break;
            prev = aa;
            foreach (var ep in cur)
                foreach (var ring in RALRAVIK.Toolpath.Geometry.Geo.Rings(ep))
                {
                    var simp = RALRAVIK.Toolpath.Geometry.Geo.Simplify(ring, ctx.Resolution, true);
                    // Rings that simplify to fewer than three points or to almost no area are
                    // dropped, together with their unsimplified copies.
                    if (simp.Count < 3 || Math.Abs(RALRAVIK.Toolpath.Geometry.Geo.SignedArea(simp)) <= 1e-4) continue;
                    output.Add(simp); centre.Add(ring);
                }
            cur = ops.Offset2(cur, -(D + ew / 2), ew / 2);
        }
        remainder = new List<ExPolygon>();
        // Only solid fill computes a remainder: the unsimplified rings are widened by half a
        // width, scaled per ring by the mean metric factor when one is given. That coverage is
        // subtracted from the area, and what is left is passed through Opening with a tenth of the
        // width.
        if (ctx.Density >= 0.999)
        {
            var filled = centre.Count == 0 ? new List<ExPolygon>()
                : metric == null ? PolyOps.Buffer(centre, ctx.Width / 2, RALRAVIK.Core.Polygons.EndCap.OpenRound, RALRAVIK.Core.Polygons.JoinStyle.Round, 3)
                : RALRAVIK.Toolpath.Geometry.ClipperX.BufferEach(centre.Select(l =>
                    ((System.Collections.Generic.IReadOnlyList<Vec2>)l, ctx.Width / 2 / MeanPerpAlong(metric, l), true)));
            remainder = PolyOps.Opening(filled.Count == 0 ? area : PolyOps.Difference(area, filled), ctx.Width * 0.1);
        }
        return output;
    }
}
