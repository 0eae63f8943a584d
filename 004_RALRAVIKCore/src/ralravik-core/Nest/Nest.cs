/*
 * Packs item footprints onto a rectangular or circular bed. Each item is turned into bit masks,
 * and the items are placed greedily, largest area first, at the free grid point nearest a target.
 * Prepare centres every item on its centroid. Rasterize turns a rotated item into a Raster through
 * FillPolygon, MarkTriangle and an optional Dilate. Greedy scans distance-sorted candidate points
 * with Fits and commits each choice with Stamp into a packed grid shared for the rest of that run.
 * Pack may rerun Greedy from the bed corner, and NestObjects turns the results into transforms on
 * model objects.
 */
using System.Runtime.InteropServices;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Core;

public static class Nest
{
    /// <summary>
    /// Carries either polygons or a world mesh. Prepare uses Polygons whenever it is non-null and
    /// otherwise dereferences Mesh, so an item with neither set fails there.
    /// </summary>
    public sealed class Item
    {
        public IReadOnlyList<ExPolygon>? Polygons { get; init; }
        public TriangleMesh? Mesh { get; init; }
        public static Item FromPolygons(IReadOnlyList<ExPolygon> p) => new() { Polygons = p };
        public static Item FromMesh(TriangleMesh worldMesh) => new() { Mesh = worldMesh };
    }

    public static List<ArrangeResult> Pack(IReadOnlyList<IReadOnlyList<ExPolygon>> footprints, NestOptions? options = null)
        => Pack(footprints.Select(Item.FromPolygons).ToList(), options ?? new NestOptions());

    /// <summary>
    /// Results come back in the same order as items, so result i belongs to item i. The items are
    /// prepared once and reused by both Greedy runs.
    /// </summary>
    public static List<ArrangeResult> Pack(IReadOnlyList<Item> items, NestOptions opt)
    {
        var prep = items.Select(it => Prepare(it)).ToList();
        // The default target is the circle centre or the middle of the rectangle. It is also the
        // point the corner fallback recentres on, even when opt.Target was given, although the
        // fallback is skipped in that case.
        var target = opt.Shape == BedShape.Circle ? opt.CircleCenter : (opt.BedMin + opt.BedMax) * 0.5;
        var results = Greedy(prep, opt, opt.Target ?? target);
        int placed = results.Count(r => r.Placed);

        // When the centred layout leaves items unplaced, try a layout anchored at the bed
        // corner and keep it only when it places more items.
        if (placed < items.Count && opt.Shape == BedShape.Rectangle && !opt.Target.HasValue)
        {
            // Anchoring at BedMin plus EdgeMargin makes the candidate order favour packing outward
            // from the corner, which can leave room for items the centred pass rejected.
            var moved = Greedy(prep, opt, opt.BedMin + new Vec2(opt.EdgeMargin, opt.EdgeMargin));
            if (moved.Count(r => r.Placed) > placed)
            {
                // Recentre the corner anchored layout on the bed.
                var moveMin = new Vec2(double.MaxValue, double.MaxValue);
                // The bounding box covers the rotated and translated Points of every placed item,
                // the same points Rasterize bounds its masks with, starting from inverted
                // extremes.
                var moveMax = new Vec2(double.MinValue, double.MinValue);
                for (int i = 0; i < items.Count; i++)
                {
                    if (!moved[i].Placed) continue;
                    foreach (var p in prep[i].Points)
                    {
                        var t = Rot(p, moved[i].Rotation) + moved[i].Position;
                        moveMin = new(Math.Min(moveMin.X, t.X), Math.Min(moveMin.Y, t.Y));
                        moveMax = new(Math.Max(moveMax.X, t.X), Math.Max(moveMax.Y, t.Y));
                    }
                }
                // The shift moves the box centre onto the target. For example, a box from (10,10)
                // to (110,60) on a bed centred at (125,105) is shifted by (65,70). Only placed
                // results are moved, by one common translation.
                var shift = target - new Vec2((moveMin.X + moveMax.X) / 2, (moveMin.Y + moveMax.Y) / 2);
                for (int i = 0; i < items.Count; i++)
                {
                    if (moved[i].Placed)
                        moved[i] = moved[i] with { Position = moved[i].Position + shift };
                }
                results = moved;
            }
        }

        return results;
    }
    /// <summary>
    /// Returns the number of objects that received a placement. Objects that did not fit are left
    /// untouched.
    /// </summary>
    public static int NestObjects(IReadOnlyList<ModelObject> objects, NestOptions? options = null)
    {
        var opt = options ?? new NestOptions();
        var items = objects.Select(o => Item.FromMesh(MeshMath.WorldMesh(o))).ToList();
        var results = Pack(items, opt);
        int placed = 0;
        for (int i = 0; i < objects.Count; i++)
        {
            var r = results[i];
            if (!r.Placed) continue;
            placed++;
            // Transforms apply right to left: the footprint centroid is moved to the origin,
            // rotated about Z by the chosen angle, then moved to the packed position. The centroid
            // therefore lands exactly on r.Position.
            Placement.Apply(objects[i],
                Transform3.Translation(new Vec3(r.Position.X, r.Position.Y, 0)) *
                Transform3.Rotation(Vec3.UnitZ, r.Rotation) *
                Transform3.Translation(new Vec3(-r.Centroid.X, -r.Centroid.Y, 0)));
        }
        return placed;
    }

    /// <summary>
    /// Builds a mesh shadow on the XY plane by projecting every triangle and taking the union of
    /// the projections.
    /// </summary>
    public static List<ExPolygon> Footprint(TriangleMesh world)
    {
        var faces = new List<Polygon2>(world.Triangles.Count);
        var v = world.Vertices;
        foreach (var (t0, t1, t2) in world.Triangles)
        {
            var a = new Vec2(v[t0].X, v[t0].Y);
            var b = new Vec2(v[t1].X, v[t1].Y);
            var c = new Vec2(v[t2].X, v[t2].Y);
            // A zero cross product means the projected triangle is edge-on and has no area.
            // Otherwise the vertex order is swapped where needed, so every face added is
            // counterclockwise before the union.
            var cross = (b - a).Cross(c - a);
            if (cross == 0) continue;
            faces.Add(cross > 0 ? new Polygon2(new[] { a, b, c }) : new Polygon2(new[] { a, c, b }));
        }
        return PolyOps.Union(faces, false);
    }

    /// <summary>
    /// Holds an item in its own centroid frame. Points bounds the item: contour vertices for
    /// polygon items, convex hull vertices for mesh items. Polys is set only for polygon items and
    /// Tris is filled only for mesh items.
    /// </summary>
    private sealed class Prepared
    {
        public Vec2 Centroid;
        public double Area;
        public List<Vec2> Points = new();
        public List<ExPolygon>? Polys;
        public List<(Vec2 A, Vec2 B, Vec2 C)> Tris = new();
    }

    private static Prepared Prepare(Item it)
    {
        var p = new Prepared();
        if (it.Polygons != null)
        {
            // Shoelace sums over every ring: a accumulates twice the signed area, and mx and my
            // the first moments. Each ring adds with its own sign.
            double a = 0, mx = 0, my = 0;
            foreach (var e in it.Polygons)
            foreach (var r in new[] { e.Contour }.Concat(e.Holes))
            {
                int m = r.Points.Count;
                for (int i = 0; i < m; i++)
                {
                    var q0 = r.Points[i]; var q1 = r.Points[(i + 1) % m];
                    double cr = q0.Cross(q1);
                    a += cr; mx += (q0.X + q1.X) * cr; my += (q0.Y + q1.Y) * cr;
                }
            }

            p.Area = a / 2;
            // Worked example: the unit square (0,0),(1,0),(1,1),(0,1) gives a = 2, mx = my = 3, so
            // the centroid is (0.5,0.5) and Area is 1. With near-zero area, the plain average of
            // contour vertices is used. The Math.Max guard keeps an empty input at Vec2.Zero.
            p.Centroid = Math.Abs(a) > 1e-12 ? new Vec2(mx / (3 * a), my / (3 * a))
                : it.Polygons.SelectMany(e => e.Contour.Points).DefaultIfEmpty(Vec2.Zero)
                  .Aggregate(Vec2.Zero, (s, q) => s + q) /
                  Math.Max(1, it.Polygons.Sum(e => e.Contour.Points.Count));

            // Copies every ring shifted by the centroid, so rotating about the origin later
            // rotates the item about its centroid.
            p.Polys = it.Polygons.Select(e =>
            {
                var centred = new ExPolygon
                {
                    Contour = new Polygon2(e.Contour.Points.Select(q => q - p.Centroid))
                };
                foreach (var h in e.Holes)
                    centred.Holes.Add(new Polygon2(h.Points.Select(q => q - p.Centroid)));
                return centred;
            }).ToList();
            p.Points = p.Polys.SelectMany(e => e.Contour.Points).ToList();
        }
        else
        {
            // For meshes, the centroid weights each projected triangle's centre by its unsigned
            // projected area. Overlapping faces such as top and bottom both count.
            var mesh = it.Mesh!;
            var vert = mesh.Vertices;
            double a = 0;
            Vec2 sum = Vec2.Zero;
            foreach (var (t0, t1, t2) in mesh.Triangles)
            {
                var x = new Vec2(vert[t0].X, vert[t0].Y);
                var y = new Vec2(vert[t1].X, vert[t1].Y);
                var z = new Vec2(vert[t2].X, vert[t2].Y);
                double ar = Math.Abs((y - x).Cross(z - x)) / 2;
                a += ar;
                sum += (x + y + z) / 3 * ar;
            }

            p.Centroid = a > 0 ? sum / a : Vec2.Zero;
            // Area comes from the convex hull of the projection rather than the summed triangle
            // areas. The hull area drives the largest-first order in Greedy.
            var hull = ConvexHull2D.FootprintXY(mesh);
            p.Area = Math.Abs(ConvexHull2D.SignedArea(hull));
            foreach (var (t0, t1, t2) in mesh.Triangles)
            {
                var x = new Vec2(vert[t0].X, vert[t0].Y) - p.Centroid;
                var y = new Vec2(vert[t1].X, vert[t1].Y) - p.Centroid;
                var z = new Vec2(vert[t2].X, vert[t2].Y) - p.Centroid;
                // Skips only triangles whose three vertices coincide. Edge-on triangles that
                // project to a segment are kept, so thin walls still mark cells.
                if ((y - x).Cross(z - x) == 0 && ((x - y).Length + (z - y).Length) == 0) continue;
                p.Tris.Add((x, y, z));
            }
            p.Points = hull.Select(q => q - p.Centroid).ToList();
        }
        return p;
    }

    /// <summary>
    /// Rotates counterclockwise about the origin by a radians.
    /// </summary>
    private static Vec2 Rot(Vec2 p, double a)
    {
        double c = Math.Cos(a), s = Math.Sin(a);
        return new Vec2(c * p.X - s * p.Y, s * p.X + c * p.Y);
    }

    // Bitset mask
    private sealed class Raster
    {
        /// <summary>
        /// Rows are stored as Words 64-bit words each, so a width of 100 gives 2 words per row with
        /// 28 unused high bits in the second word.
        /// </summary>
        public readonly int W, H, Words;
        public readonly ulong[] Bits;
        public Raster(int w, int h) { W = w; H = h; Words = (w + 63) >> 6; Bits = new ulong[Words * h]; }

        /// <summary>
        /// Get and Set do no bounds checks, so callers must keep x in 0..W-1 and y in 0..H-1.
        /// </summary>
        public bool Get(int x, int y) => (Bits[y * Words + (x >> 6)] >> (x & 63) & 1UL) != 0;
        public void Set(int x, int y) => Bits[y * Words + (x >> 6)] |= 1UL << (x & 63);

        /// 64 bits of row y starting at bit, with zeros beyond either end
        public ulong Extract(int y, int bit)
        {
            // For a negative start, the row's first word is shifted left, leaving -bit zero bits
            // below it. For example, bit = -3 puts row bit 0 at result bit 3.
            if (bit < 0) return bit <= -64 ? 0UL : WordAt(y, 0) << -bit;
            int w = bit >> 6, s = bit & 63;
            ulong lo = WordAt(y, w) >> s;
            // The s == 0 case must be separate because C# masks a ulong shift count to six bits: a
            // shift by 64 would leave the word unchanged instead of clearing it.
            ulong hi = s == 0 ? 0UL : WordAt(y, w + 1) << (64 - s);
            return lo | hi;
        }

        /// <summary>
        /// The unsigned compare rejects negative and too-large word indices in one test, and those
        /// words read as zero.
        /// </summary>
        private ulong WordAt(int y, int w) => (uint)w < (uint)Words ? Bits[y * Words + w] : 0UL;

        /// <summary>
        /// ORs the 64 bits of v into row y starting at the given bit, splitting them across two
        /// words when unaligned. Bits that fall outside the row's words are dropped.
        /// </summary>
        public void OrShifted(int y, int bit, ulong v)
        {
            if (v == 0) return;
            if (bit < 0)
            {
                if (bit > -64) Or(y, 0, v >> -bit);
                return;
            }

            int w = bit >> 6, s = bit & 63;
            Or(y, w, v << s);
            if (s != 0) Or(y, w + 1, v >> (64 - s));
        }

        private void Or(int y, int w, ulong v)
        {
            if ((uint)w < (uint)Words) Bits[y * Words + w] |= v;
        }
    }

    /// <summary>
    /// X0 and Y0 are the grid cell of the raster's first column and row, measured in cells from the
    /// item centroid at the origin. Adding a placement cell gives the raster's position in the bed
    /// grid.
    /// </summary>
    private sealed class Mask
    {
        public int X0, Y0;
        public Raster R = null!;
        public double MinX, MinY, MaxX, MaxY;
    }

    private static Mask Rasterize(Prepared p, double rot, double res, double dilate)
    {
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        foreach (var pt in p.Points)
        {
            var q = Rot(pt, rot);
            mnx = Math.Min(mnx, q.X); mny = Math.Min(mny, q.Y); mxx = Math.Max(mxx, q.X); mxy = Math.Max(mxy, q.Y);
        }

        if (p.Polys != null)
            foreach (var e in p.Polys)
                foreach (var pt in e.Contour.Points)
                {
                    var q = Rot(pt, rot);
                    mnx = Math.Min(mnx, q.X); mny = Math.Min(mny, q.Y); mxx = Math.Max(mxx, q.X); mxy = Math.Max(mxy, q.Y);
                }

        // The padding leaves room for dilation. For example, dilate 2 at res 0.5 gives ceil(4)+1 =
        // 5 cells on every side, so Dilate never drops bits at the raster edge.
        int pad = (int)Math.Ceiling(dilate / res) + 1;
        int x0 = (int)Math.Floor(mnx / res) - pad, y0 = (int)Math.Floor(mny / res) - pad;
        int x1 = (int)Math.Floor(mxx / res) + pad, y1 = (int)Math.Floor(mxy / res) + pad;
        var r = new Raster(x1 - x0 + 1, y1 - y0 + 1);

        if (p.Polys != null)
            foreach (var e in p.Polys)
            {
                var rings = new List<List<Vec2>>
                    { e.Contour.Points.Select(q => Rot(q, rot)).ToList() };
                rings.AddRange(e.Holes.Select(h => h.Points.Select(q => Rot(q, rot)).ToList()));
                // Scanline filling catches cells whose centres are inside. Marking each ring edge
                // as a degenerate triangle then adds the boundary cells the edge passes through,
                // even when their centres are outside.
                FillPolygon(r, rings, res, x0, y0);
                foreach (var ring in rings)
                    for (int i = 0; i < ring.Count; i++)
                        MarkTriangle(r, ring[i], ring[(i + 1) % ring.Count], ring[(i + 1) % ring.Count],
                            res, x0, y0);
            }

        foreach (var (a0, b0, c0) in p.Tris)
            MarkTriangle(r, Rot(a0, rot), Rot(b0, rot), Rot(c0, rot), res, x0, y0);

        // The dilation radius is converted from world units to cells before dilating.
        return new Mask
        {
            X0 = x0, Y0 = y0, R = dilate > 0 ? Dilate(r, dilate / res) : r,
            MinX = mnx, MinY = mny, MaxX = mxx, MaxY = mxy
        };
    }

    /// <summary>Conservative: every cell the triangle could touch is marked.</summary>
    private static unsafe void MarkTriangle(Raster r, Vec2 a, Vec2 b, Vec2 c,
        double res, int cx0, int cy0)
    {
        // The loop covers only cells overlapping the triangle's bounding box, clamped to the
        // raster. This handles the two axis-aligned separating axes, so only the edge normals need
        // testing below.
        double mnx = Math.Min(a.X, Math.Min(b.X, c.X)), mxx = Math.Max(a.X, Math.Max(b.X, c.X));
        double mny = Math.Min(a.Y, Math.Min(b.Y, c.Y)), mxy = Math.Max(a.Y, Math.Max(b.Y, c.Y));
        int x0 = (int)Math.Floor(mnx / res) - cx0, x1 = (int)Math.Floor(mxx / res) - cx0;
        int y0 = (int)Math.Floor(mny / res) - cy0, y1 = (int)Math.Floor(mxy / res) - cy0;
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
        x1 = Math.Min(r.W - 1, x1); y1 = Math.Min(r.H - 1, y1);

        // Edge vectors and vertices for the separating-axis test against each cell.
        Vec2* e = stackalloc Vec2[3] { b - a, c - b, a - c };
        Vec2* vs = stackalloc Vec2[3] { a, b, c };
        var edge = MemoryMarshal.CreateSpan(ref *e, 3);
        var v = MemoryMarshal.CreateSpan(ref *vs, 3);
        for (int j = y0; j <= y1; j++)
            for (int i = x0; i <= x1; i++)
            {
                if (r.Get(i, j)) continue;
                double cxx = (i + cx0) * res, cyy = (j + cy0) * res;
                double cx1 = cxx + res, cy1 = cyy + res;
                bool separated = false;
                for (int k = 0; k < 3 && !separated; k++)
                {
                    // The axis is the edge normal. A zero-length edge, as in the degenerate edge
                    // triangles from Rasterize, has no normal and is skipped.
                    var ax = new Vec2(-edge[k].Y, edge[k].X);
                    if (ax.X == 0 && ax.Y == 0) continue;
                    double minT = double.MaxValue, maxT = double.MinValue;
                    for (int m = 0; m < 3; m++)
                    {
                        double t = ax.Dot(v[m]);
                        minT = Math.Min(minT, t);
                        maxT = Math.Max(maxT, t);
                    }

                    double b0 = ax.X * cxx + ax.Y * cyy, b1 = ax.X * cx1 + ax.Y * cyy;
                    double b2 = ax.X * cxx + ax.Y * cy1, b3 = ax.X * cx1 + ax.Y * cy1;
                    double lo = Math.Min(Math.Min(b0, b1), Math.Min(b2, b3));
                    double hi = Math.Max(Math.Max(b0, b1), Math.Max(b2, b3));
                    // Strict comparisons mean a cell that only touches the triangle still counts
                    // as overlapping. That keeps the marking conservative.
                    if (hi < minT || lo > maxT) separated = true;
                }

                if (!separated) r.Set(i, j);
            }
    }

    private static void FillPolygon(Raster r, List<List<Vec2>> rings, double res, int cx0, int cy0)
    {
        var xs = new List<double>();
        for (int j = 0; j < r.H; j++)
        {
            // Each row is sampled at its cell centre in world units.
            double cy = (j + cy0 + .5) * res;
            xs.Clear();
            foreach (var ring in rings)
            {
                int m = ring.Count;
                for (int i = 0; i < m; i++)
                {
                    var p = ring[i]; var q = ring[(i + 1) % m];
                    // The half-open test counts a vertex on the scanline for only one of its two
                    // edges and ignores horizontal edges. This keeps crossings paired, so holes
                    // cancel contour spans under the even-odd rule.
                    if (p.Y > cy != q.Y > cy)
                        xs.Add(p.X + (cy - p.Y) * (q.X - p.X) / (q.Y - p.Y));
                }
            }

            xs.Sort();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                // Each span marks every cell it reaches, clamped to the raster. For example,
                // crossings at 0.3 and 1.7 with res 0.5 and cx0 = 0 fill cells 0 to 3.
                int a = Math.Max(0, (int)Math.Floor(xs[k] / res) - cx0);
                int b = Math.Min(r.W - 1, (int)Math.Floor(xs[k + 1] / res) - cx0);
                for (int i = a; i <= b; i++) r.Set(i, j);
            }
        }
    }

    /// <summary>Dilates by a disc of the given radius in cells, rounding outward.</summary>
    private static Raster Dilate(Raster src, double radius)
    {
        var dst = new Raster(src.W, src.H);
        // Trace for radius 2: H = 3, and rows dy = 0 and ±1 spread ±3 cells, rows ±2 spread ±2,
        // and rows ±3 spread ±1. Using |dy| - 1 as the vertical gap and adding 1 to the reach
        // rounds outward.
        int H = (int)Math.Ceiling(radius) + 1;
        double r2 = radius * radius;
        for (int dy = -H; dy <= H; dy++)
        {
            double h2 = Math.Max(0, Math.Abs(dy) - 1);
            if (h2 * h2 > r2) continue;
            int dx = (int)Math.Floor(Math.Sqrt(r2 - h2 * h2)) + 1;
            for (int y = 0; y < src.H; y++)
            {
                // Source row y - dy is ORed into destination row y, whole words at a time, at
                // every horizontal offset within the reach.
                int sy = y - dy;
                if ((uint)sy >= (uint)src.H) continue;
                for (int w = 0; w < src.Words; w++)
                {
                    ulong v = src.Bits[sy * src.Words + w];
                    if (v == 0) continue;
                    for (int off = -dx; off <= dx; off++)
                        dst.OrShifted(y, w * 64 + off, v);
                }
            }
        }

        return dst;
    }

    private static List<ArrangeResult> Greedy(List<Prepared> items, NestOptions opt, Vec2 target)
    {
        // The grid cell size is never below 0.05, which bounds the grid size for very small
        // resolutions.
        double res = Math.Max(.05, opt.Resolution);
        // The grid is widened past the bed by spacing plus two cells, so masks near the edge land
        // on outside cells instead of falling off the grid.
        double inflate = opt.Spacing + 2 * res;  // grid margin around the bed

        double region_min_x, region_min_y, region_max_x, region_max_y;
        if (opt.Shape == BedShape.Rectangle)
        {
            region_min_x = opt.BedMin.X; region_min_y = opt.BedMin.Y;
            region_max_x = opt.BedMax.X; region_max_y = opt.BedMax.Y;
        }
        else
        {
            double half = opt.CircleDiameter / 2;
            region_min_x = opt.CircleCenter.X - half; region_min_y = opt.CircleCenter.Y - half;
            region_max_x = opt.CircleCenter.X + half; region_max_y = opt.CircleCenter.Y + half;
        }
        // For a circle the grid covers the circle's bounding square. The outside raster then
        // excludes the corners.
        int gx0 = (int)Math.Floor((region_min_x - inflate) / res);
        int gy0 = (int)Math.Floor((region_min_y - inflate) / res);
        int gx1 = (int)Math.Ceiling((region_max_x + inflate) / res);
        int gy1 = (int)Math.Ceiling((region_max_y + inflate) / res);
        int GW = gx1 - gx0, GH = gy1 - gy0;
        var outside = new Raster(GW, GH);  // keep-out + margin ring
        var placed = new Raster(GW, GH);   // everything already packed
        double bedRadius = opt.CircleDiameter / 2 - opt.EdgeMargin;

        for (int j = 0; j < GH; j++)
            for (int i = 0; i < GW; i++)
            {
                // A cell counts as bed only when the whole cell lies inside the bed shrunk by
                // EdgeMargin. For a circle, its farthest corner must be within bedRadius, and 1e-9
                // absorbs rounding.
                double x0 = (gx0 + i) * res, y0 = (gy0 + j) * res;
                double x1 = x0 + res, y1 = y0 + res;
                bool inBed;
                if (opt.Shape == BedShape.Rectangle)
                    inBed = x0 >= region_min_x + opt.EdgeMargin - 1e-9 &&
                            x1 <= region_max_x - opt.EdgeMargin + 1e-9 &&
                            y0 >= region_min_y + opt.EdgeMargin - 1e-9 &&
                            y1 <= region_max_y - opt.EdgeMargin + 1e-9;
                else
                {
                    var c = opt.CircleCenter;
                    double dx = Math.Max(Math.Abs(x0 - c.X), Math.Abs(x1 - c.X));
                    double dy = Math.Max(Math.Abs(y0 - c.Y), Math.Abs(y1 - c.Y));
                    inBed = dx * dx + dy * dy <= bedRadius * bedRadius + 1e-9;
                }

                if (!inBed) outside.Set(i, j);
            }

        // Candidate cells ordered by distance to the target
        var cand = new List<(int I, int J, double D)>((GW + 1) * (GH + 1));
        // Candidates are grid corner points, hence the inclusive bounds. Points outside the
        // unshrunk region are never tried; the margin is enforced by outside in Fits.
        for (int j = 0; j <= GH; j++)
            for (int i = 0; i <= GW; i++)
            {
                var p = new Vec2((gx0 + i) * res, (gy0 + j) * res);
                if (p.X < region_min_x || p.X > region_max_x || p.Y < region_min_y || p.Y > region_max_y)
                    continue;
                cand.Add((i, j, (p - target).Length));
            }

        cand.Sort((a, b) => a.D.CompareTo(b.D));

        var results = new ArrangeResult[items.Count];
        // Items are placed by descending area, with ties kept in input order.
        var order = Enumerable.Range(0, items.Count)
            .OrderByDescending(i => Math.Abs(items[i].Area))
            .ThenBy(i => i);

        foreach (int idx in order)
        {
            var p = items[idx];
            int nrot = Math.Max(1, opt.Rotations);
            double best = double.MaxValue;
            int bSlot = -1, bx = 0, by = 0;

            for (int slot = 0; slot < nrot; slot++)
            {
                double theta = (2 * Math.PI * slot) / nrot;
                // Trial masks are undilated while committed stamps carry the spacing dilation, so
                // each pair of items is kept Spacing apart once, not twice.
                var m = Rasterize(p, theta, res, 0);
                // ascending by distance → first fit is the nearest one for this slot
                foreach (var (ci, cj, d) in cand)
                {
                    // Candidates are sorted by distance, so once d reaches the best found for an
                    // earlier slot no later candidate can be closer, and the scan stops.
                    if (d >= best) break;
                    if (Fits(m, outside, placed, ci, cj))
                    {
                        best = d + 1e-9 * slot;
                        bSlot = slot; bx = ci; by = cj;
                        break;
                    }
                }
            }

            if (bSlot < 0)
            {
                // An unplaced item reports its centroid as its position with zero rotation, and
                // the placed grid is left unchanged.
                results[idx] = new ArrangeResult(false, p.Centroid, 0, p.Centroid);
                continue;
            }

            double thetaB = (2 * Math.PI * bSlot) / nrot;
            // commit with the real solid raster and its real spacing dilation
            Stamp(Rasterize(p, thetaB, res, opt.Spacing), placed, bx, by);
            // ArrangeResult.Position is where the centroid lands.
            var pos = new Vec2((gx0 + bx) * res, (gy0 + by) * res);
            results[idx] = new ArrangeResult(true, pos, thetaB, p.Centroid);
        }

        return results.ToList();
    }

    /// <summary>True when the mask placed at the cell hits neither the keep-out area
    /// nor anything already packed.</summary>
    private static bool Fits(Mask m, Raster outside, Raster placed, int ci, int cj)
    {
        var s = m.R;
        int gy = cj + m.Y0, gx = ci + m.X0;
        // A mask that would extend past the grid is rejected outright. That keeps every Extract
        // row index in range.
        if (gy < 0 || gx < 0 || gy + s.H > outside.H || gx + s.W > outside.W) return false;
        for (int j = 0; j < s.H; j++)
        {
            int y = gy + j;
            int so = s.Words * j;
            for (int w = 0; w < s.Words; w++)
            {
                ulong bits = s.Bits[so + w];
                if (bits == 0) continue;
                int x = gx + w * 64;
                // Extract fetches the grid bits aligned to this mask word, even when gx is not a
                // multiple of 64, so one AND tests 64 cells against both rasters.
                ulong hit = outside.Extract(y, x) | placed.Extract(y, x);
                if ((bits & hit) != 0) return false;
            }
        }

        return true;
    }

    private static void Stamp(Mask m, Raster placed, int ci, int cj)
    {
        var s = m.R;
        int gy = cj + m.Y0, gx = ci + m.X0;
        for (int j = 0; j < s.H; j++)
        {
            int y = gy + j;
            // Rows outside the grid are skipped, and OrShifted drops words past either end, so a
            // stamp is clipped to the grid rather than failing.
            if ((uint)y >= (uint)placed.H) continue;
            int so = s.Words * j;
            for (int w = 0; w < s.Words; w++)
                placed.OrShifted(y, gx + w * 64, s.Bits[so + w]);
        }
    }
}
