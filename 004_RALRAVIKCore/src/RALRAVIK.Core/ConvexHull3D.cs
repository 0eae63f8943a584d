namespace RALRAVIK.Core;

using RALRAVIK.Contracts;

/// <summary>3‑D convex hull via incremental quickhull (one disjoint outside point set per face). Degenerate inputs return an empty hull (<see cref="IsValid"/> false).</summary>
public sealed class ConvexHull3D
{
    /// <summary>The extremal world points (consecutively indexed 0..n‑1).</summary>
    public List<Vec3> Vertices { get; } = new();
    /// <summary>Triangles over <see cref="Vertices"/>; each face's normal points outward.</summary>
    public List<(int A, int B, int C)> Faces { get; } = new();
    /// <summary>Face neighbor ids: neighbor i is the face across edge (i, i+1) mod 3, or −1 when unlinked.</summary>
    public List<(int Na, int Nb, int Nc)> Neighbors { get; } = new();

    /// <summary>False for coplanar/collinear/degenerate inputs (no tetrahedron can be formed).</summary>
    public bool IsValid => Faces.Count >= 4;

    /// <summary>The hull as an indexed <see cref="TriangleMesh"/> (outward normals; a layout/export aid).</summary>
    public TriangleMesh ToMesh()
    {
        var m = new TriangleMesh();
        m.Vertices.AddRange(Vertices);
        m.Triangles.AddRange(Faces);
        return m;
    }

    /// <summary>Build over the vertices used by <paramref name="mesh"/>.</summary>
    public static ConvexHull3D Build(TriangleMesh mesh)
    {
        bool[] used = MeshMath.UsedVertices(mesh);
        // Hull vertex ids index this filtered list, not mesh.Vertices.
        return Build(mesh.Vertices.Where((_, i) => used[i]).ToList());
    }

    /// <summary>Build over arbitrary points. Non-finite points and exact duplicates are dropped; a 1e-10·diag tolerance decides visibility.</summary>
    public static ConvexHull3D Build(IReadOnlyList<Vec3> input)
    {
        var hull = new ConvexHull3D();

        // Hull vertex ids index the deduplicated point set, so the extremes are found over that set.
        var welder = new VertexWelder(0, input.Count);
        foreach (var p in input)
            if (MeshMath.IsFinite(p)) welder.Add(p);
        var pts = welder.Vertices;
        int n = pts.Count;
        // Fewer than four distinct points cannot span a tetrahedron.
        if (n < 4) return hull;

        // Tolerance relative to the diagonal, floored by the round-off of the largest coordinate.
        double maxAbs = 0;
        var bb = BBox3.Empty;
        foreach (var p in pts)
        {
            bb = bb.Include(p);
            maxAbs = Math.Max(maxAbs, Math.Max(Math.Abs(p.X), Math.Max(Math.Abs(p.Y), Math.Abs(p.Z))));
        }
        double diag = (bb.Max - bb.Min).Length;
        if (diag == 0) return hull;
        // diag 10 gives 1e-9. With maxAbs 1e6 the floor is 1.2e-8 and wins, so far-off clouds get
        // a wider tolerance.
        double eps = Math.Max(1e-10 * diag, 4e-15 * maxAbs * 3);

        // Seed: the six coordinate extremes, the most mutually distant pair, the farthest
        // point off that line, then the farthest off that plane — a full-dimension quadruple.
        int[] extremes = new int[6];        // xmin, xmax, ymin, ymax, zmin, zmax
        for (int i = 0; i < n; i++)
        {
            var p = pts[i];
            if (p.X < pts[extremes[0]].X) extremes[0] = i;
            if (p.X > pts[extremes[1]].X) extremes[1] = i;
            if (p.Y < pts[extremes[2]].Y) extremes[2] = i;
            if (p.Y > pts[extremes[3]].Y) extremes[3] = i;
            if (p.Z < pts[extremes[4]].Z) extremes[4] = i;
            if (p.Z > pts[extremes[5]].Z) extremes[5] = i;
        }
        int e0 = -1, e1 = -1; double bestD = -1;
        for (int a = 0; a < 6; a++)
            for (int b = a + 1; b < 6; b++)
            {
                double d = (pts[extremes[a]] - pts[extremes[b]]).Length;
                // A positive diag means some axis has a range, so the best pair is apart and
                // lineDir can be normalised.
                if (d > bestD) { bestD = d; e0 = extremes[a]; e1 = extremes[b]; }
            }

        Vec3 lineDir = (pts[e1] - pts[e0]).Normalized();
        int e2 = -1; bestD = -1;
        for (int i = 0; i < n; i++)
        {
            Vec3 d = pts[i] - pts[e0];
            Vec3 perp = d - lineDir * d.Dot(lineDir);   // distance from the line e0->e1
            double len = perp.Length;
            if (len > bestD) { bestD = len; e2 = i; }
        }
        if (bestD <= eps) return hull;                      // collinear

        Vec3 n0 = ((pts[e1] - pts[e0]).Cross(pts[e2] - pts[e0])).Normalized();
        int e3 = -1; bestD = -1;
        for (int i = 0; i < n; i++)
        {
            double d = Math.Abs(n0.Dot(pts[i] - pts[e0]));
            if (d > bestD) { bestD = d; e3 = i; }
        }
        if (bestD <= eps) return hull;                      // coplanar

        var faces = new List<Face>();
        // orient the tetrahedron so its face normals point away from e3's side
        if (((pts[e1] - pts[e0]).Cross(pts[e2] - pts[e0])).Dot(pts[e3] - pts[e0]) > 0) (e1, e2) = (e2, e1);
        faces.Add(MakeFace(e0, e1, e2)); faces.Add(MakeFace(e0, e3, e1));
        faces.Add(MakeFace(e1, e3, e2)); faces.Add(MakeFace(e2, e3, e0));
        // Consistent winding means each edge occurs once in each direction, so every edge finds
        // its reverse.
        LinkAll(faces, new[] { 0, 1, 2, 3 });
        var seed = new[] { 0, 1, 2, 3 };  // seed the disjoint outside sets
        // Each point goes to at most one face, the one it is farthest above. Points within eps of
        // every face are discarded for good.
        for (int i = 0; i < n; i++) if (i != e0 && i != e1 && i != e2 && i != e3) Assign(faces, seed, pts, i, eps);

        var stack = new Stack<int>(seed.Where(f => faces[f].Outside != null && faces[f].Outside.Count > 0));
        var worklist = new List<int>();
        var stamped = new List<int>();
        int stamp = 0;
        while (stack.Count > 0)
        {
            int fi = stack.Pop();
            var f = faces[fi];
            // Faces killed after being pushed can still be on the stack.
            if (f.Dead || f.Outside == null || f.Outside.Count == 0) continue;
            // the face's farthest outside point becomes the new apex
            int apex = -1; double bestFar = -1;
            // The farthest outside point is surely a vertex of the final hull.
            foreach (int i in f.Outside) { double d = f.Dist(pts[i]); if (d > bestFar) { bestFar = d; apex = i; } }
            Vec3 V = pts[apex];

            // Flood the conflict region: faces that can see the apex
            stamp++;
            while (stamped.Count < faces.Count) stamped.Add(0);
            worklist.Clear();
            var flood = new Stack<int>(); flood.Push(fi); stamped[fi] = stamp;
            while (flood.Count > 0)
            {
                int c = flood.Pop(); worklist.Add(c);
                for (int k = 0; k < 3; k++)
                {
                    int nb = faces[c].Nb(k);
                    // Visibility needs more than eps, so faces nearly coplanar with the apex
                    // survive. The region stays connected from fi.
                    if (nb >= 0 && stamped[nb] != stamp && faces[nb].Dist(V) > eps)
                    {
                        stamped[nb] = stamp; flood.Push(nb);
                    }
                }
            }

            // Horizon: each edge shared by exactly one conflict face and one survivor
            var horizon = new List<(int u, int v, int neighbor)>();
            foreach (int c in worklist)
                for (int k = 0; k < 3; k++)
                {
                    int nb = faces[c].Nb(k);
                    // An unstamped neighbour is a survivor. (u, v) follows the conflict face's
                    // winding, so (u, v, apex) keeps outward normals.
                    if (nb >= 0 && stamped[nb] != stamp)
                        horizon.Add((faces[c].V(k), faces[c].V((k + 1) % 3), nb));
                }

            // Patch the horizon with new faces (u, v, apex); the survivor's link across (v, u)
            // is redirected to the new face.
            var newbyU = new Dictionary<int, int>(); var newbyV = new Dictionary<int, int>();
            var patch = new List<int>(horizon.Count);
            foreach (var h in horizon)
            {
                var nf = MakeFace(h.u, h.v, apex);
                int id = faces.Count;
                faces.Add(nf); patch.Add(id);
                nf.NAB = h.neighbor;        // edge (u,v): the survivor
                var live = faces[h.neighbor];
                for (int k = 0; k < 3; k++)
                    if (live.V(k) == h.v && live.V((k + 1) % 3) == h.u) { live.SetNb(k, id); break; }
                // The horizon is one closed loop, so each vertex starts one horizon edge and ends
                // one.
                newbyU[h.u] = id; newbyV[h.v] = id;
            }
            foreach (int id in patch)
            {
                var nf = faces[id];
                nf.NBC = newbyU.TryGetValue(nf.B, out int a) ? a : -1;   // edge (v,apex): next patch face's u==b
                nf.NCA = newbyV.TryGetValue(nf.A, out int b) ? b : -1;   // edge (apex,u): previous patch face's v==a
            }
            foreach (int c in worklist)
            {
                var victim = faces[c]; victim.Dead = true;
                if (victim.Outside != null)
                    foreach (int i in victim.Outside) if (i != apex) { Assign(faces, patch, pts, i, eps); }
                victim.Outside = null;
            }
            foreach (int id in patch)
                if (faces[id].Outside != null && faces[id].Outside.Count > 0) { stack.Push(id); }
        }

        // Compact the dead faces and renumber neighbour links.
        var map = new Dictionary<int, int>();
        var newIndex = new int[faces.Count];
        Array.Fill(newIndex, -1);
        int kept = 0;
        // Survivors are numbered first, so links can be renumbered in the same order the faces are
        // written.
        for (int i = 0; i < faces.Count; i++) if (!faces[i].Dead) { newIndex[i] = kept++; }
        for (int i = 0; i < faces.Count; i++)
        {
            var f = faces[i];
            if (f.Dead) continue;
            // Vertices are numbered in first-use order, so only vertices of surviving faces are
            // emitted.
            hull.Faces.Add((hullVtx(f.A), hullVtx(f.B), hullVtx(f.C)));
            hull.Neighbors.Add((f.NAB >= 0 ? newIndex[f.NAB] : -1, f.NBC >= 0 ? newIndex[f.NBC] : -1, f.NCA >= 0 ? newIndex[f.NCA] : -1));
        }
        return hull;

        Face MakeFace(int a, int b, int c)
        {
            var f = new Face { A = a, B = b, C = c };
            var raw = (pts[b] - pts[a]).Cross(pts[c] - pts[a]);
            double l = raw.Length;
            f.N = l > 0 ? raw / l : Vec3.Zero;
            // A degenerate triangle gets a zero normal, so Dist is always 0 and the face never
            // sees a point.
            f.D = f.N.Dot(pts[a]);
            return f;
        }

        int hullVtx(int v)
        {
            if (!map.TryGetValue(v, out int id))
            {
                id = hull.Vertices.Count;
                map[v] = id;
                hull.Vertices.Add(pts[v]);
            }
            return id;
        }
    }

    private static void Assign(List<Face> faces, IEnumerable<int> candidates, List<Vec3> pts, int pi, double eps)
    {
        // Starting at eps means a point must clear the tolerance to be owned.
        int owner = -1; double d = eps;
        foreach (int fi in candidates)
        {
            double dist = faces[fi].Dist(pts[pi]);
            if (dist > d) { d = dist; owner = fi; }
        }
        if (owner >= 0) (faces[owner].Outside ??= new List<int>()).Add(pi);
    }

    private static void LinkAll(List<Face> faces, int[] ids)
    {
        var edges = new Dictionary<(int, int), (int face, int edge)>();
        foreach (int fi in ids)
            for (int k = 0; k < 3; k++)
                edges[(faces[fi].V(k), faces[fi].V((k + 1) % 3))] = (fi, k);
        foreach (int fi in ids)
            for (int k = 0; k < 3; k++)
                if (edges.TryGetValue((faces[fi].V((k + 1) % 3), faces[fi].V(k)), out var opp))
                    faces[fi].SetNb(k, opp.face);
    }

    private sealed class Face
    {
        public int A, B, C;
        public Vec3 N;
        public double D;                 // n·p == D
        public int NAB = -1, NBC = -1, NCA = -1; // neighbor across (A,B), (B,C), (C,A)
        public List<int>? Outside;       // outside points owned by this face
        public bool Dead;

        /// <summary>
        /// Positive means p is on the outward side.
        /// </summary>
        public double Dist(Vec3 p) => N.Dot(p) - D;
        public int Nb(int i) => i == 0 ? NAB : i == 1 ? NBC : NCA;
        public void SetNb(int i, int f)
        {
            if (i == 0) NAB = f;
            else if (i == 1) NBC = f;
            else NCA = f;
        }
        public int V(int i) => i == 0 ? A : i == 1 ? B : C;
    }
}
