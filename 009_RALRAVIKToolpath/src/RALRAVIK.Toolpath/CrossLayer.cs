/*
 * Cross-layer passes over each island's Fill regions, each reading adjacent layers or the whole
 * object. RefreshUnions rebuilds a layer's SparseAll and NonSparseAll, which InternalBridges,
 * OnlyWhereNeeded, Combine, Zones and LightningTrees read, so it has to be current before they
 * run. InternalBridges moves solid and top area that lies over lower sparse fill into
 * InternalBridge. OnlyWhereNeeded trims sparse fill from the top layer down and refreshes each
 * layer's unions. Combine moves sparse area shared by thin consecutive layers into the group's top
 * layer, Zones builds per-layer intersections over layer windows, and LightningTrees passes the
 * unions to the lightning generator.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// 跨层填充操作：内桥(InternalBridges) / 按需稀疏(OnlyWhereNeeded) / 多层合并(Combine) / 分区(Zones) / 闪电树(LightningTrees)
internal static class CrossLayer
{
    // ---------- 跨层（需要上/下相邻层输出）----------

    private static List<ExPolygon> Sparse(IslandWork iw) => iw.Fill[FillKind.Sparse];

    /// 每层填充后刷新两个聚合并集（Combine 等下一阶段消费）
    public static void RefreshUnions(LayerJob L)
    {
        L.SparseAll = PolyOps.Union(
            L.Islands.SelectMany(i => i.Fill.TryGetValue(FillKind.Sparse, out var sp) ? sp : []));
        L.NonSparseAll = PolyOps.Union(
            L.Islands.SelectMany(i => i.Fill.Where(kv => kv.Key != FillKind.Sparse).SelectMany(kv => kv.Value)));
    }

    /// InternalBridges —— 把位于下层稀疏填充之上的本层 solid/top 区抠出，改走 InternalBridge。
    /// Limited：先做开运算（min(D,5)），再弃掉面积小于 4D² 的块。
    public static void InternalBridges(ObjectJob o, LayerJob L)
    {
        var s = o.S;
        // Layer 0 has no lower layer, and spiral layers are left as they are.
        if (s.InternalBridges == InternalBridgeMode.Off || L.Idx == 0 || L.Spiral) return;
        var lower = o.Layers[L.Idx - 1];
        if (lower.SparseAll.Count == 0) return; // 实心下层：皮本身有支撑，没间隙
        var lowerS = LayerPrep.RegionSettingsFor(o, lower, FillKind.Sparse);
        if (lowerS.Density <= 0) return;
        // D is the lower sparse line spacing, the flow spacing divided by density; for example,
        // 0.45 / 0.2 = 2.25.
        double D = ToolpathSettings.FlowSpacing(s.InfillWidth, lower.H)
                   / Math.Max(lowerS.Density, 0.001);

        foreach (var iw in L.Islands)
        {
            var roof = new List<ExPolygon>();
            foreach (var fk in new[] { FillKind.Solid, FillKind.Top })
            {
                var reg = iw.Fill[fk];
                if (reg.Count == 0) continue;
                // Only the part of the region lying over lower sparse fill is a candidate; a
                // region with no such part is skipped.
                if (PolyOps.Intersection(reg, lower.SparseAll) is var openneeded && openneeded.Count == 0) continue;
                var del = openneeded;
                if (s.InternalBridges == InternalBridgeMode.Limited)
                {
                    // 开运算去掉窄条，再弃掉小块
                    var kept = PolyOps.Opening(openneeded, Math.Min(D, 5));
                    // Limited mode opens with radius min(D, 5) and then drops pieces whose
                    // absolute area is under 4D²; with D = 2.25 the threshold is 20.25.
                    del = [.. kept.Where(e => Math.Abs(e.Area()) >= 4 * D * D)];
                }
                if (del.Count == 0) continue;
                // The removed area comes out of Solid or Top and is collected, so it is not filled
                // twice.
                iw.Fill[fk] = PolyOps.Difference(reg, del);
                roof.AddRange(del);
            }
            if (roof.Count > 0)
                iw.Fill[FillKind.InternalBridge] =
                    PolyOps.Union(iw.Fill[FillKind.InternalBridge], roof);
        }
    }

    /// OnlyWhereNeeded：只留下支撑上方所需的稀疏填充。
    /// 自顶向下："上方稀疏区 + 上一层非稀疏区"的并，外扩 min(D, 层高) 后与本层稀疏区相交。
    public static void OnlyWhereNeeded(ObjectJob o)
    {
        var s = o.S;
        if (!s.OnlyWhereNeeded) return;
        List<ExPolygon> supported = [];
        // The loop runs top-down, so supported holds the already trimmed sparse union of the layer
        // above.
        for (int i = o.Layers.Count - 1; i >= 0; i--)
        {
            var layer = o.Layers[i];
            double D = ToolpathSettings.FlowSpacing(s.InfillWidth, layer.H) / Math.Max(s.Density, 0.001);
            // On the top layer, supported starts empty and there is no layer above, so need is
            // empty and that layer's sparse fill is cleared.
            var above = i + 1 < o.Layers.Count ? PolyOps.Union(supported, o.Layers[i + 1].NonSparseAll) : supported;
            // Support grows sideways by min(D, layer height) per layer.
            var need = above.Count > 0 ? Geo.Offset(above, Math.Min(D, layer.H)) : above;
            foreach (var iw in layer.Islands)
                if (Sparse(iw).Count > 0)
                    iw.Fill[FillKind.Sparse] = need.Count > 0
                        ? PolyOps.Intersection(Sparse(iw), need) : [];
            // The unions are refreshed so the next, lower layer sees the trimmed SparseAll.
            RefreshUnions(layer);
            supported = layer.SparseAll;
        }
    }

    /// Combine：连续多层稀疏重叠区合并，由该组最上一层统一填充
    public static void Combine(ObjectJob o)
    {
        var s = o.S;
        if (s.InfillEveryLayers <= 1 || s.Pattern == "lightning") return;
        int n = o.Layers.Count;
        int i = 0;
        while (i < n)
        {
            double mx = s.Nozzle;
            int geEnd = i;
            double z = o.Layers[i].H;
            // A group grows while it has fewer than InfillEveryLayers layers, its total height
            // stays within the nozzle size, and layers are planar and not spiral. For example,
            // with a 0.4 nozzle and 0.2 layers, 0.2 + 0.2 = 0.4 fits, and a third layer would
            // reach 0.6.
            while (geEnd + 1 < n
                   && geEnd + 1 - i < s.InfillEveryLayers
                   && z + o.Layers[geEnd + 1].H <= mx + 1e-9
                   && o.Layers[geEnd + 1].Planar && o.Layers[i].Planar && !o.Layers[geEnd + 1].Spiral)
            { geEnd++; z += o.Layers[geEnd].H; }
            if (geEnd > i)
            {
                var common = o.Layers[i].SparseAll;
                // Intersecting stops early once the common area is empty.
                for (int k = i + 1; k <= geEnd && common.Count > 0; k++)
                    common = PolyOps.Intersection(common, o.Layers[k].SparseAll);
                // Opening by the infill width drops parts too narrow to fill.
                common = PolyOps.Opening(common, s.InfillWidth); // 去掉过窄的区域
                if (common.Count > 0)
                    for (int k = i; k <= geEnd; k++)
                        foreach (var iw in o.Layers[k].Islands)
                        {
                            var sp = Sparse(iw);
                            if (sp.Count == 0) continue;
                            // Every layer in the group loses the common area; only the top layer
                            // receives it back as SparseCombined, with the group's summed height.
                            if (k == geEnd)
                            {
                                iw.SparseCombined = PolyOps.Intersection(sp, common);
                                iw.CombinedHeight = z;
                            }
                            iw.Fill[FillKind.Sparse] = PolyOps.Difference(sp, common);
                        }
            }
            // Single-layer groups change nothing, and the next group starts after this one.
            i = geEnd + 1;
        }
    }

    /// Zones：逐层做"上下各 d"的稀疏交集（adaptive 时再内缩 d）
    public static void Zones(ObjectJob o, bool adaptive, double[] depths, bool aboveOnly)
    {
        int n = o.Layers.Count;
        if (n == 0 || depths.Length == 0) return;
        // The mean layer height converts depth to a layer count; for example, d = 1.0 and a mean
        // of 0.2 give 5 steps.
        double zStep = o.Layers.Average(l => l.H);
        foreach (var l in o.Layers) l.Zones = [l.SparseAll];
        var prof = o.Layers.Select(l => l.SparseAll).ToList();
        foreach (var d in depths)
        {
            int steps = Math.Max(1, (int)Math.Ceiling(d / zStep));
            // h is the window length; with 5 steps it is 11 for both sides and 6 for above-only.
            int h = aboveOnly ? steps + 1 : 2 * steps + 1;
            var prefix = new List<ExPolygon>[n];
            var suffix = new List<ExPolygon>[n];
            // prefix holds running intersections from the start of each h-sized block, and suffix
            // holds them to the block's end. A window of exactly h layers spans at most two
            // blocks, so suffix[lo] ∩ prefix[hi] equals the intersection of layers lo..hi.
            for (int i = 0; i < n; i++)
                prefix[i] = i % h == 0 ? prof[i] : (prefix[i - 1].Count == 0 ? prefix[i - 1]
                    : PolyOps.Intersection(prefix[i - 1], prof[i]));
            for (int i = n - 1; i >= 0; i--)
                suffix[i] = (i % h == h - 1 || i == n - 1) ? prof[i] : (suffix[i + 1].Count == 0 ? suffix[i + 1]
                    : PolyOps.Intersection(prof[i], suffix[i + 1]));
            // Each iteration appends only to its own layer's Zones, and the loop completes before
            // the next depth. Zones[0] is SparseAll, followed by one entry per depth in order.
            Parallel.For(0, n, i =>
            {
                int lo = aboveOnly ? i : i - steps, hi = i + steps;
                List<ExPolygon> inter;
                // Windows that run past the first or last layer give an empty zone.
                if (lo < 0 || hi >= n) inter = []; // 最底/最高窗口伸出体外→该区归零
                else
                {
                    var a = suffix[lo]; var b = prefix[hi];
                    inter = a.Count == 0 || b.Count == 0 ? [] : PolyOps.Intersection(a, b);
                }
                if (adaptive && inter.Count > 0) inter = Geo.Offset(inter, -d); // 内缩 d
                o.Layers[i].Zones.Add(inter);
            });
        }
    }

    /// Lightning：对象级生成闪电填充树
    public static void LightningTrees(ObjectJob o, CancellationToken token)
    {
        var s = o.S;
        if (s.Pattern != "lightning") return;
        var areas = o.Layers.Select(l => l.SparseAll).ToList();
        var heights = o.Layers.Select(l => l.H).ToList();
        // The width uses the mean layer height, or 0.2 when there are no layers, divided by
        // density.
        double width = ToolpathSettings.FlowSpacing(s.InfillWidth, heights.Count > 0 ? heights.Average() : 0.2)
                       / Math.Max(s.Density, 0.001);
        var trees = RALRAVIK.Toolpath.Infill.Lightning.Generate(areas, heights, width, s.LightningPrune, s.LightningStraighten, token);
        // The generator's result is indexed per layer, one tree set for each layer.
        for (int i = 0; i < o.Layers.Count; i++) o.Layers[i].Lightning = trees[i];
    }
}
