/*
 * Traces gyroid infill lines inside a box for one layer. It turns the box into the fill-angle
 * frame and samples the gyroid function on a grid with cells of one sixteenth of the period.
 * Marching squares then gives segments whose ends are grid-edge ids, and these are chained into
 * polylines through an edge-to-segment map. The Z term comes from the layer Z when planar, or from
 * each grid node's surface point otherwise. A zero density or spacing, an empty box or an
 * oversized grid yields no lines.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath.Infill;

/// <summary>Gyroid infill: the level set sin x cos y + sin y cos z + sin z cos x = 0 cut at the layer's Z
/// (at each point's own Z on a curved layer), traced by marching squares in the frame turned by the fill
/// angle. The period 2.43 x spacing / density gives the requested extruded fraction.</summary>
internal static class Gyroid
{
    public static List<List<Vec2>> Generate(Box2 bb, PatternContext ctx, double angleDeg)
    {
        var lines = new List<List<Vec2>>();
        // Density is capped at 1 so the period never drops below 2.43 × spacing.
        double dens = Math.Min(ctx.Density, 1.0);
        if (dens <= 1e-6 || ctx.Spacing <= 0 || bb.IsEmpty) return lines;
        // Example: spacing 0.45 and density 0.2 give P = 5.4675 mm and a cell of about 0.342 mm.
        double P = 2.43 * ctx.Spacing / dens, k = 2 * Math.PI / P, cell = P / 16;
        double a = angleDeg * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
        var lb = Box2.Empty;
        // Rot with −sin turns the world corners into the fill frame; World later applies +sin to
        // turn grid points back.
        foreach (var c in bb.Corners()) lb = lb.Include(Geo.Rot(c, cs, -sn));          // the box in the turned frame
        // The grid reaches one cell beyond the turned box on each side.
        double x0 = lb.MinX - cell, y0 = lb.MinY - cell;
        int nx = (int)Math.Ceiling(lb.Width / cell) + 2, ny = (int)Math.Ceiling(lb.Height / cell) + 2;
        // Above 16 million cells nothing is generated rather than allocating the grid.
        if ((long)nx * ny > 16_000_000) return lines;
        Vec2 World(double i, double j) => Geo.Rot(new Vec2(x0 + i * cell, y0 + j * cell), cs, sn);
        int w = nx + 1;
        // The sine and cosine of x and y are shared by whole columns and rows. Only the z term is
        // recomputed per node, because Z can vary per point.
        double[] sx = new double[w], cx = new double[w], sy = new double[ny + 1], cy = new double[ny + 1];
        for (int i = 0; i <= nx; i++) { sx[i] = Math.Sin(k * (x0 + i * cell)); cx[i] = Math.Cos(k * (x0 + i * cell)); }
        for (int j = 0; j <= ny; j++) { sy[j] = Math.Sin(k * (y0 + j * cell)); cy[j] = Math.Cos(k * (y0 + j * cell)); }
        var v = new double[w * (ny + 1)];                                               // v[j * w + i]
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++)
            {
                double z = k * (ctx.Planar ? ctx.Z : ctx.Surface.To3D(World(i, j)).Z);
                double f = sx[i] * cy[j] + sy[j] * Math.Cos(z) + Math.Sin(z) * cx[i];
                // An exact zero is nudged positive so each node has a strict sign, and an edge is
                // crossed only between nodes of opposite sign.
                v[j * w + i] = f == 0 ? 1e-12 : f;
            }
        // edge ids: 2 * (j * (nx + 1) + i) for (i,j)-(i+1,j), +1 for (i,j)-(i,j+1)
        long H(int i, int j) => 2L * (j * (long)w + i);
        long V(int i, int j) => 2L * (j * (long)w + i) + 1;
        Vec2 Pt(long id)
        {
            // id >> 1 is the start node's index, and the low bit chooses the +i edge (even) or the
            // +j edge (odd).
            long e = id >> 1; int i = (int)(e % w), j = (int)(e / w);
            int i2 = (id & 1) == 0 ? i + 1 : i, j2 = (id & 1) == 0 ? j : j + 1;
            // Linear interpolation of the zero crossing: end values 0.3 and −0.1 give t = 0.75.
            double t = v[j * w + i] / (v[j * w + i] - v[j2 * w + i2]);
            return World(i + (i2 - i) * t, j + (j2 - j) * t);
        }
        var segs = new List<(long A, long B)>();
        var e = new List<long>(4);
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                double v00 = v[j * w + i], v10 = v[j * w + i + 1], v11 = v[(j + 1) * w + i + 1], v01 = v[(j + 1) * w + i];
                bool p00 = v00 > 0, p10 = v10 > 0, p11 = v11 > 0, p01 = v01 > 0;
                if (p00 == p10 && p10 == p11 && p11 == p01) continue;
                e.Clear();
                // Crossed edges are collected in the order bottom, right, top, left, which the
                // saddle pairing below depends on.
                if (p00 != p10) e.Add(H(i, j));
                if (p10 != p11) e.Add(V(i + 1, j));
                if (p11 != p01) e.Add(H(i, j + 1));
                if (p01 != p00) e.Add(V(i, j));
                if (e.Count == 2) segs.Add((e[0], e[1]));
                else if (e.Count == 4)
                {
                    // When the centre has v00's sign, v00 joins the centre and the corners v10 and
                    // v01 are cut off (bottom–right and top–left). Otherwise v00 and v11 are cut
                    // off (left–bottom and right–top).
                    bool centre = v00 + v10 + v11 + v01 > 0;                                     // saddle: the centre decides
                    if (centre == p00) { segs.Add((e[0], e[1])); segs.Add((e[2], e[3])); }
                    else { segs.Add((e[3], e[0])); segs.Add((e[1], e[2])); }
                }
            }
        // Each edge id is shared by at most two cells, so each list holds one or two segments.
        var adj = new Dictionary<long, List<int>>();
        for (int s = 0; s < segs.Count; s++)
            foreach (long id in new[] { segs[s].A, segs[s].B })
                (adj.TryGetValue(id, out var l) ? l : adj[id] = new List<int>(2)).Add(s);
        var used = new bool[segs.Count];
        void Walk(int s, long at)
        {
            var chain = new List<Vec2> { Pt(at) };
            while (s >= 0)
            {
                used[s] = true;
                at = segs[s].A == at ? segs[s].B : segs[s].A;
                chain.Add(Pt(at));
                // The next segment is the unused one at the reached edge; −1 ends the chain.
                s = adj[at].FirstOrDefault(t => !used[t], -1);
            }
            if (chain.Count >= 2) lines.Add(chain);
        }
        // Chains are started first from edges with a single segment, so open lines are traced from
        // one end and not entered midway. Whatever is left forms closed loops, walked from A, and
        // their last point repeats the first.
        foreach (var (id, l) in adj) if (l.Count == 1 && !used[l[0]]) Walk(l[0], id);   // open chains from their ends
        for (int s = 0; s < segs.Count; s++) if (!used[s]) Walk(s, segs[s].A);          // closed loops
        return lines;
    }
}
