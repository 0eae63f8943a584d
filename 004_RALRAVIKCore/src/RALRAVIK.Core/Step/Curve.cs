using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

/// <summary>Parametric 3D curve over [T0, T1].</summary>
public abstract class Curve
{
    public abstract Vec3 Eval(double t);
    public virtual double T0 => 0;
    public abstract double T1 { get; }
    public virtual double? Period => null;
    public virtual bool IsLine => false;

    /// <summary>Parameter of the curve point nearest to p.</summary>
    public abstract double Param(Vec3 p);

    /// <summary>Uniform segment count over a parameter span, or null for adaptive sampling.</summary>
    public virtual int? Segments(double span, double chordTol, double angTol) => null;

    /// <summary>Nearest parameter in [a, b]: best of n + 1 samples, refined by golden-section search.</summary>
    protected double ProjectNumeric(Vec3 p, double a, double b, int n)
    {
        if (b < a) (a, b) = (b, a);
        n = Math.Max(1, n);
        double D(double t) { var d = Eval(t) - p; return d.Dot(d); }
        double best = a, bestD = double.MaxValue;
        for (int i = 0; i <= n; i++)
        {
            double t = a + (b - a) * i / n, d = D(t);
            if (d < bestD) { bestD = d; best = t; }
        }
        double h = (b - a) / n, lo = Math.Max(a, best - h), hi = Math.Min(b, best + h);
        const double g = 0.6180339887498949;
        double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = D(x1), f2 = D(x2);
        for (int it = 0; it < 200 && hi - lo > 1e-15 * (1 + Math.Abs(lo) + Math.Abs(hi)); it++)
        {
            if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = D(x1); }
            else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = D(x2); }
        }
        double m = (lo + hi) / 2;
        return D(m) <= bestD ? m : best;
    }
}

/// <summary>Line P + D·t; D carries the STEP vector magnitude, so t is the STEP line parameter.</summary>
public sealed class LineCurve : Curve
{
    readonly Vec3 _p, _d;

    public LineCurve(Vec3 p, Vec3 d) { _p = p; _d = d; }

    public override Vec3 Eval(double t) => _p + _d * t;
    public override double T1 => 1;
    public override bool IsLine => true;

    public override double Param(Vec3 p)
    {
        double l2 = _d.Dot(_d);
        return l2 > 0 ? (p - _p).Dot(_d) / l2 : 0;
    }
}

/// <summary>Circle of radius r in frame F; param = angle from F.X toward F.Y.</summary>
public sealed class CircleCurve : Curve
{
    readonly Frame _f;
    readonly double _r;

    public CircleCurve(Frame f, double r) { _f = f; _r = r; }

    public override Vec3 Eval(double t) => _f.O + (_f.X * Math.Cos(t) + _f.Y * Math.Sin(t)) * _r;
    public override double T1 => 2 * Math.PI;
    public override double? Period => 2 * Math.PI;

    public override double Param(Vec3 p)
    {
        Vec3 l = _f.Local(p);
        return Math.Atan2(l.Y, l.X);
    }

    public override int? Segments(double span, double chordTol, double angTol)
        => ArcSegments(Math.Abs(span), _r, chordTol, angTol);

    /// <summary>Segments for an arc of the given angular span (rad) so that each keeps its
    /// sagitta within chordTol and turns by at most angTol (rad); null for a degenerate radius.</summary>
    public static int? ArcSegments(double span, double radius, double chordTol, double angTol)
    {
        if (!(radius > 0) || !double.IsFinite(radius) || !double.IsFinite(span)) return null;
        double step = Math.Min(2 * Math.Acos(Math.Max(-1, 1 - chordTol / radius)), angTol);
        if (!(step > 0)) return null;
        return (int)Math.Clamp(Math.Ceiling(span / step - 1e-9), 1, 1 << 16);
    }
}
