/*
 * Rates how strongly two materials bond at an interface, returning a 0-1 factor with a label. Both
 * names are reduced to a family, then checked in order: same family, polypropylene, nylon, a
 * listed pair in either order, and finally a fallback.
 */
using System.Collections.Generic;

namespace RALRAVIK.Analysis;

/// <summary>
/// How well two materials bond to each other at their interface.
/// </summary>
public static class MaterialAffinity
{
    /// <summary>Same family = 1.0.</summary>
    public static (double Affinity, string Class) Of(MaterialClass a, MaterialClass b)
    {
        // Comparing families rather than raw names makes "PLA-CF" and "PLA" count as the same
        // family, giving 1.0.
        var family = Family(a.Name);
        var other = Family(b.Name);
        if (family == other) return (1.0, "same family");
        // Polypropylene is checked before nylon, so a PP/PA pair yields 0.02, not 0.15.
        if (family == "PP" || other == "PP") return (0.02, "none (polypropylene)");
        if (family == "PA" || other == "PA") return (0.15, "poor (nylon)");
        // Each pair is stored in one order only; the reversed lookup below makes ("TPU", "PLA")
        // still find 0.70.
        if (Pairs.TryGetValue((family, other), out var known)) return known;
        if (Pairs.TryGetValue((other, family), out known)) return known;
        return (0.20, "poor (unlisted pair)");
    }

    /// <summary>
    /// Removes every "-CF" and "-GF" occurrence anywhere in the name, not just a trailing suffix.
    /// </summary>
    private static string Family(string name) => name.Replace("-CF", "").Replace("-GF", "");

    public static readonly string Source =
        "Affinity factors are engineering assumptions ordered after Lopes, Silva & Carneiro (2018) " +
        "Multi-material 3D printing: the relevance of materials affinity on the boundary interface " +
        "performance, Additive Manufacturing 23:45-52, and common practice (PLA/PETG and PLA/PVA are " +
        "used as removable support pairs; PP bonds to nothing). Same family = 1 (bonds like a layer).";

    private static readonly Dictionary<(string A, string B), (double Affinity, string Class)> Pairs = new()
    {
        [("PLA", "TPU")] = (0.70, "good"),
        [("PETG", "TPU")] = (0.60, "good"),
        [("ABS", "ASA")] = (0.80, "good"),
        [("ABS", "HIPS")] = (0.70, "good"),
        [("ABS", "PC")] = (0.60, "good"),
        [("ASA", "PC")] = (0.50, "fair"),
        [("PLA", "PVA")] = (0.50, "fair (soluble support pair)"),
        [("PETG", "PVA")] = (0.30, "poor"),
        [("ABS", "TPU")] = (0.40, "fair"),
        [("PLA", "ABS")] = (0.30, "poor"),
        [("PETG", "ABS")] = (0.30, "poor"),
        [("PLA", "PETG")] = (0.10, "very poor (the breakaway-support pair)"),
        [("PEEK", "PEI")] = (0.40, "fair"),
    };
}
