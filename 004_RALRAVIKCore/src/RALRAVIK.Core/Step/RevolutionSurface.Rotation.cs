using System;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

public sealed partial class RevolutionSurface
{
    // Rodrigues: p turned by angle (right-handed) about the axis through _o along _a.
    private Vec3 Rot(Vec3 p, double angle)
    {
        var v = p - _o;
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // Valid only for a unit _a. The last term keeps the part of v along the axis, which the
        // first two terms would scale by cos.
        return _o + v * c + _a.Cross(v) * s + _a * (_a.Dot(v) * (1 - c));
    }
}
