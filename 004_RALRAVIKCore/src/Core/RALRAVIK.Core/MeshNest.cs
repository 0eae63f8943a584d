using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
///     Tuning for <see cref="MeshArrange"/>. The defaults use a 6 mm gap; a 5-axis caller
///     wants <see cref="BedShape.Circle"/> and its own disc.
/// </summary>
public sealed class NestOptions
{
    /// <summary>
    /// The defaults below describe a 260 mm square bed from -130 to 130, with a 250 mm disc centred
    /// at the origin that fits inside it.
    /// </summary>
    public double EdgeMargin { get; set; }

    /// <summary>
    ///     Which region placements must fall in. PrusaSlicer's bed shapes, reduced to the
    ///     two a printer is ever made of: a 3-axis bed is a rectangle, a 5-axis bed is the
    ///     disc a B/C-table has to clear.
    /// </summary>
    public BedShape Shape { get; set; }

    public Vec2? Target { get; set; }

    /// <summary>
    /// Only Shape and Spacing are set, so the bed corners, disc centre and disc diameter keep their
    /// defaults.
    /// </summary>
    public static NestOptions FiveAxis(double spacing = 6.0) => new()
    {
        Shape = BedShape.Circle, Spacing = spacing,
    };
    public static NestOptions ThreeAxis(double spacing = 6.0) => new()
    {
        Shape = BedShape.Rectangle, Spacing = spacing,
    };

    public double Spacing { get; set; } = 6.0;

    public double Resolution { get; set; } = 0.5;

    public int Rotations { get; set; } = 8;

    public Vec2 BedMin { get; set; } = new Vec2(-130, -130);

    public Vec2 BedMax { get; set; } = new Vec2(130, 130);

    public Vec2 CircleCenter { get; set; } = Vec2.Zero;

    /// <summary>Full diameter of the disc when <see cref="Shape"/> is a circle, else ignored.</summary>
    public double CircleDiameter { get; set; } = 250;
}
