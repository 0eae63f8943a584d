using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed class ExtrusionSurface : Surface
{
    private readonly Curve _c;
    private readonly Vec3 _d;

    public ExtrusionSurface(Curve c, Vec3 d) { _c = c; _d = d; }

    public override Vec3 Eval(double u, double v) => _c.Eval(u) + _d * v;
    public override double? PeriodU => _c.Period;
}
