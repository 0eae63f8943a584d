using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Result of arranging a single part.
/// </summary>
public readonly record struct ArrangeResult(bool Placed, Vec2 Position, double Rotation, Vec2 Centroid);
