/*
 * Repair runs a copy of the input mesh through a fixed pipeline: it drops triangles with bad
 * indices or non-finite coordinates, welds coincident vertices, welds border vertices within a
 * tolerance, splits T-junctions, removes duplicate and isolated faces, makes winding coherent,
 * fills holes and turns shells outward, then compacts the mesh and diagnoses it. A list of input
 * triangle indices is kept parallel to the triangle list throughout, so RepairVolume can carry
 * per-triangle paint onto the result. Every stage that changes the triangles resets the lazily
 * built MeshTopology cache, and the orientation stages rely on it being current. Diagnose and
 * Analyse only read the mesh, using the same Orient and OutwardFlips helpers to count faces that
 * would need reversing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Mesh diagnostics and repair: welding, degenerate removal, hole filling and
/// consistent orientation.
/// </summary>
public sealed class MeshRepair : IMeshRepair
{
    public static MeshRepair Default { get; } = new();

    public MeshRepairOptions Options { get; }

    /// <summary>
    /// A null argument falls back to default options, so Options is never null.
    /// </summary>
    public MeshRepair(MeshRepairOptions? options = null) => Options = options ?? new MeshRepairOptions();

    /// <summary>Read-only analysis.</summary>
    public MeshReport Analyse(TriangleMesh m)
    {
        // Open edges and flipped faces reach the report only as counts; the issue list names each
        // of the other problem kinds only when its count is nonzero.
        var d = Diagnose(m);
        var issues = new List<string>();
        if (d.DegenerateTriangles > 0) issues.Add($"{d.DegenerateTriangles} degenerate triangles");
        if (d.DuplicateTriangles > 0) issues.Add($"{d.DuplicateTriangles} duplicate triangles");
        if (d.NonManifoldEdges > 0) issues.Add($"{d.NonManifoldEdges} non-manifold edges");
        if (d.BoundaryLoops > 0) issues.Add($"{d.BoundaryLoops} holes");
        if (d.InvertedShells > 0) issues.Add($"{d.InvertedShells} inverted shells");
        return new MeshReport(d.Vertices, d.Triangles, d.Manifold, d.OpenEdges, d.FlippedFaces, d.Shells,
            d.Volume, d.Area, issues, d.NonManifoldEdges, d.BoundaryLoops);
    }

    public MeshDiagnostics Diagnose(TriangleMesh m) => Diagnose(m, null);

    /// <summary>
    /// known lets Repair hand over the topology it already built; it is reused only when no
    /// triangle was dropped as invalid, since it must describe the same triangle list as clean.
    /// </summary>
    private MeshDiagnostics Diagnose(TriangleMesh m, MeshTopology? known)
    {
        int degenerate = 0;
        var seenTris = new HashSet<(int, int, int)>();
        int duplicateCount = 0;
        var clean = new TriangleMesh();
        clean.Vertices.AddRange(m.Vertices);
        var verts = m.Vertices;
        foreach (var tri in m.Triangles)
        {
            var (a, b, c) = tri;
            // A repeated index, an out-of-range index or a non-finite vertex counts as degenerate
            // and leaves the triangle out of clean; the unsigned casts make negative indices fail
            // the range test too.
            if (a == b || b == c || a == c || (uint)a >= (uint)m.Vertices.Count || (uint)b >= (uint)m.Vertices.Count ||
                (uint)c >= (uint)m.Vertices.Count || !MeshMath.IsFinite(m.Vertices[a]) ||
                !MeshMath.IsFinite(m.Vertices[b]) || !MeshMath.IsFinite(m.Vertices[c]))
            { degenerate++; continue; }
            // Duplicates are counted but still kept in clean; SortedKey ignores winding, so
            // (0,1,2) and (2,1,0) match.
            if (!seenTris.Add(SortedKey(a, b, c))) duplicateCount++;
            clean.Triangles.Add(tri);
        }

        var bb = MeshMath.Bounds(clean);
        double diag = bb.IsEmpty ? 0 : (bb.Max - bb.Min).Length;
        // The zero-area test scales with the squared bounding-box diagonal: a diagonal of 100
        // gives a cross-product limit of 1e-14·100² = 1e-10. Triangles caught here are counted but
        // stay in clean, and those rejected above never reach this test, so none is counted twice.
        double degenerateTol = 1e-14 * diag * diag;
        foreach (var (a, b, c) in clean.Triangles)
            if (((verts[b] - verts[a]).Cross(verts[c] - verts[a])).Length <= degenerateTol) degenerate++;

        var topo = known != null && clean.Triangles.Count == m.Triangles.Count ? known : new MeshTopology(clean);
        int shells;
        var flip = Orient(clean, topo, out var comp, out shells, out int conflicts);
        int inverted = 0;
        // Orient gives the coherence-only flips; OutwardFlips adds whole-shell reversals on top,
        // so outwardFlips[i] says whether triangle i must be reversed from its current winding.
        var outwardFlips = OutwardFlips(clean, comp, shells, flip, ref inverted);
        int outwardFlipCount = 0;
        var innerFlips = new int[shells];
        var shellTriangles = new int[shells];
        // A shell counts as inside-out when more than half of its triangles need reversing: 7 of
        // 12 gives 2·7 = 14 > 12.
        for (int i = 0; i < outwardFlips.Length; i++)
        {
            shellTriangles[comp[i]]++;
            if (!outwardFlips[i]) continue;
            outwardFlipCount++;
            innerFlips[comp[i]]++;
        }

        int outwardFaceShells = 0;
        for (int s = 0; s < shells; s++)
            if (2 * innerFlips[s] > shellTriangles[s]) outwardFaceShells++;
        // Boundary loops are traced only when some edge is open.
        int loops = topo.OpenEdges > 0 ? topo.BoundaryLoops().Count : 0;
        // Vertex and triangle counts come from the input, while topology, volume, area and bounds
        // come from clean, so invalid triangles affect only the counts.
        return new MeshDiagnostics(m.Vertices.Count, m.Triangles.Count, degenerate, duplicateCount,
            topo.OpenEdges, topo.NonManifoldEdges, loops, shells, topo.OrientationConflicts, outwardFlipCount,
            outwardFaceShells, MeshMath.SignedVolume(clean), MeshMath.Area(clean), bb);
    }

    /// <summary>Repairs a copy of the mesh and returns a report. The mesh is re-compacted at the end.</summary>
    public TriangleMesh Repair(TriangleMesh m, out MeshReport report) => Repair(m, out report, out _);

    public TriangleMesh Repair(TriangleMesh input, out MeshReport report, out MeshDiagnostics after)
        => Repair(input, out report, out after, out _);

    /// <summary>
    /// Cleans <paramref name="volume"/> and rebases every paint mask onto the cleaned mesh.
    /// </summary>
    public MeshReport RepairVolume(ModelVolume volume)
    {
        // source maps each output triangle to its input triangle, or to -1.
        var mesh = Repair(volume.Mesh, out var report, out _, out var source);
        // The keys are copied first because the loop replaces dictionary entries.
        foreach (string attribute in volume.Paint.Keys.ToList())
        {
            byte[] old = volume.Paint[attribute];
            // A mask holds one byte per triangle: each new entry takes the byte of its source
            // triangle, and filled-hole triangles or sources beyond the old mask get 0.
            var updated = new byte[source.Length];
            for (int i = 0; i < source.Length; i++)
                updated[i] = source[i] >= 0 && source[i] < old.Length ? old[source[i]] : (byte)0;
            volume.Paint[attribute] = updated;
        }
        volume.Mesh = mesh;
        return report;
    }

    /// <summary>
    /// Cleans the mesh and records, for every output triangle, which input triangle it came from
    /// (<c>-1</c> for triangles created by hole filling).
    /// </summary>
    public TriangleMesh Repair(TriangleMesh input, out MeshReport report, out MeshDiagnostics after, out int[] sourceTriangle)
    {
        var mesh = new TriangleMesh();
        mesh.Vertices.AddRange(input.Vertices);
        var src = new List<int>(input.Triangles.Count);
        var log = new List<string>();
        // Topology is built on demand from the current mesh and cached; each stage that changes
        // mesh.Triangles resets the cache so later stages never read a stale twin table.
        MeshTopology? _topoCache = null;
        MeshTopology Topology() => _topoCache ??= new MeshTopology(mesh);

        int removedInvalid = 0;
        for (int i = 0; i < input.Triangles.Count; i++)
        {
            var (a, b, c) = input.Triangles[i];
            int n = input.Vertices.Count;
            // Unlike Diagnose, this pass keeps triangles with repeated indices; they collapse and
            // are dropped as degenerate during the weld below.
            if ((uint)a >= (uint)n || (uint)b >= (uint)n || (uint)c >= (uint)n ||
                !MeshMath.IsFinite(input.Vertices[a]) || !MeshMath.IsFinite(input.Vertices[b]) || !MeshMath.IsFinite(input.Vertices[c]))
            { removedInvalid++; continue; }
            mesh.Triangles.Add(input.Triangles[i]);
            // src[i] is the input index of mesh triangle i; every later filter keeps src parallel
            // to mesh.Triangles.
            src.Add(i);
        }
        if (removedInvalid > 0) log.Add($"removed {removedInvalid} triangles with invalid indices or coordinates");

        int degenerate = 0;

        // remap sends each old vertex index to its index in unique; triangles whose corners land
        // on one vertex are dropped and counted as degenerate.
        var remap = VertexWelder.WeldMap(mesh.Vertices, 0, out var unique);
        int merged = mesh.Vertices.Count - unique.Count;
        var welded = new List<(int, int, int)>(mesh.Triangles.Count);
        var welded_src = new List<int>(mesh.Triangles.Count);
        for (int i = 0; i < mesh.Triangles.Count; i++)
        {
            var (a, b, c) = mesh.Triangles[i];
            a = remap[a]; b = remap[b]; c = remap[c];
            if (a == b || b == c || a == c) { degenerate++; continue; }
            welded.Add((a, b, c));
            welded_src.Add(src[i]);
        }
        // The mesh is rebuilt on the merged vertex list, so vertex indices no longer match the
        // input from here on.
        mesh = new TriangleMesh();
        mesh.Vertices.AddRange(unique);
        mesh.Triangles.AddRange(welded);
        src = welded_src;
        if (merged > 0) log.Add($"merged {merged} coincident vertices");

        // The mesh object was replaced, so the cache is reset before the border weld reads
        // topology.
        _topoCache = null;
        if (Options.WeldTolerance > 0 && Topology().OpenEdges > 0)
        {
            var topo = Topology();
            var candidates = new HashSet<int>();
            // Only endpoints of half-edges without a twin are candidates, so vertices away from
            // open borders never merge, however close they are.
            for (int c = 0; c < topo.Twin.Length; c++)
                if (topo.Twin[c] == -1) { candidates.Add(topo.From(c)); candidates.Add(topo.To(c)); }

            var welder = new VertexWelder(Options.WeldTolerance);
            var repr = new int[mesh.Vertices.Count];
            var colours = new List<int>();
            for (int i = 0; i < repr.Length; i++) repr[i] = i;
            // Candidates are visited in ascending index order; welder.Add returns colours.Count
            // for the first vertex of a new cluster, which becomes its representative, and later
            // members map to it. Border vertices 4 and 9 within tolerance both get colour 0, and 9
            // maps to 4.
            foreach (int v in candidates.OrderBy(i => i))
            {
                int colour = welder.Add(mesh.Vertices[v]);
                if (colour == colours.Count) { colours.Add(v); continue; }
                repr[v] = colours[colour];
            }
            // Each candidate that did not open a new colour was merged into an earlier vertex.
            int mergedBorder = candidates.Count - colours.Count;
            if (mergedBorder > 0)
            {
                int inputCount = mesh.Triangles.Count;
                var joined = new List<(int, int, int)>(inputCount);
                var joinedSrc = new List<int>(inputCount);
                for (int i = 0; i < inputCount; i++)
                {
                    var (a, b, c) = mesh.Triangles[i];
                    a = repr[a]; b = repr[b]; c = repr[c];
                    if (a == b || b == c || a == c) continue;
                    joined.Add((a, b, c));
                    joinedSrc.Add(src[i]);
                }
                mesh.Triangles.Clear();
                mesh.Triangles.AddRange(joined);
                src = joinedSrc;
                // Triangles collapsed by the border weld are skipped above and added to the
                // degenerate count through the size difference.
                degenerate += inputCount - mesh.Triangles.Count;
                _topoCache = null;
                log.Add($"merged {mergedBorder} near-coincident border vertices (tolerance {Options.WeldTolerance.ToString(CultureInfo.InvariantCulture)} mm)");
            }
        }

        if (degenerate > 0) log.Add($"removed {degenerate} degenerate triangles");

        // A face stitched from two touching bodies leaves a vertex of one flat face in the
        // interior of the other. Splitting the edge at such a T-junction closes the manifold.
        if (Options.FixTJunctions && Topology().OpenEdges > 0)
        {
            var box = MeshMath.Bounds(mesh);
            // The tolerance is the larger of WeldTolerance and 1e-7 times the diagonal, with the
            // diagonal taken as at least 1: a 200 mm diagonal with default options gives max(1e-4,
            // 2e-5) = 1e-4.
            double tol = Math.Max(Options.WeldTolerance, 1e-7 * Math.Max(1.0, box.IsEmpty ? 1.0 : (box.Max - box.Min).Length));
            // src is passed so that every piece of a split triangle keeps the input index of the
            // triangle it replaces.
            int split = SplitTJunctions(mesh, src, tol);
            if (split > 0) { _topoCache = null; log.Add($"closed {split} T-junctions"); }
        }

        if (Options.RemoveDuplicates)
        {
            var unique2 = new HashSet<(int, int, int)>(mesh.Triangles.Count);
            var kept = new List<(int, int, int)>(mesh.Triangles.Count);
            var keptSrc = new List<int>(mesh.Triangles.Count);
            for (int i = 0; i < mesh.Triangles.Count; i++)
            {
                var t = mesh.Triangles[i];
                // The first copy of each vertex set is kept whatever its winding, so two
                // oppositely wound copies of a face also collapse to one.
                if (unique2.Add(SortedKey(t.Item1, t.Item2, t.Item3))) { kept.Add(t); keptSrc.Add(src[i]); }
            }
            int removedDup = mesh.Triangles.Count - kept.Count;
            if (removedDup > 0)
            {
                mesh.Triangles.Clear();
                mesh.Triangles.AddRange(kept);
                src = keptSrc;
                _topoCache = null;
                log.Add($"removed {removedDup} duplicate triangles");
            }
        }

        if (Options.RemoveIsolatedFaces && mesh.Triangles.Count > 0)
        {
            var topo = Topology();
            var kept = new List<(int, int, int)>(mesh.Triangles.Count);
            var keptSrc = new List<int>(mesh.Triangles.Count);
            // A triangle is isolated when none of its three corners has a twin; removal is skipped
            // when it would leave no triangles at all.
            for (int i = 0; i < mesh.Triangles.Count; i++)
                if (topo.Twin[3 * i] != -1 || topo.Twin[3 * i + 1] != -1 || topo.Twin[3 * i + 2] != -1)
                { kept.Add(mesh.Triangles[i]); keptSrc.Add(src[i]); }
            int removedIso = mesh.Triangles.Count - kept.Count;
            if (removedIso > 0 && kept.Count > 0)
            {
                mesh.Triangles.Clear();
                mesh.Triangles.AddRange(kept);
                src = keptSrc;
                _topoCache = null;
                log.Add($"removed {removedIso} isolated triangles");
            }
        }

        // Windings before orientation, kept to count flipped faces; hole filling only appends
        // triangles, so indices below baseline.Count refer to the same faces at the end.
        var baseline = new List<(int, int, int)>(mesh.Triangles);

        // Orientation: make every shell locally coherent, then turn each shell outward.
        int[]? comp = null;
        bool[]? outward = null;
        int shells = 0, conflicts = 0;
        if (Options.FixOrientation)
        {
            // Only coherence flips are applied here; comp and shells are reused by the outward
            // pass unless hole filling changes the triangle set.
            outward = Orient(mesh, Topology(), out comp, out shells, out conflicts);
            if (Apply(mesh, outward) > 0) _topoCache = null;
            if (conflicts > 0) log.Add($"{conflicts} edges could not be oriented consistently (non-orientable surface)");
        }

        // Holes are counted as boundary loops, not as open edges.
        if (Options.FillHoles && Topology().OpenEdges > 0)
        {
            var loops = Topology().BoundaryLoops();
            int filled = 0, triangles = 0, skipped = 0;
            foreach (var loop in loops)
            {
                // Loops with more vertices than MaxHoleEdges are counted as skipped and stay open.
                if (loop.Count > Options.MaxHoleEdges) { skipped++; continue; }
                triangles += FillHole(mesh, loop);
                filled++;
            }
            // The new triangles have no component label, so comp is cleared to force a fresh
            // Orient before shells are turned outward.
            if (filled > 0) { log.Add($"filled {filled} holes with {triangles} triangles"); _topoCache = null; comp = null; }
            if (skipped > 0) log.Add($"left {skipped} holes larger than {Options.MaxHoleEdges} edges open");
        }

        if (Options.FixOutward)
        {
            if (comp == null)
            {
                // Components are recomputed after hole filling or when FixOrientation is off;
                // coherence flips are applied only when FixOrientation is on.
                outward = Orient(mesh, Topology(), out comp, out shells, out conflicts);
                if (Options.FixOrientation && Apply(mesh, outward) > 0) _topoCache = null;
                else if (!Options.FixOrientation) Array.Clear(outward);
            }
            int inv = 0;
            // With an all-false base, volumes are taken from the current winding, which is
            // coherent here whenever FixOrientation is on, and only whole-shell reversals come
            // back.
            var flip = OutwardFlips(mesh, comp, shells, new bool[mesh.Triangles.Count], ref inv);
            if (inv > 0) { Apply(mesh, flip); _topoCache = null; log.Add($"reversed {inv} inside-out shells"); }
        }

        int totalFlipped = 0;
        for (int i = 0; i < baseline.Count; i++)
        {
            var (a0, a1, a2) = baseline[i];
            var (b0, b1, b2) = mesh.Triangles[i];
            // A face counts as unchanged when its indices match up to cyclic rotation, so a face
            // reversed by both orientation passes ends up back at its start and is not counted.
            bool same = (a0 == b0 && a1 == b1 && a2 == b2) || (a0 == b1 && a1 == b2 && a2 == b0) || (a0 == b2 && a1 == b0 && a2 == b1);
            if (!same) totalFlipped++;
        }
        if (totalFlipped > 0) log.Add($"flipped {totalFlipped} faces to a consistent outward winding (in total)");

        // The cache is read before compaction so Diagnose can reuse it; it is null if the last
        // stage reset it.
        var topoKnown = _topoCache;
        // Triangles appended by hole filling have no src entry, so after compaction the list is
        // padded with -1.
        mesh = MeshMath.Compact(mesh);
        while (src.Count < mesh.Triangles.Count) src.Add(-1);
        sourceTriangle = src.ToArray();
        var diag = Diagnose(mesh, topoKnown);
        after = diag;

        if (diag.NonManifoldEdges > 0) log.Add($"{diag.NonManifoldEdges} non-manifold edges remain");
        if (diag.OpenEdges > 0) log.Add($"{diag.OpenEdges} open edges remain");
        if (log.Count == 0) log.Add("no problems found");

        // The flipped count in the report is totalFlipped from this repair, not FlippedFaces of
        // the final diagnosis.
        report = new MeshReport(mesh.Vertices.Count, mesh.Triangles.Count, diag.Manifold, diag.OpenEdges,
            totalFlipped, diag.Shells, diag.Volume, diag.Area, log, diag.NonManifoldEdges, diag.BoundaryLoops);
        return mesh;
    }

    /// <summary>
    /// Splits a boundary edge wherever another vertex lies on it, so that a face stitched
    /// from two coincident shells connects to the flat face it touches. Returns the number
    /// of vertices inserted into edges.
    /// </summary>
    internal static int SplitTJunctions(TriangleMesh mesh, List<int>? src, double tol)
    {
        int split = 0;

        // At most four passes: a pass splits at most one boundary edge per triangle, and the next
        // pass rebuilds topology and re-examines the new pieces.
        for (int pass = 0; pass < 4; pass++)
        {
            var t0 = new MeshTopology(mesh);
            // Splitting ends as soon as no edge is open.
            if (t0.OpenEdges == 0) break;

            var vertices = new HashSet<int>();
            double lengthSum = 0;
            int edges = 0;
            for (int c = 0; c < t0.Twin.Length; c++)
            {
                if (t0.Twin[c] != -1) continue;
                vertices.Add(t0.From(c));
                vertices.Add(t0.To(c));
                lengthSum += (mesh.Vertices[t0.From(c)] - mesh.Vertices[t0.To(c)]).Length;
                edges++;
            }
            // The grid cell is the mean boundary edge length but at least 8·tol: edges averaging 2
            // mm with tol 1e-4 give 2 mm cells.
            double cell = Math.Max(tol * 8, lengthSum / Math.Max(1, edges));

            // Only boundary vertices are hashed, so only they can be inserted into an edge.
            var buckets = new Dictionary<(long, long, long), List<int>>();
            foreach (int v in vertices)
            {
                var key = Cell(mesh.Vertices[v], cell);
                if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<int>();
                list.Add(v);
            }

            var splits = new Dictionary<int, (int Corner, List<(double T, int V)> Inserted)>();
            for (int cBoundary = 0; cBoundary < t0.Twin.Length; cBoundary++)
            {
                if (t0.Twin[cBoundary] != -1) continue;
                int tr = cBoundary / 3;
                // A triangle that already has a split for one edge this pass is skipped; its other
                // boundary edges wait for a later pass.
                if (splits.ContainsKey(tr)) continue;
                int u = t0.From(cBoundary), v = t0.To(cBoundary);
                var A = mesh.Vertices[u]; var B = mesh.Vertices[v];
                var d = B - A; double len2 = d.Dot(d);
                if (len2 <= tol * tol) continue;
                // Scan only cells the segment (thickened by tol) can touch.
                var bMin = Cell(new Vec3(Math.Min(A.X, B.X) - tol, Math.Min(A.Y, B.Y) - tol, Math.Min(A.Z, B.Z) - tol), cell);
                var bMax = Cell(new Vec3(Math.Max(A.X, B.X) + tol, Math.Max(A.Y, B.Y) + tol, Math.Max(A.Z, B.Z) + tol), cell);
                // Edges whose tol-expanded box spans more than 4096 grid cells are skipped, which
                // caps the cells scanned per edge.
                if ((bMax.Item1 - bMin.Item1 + 1) * (bMax.Item2 - bMin.Item2 + 1) * (bMax.Item3 - bMin.Item3 + 1) > 4096) continue;
                List<(double T, int V)>? inside = null;
                for (long ix = bMin.Item1; ix <= bMax.Item1; ix++)
                for (long iy = bMin.Item2; iy <= bMax.Item2; iy++)
                for (long iz = bMin.Item3; iz <= bMax.Item3; iz++)
                {
                    if (!buckets.TryGetValue((ix, iy, iz), out var list)) continue;
                    foreach (int w in list)
                    {
                        if (w == u || w == v) continue;
                        var q = mesh.Vertices[w];
                        // param is the projection of q onto the edge as a fraction of its length;
                        // only points strictly inside by 1e-9 and within tol of the line are kept.
                        // A=(0,0,0), B=(10,0,0), q=(4,0,0) gives param 0.4 and distance 0.
                        double param = (q - A).Dot(d) / len2;
                        if (param <= 1e-9 || param >= 1 - 1e-9) continue;
                        var foot = A + d * param;
                        if ((foot - q).Length > tol) continue;
                        (inside ??= new List<(double, int)>()).Add((param, w));
                    }
                }
                if (inside == null) continue;
                // The corner index tells which edge of the triangle is split; inserted vertices
                // are sorted along the edge so the fan below walks from start to end.
                splits[tr] = (cBoundary % 3, inside.OrderBy(p => p.T).ToList());
            }
            if (splits.Count == 0) break;

            var output = new List<(int, int, int)>(mesh.Triangles.Count + splits.Count * 2);
            var outSrc = src != null ? new List<int>(output.Capacity) : null;
            for (int i = 0; i < mesh.Triangles.Count; i++)
            {
                var (a, b, c) = mesh.Triangles[i];
                if (!splits.TryGetValue(i, out var entry))
                {
                    output.Add((a, b, c));
                    outSrc?.Add(src![i]);
                    continue;
                }
                // The triangle is rotated so the split edge runs o0 to o1 with o2 opposite;
                // rotation keeps its winding.
                int o0 = entry.Corner == 0 ? a : entry.Corner == 1 ? b : c;
                int o1 = entry.Corner == 0 ? b : entry.Corner == 1 ? c : a;
                int o2 = entry.Corner == 0 ? c : entry.Corner == 1 ? a : b;
                // Each inserted vertex closes one child triangle against o2 and the last child
                // ends at o1, so k inserted vertices give k+1 triangles with the original winding:
                // one vertex w gives (o0,w,o2) and (w,o1,o2).
                int current = o0;
                foreach (var (_, inserted) in entry.Inserted)
                {
                    output.Add((current, inserted, o2));
                    outSrc?.Add(src![i]);
                    current = inserted;
                    split++;
                }
                output.Add((current, o1, o2));
                outSrc?.Add(src![i]);
            }
            mesh.Triangles.Clear();
            mesh.Triangles.AddRange(output);
            // src is rewritten in place so the caller's list stays parallel to the new triangle
            // order.
            if (src != null) { src.Clear(); src.AddRange(outSrc!); }
        }
        return split;
    }

    /// <summary>
    /// Each coordinate is divided by the cell size and floored, so negative coordinates get
    /// negative cells: -0.5 with cell 1 gives -1.
    /// </summary>
    private static (long, long, long) Cell(Vec3 p, double cell)
        => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));

    /// <summary>
    /// Three compare-and-swap steps sort the indices into a winding-independent key: (3,1,2)
    /// becomes (1,3,2), then (1,2,3).
    /// </summary>
    private static (int, int, int) SortedKey(int a, int b, int c)
    {
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }

    /// <summary>
    /// Each flagged triangle is reversed by swapping its last two indices; the return value is how
    /// many were reversed.
    /// </summary>
    private static int Apply(TriangleMesh m, bool[] flip)
    {
        int n = 0;
        for (int i = 0; i < flip.Length; i++)
        {
            if (!flip[i]) continue;
            var (a, b, c) = m.Triangles[i];
            m.Triangles[i] = (a, c, b);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Makes triangle orientations locally coherent: two triangles joined by a manifold
    /// edge are wound oppositely. Returns per-triangle flip flags and component labels.
    /// </summary>
    internal static bool[] Orient(TriangleMesh m, MeshTopology topo, out int[] comp, out int count, out int conflicts)
    {
        int n = m.Triangles.Count;
        var flip = new bool[n];
        comp = new int[n];
        for (int i = 0; i < n; i++) comp[i] = -1;
        count = 0;
        conflicts = 0;
        var queue = new Queue<int>();
        var twin = topo.Twin;
        // A breadth-first search from each unlabelled triangle labels one component; the seed
        // keeps its winding and every triangle reached gets a flip derived from the shared edge.
        for (int seed = 0; seed < n; seed++)
        {
            if (comp[seed] >= 0) continue;
            int label = count++;
            comp[seed] = label;
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                int t = queue.Dequeue();
                for (int k = 0; k < 3; k++)
                {
                    int c = 3 * t + k;
                    int twinCorner = twin[c];
                    // Corners without a twin link nothing, so components join only across paired
                    // edges.
                    if (twinCorner < 0) continue;
                    int nb = twinCorner / 3;
                    // Two consistently wound neighbours traverse their shared edge in
                    // opposite directions.
                    bool sameDirection = topo.From(c) == topo.From(twinCorner);
                    // If both corners run the shared edge the same way, the neighbour's flip must
                    // differ from this triangle's; otherwise it must match.
                    bool neighbourFlip = flip[t] ^ sameDirection;
                    if (comp[nb] < 0)
                    {
                        comp[nb] = label;
                        flip[nb] = neighbourFlip;
                        queue.Enqueue(nb);
                    }
                    else if (flip[nb] != neighbourFlip && nb > t)
                    {
                        // A labelled neighbour whose flip disagrees marks an edge that cannot be
                        // oriented; the nb > t test counts each such pair once, from the
                        // lower-indexed triangle.
                        conflicts++;
                    }
                }
            }
        }
        return flip;
    }

    /// <summary>
    /// Decides, per shell, whether a coherently wound shell is wound the wrong way and
    /// reverses it. A shell with negative signed volume is inside-out unless ray parity
    /// places it inside an odd number of other shells; shells without volume stay untouched.
    /// Returns the complete flip set; <paramref name="inverted"/> counts corrections.
    /// </summary>
    internal static bool[] OutwardFlips(TriangleMesh m, int[] comp, int shells, bool[] baseFlip, ref int inverted)
    {
        int n = m.Triangles.Count;
        var flip = (bool[])baseFlip.Clone();
        if (n == 0) return flip;
        var v = m.Vertices;
        var volume = new double[shells];
        var area = new double[shells];
        var pivot = new int[shells];
        var pivotArea = new double[shells];
        System.Array.Fill(pivot, -1);
        // Volumes are summed relative to the first triangle's first vertex rather than the
        // coordinate origin; for a closed shell the total does not depend on this point.
        var origin = v[m.Triangles[0].Item1];
        for (int i = 0; i < n; i++)
        {
            var (a, b, c) = m.Triangles[i];
            // Winding is read as if the base flips were already applied.
            if (baseFlip[i]) (b, c) = (c, b);
            var pa = v[a] - origin; var pb = v[b] - origin; var pc = v[c] - origin;
            int s = comp[i];
            volume[s] += pa.Dot(pb.Cross(pc)) / 6.0;
            var cross = (pb - pa).Cross(pc - pa);
            double triangleArea = cross.Length / 2.0;
            area[s] += triangleArea;
            // The largest triangle of each shell is its pivot; its centroid starts the parity ray.
            if (triangleArea > pivotArea[s]) { pivotArea[s] = triangleArea; pivot[s] = i; }
        }
        var invert = new bool[shells];
        // With one shell nothing can enclose it, so invert stays false.
        if (shells > 1)
        {
            // Crossings against every other shell, counted by shell id: a self-touching
            // shell has several sheets at each contact point and parity is defined on the
            // whole solid, not the individual sheets.
            var everything = new TriangleMesh();
            everything.Vertices.AddRange(v);
            for (int i = 0; i < n; i++)
            {
                var (a, b, c) = m.Triangles[i];
                everything.Triangles.Add(baseFlip[i] ? (a, c, b) : (a, b, c));
            }
            var bvh = new MeshBvh(everything);
            var direction = new Vec3(0.31415926535897931, 0.27182818284590452, 0.91).Normalized();
            var extent = bvh.Bounds;
            // Repeated hits on one other shell closer than epsilon, which scales with the BVH
            // bounds diagonal, count as a single crossing.
            double epsilon = 1e-9 * Math.Max(1.0, (extent.Max - extent.Min).Length);
            for (int target = 0; target < shells; target++)
            {
                // Shells without a pivot or with volume no more than 1e-12·max(1, area) are not
                // tested.
                if (pivot[target] < 0 || Math.Abs(volume[target]) <= 1e-12 * Math.Max(1.0, area[target])) continue;
                var (a, b, c) = m.Triangles[pivot[target]];
                var point = (v[a] + v[b] + v[c]) / 3.0;
                var hits = bvh.RaycastAll(point, direction, 0, double.PositiveInfinity);
                var perShell = new Dictionary<int, (int Count, double T)>();
                foreach (var hit in hits)
                {
                    int other = comp[hit.Triangle];
                    // Hits on the target's own shell are ignored.
                    if (other == target) continue;
                    if (perShell.TryGetValue(other, out var seen))
                    {
                        // Sheets of a neighbouring shell can coincide exactly; they cross
                        // the ray together and must count as one crossing.
                        if (hit.T - seen.T > epsilon) perShell[other] = (seen.Count + 1, hit.T);
                    }
                    else perShell[other] = (1, hit.T);
                }
                int crossedInside = 0;
                // An odd crossing count means that shell encloses the pivot; the target is inside
                // when an odd number of shells enclose it, so a cavity shell inside one outer
                // shell gets invert = true.
                foreach (var pair in perShell) if ((pair.Value.Count & 1) == 1) crossedInside++;
                invert[target] = (crossedInside & 1) == 1;
            }
        }
        var outward = new bool[shells];
        for (int s = 0; s < shells; s++)
        {
            // A shell is reversed when its volume sign disagrees with its role: an outer shell
            // with negative volume, or an enclosed shell with positive volume, so cavities end up
            // wound inward. Near-zero-volume shells are left alone.
            if (Math.Abs(volume[s]) <= 1e-12 * Math.Max(1.0, area[s]) || volume[s] < 0.0 == invert[s]) continue;
            outward[s] = true;
            inverted++;
        }
        for (int i = 0; i < n; i++) if (outward[comp[i]]) flip[i] = !flip[i];
        return flip;
    }

    /// <summary>Fills a closed boundary loop by triangulating the ring.</summary>
    private static int FillHole(TriangleMesh m, List<int> loop)
    {
        int n = loop.Count;
        // Loops under three vertices add nothing; a three-vertex loop becomes one triangle in loop
        // order.
        if (n < 3) return 0;
        if (n == 3) { m.Triangles.Add((loop[0], loop[1], loop[2])); return 1; }

        var pts = new Vec3[n];
        for (int i = 0; i < n; i++) pts[i] = m.Vertices[loop[i]];
        // Triangulator indices refer to ring positions and are mapped back to mesh vertex indices.
        var tris = Triangulator.TriangulateRing3D(pts);
        if (tris != null)
        {
            foreach (var (a, b, c) in tris) m.Triangles.Add((loop[a], loop[b], loop[c]));
            return tris.Count;
        }

        // When the ring cannot be triangulated, fall back to a centroid fan.
        var centroid = Vec3.Zero;
        foreach (var p in pts) centroid += p;
        centroid /= n;
        // The fan vertex is appended to the vertex list and each loop edge gets one triangle to
        // it, so a 4-vertex loop adds 4 triangles around the average of its points.
        int c0 = m.Vertices.Count;
        m.Vertices.Add(centroid);
        for (int i = 0; i < n; i++) m.Triangles.Add((loop[i], loop[(i + 1) % n], c0));
        return n;
    }
}
