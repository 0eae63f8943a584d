/*
 * Circular cylinder of radius r about frame Z, with u the angle and v the height; projection reads
 * both straight from local coordinates and ignores the guess.
 */
using System;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed class CylinderSurface : Surface
{
    private readonly Frame _f; private readonly double _r;
    public CylinderSurface(Frame f, double r) { _f = f; _r = r; }
    public override Vec3 Eval(double u, double v) => _f.O + (_f.X * Math.Cos(u) + _f.Y * Math.Sin(u)) * _r + _f.Z * v;
    public override (double, double) Project(Vec3 p, (double, double)? guess)
    { var q = _f.Local(p); return (Math.Atan2(q.Y, q.X), q.Z); }
    public override double? PeriodU => 2 * Math.PI;
    public override double MinRadius => _r;
    /// <summary>
    /// Arc length per unit u is r; per unit v it is 1.
    /// </summary>
    public override (double, double) MetricScale => (_r, 1);
    public override Vec3 Normal(double u, double v) =>
        _f.X * Math.Cos(u) + _f.Y * Math.Sin(u);
}
