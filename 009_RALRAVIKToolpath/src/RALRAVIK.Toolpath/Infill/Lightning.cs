using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath.Infill;

/// <summary>Lightning infill: trees grown from the top down that hold up only the ceilings. Each layer
/// samples the part of its sparse area not sparse in the layer above (what a ceiling rests on) every
/// <c>width</c>; a sample the tree does not reach joins the nearest tree node, or the outline when that is
/// nearer. Going down, roots follow the outline, leaves shrink by h·tan(prune angle) and inner nodes move
/// at most h·tan(straightening angle) towards a straight branch. Returns each layer's tree as polylines.</summary>
internal static class Lightning
{
    private sealed class Node { public Vec2 P; public Node? Parent; public bool Alive = true; }

    public static List<List<List<Vec2>>> Generate(List<List<ExPolygon>> areas, List<double> heights, double width,
        double pruneAngle, double straightenAngle, CancellationToken token)
    {
        int n = areas.Count;
        var result = Enumerable.Range(0, n).Select(_ => new List<List<Vec2>>()).ToList();
        if (width <= 1e-6) return result;
        var nodes = new List<Node>();
        for (int i = n - 1; i >= 0; i--)
        {
            token.ThrowIfCancellationRequested();
            var area = areas[i];
            if (area.Count == 0) { nodes.Clear(); continue; }
            double h = i < heights.Count ? heights[i] : 0.2;
            var outline = SegmentGrid.FromExPolygons(area);
            Node Root(Vec2 p) { var r = new Node { P = outline.NearestPoint(p, 1e9) ?? p }; nodes.Add(r); return r; }

            // the trees carried down: roots follow the outline, nodes leaving the area drop out
            foreach (var nd in nodes.ToList())
                if (nd.Parent is null) nd.P = outline.NearestPoint(nd.P, 1e9) ?? nd.P;
                else if (!outline.Inside(nd.P)) nd.Alive = false;
            foreach (var nd in nodes.ToList())
                if (nd.Alive && nd.Parent is { Alive: false }) nd.Parent = Root(nd.P);
            nodes.RemoveAll(x => !x.Alive);
            var children = nodes.Where(x => x.Parent != null).ToLookup(x => x.Parent!);

            // pruning: every leaf branch shrinks by the prune distance
            double prune = h * Math.Tan(pruneAngle * Math.PI / 180);
            foreach (var leaf in nodes.Where(x => x.Parent != null && !children[x].Any()).ToList())
            {
                double left = prune; var cur = leaf;
                while (left > 0 && cur.Parent is { } par)
                {
                    double d = Geo.Dist(cur.P, par.P);
                    if (d > left) { cur.P = Geo.Lerp(cur.P, par.P, left / d); break; }
                    left -= d; cur.Alive = false;
                    if (par.Parent is null || children[par].Any(c => c.Alive)) break;
                    cur = par;
                }
            }
            nodes.RemoveAll(x => !x.Alive);
            children = nodes.Where(x => x.Parent != null).ToLookup(x => x.Parent!);
            nodes.RemoveAll(x => x.Parent == null && !children[x].Any());

            // straightening: an inner node moves towards the middle of its parent and children
            double straight = h * Math.Tan(straightenAngle * Math.PI / 180);
            foreach (var nd in nodes)
            {
                if (nd.Parent is null || !children[nd].Any()) continue;
                var kids = children[nd].ToList();
                var target = (nd.Parent.P + new Vec2(kids.Average(c => c.P.X), kids.Average(c => c.P.Y))) * 0.5;
                double d = Geo.Dist(nd.P, target);
                nd.P = d <= straight ? target : Geo.Lerp(nd.P, target, straight / d);
            }

            // new supports under this layer's ceilings
            var need = i == n - 1 || areas[i + 1].Count == 0 ? area : PolyOps.Difference(area, areas[i + 1]);
            if (need.Count > 0)
            {
                var tree = new SegmentGrid(nodes.Where(x => x.Parent != null).Select(x => (x.P, x.Parent!.P, 0)));
                var needGrid = SegmentGrid.FromExPolygons(need);
                var bb = Geo.Bounds(need);
                var samples = new List<(Vec2 P, double Wall)>();
                for (double y = Math.Ceiling(bb.MinY / width) * width; y <= bb.MaxY; y += width)
                    for (double x = Math.Ceiling(bb.MinX / width) * width; x <= bb.MaxX; x += width)
                    {
                        var p = new Vec2(x, y);
                        if (needGrid.Inside(p) && tree.Nearest(p, width, out _, out _) > width) samples.Add((p, outline.Nearest(p, 1e9, out _, out _)));
                    }
                if (samples.Count == 0 && bb.Width * bb.Height > 0)      // a ceiling narrower than the sampling still gets one
                {
                    var c = bb.Center;
                    if (needGrid.Inside(c) && tree.Nearest(c, width, out _, out _) > width) samples.Add((c, outline.Nearest(c, 1e9, out _, out _)));
                }
                var fresh = new List<Node>();
                foreach (var (p, wall) in samples.OrderBy(s => s.Wall))
                {
                    if (fresh.Any(f => Geo.Dist(f.P, p) <= width * 0.999)) continue;
                    var near = nodes.MinBy(x => Geo.Dist(x.P, p));
                    var nd = new Node { P = p, Parent = near != null && Geo.Dist(near.P, p) < wall ? near : Root(p) };
                    nodes.Add(nd); fresh.Add(nd);
                }
            }

            // the layer's lines: leaf to junction or root, each edge once
            var done = new HashSet<Node>();
            children = nodes.Where(x => x.Parent != null).ToLookup(x => x.Parent!);
            foreach (var leaf in nodes.Where(x => x.Parent != null && !children[x].Any()))
            {
                var line = new List<Vec2> { leaf.P };
                for (var cur = leaf; cur.Parent is { } par && done.Add(cur); cur = par) line.Add(par.P);
                if (line.Count >= 2) result[i].Add(line);
            }
        }
        return result;
    }
}
