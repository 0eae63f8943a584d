using System.Runtime.CompilerServices;

using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Compute;

namespace RALRAVIK.Slicing.Geometry;

public static class IsoRegion
{
    /// Adds the threshold crossing segment of one triangle, oriented by which side holds the lone vertex;
    /// endpoints are keyed by grid edge and interpolated along that edge.
    private static void Tri(ReadOnlySpan<int> t, double[] v, double[] xs, double[] ys, int px, double thr, SegmentBuffer seg)
    {
        int below = 0, alone = -1;
        for (int k = 0; k < 3; k++) if (v[t[k]] < thr) below++;
        if (below == 0 || below == 3) return;
        bool canUp = below == 1;
        for (int k = 0; k < 3; k++) if ((v[t[k]] < thr) == canUp) { alone = k; break; }
        int d = t[alone], e = t[(alone + 1) % 3], f = t[(alone + 2) % 3];
        if (canUp) seg.Add(Key(d, e), Key(f, d), Pt(d, e, v, xs, ys, px, thr), Pt(f, d, v, xs, ys, px, thr));
        else seg.Add(Key(f, d), Key(d, e), Pt(f, d, v, xs, ys, px, thr), Pt(d, e, v, xs, ys, px, thr));
    }
    private static long Key(int a, int b)
    {
        return (a < b) ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }
    private static Vec2 Pt(int a, int b, double[] v, double[] xs, double[] ys, int px, double thr)
    {
        if (a > b) (a, b) = (b, a);
        double s = (thr - v[a]) / (v[b] - v[a]);
        double x0 = xs[a % px], y0 = ys[a / px], x1 = xs[b % px], y1 = ys[b / px];
        return new(x0 + (x1 - x0) * s, y0 + (y1 - y0) * s);
    }
}
