using RALRAVIK.Toolpath.Geometry;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
namespace RALRAVIK.Toolpath;

// Visibility graph в областта. Възли: reflex ъглите на контура, отместени малко към свободното
// пространство. Маршрутът между две точки се търси с A* по видимите ребра. null, ако няма път.
internal sealed class VisibilityRouter
{
    public List<ExPolygon> Area { get; }
    private readonly SegmentGrid _grid;
    private readonly bool _freeInside;
    private readonly List<Vec2> _nodes = new();
    private readonly Dictionary<long, bool> _vis = new();
    public int MaxNodes = 600;
    public VisibilityRouter(List<ExPolygon> area, bool freeInside, double simplify = 0.05)
    {
        // Simplification runs first, so the grid, the reflex test and the node offsets all work on
        // the same reduced rings.
        Area = PolyOps.Simplify(area, simplify);
        _freeInside = freeInside;
        _grid = SegmentGrid.FromExPolygons(Area, 0d);
        foreach (var sh in Area) foreach (var r in Geo.Rings(sh))
            for (int n = r.Count, i = 0; i < n; i++)
            {
                var prev = r[(i + n - 1) % n];
                var v = r[i];
                var next = r[(i + 1) % n];
                double cross = Geo.Cross(prev, v, next);
                // Само ъглите, които стърчат в свободното пространство; знакът зависи от това дали то е вътре или вън.
                if (freeInside ? !(cross < -1e-9) : !(cross > 1e-9))
                    continue;
                var e1 = (v - prev).Normalized();
                var e2 = (next - v).Normalized();
                var bis = new Vec2(-e1.Y, e1.X) + new Vec2(-e2.Y, e2.X);
                // At a spike where the ring doubles back, the two edge normals cancel and there is
                // no bisector direction.
                if (bis.Length < 1e-9) continue;
                var outward = bis.Normalized() * (freeInside ? 1.0 : -1.0);
                var g = v + outward * 0.05; // кандидатите сочат свободното пространство
                if (Free(g)) _nodes.Add(g);
            }
    }
    public bool Free(Vec2 p) => _grid.Inside(p) == _freeInside;
    /// <summary>
    /// With no edge crossing, the whole segment lies on one side, so a single midpoint test decides
    /// which.
    /// </summary>
    public bool Visible(Vec2 a, Vec2 b) => !_grid.Intersects(a, b) && Free((a + b) * 0.5);

    // Премества точка извън свободното пространство малко отвъд най-близката страна.
    public Vec2 Settle(Vec2 p)
    {
        if (Free(p)) return p;
        var cp = _grid.NearestPoint(p, 1e6);
        if (cp is null) return p;
        var dir = cp.Value - p;
        // p lies on a side; try eight directions at 0.06, just past the 0.05 node offset.
        if (dir.Length < 1e-9)
        {
            for (int i = 0; i < 8; i++)
            {
                var c = cp.Value + new Vec2(Math.Cos(i * Math.PI / 4), Math.Sin(i * Math.PI / 4)) * 0.06;
                if (Free(c)) return c;
            }
            return p;
        }
        var g = cp.Value + dir.Normalized() * 0.05;
        return Free(g) ? g : p;
    }

    // null = няма видим път (или твърде много възли); директна видимост → само двете точки.
    public List<Vec2>? Route(Vec2 a, Vec2 b)
    {
        if (Visible(a, b)) return new() { a, b };
        int n = _nodes.Count;
        // Indices 0..n-1 are corner nodes, n is a and n+1 is b.
        Vec2 P(int i) => i < n ? _nodes[i] : (i == n ? a : b);
        // MaxNodes bounds the quadratic number of visibility checks per search.
        if (n == 0 || n > MaxNodes) return null;
        var dist = new double[n + 2]; Array.Fill(dist, double.MaxValue);
        var prev = new int[n + 2]; Array.Fill(prev, -1);
        var done = new bool[n + 2];
        var pq = new PriorityQueue<int, double>();
        dist[n] = 0; pq.Enqueue(n, Geo.Dist(a, b));
        while (pq.Count > 0)
        {
            int u = pq.Dequeue();
            // Stale queue entries are skipped instead of having their priority lowered in place.
            if (done[u]) continue;
            done[u] = true;
            if (u == n + 1) break;
            var pu = P(u);
            for (int v = 0; v < n + 2; v++)
            {
                if (v == n || done[v] || v == u) continue;
                var pv = P(v);
                double d = dist[u] + Geo.Dist(pu, pv);
                // The cheap distance test runs before the grid query, so visibility is tested only
                // on edges that would improve a distance.
                if (d >= dist[v] || !VisibleCached(u, v, pu, pv, n)) continue;
                dist[v] = d; prev[v] = u;
                pq.Enqueue(v, d + Geo.Dist(pv, b));
            }
        }
        if (prev[n + 1] < 0) return null;
        var path = new List<Vec2>();
        for (int i = n + 1; i >= 0; i = prev[i]) { path.Add(P(i)); if (i == n) break; }
        path.Reverse();
        return path; // [0]=a .. [last]=b
    }

    private bool VisibleCached(int u, int v, Vec2 pu, Vec2 pv, int n)
    {
        // Indices n and n+1 name different points on each call, so cached results for them would
        // be stale.
        if (u >= n || v >= n) return Visible(pu, pv); // {a,b} се ползват един път — без кеш
        // The smaller index goes in the high 32 bits, so (u,v) and (v,u) share one entry.
        long k = u < v ? ((long)u << 32) | (uint)v : ((long)v << 32) | (uint)u;
        if (_vis.TryGetValue(k, out bool r)) return r;
        r = Visible(pu, pv);
        _vis[k] = r;
        return r;
    }
}
