using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

/// <summary>
/// One triangle (world coordinates) in contact with the support.
/// </summary>
internal readonly record struct Contact(Vec3 A, Vec3 B, Vec3 C)
{
    /// <summary>
    /// Z span over the three corners; equal for a horizontal triangle.
    /// </summary>
    public double ZMin => Math.Min(A.Z, Math.Min(B.Z, C.Z));
    public double ZMax => Math.Max(A.Z, Math.Max(B.Z, C.Z));
}
