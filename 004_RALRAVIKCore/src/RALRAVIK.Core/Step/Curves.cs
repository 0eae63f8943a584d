/*
 * Parametric curves: an ellipse parameterised by angle, a polyline by cumulative arc length, a
 * trimmed window over another curve, and a weighted B-spline evaluated through BSpline.EvalCurve.
 * Eval maps a parameter to a point, and Param maps a point back to a parameter, by closed form
 * plus ProjectNumeric refinement, by segment search, or by delegation.
 */
using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

/// <summary>Ellipse with semi-axes a, b in frame F; param = angle.</summary>
public sealed class EllipseCurve : Curve
{
    readonly Frame _f;
    readonly double _a, _b;

    public EllipseCurve(Frame f, double a, double b) { _f = f; _a = a; _b = b; }

    public override Vec3 Eval(double t)
        => _f.O + _f.X * (_a * Math.Cos(t)) + _f.Y * (_b * Math.Sin(t));

    public override double T1 => 2 * Math.PI;
    public override double? Period => 2 * Math.PI; // param is the circle angle

    public override double Param(Vec3 p)
    {
        Vec3 l = _f.Local(p);
        // Dividing by the semi-axes maps the ellipse onto a unit circle, so local (0, b) gives
        // atan2(1, 0) = π/2.
        double t = Math.Atan2(l.Y / _b, l.X / _a);
        // periodic: pick the nearest representation of t (positions equal mod 2π,
        // so numeric projection would happily jump branches)
        return ProjectNumericAround(p, t);
    }

    double ProjectNumericAround(Vec3 p, double t0)
        => ProjectNumeric(p, t0 - 0.2, t0 + 0.2, 16);

    public override int? Segments(double span, double chordTol, double angTol)
        => CircleCurve.ArcSegments(Math.Abs(span), Math.Max(_a, _b), chordTol, angTol);
}

/// <summary>Polyline. Param = cumulative arclength.</summary>
public sealed class PolylineCurve : Curve
{
    readonly List<Vec3> _p;
    readonly double[] _s; // cumulative length per vertex

    public PolylineCurve(List<Vec3> pts)
    {
        _p = pts;
        _s = new double[pts.Count];
        // Points (0,0,0), (3,0,0), (3,4,0) give _s = [0, 3, 7].
        for (int i = 1; i < pts.Count; i++) _s[i] = _s[i - 1] + (pts[i] - pts[i - 1]).Length;
    }

    public override double T1 => _s.Length == 0 ? 0 : _s[^1];

    public override Vec3 Eval(double t)
    {
        if (_p.Count == 1) return _p[0];
        int i = Array.BinarySearch(_s, t);
        // A miss returns the complement of the insertion point, so ~i - 1 is the segment start: t
        // = 5 gives i = 1, fraction (5 - 3) / 4 = 0.5 and point (3, 2, 0).
        if (i < 0) i = ~i - 1;
        // Keeps i + 1 a valid index, so an exact hit at t = 7 becomes segment 1 with fraction 1.
        i = Math.Clamp(i, 0, _p.Count - 2);
        double segLen = _s[i + 1] - _s[i];
        return segLen > 0 ? Vec3.Lerp(_p[i], _p[i + 1], (t - _s[i]) / segLen) : _p[i];
    }

    public override double Param(Vec3 p)
    {
        double best = 0, bestD = double.MaxValue;
        // Projects p onto every segment, clamped to its ends; strict < keeps the earlier segment
        // on ties, and fewer than two points return 0.
        for (int i = 0; i + 1 < _p.Count; i++)
        {
            Vec3 s = _p[i + 1] - _p[i];
            double l2 = s.Dot(s), u = l2 > 0 ? Math.Clamp((p - _p[i]).Dot(s) / l2, 0, 1) : 0;
            double d = (p - (_p[i] + s * u)).Length;
            if (d < bestD) { bestD = d; best = _s[i] + u * Math.Sqrt(l2); }
        }
        return best;
    }

    /// <summary>S-breakpoints (domain endpoints + internal vertices) for setVariableParameter.</summary>
    public IEnumerable<double> Breaks => _s;
}

/// <summary>Trimmed curve = sub-domain view over a basis curve.</summary>
public sealed class TrimmedCurve : Curve
{
    readonly Curve _c;
    readonly double _a, _b; // trim bounds

    public TrimmedCurve(Curve c, double a, double b) { _c = c; _a = a; _b = b; }

    public override Vec3 Eval(double t) => _c.Eval(t);
    /// <summary>
    /// Bounds may arrive in either order; parameters pass unchanged to the basis curve, so this is
    /// only a window on its domain.
    /// </summary>
    public override double T0 => Math.Min(_a, _b);
    public override double T1 => Math.Max(_a, _b);
    public override double? Period => _c.Period;
    public override bool IsLine => _c.IsLine;
    public override double Param(Vec3 p) => _c.Param(p);
    public override int? Segments(double span, double chordTol, double angTol) => _c.Segments(span, chordTol, angTol);
}

public sealed class BSplineCurve : Curve
{
    readonly int _p;
    readonly Vec3[] _c;
    readonly double[] _w, _k;

    public BSplineCurve(int degree, IReadOnlyList<Vec3> ctrl, IReadOnlyList<double>? weights,
        IReadOnlyList<double> knots)
    {
        _p = degree;
        _c = ctrl.ToArray();
        _w = weights?.ToArray() ?? Enumerable.Repeat(1.0, ctrl.Count).ToArray();
        _k = knots.ToArray();
    }

    /// <summary>
    /// Skips p knots at each end, so degree 3 with 10 knots spans _k[3] to _k[6].
    /// </summary>
    public override double T0 => _k[_p];
    public override double T1 => _k[^(_p + 1)];
    public bool IsClosed => (_c[0] - _c[^1]).Length < 1e-9 * Math.Max(1, _c[0].Length);

    /// <summary>S-discontinuities (interior distinct knots) for setVariableParameter.</summary>
    public IEnumerable<double> SpanBreaks() => _k.Where(k => k > T0 && k < T1).Distinct();

    public override Vec3 Eval(double t) => BSpline.EvalCurve(_p, _c, _w, _k, t);

    public override double Param(Vec3 p)
    {
        // Four per control point, at least 16, so 10 control points give 40.
        int n = Math.Max(16, _c.Length * 4);
        return ProjectNumeric(p, T0, T1, n);
    }
}
