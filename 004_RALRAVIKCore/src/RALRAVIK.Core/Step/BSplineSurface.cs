using System;
using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

/// <summary>
/// General NURBS surface evaluator, u,v over [U0,U1]x[V0,V1].
/// Projection seeds from a sampled grid (or a close enough guess) and refines with Newton in UV.
/// Closed directions wrap their parameter; open directions clamp it.
/// </summary>
public sealed class BSplineSurface : Surface
{
    private readonly int _pu, _pv;
    private readonly Vec3[,] _c;
    private readonly double[,] _w;
    private readonly double[] _ku, _kv;
    /// <summary>
    /// The valid domain skips the first and last p knots, e.g. p = 3 with 10 knots gives [ku[3],
    /// ku[6]].
    /// </summary>
    public double U0 => _ku[_pu]; public double U1 => _ku[_ku.Length - _pu - 1];
    public double V0 => _kv[_pv]; public double V1 => _kv[_kv.Length - _pv - 1];
    /// <summary>
    /// 24 intervals give a 25x25 grid of samples, used for closure detection, MetricScale,
    /// projection seeds and Diag.
    /// </summary>
    private const int G = 24;
    private readonly Vec3[,] _grid;
    private readonly bool _closedU, _closedV;
    private double _diag = -1;

    public BSplineSurface(int pu, int pv, Vec3[,] ctrl, double[,]? w, double[] ku, double[] kv)
    {
        _pu = pu; _pv = pv; _c = ctrl; _ku = ku; _kv = kv;
        int nu = ctrl.GetLength(0), nv = ctrl.GetLength(1);
        // Null weights mean all 1, so the surface is non-rational.
        _w = w ?? Ones(nu, nv);
        _grid = new Vec3[G + 1, G + 1];
        for (int i = 0; i <= G; i++)
            for (int j = 0; j <= G; j++)
                _grid[i, j] = Eval(U0 + (U1 - U0) * i / G, V0 + (V1 - V0) * j / G);
        // A direction counts as closed only if the sampled grid's seam coincides along its
        // whole length within a 1e-7 relative tolerance.
        var scale = 0.0;
        foreach (var v in _grid) scale = Math.Max(scale, v.Length);
        // The tolerance grows with the size of the coordinates, e.g. samples reaching 500 give
        // 5e-5. It never drops below 1e-7.
        var tol = 1e-7 * Math.Max(1.0, scale);
        _closedU = Enumerable.Range(0, G + 1).All(j => (_grid[0, j] - _grid[G, j]).Length < tol);
        _closedV = Enumerable.Range(0, G + 1).All(i => (_grid[i, 0] - _grid[i, G]).Length < tol);
    }

    private static double[,] Ones(int a, int b)
    {
        var r = new double[a, b];
        for (int i = 0; i < a; i++) for (int j = 0; j < b; j++) r[i, j] = 1;
        return r;
    }

    public bool ClosedU => _closedU;
    public bool ClosedV => _closedV;

    // Average arc length per unit parameter over the 25x25 sample grid.
    public override (double, double) MetricScale
    {
        get
        {
            double su = 0, sv = 0;
            for (int i = 0; i < G; i++)
                for (int j = 0; j <= G; j++)
                    su += (_grid[i + 1, j] - _grid[i, j]).Length;
            for (int i = 0; i <= G; i++)
                for (int j = 0; j < G; j++)
                    sv += (_grid[i, j + 1] - _grid[i, j]).Length;
            // Each of the G+1 grid lines spans the whole range, so dividing the summed length by
            // (G+1)·(U1−U0) gives the mean length per unit parameter. A zero or NaN result falls
            // back to 1.
            double ms = su / ((G + 1) * Math.Max(1e-300, U1 - U0));
            if (!(ms > 0)) ms = 1;
            double mt = sv / ((G + 1) * Math.Max(1e-300, V1 - V0));
            if (!(mt > 0)) mt = 1;
            return (ms, mt);
        }
    }

    public override double? PeriodU => _closedU ? U1 - U0 : null;
    public override double? PeriodV => _closedV ? V1 - V0 : null;

    public override Vec3 Eval(double u, double v)
    {
        u = Wrap(u, U0, U1, _closedU);
        v = Wrap(v, V0, V1, _closedV);
        return BSpline.EvalSurface(_pu, _pv, _c, _w, _ku, _kv, u, v);
    }

    private static double Wrap(double x, double a, double b, bool periodic)
    {
        if (!periodic) return Math.Clamp(x, a, b);
        var L = b - a;
        // Double % keeps the sign of x − a, so L is added and % applied again. Example: a = 0, L =
        // 1, x = −0.25 gives 0.75. Also x = b maps back to a.
        x = a + (((x - a) % L) + L) % L;
        return x;
    }

    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        double bu, bv;
        // A guess is used only when it evaluates within a quarter of the bounding-box diagonal of
        // p.
        if (guess.HasValue && (Eval(guess.Value.Item1, guess.Value.Item2) - p).Length < 0.25 * Diag())
        {
            bu = guess.Value.Item1; bv = guess.Value.Item2;
        }
        else
        {
            int bi = 0, bj = 0; var best = double.MaxValue;
            for (int i = 0; i <= G; i++)
                for (int j = 0; j <= G; j++)
                {
                    var d = (_grid[i, j] - p).Dot(_grid[i, j] - p);
                    if (d < best) { best = d; bi = i; bj = j; }
                }
            bu = U0 + (U1 - U0) * bi / G; bv = V0 + (V1 - V0) * bj / G;
        }
        // The scales passed to Newton are one millionth of each parameter range.
        var duScale = 1e-6 * (U1 - U0);
        var dvScale = 1e-6 * (V1 - V0);
        // Closed directions are left unbounded, since Eval wraps them.
        var bounds = ((_closedU ? double.NegativeInfinity : U0), (_closedU ? double.PositiveInfinity : U1),
                      (_closedV ? double.NegativeInfinity : V0), (_closedV ? double.PositiveInfinity : V1));
        var (u, v) = Newton(p, bu, bv, duScale, dvScale, bounds);
        // If the refined point still lands far from p, the guess may have misled Newton:
        // retry once from the grid seed and keep whichever is geometrically closer.
        if ((Eval(u, v) - p).Length > 1e-3 * Diag() && guess.HasValue)
        {
            // The retry passes a null guess, so it cannot recurse again.
            var coarse = Project(p, null);
            if ((Eval(coarse.Item1, coarse.Item2) - p).Length < (Eval(u, v) - p).Length) (u, v) = coarse;
        }
        return (u, v);
    }

    private double Diag()
    {
        // −1 marks "not yet computed"; the 1e-9 floor keeps the cached value non-negative, so
        // later calls hit the cache.
        if (_diag >= 0) return _diag;
        var bb = BBox3.Empty;
        foreach (var v in _grid) bb = bb.Include(v);
        var d = (bb.Max - bb.Min).Length;
        return _diag = Math.Max(1e-9, d);
    }
}
