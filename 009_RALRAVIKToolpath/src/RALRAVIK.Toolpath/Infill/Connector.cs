using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath.Infill;

/// <summary>
/// Connects parallel infill polylines into continuous paths by walking both the infill lines AND
/// the island (and artificial-wall) boundaries, so every link follows real geometry. Line endpoints
/// that lie on a boundary ring are sorted along that ring; neighbouring endpoints of different lines
/// get arc connectors along the ring when the arc is short enough and clear.
/// </summary>
internal static class Connector
{
    /// <summary>An endpoint (start or end) of one parallel line.</summary>
    private sealed class End
    {
        public int Line;      // index of the line this endpoint belongs to
        public bool IsStart;
        public int Ring = -1, Link = -1, LinkConn = -1, Next = -1, Prev = -1;
        public double S;
    }

    private sealed record Conn(int A, int B, int Ring, double SA, double SB, double Len);

    /// <summary>A line endpoint lying on a boundary ring pairs with the next endpoint along that ring,
    /// provided the arc length stays within <paramref name="anchorMax"/> and the arc is clear.
    /// Unlinked endpoints get an anchor of up to <paramref name="anchorLen"/> along their ring.</summary>
    public static List<List<Vec2>> Connect(List<List<Vec2>> lines, IEnumerable<ExPolygon> area,
        double anchorMax, double anchorLen, Func<Vec2, Vec2, bool>? artificial = null)
    {
        if (lines.Count == 0) return lines;
        if (anchorMax <= 0 && anchorLen <= 0) return lines; // both connection stages disabled → lines intact
        var bi = new BoundaryIndex(area, artificial);

        // Endpoint slot 2*i is the start of line i and 2*i+1 its end; the other-end lookup in Walk
        // depends on this layout.
        var ends = new End[2 * lines.Count];
        var byRing = new Dictionary<int, List<int>>();
        for (int i = 0; i < lines.Count; i++)
            for (int e = 0; e < 2; e++)
            {
                var ep = new End { Line = i, IsStart = e == 0 };
                ends[2 * i + e] = ep;
                var p = e == 0 ? lines[i][0] : lines[i][^1];
                // An endpoint not within 0.002 of any ring keeps Ring = -1, so it is never linked
                // or anchored and always ends its path.
                if (bi.Locate(p, 0.002, out int r, out double s))
                {
                    ep.Ring = r; ep.S = s;
                    if (!byRing.TryGetValue(r, out var list)) byRing[r] = list = [];
                    list.Add(2 * i + e);
                }
            }

        // Each arc is measured ALONG its own ring (between its endpoints' crossings) — never the
        // straight-line chord, which would cut through the solid wall.
        var cand = new List<Conn>();
        foreach (var (ring, list) in byRing)
        {
            list.Sort((a, b) => ends[a].S.CompareTo(ends[b].S));
            int m = list.Count;
            // A lone endpoint on a ring points Next and Prev at itself; the anchor stage treats
            // that as "no neighbour" and allows up to the full ring length.
            if (m < 2) { if (m == 1) { ends[list[0]].Next = list[0]; ends[list[0]].Prev = list[0]; } continue; }
            for (int i = 0; i < m; i++)
            {
                // The ring wraps around, so the last crossing pairs with the first. With two
                // crossings, both A→B and B→A are tried.
                int A = list[i], B = list[(i + 1) % m];
                ends[A].Next = B; ends[B].Prev = A;
                if (ends[A].Line == ends[B].Line) continue; // never re-link a line to itself
                double fwd = bi.Forward(ring, ends[A].S, ends[B].S);
                // The fwd > 1e-6 test drops coincident crossings, which would give an empty arc.
                if (fwd <= anchorMax && fwd > 1e-6 && bi.Clear(ring, ends[A].S, ends[B].S))
                    cand.Add(new Conn(A, B, ring, ends[A].S, ends[B].S, fwd));
            }
        }

        // Greedy, shortest arc first. Union-find over lines means a link never joins two lines
        // already in one chain, so every chain stays an open path.
        cand.Sort((x, y) => x.Len.CompareTo(y.Len));
        int[] parent = [.. Enumerable.Range(0, lines.Count)];
        // Path halving keeps the lookup chains short.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        var conns = new List<Conn>();
        // Pairs are stored as (A, B) in ring order, matching the (e, Next) and (Prev, e) lookups
        // below.
        var linked = new HashSet<(int, int)>();
        foreach (var c in cand)
        {
            var ea = ends[c.A]; var eb = ends[c.B];
            // Each endpoint takes at most one connector.
            if (ea.Link >= 0 || eb.Link >= 0) continue;
            int ra = Find(ea.Line), rb = Find(eb.Line);
            if (ra == rb) continue; // would close a loop — cycle bodies stay intact
            parent[ra] = rb;
            int idx = conns.Count; conns.Add(c);
            ea.Link = c.B; eb.Link = c.A; ea.LinkConn = idx; eb.LinkConn = idx;
            linked.Add((c.A, c.B));
        }
        // Held-back endpoints get a material anchor: a short contour piece from the crossing along
        // its ring (so a shape's first/last line follows its outline instead of ending in mid-air),
        // clipped to ring material, in the non-overlapping direction.
        var anchorPts = new Dictionary<int, List<Vec2>>();
        if (anchorLen > 0)
        for (int e = 0; e < ends.Length; e++)
        {
            var ep = ends[e];
            if (ep.Ring < 0 || ep.Link >= 0) continue;
            double L = bi.Length(ep.Ring);
            bool ownF = ep.Next >= 0 && ep.Next != e, ownP = ep.Prev >= 0 && ep.Prev != e;
            double fwd = ownF ? bi.Forward(ep.Ring, ep.S, ends[ep.Next].S) : L;
            double back = ownP ? bi.Forward(ep.Ring, ends[ep.Prev].S, ep.S) : L;
            bool nextFree = ep.Next < 0 || !linked.Contains((e, ep.Next));
            bool prevFree = ep.Prev < 0 || !linked.Contains((ep.Prev, e));
            // Prefer the direction with at least as much room up to the neighbouring crossing;
            // the chosen side must not already carry a connector.
            bool fwdStarts;
            if (nextFree && (!prevFree || fwd >= back)) fwdStarts = true;
            else if (prevFree) fwdStarts = false;
            else continue;
            double gap = fwdStarts ? fwd : back;
            // Example: a 4 mm gap to an unlinked neighbour leaves each side at most 2 mm, so their
            // anchors cannot overlap.
            if (fwdStarts ? (ownF && ep.Next >= 0 && ends[ep.Next].Link < 0)
                          : (ownP && ep.Prev >= 0 && ends[ep.Prev].Link < 0))
                gap *= 0.5; // the neighbouring endpoint is unlinked too and may anchor this way: share the gap
            // The 1e-3 margin keeps an anchor short of the neighbouring crossing; Free limits it
            // to clear ring material.
            double want = Math.Min(Math.Min(anchorLen, gap - 1e-3), bi.Free(ep.Ring, ep.S, fwdStarts, anchorLen));
            if (want <= 1e-3) continue;
            var pts = fwdStarts ? bi.Arc(ep.Ring, ep.S, ep.S + want) : bi.Arc(ep.Ring, ep.S - want, ep.S);
            // Both branches leave the crossing as the last point: a forward arc starts at S, so it
            // is reversed.
            if (fwdStarts) pts.Reverse();
            anchorPts[e] = pts;
        }

        // Walk chains from open ends; remaining closed cycles afterwards.
        var result = new List<List<Vec2>>();
        var visited = new bool[lines.Count];
        void Walk(int startEnd)
        {
            var path = new List<Vec2>();
            int e = startEnd;
            if (anchorPts.TryGetValue(e, out var anc))
                path.AddRange(anc.Take(anc.Count - 1)); // anchor runs up to (excluding) its crossing
            while (true)
            {
                int li = ends[e].Line;
                visited[li] = true;
                var l = lines[li];
                if (ends[e].IsStart) path.AddRange(l);
                else for (int k = l.Count - 1; k >= 0; k--) path.Add(l[k]);
                int ex = ends[e].IsStart ? 2 * li + 1 : 2 * li; // other end of this line
                if (ends[ex].Link < 0)
                {
                    // Open end: finish with its anchor, if it has one.
                    if (anchorPts.TryGetValue(ex, out var ap))
                        for (int k = ap.Count - 2; k >= 0; k--) path.Add(ap[k]);
                    break;
                }
                var c = conns[ends[ex].LinkConn];
                var arc = bi.Arc(c.Ring, c.SA, c.SB);
                // The arc runs SA→SB; leaving through B, it is reversed to run from the current
                // line to the linked one.
                if (ex == c.B) arc.Reverse();
                // Arc endpoints equal the two line endpoints already in the path, so only interior
                // points are added.
                for (int k = 1; k < arc.Count - 1; k++) path.Add(arc[k]);
                e = ends[ex].Link;
                // Stops when the linked line is already in a path, so a walk never repeats a line.
                if (visited[ends[e].Line]) break;
            }
            // Dedup drops consecutive points closer than 1e-6 (squared 1e-12), e.g. a joint where
            // an arc meets a line.
            result.Add(Dedup(path));
        }

        // Walks start only from an open endpoint, so each chain is emitted once, from one of its
        // ends.
        for (int li = 0; li < lines.Count; li++)
        {
            if (visited[li]) continue;
            if (ends[2 * li].Link < 0) Walk(2 * li);
            else if (ends[2 * li + 1].Link < 0) Walk(2 * li + 1);
        }
        for (int li = 0; li < lines.Count; li++) // unvisited now = closed cycles
            if (!visited[li]) Walk(2 * li);

        return result;
    }

    private static List<Vec2> Dedup(List<Vec2> p)
    {
        var o = new List<Vec2>(p.Count);
        foreach (var v in p) if (o.Count == 0 || Geo.Dist2(o[^1], v) > 1e-12) o.Add(v);
        return o;
    }

    /// <summary>
    /// The infill multiplier: <paramref name="multiplier"/> parallel passes per spacing — offset
    /// copies of the base lines, clipped to the area together (clipping the finished lines is
    /// enough at equal spacing; adjacent passes never cross).
    /// </summary>
    public static List<List<Vec2>> Multiply(List<List<Vec2>> lines, int multiplier, double width,
        IEnumerable<ExPolygon> area)
    {
        // With one pass or fewer, the lines come back as given and are not clipped.
        if (multiplier <= 1) return lines;
        var all = new List<List<Vec2>>();
        for (int k = 0; k < multiplier; k++)
        {
            // Offsets are centred on the base line: multiplier 3 gives -w, 0, +w; multiplier 2
            // gives ±0.5w.
            double o = (k - (multiplier - 1) / 2.0) * width;
            foreach (var l in lines)
                all.Add(Math.Abs(o) < 1e-9 ? l : OffsetPolyline(l, o));
        }
        return PolyOps.ClipLines(all, area);
    }

    /// <summary>
    /// Offsets a polyline ACROSS its own strokes (per-vertex direction = sum of the adjacent
    /// segments' unit normals, miter factor floored at 0.3). Cosmetic for the multiplier passes;
    /// the clip afterwards removes whatever pokes past the area.
    /// </summary>
    public static List<Vec2> OffsetPolyline(List<Vec2> l, double off)
    {
        int n = l.Count;
        var o = new List<Vec2>(n);
        for (int i = 0; i < n; i++)
        {
            var nA = Vec2.Zero; var nB = Vec2.Zero;
            // (-d.Y, d.X) is the left normal, so a positive offset moves to the left of the travel
            // direction.
            if (i > 0) { var d = (l[i] - l[i - 1]).Normalized(); nA = new Vec2(-d.Y, d.X); }
            if (i < n - 1) { var d = (l[i + 1] - l[i]).Normalized(); nB = new Vec2(-d.Y, d.X); }
            var normal = i == 0 ? nB : i == n - 1 ? nA : nA + nB;
            double len = normal.Length;
            // On a full reversal the two normals cancel. The vertex then takes one segment's
            // normal, unscaled.
            if (len < 1e-9) normal = nB.Length > 0 ? nB : nA;
            else
            {
                normal /= len;
                // Example: a 90° corner gives normal·nB ≈ 0.707, so the vertex moves 1.414 × off.
                // The 0.3 floor caps sharp corners at about 3.33 × off.
                double mitre = (i == 0 || i == n - 1) ? 1 : Math.Max(normal.Dot(nB), 0.3);
                normal /= mitre;
            }
            o.Add(l[i] + normal * off);
        }
        return o;
    }
}
