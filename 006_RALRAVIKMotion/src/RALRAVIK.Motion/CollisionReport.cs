namespace RALRAVIK.Motion;

/// <summary>Summary of a dry-run check for crashes: nozzle/housing/gantry vs. the uncured printed part and the empty build volume.</summary>
public sealed class CollisionReport
{
    /// <summary>Minimum clearance (mm) from any non-nozzle head body to the printed part, per sample.</summary>
    public double[] PartClearance = Array.Empty<double>();
    /// <summary>Index of that body (&lt;<see cref="Head"/>.Primitives.Count → Head, else machine body).</summary>
    public int[] PartPrimitive = Array.Empty<int>();
    public double ExactBelowPart;
    public double ExactBelowBed;
    /// <summary>Head body. Units: mm, stage at origin.</summary>
    public HeadGeometry Head = HeadGeometry.Default;
    public string HeadSource = "";
    public List<string> Violations { get; } = new();

    public int PartViolations;
    public int BedViolations;
    public int BeadSamples;
    public double ElapsedMs, BuildMs;
    public string Mode = "fast";
    /// <summary>Clearances <b>per sample</b>; primitive index: &lt;Head.Primitives.Count → Head, else MachineBodies.</summary>
    public int[] BedPrimitive = Array.Empty<int>();
    public double[] BedClearance = Array.Empty<double>();
    /// <summary>
    /// Body() reads this list at index minus Head.Primitives.Count, so its order must match the
    /// indices stored in PartPrimitive and BedPrimitive.
    /// </summary>
    public IReadOnlyList<HeadPrimitive> MachineBodies = Array.Empty<HeadPrimitive>();
    public string MachineSource = "";
    /// <summary>Checks that actually ran (for analysis of the measured duration).</summary>
    public long WindowChecks, ExactChecks, HeightFieldSkips;

    /// <summary>Primitive by index (same indexing as PartClearance/BedClearance): &lt;Head.Primitives.Count → Head, else MachineBodies.</summary>
    public HeadPrimitive Body(int index) => index < Head.Primitives.Count
        ? Head.Primitives[index]
        : MachineBodies[index - Head.Primitives.Count];

    /// <summary>Minimum part clearance (mm) and sample index; optional predicate over sample index.</summary>
    public (double Clear, int Index) MinPart(Func<int, bool>? mask = null) => Min(PartClearance, mask);
    /// <summary>Minimum bed clearance (mm) and sample index; optional predicate over sample index.</summary>
    public (double Clear, int Index) MinBed(Func<int, bool>? mask = null) => Min(BedClearance, mask);

    /// <summary>
    /// If the array is empty or the mask rejects every sample, the result is (+Infinity, -1), so
    /// callers must check the index before using it.
    /// </summary>
    private static (double Clear, int Index) Min(double[] a, Func<int, bool>? mask)
    {
        double v = double.PositiveInfinity; int idx = -1;
        for (int i = 0; i < a.Length; i++)
        {
            if (mask != null && !mask(i)) continue;
            // Strict less-than keeps the earliest sample on ties, and a NaN clearance never
            // becomes the minimum.
            if (a[i] < v) { v = a[i]; idx = i; }
        }
        return (v, idx);
    }
}
