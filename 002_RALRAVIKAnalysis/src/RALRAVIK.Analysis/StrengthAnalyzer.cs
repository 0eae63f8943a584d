using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// Estimates the directional structural strength of the part a slicer would print, from its tool
/// paths alone.
///
/// Model. Every extruded segment becomes a prismatic bead with its own orthotropic strength
/// system (along the bead, across beads within a layer, across layers). A load direction then
/// has to be carried by every cross-section of the part, and the strength in that direction is
/// the weakest of them: strength(d) = min over plane sections of capacity(section, d), where the
/// capacity of a plane is the area of material crossing it weighted by how well that material is
/// aligned with d (Tsai-Wu along the bead axes), with the infill region passed through the
/// printed infill curve. Sweeping the load direction gives the weakest and the strongest
/// direction and the strength anisotropy.
/// </summary>
public static class StrengthAnalyzer
{
    /// <summary>One extruded segment: the orthotropic state of a printed bead.</summary>
    internal struct Bead
    {
        /// <summary>Segment end points.</summary>
        public Vec3 P0, P1;

        /// <summary>Bead frame (unit): along the bead, across beads within the layer, layer normal.</summary>
        public Vec3 T, S, N;

        /// <summary>Deposited volume, mm3.</summary>
        public double Volume;

        /// <summary>Bead width and layer height, mm.</summary>
        public double Width, Height;

        /// <summary>Infill bead: its strength goes through the infill model, not the bead orthotropy directly.</summary>
        public bool Infill;

        /// <summary>Outer wall bead.</summary>
        public bool Outer;

        /// <summary>Index into the material strength set of the tool that printed it.</summary>
        public int Mat;

        public int Tool, Layer;
    }

    /// <summary>Above this many bead segments the direction search runs on a stride.</summary>
    public const int SearchBeads = 12000;

    /// <summary>
    /// Contact interfaces between beads of different tools, with their adhesion and
    /// interlocking-beam strength estimates.
    /// </summary>
    private static List<MaterialInterface> Interfaces(Ctx ctx, ConfigSet s, IReadOnlyDictionary<int, int> matIndexByTool)
    {
        var result = new List<MaterialInterface>();
        var beads = ctx.Beads;
        // Interfaces need at least two tools among the beads.
        if (beads.Select(b => b.Tool).Distinct().Count() < 2)
        {
            return result;
        }
        // Resample the bead segments at ~half a bead width so contact areas can be summed.
        var pts = new List<(Vec3 P, int Tool, int Layer, double W, double H, double DsMm, bool Outer)>();
        double maxWidth = 0;
        foreach (var b in beads)
        {
            var len = Vec3.Distance(b.P0, b.P1);
            // Samples about half a bead width apart, never closer than 0.05 mm. A 2 mm segment of
            // a 0.4 mm bead becomes 10 samples of 0.2 mm each.
            var step = Math.Max(0.05, 0.5 * b.Width);
            for (int k = Math.Max(1, (int)Math.Ceiling(len / step)), i = 0; i < k; i++)
            {
                // Samples sit at the middle of each sub-segment, and each carries its sub-segment
                // length for area sums.
                pts.Add((Vec3.Lerp(b.P0, b.P1, (i + 0.5) / k), b.Tool, b.Layer, b.Width, b.Height, len / k, b.Outer));
            }
            maxWidth = Math.Max(maxWidth, b.Width);
        }

        // Side-by-side contact counts over the bead height, stacked contact over the bead width
        // less its rounded corners. Contact within the boundary avoidance distance of an outer
        // wall on the same layer cannot take interlocking beams.
        double beamWidth = Cfg.Float(s, "interlocking_beam_width", 0.8);
        // Avoidance is given in beam widths: 2.0 × 0.8 gives 1.6 mm.
        double avoid = Cfg.Float(s, "interlocking_boundary_avoidance", 2.0) * beamWidth;
        bool beams = Cfg.Bool(s, "interlocking_beam", false);
        // Cell size 1.5× the widest bead. The 3×3×3 neighbourhood then covers every neighbour
        // within both distance tests below.
        double spacing = 1.5 * maxWidth;
        // The outer-wall grid cell is at least the avoidance distance, so the 3×3×3 cells around a
        // point reach every outer-wall sample within avoid.
        double keepDist = Math.Max(avoid, spacing);
        var anchorGrid = new Dictionary<(long, long, long), List<int>>();
        var partsAtAnchor = new Dictionary<(long, long, long), HashSet<int>>();
        var outerGrid = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < pts.Count; i++)
        {
            var key = Pos(pts[i].P, spacing);
            if (!anchorGrid.TryGetValue(key, out var plist))
            {
                anchorGrid[key] = plist = [];
                partsAtAnchor[key] = [];
            }
            plist.Add(i);
            partsAtAnchor[key].Add(pts[i].Tool);
            if (pts[i].Outer)
            {
                var gk = Pos(pts[i].P, keepDist);
                if (!outerGrid.TryGetValue(gk, out var ol))
                {
                    outerGrid[gk] = ol = [];
                }
                ol.Add(i);
            }
        }
        var lateralArea = new Dictionary<(int, int), double>();
        var stackedArea = new Dictionary<(int, int), double>();
        var covered = new Dictionary<(int, int), double>();
        // 1 - pi/4: the rounded corners of a bead's cross-section, per square of its height.
        const double RoundedCornerFraction = 0.21460183660255172;
        for (int p = 0; p < pts.Count; p++)
        {
            var (P, T, Layer, W, H, Ds, _) = pts[p];
            var a = Pos(P, spacing);
            bool contact = false;
            for (long dx = -1; dx <= 1 && !contact; dx++)
            {
                for (long dy = -1; dy <= 1 && !contact; dy++)
                {
                    for (long dz = -1; dz <= 1 && !contact; dz++)
                    {
                        if (partsAtAnchor.TryGetValue((a.ix + dx, a.iy + dy, a.iz + dz), out var tools))
                        {
                            // A cheap pre-test: skip points whose neighbourhood holds only their
                            // own tool.
                            if (tools.Count > 1 || !tools.Contains(T))
                            {
                                contact = true;
                            }
                        }
                    }
                }
            }
            if (!contact)
            {
                continue;
            }
            // The facing beads of another tool on the same layer and on the adjacent layers.
            int nSame = -1, nAlt = -1;
            bool nearOuterWall = false;
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        if (!anchorGrid.TryGetValue((a.ix + dx, a.iy + dy, a.iz + dz), out var nb))
                        {
                            continue;
                        }
                        foreach (var k in nb)
                        {
                            var q = pts[k];
                            if (q.Tool == T)
                            {
                                continue;
                            }
                            double dsc = Vec3.Distance(P, q.P);
                            // Side-by-side within 0.75·(W + W'); two 0.4 mm beads count within 0.6
                            // mm.
                            if (q.Layer == Layer && dsc < 0.75 * (W + q.W))
                            {
                                // Only the last matching neighbour's tool is kept, so a sample
                                // point credits at most one same-layer pair and one adjacent-layer
                                // pair.
                                nSame = q.Tool;
                            }
                            else if (Math.Abs(q.Layer - Layer) == 1 && dsc < Math.Sqrt(0.25 * W * W + Math.Max(H, q.H) * Math.Max(H, q.H)) * 1.05)
                            {
                                nAlt = q.Tool;
                            }
                        }
                    }
                }
            }
            if (nSame < 0 && nAlt < 0)
            {
                continue;
            }
            nearOuterWall = false;
            if (avoid > 0)
            {
                var o = Pos(P, keepDist);
                for (long dx = -1; dx <= 1 && !nearOuterWall; dx++)
                {
                    for (long dy = -1; dy <= 1 && !nearOuterWall; dy++)
                    {
                        for (long dz = -1; dz <= 1 && !nearOuterWall; dz++)
                        {
                            if (!outerGrid.TryGetValue((o.ix + dx, o.iy + dy, o.iz + dz), out var ol))
                            {
                                continue;
                            }
                            foreach (var q in ol)
                            {
                                if (pts[q].Layer == Layer && Vec3.Distance(P, pts[q].P) <= avoid)
                                {
                                    nearOuterWall = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (nSame >= 0)
            {
                // Pair key ordered (lower tool, higher tool) so both sides accumulate into the
                // same entry.
                var key = nSame > T ? (T, nSame) : (nSame, T);
                // Beads on both sides of a contact each find the other, so each side adds half of
                // its sample length times the bead height.
                lateralArea[key] = lateralArea.GetValueOrDefault(key) + 0.5 * pts[p].DsMm * H;
                if (nearOuterWall)
                {
                    covered[key] = covered.GetValueOrDefault(key) + 0.5 * pts[p].DsMm * H;
                }
            }
            if (nAlt >= 0)
            {
                var key = T < nAlt ? (T, nAlt) : (nAlt, T);
                // Stacked contact width is the bead width less the rounded corners, floored at 10
                // % of W. W = 0.45 and H = 0.2 give about 0.407 mm.
                double contactWidth = Math.Max(0.1 * W, W - H * RoundedCornerFraction);
                stackedArea[key] = stackedArea.GetValueOrDefault(key) + 0.5 * pts[p].DsMm * contactWidth;
                if (nearOuterWall)
                {
                    covered[key] = covered.GetValueOrDefault(key) + 0.5 * pts[p].DsMm * contactWidth;
                }
            }
        }
        // Sorted keys give a stable interface order in the report.
        foreach (var key in lateralArea.Keys.Union(stackedArea.Keys).OrderBy(k => k))
        {
            // A tool without an index falls back to the main material at slot 0.
            var a = ctx.Mats[matIndexByTool.GetValueOrDefault(key.Item1)].M;
            var b = ctx.Mats[matIndexByTool.GetValueOrDefault(key.Item2)].M;
            double lateral = lateralArea.GetValueOrDefault(key);
            double stacked = stackedArea.GetValueOrDefault(key);
            double area = lateral + stacked;
            var (aff, affClass) = MaterialAffinity.Of(a, b);
            double adhesion = aff * Math.Min(a.SigmaZ, b.SigmaZ);
            // The beam fraction is the share of contact area not within the avoidance distance of
            // an outer wall. It is 0 whenever beams are off or no area was found.
            double bf = beams && area > 0 ? Math.Clamp(1 - covered.GetValueOrDefault(key) / area, 0, 1) : 0;
            // Interlocking credits half the reachable fraction. The interface strength below is
            // then the better of adhesion and interlock.
            double interlock = 0.5 * bf;
            double inter = interlock * Math.Min(a.SigmaT, b.SigmaT);
            result.Add(new MaterialInterface(key.Item1, key.Item2, a.Name, b.Name, area, lateral, stacked, aff, affClass,
                adhesion, beams, bf, interlock, inter, Math.Max(adhesion, inter)));
        }
        return result;
    }

    /// <summary>Whether a path role belongs to the part itself.</summary>
    public static bool IsPartRole(PathRole r) => r is < PathRole.Skirt or PathRole.Thin or PathRole.GlueLine or PathRole.GlueLineMid;

    /// <summary>
    /// The printed geometry as the directions the beads actually lay: extruding path segments in a
    /// part region, each with its bead frame taken from that segment and its point normals.
    /// </summary>
    internal static List<Bead> Beads(SlicedModel model, Func<int, int>? matOfTool = null)
    {
        var result = new List<Bead>();
        for (int layer = 0; layer < model.Layers.Count; layer++)
        {
            foreach (var path in model.Layers[layer].Paths)
            {
                if (!IsPartRole(path.Role) || path.Points.Count < 2)
                {
                    continue;
                }
                int mat = matOfTool?.Invoke(path.Tool) ?? 0;
                // Per-point widths are used only when there is exactly one per point.
                bool vary = path.PointWidths is { Count: var count } && count == path.Points.Count;
                // A closed path gets one more segment, from the last point back to the first via i
                // % Count.
                int n2 = path.Points.Count + (path.Closed ? 1 : 0);
                for (int i = 1; i < n2; i++)
                {
                    var a = path.Points[i - 1];
                    var b = path.Points[i % path.Points.Count];
                    double wmm = vary ? 0.5 * (path.PointWidths![i - 1] + path.PointWidths[i % path.Points.Count]) : path.Width;
                    // Bead cross-section: width less the rounded corners (1 - pi/4 of a height square), times height and flow.
                    double area = Math.Max(0, (wmm - path.Height * 0.21460183660255172) * path.Height) * path.FlowFactor;
                    if (area <= 0)
                    {
                        continue;
                    }
                    double len = (b.P - a.P).Length;
                    if (len < 1e-9)
                    {
                        continue;
                    }
                    // Averaged end normals. Nearly opposite normals cancel below 0.5 length and
                    // fall back to +Z.
                    var n = (a.N + b.N).Normalized();
                    if (n.Length < 0.5)
                    {
                        n = Vec3.UnitZ;
                    }
                    var t = b.P - a.P;
                    t -= n * t.Dot(n); // along-bead axis within the layer
                    // A segment running almost along the layer normal has no in-layer direction
                    // and is skipped.
                    if (t.Length < 1e-6 * len)
                    {
                        continue;
                    }
                    t = t.Normalized();
                    result.Add(new Bead
                    {
                        P0 = a.P, P1 = b.P, T = t, N = n, S = n.Cross(t).Normalized(),
                        Volume = len * area, Width = wmm, Height = path.Height,
                        Infill = path.Role == PathRole.Infill, Outer = path.Role == PathRole.OuterWall,
                        Mat = mat, Tool = path.Tool, Layer = layer,
                    });
                }
            }
        }
        return result;
    }

    private static Ctx CtxFor(Bead[] beads, MatCtx[] mats, InfillPattern pattern, double rho) =>
        new() { Beads = beads, Mats = mats, Pattern = pattern, Rho = rho };

    /// <summary>Material strengths with the Tsai-Wu interaction and shear terms precomputed.</summary>
    internal sealed class MatCtx
    {
        public required MaterialClass M;
        public double X, Y, Z, F12, F13, F23, S12, S13, S23;

        public static MatCtx For(MaterialClass m)
        {
            var c = new MatCtx
            {
                M = m,
                X = m.SigmaL,
                Y = m.SigmaT,
                Z = m.SigmaZ
            };
            // Interaction terms -1/(2·σi·σj). With these, an equal-biaxial state gives the same
            // index as the quadratic von Mises-type form.
            c.F12 = -0.5 / (c.X * c.Y);
            c.F13 = -0.5 / (c.X * c.Z);
            c.F23 = -0.5 / (c.Y * c.Z);
            // Each shear strength is the weaker of its two axial strengths over √2. For example, X
            // = 50 and Y = 30 give S12 ≈ 21.2 MPa.
            c.S12 = Math.Min(c.X, c.Y) / Math.Sqrt(2);
            c.S13 = Math.Min(c.X, c.Z) / Math.Sqrt(2);
            c.S23 = Math.Min(c.Y, c.Z) / Math.Sqrt(2);
            return c;
        }
    }

    /// <summary>Everything one strength analysis needs, bundled so the search and the report share state.</summary>
    private sealed class Ctx
    {
        /// <summary>The bead segments the analysis reasons with.</summary>
        public required Bead[] Beads;
        public required MatCtx[] Mats;
        public required InfillPattern Pattern;
        public double Rho;

        /// <summary>
        /// Slot 0 is the main material.
        /// </summary>
        public MaterialClass M => Mats[0].M;

        /// <summary>Trim at both ends of every directional section sweep, mm.</summary>
        public double Trim;
    }

    /// <summary>Tsai-Wu strength of a uniaxial load with direction cosines (along bead, across beads, across layers); positive capacity.</summary>
    static double TsaiWu(MatCtx c, double a1, double a2, double a3)
    {
        double c1 = a1 * a1, c2 = a2 * a2, c3 = a3 * a3;
        // Quadratic Tsai-Wu index for a unit uniaxial stress with direction cosines a1..a3. A load
        // straight along the bead (a1 = 1) leaves f = 1/X², so the capacity is X, and a pure
        // interlayer load gives Z. Only squares of the cosines appear, so d and -d give the same
        // value.
        double f = c1 * c1 / (c.X * c.X) + c2 * c2 / (c.Y * c.Y) + c3 * c3 / (c.Z * c.Z)
                 + 2 * (c.F12 * c1 * c2 + c.F13 * c1 * c3 + c.F23 * c2 * c3)
                 + c1 * c2 / (c.S12 * c.S12) + c1 * c3 / (c.S13 * c.S13) + c2 * c3 / (c.S23 * c.S23);
        // A zero, negative or NaN failure index is read as a load this bead frame never fails
        // under. The negated comparison sends NaN there too, so the capacity is infinite instead
        // of NaN.
        return !(f > 1e-300) ? double.PositiveInfinity : 1 / Math.Sqrt(f);
    }

    /// <summary>Tsai-Wu strength of a uniaxial stress along <paramref name="d"/> in the bead frame (t,s,n) of line axis t.</summary>
    public static double BeadStrength(MaterialClass m, Vec3 t, Vec3 n, Vec3 d)
    {
        // Rebuilds the precomputed terms on every call.
        var c = MatCtx.For(m);
        d = d.Normalized();
        var s = n.Cross(t);
        return TsaiWu(c, d.Dot(t), d.Dot(s), d.Dot(n));
    }

    /// <summary>Strength a load along <paramref name="d"/> can transfer through bead i per unit of its cross-section.</summary>
    static double BeadCapacityPerArea(Ctx c, in Bead b, Vec3 d)
    {
        var mc = c.Mats[b.Mat];
        var nC = d.Dot(b.N);
        if (!b.Infill)
        {
            return TsaiWu(mc, d.Dot(b.T), d.Dot(b.S), nC);
        }
        // Infill: the in-plane part of the load taken along the strut, scaled by the infill
        // strength per material at this angle to the layer normal.
        var inPlane = Math.Sqrt(Math.Max(0, 1 - nC * nC));
        return TsaiWu(mc, inPlane, 0, nC) * Infill.StrengthPerMaterial(c.Pattern, c.Rho, nC * nC);
    }

    /// <summary>
    /// Strength for a load along <paramref name="d"/>: the part is cut into slabs normal to d,
    /// each slab's capacity is the volume-weighted capacity of the beads crossing it over their
    /// supporting area, and the weakest slab governs. Both ends are trimmed so the bead ramps
    /// there do not pose as weakest cross-sections.
    /// </summary>
    static double Directional(Ctx c, Vec3 d)
    {
        d = d.Normalized();
        var beads = c.Beads;
        if (beads.Length == 0)
        {
            return 0;
        }
        double a = double.MaxValue, b = double.MinValue;
        foreach (var s in beads)
        {
            var lo = s.P0.Dot(d);
            var hi = s.P1.Dot(d);
            a = Math.Min(a, Math.Min(lo, hi));
            b = Math.Max(b, Math.Max(lo, hi));
        }
        double span = b - a;
        // Floor so a zero or missing density never divides by zero in the support-area terms.
        var rho = Math.Max(c.Rho, 1e-3);
        if (span < 1e-6)
        {
            // All beads lie in one plane normal to d: no section separates them, so the strength
            // is the volume-weighted capacity over the supporting area, infill at its density.
            double sum = 0, den = 0;
            foreach (var s in beads)
            {
                sum += BeadCapacityPerArea(c, s, d) * s.Volume;
                den += s.Infill ? s.Volume / rho : s.Volume;
            }
            return den > 0 ? sum / den : 0;
        }
        // Slabs along d, each bead spread over the slabs it crosses in proportion to its length there.
        const double step = 0.5;
        // Roughly 0.5 mm slabs, held between 4 and 120. A 10 mm span gets 20 slabs of 0.5 mm; a
        // 100 mm span is capped at 120 slabs of about 0.83 mm.
        int bins = (int)Math.Clamp(Math.Ceiling(span / step), 4, 120);
        double binLen = span / bins;
        var cap = new double[bins];
        var area = new double[bins];
        foreach (var s in beads)
        {
            var p0 = s.P0.Dot(d) - a;
            var p1 = s.P1.Dot(d) - a;
            if (p1 < p0)
            {
                (p0, p1) = (p1, p0);
            }
            var perArea = BeadCapacityPerArea(c, s, d);
            // Infill is charged for the gross region it fills, not just its plastic. At rho 0.15,
            // 3 mm³ of infill beads supports 20 mm³, which lowers its per-area capacity
            // accordingly.
            var supportArea = s.Infill ? s.Volume / rho : s.Volume;
            // Clamped so the end that sits exactly on b lands in the last slab instead of one past
            // it.
            var i0 = Math.Clamp((int)(p0 / binLen), 0, bins - 1);
            var i1 = Math.Clamp((int)(p1 / binLen), 0, bins - 1);
            // A bead within one slab, or one lying across d, puts everything in that slab. This
            // also avoids dividing by p1 - p0 below.
            if (i0 == i1 || p1 - p0 < 1e-12)
            {
                cap[i0] += perArea * s.Volume;
                area[i0] += supportArea;
                continue;
            }
            for (int i = i0; i <= i1; i++)
            {
                var lo = Math.Max(p0, i * binLen);
                var hi = Math.Min(p1, (i + 1) * binLen);
                if (hi <= lo)
                {
                    continue;
                }
                // Share of the bead's length along d that falls inside slab i. The fractions over
                // all its slabs sum to 1.
                var f = (hi - lo) / (p1 - p0);
                cap[i] += perArea * s.Volume * f;
                area[i] += supportArea * f;
            }
        }
        // Trim at least 5 % of the span, or the configured trim. For example, a 40 mm span with
        // 0.45 mm beads trims max(2, 0.9) = 2 mm at each end.
        double trim = Math.Max(0.05 * span, c.Trim);
        int first = (int)Math.Floor(trim / binLen);
        int last = bins - 1 - (int)Math.Floor(trim / binLen);
        // When the trim would eat the whole span, no slabs are trimmed.
        if (last < first)
        {
            first = 0;
            last = bins - 1;
        }
        var populated = new List<double>();
        for (int i = first; i <= last; i++)
        {
            if (area[i] > 0)
            {
                populated.Add(area[i]);
            }
        }
        if (populated.Count == 0)
        {
            return 0;
        }
        populated.Sort();
        // Upper median for an even count. It is the reference for the sparse-slab cut below.
        double median = populated[populated.Count / 2];
        double worst = double.PositiveInfinity;
        for (int i = first; i <= last; i++)
        {
            // Slabs with under 2% of the median support area are ignored.
            if (area[i] > 0.02 * median)
            {
                worst = Math.Min(worst, cap[i] / area[i]);
            }
        }
        // Stays infinite only when no slab passes the cut; 0 is returned then.
        return double.IsFinite(worst) ? worst : 0;
    }

    /// <summary>Young's modulus of the bead system for direction cosines (a1, a2, a3) in the bead frame; stiffness-based, unlike the strength sweep.</summary>
    static double DirectionalModulus(MaterialClass m, double a1, double a2, double a3)
    {
        double EL = m.EL, ET = m.ET, EZ = m.EZ;
        // Shear moduli estimated from the geometric mean of each pair of moduli over 2.7.
        double Gl = Math.Sqrt(EL * ET) / 2.7, Gz = Math.Sqrt(EL * EZ) / 2.7, Gt = Math.Sqrt(ET * EZ) / 2.7;
        double c1 = a1 * a1, c2 = a2 * a2, c3 = a3 * a3;
        double inv = c1 * c1 / EL + c2 * c2 / ET + c3 * c3 / EZ
            + c1 * c2 * (1 / Gl - 0.7 / EL) + c1 * c3 * (1 / Gz - 0.7 / EL) + c2 * c3 * (1 / Gt - 0.7 / ET);
        // A non-positive compliance falls back to E_L.
        return inv > 0 ? 1 / inv : EL;
    }

    public static StrengthDetails Analyse(SlicedModel model, TriangleMesh mesh, ConfigSet s, IReadOnlyList<ConfigSet>? toolFilaments = null)
    {
        // Part volume per tool: the tool with the most volume gives the main material, and each
        // bead uses the filament of the tool that printed it.
        var volByTool = new Dictionary<int, double>();
        foreach (var layer in model.Layers)
        {
            foreach (var path in layer.Paths)
            {
                if (IsPartRole(path.Role))
                {
                    volByTool[path.Tool] = volByTool.GetValueOrDefault(path.Tool) + path.Volume();
                }
            }
        }
        // Largest part volume first, ties by tool number. Index 0 is therefore the main material
        // that Ctx.M reads.
        var toolOrder = volByTool.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key).ToList();
        if (toolOrder.Count == 0)
        {
            // No part paths at all still yields one material, from tool 0's settings, so Mats[0]
            // exists.
            toolOrder.Add(0);
        }
        // The filament settings of each tool, falling back to the main settings.
        ConfigSet Filament(int t) =>
            toolFilaments is not null && t >= 0 && t < toolFilaments.Count ? toolFilaments[t] : s;
        MatCtx[] mats = [.. toolOrder.Select(t => MatCtx.For(Materials.FromSettings(Filament(t))))];
        var matIndex = toolOrder.Select((t, i) => (t, i)).ToDictionary(x => x.Item1, x => x.Item2);
        // Tools missing from the index map to material 0.
        var beads = Beads(model, t => matIndex.GetValueOrDefault(t));
        var notes = new List<string> { "ENGINEERING ESTIMATE, not a design allowable: orthotropic bead model + Gibson-Ashby infill; validate critical parts by test." };
        var ctx = CtxFor([.. beads], mats, Infill.Pattern(Cfg.Str(s, "fill_pattern", "gyroid")), Cfg.Fraction(s, "fill_density", 0.15));
        var m = ctx.M;
        // Trim of two of the widest beads; 1 mm when there are no beads.
        ctx.Trim = beads.Count > 0 ? 2 * beads.Max(b => b.Width) : 1.0;
        var infill = Infill.Evaluate(ctx.Pattern, ctx.Rho, m);
        // Without part extrusions, two unit beads along X and Y stand in for an ideal planar print.
        bool idealLayers = beads.Count == 0;
        if (idealLayers)
        {
            notes.Add("The sliced model has no part extrusions: values are for an ideal planar print (beads along X and Y, layers normal to Z).");
            ctx.Beads = [
                new() { P0 = Vec3.Zero, P1 = new Vec3(1, 0, 0), T = Vec3.UnitX, S = Vec3.UnitY, N = Vec3.UnitZ, Volume = 1, Width = 0.45 },
                new() { P0 = Vec3.Zero, P1 = new Vec3(0, 1, 0), T = Vec3.UnitY, S = -Vec3.UnitX, N = Vec3.UnitZ, Volume = 1, Width = 0.45 },
            ];
        }
        var directions = ReportDirections;
        var values = new double[directions.Count];
        Func<Vec3, double> eval;
        if (idealLayers)
        {
            // The ideal print is the mean capacity of a bead along X and one along Y, with no slab
            // sweep.
            eval = d => 0.5 * (BeadCapacityPerArea(ctx, ctx.Beads[0], d) + BeadCapacityPerArea(ctx, ctx.Beads[1], d));
        }
        else
        {
            eval = d => Directional(ctx, d);
        }
        // The report values use every bead segment; the weakest/strongest search may run on a stride.
        Parallel.For(0, directions.Count, k => values[k] = eval(directions[k]));
        var search = eval;
        if (!idealLayers && ctx.Beads.Length > SearchBeads)
        {
            // 30000 beads give stride 3, so every third bead, 10000 in all, is searched.
            int stride = (int)Math.Ceiling(ctx.Beads.Length / (double)SearchBeads);
            var sub = CtxFor([.. ctx.Beads.Where((_, i) => i % stride == 0)], ctx.Mats, ctx.Pattern, ctx.Rho);
            sub.Trim = ctx.Trim;
            search = d => Directional(sub, d);
            notes.Add($"Direction search on every {stride}th of {ctx.Beads.Length} bead segments; reported values use all of them.");
        }
        // Coarse grid over the upper hemisphere plus the report directions; the best candidates are refined.
        var cand = MeshTools.Icosphere(2).Where(v => v.Z > 1e-9 || Math.Abs(v.Z) <= 1e-9 && (v.X > 1e-9 || Math.Abs(v.X) <= 1e-9 && v.Y > 0)).ToList();
        cand.AddRange(directions);
        var cs = new double[cand.Count];
        Parallel.For(0, cand.Count, i => cs[i] = search(cand[i]));
        var scored = cand.Select((v, i) => (D: v, S: cs[i])).ToList();
        // Two weakest starts are polished for the minimum and one for the maximum.
        var weakest = Refine(scored.OrderBy(x => x.S).Take(2), search, minimise: true);
        var strongest = Refine(scored.OrderByDescending(x => x.S).Take(1), search, minimise: false);
        // The refined directions are re-evaluated on the full bead set.
        weakest = (weakest.D, eval(weakest.D));
        strongest = (strongest.D, eval(strongest.D));
        // Reported directions are flipped into the +Z hemisphere. By the same symmetry, the
        // strength does not change.
        if (weakest.D.Z < 0)
        {
            weakest = (-weakest.D, weakest.S);
        }
        if (strongest.D.Z < 0)
        {
            strongest = (-strongest.D, strongest.S);
        }
        var bending = idealLayers ? null : Bending(ctx, mesh);
        // Interfaces between beads of different tools, found from the bead segments themselves.
        var interfaces = idealLayers ? new List<MaterialInterface>() : Interfaces(ctx, s, matIndex);
        notes.Add($"Material {m.Name}: UTS {m.TensileStrengthMPa:F0} MPa, E {m.TensileModulusMPa:F0} MPa, density {m.DensityGcm3:F2} g/cm3. Bead axes: sigma_L = {m.BeadFactor:F2} x UTS = {m.SigmaL:F1} MPa (along the bead), sigma_T = {m.TransverseFactor:F2} sigma_L = {m.SigmaT:F1} MPa (across beads, same layer), sigma_Z = {m.InterlayerFactor:F2} sigma_L = {m.SigmaZ:F1} MPa (across layers; published Z/XY range {m.InterlayerMin:F2}-{m.InterlayerMax:F2}).");
        notes.Add($"Moduli: E_L {m.EL:F0}, E_T {m.ET:F0}, E_Z {m.EZ:F0} MPa (stiffness is much less anisotropic than strength).");
        notes.Add($"Infill {infill.Pattern} at {ctx.Rho * 100:F0} % ({infill.Family}): E in-plane {infill.ModulusInPlaneMPa:F0} MPa, along the layer normal {infill.ModulusOutOfPlaneMPa:F0} MPa; strength in-plane {infill.StrengthInPlaneMPa:F1} MPa, along the layer normal {infill.StrengthOutOfPlaneMPa:F1} MPa. {infill.Source}");
        notes.Add("Infill struts are credited with their best in-plane bead orientation for any in-plane load (raster-angle effects of line infills are not resolved).");
        notes.Add("DirectionalStrengthMPa[i] = strength for a tensile load along " + string.Join(", ", ReportDirectionNames) + " (part frame), weakest cross-section over the gross section (solid beads + infill regions).");
        for (int i = 0; i < directions.Count; i++)
        {
            notes.Add($"  {ReportDirectionNames[i],-9} ({directions[i].X:F2}, {directions[i].Y:F2}, {directions[i].Z:F2}): {values[i]:F1} MPa");
        }
        notes.Add($"Weakest load direction ({weakest.D.X:F3}, {weakest.D.Y:F3}, {weakest.D.Z:F3}), {Math.Acos(Math.Clamp(Math.Abs(weakest.D.Z), 0, 1)) * 180 / Math.PI:F1} deg from +Z: {weakest.S:F1} MPa. Strongest ({strongest.D.X:F3}, {strongest.D.Y:F3}, {strongest.D.Z:F3}): {strongest.S:F1} MPa. Anisotropy {(weakest.S > 0 ? strongest.S / weakest.S : double.PositiveInfinity):F2}.");
        if (!idealLayers)
        {
            var normal = ctx.Beads.Aggregate(Vec3.Zero, (acc, b) => acc + b.N * b.Volume);
            // Cosine of 5° in radians: volume on layers whose normal leans more than 5° from +Z.
            double tilted = ctx.Beads.Where(b => b.N.Z < Math.Cos(0.08726646259971647)).Sum(b => b.Volume) / Math.Max(1e-12, ctx.Beads.Sum(b => b.Volume));
            notes.Add($"{ctx.Beads.Length} bead segments; {tilted * 100:F1} % of the deposited volume lies on layers tilted more than 5 deg from horizontal (5-axis layers: their weak interlayer direction follows the layer normal, not Z). Volume-mean layer normal ({normal.Normalized().X:F2}, {normal.Normalized().Y:F2}, {normal.Normalized().Z:F2}).");
        }
        if (bending is not null)
        {
            notes.Add($"Bending at mid-length of the long axis ({bending.BeamAxis.X:F2}, {bending.BeamAxis.Y:F2}, {bending.BeamAxis.Z:F2}): EI_stiff = {bending.EIStiff:E3} N mm2 about ({bending.StiffAxis.X:F2}, {bending.StiffAxis.Y:F2}, {bending.StiffAxis.Z:F2}) (shell {bending.EIStiffShell:E2} + infill {bending.EIStiffInfill:E2}); EI_soft = {bending.EISoft:E3} N mm2 about ({bending.SoftAxis.X:F2}, {bending.SoftAxis.Y:F2}, {bending.SoftAxis.Z:F2}) (shell {bending.EISoftShell:E2} + infill {bending.EISoftInfill:E2}); a solid section of along-axis beads would give {bending.SolidReferenceEISoft:E3}. Section {bending.SectionAreaMm2:F1} mm2, of it material {bending.SectionMaterialAreaMm2:F1} mm2.");
        }
        notes.Add("Assumptions: perfect bead bonding at the stated factors, no voids beyond the bead shape, room temperature, short-term tensile load, no notch / seam / stress-concentration effects; compression and fatigue not modelled.");
        notes.AddRange(Materials.Sources.Select(x => "Source: " + x));
        notes.Add("Source: Gibson & Ashby (1997) Cellular Solids: Structure and Properties, 2nd ed., Cambridge University Press (infill scaling laws).");
        if (ctx.Mats.Length > 1)
        {
            notes.Add("Multi-material: " + string.Join(", ", toolOrder.Select((t, i) => $"T{t} {ctx.Mats[i].M.Name} ({volByTool.GetValueOrDefault(t):F0} mm3)")) + "; each bead uses its own filament's strengths; Material above is the main one.");
        }
        foreach (var i in interfaces)
        {
            notes.Add($"Interface T{i.ToolA} {i.MaterialA} / T{i.ToolB} {i.MaterialB}: {i.AreaMm2:F1} mm2 (side by side {i.LateralAreaMm2:F1}, stacked {i.StackedAreaMm2:F1}); affinity {i.Affinity:F2} ({i.AffinityClass}) -> adhesion {i.AdhesionStrengthMPa:F1} MPa (x the weaker interlayer strength).");
            notes.Add(i.Interlocking
                ? $"  Interlocking beams: {i.InterlockedFraction * 100:F0} % of the interface reachable (kept {Cfg.Float(s, "interlocking_boundary_avoidance", 2.0):F0} x {Cfg.Float(s, "interlocking_beam_width", 0.8):F2} mm from the outer wall), beam fraction {i.BeamFraction:F2} -> interlock {i.InterlockStrengthMPa:F1} MPa (beam fraction x the weaker transverse strength); interface estimate {i.InterfaceStrengthMPa:F1} MPa = max(adhesion, interlock)."
                : $"  No interlocking beams (interlocking_beam off): the interface holds by adhesion only, {i.InterfaceStrengthMPa:F1} MPa" + (i.Affinity < 0.5 ? " - poor pair: turn interlocking_beam on or redesign the joint." : "."));
            // Flags interfaces weaker than the weakest bulk direction.
            if (i.InterfaceStrengthMPa < weakest.S)
            {
                notes.Add($"  This interface ({i.InterfaceStrengthMPa:F1} MPa) is weaker than the weakest bulk direction ({weakest.S:F1} MPa): it governs a load that pulls the two materials apart.");
            }
        }
        if (interfaces.Count > 0)
        {
            notes.Add("Source: " + MaterialAffinity.Source);
            notes.Add("Source: interlocking beams after Kuipers, Su, Wu & Wang (2022) ITIL: Interlaced topologically interlocking lattice for continuous dual-material extrusion, Additive Manufacturing 50:102495 (the basis of Cura's interlocking structure); the beam-fraction strength is an engineering estimate.");
        }
        return new StrengthDetails(m, infill, directions, values, weakest.D, weakest.S, strongest.D, strongest.S, bending, ctx.Beads.Length, notes, interfaces);
    }

    /// <summary>Local polish of strength-direction candidates on the unit sphere.</summary>
    static (Vec3 D, double S) Refine(IEnumerable<(Vec3 D, double S)> starts, Func<Vec3, double> eval, bool minimise)
    {
        // With no starts, +Z is returned with an infinite score.
        var best = (Vec3.UnitZ, minimise ? double.PositiveInfinity : double.NegativeInfinity);
        double sign = minimise ? 1 : -1;
        foreach (var start in starts)
        {
            var cur = start;
            // Step halves 8, 4, 2, 1, 0.5°, with up to 50 moves per step.
            for (double step = 8; step >= 0.5; step /= 2)
            {
                for (int iter = 0; iter < 50; iter++)
                {
                    var nb = Neighbours(cur.D, step).ToArray();
                    var ns = new double[nb.Length];
                    Parallel.For(0, nb.Length, j => ns[j] = eval(nb[j]));
                    // Multiplying by sign turns maximising into minimising, so one ordering serves
                    // both.
                    int bi = Enumerable.Range(0, nb.Length).OrderBy(j => sign * ns[j]).First();
                    // Moves only on a strict gain beyond 1e-9. A NaN score also stops the walk.
                    if (!(sign * ns[bi] < sign * cur.S - 1e-9))
                    {
                        break;
                    }
                    cur = (nb[bi], ns[bi]);
                }
            }
            if (sign * cur.S < sign * best.Item2)
            {
                best = cur;
            }
        }
        return best;
    }

    internal static IEnumerable<Vec3> Neighbours(Vec3 v, double stepDeg)
    {
        // Two unit vectors orthogonal to v, then the 8 rays at angle r on their circle.
        var b1 = Math.Abs(v.X) < 0.9 ? Vec3.UnitX.Cross(v).Normalized() : Vec3.UnitY.Cross(v).Normalized();
        var b2 = v.Cross(b1).Normalized();
        double r = stepDeg * Math.PI / 180;
        for (int k = 0; k < 8; k++)
        {
            double a = k * Math.PI / 4;
            // Tilts v by r toward eight headings 45° apart around it.
            yield return (v * Math.Cos(r) + (b1 * Math.Cos(a) + b2 * Math.Sin(a)) * Math.Sin(r)).Normalized();
        }
    }

    /// <summary>Bending stiffness about the principal axes of the load-carrying section at mid-length along the long axis (shell plus the printed infill).</summary>
    static SectionStiffness? Bending(Ctx c, TriangleMesh? mesh)
    {
        var beads = c.Beads;
        Vec3 centroid, axis, ax1, ax2;
        // Principal axes of the part's mesh when there is one; otherwise of the deposited beads.
        var mm = mesh is not null && mesh.Triangles.Count >= 4 ? MeshTools.Mass(mesh) : null;
        if (mm is not null && mm.Volume > 1e-9)
        {
            var principal = mm.PrincipalAxes();
            centroid = mm.Centroid;
            axis = principal[0].Item1;
            ax1 = principal[1].Item1;
            ax2 = principal[2].Item1;
        }
        else
        {
            double total = beads.Sum(b => b.Volume);
            if (total <= 0)
            {
                return null;
            }
            // Volume-weighted principal axes of the bead midpoints.
            centroid = beads.Aggregate(Vec3.Zero, (acc, b) => acc + (b.P0 + b.P1) * (0.5 * b.Volume)) / total;
            var cov = new double[3, 3];
            foreach (var b in beads)
            {
                var dEl = (b.P0 + b.P1) * 0.5 - centroid;
                var dComps = new[] { dEl.X, dEl.Y, dEl.Z };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        cov[i, j] += b.Volume * dComps[i] * dComps[j];
                    }
                }
            }
            var (vals, vecs) = MeshTools.SymmetricEigen(cov);
            // Eigenvalues sorted descending: the direction of largest spread is the beam axis.
            var order = new[] { 0, 1, 2 }.OrderByDescending(i => vals[i]).ToArray();
            Vec3 Ax(int i) => new Vec3(vecs[0, i], vecs[1, i], vecs[2, i]).Normalized();
            axis = Ax(order[0]);
            ax1 = Ax(order[1]);
            ax2 = Ax(order[2]);
        }
        // Along-axis extent.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var b in beads)
        {
            var a = (b.P0 - centroid).Dot(axis);
            var e = (b.P1 - centroid).Dot(axis);
            lo = Math.Min(lo, Math.Min(a, e));
            hi = Math.Max(hi, Math.Max(a, e));
        }
        double span = hi - lo;
        if (span <= 1e-6)
        {
            return null;
        }
        // Half-width of the mid-length band, at least 1 mm or 3 % of the span. A 100 mm part gets
        // a 6 mm thick band.
        double slab = Math.Max(1.0, 0.03 * span);
        double zc = 0.5 * (lo + hi);
        var rho = Math.Max(c.Rho, 1e-3);
        var pieces = new List<(double Y, double Z, double GI, double GIss, double Cs, bool Infill, double ElMatGI)>();
        foreach (var b in beads)
        {
            var lo0 = (b.P0 - centroid).Dot(axis);
            var hi0 = (b.P1 - centroid).Dot(axis);
            double ts, te;
            double bandLo = zc - slab, bandHi = zc + slab;
            // Clip the segment to the slab along the axis.
            if (Math.Abs(hi0 - lo0) < 1e-12)
            {
                if (lo0 < bandLo || lo0 > bandHi)
                {
                    continue;
                }
                ts = 0;
                te = 1;
            }
            else
            {
                // Parametric positions where the segment meets the band faces, clipped to [0, 1].
                double tA = (bandLo - lo0) / (hi0 - lo0), tB = (bandHi - lo0) / (hi0 - lo0);
                ts = Math.Max(0, Math.Min(tA, tB));
                te = Math.Min(1, Math.Max(tA, tB));
                if (te <= ts)
                {
                    continue;
                }
            }
            double frac = te - ts;
            var midP = Vec3.Lerp(b.P0, b.P1, 0.5 * (ts + te)) - centroid;
            // Clipped volume over the band thickness gives the area the bead contributes to the
            // section.
            double vol = b.Volume * frac / (2 * slab); // section area: the clipped volume over the slab thickness
            double dN = axis.Dot(b.N), dT = axis.Dot(b.T), dS = axis.Dot(b.S);
            // Infill uses its in-plane strut orientation and the pattern's modulus knock-down;
            // solid beads use their own frame against the beam axis.
            double ei = b.Infill ? DirectionalModulus(c.Mats[b.Mat].M, Math.Sqrt(Math.Max(0, 1 - dN * dN)), 0, dN)
                * Infill.ModulusPerMaterial(c.Pattern, c.Rho, dN * dN)
                : DirectionalModulus(c.Mats[b.Mat].M, dT, dS, dN);
            // The GIss term keeps infill at its gross region area, for the section area and the
            // solid reference.
            pieces.Add((midP.Dot(ax1), midP.Dot(ax2), ei * vol, b.Infill ? vol / rho : vol, vol, b.Infill, c.Mats[b.Mat].M.EL));
        }
        if (pieces.Count < 3)
        {
            return null;
        }
        // Section centroid and inertia from the material map.
        double gi = pieces.Sum(p => p.GI);
        if (gi <= 0)
        {
            return null;
        }
        // Modulus-weighted centroid, the neutral axis of a composite section.
        double yc = pieces.Sum(p => p.GI * p.Y) / gi, zcz = pieces.Sum(p => p.GI * p.Z) / gi;
        (double Ixx, double Iyy, double Ixy) Moment(Func<(double Y, double Z, double GI, double GIss, double Cs, bool Infill, double ElMatGI), double> w)
        {
            double ixx = 0, iyy = 0, ixy = 0;
            foreach (var p in pieces)
            {
                double wv = w(p), dy = p.Y - yc, dz = p.Z - zcz;
                ixx += wv * dz * dz;
                iyy += wv * dy * dy;
                ixy += wv * dy * dz;
            }
            return (ixx, iyy, ixy);
        }
        var stiff = Moment(p => p.GI);
        // Principal values of the stiffness tensor by Mohr's circle, mean ± r.
        double mean = 0.5 * (stiff.Ixx + stiff.Iyy), half = 0.5 * (stiff.Ixx - stiff.Iyy), r = Math.Sqrt(half * half + stiff.Ixy * stiff.Ixy);
        var angle = 0.5 * Math.Atan2(-2 * stiff.Ixy, stiff.Ixx - stiff.Iyy);
        var stiffAxis = (ax1 * Math.Cos(angle) + ax2 * Math.Sin(angle)).Normalized();
        // Soft axis normal to both the beam axis and the stiff axis.
        var softAxis = axis.Cross(stiffAxis).Normalized();
        var shellS = Moment(p => p.Infill ? 0 : p.GI);
        var infillS = Moment(p => p.Infill ? p.GI : 0);
        // Solid reference: every piece of gross area at its material's E_L, as if all beads ran
        // along the axis.
        var solidS = Moment(p => p.ElMatGI * p.GIss);
        return new SectionStiffness(axis, stiffAxis, softAxis,
            mean + r, mean - r,
            InertiaAbout(shellS, stiffAxis), InertiaAbout(infillS, stiffAxis),
            InertiaAbout(shellS, softAxis), InertiaAbout(infillS, softAxis), InertiaAbout(solidS, softAxis),
            pieces.Sum(p => p.GIss), pieces.Sum(p => p.Cs));

        // Bending inertia about a unit axis of the section frame: I_n = Ixx*a1^2 + Iyy*a2^2 - 2*Ixy*a1*a2, where axis = a1*ax1 + a2*ax2.
        double InertiaAbout((double Ixx, double Iyy, double Ixy) t, Vec3 axisVec)
        {
            double p = axisVec.Dot(ax1), q = axisVec.Dot(ax2);
            return t.Ixx * p * p + t.Iyy * q * q - 2 * t.Ixy * p * q;
        }
    }

    /// <summary>Reduces the detailed directional-strength analysis to the UI-facing report.</summary>
    public static StrengthReport ToReport(StrengthDetails d) => new(
        [.. d.DirectionalStrengthMPa],
        d.Infill.EffectiveModulusMPa,
        d.WeakestPolarDeg,
        d.Notes,
        d.Directions,
        d.WeakestDirection,
        d.WeakestStrengthMPa);

    /// <summary>
    /// The unit load directions the strength report sweeps. The order fixes each direction's slot
    /// in the report, and <see cref="ReportDirectionNames"/> is indexed the same way.
    /// </summary>
    public static readonly IReadOnlyList<Vec3> ReportDirections = new Vec3[]
    {
        new(1, 0, 0), new(0, 1, 0), new(0, 0, 1),
        new(1, 1, 0), new(1, -1, 0), new(1, 0, 1), new(1, 0, -1), new(0, 1, 1),
        new(0, 1, -1), new(1, 1, 1), new(1, 1, -1), new(1, -1, 1), new(-1, 1, 1),
    }.Select(v => v.Normalized()).ToArray();

    public static readonly IReadOnlyList<string> ReportDirectionNames = ["X", "Y", "Z", "XY+", "XY-", "XZ+", "XZ-", "YZ+", "YZ-", "XYZ(+++)", "XYZ(++-)", "XYZ(+-+)", "XYZ(-++)"];

    /// <summary>Grid cell of a point for cell size <paramref name="c"/>.</summary>
    internal static (long ix, long iy, long iz) Pos(Vec3 p, double c) =>
        ((long)Math.Floor(p.X / c), (long)Math.Floor(p.Y / c), (long)Math.Floor(p.Z / c));
}
