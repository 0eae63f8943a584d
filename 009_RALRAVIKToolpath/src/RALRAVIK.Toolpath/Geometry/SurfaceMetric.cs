using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>A cone about a vertical axis at <see cref="Axis"/> (UV), conical beyond the flat core radius
/// <see cref="R0"/> with slope angle a: <see cref="CosA"/> = cos a, and <see cref="K"/> = 1 / cos a the
/// development scale (slant distance per unit radius).</summary>
internal sealed class ConeInfo
{
    public Vec2 Axis { get; init; }
    public double R0 { get; init; }
    public double CosA { get; init; }
    /// <summary>
    /// Infinite when CosA is 0.
    /// </summary>
    public double K => 1 / CosA;
}

/// <summary>The surface's metric in (u, v): stretch across a direction and along it. Null for a layer
/// whose parametrisation keeps distances (planar layers).</summary>
internal sealed class SurfaceMetric
{
    private readonly ILayerSurface _s;
    public ConeInfo? Cone { get; private init; }
    private SurfaceMetric(ILayerSurface s) => _s = s;

    /// <summary>Surface distance per unit of parameter offset across the tangent direction.</summary>
    public double Perp(Vec2 p, Vec2 tangent) => 1 / _s.OffsetScale(p, tangent.Perp);

    /// <summary>Surface length per unit of parameter length along dir.</summary>
    public double Len(Vec2 p, Vec2 dir) => _s.LengthFactor(p, dir);

    /// <summary>The metric of a surface over the bounds, null when it is the identity there (9 x 9
    /// samples); a conical surface also gets its cone.</summary>
    public static SurfaceMetric? For(ILayerSurface surface, Box2 bounds)
    {
        // Empty bounds or a surface of kind None never get a metric.
        if (bounds.IsEmpty || surface.Kind == SurfaceKind.None) return null;
        bool flat = true;
        for (int i = 0; i <= 8 && flat; i++)
            for (int j = 0; j <= 8 && flat; j++)
            {
                // A 9 x 9 grid including both edges of the bounds. The loops stop at the first
                // non-flat sample.
                var (e, f, g) = surface.Metric(new Vec2(bounds.MinX + bounds.Width * i / 8, bounds.MinY + bounds.Height * j / 8));
                // Flat means E = 1, F = 0 and G = 1 within 1e-6, i.e. parameter distances equal
                // surface distances.
                flat = Math.Abs(e - 1) < 1e-6 && Math.Abs(f) < 1e-6 && Math.Abs(g - 1) < 1e-6;
            }
        if (flat) return null;
        return new SurfaceMetric(surface) { Cone = surface.Kind == SurfaceKind.Conical ? FindCone(surface, bounds) : null };
    }

    /// <summary>The cone of a conical surface from its nozzle axes: on the cone they lean radially by the
    /// slope angle, so the axis is where the leaning directions meet (least squares) and the core radius is
    /// where the lean starts.</summary>
    private static ConeInfo? FindCone(ILayerSurface s, Box2 b)
    {
        double sxx = 0, sxy = 0, syy = 0, bx = 0, by = 0, tilt = 0; int n = 0;
        var leaning = new List<Vec2>();
        for (int i = 0; i <= 8; i++)
            for (int j = 0; j <= 8; j++)
            {
                var q = new Vec2(b.MinX + b.Width * i / 8, b.MinY + b.Height * j / 8);
                var a = s.NozzleAxis(q);
                double h = Math.Sqrt(a.X * a.X + a.Y * a.Y);
                // A nearly vertical axis has no usable lean direction and is skipped. Such samples
                // form the flat core.
                if (h < 1e-3) continue;
                var d = new Vec2(a.X / h, a.Y / h);
                var nn = d.Perp;                                 // the axis lies on the line through q along d
                // Normal equations for the point nearest, in least squares, to every line through
                // q along d: (Σ n nᵀ) x = Σ n (n·q).
                sxx += nn.X * nn.X; sxy += nn.X * nn.Y; syy += nn.Y * nn.Y;
                double c = nn.Dot(q); bx += nn.X * c; by += nn.Y * c;
                // Tilt from vertical. The slope angle is its mean over the leaning samples.
                tilt += Math.Atan2(h, a.Z); n++; leaning.Add(q);
            }
        double det = sxx * syy - sxy * sxy;
        // With fewer than two leaning samples or all lines parallel, the system is singular and no
        // cone is returned.
        if (n < 2 || Math.Abs(det) < 1e-9) return null;
        var axis = new Vec2((syy * bx - sxy * by) / det, (sxx * by - sxy * bx) / det);
        double alpha = tilt / n;
        // core radius: where the lean starts along the ray through the nearest leaning sample
        var nearest = leaning.MinBy(q => Geo.Dist(q, axis));
        var dir = (nearest - axis).Normalized();
        double lo = 0, hi = Geo.Dist(nearest, axis);
        double Lean(double r) { var a = s.NozzleAxis(axis + dir * r); return Math.Sqrt(a.X * a.X + a.Y * a.Y); }
        // If the lean is already present next to the axis, the core radius is 0.
        if (Lean(1e-3) > 1e-3) hi = 0;
        // Bisection keeps lo non-leaning and hi leaning, for at most 30 steps or until the bracket
        // is narrower than 1e-4. R0 takes hi, the leaning end.
        for (int it = 0; it < 30 && hi - lo > 1e-4; it++) { double m = (lo + hi) / 2; if (Lean(m) > 1e-3) hi = m; else lo = m; }
        return new ConeInfo { Axis = axis, R0 = hi, CosA = Math.Cos(alpha) };
    }
}
