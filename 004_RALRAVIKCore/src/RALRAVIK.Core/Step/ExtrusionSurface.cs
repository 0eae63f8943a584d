using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed class ExtrusionSurface : Surface
{
    private readonly Curve _c;
    private readonly Vec3 _d;

    public ExtrusionSurface(Curve c, Vec3 d) { _c = c; _d = d; }

    public override Vec3 Eval(double u, double v) => _c.Eval(u) + _d * v;

    // v is exact for a given u; u seeds from the guess, or from the curve point nearest p
    // slid along the extrusion to the curve's level, then Newton refines both.
    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        double dd = _d.Dot(_d);
        // For a fixed u the best v is exact: the offset from the curve point is projected onto d.
        // A zero-length d gives v = 0.
        double V(double u) => dd > 0 ? (p - _c.Eval(u)).Dot(_d) / dd : 0;
        double Dist((double u, double v) x) => (Eval(x.u, x.v) - p).Length;
        double u0;
        if (guess is var (gu, _)) u0 = gu;
        else { u0 = _c.Param(p); u0 = _c.Param(p - _d * V(u0)); }
        var seed = (u0, V(u0));
        // The u scale follows the curve's parameter span, but is never taken from a span below 1.
        var r = Newton(p, u0, seed.Item2, 1e-6 * Math.Max(1, Math.Abs(_c.T1 - _c.T0)), 1e-6);
        // Keeps the seed whenever Newton ends farther from p.
        return Dist(r) <= Dist(seed) ? r : seed;
    }

    public override double? PeriodU => _c.Period;
}
