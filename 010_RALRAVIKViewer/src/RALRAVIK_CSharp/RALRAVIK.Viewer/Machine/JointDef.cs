using SharpDX;

namespace RALRAVIK.Viewer.Machine;

/// <summary>One kinematic segment.</summary>
public sealed record JointDef(
    string Name,
    string? Parent,         // null => attaches to world
    string? Joint,          // null => fixed attach (root)
    Vector3 Axis,           // joint axis (or root-relative world axis for Z)
    Vector3 Origin,         // local offset to attach
    string? Variable = null,
    double? Min = null,
    double? Max = null);
