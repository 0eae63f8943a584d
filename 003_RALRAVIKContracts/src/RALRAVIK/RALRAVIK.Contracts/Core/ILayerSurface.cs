namespace RALRAVIK.Contracts;

/// <summary>A printing surface of a layer, parametrised by (u, v).</summary>
public interface ILayerSurface
{
    SurfaceKind Kind { get; }
    int Index { get; }
    double Thickness { get; }
    Vec3 To3D(Vec2 uv);
    Vec3 NozzleAxis(Vec2 uv);
    double SignedDistance(Vec3 p);
    string Describe();

    /// <summary>
    /// This default drops Z, so it only fits surfaces whose (u, v) is world XY. Other surfaces
    /// override it.
    /// </summary>
    Vec2 ToUV(Vec3 p) => new(p.X, p.Y);

    double ThicknessAt(Vec2 uv) => Thickness;

    /// <summary>First fundamental form (E, F, G) by central differences.</summary>
    (double E, double F, double G) Metric(Vec2 uv)
    {
        const double step = 0.001;
        Vec3 du = (To3D(uv + new Vec2(step, 0)) - To3D(uv - new Vec2(step, 0))) / (2 * step);
        Vec3 dv = (To3D(uv + new Vec2(0, step)) - To3D(uv - new Vec2(0, step))) / (2 * step);
        return (du.Dot(du), du.Dot(dv), dv.Dot(dv));
    }

    /// <summary>Parameter-space length per unit of surface distance along<br/>
    /// the direction n; 1 where the metric is degenerate.</summary>
    double OffsetScale(Vec2 uv, Vec2 n)
    {
        (double e, double f, double g) = Metric(uv);
        double det = (e * g) - (f * f);
        Vec2 d = n.Normalized();
        // Written as !(det > ...) so that a NaN determinant also returns 1.
        if (!(det > 1e-12))
            return 1;
        // This is the quadratic form of the inverse metric in direction d. Example: E=4, F=0, G=1,
        // d=(1,0) gives sqrt(1/4) = 0.5.
        return Math.Sqrt(((g * d.X * d.X) - (2 * f * d.X * d.Y) + (e * d.Y * d.Y)) / det);
    }

    bool InDomain(Vec3 p) => true;

    /// <summary>Surface distance per unit of parameter length along dir.</summary>
    double LengthFactor(Vec2 uv, Vec2 dir)
    {
        const double step = 0.001;
        Vec2 d = dir.Normalized();
        return Vec3.Distance(To3D(uv + (d * step)), To3D(uv - (d * step))) / (2 * step);
    }
}
