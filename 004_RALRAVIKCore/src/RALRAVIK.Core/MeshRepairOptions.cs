/*
 * Holds the switches and limits that Repair reads to decide which cleanup stages run, the
 * border-weld tolerance, and the largest hole it fills.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>Mesh-repair settings.</summary>
public sealed class MeshRepairOptions
{
    public double WeldTolerance { get; set; } = 1e-4; // real units (mm-scale models)
    public bool RemoveDegenerate { get; set; } = true;
    public bool RemoveDuplicates { get; set; } = true;
    public bool RemoveIsolatedFaces { get; set; } = true;
    public bool FixOrientation { get; set; } = true;
    public bool FixOutward { get; set; } = true;
    public bool FillHoles { get; set; } = true;
    public bool FixTJunctions { get; set; } = true;
    public int MaxHoleEdges { get; set; } = int.MaxValue;
}
