/*
 * Right circular cone in a local frame, with u the angle about frame Z, v the height along Z and
 * radius r + v·tan(semiAngle); projection is closed-form and ignores the guess.
 */
using System;
using System.Collections.Generic;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed class ConeSurface : Surface
{
    private readonly Frame _f; private readonly double _r, _tan;

    public ConeSurface(Frame f, double r, double semiAngle) { _f = f; _r = r; _tan = Math.Tan(semiAngle); }

    public override Vec3 Eval(double u, double v) =>
        _f.O + (_f.X * Math.Cos(u) + _f.Y * Math.Sin(u)) * (_r + v * _tan) + _f.Z * v;

    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        var q = _f.Local(p);
        var u = Math.Atan2(q.Y, q.X);
        var rho = Math.Sqrt(q.X * q.X + q.Y * q.Y);
        // Nearest point on the generating line (r + v·tan, v) to (rho, z) in the half-plane at
        // angle u, which gives ((rho−r)·tan + z)/(1+tan²).
        var v = ((rho - _r) * _tan + q.Z) / (1 + _tan * _tan);
        return (u, v);
    }

    public override double? PeriodU => 2 * Math.PI;

    // The apex, where r + v·tan(semiAngle) = 0; shared across all of u.
    public override IReadOnlyList<double> PolesV => _tan == 0 ? [] : [-_r / _tan];

    public override double MinRadius => Math.Max(1e-9, _r);

    public override (double, double) MetricScale => (Math.Max(_r, 0.001), Math.Sqrt(1 + _tan * _tan));

    public override Vec3 Normal(double u, double v)
    {
        var n = _f.X * Math.Cos(u) + _f.Y * Math.Sin(u) - _f.Z * _tan;
        // Past the apex the radius is negative and the radial direction reverses, so the normal is
        // flipped with it.
        if (_r + v * _tan < 0) n = -n;
        return n.Normalized();
    }
}
