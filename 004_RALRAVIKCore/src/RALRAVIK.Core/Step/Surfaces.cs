/*
 * Base contract for parametric surfaces, plus a plane. Subclasses supply Eval and Project, while
 * Normal and Newton need only Eval and work through central differences. Newton refines a (u, v)
 * guess toward the point nearest p and can clamp each step to a parameter box. The plane overrides
 * projection and normal with exact frame formulas.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public abstract class Surface
{
    public abstract Vec3 Eval(double u, double v);

    /// <summary>Nearest-point parameter of p (OCC GeomAPI_ProjectPointOnSurf equivalent).</summary>
    public abstract (double u, double v) Project(Vec3 p, (double, double)? guess);

    public virtual Vec3 Normal(double u, double v)
    {
        // Central-difference partials; normal = ∂P/∂u × ∂P/∂v.
        const double h = 1e-6;
        // The 2h divisor is left out because normalising discards the scale; only the direction of
        // the cross product matters.
        Vec3 gu = (Eval(u + h, v) - Eval(u - h, v));
        Vec3 gv = (Eval(u, v + h) - Eval(u, v - h));
        return gu.Cross(gv).Normalized();
    }

    protected (double u, double v) Newton(Vec3 p, double u, double v, double hu, double hv,
        (double, double, double, double)? box = null)
    {
        for (int it = 0; it < 30; it++)
        {
            Vec3 su = (Eval(u + hu, v) - Eval(u - hu, v)) / (2 * hu);
            Vec3 sv = (Eval(u, v + hv) - Eval(u, v - hv)) / (2 * hv);
            Vec3 r = Eval(u, v) - p;
            // Gauss-Newton step for minimising |r|², solving [Euu Euv; Euv Evv]·(du, dv) = -(g1,
            // g2) by Cramer's rule with first derivatives only.
            double Euu = su.Dot(su), Euv = su.Dot(sv), Evv = sv.Dot(sv);
            double g1 = r.Dot(su), g2 = r.Dot(sv);
            double det = Euu * Evv - Euv * Euv;
            // A singular metric, from parallel or zero partials, stops iterating and returns the
            // current guess.
            if (Math.Abs(det) < 1e-300) break;
            double du = -(Evv * g1 - Euv * g2) / det, dv = -(Euu * g2 - Euv * g1) / det;
            double nu = u + du, nv = v + dv;
            // box is (u0, u1, v0, v1), and each iterate is clamped, so the result stays inside it.
            if (box is var (u0, u1, v0, v1))
            {
                nu = Math.Clamp(nu, u0, u1);
                nv = Math.Clamp(nv, v0, v1);
            }
            // Converges when both steps fall below a relative 1e-13; otherwise the last iterate is
            // returned after 30 iterations.
            if (Math.Abs(nu - u) < 1e-13 * (1 + Math.Abs(u)) && Math.Abs(nv - v) < 1e-13 * (1 + Math.Abs(v)))
                return (nu, nv);
            u = nu; v = nv;
        }
        return (u, v);
    }

    public virtual double? PeriodU => null;
    public virtual double? PeriodV => null;
    public virtual bool IsPlane => false;
    /// <summary>Discontinuity v-values (B-spline knot spans) — profile split precondition.</summary>
    public virtual IReadOnlyList<double> PolesV => Array.Empty<double>();
    /// <summary>Minimum radius of curvature (chord bound).</summary>
    public virtual double MinRadius => double.PositiveInfinity;
    /// <summary>(|∂P/∂u|, |∂P/∂v|) at representative parameters — metric scale for error caps.</summary>
    public virtual (double su, double sv) MetricScale => (1, 1);
}

public sealed class PlaneSurface : Surface
{
    public Frame F { get; }
    public PlaneSurface(Frame f) => F = f;
    public override bool IsPlane => true;
    public override Vec3 Eval(double u, double v) => F.O + F.X * u + F.Y * v;
    public override (double u, double v) Project(Vec3 p, (double, double)? guess)
    {
        // Exact projection: local x and y are the plane coordinates, so guess is ignored.
        Vec3 l = F.Local(p);
        return (l.X, l.Y);
    }
    public override Vec3 Normal(double u, double v) => F.Z; // exact
}
