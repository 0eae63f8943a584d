using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>Uniform-grid index of 2-D segments, each with a ring id. Segments keep their input order:
/// the segment index Nearest returns is the position in the input. Inside is the even-odd test over all
/// segments (meaningful when they form closed rings).</summary>
internal sealed class SegmentGrid
{
    private readonly List<(Vec2 A, Vec2 B, int Ring)> _segs;
    private readonly List<int>?[] _cells;
    private readonly double _x0, _y0, _cell;
    private readonly int _nx, _ny;

    public SegmentGrid(IEnumerable<(Vec2 A, Vec2 B, int Ring)> segs, double cell = 0)
    {
        _segs = segs.ToList();
        var b = Box2.Empty; double len = 0;
        foreach (var s in _segs) { b = b.Include(s.A).Include(s.B); len += Geo.Dist(s.A, s.B); }
        if (_segs.Count == 0) { _cells = Array.Empty<List<int>?>(); _cell = 1; return; }
        double w = Math.Max(b.Width, 1e-6), h = Math.Max(b.Height, 1e-6);
        if (cell <= 0) cell = Math.Max(len / _segs.Count, Math.Sqrt(w * h / _segs.Count));
        _cell = Math.Max(Math.Max(cell, Math.Sqrt(w * h / (4.0 * _segs.Count + 16))), 1e-6);   // at most ~4 cells per segment
        _x0 = b.MinX; _y0 = b.MinY;
        _nx = (int)(w / _cell) + 1; _ny = (int)(h / _cell) + 1;
        _cells = new List<int>?[_nx * _ny];
        double e = 1e-9 * (1 + _cell);
        for (int i = 0; i < _segs.Count; i++)
        {
            var (a, q, _) = _segs[i];
            int cx0 = Cx(Math.Min(a.X, q.X) - e), cx1 = Cx(Math.Max(a.X, q.X) + e), cy0 = Cy(Math.Min(a.Y, q.Y) - e), cy1 = Cy(Math.Max(a.Y, q.Y) + e);
            for (int y = cy0; y <= cy1; y++)
                for (int x = cx0; x <= cx1; x++)
                    if (Hits(a, q, _x0 + x * _cell - e, _y0 + y * _cell - e, _x0 + (x + 1) * _cell + e, _y0 + (y + 1) * _cell + e))
                        (_cells[y * _nx + x] ??= new List<int>()).Add(i);
        }
    }

    /// <summary>Whether segment a-b meets the box (Liang-Barsky clip).</summary>
    private static bool Hits(Vec2 a, Vec2 b, double minX, double minY, double maxX, double maxY)
    {
        double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        bool Clip(double p, double q)
        {
            if (Math.Abs(p) < 1e-300) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        return Clip(-dx, a.X - minX) && Clip(dx, maxX - a.X) && Clip(-dy, a.Y - minY) && Clip(dy, maxY - a.Y);
    }

    /// <summary>A grid over the rings of the areas; ring ids count the rings in order.</summary>
    public static SegmentGrid FromExPolygons(IEnumerable<ExPolygon> areas, double cell = 0) =>
        FromRings(areas.SelectMany(Geo.Rings), cell);

    public static SegmentGrid FromRings(IEnumerable<IReadOnlyList<Vec2>> rings, double cell = 0)
    {
        var segs = new List<(Vec2, Vec2, int)>();
        int k = 0;
        foreach (var r in rings)
        {
            for (int i = 0; i < r.Count; i++) segs.Add((r[i], r[(i + 1) % r.Count], k));
            k++;
        }
        return new SegmentGrid(segs, cell);
    }

    private int Cx(double x) => Math.Clamp((int)Math.Floor((x - _x0) / _cell), 0, _nx - 1);
    private int Cy(double y) => Math.Clamp((int)Math.Floor((y - _y0) / _cell), 0, _ny - 1);

    /// <summary>The ring id of a segment.</summary>
    public int Ring(int seg) => _segs[seg].Ring;

    /// <summary>Distance to the nearest segment within maxDist (+inf when none), its index (-1 when none)
    /// and the parameter of the nearest point along it.</summary>
    public double Nearest(Vec2 p, double maxDist, out int seg, out double t)
    {
        seg = -1; t = 0;
        if (_segs.Count == 0) return double.PositiveInfinity;
        double best2 = maxDist * maxDist, bt = 0; int bs = -1;
        long px = (long)Math.Floor((p.X - _x0) / _cell), py = (long)Math.Floor((p.Y - _y0) / _cell);
        long first = Math.Max(Math.Max(0, Math.Max(-px, px - (_nx - 1))), Math.Max(-py, py - (_ny - 1)));
        long last = Math.Max(Math.Max(Math.Abs(px), Math.Abs(_nx - 1 - px)), Math.Max(Math.Abs(py), Math.Abs(_ny - 1 - py)));
        void Visit(long x, long y)
        {
            if (x < 0 || y < 0 || x >= _nx || y >= _ny) return;
            var list = _cells[y * _nx + x];
            if (list is null) return;
            foreach (int i in list)
            {
                double d2 = Geo.PointSegDist2(p, _segs[i].A, _segs[i].B, out double ti);
                if (d2 <= best2 && (bs < 0 || d2 < best2 || i < bs)) { best2 = d2; bs = i; bt = ti; }
            }
        }
        for (long r = first; r <= last; r++)
        {
            double reach = (r - 1) * _cell;               // no cell of ring r is nearer than this
            if (reach > 0 && reach * reach > best2) break;
            if (r == 0) { Visit(px, py); continue; }
            for (long x = px - r; x <= px + r; x++) { Visit(x, py - r); Visit(x, py + r); }
            for (long y = py - r + 1; y <= py + r - 1; y++) { Visit(px - r, y); Visit(px + r, y); }
        }
        seg = bs; t = bt;
        return bs < 0 ? double.PositiveInfinity : Math.Sqrt(best2);
    }

    /// <summary>The nearest point on any segment within maxDist, or null.</summary>
    public Vec2? NearestPoint(Vec2 p, double maxDist)
    {
        if (Nearest(p, maxDist, out int s, out double t) > maxDist || s < 0) return null;
        return Geo.Lerp(_segs[s].A, _segs[s].B, t);
    }

    /// <summary>Even-odd inside test: crossings of a ray towards +X.</summary>
    public bool Inside(Vec2 p)
    {
        if (_segs.Count == 0) return false;
        int cy = (int)Math.Floor((p.Y - _y0) / _cell);
        if (cy < 0 || cy >= _ny) return false;
        bool inside = false;
        for (int x = Math.Max(0, (int)Math.Floor((p.X - _x0) / _cell)); x < _nx; x++)
        {
            var list = _cells[cy * _nx + x];
            if (list is null) continue;
            foreach (int i in list)
            {
                var (a, b, _) = _segs[i];
                if ((a.Y > p.Y) == (b.Y > p.Y)) continue;
                double cx = a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                if (cx > p.X && Cx(cx) == x) inside = !inside;   // each crossing counted in its own cell only
            }
        }
        return inside;
    }

    /// <summary>Whether the segment a-b crosses or touches any indexed segment.</summary>
    public bool Intersects(Vec2 a, Vec2 b)
    {
        if (_segs.Count == 0) return false;
        int cx0 = Cx(Math.Min(a.X, b.X)), cx1 = Cx(Math.Max(a.X, b.X)), cy0 = Cy(Math.Min(a.Y, b.Y)), cy1 = Cy(Math.Max(a.Y, b.Y));
        for (int y = cy0; y <= cy1; y++)
            for (int x = cx0; x <= cx1; x++)
            {
                var list = _cells[y * _nx + x];
                if (list is null) continue;
                foreach (int i in list)
                    if (Geo.SegSeg(a, b, _segs[i].A, _segs[i].B, out _, out _)) return true;
            }
        return false;
    }
}
