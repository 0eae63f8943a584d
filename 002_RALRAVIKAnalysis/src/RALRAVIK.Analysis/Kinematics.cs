using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// Inverse kinematics for the 5-axis machine. For nozzle axis n:
/// B = atan2(sqrt(nx^2+ny^2), nz), C = -atan2(ny, nx); the tool point is rotated
/// by C about Z to (tx, ty); X = cx + tx + PivotL sinB; Y = hy - cy - ty;
/// Z = pz + PivotL (cosB - 1). C is unwrapped against prevC and, when it would
/// move more than 90 deg, turned by 180 deg with B negated, to avoid wrap-hunting
/// along a path.
/// </summary>
public static class Kinematics5
{
    private const double EpsDeg = 0.05;

    /// <summary>
    /// B, C and raw X/Y/Z for a tool point p with nozzle axis n.
    /// </summary>
    public static (double X, double Y, double Z, double BDeg, double CDeg) Inverse(
        MachineModel m, Vec3 p, Vec3 n, double cPrev)
    {
        // An axis that does not normalize to near unit length falls back to vertical, so B and C
        // stay defined.
        var naxis = n.Normalized();
        if (naxis.Length < 0.5) naxis = Vec3.UnitZ;
        double b = Math.Atan2(Math.Sqrt(naxis.X * naxis.X + naxis.Y * naxis.Y), naxis.Z);
        double c;
        if (b < EpsDeg * Math.PI / 180 * 2 / 2)      // ~0.87 mrad
        {
            c = cPrev * Math.PI / 180;             // near-vertical: keep spindle azimuth
            b = 0;
        }
        else
        {
            c = -Math.Atan2(naxis.Y, naxis.X);
        }
        double cd = c * 180 / Math.PI;
        // Adds whole turns so C lies within 180 deg of cPrev: cPrev 350 and raw -5 give 355.
        cd += 360 * Math.Round((cPrev - cd) / 360);
        // Turning C by 180 deg with B negated gives the same nozzle direction. For example, cPrev
        // 0 and C 120 become -60.
        if (b != 0 && Math.Abs(cd - cPrev) > 90)   // keep +/-90 window
        {
            cd += cd < cPrev ? 180 : -180;
            b = -b;
        }
        c = cd * Math.PI / 180;

        double cc = Math.Cos(c), sc = Math.Sin(c);
        double tx = cc * p.X - sc * p.Y;
        double ty = sc * p.X + cc * p.Y;
        double x = m.CX + tx + m.PivotL * Math.Sin(b);
        double y = m.HY - m.CY0 - ty;
        double z = p.Z + m.PivotL * (Math.Cos(b) - 1);
        return (x, y, z, b * 180 / Math.PI, cd);
    }

    /// <summary>
    /// Bed clearance (mm) a head-on tilt introduces between the part above the
    /// point and the gantry/nozzle below it. Uncalibrated, conservative.
    /// </summary>
    public static double HeadBedClearanceNeeded(double tiltDeg)
    {
        // The tilt's sign is ignored. At 30 deg, max(6, 20 - 21.65) gives 6 mm; at 60 deg, 22.1
        // mm.
        double bresid = Math.Abs(tiltDeg) * Math.PI / 180;
        double s = Math.Sin(bresid), cz = Math.Cos(bresid);
        return Math.Max(0, Math.Max(12 * s, 40 * s - 25 * cz));
    }
}
