/*
 * Generates infill toolpaths for 2D regions as straight lines, a grid, a honeycomb, a gyroid slice
 * or concentric loops. The line generators share one scheme. They rotate the regions by minus the
 * fill angle, build pattern lines over the rotated bounding box, and clip them with
 * PolyOps.ClipLines. They then rotate the pieces back and drop any with fewer than two points.
 * Emit picks a generator by FillPattern, joins nearby pieces through Order, and wraps each result
 * with Path as an ExtrusionPath at height z.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

internal static class Fill
{
    public static List<List<Vec2>> Lines(List<ExPolygon> areas, double angleDeg, double pitch, double phase = 0)
    {
        // A zero pitch would never advance y in the loop below, so a non-positive pitch returns an
        // empty list.
        if (areas.Count == 0 || pitch <= 0) return new();
        double a = angleDeg * Math.PI / 180.0;
        var rot = Geo2.Rotate(areas, -a);
        var (min, max) = Geo2.Bounds(rot);
        var lines = new List<List<Vec2>>();
        // The first y is the smallest value of the form k*pitch + phase that is not below min.Y,
        // so calls with the same pitch and phase share one grid. Example: min.Y = 3.2, pitch 2,
        // phase 0.5 gives ceil(1.35) = 2, so y starts at 4.5, then 6.5.
        for (double y = Math.Ceiling((min.Y - phase) / pitch) * pitch + phase; y <= max.Y; y += pitch)
            lines.Add(new List<Vec2> { new(min.X - 1, y), new(max.X + 1, y) });
        return PolyOps.ClipLines(lines, rot)
                       .Select(l => l.Select(v => Geo2.Rot(v, a)).ToList())
                       .Where(l => l.Count >= 2).ToList();
    }

    public static List<List<Vec2>> Honeycomb(List<ExPolygon> areas, double angleDeg, double pitch)
    {
        if (areas.Count == 0) return new();
        double a = angleDeg * Math.PI / 180.0;
        // dy is the length of a vertical edge and dx is the column width; pitch 1 gives dy ≈ 1.155
        // and dx = 2.
        double dy = pitch / Math.Sqrt(3) * 2, dx = dy * Math.Sqrt(3);
        var rot = Geo2.Rotate(areas, -a);
        var (min, max) = Geo2.Bounds(rot);
        var lines = new List<List<Vec2>>();
        // Both origins snap to the pattern period and step back one period, so the zigzags start
        // outside the box; the vertical period is 3*dy.
        double x0v = Math.Floor(min.X / dx) * dx - dx, y0v = Math.Floor(min.Y / (3 * dy)) * 3 * dy - 3 * dy;
        for (double x = x0v; x <= max.X + dx; x += dx)
        {
            double xm = x + dx / 2, x1 = x + dx;
            var col = new List<Vec2>();
            for (double y = y0v; y <= max.Y + 3 * dy; y += 3 * dy)
            {
                // Each period adds four points: a vertical edge at x from y to y+dy, a slant to
                // the midline xm, and a vertical edge there up to y+2.5dy. The next period's point
                // at y+3dy slants back to x.
                col.Add(new(x, y));
                col.Add(new(x, y + dy));
                col.Add(new(xm, y + 1.5 * dy));
                col.Add(new(xm, y + 2.5 * dy));
                // These separate segments join the midline vertices to the column at x1 and close
                // the hexagons shared with the next column.
                lines.Add(new List<Vec2> { new(x1, y + dy), new(xm, y + 1.5 * dy) });
                lines.Add(new List<Vec2> { new(xm, y + 2.5 * dy), new(x1, y + 3 * dy) });
            }
            lines.Add(col);
        }
        return PolyOps.ClipLines(lines, rot)
                       .Select(l => l.Select(v => Geo2.Rot(v, a)).ToList())
                       .Where(l => l.Count >= 2).ToList();
    }

    public static List<List<Vec2>> Gyroid(List<ExPolygon> areas, double angleDeg, double pitch, double z)
    {
        if (areas.Count == 0 || pitch <= 0) return new();
        double a = angleDeg * Math.PI / 180.0;
        // The period P is 2.43*pitch and the grid cell is P/12, so the field is sampled twelve
        // times per period on each axis.
        double P = 2.43 * pitch; double k = 2 * Math.PI / P; double cell = P / 12.0;
        var rot = Geo2.Rotate(areas, -a);
        var (min, max) = Geo2.Bounds(rot);
        double x0 = Math.Floor(min.X / cell) * cell - cell, y0 = Math.Floor(min.Y / cell) * cell - cell;
        int nx = (int)Math.Ceiling((max.X - x0) / cell) + 2, ny = (int)Math.Ceiling((max.Y - y0) / cell) + 2;
        // z enters only through these two values, so each layer cuts the zero surface of sin x cos
        // y + sin y cos z + sin z cos x at its own height.
        double sz = Math.Sin(k * z), cz = Math.Cos(k * z);
        var v = new double[nx + 1, ny + 1];
        for (int i = 0; i <= nx; i++)
            for (int j = 0; j <= ny; j++)
            {
                double x = x0 + i * cell, y = y0 + j * cell;
                v[i, j] = Math.Sin(k * x) * Math.Cos(k * y) + Math.Sin(k * y) * cz + sz * Math.Cos(k * x);
                // An exact zero would count as non-positive in the sign tests, so it becomes a
                // tiny positive value.
                if (v[i, j] == 0) v[i, j] = 1e-12;
            }
        // segments per cell ; encode edges as (horizontal, i, j) / (vertical, i, j)
        Vec2 Interp((int h, int i, int j) e)
        {
            (int h, int i, int j) = e;
            // h = 0 is the edge from (i,j) to (i+1,j), and h = 1 is the edge from (i,j) to
            // (i,j+1).
            int i2 = h == 0 ? i + 1 : i, j2 = h == 0 ? j : j + 1;
            // Edges are only built where the signs differ, so t lies between 0 and 1. Example:
            // values 0.3 and -0.1 give t = 0.75.
            double t = v[i, j] / (v[i, j] - v[i2, j2]);
            return new(x0 + (i + (i2 - i) * t) * cell, y0 + (j + (j2 - j) * t) * cell);
        }
        var segs = new List<((int h, int i, int j) e1, (int h, int i, int j) e2)>();
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                // Crossings are added in the order bottom, right, top, left, so with four
                // crossings edges[0..3] follow that order.
                bool p00 = v[i, j] > 0, p10 = v[i + 1, j] > 0, p11 = v[i + 1, j + 1] > 0, p01 = v[i, j + 1] > 0;
                var edges = new List<(int, int, int)>(4);
                if (p00 != p10) edges.Add((0, i, j));
                if (p10 != p11) edges.Add((1, i + 1, j));
                if (p11 != p01) edges.Add((0, i, j + 1));
                if (p01 != p00) edges.Add((1, i, j));
                if (edges.Count == 2) segs.Add((edges[0], edges[1]));
                else if (edges.Count == 4)
                {
                    // ambiguous: center sign decides
                    double vc = Math.Sin(k * (x0 + (i + .5) * cell)) * Math.Cos(k * (y0 + (j + .5) * cell))
                              + Math.Sin(k * (y0 + (j + .5) * cell)) * cz + sz * Math.Cos(k * (x0 + (i + .5) * cell));
                    // If the centre has p00's sign, the p00 and p11 corners connect, and the
                    // segments cut off the p10 corner (bottom-right) and the p01 corner
                    // (top-left). Otherwise they cut off p00 (bottom-left) and p11 (right-top).
                    if ((vc > 0) == p00)
                    { segs.Add((edges[0], edges[1])); segs.Add((edges[2], edges[3])); }
                    else
                    { segs.Add((edges[0], edges[3])); segs.Add((edges[1], edges[2])); }
                }
            }
        // chain segments
        var adj = new Dictionary<(int, int, int), List<int>>();
        // Each crossing edge lies in at most two cells and each cell lists it once, so every key
        // gets one or two segment indices.
        for (int s = 0; s < segs.Count; s++)
            foreach (var e in new[] { segs[s].e1, segs[s].e2 })
            {
                if (!adj.TryGetValue(e, out var l)) adj[e] = l = new List<int>(2);
                l.Add(s);
            }
        var used = new bool[segs.Count];
        var lines = new List<List<Vec2>>();
        // Chains grow greedily from the last end, then from the first. On a closed contour the
        // walk returns to the starting edge, so the polyline ends where it began.
        for (int s = 0; s < segs.Count; s++)
        {
            if (used[s]) continue;
            used[s] = true;
            var chain = new LinkedList<(int, int, int)>();
            chain.AddLast(segs[s].e1); chain.AddLast(segs[s].e2);
            // extend both ends
            for (int end = 0; end < 2; end++)
            {
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    var e = end == 0 ? chain.Last!.Value : chain.First!.Value;
                    foreach (int s2 in adj[e])
                    {
                        if (used[s2]) continue;
                        used[s2] = true;
                        // The endpoint of s2 that is not e becomes the new chain end.
                        var ne = segs[s2].e1.Equals(e) ? segs[s2].e2 : segs[s2].e1;
                        if (end == 0) chain.AddLast(ne); else chain.AddFirst(ne);
                        grown = true; break;
                    }
                }
            }
            if (chain.Count >= 2) lines.Add(chain.Select(Interp).ToList());
        }
        return PolyOps.ClipLines(lines, rot)
                       .Select(l => l.Select(p => Geo2.Rot(p, a)).ToList())
                       .Where(l => l.Count >= 2).ToList();
    }

    /// <summary>
    /// Loops come out outermost first: one offset of -inset0, then offsets of -pitch until nothing
    /// is left or maxLoops rounds have run. Each round adds every contour and hole.
    /// </summary>
    public static List<Polygon2> Concentric(List<ExPolygon> areas, double inset0, double pitch, int maxLoops = int.MaxValue)
    {
        var loops = new List<Polygon2>();
        var cur = Geo2.Grow(areas, -inset0, JoinStyle.Miter);
        for (int i = 0; i < maxLoops && cur.Count > 0; i++)
        {
            foreach (var e in cur) { loops.Add(e.Contour); loops.AddRange(e.Holes); }
            cur = Geo2.Grow(cur, -pitch, JoinStyle.Miter);
        }
        return loops;
    }

    /// <summary>
    /// Greedy nearest neighbour in O(n²), starting from lines[0]. A jump joins two lines only if it
    /// is at most maxJoin long and its midpoint lies inside area.
    /// </summary>
    public static List<List<Vec2>> Order(List<List<Vec2>> lines, List<ExPolygon> area, double maxJoin)
    {
        var result = new List<List<Vec2>>();
        if (lines.Count == 0) return result;
        var used = new bool[lines.Count];
        var cur = new List<Vec2>(lines[0]);
        used[0] = true;
        for (int n = 1; n < lines.Count; n++)
        {
            var end = cur[^1];
            int best = -1; bool rev = false; double bd = double.MaxValue;
            for (int i = 0; i < lines.Count; i++)
            {
                if (used[i]) continue;
                double d1 = (lines[i][0] - end).Length;
                double d2 = (lines[i][^1] - end).Length;
                if (d1 < bd) { bd = d1; best = i; rev = false; }
                // If a line's end is nearer, the line is reversed. Example: with end (0,0), start
                // (5,0) and last point (1,0), it is reversed. On a tie the strict test keeps it
                // forward.
                if (d2 < bd) { bd = d2; best = i; rev = true; }
            }
            // One unused line remains for each pass of n, so best is always set.
            used[best] = true;
            var L = new List<Vec2>(lines[best]); if (rev) L.Reverse();
            if (bd <= maxJoin && Geo2.Inside(area, (end + L[0]) * 0.5))
                cur.AddRange(L);
            else { result.Add(cur); cur = L; }
        }
        result.Add(cur);
        return result;
    }

    public static ExtrusionPath Path(IEnumerable<Vec2> pts, double z, bool closed, PathRole role,
                                     double w, double h, double speed, double flow = 1)
    {
        var e = new ExtrusionPath { Role = role, Closed = closed, Width = w, Height = h, Speed = speed, FlowFactor = flow };
        foreach (var p in pts) e.Points.Add(new(new(p.X, p.Y, z), Vec3.UnitZ));
        return e;
    }

    public static void Emit(List<ExtrusionPath> outp, List<ExPolygon> area, FillPattern pat, double angleDeg,
                            double pitch, double z, PathRole role, double w, double h, double speed, int layerIndex)
    {
        if (area.Count == 0) return;
        // The generators get the area shrunk by half the width, while Order's inside test uses the
        // unshrunk area. If the shrunk area is empty, nothing is emitted, even for Concentric.
        var shrunk = Geo2.Grow(area, -w / 2, JoinStyle.Miter);
        if (shrunk.Count == 0) return;
        switch (pat)
        {
            case FillPattern.Concentric:
                foreach (var p in Concentric(area, w / 2, pitch))
                    if (p.Points.Count >= 3) outp.Add(Path(p.Points, z, true, role, w, h, speed));
                return;
            case FillPattern.Grid:
                // Both directions go into one list so that Order can join pieces across them.
                var g = Lines(shrunk, angleDeg, pitch).Concat(Lines(shrunk, angleDeg + 90, pitch)).ToList();
                foreach (var l in Order(g, area, 1.6 * pitch)) outp.Add(Path(l, z, false, role, w, h, speed));
                return;
            case FillPattern.Honeycomb:
                foreach (var l in Order(Honeycomb(shrunk, angleDeg, pitch), area, 1.6 * pitch))
                    outp.Add(Path(l, z, false, role, w, h, speed));
                return;
            case FillPattern.Gyroid:
                foreach (var l in Order(Gyroid(shrunk, angleDeg, pitch, z), area, 1.6 * pitch))
                    outp.Add(Path(l, z, false, role, w, h, speed));
                return;
            case FillPattern.RectilinearInterlaced:
                // Odd layers turn by 90 degrees; a negative odd index gives remainder -1 and also
                // turns.
                foreach (var l in Order(Lines(shrunk, angleDeg + ((layerIndex % 2 == 0) ? 0 : 90), pitch), area, 1.6 * pitch))
                    outp.Add(Path(l, z, false, role, w, h, speed));
                return;
            default:
                foreach (var l in Order(Lines(shrunk, angleDeg, pitch), area, 1.6 * pitch))
                    outp.Add(Path(l, z, false, role, w, h, speed));
                return;
        }
    }

    public static void EmitLoops(List<ExtrusionPath> outp, List<ExPolygon> area, int loops,
                                 double z, PathRole role, double w, double h, double speed)
    {
        // The loop pitch equals the width, so the loops sit one width apart. Loops with fewer than
        // three points are skipped.
        foreach (var p in Concentric(area, w / 2, w, loops))
            if (p.Points.Count >= 3) outp.Add(Path(p.Points, z, true, role, w, h, speed));
    }
}
