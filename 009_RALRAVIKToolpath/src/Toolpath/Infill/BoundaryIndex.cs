using RALRAVIK.Toolpath.Geometry;
using RALRAVIK.Contracts;
namespace RALRAVIK.Toolpath.Infill;

// Пръстените на area с кумулативни дължини по тях. Намира позиция по контура и свободното
// разстояние по него до първото изкуствено ребро.
internal sealed class BoundaryIndex
{
    public readonly List<List<Vec2>> Rings = new();
    public readonly List<double[]> Cum = new();
    public bool HasArtificial { get; }
    private readonly SegmentGrid _grid;
    private readonly List<int> _segRing = new(), _segEdge = new(); // сегмент → пръстен/ребро (за Locate)
    public readonly List<bool[]> Art = new(); // изкуствено ли е реброто (per edge)
    public BoundaryIndex(IEnumerable<ExPolygon> area, Func<Vec2, Vec2, bool>? artificial = null)
    {
        var segs = new List<(Vec2, Vec2, int)>();
        // Rings under three points are skipped, so indices here can differ from Geo.Rings order.
        foreach (var sh in area) foreach (var r in Geo.Rings(sh)) if (r.Count >= 3)
        {
            int ring = Rings.Count;
            Rings.Add(r);
            // Closed cumulative lengths: n+1 entries, the last being the ring length.
            Cum.Add(Geo.Cumulative(r, true));
            var a = new bool[r.Count];
            for (int i = 0; i < r.Count; i++)
            {
                segs.Add((r[i], r[(i + 1) % r.Count], ring));
                _segRing.Add(ring);
                _segEdge.Add(i);
                if (artificial is not null && artificial(r[i], r[(i + 1) % r.Count]))
                {
                    a[i] = true;
                    HasArtificial = true;
                }
            }
            Art.Add(a);
        }
        _grid = new SegmentGrid(segs, 0d);
    }

    private int EdgeAt(int ring, double s) // binary search
    {
        var c = Cum[ring];
        int n = Rings[ring].Count;
        double L = c[n];
        // Wrapped into [0, L), so negative and over-length positions work.
        s %= L; if (s < 0) s += L;
        int lo = 0, hi = n - 1; // results in edge index lo [0, n-1]: cum[lo] <= s
        // The upper mid keeps the loop advancing when lo = mid. E.g. c = [0,2,5,9] and s = 5 give
        // edge 2.
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (c[mid] <= s) lo = mid; else hi = mid - 1; }
        return lo;
    }

    // Свободна дължина по пръстена от s (напред или назад) до първото изкуствено ребро, най-много max.
    public double Free(int ring, double s, bool forward, double max)
    {
        if (!HasArtificial) return max;
        var art = Art[ring];
        var c = Cum[ring];
        int n = Rings[ring].Count;
        double L = c[n];
        s %= L; if (s < 0) s += L;
        int e = EdgeAt(ring, s);
        // A position on an artificial edge has no free length.
        if (art[e]) return 0;
        double d = forward ? c[e + 1] - s : s - c[e]; // до края (началото) на текущото ребро
        // At most one full lap; a ring with no artificial edge returns max.
        for (int k = 1; k <= n && d < max; k++)
        {
            int e2 = forward ? (e + k) % n : ((e - k) % n + n) % n;
            if (art[e2]) return Math.Min(d, max);
            d += c[e2 + 1] - c[e2];
        }
        return max;
    }

    /// <summary>
    /// A zero-length span (s0 == s1) always counts as clear.
    /// </summary>
    public bool Clear(int ring, double s0, double s1) // участъкът от s0 до s1 (напред) е без изкуствено ребро
        => !HasArtificial || Free(ring, s0, true, Forward(ring, s0, s1)) >= Forward(ring, s0, s1) - 1e-9;

    public double Length(int ring) => Cum[ring][Rings[ring].Count];

    // Най-близката точка по контура в рамките на tol: пръстен и дължина от началото му.
    public bool Locate(Vec2 p, double tol, out int ring, out double s)
    {
        ring = -1;
        s = 0;
        double dist = _grid.Nearest(p, tol, out int seg, out double t);
        // With nothing within tol, ring stays -1 and s stays 0.
        if (seg < 0 || dist > tol) return false;
        ring = _segRing[seg];
        int edge = _segEdge[seg];
        var r = Rings[ring];
        s = Cum[ring][edge] + t * Geo.Dist(r[edge], r[(edge + 1) % r.Count]);
        return true;
    }

    // Дължина по пръстена от s0 до s1 в посока напред.
    public double Forward(int ring, double s0, double s1)
    {
        double L = Length(ring);
        // E.g. L = 10, s0 = 8, s1 = 2: -6 % 10 is -6, which gives 4.
        double d = (s1 - s0) % L;
        if (d < 0) d += L;
        return d;
    }

    public List<Vec2> Arc(int ring, double s0, double s1) => Geo.Arc(Rings[ring], Cum[ring], s0, s1);

    public Vec2 PointAt(int ring, double s) => Geo.PointAt(Rings[ring], Cum[ring], s);

    public SegmentGrid Grid => _grid;
}
