using System;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed class TorusSurface : Surface
{
    private readonly Frame _f; private readonly double _R, _r;

    public TorusSurface(Frame f, double major, double minor) { _f = f; _R = major; _r = minor; }

    public override Vec3 Eval(double u, double v) =>
        _f.O + (_f.X * Math.Cos(u) + _f.Y * Math.Sin(u)) * (_R + _r * Math.Cos(v)) + _f.Z * (_r * Math.Sin(v));

    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        var q = _f.Local(p);
        var u = Math.Atan2(q.Y, q.X);
        var rho = Math.Sqrt(q.X * q.X + q.Y * q.Y);
        // v is the angle around the tube, measured in the half-plane at angle u from the centre
        // circle of radius R.
        var v = Math.Atan2(q.Z, rho - _R);
        return (u, v);
    }

    public override double? PeriodU => 2 * Math.PI;
    public override double? PeriodV => 2 * Math.PI;

    // Smallest radius of curvature; a non-positive R - r is guarded to a tiny positive value.
    public override double MinRadius => Math.Min(_r, Math.Max(1e-9, _R - _r));

    // u: largest at the outer equator; v: exact (uniform along the cross-section circle)
    public override (double, double) MetricScale => (Math.Max(_R, _r), _r);

    /// <summary>
    /// Points from the nearest spot on the centre circle toward the surface. It does not depend on
    /// R.
    /// </summary>
    public override Vec3 Normal(double u, double v) =>
        (_f.X * Math.Cos(u) + _f.Y * Math.Sin(u)) * Math.Cos(v) + _f.Z * Math.Sin(v);
}
