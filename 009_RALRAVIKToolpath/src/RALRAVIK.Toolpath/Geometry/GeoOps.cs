/*
 * An immutable XY bounding box. Start from Empty and grow it with Include, or widen it on all
 * sides with Expand.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>Immutable bounding box (XY).</summary>
internal readonly record struct Box2(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Because min exceeds max, IsEmpty is true, and Empty.Include((2,3)) yields (2,3,2,3).
    /// </summary>
    public static readonly Box2 Empty = new(double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);

    public bool IsEmpty => MinX > MaxX;
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public Vec2 Center => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);

    public Box2 Include(Vec2 p) => new(Math.Min(MinX, p.X), Math.Min(MinY, p.Y), Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y));
    public Box2 Expand(double d) => new(MinX - d, MinY - d, MaxX + d, MaxY + d);

    public IEnumerable<Vec2> Corners()
    {
        yield return new Vec2(MinX, MinY);
        yield return new Vec2(MaxX, MinY);
        yield return new Vec2(MaxX, MaxY);
        yield return new Vec2(MinX, MaxY);
    }
}
