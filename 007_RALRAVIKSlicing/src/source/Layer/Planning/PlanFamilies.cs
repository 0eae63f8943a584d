/*
 * Groups a layer plan's surfaces into families by the identity of their slice map. For each family
 * it records the members with the lowest and the highest level, plus their plan indices. Point
 * queries then return the first family whose domain and level interval contain the point, with
 * that family's map gradient as the local build axis.
 */
using System.Runtime.CompilerServices;

using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Surfaces;

/// Surfaces that share a level map are one family; inside a family the map is continuous.
namespace RALRAVIK.Slicing.Planning;
public sealed class PlanFamilies
{
    public List<Family> Families { get; } = [];
    public List<ILayerSurface> Surfaces { get; } = [];
    public static PlanFamilies Of(LayerPlan plan)
    {
        PlanFamilies f = new();
        // Maps are compared by reference, so two maps that are equal by value still form separate
        // families.
        Dictionary<ISliceMap, int> byMap = new(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < plan.Surfaces.Count; i++)
        {
            f.Surfaces.Add(plan.Surfaces[i]);
            // Surfaces of any other type still count in Surfaces and CoverCount but join no
            // family.
            if (plan.Surfaces[i] is not LayerSurfaceBase b) continue;
            if (!byMap.TryGetValue(b.Map, out int fi)) { fi = f.Families.Count; byMap[b.Map] = fi; f.Families.Add(new Family(b.Map, b, b, new())); }
            Family g = f.Families[fi];
            g.Layers.Add(i);
            if (b.Level < g.First.Level) g = g with { First = b };
            if (b.Level > g.Last.Level) g = g with { Last = b };
            // First and Last change only through `with` copies, so the copy is written back.
            // Layers is the same shared list, so the Add above needs no write-back.
            f.Families[fi] = g;
        }
        return f;
    }
    public sealed record Family(ISliceMap Map, LayerSurfaceBase First, LayerSurfaceBase Last, List<int> Layers)
    {
        /// <summary>
        /// Families cover the half-open level interval (MinLevel, MaxLevel], which matches the test
        /// in FamilyAt.
        /// </summary>
        public double MinLevel => First.PrevLevel;
        public double MaxLevel => Last.Level;
    }
    public Family? FamilyAt(Vec3 p)
    {
        foreach (Family f in Families)
        {
            if (!f.First.InFamilyDomain(p)) continue;
            double lv = f.Map.Level(p);
            // When families overlap, the earliest one in plan order wins.
            if (lv > f.MinLevel && lv <= f.MaxLevel) return f;
        }
        return null;
    }
    public ILayerSurface? SurfaceAt(Vec3 p) => Surfaces.FirstOrDefault(s => s.InDomain(p));
    public Vec3 AxisAt(Vec3 p) => FamilyAt(p) is { } f ? f.Map.Gradient(p).Normalized() : Vec3.UnitZ;
    /// How many member-surface domains contain p.
    public int CoverCount(Vec3 p) => Surfaces.Count(s => s.InDomain(p));
}
