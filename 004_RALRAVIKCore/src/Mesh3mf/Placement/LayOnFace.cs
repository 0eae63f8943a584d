using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Place a model flat on its bed: pick one of its planar faces, align that face's outward
/// normal with straight down -Z, then translate so the lowest point touches Z = 0.
///
/// Candidates come from the model's convex hull: coplanar hull facets are grouped into one
/// face each, and the mesh triangles lying in that plane are recorded as the face's contact
/// region. When no valid hull can be built, coplanar groups of the mesh's own triangles are
/// used instead.
/// </summary>
public static class LayOnFace
{
    /// <summary>
    /// Up to <paramref name="maxCount"/> distinct candidate bed faces, biggest flat area first.
    /// <paramref name="includeUnstable"/> also returns faces that would tip over; the default
    /// is only faces the model would rest on.
    /// </summary>
    public static List<FlatFace> Candidates(
        TriangleMesh mesh,
        int maxCount = 32,
        double angleToleranceDeg = 1.0,
        double minArea = 0.0,
        bool includeUnstable = false)
    {
        var result = new List<FlatFace>();
        // An empty mesh yields no candidates, so no hull is built from nothing.
        if (mesh.Triangles.Count == 0) return result;

        var hull = ConvexHull3D.Build(mesh);
        if (!hull.IsValid)
            return MeshFaceCandidates(mesh, maxCount, angleToleranceDeg, minArea, includeUnstable);

        var v = mesh.Vertices;
        var bounds = MeshMath.Bounds(mesh);
        // Tolerances scale with the bounding-box diagonal, floored at 1e-9. A 100 mm diagonal
        // gives distTol = 0.01 + 1e-6.
        var scale = System.Math.Max(1e-9, (bounds.Max - bounds.Min).Length);
        var distTol = 1e-4 * scale + 1e-6;
        // 1° gives cosTol ≈ 0.99985. Neighbours whose normals' dot product falls below it are not
        // coplanar.
        var cosTol = System.Math.Cos(angleToleranceDeg * System.Math.PI / 180.0);

        var hv = hull.Vertices;
        var h = hull.Faces.Count;
        var normal = new Vec3[h];
        var area = new double[h];
        for (var f = 0; f < h; f++)
        {
            var (a, b, c) = hull.Faces[f];
            var raw = MeshMath.RawNormal(hv[a], hv[b], hv[c]);
            var len = raw.Length;
            area[f] = len / 2.0;
            // Degenerate facets get a zero normal and zero area, so they never seed a group.
            normal[f] = len > 0.0 ? raw / len : Vec3.Zero;
        }

        // Flood-fill coplanar hull facets into groups, seeding from the largest facet.
        var group = new int[h];
        System.Array.Fill(group, -1);
        var groups = new List<List<int>>();
        // Seeding largest first makes each group's reference plane the plane of its biggest facet.
        foreach (var seed in Enumerable.Range(0, h).OrderByDescending(f => area[f]))
        {
            if (group[seed] >= 0 || area[seed] == 0.0) continue;
            var members = new List<int> { seed };
            group[seed] = groups.Count;
            var seedNormal = normal[seed];
            var seedDist = seedNormal.Dot(hv[hull.Faces[seed].Item1]);
            // members grows while it is walked, so this is a breadth-first flood over facet
            // adjacency.
            for (var i = 0; i < members.Count; i++)
            {
                var (n1, n2, n3) = hull.Neighbors[members[i]];
                foreach (var nb in new[] { n1, n2, n3 })
                {
                    if (nb < 0 || group[nb] >= 0) continue;
                    var (a, b, c) = hull.Faces[nb];
                    // A zero-area neighbour has no usable normal, so only its vertex distances
                    // decide whether it joins.
                    if (area[nb] > 0.0 && normal[nb].Dot(seedNormal) < cosTol) continue;
                    // Distances are measured against the seed's plane, not the neighbour's, so
                    // small tilts cannot accumulate along a chain of facets.
                    if (System.Math.Abs(seedNormal.Dot(hv[a]) - seedDist) > distTol
                        || System.Math.Abs(seedNormal.Dot(hv[b]) - seedDist) > distTol
                        || System.Math.Abs(seedNormal.Dot(hv[c]) - seedDist) > distTol) continue;
                    group[nb] = groups.Count;
                    members.Add(nb);
                }
            }
            groups.Add(members);
        }

        var centroid = MeshMath.Centroid(mesh);
        var faces = new List<FlatFace>();
        foreach (var members in groups)
        {
            var weighted = Vec3.Zero;
            var total = 0.0;
            foreach (var f in members)
            {
                weighted += normal[f] * area[f];
                total += area[f];
            }
            // The total > 0 check drops groups made only of degenerate facets, even when minArea
            // is 0 or negative.
            if (total < minArea || total <= 0.0) continue;

            var n = weighted.Normalized();
            var verts = members
                .SelectMany(f => new[] { hull.Faces[f].Item1, hull.Faces[f].Item2, hull.Faces[f].Item3 })
                .Distinct()
                .ToList();
            // The offset is the outermost extent along n, so the plane n·x = offset touches the
            // hull from outside.
            var offset = verts.Max(i => n.Dot(hv[i]));
            var (u, w) = Triangulator.Basis(n);
            var outline = ConvexHull2D.Hull(verts.Select(i => new Vec2(hv[i].Dot(u), hv[i].Dot(w))));

            // Stable when the centroid projects inside the face's outline.
            var inside = ConvexHull2D.InsideMargin(outline, new Vec2(centroid.Dot(u), centroid.Dot(w)));
            // A centroid exactly on the outline (margin 0) counts as unstable.
            var stable = inside > 0.0;
            if (stable || includeUnstable)
            {
                // Area here is the outline's area, which can exceed the area of mesh triangles
                // actually in contact. Triangles is filled in below.
                faces.Add(new FlatFace(n, offset, System.Math.Abs(ConvexHull2D.SignedArea(outline)), System.Array.Empty<int>(), stable, inside)
                {
                    Outline = outline.Select(p => n * offset + u * p.X + w * p.Y).ToList(),
                });
            }
        }

        // Record which mesh triangles actually lie in each chosen plane, facing the same way.
        foreach (var face in faces.OrderByDescending(f => f.Area).Take(maxCount))
        {
            var triangles = new List<int>();
            var contact = 0.0;
            for (var t = 0; t < mesh.Triangles.Count; t++)
            {
                var (a, b, c) = mesh.Triangles[t];
                // A triangle counts only if all three of its vertices lie within distTol of the
                // face plane.
                if (System.Math.Abs(face.Normal.Dot(v[a]) - face.Offset) > distTol
                    || System.Math.Abs(face.Normal.Dot(v[b]) - face.Offset) > distTol
                    || System.Math.Abs(face.Normal.Dot(v[c]) - face.Offset) > distTol) continue;
                var raw = MeshMath.RawNormal(v[a], v[b], v[c]);
                // Triangles in the plane that face the other way, or are degenerate with a zero
                // raw normal, are not contact.
                if (raw.Dot(face.Normal) <= 0.0) continue;
                triangles.Add(t);
                contact += raw.Length / 2.0;
            }
            result.Add(face with { Triangles = triangles, ContactArea = contact });
        }
        return result;
    }

    /// <summary>
    /// Fallback when no convex hull is available: groups edge-connected coplanar triangles of
    /// the mesh itself into candidate faces.
    /// </summary>
    private static List<FlatFace> MeshFaceCandidates(
        TriangleMesh mesh,
        int maxCount,
        double angleToleranceDeg,
        double minArea,
        bool includeUnstable)
    {
        var n = mesh.Triangles.Count;
        var result = new List<FlatFace>();
        if (n == 0) return result;

        var v = mesh.Vertices;
        var bounds = MeshMath.Bounds(mesh);
        var scale = System.Math.Max(1e-9, (bounds.Max - bounds.Min).Length);
        var distTol = 1e-4 * scale + 1e-6;
        var cosTol = System.Math.Cos(angleToleranceDeg * System.Math.PI / 180.0);

        var normal = new Vec3[n];
        var area = new double[n];
        var dist = new double[n];
        for (var t = 0; t < n; t++)
        {
            var (a, b, c) = mesh.Triangles[t];
            var raw = MeshMath.RawNormal(v[a], v[b], v[c]);
            var len = raw.Length;
            area[t] = len / 2.0;
            normal[t] = len > 0.0 ? raw / len : Vec3.Zero;
            // Each triangle's plane offset is taken through its centroid.
            dist[t] = normal[t].Dot((v[a] + v[b] + v[c]) / 3.0);
        }

        var topo = new MeshTopology(mesh);
        var uf = new UnionFind(n);
        for (var e = 0; e < topo.Twin.Length; e++)
        {
            var tw = topo.Twin[e];
            // Half-edge e belongs to triangle e / 3. Negative twins are open edges, and tw < e
            // skips the second half of each pair so each edge is tested once.
            if (tw < 0 || tw < e) continue;
            var a = e / 3; var b = tw / 3;
            // Degenerate triangles never join, so they stay as zero-area singleton clusters and
            // are dropped below.
            if (area[a] != 0.0 && area[b] != 0.0
                && normal[a].Dot(normal[b]) >= cosTol
                && System.Math.Abs(dist[a] - normal[a].Dot(v[mesh.Triangles[b].Item1])) <= distTol)
                uf.Union(a, b);
        }
        // Labels run from 0 to nc - 1, and the arrays below are indexed by them.
        var label = uf.Labels(out var nc);

        var catArea = new double[nc];
        var catNormal = new Vec3[nc];
        var catDist = new double[nc];
        for (var t = 0; t < n; t++)
        {
            var c = label[t];
            catArea[c] += area[t];
            catNormal[c] += normal[t] * area[t];
            catDist[c] += dist[t] * area[t];
        }

        // Merge clusters that lie on the same plane.
        var clusters = new List<(Vec3 N, double D, double Area, List<int> Members)>();
        // Only the largest max(64, maxCount * 8) clusters are considered, which is 256 for the
        // default maxCount of 32.
        foreach (var c in Enumerable.Range(0, nc).Where(c => catArea[c] > 0.0)
                                    .OrderByDescending(c => catArea[c]).Take(System.Math.Max(64, maxCount * 8)).ToList())
        {
            var plainNormal = catNormal[c].Normalized();
            // This gives the area-weighted mean offset of the cluster's plane.
            var d = catDist[c] / catArea[c];
            // Coplanar clusters that share no edge, such as separate feet on one plane, merge
            // here. The merged group keeps the plane of its first, largest cluster.
            var at = clusters.FindIndex(g => g.N.Dot(plainNormal) >= cosTol && System.Math.Abs(g.D - d) <= distTol);
            if (at < 0) clusters.Add((plainNormal, d, catArea[c], new List<int> { c }));
            else { var g = clusters[at]; g.Members.Add(c); clusters[at] = (g.N, g.D, g.Area + catArea[c], g.Members); }
        }

        var members = new Dictionary<int, List<int>>();
        for (var t = 0; t < n; t++)
        {
            if (!members.TryGetValue(label[t], out var list))
                members[label[t]] = list = new List<int>();
            list.Add(t);
        }
        var centroid = MeshMath.Centroid(mesh);
        // Only vertices referenced by a triangle can rise above a plane.
        var used = MeshMath.UsedVertices(mesh);

        // Largest first; stops once maxCount faces have been found.
        foreach (var g in clusters.OrderByDescending(g => g.Area))
        {
            // Clusters come in descending area, so once one is below minArea the rest are too.
            if (g.Area < minArea) break;

            // A plane that other vertices of the mesh rise above cannot be rested on.
            var highest = double.MinValue;
            for (var i = 0; i < v.Count; i++)
                if (used[i])
                {
                    var d = g.N.Dot(v[i]);
                    if (d > highest) highest = d;
                }
            // Any used vertex more than distTol beyond the plane along N means the model cannot
            // rest on it.
            if (highest > g.D + distTol) continue;

            var (u, w) = Triangulator.Basis(g.N);
            var mine = g.Members.SelectMany(c => members[c]).ToList();

            // The flat region is outlined by the hull of the cluster's own triangles.
            var projected = new List<Vec2>(mine.Count * 3);
            foreach (var t in mine)
            {
                var (a, b, c) = mesh.Triangles[t];
                foreach (var i in new[] { a, b, c })
                    projected.Add(new Vec2(v[i].Dot(u), v[i].Dot(w)));
            }
            // With merged clusters the outline spans all of their triangles, bridging the gaps
            // between them.
            var outline = ConvexHull2D.Hull(projected);

            // Stable when the centroid projects inside the face's outline.
            var inside = ConvexHull2D.InsideMargin(outline, new Vec2(centroid.Dot(u), centroid.Dot(w)));
            var stable = inside > 0.0;
            if (stable || includeUnstable)
            {
                // Area and ContactArea are both the triangle sum here, unlike the hull path where
                // Area is the outline's.
                result.Add(new FlatFace(g.N, g.D, g.Area, mine, stable, inside)
                {
                    ContactArea = g.Area,
                    Outline = outline.Select(p => g.N * g.D + u * p.X + w * p.Y).ToList(),
                });
                // Only accepted faces count toward maxCount.
                if (result.Count >= maxCount) break;
            }
        }
        return result;
    }

    /// <summary>
    /// The transform that puts <paramref name="mesh"/> on <paramref name="faceNormal"/>'s
    /// underside: rotate about the mesh's centroid so the face points straight down, then drop
    /// the lowest point to Z=0.
    /// </summary>
    public static Transform3 TransformFor(TriangleMesh mesh, Vec3 faceNormal)
    {
        var centroid = MeshMath.Centroid(mesh);
        // Moving the centroid to the origin first keeps the rotation from displacing it.
        var rotate = Transform3.Translation(centroid)
            * TransformUtil.RotationBetween(faceNormal, -Vec3.UnitZ)
            * Transform3.Translation(-centroid);
        // These are the bounds of the rotated mesh. Shifting by -lowest puts its minimum Z at 0,
        // e.g. lowest = -12.5 gives a lift of +12.5.
        var lowest = MeshMath.Bounds(mesh, rotate).Min.Z;
        return Transform3.Translation(new Vec3(0, 0, -lowest)) * rotate;
    }

    /// <summary>
    /// Only the face normal is used; offset and outline are ignored.
    /// </summary>
    public static Transform3 TransformFor(TriangleMesh mesh, FlatFace face) => TransformFor(mesh, face.Normal);

    /// <summary>Transform <paramref name="o"/> so its chosen face sits flat on the bed at Z=0.</summary>
    public static void Apply(ModelObject o, FlatFace face) =>
        Placement.Apply(o, TransformFor(MeshMath.WorldMesh(o), face.Normal));

    /// <summary>
    /// Lays the object on its largest stable face, or on its largest candidate face when none
    /// is stable. Returns the face used, or null when there was none.
    /// </summary>
    public static FlatFace LayOnLargestFace(ModelObject o)
    {
        // The world-space mesh means the transform is computed against the object's current
        // placement.
        var mesh = MeshMath.WorldMesh(o);
        var candidates = Candidates(mesh, includeUnstable: false);
        // Candidates come largest first, so the first stable one is the largest stable face.
        var best = candidates.FirstOrDefault(f => f.Stable) ?? candidates.FirstOrDefault();
        if (best is not null) Placement.Apply(o, TransformFor(mesh, best.Normal));
        return best;
    }
}
