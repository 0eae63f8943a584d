/*
 * Surface swept by rotating a profile curve about an axis, with v the profile parameter and u the
 * rotation angle, measured from the direction of the profile's mid-parameter point.
 */
using System;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed partial class RevolutionSurface : Surface
{
    private readonly Curve _c;
    private readonly Vec3 _o, _a, _x, _y;

    public RevolutionSurface(Curve profile, Vec3 axisPoint, Vec3 axisDir)
    {
        _c = profile; _o = axisPoint; _a = axisDir.Normalized();
        var p0 = profile.Eval((profile.T0 + profile.T1) / 2) - _o;
        var pr = p0 - _a * p0.Dot(_a);
        // A mid-point on the axis gives no radial direction, so the reference falls back to the X
        // axis of Frame.From.
        _x = pr.Length > 1e-12 ? pr.Normalized() : Frame.From(_o, _a, null).X;
        _y = _a.Cross(_x);
    }

    public override Vec3 Eval(double u, double v) => Rot(_c.Eval(v), u);

    public override (double, double) Project(Vec3 p, (double, double)? guess)
    {
        var pr = p - _o; pr -= _a * pr.Dot(_a);
        var u = Math.Atan2(pr.Dot(_y), pr.Dot(_x));
        // Project turns p by −u, finds the profile parameter there, then subtracts that profile
        // point's own angle u2, so u is measured relative to the profile.
        var q = Rot(p, -u);
        var t = _c.Param(q);
        var P = _c.Eval(t) - _o; var Pr = P - _a * P.Dot(_a);
        var u2 = Math.Atan2(Pr.Dot(_y), Pr.Dot(_x));
        return (u - u2, t);
    }

    public override double? PeriodU => 2 * Math.PI;
}
