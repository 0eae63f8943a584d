/*
 * Sphere of radius r in a local frame, with u the longitude about frame Z and v the latitude;
 * projection is closed-form and ignores the guess.
 */
using System;
using System.Collections.Generic;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed class SphereSurface : Surface
{
    private readonly Frame _f; private readonly double _r;

    public SphereSurface(Frame f, double r) { _f = f; _r = r; }

    public override Vec3 Eval(double u, double v) =>
        _f.O + ((_f.X * Math.Cos(u) + _f.Y * Math.Sin(u)) * Math.Cos(v) + _f.Z * Math.Sin(v)) * _r;

    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        var q = _f.Local(p);
        var u = Math.Atan2(q.Y, q.X);
        var rho = Math.Sqrt(q.X * q.X + q.Y * q.Y);
        // Atan2 against the non-negative horizontal distance keeps v within [−π/2, π/2]; for p at
        // the centre, both angles come out 0.
        var v = Math.Atan2(q.Z, rho);
        return (u, v);
    }

    public override double? PeriodU => 2 * Math.PI;

    // At v = ±π/2 dP/du vanishes for every u, so the poles are shared across all u.
    public override IReadOnlyList<double> PolesV => [-Math.PI / 2, Math.PI / 2];

    public override double MinRadius => _r;

    public override (double, double) MetricScale => (_r, _r);

    /// <summary>
    /// Unit outward direction, equal to (Eval − O)/r.
    /// </summary>
    public override Vec3 Normal(double u, double v) =>
        (_f.X * Math.Cos(u) + _f.Y * Math.Sin(u)) * Math.Cos(v) + _f.Z * Math.Sin(v);
}
