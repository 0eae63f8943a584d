using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>IKinematics fallback: (B,X,Z,Y,C) inverse/forward kinematics with B/X interference limits.
/// The real RALRAVIK.Motion IK takes over on registration.</summary>
[Fallback("Motion")]
public sealed class FallbackKinematics : IKinematics
{
    /// <summary>
    /// 0.05 x pi / 180 rad.
    /// </summary>
    const double Eps = 0.0008726646259971648;          // 0.05 deg: below this the tool axis is treated as +Z
    const double Deg = 180.0 / System.Math.PI;

    public FallbackKinematics() : this(new MachineModel()) { }
    public FallbackKinematics(MachineModel m) { Machine = m; }

    public MachineModel Machine { get; }

    /// <summary>(tip position, tool direction, previous C deg) -> (x, y, z, bDeg, cDeg).
    /// B tilts the head about a pivot of length PivotL, C turns the bed; C is unwrapped to the value closest to cPrev,
    /// and when B is near zero the orientation is undefined and C simply carries over.</summary>
    public (double X, double Y, double Z, double B, double C) Inverse(Vec3 p, Vec3 n, double cPrev)
    {
        double len = n.Length;
        // Normalised here, so callers may pass a direction of any non-zero length.
        double nx = n.X / len, ny = n.Y / len, nz = n.Z / len;
        // Tilt from +Z, in 0..pi rad.
        double br = System.Math.Atan2(System.Math.Sqrt(nx * nx + ny * ny), nz);
        double crad;
        // B is forced to exactly 0, so the branch flip below cannot fire.
        if (br < Eps) { crad = cPrev / Deg; br = 0; }
        else crad = -System.Math.Atan2(ny, nx);

        double cDeg = crad * Deg;
        // Example: cPrev 350 and cDeg -5 give round(355/360) = 1, so C becomes 355.
        cDeg += 360.0 * System.Math.Round((cPrev - cDeg) / 360.0);   // closest unwrap
        // (C ± 180, -B) gives the same tool direction, because cos and sin of C both change sign,
        // as does sin B. The flip leaves C within 90 of cPrev. Example: cPrev 0 and cDeg 170
        // become -10 with B negated.
        if (br != 0 && System.Math.Abs(cDeg - cPrev) > 90)
        {                                                             // symmetric solution is closer
            cDeg += cDeg < cPrev ? 180.0 : -180.0;
            br = -br;
        }
        crad = cDeg / Deg;

        double cc = System.Math.Cos(crad), sc = System.Math.Sin(crad);
        double dx = cc * p.X - sc * p.Y;
        double dy = sc * p.X + cc * p.Y;
        var m = Machine;
        // The pivot terms vanish at B = 0.
        return (m.CX + dx + m.PivotL * System.Math.Sin(br),
                m.HY - m.CY0 - dy,
                p.Z + m.PivotL * (System.Math.Cos(br) - 1),
                br * Deg, cDeg);
    }

    /// <summary>(x, y, z, bDeg, cDeg) -> (tip position, tool direction); inverse of Inverse.</summary>
    public (Vec3 P, Vec3 N) Forward(double x, double y, double z, double bDeg, double cDeg)
    {
        var m = Machine;
        double br = bDeg / Deg, crad = cDeg / Deg;
        // Undoes Inverse step by step; rotating by -C uses the transposed rotation.
        double dx = x - m.CX - m.PivotL * System.Math.Sin(br);
        double dy = m.HY - m.CY0 - y;
        double dz = z - m.PivotL * (System.Math.Cos(br) - 1);
        double cc = System.Math.Cos(crad), sc = System.Math.Sin(crad);
        var p = new Vec3(cc * dx + sc * dy, -sc * dx + cc * dy, dz);
        var nv = new Vec3(cc * System.Math.Sin(br), -sc * System.Math.Sin(br), System.Math.Cos(br));
        return (p, nv);
    }

    /// <summary>Operable X minimum for a given B, from the machine's XMinByB table by linear interpolation.
    /// Below X = XMin(B) the head hits the hollow Z carriage wall.</summary>
    public double XMinForB(double b)
    {
        var t = Machine.XMinByB;
        // The table must be sorted by ascending B. Values outside it clamp to the end entries, and
        // an empty table throws. Reaching a later entry means b > b0, so b1 > b0 and the division
        // is never by zero.
        if (b <= t[0].Item1) return t[0].Item2;
        for (int i = 1; i < t.Count; i++)
            if (b <= t[i].Item1)
            {
                var (b0, x0) = t[i - 1]; var (b1, x1) = t[i];
                return x0 + (x1 - x0) * (b - b0) / (b1 - b0);
            }
        return t[^1].Item2;
    }

    /// <summary>Bool: is the pose allowed (B within the machine's B range, X at most the machine's X maximum,
    /// X at least XMinForB(B), and X &gt;= -133 whenever B &lt; -15 deg). Returns reason.</summary>
    public (bool Ok, string? Reason) PoseAllowed(double x, double b)
    {
        var m = Machine;
        // Checks run in order and the first failure's reason is returned.
        if (b < m.B.Min || b > m.B.Max) return (false, $"B {b:0.0} outside +/-{m.B.Max:0}");
        if (x > m.X.Max) return (false, $"X {x:0.0} above +{m.X.Max:0}");
        double xmin = XMinForB(b);
        if (x < xmin) return (false, $"X {x:0.0} below {xmin:0.0} allowed at B {b:0.0} (head vs Z carriage)");
        if (b < -15 && x < -133) return (false, $"B {b:0.0} with X {x:0.0}: head cable loop hits the Z carriage (needs X >= -133)");
        // Success returns an empty reason, not null.
        return (true, "");
    }

    /// <summary>Linear interpolation of tip position and tool direction between two poses, direction re-normalised.</summary>
    static (Vec3 P, Vec3 N) Lerp((Vec3 P, Vec3 N) a, (Vec3 P, Vec3 N) b, double t)
    {
        var nv = a.N + (b.N - a.N) * t;
        double len = nv.Length;
        // If the interpolated direction has zero length, for example with opposite ends at t =
        // 0.5, the start direction is kept.
        return (Vec3.Lerp(a.P, b.P, t), len > 0 ? nv / len : a.N);
    }

    /// <summary>Resolution: cap both Cartesian (mm) and orientation (deg) deviation between consecutive
    /// commanded machine points. Where the closest-C solve jumps between branches inside a step,
    /// that step is bisected (up to 18 levels deep).</summary>
    public List<(Vec3 P, Vec3 N)> Subdivide((Vec3 P, Vec3 N) a, (Vec3 P, Vec3 N) b, double maxMm, double maxDeg, double cPrev)
        => Split(a, b, maxMm, maxDeg, ref cPrev, 18);

    private List<(Vec3 P, Vec3 N)> Split((Vec3 P, Vec3 N) a, (Vec3 P, Vec3 N) b, double maxMm, double maxDeg, ref double c, int depth)
    {
        double dP = Vec3.Distance(a.P, b.P);
        double dA = System.Math.Acos(System.Math.Clamp(a.N.Dot(b.N), -1, 1)) * Deg;
        // k is the larger of the mm and deg step counts, at least 1. The -1e-9 stops an exact
        // multiple from gaining a step. Example: 10 mm at 2 mm and 7 deg at 5 deg give 5 steps.
        int k = System.Math.Max(1, System.Math.Max((int)System.Math.Ceiling(dP / maxMm - 1e-9),
                                                   (int)System.Math.Ceiling(dA / maxDeg - 1e-9)));
        var pts = new (Vec3 P, Vec3 N)[k + 1];
        for (int j = 0; j <= k; j++) pts[j] = Lerp(a, b, j / (double)k);

        // The start point is excluded; the list holds each step's end and finishes with b.
        var res = new List<(Vec3 P, Vec3 N)>(k);
        // Seeding c at the start pose lets each sample be solved near its predecessor.
        var first = Inverse(pts[0].P, pts[0].N, c);
        double bp = first.B; c = first.C;
        for (int j = 1; j < pts.Length; j++)
        {
            var sm = Inverse(pts[j].P, pts[j].N, c);
            // At depth 0 the sample is accepted regardless, so one step splits into at most 2^18
            // pieces.
            if (depth > 0 && System.Math.Max(System.Math.Abs(sm.B - bp), System.Math.Abs(sm.C - c)) > maxDeg)
            {   // closest-pick crossed a branch inside this step → bisect until the path follows one branch
                var mid = Lerp(pts[j - 1], pts[j], 0.5);
                // The recursion advances c through ref, so the second half continues from the C
                // the first half reached.
                res.AddRange(Split(pts[j - 1], mid, maxMm, maxDeg, ref c, depth - 1));
                res.AddRange(Split(mid, pts[j], maxMm, maxDeg, ref c, depth - 1));
                // c is not reassigned here because the recursion already left it at pts[j].
                bp = Inverse(pts[j].P, pts[j].N, c).B;
            }
            else { res.Add(pts[j]); bp = sm.B; c = sm.C; }
        }
        return res;
    }
}
