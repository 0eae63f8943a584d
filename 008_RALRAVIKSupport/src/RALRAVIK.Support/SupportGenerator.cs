using System.Diagnostics;
using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>
/// Support generation: overhang analysis, the support body (normal or tree)
/// and the raft / skirt / brim adhesion.
/// </summary>
public sealed class SupportGenerator : ISupportGenerator
{
    /// <summary>Enforcer meshes in world space.</summary>
    public List<TriangleMesh> Enforcers { get; } = new();
    /// <summary>Blocker meshes in world space.</summary>
    public List<TriangleMesh> Blockers { get; } = new();

    TriangleMesh? _lastMesh;
    ModelObject? _object;
    /// <summary>The painted object whose paint is mapped onto a mesh that `Paint` does not fit.</summary>
    ModelObject? _paintObj;
    /// <summary>Per-layer enforcer/blocker regions while Generate runs Build; null otherwise.</summary>
    VolumeRegion? _sliceEnf, _sliceBlk;
    /// <summary>The last Build's result; its first support layer feeds the adhesion.</summary>
    public SupportResult? LastResult { get; private set; }
    /// <summary>Adhesion diagnostics written by the last Adhesion call.</summary>
    public AdhesionReport? LastAdhesion { get; private set; }

    public OverhangReport AnalyseOverhangs(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings)
        => AnalyseDetailed(worldMesh, plan, settings).Report;

    public OverhangAnalysis AnalyseDetailed(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings)
        => new OverhangAnalyser(new MeshInfo(worldMesh), plan, SupportConfig.From(settings),
            VolumeRegion.FromMeshes(Enforcers), VolumeRegion.FromMeshes(Blockers), PaintFor(worldMesh)).Run();

    /// <summary>
    /// Support-enforcer/blocker paint, one byte per triangle of the mesh.
    /// When it does not fit the mesh, the painted object's paint is mapped
    /// onto it instead.
    /// </summary>
    public byte[]? Paint { get; set; }

    byte[]? PaintFor(TriangleMesh mesh)
    {
        // Paint is used as-is only when it has one byte per triangle. Otherwise it is mapped from
        // the painted object. With no painted object, the mismatched Paint is returned unchanged.
        if (Paint is not null && Paint.Length == mesh.Triangles.Count) return Paint;
        return _paintObj is null ? Paint : SupportPaint.ForWorldMesh(_paintObj, mesh);
    }

    public OverhangReport AnalyseOverhangs(ModelObject obj, LayerPlan plan, ConfigSet settings)
        => AnalyseOverhangs(obj.WorldMesh(), plan, settings, obj);

    public OverhangReport AnalyseOverhangs(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings,
        ModelObject obj)
    {
        // UseVolumes clears Paint, so paint set before this call is not used.
        UseVolumes(obj);
        return AnalyseOverhangs(worldMesh, plan, settings);
    }

    /// <summary>
    /// Where the part would leak without support: every overhang region of
    /// the analysis plus every sharp tail tip.
    /// </summary>
    public SupportFreeReport CheckSupportFree(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings)
    {
        var an = AnalyseDetailed(worldMesh, plan, settings);
        var needs = an.Regions.Select(r => new SupportNeed(r.Kind, r.AreaMm2, r.ZMin, r.ZMax, r.Min, r.Max, r.Note)).ToList();
        needs.AddRange(an.Tails.Select(t => new SupportNeed("tail", 0, t.Z, t.Z, t.XY, t.XY,
            $"sharp tail (floating start) at z {t.Z:0.0} needs a support point")));
        return new SupportFreeReport(needs.Count == 0, an.Strategy, an.Report.OverhangAreaMm2,
            an.Report.CuredByStrategyMm2, an.Report.NeedsSupportMm2, needs, an.Report.Notes);
    }

    // --- renderer: overwrites the layer-sliced support fields ---

    /// <summary>Runs the support builder on a synced scene.</summary>
    public void Generate(IReadOnlyList<LayerSlice> layers, ModelObject obj, ConfigSet settings,
        IProgressSink progress) => Generate(layers, obj.WorldMesh(), settings, progress, obj);

    public void Generate(IReadOnlyList<LayerSlice> layers, TriangleMesh worldMesh, ConfigSet settings,
        IProgressSink progress, ModelObject obj)
    {
        UseVolumes(obj);
        Generate(layers, worldMesh, settings, progress);
    }

    public void Generate(IReadOnlyList<LayerSlice> layers, TriangleMesh worldMesh, ConfigSet settings,
        IProgressSink progress)
    {
        var surfaces = layers.Select(l => l.Surface).Distinct().OrderBy(s => s.Index).ToList();
        var plan = new LayerPlan(surfaces, surfaces.All(s => s.Kind == SurfaceKind.Planar) ? "planar" : "non-planar", []);
        // These regions exist only while this Build runs. The finally below clears them even when
        // Build throws, so later Build calls fall back to the volume meshes and the paint.
        _sliceEnf = VolumeRegion.FromSlices(layers, l => l.SupportEnforcers);
        _sliceBlk = VolumeRegion.FromSlices(layers, l => l.SupportBlockers);
        SupportResult res;
        try { res = Build(worldMesh, plan, settings, progress); }
        finally { _sliceEnf = _sliceBlk = null; }
        if (layers.Select(l => l.ObjectId).Distinct().Count() > 1)
        {
            // This overrides the cfg.ObjectIndex that Build stamped on every path.
            foreach (var path in res.AllPaths) path.ObjectIndex = -1; // shared: no single object owns it
            res.Notes.Add("supports shared by several objects: ObjectIndex -1");
        }
        Assign(res, layers);
    }

    // --- planned-scene build ---

    /// <summary>
    /// Overhang analysis + support body on a planned scene, in world
    /// coordinates. Does not touch the layer fields.
    /// </summary>
    public SupportResult Build(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings,
        IProgressSink? progress = null)
    {
        progress ??= NullProgress.Instance;
        var token = progress.Token;
        var cfg = SupportConfig.From(settings);
        var clock = Stopwatch.StartNew();
        _lastMesh = worldMesh;
        var (_, supTool, ifTool) = Tools(cfg);
        var notes = SolubleRules(cfg, supTool, ifTool);

        progress.Report("support", 0, "overhang analysis");
        // While Generate runs, the per-layer enforcer/blocker regions replace
        // the volume meshes and the paint.
        var mi = new MeshInfo(worldMesh);
        // Slicing mode starts when either side is set, and an unset side becomes an empty region.
        // Paint is ignored here because the per-layer regions already carry the enforcer and
        // blocker data.
        bool slicing = _sliceEnf is not null || _sliceBlk is not null;
        var an = new OverhangAnalyser(mi, plan, cfg,
            slicing ? _sliceEnf ?? VolumeRegion.FromMeshes(null) : VolumeRegion.FromMeshes(Enforcers),
            slicing ? _sliceBlk ?? VolumeRegion.FromMeshes(null) : VolumeRegion.FromMeshes(Blockers),
            slicing ? null : PaintFor(worldMesh)).Run();
        var raw = new SupportResult { Kind = cfg.Kind, Analysis = an, SupportTool = supTool, InterfaceTool = ifTool };
        raw.Notes.AddRange(notes);
        raw.Notes.AddRange(an.Regions.Where(r => r.Kind.StartsWith("sealed-cavity")).Select(r => r.Note));
        raw.TimingsMs["analysis"] = clock.Elapsed.TotalMilliseconds;
        // LastResult is set before the body is built, so early returns still leave the analysis
        // here. Adhesion reads its first support layer from this result.
        LastResult = raw;
        bool active = cfg.Enable && cfg.Auto;
        var needing = new List<Contact>();
        var dontSupport = new HashSet<int>();
        // A region below nine squared line widths is left unsupported, e.g. 1.44 mm² at a 0.4 mm
        // line. Enforced regions are never dropped.
        if (cfg.RemoveSmallOverhang)
            foreach (var r in an.Regions)
                if (r.Kind != "enforced" && r.AreaMm2 < 9 * cfg.SupportLineWidth * cfg.SupportLineWidth)
                    dontSupport.UnionWith(r.Triangles);
        if (dontSupport.Count > 0)
        {
            var removed = dontSupport.Sum(t => mi.A[t]);
            raw.Notes.Add($"{removed:0.##} mm² of tiny overhang left unsupported (support_remove_small_overhang)");
        }
        for (int t = 0; t < an.Classes.Length; t++)
        {
            var cls = an.Classes[t];
            // Enforced triangles are always supported, even when support is disabled or not
            // automatic. Sealed-cavity triangles are never auto-supported. Cured triangles are
            // supported too unless ResidualOnly is set.
            if (an.Enforced[t] || (active && !an.SealedCavity[t]
                && ((cls == OverhangClass.NeedsSupport && !dontSupport.Contains(t))
                    || (!cfg.ResidualOnly && cls == OverhangClass.Cured))))
            {
                var (a, b, c) = mi.Tri(t);
                needing.Add(new Contact(a, b, c));
            }
        }
        if (active && !cfg.ResidualOnly && an.Report.CuredByStrategyMm2 > 0)
            raw.Notes.Add($"support_residual_only is off: {an.Report.CuredByStrategyMm2:0.#} mm² cured by the strategy are supported too");
        if (active)
            // a small fan of contacts under every sharp tail tip
            foreach (var tail in an.Tails)
            {
                // The fan radius is twice the line width but at least 1 mm, e.g. a 0.4 mm line
                // gives 1.0 mm. Eight 45° triangles around the tip form an octagon at the tip's Z.
                double sq = Math.Max(1.0, 2 * cfg.SupportLineWidth);
                for (int i = 0; i < 8; i++)
                {
                    double a0 = i * Math.PI / 4, a1 = (i + 1) * Math.PI / 4;
                    needing.Add(new Contact(tail,
                        tail + new Vec3(sq * Math.Cos(a0), sq * Math.Sin(a0), 0),
                        tail + new Vec3(sq * Math.Cos(a1), sq * Math.Sin(a1), 0)));
                }
            }
        if (!cfg.Enable && an.Report.NeedsSupportMm2 > 0)
            raw.Notes.Add($"enable_support is off: {an.Report.NeedsSupportMm2:0.#} mm² would need support"
                + (needing.Count > 0 ? " (support enforcers still applied)" : ""));
        if (needing.Count == 0)
        {
            raw.Notes.Add("no support generated");
            progress.Report("support", 1, "none needed");
            return raw;
        }

        var slicer = new PlanarSlicer(worldMesh, 1);
        // The cutoff is the highest contact top minus the top Z gap. It is read after
        // SolubleRules, which may already have raised TopZ, so a raised gap lowers the highest
        // support level.
        double cutoff = needing.Max(c => c.ZMax) - cfg.TopZ;
        var levels = SupportStack.Levels(cfg, new SurfaceLocator(plan), cutoff);
        if (levels.Length == 0)
        {
            raw.Notes.Add("overhangs are too close to the bed for a support layer");
            return raw;
        }

        var stack = new SupportStack(cfg);
        progress.Report("support", 0.2, $"slicing {levels.Length} support layers");
        var sharp = new List<Contact>();
        if (cfg.ResidualOnly)
            for (int t = 0; t < an.Classes.Length; t++)
                if (an.Classes[t] == OverhangClass.Cured) { var (a, b, c) = mi.Tri(t); sharp.Add(new Contact(a, b, c)); }
        stack.Build(slicer, levels, needing, token, sharp);
        if (stack.KeepOut != null)
            raw.Notes.Add($"kept {stack.KeepOut.Where(a => a.Count > 0).Select(a => PolyOps.Area(a)).DefaultIfEmpty(0).Max():0} mm² (largest layer) under cured overhangs free of support");
        raw.TimingsMs["stack"] = clock.Elapsed.TotalMilliseconds - raw.TimingsMs["analysis"];

        progress.Report("support", 0.5, cfg.Kind == SupportKind.Tree ? "growing trees" : "propagating columns");
        if (cfg.Kind == SupportKind.Tree)
        {
            var grown = stack.Grown(0, cfg.Expansion);
            var tree = new TreeSupport(cfg, stack);
            var roofs = tree.Roofs(grown);
            var areas = tree.Grow(needing, token);
            stack.Split(areas, grown, roofs, raw.Layers);
            raw.Branches.AddRange(tree.Branches);             // diagnostics
            int plate = tree.Branches.Count(b => b.End == BranchEnd.Plate);
            int joined = tree.Branches.Count(b => b.End == BranchEnd.Model);
            raw.Notes.Add($"tree: {tree.Branches.Count} branch segments, {plate} reach the plate, "
                + $"{joined} land on the part, {tree.Dropped} dropped");
            if (tree.Dropped > 0)
                raw.Notes.Add($"{tree.Dropped} branch tips found no collision-free path"
                    + (cfg.BuildPlateOnly ? " to the plate (support_on_build_plate_only)" : ""));
        }
        else
        {
            // normal: grown areas (closed by the closing radius for the
            // rounded-gap style), then the column areas.
            var areas0 = stack.Grown(cfg.Style == NormalStyle.Snug ? cfg.ClosingRadius : 0, cfg.Expansion);
            var normal = stack.NormalAreas(areas0, token);
            stack.Split(normal, areas0, null, raw.Layers);
        }

        // Ironing areas are set before MergeAdaptive, because Pure rejects layers with an
        // IronArea. The lightning network is also built before the merge, because the merge clears
        // the LightningLines of the layers it empties.
        if (cfg.Ironing)
            for (int li = 0; li < raw.Layers.Count; li++)
            {
                var l = raw.Layers[li];
                if (l.TopInterface.Count == 0) continue;
                // The ironed part is the top interface minus all areas of the next layer in the
                // list. The last layer irons its whole top interface. Pieces under one squared
                // line width (0.16 mm² at 0.4) are dropped.
                var above = li + 1 < raw.Layers.Count ? raw.Layers[li + 1].All() : new List<ExPolygon>();
                l.IronArea.AddRange(Geo2.DropSmall(above.Count > 0
                    ? PolyOps.Difference(l.TopInterface, above) : l.TopInterface,
                    cfg.SupportLineWidth * cfg.SupportLineWidth));
            }

        // Tree + lightning: one lightning network over the final support layers.
        if (cfg.Kind == SupportKind.Tree && cfg.BasePattern == FillPattern.Lightning)
            Lightning.Build(raw.Layers, cfg.SupportLineWidth,
                Math.Max(1, cfg.TreeWallCount), cfg.BasePitch, cfg.LightningPruneDeg);
        // Tree adaptive layer height: merge runs of pure branch layers.
        if (cfg.Kind == SupportKind.Tree && cfg.TreeAdaptive)
            MergeAdaptive(raw, stack, cfg);

        raw.TimingsMs["areas"] = clock.Elapsed.TotalMilliseconds - raw.TimingsMs["analysis"] - raw.TimingsMs["stack"];
        progress.Report("support", 0.8, "support paths");
        // EmitPaths writes only to the layer it is given, so the layers can run in parallel.
        Parallel.ForEach(raw.Layers, L => EmitPaths(L, cfg));

        foreach (var p in raw.AllPaths)
        {
            p.Tool = p.Role == PathRole.Ironing || p.Role == PathRole.SupportMaterialInterface ? ifTool : supTool;
            p.ObjectIndex = cfg.ObjectIndex;
        }
        raw.Layers.RemoveAll(l => l.Base.Count + l.Transition.Count + l.TopInterface.Count + l.BottomInterface.Count == 0
                                  && l.Paths.Count == 0);
        // TimingsMs holds analysis, stack and areas at this point, so their sum leaves the path
        // time. This must come before "total" is added, or total would be subtracted as well.
        raw.TimingsMs["paths"] = clock.Elapsed.TotalMilliseconds - raw.TimingsMs.Values.Sum();
        raw.TimingsMs["total"] = clock.Elapsed.TotalMilliseconds;
        raw.Notes.Add($"{raw.Layers.Count} support layers, {raw.AllPaths.Count()} paths, {raw.TotalVolumeMm3:0.#} mm³");
        progress.Report("support", 1, "done");
        return raw;
    }

    /// <summary>
    /// 0-based tools: the object's own, the support body's and the
    /// interface's. Unset support filaments fall back to the object's tool.
    /// </summary>
    (int Object, int Support, int Interface) Tools(SupportConfig c)
    {
        // The object's tool is never negative. Support filament settings count from 1, so 1 maps
        // to tool 0 and 0 means unset.
        int def = Math.Max(0, _object?.Extruder ?? 0);
        return (def,
                c.SupportFilament > 0 ? c.SupportFilament - 1 : def,
                c.InterfaceFilament > 0 ? c.InterfaceFilament - 1 : def);
    }

    /// <summary>
    /// Soluble checks: a soluble interface over a non-soluble body gets at
    /// least one top interface layer; without a soluble interface the top and
    /// bottom Z gaps are raised to at least half a layer (0.1 mm minimum).
    /// </summary>
    static List<string> SolubleRules(SupportConfig c, int supportTool, int ifTool)
    {
        var notes = new List<string>();
        bool ifSol = c.IsSoluble(ifTool), supSol = c.IsSoluble(supportTool);
        // Example: a 0.2 mm layer gives a 0.1 mm gap and a 0.3 mm layer gives 0.15 mm. Nothing
        // goes below 0.1 mm.
        double minGap = Math.Max(0.1, 0.5 * c.LayerHeight);
        // The extruder note appears only when the body and interface tools differ or the interface
        // is soluble.
        if (supportTool != ifTool || ifSol)
            notes.Add($"support body extruder {supportTool + 1}{(supSol ? " (soluble)" : "")}, interface extruder {ifTool + 1}{(ifSol ? " (soluble)" : "")}");
        if (ifSol)
        {
            if (c.InterfaceTop == 0 && !supSol)
            {
                // This writes into the SupportConfig that Build goes on to use, as do the TopZ and
                // BottomZ raises below.
                c.InterfaceTop = 1;
                notes.Add("soluble interface with 0 interface layers: 1 top interface layer added");
            }
            if (c.TopZ < minGap)
                notes.Add($"soluble interface: top Z gap {c.TopZ:0.###} mm allowed");
        }
        else
        {
            if (c.TopZ < minGap)
            {
                notes.Add($"support_top_z_distance {c.TopZ:0.###} mm needs a soluble interface filament: raised to {minGap:0.###} mm");
                c.TopZ = minGap;
            }
            if (c.BottomZ < minGap)
            {
                notes.Add($"support_bottom_z_distance {c.BottomZ:0.###} mm needs a soluble interface filament: raised to {minGap:0.###} mm");
                c.BottomZ = minGap;
            }
        }
        return notes;
    }

    /// <summary>
    /// Merges runs of pure branch layers (base only: no interfaces, transition
    /// or ironing) into layers of up to max_layer_height. The top layer of a
    /// run keeps the union of the bases minus the blocked areas and the sum
    /// of the heights; the other layers of the run are emptied.
    /// </summary>
    static void MergeAdaptive(SupportResult res, SupportStack st, SupportConfig cfg)
    {
        // Layer index 0 is never pure, so the first support layer is never merged.
        bool Pure(SupportLayer L) => L.Index > 0 && L.Base.Count > 0
            && L.TopInterface.Count == 0 && L.BottomInterface.Count == 0
            && L.Transition.Count == 0 && L.IronArea.Count == 0;

        var Ls = res.Layers;
        int N = Ls.Count;
        // The 1e-9 keeps a ratio such as 0.3 / 0.1, which can land just under 3, from flooring to
        // 2. The Max avoids dividing by zero. Example: 0.3 mm max over 0.1 mm layers gives a chain
        // of 3.
        int chain = (int)Math.Floor(cfg.MaxLayerHeight / Math.Max(1e-6, cfg.StackLayerHeight) + 1e-9);
        if (chain < 2)
        {
            res.Notes.Add($"tree adaptive layer height: max_layer_height {cfg.MaxLayerHeight:0.###} mm is below two layers - not merged");
            return;
        }
        int merged = 0, groups = 0;
        for (int i = 0; i < N; i++)
        {
            if (!Pure(Ls[i])) continue;
            // A run stops at the first impure layer or after chain layers. A lone pure layer is
            // left as it is. Setting i = j - 1 resumes the scan right after the run.
            int j = i;
            while (j < N && j - i < chain && Pure(Ls[j])) j++;
            if (j - i >= 2)
            {
                var top = Ls[j - 1];
                var baseU = PolyOps.Union(Enumerable.Range(i, j - i).SelectMany(k => Ls[k].Base));
                var cut = PolyOps.Union(Enumerable.Range(i, j - i).Where(k => k < st.K).SelectMany(k => st.Block[Ls[k].Index]));
                var keep = cut.Count > 0 ? PolyOps.Difference(baseU, cut) : baseU;
                // The merged height is the sum of the run, e.g. three 0.1 mm layers give one 0.3
                // mm layer. The emptied layers are removed later by the RemoveAll after path
                // emission.
                double h = Enumerable.Range(i, j - i).Sum(k => Ls[k].Height);
                for (int k = i; k < j - 1; k++)
                {
                    Ls[k].Base.Clear();
                    Ls[k].LightningLines.Clear();
                    Ls[k].Merged = 0;
                }
                top.Base.Clear();
                top.Base.AddRange(keep);
                top.Height = h;
                top.Merged = j - i;
                merged += j - i - 1;
                groups++;
            }
            i = j - 1;
        }
        res.Notes.Add($"tree adaptive layer height: {merged + groups} branch layers printed as {groups} thicker ones (up to {chain} x {cfg.StackLayerHeight:0.###} mm)");
    }

    /// <summary>
    /// Support paths for one layer: base walls (tree gets the tree wall count)
    /// + fill, transition at the mean of base and interface pitch, interfaces
    /// and ironing. The first layer runs at no more than the first-layer speed.
    /// </summary>
    static void EmitPaths(SupportLayer L, SupportConfig c)
    {
        double lw = c.SupportLineWidth, dz = L.Height, Z = L.Z;
        bool first = L.Index == 0;
        double spd = first ? Math.Min(c.Speed, c.FirstLayerSpeed) : c.Speed;
        double spdI = first ? Math.Min(c.InterfaceSpeed, c.FirstLayerSpeed) : c.InterfaceSpeed;
        var paths = new List<ExtrusionPath>();
        int walls = c.Kind == SupportKind.Tree ? Math.Max(1, c.TreeWallCount) : c.WallCount;
        var baseAreas = L.Base;
        if (walls > 0 && L.Base.Count > 0)
        {
            Fill.EmitLoops(paths, L.Base, walls, Z, PathRole.SupportMaterial, lw, dz, spd);
            // The fill area shrinks inward by all the walls, e.g. 2 walls of 0.4 mm give 0.8 mm.
            baseAreas = Geo2.Grow(L.Base, -walls * lw, JoinStyle.Miter);
        }
        var basePat = c.BasePattern;
        if (basePat == FillPattern.Lightning)
        {
            if (c.Kind == SupportKind.Tree)
            {
                foreach (var run in Fill.Order(L.LightningLines, L.Base, 0))
                    paths.Add(Fill.Path(run, Z, false, PathRole.SupportMaterial, lw, dz, spd, 1));
                baseAreas = new List<ExPolygon>(); // the lightning lines replace the base fill
            }
            else if (walls > 0)
                // normal: open the area inside the walls by half the base pitch
                baseAreas = PolyOps.Opening(baseAreas, c.BasePitch / 2);
            // Fill.Emit never gets Lightning as a base pattern. For tree support the area is
            // already empty, and for normal support the remaining area is filled rectilinear.
            basePat = FillPattern.Rectilinear;
        }
        Fill.Emit(paths, baseAreas, basePat, c.AngleDeg, c.BasePitch, Z, PathRole.SupportMaterial, lw, dz, spd, L.Index);
        // Example: a base pitch of 2.0 and an interface pitch of 0.5 give a transition pitch of
        // 1.25, turned 90° from the base.
        Fill.Emit(paths, L.Transition, FillPattern.Rectilinear, c.AngleDeg + 90, (c.BasePitch + c.InterfacePitch) / 2,
            Z, PathRole.SupportTransition, lw, dz, spd, L.Index);
        // The flow is set before the interface list is filled, so only base and transition paths
        // get c.Flow.
        foreach (var p in paths) p.FlowFactor = c.Flow;
        var ifaces = new List<ExtrusionPath>();
        var ifPat = c.InterfacePattern;
        double ifAngle = ifPat == FillPattern.Lightning ? c.AngleDeg + 90 : c.AngleDeg;
        Fill.Emit(ifaces, L.BottomInterface, ifPat, ifAngle, c.BottomInterfacePitch, Z,
            PathRole.SupportMaterialInterface, lw, dz, spdI, L.Index);
        Fill.Emit(ifaces, L.TopInterface, c.InterfaceLoops ? FillPattern.Concentric : ifPat, ifAngle,
            c.InterfacePitch, Z, PathRole.SupportMaterialInterface, lw, dz, spdI, L.Index);
        foreach (var p in ifaces) p.FlowFactor = c.InterfaceFlow;
        var iron = new List<ExtrusionPath>();
        if (L.IronArea.Count > 0)
        {
            Fill.Emit(iron, L.IronArea, c.IroningPattern, ifAngle + 45, c.IroningSpacing, Z,
                PathRole.Ironing, lw, dz, c.IroningSpeed, L.Index);
            foreach (var p in iron) p.FlowFactor = c.IroningFlow;
        }
        // Paths are appended as body, then interfaces, then ironing.
        L.Paths.AddRange(paths);
        L.Paths.AddRange(ifaces);
        L.Paths.AddRange(iron);
    }

    /// <summary>
    /// Writes the layers' support fields: every support layer goes to the
    /// first slice whose surface it touches (the topmost above the part), and
    /// each slice gets the union of its support areas and their paths.
    /// </summary>
    static void Assign(SupportResult res, IReadOnlyList<LayerSlice> layers)
    {
        foreach (var l in layers)
        {
            // Every slice is cleared first, so slices that receive no support layer end up empty.
            l.SupportAreas.Clear();
            l.SupportPaths.Clear();
            SupportPaths.Set(l, l.SupportPaths);
        }
        // The host search only walks forward: each support layer starts at
        // the host of the one below it.
        var byHost = new Dictionary<int, List<SupportLayer>>();
        int m = 0;
        // Layers are taken in Z order, and m only moves forward. Several support layers can share
        // one host.
        foreach (var L in res.Layers.OrderBy(l => l.Z))
        {
            var all = L.All();
            if (all.Count == 0) continue;
            var samples = Samples(all);
            int host = -1;
            for (int i = m; i < layers.Count && host < 0; i++)
                if (MinDistance(layers[i].Surface, all, samples, L.Z) <= 1e-6) host = i;
            if (host < 0) host = layers.Count - 1; // above the part: ride on the topmost
            // This is only reached when there are no slices at all.
            if (host < 0) continue;
            m = host;
            L.SliceIndex = host;
            if (!byHost.TryGetValue(host, out var list)) byHost[host] = list = new();
            list.Add(L);
        }
        // A dropped tree tip has no support layer of its own: warn on the
        // host of the support layer nearest to it.
        foreach (var b in res.Branches.Where(b => b.DroppedAt is not null))
        {
            var at = b.DroppedAt!.Value;
            // The nearest layer is found by Z only, among the layers that got a host.
            var host = res.Layers.Where(l => l.SliceIndex >= 0)
                .OrderBy(l => Math.Abs(l.Z - at.Z)).FirstOrDefault();
            if (host is not null)
                layers[host.SliceIndex].Warnings.Add(
                    string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"support: tree tip at ({at.X:0.0}, {at.Y:0.0}, z {at.Z:0.00}) found no collision-free path and was dropped"));
        }
        foreach (var (idx, parts) in byHost)
        {
            var surf = layers[idx].Surface;
            double zMax = parts.Max(l => l.Z);
            // Curved hosts keep their support areas on the surface's UV plane.
            var all = parts.Count == 1 ? parts[0].All() : PolyOps.Union(parts.SelectMany(l => l.All()));
            // This relies on the enum order: kinds up to Slanted keep XY. Other kinds are mapped
            // to UV at the group's highest Z.
            layers[idx].SupportAreas.AddRange(surf.Kind <= SurfaceKind.Slanted ? all : ToUV(all, surf, zMax));
            layers[idx].SupportPaths.AddRange(parts.OrderBy(l => l.Z).SelectMany(l => l.Paths));
        }
    }

    /// <summary>A 2D support polygon read on the host surface's UV plane.</summary>
    static List<ExPolygon> ToUV(List<ExPolygon> a, ILayerSurface s, double z)
    {
        Polygon2 Map(Polygon2 p) => new Polygon2(p.Points.Select(v => s.ToUV(new Vec3(v.X, v.Y, z))));
        return a.Select(e =>
        {
            var uv = new ExPolygon { Contour = Map(e.Contour) };
            uv.Holes.AddRange(e.Holes.Select(Map));
            return uv;
        }).ToList();
    }

    /// <summary>Support outline samples plus an interior grid.</summary>
    static List<Vec2> Samples(List<ExPolygon> all)
    {
        var so = new List<Vec2>();
        foreach (var e in all)
        {
            var pts = e.Contour.Points;
            // A contour keeps about 32 samples, e.g. 100 points give a step of 3 and 34 samples.
            // Holes are not sampled.
            int st = Math.Max(1, pts.Count / 32);
            for (int i = 0; i < pts.Count; i += st) so.Add(pts[i]);
        }
        var (mn, mx) = Geo2.Bounds(all);
        // The grid cell is the bounds diagonal over 16, clamped to 0.5–2 mm, e.g. a 20 mm diagonal
        // gives 1.25 mm. Points start half a cell in.
        double g = Math.Clamp((mx - mn).Length / 16, 0.5, 2);
        for (double x = mn.X + g / 2; x < mx.X; x += g)
            for (double y = mn.Y + g / 2; y < mx.Y; y += g)
                if (Geo2.Inside(all, new Vec2(x, y))) so.Add(new Vec2(x, y));
        return so;
    }

    /// <summary>
    /// Min distance from part surface to support XY in the plane at z: the
    /// minimizer over all samples, refined by a pattern search inside the
    /// support (step 1 halved down to 1/64).
    /// </summary>
    static double MinDistance(ILayerSurface s, List<ExPolygon> all, List<Vec2> samples, double z)
    {
        // +inf for a sample off the surface's domain.
        double D(Vec2 p)
        {
            var q = new Vec3(p.X, p.Y, z);
            return s.InDomain(s.To3D(s.ToUV(q))) ? s.SignedDistance(q) : double.MaxValue;
        }
        // With no samples the distance is MaxValue, so the layer never counts as touching.
        if (samples.Count == 0) return double.MaxValue;
        Vec2 best = samples[0];
        double dist = D(best);
        foreach (var p in samples)
        {
            double d = D(p);
            if (d < dist) { dist = d; best = p; }
        }
        // Steps are 1, 1/2, … 1/64 mm, and the next, 1/128, is below 0.01. A move counts only when
        // it improves by more than 1e-9 and stays inside the support.
        for (double h = 1; h > 0.01; h /= 2)
        {
            bool moved = true;
            while (moved)
            {
                moved = false;
                foreach (var step in new[] { new Vec2(h, 0), new Vec2(-h, 0), new Vec2(0, h), new Vec2(0, -h) })
                {
                    var v = best + step;
                    double d = D(v);
                    if (d < dist - 1e-9 && Geo2.Inside(all, v)) { dist = d; best = v; moved = true; }
                }
            }
        }
        return dist;
    }

    // --- adhesion ---

    /// <summary>
    /// Skirt and brim on the first layer as extrusion paths. With a raft
    /// nothing is returned here: AdhesionLayers prints the raft with the
    /// skirt and brim on it.
    /// </summary>
    public IReadOnlyList<ExtrusionPath> Adhesion(IReadOnlyList<LayerSlice> layers, ConfigSet settings)
    {
        var cfg = SupportConfig.From(settings);
        var rep = new AdhesionReport();
        LastAdhesion = rep;
        var input = Input(layers, cfg);
        // With a raft, Raft runs here only to fill the report.
        if (cfg.RaftLayers > 0)
        {
            AdhesionBuilder.Raft(cfg, input, rep, out _);
            rep.Notes.Add("raft: skirt and brim are printed on the first raft layer (AdhesionLayers)");
            return [];
        }
        var paths = AdhesionBuilder.SkirtAndBrim(cfg, input, [], cfg.FirstLayerHeight, rep);
        StampAdhesion(paths, cfg, false);
        return paths;
    }

    /// <summary>
    /// Adhesion tools: support-interface paths on the support tool (the
    /// interface tool on raft interface layers), everything else on the
    /// object's tool; the skirt belongs to no object.
    /// </summary>
    void StampAdhesion(IEnumerable<ExtrusionPath> paths, SupportConfig cfg, bool raftInterface)
    {
        var (objTool, supTool, ifTool) = Tools(cfg);
        foreach (var p in paths)
        {
            // Support-interface paths take the interface tool only on raft interface layers.
            p.Tool = p.Role == PathRole.SupportInterface ? (raftInterface ? ifTool : supTool) : objTool;
            p.ObjectIndex = p.Role == PathRole.Skirt ? -1 : cfg.ObjectIndex; // skirt is shared
        }
    }

    /// <summary>
    /// Raft as layer-indexed paths: raft layer ri gets the surface index
    /// ri - count, below the part. The skirt and brim paths ride on the raft
    /// layer at their Z; the top interface layers use the interface tool.
    /// </summary>
    public IReadOnlyList<LayerToolpaths> AdhesionLayers(IReadOnlyList<LayerSlice> layers,
        ConfigSet settings)
    {
        var cfg = SupportConfig.From(settings);
        var rep = new AdhesionReport();
        LastAdhesion = rep;
        var input = Input(layers, cfg);
        var raft = AdhesionBuilder.Raft(cfg, input, rep, out var fp);
        var built = new List<LayerToolpaths>();
        if (raft.Count == 0) return built;
        var skirt = AdhesionBuilder.SkirtAndBrim(cfg, input, fp, raft[0].Item1, rep);
        StampAdhesion(skirt, cfg, false);
        // Example: 3 raft layers with InterfaceTop 5 give a roof of 2. The ri > 0 test keeps the
        // bottom raft layer on the support tool.
        int roof = Math.Clamp(cfg.InterfaceTop, 0, cfg.RaftLayers - 1);
        for (int ri = 0; ri < raft.Count; ri++)
        {
            var (z, height, paths) = raft[ri];
            StampAdhesion(paths, cfg, ri > 0 && ri >= raft.Count - roof);
            // Raft surface indices are negative, e.g. 3 layers get -3, -2 and -1.
            var layer = new LayerToolpaths { Surface = new RaftSurface(ri - raft.Count, z, height) };
            // A skirt path joins the raft layer whose Z matches its first point within 1e-6.
            layer.Paths.AddRange(skirt.Where(p => Math.Abs(p.Points[0].P.Z - z) < 1e-6));
            layer.Paths.AddRange(paths);
            built.Add(layer);
        }
        // Skirt loops above the top raft layer go into no raft layer.
        int skirtExtra = skirt.Count(p => p.Points[0].P.Z > raft[^1].Item1 + 1e-6);
        if (skirtExtra > 0)
            rep.Notes.Add($"{skirtExtra} skirt loops above the raft are left to the part layers (skirt_height > raft_layers)");
        return built;
    }

    // --- preview lift ---

    public static double PartLift(ConfigSet settings) => SupportConfig.From(settings).BedZ;

    /// <summary>
    /// With an empty layer list, Input slices this mesh for the footprint.
    /// </summary>
    public IReadOnlyList<ExtrusionPath> Adhesion(TriangleMesh worldMesh, ConfigSet settings)
    {
        _lastMesh = worldMesh;
        return Adhesion([], settings);
    }

    public IReadOnlyList<LayerToolpaths> AdhesionLayers(TriangleMesh worldMesh, ConfigSet settings)
    {
        _lastMesh = worldMesh;
        return AdhesionLayers([], settings);
    }

    AdhesionInput Input(IReadOnlyList<LayerSlice> layers, SupportConfig cfg)
    {
        var input = new AdhesionInput();
        if (layers.Count > 0)
        {
            // Only slices on the lowest surface index count, and they are unioned per object.
            int i0 = layers.Min(l => l.Surface.Index);
            foreach (var g in layers.Where(l => l.Surface.Index == i0).GroupBy(l => l.ObjectId))
                input.FirstLayerByObject.Add(PolyOps.Union(g.SelectMany(l => l.Islands)));
            if (cfg.DraftShield != DraftShield.Disabled)
                input.AllLayersXY = PolyOps.Union(layers.SelectMany(l => l.Islands));
        }
        else if (_lastMesh is not null)
        {
            // No scene: the first-layer footprint comes from a planar slice
            // half a first layer above the mesh bottom.
            var sl = new PlanarSlicer(_lastMesh, 1);
            // Example: a 0.3 mm first layer is sliced 0.15 mm above the mesh bottom.
            input.FirstLayerByObject.Add(sl.Slice(_lastMesh.Bounds().Min.Z + cfg.FirstLayerHeight / 2));
            // The hull needs at least three points, otherwise the draft-shield area stays empty.
            if (cfg.DraftShield != DraftShield.Disabled)
                input.AllLayersXY = Geo2.Hull(_lastMesh.Vertices.Select(v => v.XY))
                    is { Count: >= 3 } h ? [new ExPolygon { Contour = new Polygon2(h) }] : [];
        }
        // The first support layer comes from the last Build, whatever mesh it ran on.
        input.Support0 = LastResult?.Layers.Where(l => l.Index == 0).SelectMany(l => l.All()).ToList() ?? [];
        input.Support0IsTree = LastResult?.Kind == SupportKind.Tree;
        // Without a mesh, the top is the highest Z of the surfaces at UV (0, 0). With neither a
        // mesh nor layers, it is the first layer height.
        input.ObjectTopZ = _lastMesh?.Bounds().Max.Z
            ?? (layers.Count > 0 ? layers.Max(l => l.Surface.To3D(Vec2.Zero).Z) : cfg.FirstLayerHeight);
        return input;
    }

    /// <summary>
    /// Support enforcers/blockers of the synced object's volumes, in world
    /// space.
    /// </summary>
    void UseVolumes(ModelObject obj)
    {
        Enforcers.Clear();
        Blockers.Clear();
        Paint = null; // the last preview's paint must not leak onto another mesh
        // These fields are set even when obj is null, which clears the painted object.
        _paintObj = obj;
        _object = obj;
        if (obj is null) return;
        foreach (var v in obj.Volumes)
        {
            if (v.Kind is not (VolumeKind.SupportEnforcer or VolumeKind.SupportBlocker)) continue;
            // The volume transform is applied inside the object transform.
            var mesh = v.Mesh.Transformed(obj.Transform * v.Transform);
            (v.Kind == VolumeKind.SupportEnforcer ? Enforcers : Blockers).Add(mesh);
        }
    }
}
