/*
 * Turns a tool-tip position and tool direction into X, Y, Z, B and C joint values, and back again,
 * using fixed offsets from MachineModel. It also checks whether an X/B pair lies within travel and
 * carriage-clearance limits. Inverse takes the previous C value so the swivel stays continuous
 * from one pose to the next.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Internal;

namespace RALRAVIK.Viewer.Kinematics;

/// <summary>Closed-form inverse and forward kinematics of the B/C head.</summary>
public sealed class RALRAVIKKinematics : IKinematics
{
    /// <summary>
    /// One twentieth of a degree, in radians; any tilt smaller than this counts as vertical.
    /// </summary>
    const double EpsRad = Math.PI / 180 / 20;
    public RALRAVIKKinematics(MachineModel? machine = null) { Machine = machine ?? new(); }
    public MachineModel Machine { get; }

    /// <summary>World position p + per-pass tool normal n -> joint angles near cPrev. B = tilt from +Z, C = yaw.</summary>
    public (double X, double Y, double Z, double B, double C) Inverse(Vec3 p, Vec3 n, double cPrev)
    {
        var m = Machine;
        n = n.Normalized();
        double b = Math.Atan2(Math.Sqrt(n.X * n.X + n.Y * n.Y), n.Z), c;
        // Near vertical, the yaw is undefined, so C keeps its previous value and B snaps to zero.
        if (b < EpsRad) { c = cPrev * Math.PI / 180; b = 0; }
        else c = -Math.Atan2(n.Y, n.X);
        double cd = c * 180 / Math.PI;
        // Shifts C by whole turns to the value nearest cPrev; for example, cd = 350 and cPrev = −5
        // give round(−355/360) = −1, so cd becomes −10.
        cd += 360 * Math.Round((cPrev - cd) / 360);
        // If C would still swing more than 90° away, turning C by half a turn and negating B gives
        // the same tool direction with less swivel; for example, cd = 170 and cPrev = 0 become C =
        // −10 with B negated.
        if (b != 0 && Math.Abs(cd - cPrev) > 90) { cd += cd < cPrev ? 180 : -180; b = -b; }
        c = cd * Math.PI / 180;
        var cos = Math.Cos(c); var sin = Math.Sin(c);
        // Rotates the target by C into the table's frame; the PivotL·sin B and PivotL·(cos B − 1)
        // terms below shift X and Z for the tip swinging about the B pivot.
        double dx = cos * p.X - sin * p.Y, dy = sin * p.X + cos * p.Y;
        return (m.CX + dx + m.PivotL * Math.Sin(b),
                m.HY - m.CY0 - dy,
                p.Z + m.PivotL * (Math.Cos(b) - 1),
                b * 180 / Math.PI, cd);
    }

    /// <summary>Forward kinematics: tool tip world position and tool axis from joint coords (rendering/diagnostics).</summary>
    public (Vec3 P, Vec3 N) Forward(double x, double y, double z, double bDeg, double cDeg)
    {
        var m = Machine;
        double bb = bDeg * Math.PI / 180, c = cDeg * Math.PI / 180;
        // Undoes Inverse step by step: removes the pivot offsets, then rotates by −C.
        double dx = x - m.CX - m.PivotL * Math.Sin(bb);
        double dy = m.HY - m.CY0 - y;
        double dz = z - m.PivotL * (Math.Cos(bb) - 1);
        var cos = Math.Cos(-c); var sin = Math.Sin(-c);
        return (new Vec3(cos * dx - sin * dy, sin * dx + cos * dy, dz),
                new Vec3(cos * Math.Sin(bb), sin * Math.Sin(bb), Math.Cos(bb)));
    }

    /// <summary>Reachability guard. Returns (ok, reason).</summary>
    public (bool Ok, string? Reason) PoseAllowed(double x, double b)
    {
        if (b < -105 || b > 105) return (false, $"B {b:0.0} outside +/-105");
        if (x > 195) return (false, $"X {x:0.0} above +195");
        double min = XMinForB(b);
        if (x < min) return (false, $"X {x:0.0} below {min:0.0} allowed at B {b:0.0} (head vs Z carriage)");
        if (b < -15 && x < -133) return (false, $"B {b:0.0} with X {x:0.0}: head cable loop hits the Z carriage (needs X >= -133)");
        return (true, "");
    }

    public double XMinForB(double b)
    {
        // XMinByB is read as points in ascending B; the limit is interpolated linearly between
        // neighbours and held flat beyond both ends. For example, points (0, −100) and (90, −60)
        // give −80 at B = 45.
        var pts = Machine.XMinByB;
        if (b <= pts[0].B) return pts[0].XMin;
        for (int i = 1; i < pts.Count; i++)
            if (b <= pts[i].B) return pts[i - 1].XMin + (pts[i].XMin - pts[i - 1].XMin) * (b - pts[i - 1].B) / (pts[i].B - pts[i - 1].B);
        return pts[^1].XMin;
    }
}
