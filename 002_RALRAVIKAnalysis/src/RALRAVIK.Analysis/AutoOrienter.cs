using RALRAVIK.Contracts;
using Vec3 = RALRAVIK.Contracts.Vec3;

namespace RALRAVIK.Analysis;

/// <summary>How an orientation is scored: the weighted cost terms and their sum, plus the raw quantities
/// they were built from. <c>TransitionZ</c> and <c>CoreRadius</c> describe the conical and cylindrical
/// strategies.</summary>
public sealed record OrientScore(double Total, string Strategy, double ResidualOverhangMm2,
    double CuredOverhangMm2, double ContactAreaMm2, double TippingRatio, double HeightMm, double MaxRadiusMm,
    bool FitsEnvelope, double LoadAlignment, double TermOverhang, double TermTilted, double TermContact,
    double TermStability, double TermHeight, double TermStrength, double TermEnvelope, double TermRotation)
{
    /// <summary>
    /// Copied from the winning strategy model. ToString prints it only when Strategy is "conical"
    /// or "cylindrical".
    /// </summary>
    public double TransitionZ { get; init; }

    public double CoreRadius { get; init; }

    public override string ToString()
        => $"total {Total:F4} [{Strategy}" + (Strategy is "conical" or "cylindrical"
            ? $" from z {TransitionZ:F1}, core r {CoreRadius:F1}" : "") + "] "
         + $"residual {ResidualOverhangMm2:F0} mm2 (+{TermOverhang:F4}), tilted {CuredOverhangMm2:F0} mm2 (+{TermTilted:F4}), "
         + $"contact {ContactAreaMm2:F0} mm2 (+{TermContact:F4}), tipping {TippingRatio:F2} (+{TermStability:F4}), height {HeightMm:F1} (+{TermHeight:F4}), "
         + $"r_max {MaxRadiusMm:F1}{(FitsEnvelope ? "" : " OUTSIDE")} (+{TermEnvelope:F4}), load.n^2 {LoadAlignment:F2} (+{TermStrength:F4}), rotation +{TermRotation:F4}";
}

/// <summary>The search's report: the transform for the winner, the winner's model up direction, its score,
/// the as-loaded score, the ranked candidates with their up directions, the evaluation count, and notes.</summary>
public sealed record OrientResult(Transform3 Transform, Vec3 UpInModel, OrientScore Score, OrientScore AsLoaded,
    IReadOnlyList<(Vec3 Up, OrientScore Score)> Ranked, int Evaluations, IReadOnlyList<string> Notes)
{
    public override string ToString() => $"up {Fmt.V(UpInModel)}: {Score}";
}

/// <summary>
/// The orientation search: every up direction from the mesh's planar facets (the facet on the bed) and from an
/// icosphere of orient_subdivisions is placed on the bed and scored; the lowest total wins. Terms, each with its
/// orient_weight_* weight: residual overhang (needs support) and overhang the strategy prints tilted, both per
/// surface area; contact short of the largest facet; tipping (height of the centre of mass over its depth inside
/// the footprint); height per model size; alignment of the load with the layer normal; leaving the work volume;
/// and a small rotation term that keeps the as-loaded orientation among equals.
/// </summary>
public static class AutoOrienter
{
    public static OrientResult Run(TriangleMesh mesh, ConfigSet settings, Vec3? loadDirection = null)
    {
        double W(string key, double dflt) => Cfg.Float(settings, key, dflt);
        double wOver = W(Cfg.Keys.OrientWeightOverhang, 1), wTilt = W(Cfg.Keys.OrientWeightTilted, 0.1),
            wContact = W(Cfg.Keys.OrientWeightContact, 0.2), wStab = W(Cfg.Keys.OrientWeightStability, 0.2),
            wHeight = W(Cfg.Keys.OrientWeightHeight, 0.1), wStrength = W(Cfg.Keys.OrientWeightStrength, 0.3),
            wEnv = W(Cfg.Keys.OrientWeightEnvelope, 10);
        int sub = Math.Clamp((int)W(Cfg.Keys.OrientSubdivisions, 2), 0, 4);
        var load = (loadDirection ?? Cfg.Vector(settings, Cfg.Keys.StrengthLoadDirection))?.Normalized();
        var sm = StrategyModel.FromSettings(settings);
        var mach = Cfg.Machine(settings);
        var facets = MeshTools.PlanarFacets(mesh);
        double largest = facets.Count > 0 ? facets[0].Area : 0, total = facets.Sum(f => f.Area);
        var com = MeshTools.Mass(mesh).Centroid;
        double span = 2 * mesh.Vertices.Select(v => (v - com).Length).DefaultIfEmpty(0).Max();
        var b = mesh.Bounds();
        // Bounds diagonal 100 mm gives 0.01, so the 0.02 floor applies; 1000 mm gives 0.1.
        double tol = Math.Max(0.02, 0.0001 * (b.IsEmpty ? 0 : b.Size.Length));

        // UnitZ goes first so that scores[0] is always the as-loaded score used for AsLoaded.
        // DistinctBy keeps the first occurrence, so it stays at index 0.
        var ups = new List<Vec3> { Vec3.UnitZ };
        // A facet rests on the bed when up is its inward normal. Facets under 1% of the total
        // planar area are skipped.
        ups.AddRange(facets.Where(f => f.Area >= 0.01 * total).Select(f => -f.Normal));
        ups.AddRange(MeshTools.Icosphere(sub));
        // Rounding to 4 decimals merges near-equal directions. Near-zero vectors are dropped.
        ups = ups.Where(u => u.Length > 0.5).DistinctBy(u => (Math.Round(u.X, 4), Math.Round(u.Y, 4), Math.Round(u.Z, 4))).ToList();

        OrientScore Score(Vec3 up)
        {
            var rot = MeshTools.RotationOnto(up, Vec3.UnitZ);
            var p = Placed.From(mesh.Transformed(rot), tol);
            // The tilted weight is passed relative to the overhang weight. A zero overhang weight
            // gives 0 rather than dividing by zero.
            var o = Overhangs.Best(p, sm, wOver > 0 ? wTilt / wOver : 0);
            double area = Math.Max(p.TotalArea, 1e-12);
            var c = rot.Apply(com) - new Vec3(0, 0, p.ZMin);
            double depth = MeshTools.SignedDistanceInConvex(MeshTools.ConvexHull(p.Footprint), c.XY);
            // A centre of mass on or outside the hull edge scores the cap 1e3. tip/(1+tip) then
            // maps into [0,1): tip 1 gives 0.5.
            double tip = depth > 1e-9 ? Math.Min(c.Z / depth, 1e3) : 1e3;
            // Leaving the volume adds the flat wEnv (default 10), which outweighs the other terms.
            bool fits = p.MaxRadius <= mach.WorkDiameter / 2 && p.Height <= mach.WorkHeight;
            // The dot product is squared, so the sign does not matter: a load along up gives 1, a
            // perpendicular load gives 0.
            double align = load is { } l ? Math.Pow(l.Dot(up), 2) : 0;
            // tR is at most 1e-3, for up = -Z. It only separates otherwise equal candidates.
            double tO = wOver * o.Residual / area, tT = wTilt * o.Cured / area,
                tC = wContact * (1 - Math.Min(1, p.ContactArea / Math.Max(largest, 1e-12))),
                tS = wStab * tip / (1 + tip), tH = wHeight * p.Height / Math.Max(span, 1e-12),
                tStr = wStrength * align, tE = fits ? 0 : wEnv, tR = 1e-3 * Math.Acos(Math.Clamp(up.Z, -1, 1)) / Math.PI;
            // The strategy name is lower-cased so that ToString's "conical"/"cylindrical" test
            // matches it.
            return new OrientScore(tO + tT + tC + tS + tH + tStr + tE + tR, o.Model.Kind.ToString().ToLowerInvariant(),
                o.Residual, o.Cured, p.ContactArea, tip, p.Height, p.MaxRadius, fits, align, tO, tT, tC, tS, tH, tStr, tE, tR)
            { TransitionZ = o.Model.TransitionZ, CoreRadius = o.Model.CoreRadius };
        }

        var scores = new OrientScore[ups.Count];
        // Each iteration writes only its own slot.
        Parallel.For(0, ups.Count, i => scores[i] = Score(ups[i]));
        // OrderBy is stable, so exact ties keep the order of ups.
        var ranked = ups.Zip(scores).OrderBy(x => x.Second.Total).ToList();
        // ups always holds UnitZ, so ranked is never empty.
        var (bestUp, best) = ranked[0];
        var notes = new List<string>
        {
            $"{ups.Count} orientations: {facets.Count(f => f.Area >= 0.01 * total)} planar facets on the bed and an icosphere of {sub} subdivisions.",
            load is { } ld ? $"Load direction {Fmt.V(ld)} scored against the layer normal." : "No load direction: the strength term is 0."
        };
        if (bestUp == Vec3.UnitZ) notes.Add("The as-loaded orientation is the best.");
        return new OrientResult(MeshTools.RotationOnto(bestUp, Vec3.UnitZ), bestUp, best, scores[0], ranked, ups.Count, notes);
    }
}
