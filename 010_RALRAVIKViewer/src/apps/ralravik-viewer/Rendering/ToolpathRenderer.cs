/*
 * Turns a loaded toolpath into HelixToolkit line and tube geometry and keeps that geometry in step
 * with the visible segment range, the role filters, the render style and the color mode. Prepare
 * copies vertex positions into layer-aligned chunks and can run off the scene thread. Attach wraps
 * each chunk in a dynamic line model, colors it and shows the full range. SetRange, SetRoleVisible
 * and Style all lead into RefreshAll, which rewrites index buffers only for chunks whose window or
 * role mask changed and switches a budget of chunks nearest the range end to tube meshes.
 * RefreshAll then updates the travel, wipe and retract streams and the tool marker. SetColorMode
 * recolors every vertex through RecolorAll and rebuilds the legend, and tube meshes reuse the same
 * per-vertex colors.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Viewer.Internal;
using SharpDX.Direct3D11;
using LineGeometry3D = HelixToolkit.SharpDX.Core.LineGeometry3D;
using LineGeometryModel3D = HelixToolkit.Wpf.SharpDX.LineGeometryModel3D;
using MeshGeometry3D = HelixToolkit.SharpDX.Core.MeshGeometry3D;
using MeshGeometryModel3D = HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D;
using PointGeometry3D = HelixToolkit.SharpDX.Core.PointGeometry3D;
using PointGeometryModel3D = HelixToolkit.Wpf.SharpDX.PointGeometryModel3D;
using Transform3 = RALRAVIK.Contracts.Transform3;
using Vector3Collection = HelixToolkit.SharpDX.Core.Vector3Collection;
using Color4 = SharpDX.Color4;

namespace RALRAVIK.Viewer.Rendering;

/// <summary>
/// Toolpath in scene space as HelixToolkit dynamic geometry, built as large fixed chunks
/// (layer-aligned, target <see cref="ChunkTarget"/> segments). Coloring is a bulk color-buffer
/// refill (one per mode); the tube mesh covers only a budgeted segment window around
/// the scrubber, tracked per chunk. Resulting index updates are one Geometry3D.UpdateTriangles.
/// </summary>
internal sealed class ToolpathRenderer
{
    /// <summary>
    /// Upper bound on segments per chunk when whole layers are merged; a single layer larger than
    /// this still forms a chunk on its own.
    /// </summary>
    public const int ChunkTarget = 262144;

    /// <summary>
    /// One run of whole layers: segments [SegA, SegB) and vertices [VertA, VertB). Chunk geometry
    /// indexes vertices locally, so global vertex vx sits at vx - VertA in Lines and at (vx -
    /// VertA) * 4 in the tube mesh.
    /// </summary>
    sealed class Chunk
    {
        public int SegA, SegB, VertA, VertB;
        public LineGeometry3D Lines = null!;
        public LineGeometryModel3D LineModel = null!;
        public MeshGeometry3D? Tube;
        public MeshGeometryModel3D? TubeModel;
        /// <summary>
        /// Per-vertex colors of this chunk, shared by the line geometry and FillTubeColors.
        /// </summary>
        public Color4[] Colors = Array.Empty<Color4>();
        /// <summary>
        /// Window and maskVersion last written into the line indices; -1 never matches a real
        /// window, so the first RefreshAll always writes them.
        /// </summary>
        public int ShownA = -1, ShownB = -1, ShownMask = -1;
        /// <summary>
        /// Same cache for the tube triangle indices; it is reset to -1 whenever the tube mesh is
        /// dropped.
        /// </summary>
        public int TubeA = -1, TubeB = -1, TubeMask = -1;
    }

    readonly GroupModel3D lineGroup, tubeGroup;
    readonly LineGeometryModel3D travelModel, wipeModel;
    readonly PointGeometryModel3D retractModel;
    readonly MeshGeometryModel3D toolModel;
    readonly LineGeometry3D travelGeo, wipeGeo;
    readonly PointGeometry3D retractGeo;
    readonly PhongMaterial tubeMaterial = new() { DiffuseColor = new Color4(0.85f, 0.85f, 0.88f, 1), SpecularShininess = 32 };

    ToolpathData? d;
    Chunk[] chunks = Array.Empty<Chunk>();
    /// <summary>
    /// Indexed by (int)PathRole; any change bumps maskVersion so the chunk caches see it.
    /// </summary>
    readonly bool[] roleVisible = new bool[Enum.GetValues<PathRole>().Length];
    int maskVersion;
    int rangeA, rangeB;       // visible [rangeA, rangeB)
    /// <summary>
    /// Set to rangeA by SetRange and to 0 by Attach; RefreshStreams uses it as the lower bound for
    /// travel, wipe and retract moves.
    /// </summary>
    int segFloor;             // lower clip bound (fading window)
    PreviewColorMode mode = PreviewColorMode.Role;
    PreviewRenderStyle style = PreviewRenderStyle.FastLines;
    bool showTravel, showWipe = true, showRetract, showTool = true;
    float lineThickness = 1.5f;

    public GroupModel3D Root { get; }

    /// <summary>
    /// Builds the stream models and the tool marker once. They start collapsed and survive Attach
    /// and Clear, which only swap their geometry contents.
    /// </summary>
    public ToolpathRenderer()
    {
        Array.Fill(roleVisible, true);
        lineGroup = new GroupModel3D();
        tubeGroup = new GroupModel3D();
        travelGeo = new LineGeometry3D { Positions = new Vector3Collection(), Indices = new IntCollection() };
        wipeGeo = new LineGeometry3D { Positions = new Vector3Collection(), Indices = new IntCollection() };
        retractGeo = new PointGeometry3D { Positions = new Vector3Collection() };
        travelModel = new LineGeometryModel3D { Geometry = travelGeo, Color = Palette.RoleColor(PathRole.Travel), Thickness = 1, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        wipeModel = new LineGeometryModel3D { Geometry = wipeGeo, Color = Palette.RoleColor(PathRole.Wipe), Thickness = 1, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        retractModel = new PointGeometryModel3D { Geometry = retractGeo, Color = Colors.Magenta, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        var nozzle = new MeshAcc();   // a nozzle pointing down the tool axis onto the current point
        MeshFactory.Arrow(nozzle, new SharpDX.Vector3(0, 0, 8), -SharpDX.Vector3.UnitZ, 8, 0.6f, 2f, 4f);
        toolModel = new MeshGeometryModel3D
        {
            Geometry = nozzle.ToMesh(), IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            Material = new PhongMaterial { DiffuseColor = new Color4(1f, 0.39f, 0.06f, 1f), EmissiveColor = new Color4(0.4f, 0.15f, 0.02f, 1f) },
        };
        // All toolpath visuals hang under Root; chunk models are added and removed inside
        // lineGroup and tubeGroup.
        Root = new GroupModel3D { IsHitTestVisible = false };
        foreach (Element3D e in new Element3D[] { lineGroup, tubeGroup, travelModel, wipeModel, retractModel, toolModel }) Root.Children.Add(e);
    }
    /// <summary>
    /// Counted in segments and spent in whole chunks; in Tubes style this caps the segments given a
    /// tube per refresh, and built meshes beyond twice this are released.
    /// </summary>
    public int TubeBudget { get; set; } = 1_000_000;
    public IReadOnlyList<System.Windows.Media.Color> ExtruderColors { get; set; } =
        new[] { System.Windows.Media.Colors.IndianRed, System.Windows.Media.Colors.SeaGreen, System.Windows.Media.Colors.CornflowerBlue };
    /// <summary>
    /// Modes whose per-vertex values are integer category codes; these are colored through
    /// CategoryColor instead of the ramp.
    /// </summary>
    public static bool IsCategorical(PreviewColorMode m) => m is PreviewColorMode.ColorPrint or PreviewColorMode.Tool or PreviewColorMode.ObjectIndex;

    public IReadOnlyList<LegendEntry> Legend { get; private set; } = Array.Empty<LegendEntry>();
    public string LegendTitle { get; private set; } = "";
    public (double Min, double Max) ValueRange { get; private set; }
    public ToolpathData? Data => d;
    public int ChunkCount => chunks.Length;
    /// <summary>
    /// Sums whole chunk lengths for every chunk that holds a tube mesh, whether or not that mesh is
    /// shown.
    /// </summary>
    public int TubeSegmentsBuilt => chunks.Where(c => c.Tube != null).Sum(c => c.SegB - c.SegA);
    public int VisibleSegments { get; private set; }
    public double LastIndexUpdateMs { get; private set; }
    public double LastColorUpdateMs { get; private set; }
    public (Vec3 Pos, Vec3 Dir)? ToolPose { get; private set; }

    /// <summary>
    /// CPU-heavy prepare half (pure): layer-aligned chunking plus per-chunk position
    /// adaptation, fillable on a background thread while the previous model is on screen.
    /// </summary>
    internal sealed class Prepared
    {
        public required ToolpathData Data;
        /// <summary>
        /// Each entry holds a chunk's segment and vertex ranges plus its positions already
        /// converted to Vector3.
        /// </summary>
        public required List<(int segA, int segB, int vertA, int vertB, Vector3Collection Pos)> Chunks;
    }

    /// <summary>
    /// Splits layers greedily: a chunk starts at layer l0 and keeps taking layers while the segment
    /// count from its first segment to the end of the next layer stays within ChunkTarget. With
    /// 100000 segments per layer, layers 0 and 1 give 200000; layer 2 would reach 300000, so the
    /// next chunk starts at layer 2. LayerSegStart and LayerVertStart are read at index LayerCount,
    /// so both carry a closing entry.
    /// </summary>
    public static Prepared Prepare(ToolpathData d)
    {
        List<(int segA, int segB, int vertA, int vertB, Vector3Collection Pos)> plans = new();
        for (int l = 0; l < d.LayerCount;)
        {
            int l0 = l, seg0 = d.LayerSegStart[l];
            // The l == l0 term always admits the first layer, so the outer loop advances even when
            // one layer alone exceeds ChunkTarget.
            for (; l < d.LayerCount && (l == l0 || d.LayerSegStart[l + 1] - seg0 <= ChunkTarget); l++) { }
            int segEnd = d.LayerSegStart[l];
            int vertA = d.LayerVertStart[l0], vertB = d.LayerVertStart[l];
            // Layers without segments are consumed but record no chunk.
            if (segEnd != seg0)
            {
                // Positions are left null here and filled in by the parallel pass below.
                plans.Add((seg0, segEnd, vertA, vertB, null!));
            }
        }
        var arr = plans.ToArray();
        // Each iteration writes only its own slot, so the copies need no locking; d.Pos holds x,
        // y, z interleaved per vertex.
        Parallel.For(0, arr.Length, i =>
        {
            var p = arr[i];
            var pos = new Vector3Collection(p.vertB - p.vertA);
            pos.Resize(p.vertB - p.vertA);
            var dst = pos.GetInternalArray();
            var src = d.Pos;
            for (int vx = p.vertA; vx < p.vertB; vx++)
            {
                dst[vx - p.vertA] = new SharpDX.Vector3(src[3 * vx], src[3 * vx + 1], src[3 * vx + 2]);
            }
            arr[i] = (p.segA, p.segB, p.vertA, p.vertB, pos);
        });
        return new Prepared { Data = d, Chunks = arr.ToList() };
    }

    /// <summary>
    /// Replaces any previous toolpath and then shows every segment.
    /// </summary>
    public void Attach(Prepared p)
    {
        Clear();
        d = p.Data;
        var chunkList = new List<Chunk>();
        foreach (var (segA, segB, vertA, vertB, pos) in p.Chunks)
        {
            // IsDynamic with a preallocated index capacity lets RefreshAll rewrite indices in
            // place and push them with UpdateTriangles instead of rebuilding the geometry.
            var lines = new LineGeometry3D
            {
                IsDynamic = true,
                Positions = pos,
                Indices = new IntCollection((segB - segA) * 2),
                Colors = new Color4Collection(vertB - vertA),
                PreDefinedIndexCount = (segB - segA) * 2
            };
            var model = new LineGeometryModel3D
            {
                Geometry = lines,
                Color = System.Windows.Media.Colors.White,
                Thickness = lineThickness,
                IsHitTestVisible = false,
                Smoothness = 0
            };
            chunkList.Add(new Chunk { SegA = segA, SegB = segB, VertA = vertA, VertB = vertB, Lines = lines, LineModel = model });
        }
        chunks = chunkList.ToArray();
        // Colors are filled before the models join the scene; upload is false because the
        // collections are handed over with the geometry.
        RecolorAll(upload: false);
        foreach (var c in chunks)
        {
            lineGroup.Children.Add(c.LineModel);
        }
        // Travel and wipe positions hold two points per move, which SetPairIndices relies on.
        travelGeo.Positions = ToVec3(d.TravelPos);
        travelGeo.Indices = new IntCollection(d.TravelCount * 2);
        travelGeo.PreDefinedIndexCount = d.TravelCount * 2;
        wipeGeo.Positions = ToVec3(d.WipePos);
        wipeGeo.Indices = new IntCollection(d.WipeCount * 2);
        wipeGeo.PreDefinedIndexCount = d.WipeCount * 2;
        // Full range and zero floor, so RefreshAll writes the indices of every chunk on the first
        // show.
        rangeA = 0;
        rangeB = d.SegmentCount;
        segFloor = 0;
        RefreshAll();
    }

    /// <summary>
    /// Converts an interleaved x, y, z array and drops a trailing partial triple; the capacity is
    /// at least 1 even when the result is empty.
    /// </summary>
    static Vector3Collection ToVec3(float[] f)
    {
        int n = f.Length / 3;
        var c = new Vector3Collection(Math.Max(1, n));
        c.Resize(n);
        var a = c.GetInternalArray();
        for (int i = 0; i < n; i++)
        {
            a[i] = new SharpDX.Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2]);
        }
        return c;
    }

    /// <summary>
    /// Disposes every chunk model and empties the streams, leaving the no-data state in which the
    /// refresh methods return early.
    /// </summary>
    public void Clear()
    {
        lineGroup.Children.Clear();
        tubeGroup.Children.Clear();
        foreach (var c in chunks)
        {
            c.LineModel.Dispose();
            c.TubeModel?.Dispose();
        }
        chunks = Array.Empty<Chunk>();
        d = null;
        travelGeo.Positions = new Vector3Collection();
        travelGeo.Indices = new IntCollection();
        wipeGeo.Positions = new Vector3Collection();
        wipeGeo.Indices = new IntCollection();
        retractGeo.Positions = new Vector3Collection();
        toolModel.Visibility = Visibility.Collapsed;
        ToolPose = null;
        VisibleSegments = 0;
        Legend = Array.Empty<LegendEntry>();
    }

    // ---- knobs without reallocation ----
    public PreviewRenderStyle Style { get => style; set { if (style == value) return; style = value; RefreshAll(); } }
    /// <summary>
    /// Unlike Style, these setters refresh even when the value is unchanged; they touch only the
    /// streams or the marker, never chunk indices.
    /// </summary>
    public bool ShowTravel { get => showTravel; set { showTravel = value; RefreshStreams(); } }
    public bool ShowWipe { get => showWipe; set { showWipe = value; RefreshStreams(); } }
    public bool ShowRetractions { get => showRetract; set { showRetract = value; RefreshStreams(); } }
    public bool ShowToolMarker { get => showTool; set { showTool = value; RefreshTool(); } }

    public float LineThickness
    {
        get => lineThickness;
        // Applies to existing chunk models at once and is kept for chunks created by later Attach
        // calls.
        set { lineThickness = value; foreach (var c in chunks) c.LineModel.Thickness = value; }
    }

    public bool IsRoleVisible(PathRole r) => roleVisible[(int)r];

    /// <summary>
    /// Travel is handled only by the travel stream and never enters the role mask. Wipe sets its
    /// stream flag and then falls through to the role mask, so wipe segments inside chunks follow
    /// the same switch.
    /// </summary>
    public void SetRoleVisible(PathRole r, bool on)
    {
        if (r == PathRole.Travel)
        {
            ShowTravel = on;
            return;
        }
        if (r == PathRole.Wipe)
        {
            ShowWipe = on;
        }
        // Returning on an unchanged role avoids bumping maskVersion, which would force every chunk
        // to rewrite its indices.
        if (roleVisible[(int)r] == on)
        {
            return;
        }
        roleVisible[(int)r] = on;
        maskVersion++;
        RefreshAll();
    }

    /// <summary>
    /// Clamps to [0, SegmentCount] and keeps segB at or above segA; on 1000 segments, SetRange(-5,
    /// 5000) becomes [0, 1000). An unchanged window returns before any refresh.
    /// </summary>
    public void SetRange(int segA, int segB)
    {
        if (d == null)
        {
            return;
        }
        segA = Math.Clamp(segA, 0, d.SegmentCount);
        segB = Math.Clamp(segB, segA, d.SegmentCount);
        if (segA == rangeA && segB == rangeB)
        {
            return;
        }
        rangeA = segA;
        rangeB = segB;
        segFloor = segA;
        RefreshAll();
    }

    /// <summary>
    /// Runs in two passes: the first picks tube chunks, and the second writes index buffers and
    /// visibility, reusing cached windows when nothing changed.
    /// </summary>
    void RefreshAll()
    {
        if (d == null)
        {
            return;
        }
        var sw0 = Stopwatch.StartNew();
        // When every role is visible, the role test for each segment is skipped.
        bool all = Array.TrueForAll(roleVisible, x => x);
        int visible = 0;
        // A budget of 0 in FastLines qualifies no chunk, because every chunk from Prepare holds at
        // least one segment.
        int tubeBudget = style == PreviewRenderStyle.Tubes ? TubeBudget : 0;
        var useTube = new bool[chunks.Length];
        // Walks from the last chunk down, so chunks nearest rangeB are served first; a chunk costs
        // its full length even if only part of it is in range. With a budget of 1000000 and chunks
        // of 262144, three chunks fit (786432), and the remaining 213568 is too little for a
        // fourth.
        for (int ci = chunks.Length - 1; ci >= 0; ci--)
        {
            var c = chunks[ci];
            int a = Math.Max(rangeA, c.SegA), b = Math.Min(rangeB, c.SegB);
            if (b <= a)
            {
                continue;
            }
            int len = c.SegB - c.SegA;
            if (tubeBudget >= len)
            {
                useTube[ci] = true;
                tubeBudget -= len;
            }
            else
            {
                // Zeroing the budget also excludes every earlier chunk, so tubes form one run
                // ending at the last intersecting chunk.
                tubeBudget = 0; // nearest-to-scrubber wins, draping inward
            }
        }
        // build tube meshes for the newly activated chunks in parallel (CPU-heavy part)
        Parallel.For(0, chunks.Length, i =>
        {
            // Only chunks without a mesh are built, and BuildTube writes only its own chunk, so
            // the loop runs in parallel.
            if (useTube[i] && chunks[i].Tube == null)
            {
                BuildTube(chunks[i]);
            }
        });
        for (int ci = 0; ci < chunks.Length; ci++)
        {
            var c = chunks[ci];
            int a = Math.Max(rangeA, c.SegA), b = Math.Min(rangeB, c.SegB);
            bool any = b > a;
            if (useTube[ci])
            {
                c.LineModel.Visibility = Visibility.Collapsed;
                if (c.TubeModel == null)
                {
                    c.TubeModel = new MeshGeometryModel3D { Geometry = c.Tube, Material = tubeMaterial, IsHitTestVisible = false, CullMode = CullMode.Back };
                    tubeGroup.Children.Add(c.TubeModel);
                }
                // Indices are rewritten only when the window or the role mask differs from the
                // last write; an empty window keeps the old indices and just hides the model.
                if (any && (c.TubeA != a || c.TubeB != b || c.TubeMask != maskVersion))
                {
                    var tix = c.Tube!.TriangleIndices!;
                    // Sized for the case where every segment is visible, then trimmed to k.
                    tix.Resize((b - a) * 24);
                    var ti = tix.GetInternalArray();
                    int k = 0;
                    var starts = d.SegStart;
                    var roles = d.SegRole;
                    int vBase = c.VertA;
                    for (int s = a; s < b; s++)
                    {
                        if (!(all || roleVisible[roles[s]]))
                        {
                            continue;
                        }
                        // Segment s joins local vertices starts[s] and starts[s] + 1; their rings
                        // start at pb and at pe = pb + 4, because each vertex has four ring
                        // points.
                        int pb = (starts[s] - vBase) * 4, pe = pb + 4;
                        // Each of the four side faces between neighbouring ring corners is two
                        // triangles, giving 24 indices per segment; e2 wraps corner 3 back to 0.
                        for (int e = 0; e < 4; e++)
                        {
                            int e2 = (e + 1) & 3;
                            ti[k++] = pb + e; ti[k++] = pe + e; ti[k++] = pe + e2;
                            ti[k++] = pb + e; ti[k++] = pe + e2; ti[k++] = pb + e2;
                        }
                    }
                    tix.Resize(k);
                    c.Tube.UpdateTriangles();
                    c.TubeA = a; c.TubeB = b; c.TubeMask = maskVersion;
                }
                // Hidden when nothing is in range or when every segment was filtered out.
                c.TubeModel!.Visibility = any && c.Tube!.TriangleIndices!.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (any)
                {
                    visible += c.Tube!.TriangleIndices!.Count / 24;
                }
            }
            else
            {
                // Chunks outside the tube set fall back to lines; their tube model, if any, is
                // only hidden here.
                if (c.TubeModel != null)
                {
                    c.TubeModel.Visibility = Visibility.Collapsed;
                }
                if (any)
                {
                    if (c.ShownA != a || c.ShownB != b || c.ShownMask != maskVersion)
                    {
                        var ix = c.Lines.Indices!;
                        ix.Resize((b - a) * 2);
                        var buf = ix.GetInternalArray();
                        int k = 0;
                        var starts = d.SegStart;
                        var roles = d.SegRole;
                        int vBase = c.VertA;
                        // Fast path without role lookups when nothing is filtered; both loops emit
                        // one local vertex pair per segment.
                        if (all)
                        {
                            for (int s = a; s < b; s++)
                            {
                                int v = starts[s] - vBase;
                                buf[k++] = v;
                                buf[k++] = v + 1;
                            }
                        }
                        else
                        {
                            for (int s = a; s < b; s++)
                            {
                                if (roleVisible[roles[s]])
                                {
                                    int v = starts[s] - vBase;
                                    buf[k++] = v;
                                    buf[k++] = v + 1;
                                }
                            }
                        }
                        // Trims to the pairs actually written before the single UpdateTriangles
                        // upload.
                        ix.Resize(k);
                        c.Lines.UpdateTriangles();
                        c.ShownA = a; c.ShownB = b; c.ShownMask = maskVersion;
                    }
                    c.LineModel.Visibility = c.Lines.Indices!.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    visible += c.Lines.Indices.Count / 2;
                }
                else
                {
                    c.LineModel.Visibility = Visibility.Collapsed;
                }
                // each tube mesh = 24 indices per segment; keep the state bounded
                if ((style == PreviewRenderStyle.FastLines || TubeSegmentsBuilt > 2 * TubeBudget)
                    && c.Tube != null)
                {
                    // TubeSegmentsBuilt is recounted for each chunk, so release stops once the
                    // built total is back at twice the budget. In FastLines every non-tube chunk
                    // loses its mesh.
                    if (style == PreviewRenderStyle.FastLines || TubeSegmentsBuilt > 2 * TubeBudget)
                    {
                        if (c.TubeModel != null)
                        {
                            tubeGroup.Children.Remove(c.TubeModel);
                            c.TubeModel.Dispose();
                            c.TubeModel = null;
                        }
                        c.Tube = null;
                        // Resetting the cache makes a rebuilt mesh rewrite its indices.
                        c.TubeA = c.TubeB = c.TubeMask = -1;
                    }
                }
            }
        }
        // Segments actually drawn after role filtering, summed over lines and tubes.
        VisibleSegments = visible;
        RefreshStreams();
        RefreshTool();
        LastIndexUpdateMs = sw0.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Moves are tied to segments through the AfterSeg arrays, which the binary searches need
    /// sorted ascending. A move is shown when its segment lies in [segFloor, rangeB].
    /// </summary>
    void RefreshStreams()
    {
        if (d == null)
        {
            return;
        }
        // travel/wipe/retract are clipped to the moves performed within the fading window
        int lo = segFloor, hi = rangeB;
        // Example: with after = [3, 5, 5, 9], lo = 4 and hi = 5 give a = 1 and b = 3, so moves 1
        // and 2 are drawn.
        var (ta, tb) = Bounds(d.TravelAfterSeg, d.TravelCount, lo, hi);
        SetPairIndices(travelGeo, ta, tb);
        travelModel.Visibility = showTravel && tb > ta ? Visibility.Visible : Visibility.Collapsed;
        var (wa, wb) = Bounds(d.WipeAfterSeg, d.WipeCount, lo, hi);
        SetPairIndices(wipeGeo, wa, wb);
        // Wipe needs both its stream flag and its role bit, and SetRoleVisible sets both.
        wipeModel.Visibility = showWipe && roleVisible[(int)PathRole.Wipe] && wb > wa ? Visibility.Visible : Visibility.Collapsed;
        var (ra, rb) = Bounds(d.RetractAfterSeg, d.RetractCount, lo, hi);
        // Retract points are rebuilt into a new collection on each call rather than updated in
        // place.
        var rp = new Vector3Collection(Math.Max(1, rb - ra));
        for (int i = ra; i < rb; i++)
        {
            rp.Add(new SharpDX.Vector3(d.RetractPos[3 * i], d.RetractPos[3 * i + 1], d.RetractPos[3 * i + 2]));
        }
        retractGeo.Positions = rp;
        retractModel.Visibility = showRetract && rb > ra ? Visibility.Visible : Visibility.Collapsed;

        static (int, int) Bounds(int[] after, int count, int lo, int hi)
        {
            int a = LowerBound(after, count, lo);
            int b = UpperBound(after, count, hi);
            // Max keeps the count non-negative if the upper bound falls below the lower one.
            return (a, Math.Max(a, b));
        }
    }

    /// <summary>
    /// Move i is drawn from stored points 2i and 2i + 1. A geometry without indices is given the
    /// new collection; otherwise the resized collection is pushed with UpdateTriangles.
    /// </summary>
    static void SetPairIndices(LineGeometry3D g, int a, int b)
    {
        var ix = g.Indices ?? new IntCollection();
        ix.Resize((b - a) * 2);
        var buf = ix.GetInternalArray();
        int k = 0;
        for (int i = a; i < b; i++)
        {
            buf[k++] = 2 * i;
            buf[k++] = 2 * i + 1;
        }
        if (g.Indices == null)
        {
            g.Indices = ix; // first layout registration
        }
        else
        {
            g.UpdateTriangles();
        }
    }

    /// <summary>
    /// Returns the first index in a[0..n) whose value is not below x, or n if there is none.
    /// </summary>
    static int LowerBound(int[] a, int n, int x)
    {
        int lo = 0, hi = n;
        while (lo < hi)
        {
            int m = (lo + hi) >> 1;
            if (a[m] < x)
            {
                lo = m + 1;
            }
            else
            {
                hi = m;
            }
        }
        return lo;
    }

    /// <summary>
    /// Returns the first index in a[0..n) whose value is greater than x, or n if there is none.
    /// </summary>
    static int UpperBound(int[] a, int n, int x)
    {
        int lo = 0, hi = n;
        while (lo < hi)
        {
            int m = (lo + hi) >> 1;
            if (a[m] <= x)
            {
                lo = m + 1;
            }
            else
            {
                hi = m;
            }
        }
        return lo;
    }

    /// <summary>
    /// Places the marker at the end vertex of the last visible segment, turned along the tool axis
    /// there, and publishes that pose in ToolPose. The nozzle mesh is built along Z, so only a
    /// rotation and a translation are applied.
    /// </summary>
    void RefreshTool()
    {
        if (d == null || rangeB <= 0 || rangeB <= rangeA)
        {
            toolModel.Visibility = Visibility.Collapsed;
            ToolPose = null;
            return;
        }
        // End vertex of segment rangeB - 1, since a segment joins starts[s] and starts[s] + 1.
        int s = d.SegStart[rangeB - 1] + 1;
        Vec3 p = d.Vertex(s);
        Vec3 dir = d.Axis(s).Normalized();
        ToolPose = (p, dir);
        toolModel.Transform = Conv.ToWpf(Transform3.Translation(p) * Conv.ZTo(dir));
        toolModel.Visibility = showTool ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// With apply false only the mode is stored, and the next RecolorAll, such as the one in
    /// Attach, uses it.
    /// </summary>
    public void SetColorMode(PreviewColorMode m, bool apply = true)
    {
        mode = m;
        if (apply)
        {
            RecolorAll(upload: true);
        }
    }

    /// <summary>
    /// Snapshot of ExtruderColors taken at the start of each RecolorAll and read by CategoryColor.
    /// </summary>
    Color4[] extruders = Array.Empty<Color4>();

    /// <summary>
    /// In ObjectIndex mode, -2 maps to the wipe tower color and other negative codes map to grey.
    /// Other modes index the extruder palette with a wrap that stays non-negative: with three
    /// colors, k = -1 gives (-1 % 3 + 3) % 3 = 2.
    /// </summary>
    Color4 CategoryColor(int k)
    {
        if (mode == PreviewColorMode.ObjectIndex)
        {
            return k == -2 ? Palette.WipeTowerColor4 : (k < 0 ? new Color4(0.6f, 0.6f, 0.6f, 1) : Palette.Category4(k));
        }
        return extruders[(k % extruders.Length + extruders.Length) % extruders.Length];
    }

    /// <summary>
    /// Recomputes every chunk vertex color for the current mode, copies the colors into the line
    /// and tube buffers, uploads them when asked, and rebuilds Legend, LegendTitle and ValueRange.
    /// </summary>
    void RecolorAll(bool upload)
    {
        if (d == null)
        {
            return;
        }
        var sw0 = Stopwatch.StartNew();
        var data = d;
        float[]? values = null;
        float vmin = float.PositiveInfinity, vmax = float.NegativeInfinity;
        // bounded per-block min/max gather
        bool cat = IsCategorical(mode);
        extruders = ExtruderColors.Select(Conv.C4).ToArray();
        if (mode != PreviewColorMode.Role)
        {
            // Values are gathered in parallel blocks of 65536 vertices. Each block keeps its own
            // min and max and merges them under the lock once. NaN values stay out of the bounds.
            values = new float[data.VertexCount];
            object lockObj = new();
            Parallel.For(0, (data.VertexCount + 65535) / 65536, blk =>
            {
                int b0 = blk * 65536, b1 = Math.Min(data.VertexCount, b0 + 65536);
                float lmin = float.PositiveInfinity, lmax = float.NegativeInfinity;
                for (int i = b0; i < b1; i++)
                {
                    float v = data.Value(mode, i);
                    values![i] = v;
                    if (!float.IsNaN(v))
                    {
                        if (v < lmin)
                        {
                            lmin = v;
                        }
                        if (v > lmax)
                        {
                            lmax = v;
                        }
                    }
                }
                lock (lockObj)
                {
                    vmin = Math.Min(vmin, lmin);
                    vmax = Math.Max(vmax, lmax);
                }
            });
        }

        // known is false when no non-NaN value was found, which includes Role mode and an empty
        // toolpath; the ramp branch then shows grey.
        bool known = vmin <= vmax;
        // A span of 1 when all values are equal avoids dividing by zero, so every vertex gets ramp
        // position 0.
        float span = known && vmax > vmin ? vmax - vmin : 1f;
        var grey = new Color4(0.55f, 0.55f, 0.55f, 1f);
        var roleCol = Enum.GetValues<PathRole>().Distinct().Select(Palette.RoleColor4).ToArray();   // aliases repeat values

        // Each chunk writes only its own arrays, so chunks are colored in parallel; the color
        // array is reallocated only when the vertex count changed.
        Parallel.ForEach(chunks, c =>
        {
            int n = c.VertB - c.VertA;
            if (c.Colors.Length != n)
            {
                c.Colors = new Color4[n];
            }
            var col = c.Colors;
            for (int i = 0; i < n; i++)
            {
                int vx = c.VertA + i;
                if (values == null)
                {
                    // Role mode colors each vertex by the role of the path it belongs to.
                    col[i] = roleCol[(int)data.Paths[data.VPath[vx]].Role];
                }
                else if (cat)
                {
                    col[i] = CategoryColor((int)values[vx]);
                }
                else
                {
                    float v = values[vx];
                    // With vmin 10 and vmax 30, a value of 25 maps to ramp position (25 - 10) / 20
                    // = 0.75.
                    col[i] = float.IsNaN(v) || !known ? grey : Palette.RampColor((v - vmin) / span);
                }
            }
            // Colors go into the geometry's existing collection here; uploading is left to the
            // sequential loop below.
            Color4Collection cc = c.Lines.Colors ?? new Color4Collection(n);
            cc.Resize(n);
            Array.Copy(col, cc.GetInternalArray(), n);
            if (c.Tube != null)
            {
                FillTubeColors(c);
            }
        });
        // one buffer update per geometry
        foreach (var c in chunks)
        {
            // A geometry without a color collection gets a seeded one assigned. Otherwise
            // UpdateColors pushes the refilled buffer, and only when upload is set.
            if (c.Lines.Colors == null)
            {
                var seed = new Color4Collection(c.Colors.Length);
                seed.AddRange(c.Colors);
                c.Lines.Colors = seed; // first upload happens with the layout
            }
            else if (upload)
            {
                c.Lines.UpdateColors();
            }
            if (c.Tube != null && upload)
            {
                c.Tube.UpdateColors();
            }
        }

        var (unit, title) = ToolpathData.ModeInfo(mode);
        LegendTitle = title;
        if (mode == PreviewColorMode.Role)
        {
            // Lists the roles that occur among segments; wipe and travel are listed last instead,
            // and only when their streams contain moves.
            var present = new bool[roleCol.Length];
            foreach (byte r in data.SegRole)
            {
                present[r] = true;
            }
            var legend = new List<LegendEntry>();
            foreach (PathRole r in Enum.GetValues<PathRole>().Distinct())
            {
                if (present[(int)r] && r != PathRole.Wipe && r != PathRole.Travel)
                {
                    legend.Add(new LegendEntry(Palette.RoleColor(r), Palette.RoleLabel(r), r));
                }
            }
            if (data.WipeCount > 0)
            {
                legend.Add(new LegendEntry(Palette.RoleColor(PathRole.Wipe), Palette.RoleLabel(PathRole.Wipe), PathRole.Wipe));
            }
            if (data.TravelCount > 0)
            {
                legend.Add(new LegendEntry(Palette.RoleColor(PathRole.Travel), Palette.RoleLabel(PathRole.Travel), PathRole.Travel));
            }
            Legend = legend;
            ValueRange = (0, 0);
        }
        else if (cat && known)
        {
            var legend = new List<LegendEntry>();
            // Each integer between the bounds is listed only if some vertex carries exactly that
            // code.
            for (int k = (int)vmin; k <= (int)vmax; k++)
            {
                if (values.AsSpan().Contains((float)k))
                {
                    // Extruder numbers and unnamed objects are shown 1-based; ObjectNames supplies
                    // a name wherever it has an entry.
                    string label = mode switch
                    {
                        PreviewColorMode.Tool => $"Extruder {k + 1}",
                        PreviewColorMode.ColorPrint => k == 0 ? "Start colour" : $"After colour change {k}",
                        _ => k == -2 ? "Wipe tower" : k < 0 ? "No object" : (k < data.ObjectNames.Count ? data.ObjectNames[k] : $"Object {k + 1}")
                    };
                    legend.Add(new LegendEntry(Conv.Wpf(CategoryColor(k)), label, null));
                }
            }
            Legend = legend;
            ValueRange = (vmin, vmax);
        }
        else if (known)
        {
            Legend = Palette.RampLegend(vmin, vmax, unit, 6);
            ValueRange = (vmin, vmax);
        }
        else
        {
            // No vertex carried a value, so the legend shows a single grey entry and the range is
            // NaN.
            Legend = new[] { new LegendEntry(Conv.Wpf(grey), "not provided", null) };
            ValueRange = (double.NaN, double.NaN);
        }
        LastColorUpdateMs = sw0.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Copies each vertex color to its four tube ring points, matching BuildTube's layout. A new
    /// collection is assigned only on the first fill; later calls edit it in place, and RecolorAll
    /// uploads it with UpdateColors.
    /// </summary>
    static void FillTubeColors(Chunk c)
    {
        int n = c.Colors.Length;
        var tc = c.Tube!.Colors;
        bool fresh = tc == null;
        tc ??= new Color4Collection(n * 4);
        tc.Resize(n * 4);
        var a = tc.GetInternalArray();
        for (int i = 0; i < n; i++)
        {
            Color4 k = c.Colors[i];
            int o = 4 * i;
            a[o] = k;
            a[o + 1] = k;
            a[o + 2] = k;
            a[o + 3] = k;
        }
        if (fresh)
        {
            c.Tube!.Colors = tc;
        }
    }

    /// <summary>
    /// Builds a four-point ring for each chunk vertex; RefreshAll later joins the rings of
    /// consecutive vertices into faces. Runs on worker threads and writes only its own chunk.
    /// </summary>
    void BuildTube(Chunk c)
    {
        var data = d!;
        int nv = c.VertB - c.VertA;
        var pos = new Vector3Collection(nv * 4);
        pos.Resize(nv * 4);
        var nrm = new Vector3Collection(nv * 4);
        nrm.Resize(nv * 4);
        var ppos = pos.GetInternalArray();
        var pn = nrm.GetInternalArray();
        var vpath = data.VPath;
        var v0 = data.Pos;
        for (int i = 0; i < nv; i++)
        {
            int vx = c.VertA + i;
            var q = new SharpDX.Vector3(v0[3 * vx], v0[3 * vx + 1], v0[3 * vx + 2]);
            // join direction: bisector of in/out directions within the contiguous run (no wrap)
            var inD = SharpDX.Vector3.Zero;
            var outD = SharpDX.Vector3.Zero;
            // Neighbours count only within the same path and the same chunk, so a path end has a
            // single direction.
            if (vx > c.VertA && vpath[vx - 1] == vpath[vx])
            {
                inD = q - new SharpDX.Vector3(v0[3 * vx - 3], v0[3 * vx - 2], v0[3 * vx - 1]);
                inD.Normalize();
            }
            if (vx + 1 < c.VertB && vpath[vx + 1] == vpath[vx])
            {
                outD = new SharpDX.Vector3(v0[3 * vx + 3], v0[3 * vx + 4], v0[3 * vx + 5]) - q;
                outD.Normalize();
            }
            var axis = inD + outD;
            float widthScale = 1f;
            // A zero sum means an endpoint, an isolated point or a full reversal; the ring then
            // faces whichever direction exists, else +X.
            if (axis.LengthSquared() < 1e-8f)
            {
                axis = inD.LengthSquared() > 0 ? inD : (outD.LengthSquared() > 0 ? outD : SharpDX.Vector3.UnitX);
            }
            else if (inD.LengthSquared() > 0 && outD.LengthSquared() > 0)
            {
                float dot = SharpDX.Vector3.Dot(inD, outD);
                // Miter scale of 1 / cos(half the turn angle), with the squared cosine clamped to
                // at least 0.25 so the scale never exceeds 2. A straight run (dot 1) gives 1, and
                // a 90° turn (dot 0) gives 1 / sqrt(0.5) ≈ 1.41.
                widthScale = MathF.Min(2f, 1 / MathF.Sqrt(Math.Max(0.25f, (1 + dot) / 2)));
            }
            axis.Normalize();
            // Per-vertex normals give the bead its up direction; without them, +Z is up.
            var up = data.Nrm != null
                ? new SharpDX.Vector3(data.Nrm[3 * vx], data.Nrm[3 * vx + 1], data.Nrm[3 * vx + 2])
                : SharpDX.Vector3.UnitZ;
            // Removes the axis component of up so the ring plane stays perpendicular to the axis.
            var normal = up - axis * SharpDX.Vector3.Dot(up, axis);
            // When up is parallel to the axis, no normal is left, so a fallback perpendicular is
            // chosen.
            if (normal.LengthSquared() < 1e-8f)
            {
                normal = MathF.Abs(axis.Z) < 0.9f ? SharpDX.Vector3.UnitZ - axis * axis.Z : SharpDX.Vector3.UnitX;
            }
            normal.Normalize();
            var binorm = SharpDX.Vector3.Cross(axis, normal);
            var path = data.Paths[vpath[vx]];
            // Per-vertex width and height override the path values when present; floors of 0.05
            // and 0.03 keep rings from collapsing.
            float width = data.VWidth != null ? data.VWidth[vx] : path.Width;
            float height = data.VHeight != null ? data.VHeight[vx] : path.Height;
            float hw = MathF.Max(0.05f, width) * 0.5f * widthScale, hh = MathF.Max(0.03f, height) * 0.5f;
            // The center is lowered by half the height along up, so when the axis is perpendicular
            // to up, the top ring point lands on the path point.
            var center = q - up * hh;
            // Ring points are stored in the order right, top, left, bottom, which is the corner
            // order the face indices in RefreshAll walk.
            int vi = i * 4;
            // square prism cross-section; normals point outward per facet
            ppos[vi] = center + binorm * hw; pn[vi] = binorm;
            ppos[vi + 1] = center + normal * hh; pn[vi + 1] = normal;
            ppos[vi + 2] = center - binorm * hw; pn[vi + 2] = -binorm;
            ppos[vi + 3] = center - normal * hh; pn[vi + 3] = -normal;
        }
        // Index capacity covers every segment in the chunk; RefreshAll writes the actual indices.
        c.Tube = new MeshGeometry3D
        {
            IsDynamic = true,
            Positions = pos,
            Normals = nrm,
            TriangleIndices = new IntCollection((c.SegB - c.SegA) * 24),
            PreDefinedIndexCount = (c.SegB - c.SegA) * 24
        };
        FillTubeColors(c);
    }
}
