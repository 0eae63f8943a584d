/*
 * Stretches an inner surface's parameter domain by su and sv. Evaluation and normals divide
 * incoming parameters; projection results, periods and v poles are multiplied back out, so both
 * mappings stay inverse to each other.
 */
using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

/// <summary>Scales the parameter of an inner surface: S(u,v) = base(u/su, v/sv).</summary>
public sealed class ScaledSurface : Surface
{
    private readonly Surface _s;
    private readonly double _su, _sv;
    public ScaledSurface(Surface s, double su, double sv) { _s = s; _su = su; _sv = sv; }

    public Surface Inner => _s;

    public override Vec3 Eval(double u, double v) => _s.Eval(u / _su, v / _sv);

    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        // The guess is mapped into inner parameters before projecting, and the result is mapped
        // back.
        var g = guess is var (gu, gv) ? ((double, double)?)(gu / _su, gv / _sv) : null;
        var (u, v) = _s.Project(p, g);
        return (u * _su, v * _sv);
    }

    public override double? PeriodU => _s.PeriodU is { } p ? p * _su : null;
    public override double? PeriodV => _s.PeriodV is { } p ? p * _sv : null;
    public override bool IsPlane => _s.IsPlane;
    public override System.Collections.Generic.IReadOnlyList<double> PolesV =>
        _s.PolesV.Select(v => v * _sv).ToList();

    public override double MinRadius => _s.MinRadius;
    /// <summary>
    /// One outer parameter unit covers 1/su inner units, so with inner scale 2 and su 4 the result
    /// is 0.5.
    /// </summary>
    public override (double su, double sv) MetricScale => (_s.MetricScale.su / _su, _s.MetricScale.sv / _sv);

    public override Vec3 Normal(double u, double v) =>
        _s.Normal(u / _su, v / _sv);
}
