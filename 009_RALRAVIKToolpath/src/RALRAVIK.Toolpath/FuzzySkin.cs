using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>Fuzzy skin: the wall resampled at pseudo-random steps of 3/4 to 5/4 of the point distance, each
/// point moved across the wall by up to the skin thickness either way (surface distance, converted to UV).</summary>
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
                outp.Add(p + nrm * ((2 * R() - 1) * s.FuzzyThickness * surface.OffsetScale(p, nrm)));
            }
            t -= len;
        }
        if (!closed) { outp.Insert(0, pts[0]); outp.Add(pts[^1]); }
        return outp.Count >= (closed ? 3 : 2) ? outp : pts;
    }
}
