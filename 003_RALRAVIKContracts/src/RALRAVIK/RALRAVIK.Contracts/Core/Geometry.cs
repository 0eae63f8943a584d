using System.Text.Json.Serialization;

namespace RALRAVIK.Contracts;

/// <summary>Axis-aligned double box; Empty is inverted and grows by Include.</summary>
public readonly record struct BBox3(Vec3 Min, Vec3 Max)
{
    public static readonly BBox3 Empty = new(
        new(double.MaxValue, double.MaxValue, double.MaxValue),
        new(double.MinValue, double.MinValue, double.MinValue));
    /// <summary>
    /// Only X is tested: Empty has Min.X = MaxValue &gt; Max.X = MinValue, and one Include makes
    /// Min.X &lt;= Max.X.
    /// </summary>
    public bool IsEmpty => Min.X > Max.X;
    public Vec3 Size => Max - Min;
    public Vec3 Center => (Min + Max) * 0.5;
    /// <summary>
    /// Empty boxes must be skipped: including Empty's corners would push this box out to
    /// ±double.MaxValue.
    /// </summary>
    public BBox3 Union(BBox3 o) => o.IsEmpty ? this : IsEmpty ? o : Include(o.Min).Include(o.Max);
    public BBox3 Include(Vec3 p) => new(
        new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)),
        new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)));
}

/// <summary>Layer-local 2D polygon. Positive area = counter-clockwise outer<br/>
/// boundary; holes are negative.</summary>
public sealed class Polygon2
{
    public List<Vec2> Points { get; } = new();
    public Polygon2() { }
    public Polygon2(IEnumerable<Vec2> pts) => Points.AddRange(pts);
    /// <summary>Shoelace sum (positive = CCW).</summary>
    public double SignedArea()
    {
        double area = 0;
        int n = Points.Count;
        for (int i = 0; i < n; i++)
            area += Points[i].Cross(Points[(i + 1) % n]);
        return area / 2;
    }
}

/// <summary>An outer boundary plus its holes.</summary>
public sealed class ExPolygon
{
    public Polygon2 Contour { get; set; } = new();
    public List<Polygon2> Holes { get; } = new();

    /// <summary>Outer contour area (positive) plus hole areas (negative). Example: 100mm² square with one 36mm² hole = 64.</summary>
    public double Area() => Contour.SignedArea() + Holes.Sum(h => h.SignedArea());
}
