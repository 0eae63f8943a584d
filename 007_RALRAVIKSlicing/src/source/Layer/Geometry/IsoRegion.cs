using System.Runtime.CompilerServices;

using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Slicing.Geometry;

public static class IsoRegion
{
    /// The region of the box where f lies below threshold, by marching triangles over a grid of the given cell;
    /// a ring of nodes outside the box closes every contour along the box edge.
    public static List<ExPolygon> Below(Func<double, double, double> f, Box2 box, double cell, double threshold)
    {
        // At least one cell per axis, even for a zero-width box.
        int nx = Math.Max(1, (int)Math.Ceiling(box.Width / cell)), ny = Math.Max(1, (int)Math.Ceiling(box.Height / cell));
        // nx+1 nodes span the box, and one padding node sits on each side.
        int px = nx + 3, py = ny + 3;
        double[] xs = new double[px], ys = new double[py], v = new double[px * py];
        for (int i = 0; i < px; i++) xs[i] = i == 0 ? box.Min.X - cell : i == px - 1 ? box.Max.X + cell : box.Min.X + box.Width * (i - 1) / nx;
        for (int j = 0; j < py; j++) ys[j] = j == 0 ? box.Min.Y - cell : j == py - 1 ? box.Max.Y + cell : box.Min.Y + box.Height * (j - 1) / ny;
        // Padding nodes get a value far above the threshold, so they are never below it and every
        // contour closes inside. Clamping keeps infinite samples finite for interpolation.
        double high = Math.Abs(threshold) + 1e12;
        Parallel.For(0, py, j =>
        {
            for (int i = 0; i < px; i++)
                v[j * px + i] = i == 0 || j == 0 || i == px - 1 || j == py - 1 ? high : Math.Clamp(f(xs[i], ys[j]), -high, high);
        });
        var seg = new SegmentBuffer();
        Span<int> t = stackalloc int[3];
        for (int j = 0; j < py - 1; j++)
            for (int i = 0; i < px - 1; i++)
            {
                // Each quad is split along the a–c diagonal; both triangles share that edge, so
                // their crossing points coincide.
                int a = j * px + i, b = a + 1, c = a + px + 1, d = a + px;
                t[0] = a; t[1] = b; t[2] = c; Tri(t, v, xs, ys, px, threshold, seg);
                t[0] = a; t[1] = c; t[2] = d; Tri(t, v, xs, ys, px, threshold, seg);
            }
        var loops = LoopChainer.Chain(seg, 0, 0, out _);
        return PolyOps.Union(loops.Where(l => l.Points.Count >= 3).Select(l => new Polygon2(l.Points)));
    }

    /// Adds the threshold crossing segment of one triangle, oriented by which side holds the lone vertex;
    /// endpoints are keyed by grid edge and interpolated along that edge.
    private static void Tri(ReadOnlySpan<int> t, double[] v, double[] xs, double[] ys, int px, double thr, SegmentBuffer seg)
    {
        int below = 0, alone = -1;
        for (int k = 0; k < 3; k++) if (v[t[k]] < thr) below++;
        // A node exactly at the threshold counts as not below it.
        if (below == 0 || below == 3) return;
        bool loneBelow = below == 1;
        for (int k = 0; k < 3; k++) if ((v[t[k]] < thr) == loneBelow) { alone = k; break; }
        int d = t[alone], e = t[(alone + 1) % 3], f = t[(alone + 2) % 3];
        // Swapping the endpoints when the lone vertex is above keeps the below side on the same
        // hand of every segment.
        if (loneBelow) seg.Add(Key(d, e), Key(f, d), Pt(d, e, v, xs, ys, px, thr), Pt(f, d, v, xs, ys, px, thr));
        else seg.Add(Key(f, d), Key(d, e), Pt(f, d, v, xs, ys, px, thr), Pt(d, e, v, xs, ys, px, thr));
    }
    /// <summary>
    /// The key is order-independent, so neighbouring triangles key a shared edge identically; node
    /// indices must fit in 32 bits.
    /// </summary>
    private static long Key(int a, int b)
    {
        return (a < b) ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }
    private static Vec2 Pt(int a, int b, double[] v, double[] xs, double[] ys, int px, double thr)
    {
        // Sorting the nodes makes both triangles compute a bit-identical point. One node is below
        // and one is not, so the denominator is nonzero and s is in (0,1].
        if (a > b) (a, b) = (b, a);
        double s = (thr - v[a]) / (v[b] - v[a]);
        double x0 = xs[a % px], y0 = ys[a / px], x1 = xs[b % px], y1 = ys[b / px];
        return new(x0 + (x1 - x0) * s, y0 + (y1 - y0) * s);
    }
}
