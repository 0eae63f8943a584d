namespace RALRAVIK.Contracts;

/// <summary>3-D point or direction (mm); immutable, compared by value.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 Zero => default;
    public static Vec3 UnitX => new(1, 0, 0);
    public static Vec3 UnitY => new(0, 1, 0);
    public static Vec3 UnitZ => new(0, 0, 1);

    public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));
    public Vec2 XY => new(X, Y);

    public double Dot(Vec3 o) => (X * o.X) + (Y * o.Y) + (Z * o.Z);
    public Vec3 Cross(Vec3 o) => new((Y * o.Z) - (Z * o.Y), (Z * o.X) - (X * o.Z), (X * o.Y) - (Y * o.X));
    /// <summary>Unit vector; the zero vector stays zero.</summary>
    public Vec3 Normalized() { double l = Length; return l > 0 ? this / l : Zero; }

    public static double Distance(Vec3 a, Vec3 b) => (a - b).Length;
    public static Vec3 Lerp(Vec3 a, Vec3 b, double t) => a + ((b - a) * t);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator /(Vec3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}

/// <summary>2-D point or direction in a layer's (u, v) parameters; immutable, compared by value.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 Zero => default;

    public double Length => Math.Sqrt((X * X) + (Y * Y));
    /// <summary>This vector turned a quarter counter-clockwise.</summary>
    public Vec2 Perp => new(-Y, X);

    public double Dot(Vec2 o) => (X * o.X) + (Y * o.Y);
    /// <summary>Z component of the 3-D cross product (positive = o lies counter-clockwise).</summary>
    public double Cross(Vec2 o) => (X * o.Y) - (Y * o.X);
    /// <summary>Unit vector; the zero vector stays zero.</summary>
    public Vec2 Normalized() { double l = Length; return l > 0 ? this / l : Zero; }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double s) => new(a.X * s, a.Y * s);
    public static Vec2 operator /(Vec2 a, double s) => new(a.X / s, a.Y / s);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
}
