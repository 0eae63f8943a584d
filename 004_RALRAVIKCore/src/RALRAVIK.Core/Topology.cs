namespace RALRAVIK.Core;

using RALRAVIK.Contracts;

/// <summary>
/// Manifold verification and hole-filling primitives.
/// </summary>
public sealed class MeshTopology
{
    public const int Open = -1;
    public const int NonManifold = -2;

    private readonly TriangleMesh _mesh;

    /// <summary>For corner-halfedge h (=3*tri+corner): the opposite halfedge on the same
    /// undirected edge, or -1 (open boundary) / -2 (non-manifold edge).</summary>
    public int[] Twin { get; }

    public int OpenEdges { get; }
    public int NonManifoldEdges { get; }
    public int OrientationConflicts { get; }
    public int EdgeCount { get; }
    public IReadOnlyList<int[]> NonManifoldGroups { get; }

    public MeshTopology(TriangleMesh mesh)
    {
        _mesh = mesh;
        int nt = mesh.Triangles.Count;
        int nh = nt * 3;
        var keys = new long[nh];
        var idx = new int[nh];
        for (int t = 0; t < nt; t++)
        {
            var (a, b, c) = mesh.Triangles[t];
            keys[3 * t + 0] = Key(a, b);
            keys[3 * t + 1] = Key(b, c);
            keys[3 * t + 2] = Key(c, a);
            idx[3 * t + 0] = 3 * t + 0;
            idx[3 * t + 1] = 3 * t + 1;
            idx[3 * t + 2] = 3 * t + 2;
        }
        // Sorting the keys carries the halfedge indices along, so halfedges on the same undirected
        // edge end up next to each other in idx.
        Array.Sort(keys, idx);
        var twin = new int[nh];
        int open = 0, nm = 0, conflicts = 0, edges = 0;
        var groups = new List<int[]>();
        var tmp = new List<int>(6);
        // Each run of equal keys is one undirected edge: one halfedge is open, two are twins,
        // three or more are non-manifold.
        for (int i = 0; i < nh;)
        {
            int j = i + 1;
            while (j < nh && keys[j] == keys[i]) j++;
            edges++;
            int n = j - i;
            if (n == 1)
            {
                twin[idx[i]] = Open;
                open++;
            }
            else if (n == 2)
            {
                int a = idx[i], b = idx[i + 1];
                twin[a] = b;
                twin[b] = a;
                // manifold and orientable iff the two triangles contain this directed edge
                // in opposite directions, i.e. the two halfedges start at different vertices
                if (From(a) == From(b)) conflicts++;
            }
            else
            {
                tmp.Clear();
                for (int k = i; k < j; k++)
                {
                    twin[idx[k]] = NonManifold;
                    tmp.Add(idx[k]);
                }
                // ToArray copies the run, so reusing tmp on the next run leaves stored groups
                // intact.
                groups.Add(tmp.ToArray());
                nm++;
            }
            i = j;
        }
        Twin = twin;
        OpenEdges = open;
        NonManifoldEdges = nm;
        OrientationConflicts = conflicts;
        EdgeCount = edges;
        NonManifoldGroups = groups;
    }

    /// <summary>Undirected edge key: the two vertex indices sorted, independent of winding.</summary>
    private static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>
    /// Halfedge h of triangle (a, b, c) runs a→b when h%3 is 0, b→c when it is 1 and c→a when it is
    /// 2.
    /// </summary>
    public int From(int h)
    {
        var (a0, b, c) = _mesh.Triangles[h / 3];
        return (h % 3) switch { 0 => a0, 1 => b, _ => c };
    }

    public int To(int h)
    {
        var (a0, b, c) = _mesh.Triangles[h / 3];
        return (h % 3) switch { 0 => b, 1 => c, _ => a0 };
    }

    /// <summary>Closed = every edge is shared by exactly two triangles.</summary>
    public bool IsClosedManifold => OpenEdges == 0 && NonManifoldEdges == 0;

    /// <summary>
    /// Connected components over triangles, joining across shared edges. Non-manifold edge
    /// groups join all incident triangles (configurable): a triangle hanging off an edge shared
    /// by four faces is attached even though no halfedge matching can prove its orientation.
    /// Returns label per triangle and the count of components.
    /// </summary>
    public int[] Components(out int count, bool joinNonManifold = true)
    {
        var uf = new UnionFind(_mesh.Triangles.Count);
        for (int h = 0; h < Twin.Length; h++)
            if (Twin[h] >= 0) uf.Union(h / 3, Twin[h] / 3);
        if (joinNonManifold)
            foreach (var g in NonManifoldGroups)
                for (int k = 1; k < g.Length; k++) uf.Union(g[0] / 3, g[k] / 3);
        return uf.Labels(out count);
    }

    /// <summary>
    /// The boundary as closed vertex loops. Walks that revisit a vertex are SPLIT into
    /// separate simple loops — triangulating one figure-eight loop as though it were a simple
    /// polygon would detach whole pieces of the shell and leave T-intersections.
    /// </summary>
    public List<List<int>> BoundaryLoops()
    {
        // Keyed by each open halfedge's end vertex and listing its start vertices, so the walk
        // runs against halfedge direction.
        var next = new Dictionary<int, List<int>>();
        for (int h = 0; h < Twin.Length; h++)
        {
            if (Twin[h] != Open) continue;
            int a = From(h), b = To(h);
            if (!next.TryGetValue(b, out var l)) next[b] = l = new List<int>(1);
            l.Add(a);
        }
        var loops = new List<List<int>>();
        foreach (int start in next.Keys.ToList())
        {
            // A vertex on several boundary edges can start more than one loop, so keep walking
            // from it until its list is empty.
            while (next.TryGetValue(start, out var outs) && outs.Count > 0)
            {
                var loop = new List<int> { start };
                int cur = start;
                bool closed = false;
                // Each step removes one halfedge, so halfedge count + 1 steps bound a walk that
                // never returns to start.
                for (int guard = Twin.Length + 1; guard-- > 0;)
                {
                    if (!next.TryGetValue(cur, out var l) || l.Count == 0) break;
                    int nxt = l[^1];
                    l.RemoveAt(l.Count - 1);
                    if (nxt == start) { closed = true; break; }
                    loop.Add(nxt);
                    cur = nxt;
                }
                // Walks that do not close, or have fewer than 3 vertices, are dropped, and their
                // halfedges stay used up.
                if (!closed || loop.Count < 3) continue;
                loops.Add(SplitAtRepeats(loop, loops));
            }
        }
        return loops;
    }

    /// <summary>Split a closed walk at repeated vertices into simple closed loops; keep the rest.</summary>
    private static List<int> SplitAtRepeats(List<int> loop, List<List<int>> others)
    {
        var positions = new Dictionary<int, int>();
        var kept = new List<int>();
        foreach (int v in loop)
        {
            if (positions.TryGetValue(v, out int p))
            {
                // The vertices from the first visit of v to the end form a closed sub-loop. For
                // the walk 1,2,3,4,2,5, the second 2 splits off [2,3,4] and leaves [1,2], then
                // [1,2,5].
                var piece = kept.GetRange(p, kept.Count - p);
                if (piece.Count >= 3) others.Add(piece);
                // Forget the cut vertices so a later visit does not split at a stale position. v
                // itself stays at p.
                for (int e = p + 1; e < kept.Count; e++) positions.Remove(kept[e]);
                kept.RemoveRange(p + 1, kept.Count - p - 1);
            }
            else
            {
                positions[v] = kept.Count;
                kept.Add(v);
            }
        }
        return kept; // the main loop
    }
}

public sealed class UnionFind
{
    private readonly int[] _p, _s;

    public UnionFind(int n)
    {
        _p = new int[n];
        _s = new int[n];
        for (int i = 0; i < n; i++) { _p[i] = i; _s[i] = 1; }
    }

    public int Find(int x)
    {
        // Path halving points each visited node at its grandparent, which keeps trees shallow.
        while (_p[x] != x) { _p[x] = _p[_p[x]]; x = _p[x]; }
        return x;
    }

    public bool Union(int a, int b)
    {
        a = Find(a);
        b = Find(b);
        if (a == b) return false;
        // Union by size: the smaller tree goes under the larger root.
        if (_s[a] < _s[b]) (a, b) = (b, a);
        _p[b] = a;
        _s[a] += _s[b];
        return true;
    }

    /// <summary>Stable labels 0..count-1 in order of first appearance.</summary>
    public int[] Labels(out int count)
    {
        var labels = new int[_p.Length];
        var map = new Dictionary<int, int>();
        count = 0;
        for (int i = 0; i < _p.Length; i++)
        {
            int r = Find(i);
            if (!map.TryGetValue(r, out int l)) { l = count++; map[r] = l; }
            labels[i] = l;
        }
        return labels;
    }
}
