using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>Fuzzy skin: the wall resampled at pseudo-random steps of 3/4 to 5/4 of the point distance, each
/// point moved across the wall by up to the skin thickness either way (surface distance, converted to UV): by a
/// random amount (classic) or by coherent noise of the point's 3D position (the other noise types).</summary>
internal static class FuzzySkin
{
    public static List<Vec2> Apply(List<Vec2> pts, bool closed, ToolpathSettings s, ILayerSurface surface, long seed)
    {
        int n = pts.Count;
        if (n < 2 || s.FuzzyPointDist <= 0 || s.FuzzyThickness <= 0) return pts;
        double minD = 0.75 * s.FuzzyPointDist, range = 0.5 * s.FuzzyPointDist;
        long k = 0;
        double R() => Geo.Hash01(seed, k++);
        var outp = new List<Vec2>();
        double t = R() * minD / 2;
        for (int i = 0, segs = closed ? n : n - 1; i < segs; i++)
        {
            Vec2 a = pts[i], d = pts[(i + 1) % n] - a;
            double len = d.Length;
            if (len < 1e-9) continue;
            var nrm = d.Perp / len;
            for (; t < len; t += minD + R() * range)
            {
                var p = a + d * (t / len);
                double r = s.FuzzyNoise == FuzzyNoise.Classic ? 2 * R() - 1 : Noise(s, surface.To3D(p));
                outp.Add(p + nrm * (r * s.FuzzyThickness * surface.OffsetScale(p, nrm)));
            }
            t -= len;
        }
        if (!closed) { outp.Insert(0, pts[0]); outp.Add(pts[^1]); }
        return outp.Count >= (closed ? 3 : 2) ? outp : pts;
    }

    /// <summary>Coherent noise at q, clamped to [-1, 1]: voronoi cells of size <c>fuzzy_skin_scale</c>, or octaves of Perlin
    /// noise (as billows or ridges) from that feature size, each next at twice the frequency and persistence times the amplitude.</summary>
    static double Noise(ToolpathSettings s, Vec3 q)
    {
        if (s.FuzzyNoise == FuzzyNoise.Voronoi) return Cell(q / s.FuzzyScale);
        double sum = 0, amp = 1, f = 1 / s.FuzzyScale, w = 1;
        for (int o = 0; o < s.FuzzyOctaves; o++, amp *= s.FuzzyPersistence, f *= 2)
        {
            double v = Gradient(q * f, o);
            if (s.FuzzyNoise == FuzzyNoise.Billow) v = 2 * Math.Abs(v) - 1;
            else if (s.FuzzyNoise == FuzzyNoise.RidgedMulti)
            {
                v = (1 - Math.Abs(v)) * (1 - Math.Abs(v)) * w; // ridges where the noise crosses zero, weighted by the octave below
                w = Math.Clamp(2 * v, 0, 1);
            }
            sum += amp * v;
        }
        return Math.Clamp(s.FuzzyNoise switch { FuzzyNoise.Billow => sum + 0.5, FuzzyNoise.RidgedMulti => 1.25 * sum - 1, _ => sum }, -1, 1);
    }

    /// <summary>Hash in [0,1) of lattice cell (x, y, z), octave o, channel k.</summary>
    static double H(double x, double y, double z, int o, int k)
        => Geo.Hash01((long)(Geo.Hash01((long)x, (long)y, (long)z) * (1L << 53)), o, k);

    /// <summary>Perlin gradient noise: one of the cube-edge gradients at each lattice corner, blended with the quintic fade.</summary>
    static double Gradient(Vec3 q, int o)
    {
        double x = Math.Floor(q.X), y = Math.Floor(q.Y), z = Math.Floor(q.Z), sum = 0;
        static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
        for (int c = 0; c < 8; c++)
        {
            double cx = x + (c & 1), cy = y + (c >> 1 & 1), cz = z + (c >> 2);
            var d = q - new Vec3(cx, cy, cz);
            int h = (int)(H(cx, cy, cz, o, 0) * 16);
            double u = h < 8 ? d.X : d.Y, v = h < 4 ? d.Y : h is 12 or 14 ? d.X : d.Z;
            double g = ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
            sum += g * Fade(1 - Math.Abs(d.X)) * Fade(1 - Math.Abs(d.Y)) * Fade(1 - Math.Abs(d.Z));
        }
        return sum;
    }

    /// <summary>Voronoi (cell) noise: the value in [-1, 1] of the cell whose jittered feature point is nearest.</summary>
    static double Cell(Vec3 q)
    {
        double x = Math.Floor(q.X), y = Math.Floor(q.Y), z = Math.Floor(q.Z), best = double.MaxValue, v = 0;
        for (int c = 0; c < 27; c++)
        {
            double cx = x + c % 3 - 1, cy = y + c / 3 % 3 - 1, cz = z + c / 9 - 1;
            double d = (new Vec3(cx + H(cx, cy, cz, 0, 0), cy + H(cx, cy, cz, 0, 1), cz + H(cx, cy, cz, 0, 2)) - q).Length;
            if (d < best) { best = d; v = 2 * H(cx, cy, cz, 0, 3) - 1; }
        }
        return v;
    }
}
