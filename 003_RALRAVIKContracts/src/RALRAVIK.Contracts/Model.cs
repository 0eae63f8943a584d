namespace RALRAVIK.Contracts;
/// <summary>
/// Pairs two vectors in one readonly value record.
/// </summary>
public readonly record struct PathPoint(Vec3 P, Vec3 N);
