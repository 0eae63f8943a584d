/*
 * Classifies every mesh face in parallel into a shared ClassifyScope, then runs fixed passes over
 * the per-face arrays it fills. The passes are: turn flat held components into bridges, probe the
 * needed ceilings for sealed air, build the regions, and sum the areas into the report and notes.
 * Anchored tests whether a face grown from the layer before touches the part within the overhang
 * reach. It reads the _ks and _pin arrays, which Run assigns from the scope before the parallel
 * classification starts.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

internal sealed partial class OverhangAnalyser
{
    /// <summary>Classifies every face, turns flat held spans into bridges, flags the ceilings of sealed
    /// cavities, groups what needs support into regions and finds the sharp tails.</summary>
    public OverhangAnalysis Run()
    {
        int n = _mi.N.Length;
        // With no faces the bounds are not read and minZ is 0. The part counts as on the bed when
        // its lowest point is within 0.05 of the bed Z.
        double minZ = n == 0 ? 0 : _mi.Bounds.Min.Z;
        // enforceZ is the top of the forced band: the first layer plus EnforceLayers − 1 more
        // layers. For minZ 0, a first layer of 0.2, layer 0.2 and 3 layers it is 0.6. With no
        // enforced layers it is −∞, so no face is forced by height.
        var sc = new ClassifyScope
        {
            Owner = this, n = n, minZ = minZ, onBed = minZ <= _cfg.BedZ + 0.05,
            gs = new float[n], ls = new float[n], pin = new Vec3[n], ks = new int[n], cls = new OverhangClass[n],
            enforced = new bool[n], unanchored = new bool[n],
            thr = _cfg.EffectiveThresholdDeg, ovThr = _cfg.OverhangThresholdDeg,
            enforceZ = _cfg.EnforceLayers > 0 ? minZ + _cfg.FirstLayerHeight + (_cfg.EnforceLayers - 1) * _cfg.LayerHeight : double.NegativeInfinity,
        };
        // Must come before the classification, because Anchored reads these two arrays.
        _ks = sc.ks; _pin = sc.pin;
        Parallel.For(0, n, sc.ClassifyFace);
        var all = Enumerable.Range(0, n);

        double bridged = 0;
        // Only support candidates that are nearly flat are grouped into connected components. Each
        // component that IsBridge accepts is relabelled Bridge, and its flat area is added to the
        // bridge note.
        if (_cfg.DontSupportBridges)
            foreach (var comp in _mi.Components(all.Where(t => sc.IsSupportCandidate(t) && sc.IsNearlyFlat(t))))
                if (IsBridge(comp, sc.gs))
                {
                    foreach (int t in comp) sc.cls[t] = OverhangClass.Bridge;
                    bridged += comp.Sum(sc.FlatArea);
                }

        // dz is half a layer but at least 0.05. It is used to step the volume probe off a ceiling
        // face along its normal.
        var cav = new CavityScope { Classify = sc, dz = Math.Max(0.05, 0.5 * _cfg.LayerHeight) };
        var sealedCav = new bool[n];
        // Enforced faces are left out here, so a sealed ceiling is never also an enforced face.
        var ceilings = all.Where(t => sc.IsNeededAt(t) && !sc.IsEnforced(t)).ToList();
        if (ceilings.Count > 0)
        {
            // The finder slices the whole part height, so it is built only when some ceiling needs
            // testing. Its step is max(0.05, layer height): a 20 mm part at 0.2 gives 100 slices.
            cav.cav = new CavityFinder(Slicer, minZ, _mi.Bounds.Max.Z, Math.Max(0.05, _cfg.LayerHeight));
            foreach (int t in ceilings) sealedCav[t] = cav.FacesSealedAir(t);
        }

        var regions = new List<OverhangRegion>();
        // Regions come from three sets of faces: enforced faces first, then sealed ceilings, then
        // the remaining seeds. The seeds exclude sealed faces, so a ceiling is not reported twice.
        foreach (var comp in _mi.Components(all.Where(sc.IsEnforced)))
            regions.Add(Describe(comp, sc.gs, sc.unanchored, sc.enforced));
        foreach (var comp in _mi.Components(all.Where(t => sealedCav[t])))
        {
            var r = Describe(comp, sc.gs, sc.unanchored, sc.enforced);
            // The cavity volume is read at the first face's centre, moved dz along that face's
            // normal.
            double vol = cav.cav.SealedAt(_mi.C[comp[0]] + _mi.N[comp[0]] * cav.dz);
            regions.Add(r with
            {
                Kind = "sealed-cavity",
                Note = FormattableString.Invariant($"enclosed cavity ceiling {r.AreaMm2:0.#} mm² at z {r.ZMin:0.0} over a sealed cavity of {vol:0} mm³: printed as a bridge, not supported (support could never be removed)"),
            });
        }
        foreach (var comp in _mi.Components(all.Where(t => sc.IsRegionSeed(t) && !sealedCav[t])))
            regions.Add(Describe(comp, sc.gs, sc.unanchored, sc.enforced));
        // Sorting by lowest Z puts the region notes in bottom-up order.
        regions = regions.OrderBy(r => r.ZMin).ToList();

        var needed = all.Where(sc.IsNeeded).ToList();
        // The needed area sums SupportArea over the faces that need support, while cured and
        // overhang are summed by class. "Overhang" counts the cured, needs-support, bridge and
        // blocked classes together.
        double need = needed.Sum(sc.SupportArea), cured = sc.AreaWhere(c => c == OverhangClass.Cured);
        double over = sc.AreaWhere(c => c is OverhangClass.Cured or OverhangClass.NeedsSupport or OverhangClass.Bridge or OverhangClass.Blocked);
        // Tails found from the part's lowest Z are kept only when not under a support blocker.
        var tails = _mi.Tails(minZ).Where(sc.IsNotBlocked).ToList();
        // With no plan the strategy is an empty string, both in the first note and in the result.
        string strategy = _plan?.Strategy ?? "";
        var notes = new List<string>
        {
            $"overhang analysis ({strategy}): threshold {sc.thr:0.#}° from horizontal; overhang {over:0.#} mm², cured by the layers {cured:0.#} mm², needs support {need:0.#} mm²",
        };
        if (bridged > 0) notes.Add($"{bridged:0.#} mm² printed as bridges (dont_support_bridges)");
        double blocked = sc.AreaWhere(c => c == OverhangClass.Blocked);
        if (blocked > 0) notes.Add($"{blocked:0.#} mm² of overhang under support blockers");
        double enforcedArea = all.Where(sc.IsEnforced).Sum(sc.EnforcedArea);
        if (enforcedArea > 0) notes.Add($"{enforcedArea:0.#} mm² forced to support (enforcers / support_enforce_layers)");
        double loose = all.Where(sc.IsUnanchored).Sum(sc.UnanchoredArea);
        if (loose > 0) notes.Add($"{loose:0.#} mm² steep by gravity start in mid-air and cannot be grown by the layers");
        if (tails.Count > 0) notes.Add($"{tails.Count} sharp tails start in mid-air");
        notes.AddRange(regions.Select(r => r.Note));

        // The class of each face is stored in the report as one byte per face.
        var report = new OverhangReport(over, cured, need, needed, notes, sc.cls.Select(c => (byte)c).ToArray());
        return new OverhangAnalysis
        {
            Report = report, Classes = sc.cls, GravitySlopeDeg = sc.gs, LocalSlopeDeg = sc.ls, Enforced = sc.enforced,
            Regions = regions, SealedCavity = sealedCav, Tails = tails, ThresholdDeg = sc.thr, Strategy = strategy,
            TriangleArea = _mi.A,
        };
    }

    /// <summary>A face steep by gravity but not on its own layer is grown from the layer before it: it is
    /// anchored when, one layer back along the axis, the part lies within the overhang reach inward of the face
    /// in the layer's plane. The first layer rests on the bed.</summary>
    private bool Anchored(int t)
    {
        int k = _ks[t];
        // A face on layer 0 or below rests on the bed and counts as anchored without any ray test.
        if (k <= 0) return true;
        Vec3 ax = _loc.AxisOn(k, _pin[t]), n = _mi.N[t];
        double h = _loc[k].ThicknessAt(_loc[k].ToUV(_pin[t]));
        // Reach is the inward distance that one layer can grow at the threshold angle: h /
        // tan(angle), with the angle held at 1° or more. For h 0.2 it is 0.2 at 45° and about
        // 0.115 at 60°.
        double reach = h / Math.Tan(Math.Max(1, _cfg.EffectiveThresholdDeg) * Math.PI / 180);
        // q lies one layer thickness back along the axis. "Inward" is the face normal with its
        // component along the axis removed, then negated and normalised.
        Vec3 q = _pin[t] - ax * h, inward = -(n - ax * n.Dot(ax)).Normalized();
        // The face is anchored if q is inside the part, or if a ray inward from q meets the part
        // within reach plus half a layer.
        return Rays.IsInside(q) || Rays.AnyHit(q, inward, 0, reach + 0.5 * h);
    }
}
