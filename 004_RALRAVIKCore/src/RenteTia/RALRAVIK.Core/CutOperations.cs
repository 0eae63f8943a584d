/*
 * Mutable settings and result containers with defaults; every list property is get-only and
 * created with its object, so callers add entries instead of assigning new lists.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

public sealed class CutOptions
{
    public CutKeep Keep { get; set; }

    public bool PlaceUpperOnCut { get; set; } = true;

    public bool PlaceLowerOnCut { get; set; }

    public bool SplitIntoShells { get; set; }

    public CutConnectorType Connectors { get; set; }

    /// <summary>
    /// Starts empty and is never null; positions are added, not assigned.
    /// </summary>
    public List<Vec3> ConnectorPositions { get; } = new();

    public double ConnectorDiameter { get; set; } = 5.0;

    public double ConnectorDepth { get; set; } = 6.0;

    public double Clearance { get; set; } = 0.2;

    public bool CreateDowelPins { get; set; } = true;

    public int ConnectorSegments { get; set; } = 32;
}

public sealed class CutObjectResult
{
    /// <summary>
    /// Like the other result lists, this starts empty, so an unfilled result reads as zero entries
    /// rather than null.
    /// </summary>
    public List<ModelObject> Parts { get; } = new();

    public List<ModelObject> Dowels { get; } = new();

    public List<string> Warnings { get; } = new();

    public List<Vec3> Connectors { get; } = new();
}
