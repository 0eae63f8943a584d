/*
 * Evaluates rational B-spline curves and surfaces as weighted averages of control points. Span
 * finds the knot interval that holds the parameter. Basis fills the p+1 nonzero basis values for
 * that interval, and the Eval methods blend the matching control points with them. Expand turns
 * distinct knots plus multiplicities into the flat knot array these methods index.
 */
using System;
using System.Collections.Generic;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public static class BSpline
{
    /// <summary>
    /// Binary search for the span i with k[i] ≤ t &lt; k[i+1], where n is the control point count;
    /// t at or past k[n] returns n−1. Example: p=2, knots {0,0,0,1,2,2,2}, n=4, t=1.5 ends with
    /// lo=3.
    /// </summary>
    public static int Span(double[] k, int p, int n, double t)
    {
        if (t >= k[n]) return n - 1; if (t <= k[p]) return p;
        int lo = p, hi = n;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (t < k[mid]) hi = mid; else lo = mid;
        }
        return lo;
    }

    /// <summary>
    /// Cox–de Boor triangle giving N[0..p] at t; N[i] pairs with control point span−p+i. A zero
    /// denominator from repeated knots contributes 0 instead of dividing.
    /// </summary>
    public static void Basis(double[] k, int p, int span, double t, Span<double> N)
    {
        Span<double> left = stackalloc double[p + 1], right = stackalloc double[p + 1];
        N[0] = 1;
        for (int j = 1; j <= p; j++)
        {
            left[j] = t - k[span + 1 - j]; right[j] = k[span + j] - t;
            double saved = 0;
            for (int r = 0; r < j; r++)
            {
                var d = right[r + 1] + left[j - r];
                var temp = d != 0 ? N[r] / d : 0;
                N[r] = saved + right[r + 1] * temp;
                saved = left[j - r] * temp;
            }
            N[j] = saved;
        }
    }

    public static Vec3 EvalCurve(int p, Vec3[] c, double[] w, double[] k, double t)
    {
        int n = c.Length; var span = Span(k, p, n, t);
        Span<double> N = stackalloc double[p + 1];
        Basis(k, p, span, t, N);
        double x = 0, y = 0, z = 0, sw = 0;
        for (int i = 0; i <= p; i++)
        {
            int idx = span - p + i;
            var wgt = N[i] * w[idx];
            x += c[idx].X * wgt; y += c[idx].Y * wgt; z += c[idx].Z * wgt; sw += wgt;
        }
        // A zero total weight falls back to a control point instead of dividing by zero.
        if (sw == 0) return c[Math.Clamp(span, 0, n - 1)];
        return new Vec3(x / sw, y / sw, z / sw);
    }

    public static Vec3 EvalSurface(int pu, int pv, Vec3[,] c, double[,] w, double[] ku, double[] kv, double u, double v)
    {
        int nu = c.GetLength(0), nv = c.GetLength(1);
        var su = Span(ku, pu, nu, u);
        var sv = Span(kv, pv, nv, v);
        Span<double> Nu = stackalloc double[pu + 1];
        Span<double> Nv = stackalloc double[pv + 1];
        Basis(ku, pu, su, u, Nu);
        Basis(kv, pv, sv, v, Nv);
        double x = 0, y = 0, z = 0, sw = 0;
        for (int j = 0; j <= pu; j++)
        for (int l = 0; l <= pv; l++)
        {
            int i1 = su - pu + j, i2 = sv - pv + l;
            var wgt = Nu[j] * Nv[l] * w[i1, i2];
            x += c[i1, i2].X * wgt; y += c[i1, i2].Y * wgt; z += c[i1, i2].Z * wgt; sw += wgt;
        }
        if (sw == 0) return c[0, 0];
        return new Vec3(x / sw, y / sw, z / sw);
    }

    /// <summary>
    /// Repeats each knot by its multiplicity: knots {0,1} with mults {3,3} give {0,0,0,1,1,1}.
    /// </summary>
    public static double[] Expand(IReadOnlyList<double> knots, IReadOnlyList<int> mults)
    {
        var o = new List<double>();
        for (int i = 0; i < knots.Count; i++)
            for (int m = 0; m < mults[i]; m++) o.Add(knots[i]);
        return o.ToArray();
    }
}
