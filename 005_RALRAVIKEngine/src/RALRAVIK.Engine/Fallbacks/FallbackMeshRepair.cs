/*
 * Repairs a triangle mesh in three passes and reports on its topology. Repair welds vertices whose
 * coordinates round to the same thousandth, drops degenerate and repeated triangles, then groups
 * triangles into vertex-connected shells and flips each shell's winding so it encloses positive
 * volume when nested inside an even number of other shells and negative volume otherwise. Analyse
 * reports on the mesh as given with no fixes. Both paths end in Report, which counts directed
 * edges to judge closure and sums volume and area.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

[Fallback("Core")]
public sealed class FallbackMeshRepair : IMeshRepair
{
    public MeshReport Analyse(TriangleMesh m) => Report(m, Array.Empty<string>());

    public TriangleMesh Repair(TriangleMesh m, out MeshReport report)
    {
        var fixes = new List<string>();

        // 1) Weld coordinate-duplicated vertices (different normals at the same point)
        int[] map = new int[m.Vertices.Count];
        var keep = new Dictionary<(long, long, long), int>();
        var welded = new TriangleMesh();
        for (int i = 0; i < m.Vertices.Count; i++)
        {
            var v = m.Vertices[i];
            // Each coordinate times 1000 is rounded, so 1.0004 and 0.9996 both key to 1000 and
            // weld; the first vertex seen for a key is kept and later ones map onto it.
            var q = ((long)Math.Round(v.X * 1000), (long)Math.Round(v.Y * 1000), (long)Math.Round(v.Z * 1000));
            if (!keep.TryGetValue(q, out int idx)) { idx = welded.Vertices.Count; welded.Vertices.Add(v); keep[q] = idx; }
            map[i] = idx;
        }
        if (welded.Vertices.Count < m.Vertices.Count)
            fixes.Add($"welded {m.Vertices.Count - welded.Vertices.Count} duplicate vertices");

        // 2) Drop degenerate and duplicate triangles
        var seenTriangle = new HashSet<(int, int, int)>();
        int degen = 0, dup = 0;
        foreach (var (a0, b0, c0) in m.Triangles)
        {
            var a = map[a0]; var b = map[b0]; var c = map[c0];
            if (a == b || b == c || c == a) { degen++; continue; }
            var n = (welded.Vertices[b] - welded.Vertices[a]).Cross(welded.Vertices[c] - welded.Vertices[a]);
            // A near-zero cross product means the three corners are collinear even though their
            // indices differ.
            if (n.Length < 1e-12) { degen++; continue; }
            // Canon rotates the smallest index to the front without changing winding, so (5,2,9)
            // and (2,9,5) collide, while the reversed (2,5,9) is a different key and is kept.
            var canon = Canon(a, b, c);
            if (!seenTriangle.Add(canon)) { dup++; continue; }
            welded.Triangles.Add((a, b, c));
        }
        if (degen > 0) fixes.Add($"removed {degen} degenerate triangles");
        if (dup > 0) fixes.Add($"removed {dup} duplicate triangles");

        // 3) Orient each connected shell: outer shells enclose positive volume, nested ones negative
        var shells = Shells(welded);
        int flipped = 0;
        for (int si = 0; si < shells.Count; si++)
        {
            var shell = shells[si];
            double vol = 0;
            foreach (int t in shell) vol += SignedVol(welded, t);
            int nest = 0;
            if (shells.Count > 1)
            {
                // Up to eight corner points from the shell's first triangles serve as probes; a
                // shell counts as nested in another only if every probe tests inside it.
                var probes = shell.Take(8).Select(t => welded.Vertices[welded.Triangles[t].Item1]).ToList();
                for (int sj = 0; sj < shells.Count; sj++)
                {
                    if (sj == si) continue;
                    if (probes.All(p => Inside(welded, shells[sj], p))) nest++;
                }
            }
            // An odd nesting depth marks a cavity, whose surface must enclose negative volume.
            bool shallBePositive = nest % 2 == 0;
            // Swapping the last two corners reverses the winding and negates each SignedVol term;
            // a shell with volume exactly zero that should be positive is left unflipped.
            if ((vol < 0) == shallBePositive)
            {
                foreach (int t in shell)
                {
                    var (a, b, c) = welded.Triangles[t];
                    welded.Triangles[t] = (a, c, b);
                }
                flipped += shell.Count;
            }
        }
        if (flipped > 0) fixes.Add($"flipped {flipped} inward-facing triangles");

        report = Report(welded, fixes);
        return welded;
    }

    /// <summary>Slightly tilted ray through every triangle so a probe point off any axis plane won't graze an edge.</summary>
    private static bool Inside(TriangleMesh m, List<int> shell, Vec3 p)
    {
        var d = new Vec3(1, 0.0001, 0.0002).Normalized();
        int hits = 0;
        foreach (int t in shell)
        {
            var (ia, ib, ic) = m.Triangles[t];
            var a = m.Vertices[ia];
            var e1 = m.Vertices[ib] - a;
            var e2 = m.Vertices[ic] - a;
            var h = d.Cross(e2);
            double det = e1.Dot(h);
            if (Math.Abs(det) < 1e-14) continue;
            double invDet = 1 / det;
            var s = p - a;
            double u = invDet * s.Dot(h);
            if (u < 0 || u > 1) continue;
            var q = s.Cross(e1);
            double v = invDet * d.Dot(q);
            if (v < 0 || u + v > 1) continue;
            // Counts only hits strictly ahead of p along the ray; an odd total means p is inside
            // the shell.
            if (invDet * e2.Dot(q) > 1e-9) hits++;
        }
        return hits % 2 == 1;
    }

    private static (int, int, int) Canon(int a, int b, int c)
    {
        // Degenerate triangles are already removed here, so the three indices are distinct and
        // exactly one is smallest.
        if (a < b && a < c) return (a, b, c);
        if (b < a && b < c) return (b, c, a);
        return (c, a, b);
    }

    private static double SignedVol(TriangleMesh m, int t)
    {
        var (ia, ib, ic) = m.Triangles[t];
        var a = m.Vertices[ia];
        // Signed volume of the tetrahedron from the origin to the triangle; over a closed shell
        // these sum to the enclosed volume whatever the origin.
        return a.Dot(m.Vertices[ib].Cross(m.Vertices[ic])) / 6.0;
    }

    private static List<List<int>> Shells(TriangleMesh m)
    {
        // Indexed by vertex, each list holds the triangles touching it; vertices used by no
        // triangle keep a null list but are never visited.
        var edges = new List<int>[m.Vertices.Count];
        for (int t = 0; t < m.Triangles.Count; t++)
        {
            var (a, b, c) = m.Triangles[t];
            foreach (int v in new[] { a, b, c }) (edges[v] ??= new List<int>()).Add(t);
        }
        var visited = new bool[m.Triangles.Count];
        var result = new List<List<int>>();
        for (int start = 0; start < m.Triangles.Count; start++)
        {
            if (visited[start]) continue;
            var shell = new List<int>();
            var stack = new Stack<int>(); stack.Push(start); visited[start] = true;
            while (stack.Count > 0)
            {
                int t = stack.Pop(); shell.Add(t);
                var (a, b, c) = m.Triangles[t];
                foreach (int v in new[] { a, b, c })
                    foreach (int u in edges[v])
                        if (!visited[u]) { visited[u] = true; stack.Push(u); }
            }
            result.Add(shell);
        }
        return result;
    }

    private static MeshReport Report(TriangleMesh m, IReadOnlyList<string> fixes)
    {
        var count = new Dictionary<(int, int), int>();
        int border = 0;
        foreach (var (a, b, c) in m.Triangles)
        {
            foreach (var (x, y) in new[] { (a, b), (b, c), (c, a) })
                count[(x, y)] = count.TryGetValue((x, y), out int k) ? k + 1 : 1;
        }
        int open = 0, nonMan = 0;
        foreach (var ((a, b), directedCount) in count)
        {
            int opposite = count.TryGetValue((b, a), out int o) ? o : 0;
            if (directedCount > 1) nonMan++;
            // A directed edge with no reverse partner is an open boundary edge.
            if (opposite == 0) open++;
        }
        foreach (var ((a, b), directedCount) in count)
        {
            // Counts each directed edge used two or more times once, by taking only pairs with a
            // below b.
            if (directedCount >= 2 && a < b) border++;
        }

        double vol = 0, area = 0;
        for (int t = 0; t < m.Triangles.Count; t++)
        {
            vol += SignedVol(m, t);
            area += m.Area(t);
        }
        int shells = Shells(m).Count;
        return new MeshReport(m.Vertices.Count, m.Triangles.Count, open == 0 && nonMan == 0, open, border, shells, vol, area, fixes, 0, 0);
    }
}
