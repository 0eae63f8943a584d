/*
 * Flattens either a sliced model or a list of machine poses into flat arrays for the preview. The
 * arrays hold vertex positions, segments that each join one vertex to the next, travel, wipe and
 * retract markers tied to the segment count when they were recorded, and per-layer offset tables
 * that end with a sentinel. Both builders append through the private Builder. Builder.BeginLayer
 * must run before each layer's geometry, and Finish runs once at the end to close the last layer
 * and copy the buffers out. FromPoses then fills per-vertex speed, flow, angle and time arrays and
 * averages them per path. Value turns these into one number per vertex for a colour mode,
 * preferring per-vertex values over path and layer values.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALRAVIK.Viewer.Rendering;

internal sealed class ToolpathData
{
    /// <summary>
    /// Equals Pos.Length / 3 after a build.
    /// </summary>
    public int VertexCount;
    /// <summary>
    /// Segment k always joins SegStart[k] to the next vertex, and Segment is only called for
    /// consecutive vertices of one path.
    /// </summary>
    public int SegmentCount;
    /// <summary>
    /// Counts BeginLayer calls, so LayerSegStart and LayerVertStart hold LayerCount + 1 entries.
    /// </summary>
    public int LayerCount;
    /// <summary>Per-vertex tool axes; null when no vertex is tilted (colour-mode maths falls back to +Z).</summary>
    public float[]? Nrm;

    // Per-vertex overrides — non-null only when built from machine poses, where each move has its own value
    public float[]? VSpeed;
    public float[]? VFlow;   // mm³/s
    public float[]? VB, VC;  // machine axis angles (°) for the B/C colour modes; null on slices — fall back to normals

    /// <summary>Per-vertex measured bead width; null unless the poses carry measurements.</summary>
    public float[]? VWidth;
    /// <summary>Per-vertex measured bead height; null unless the poses carry measurements.</summary>
    public float[]? VHeight;
    /// <summary>Wipe segments (pairs of endpoints).</summary>
    public float[] WipePos = Array.Empty<float>();   // 6 floats per segment
    /// <summary>
    /// Each entry is the number of extrusion segments that had been emitted when the wipe was
    /// recorded.
    /// </summary>
    public int[] WipeAfterSeg = Array.Empty<int>(); // wipe joins after segment k
    public int WipeCount;                            // segments

    /// <summary>True when built from machine poses rather than a sliced model.</summary>
    public bool FromMotion;

    // per-segment (segment k joins vertex SegStart[k] and SegStart[k]+1)
    public double[]? SegEndTime, SegStartTime;   // machine-time seek domain; null on slices (fall back to layers)

    // travel segments (pairs of endpoints)
    public float[] TravelPos = Array.Empty<float>();
    public int[] TravelAfterSeg = Array.Empty<int>(); // travel pair joins after segment k ends
    public int TravelCount;
    // retract points (one per retraction), placed after segment k
    public float[] RetractPos = Array.Empty<float>();
    public int[] RetractAfterSeg = Array.Empty<int>();
    public int RetractCount;

    public float[] Pos = Array.Empty<float>();             // 3 floats per vertex
    public int[] VPath = Array.Empty<int>();              // per-vertex → Paths index
    public int[] SegStart = Array.Empty<int>();            // per-segment: first vertex
    /// <summary>
    /// PathRole of each segment, stored as a byte.
    /// </summary>
    public byte[] SegRole = Array.Empty<byte>();
    public PathInfo[] Paths = Array.Empty<PathInfo>();
    /// <summary>
    /// The default two-entry array describes one empty range before any build runs.
    /// </summary>
    public int[] LayerSegStart = { 0, 0 };                 // segment/vertex offset per layer, sentinel at end
    public int[] LayerVertStart = { 0, 0 };
    /// <summary>
    /// The LayerZ, LayerTime, LayerFan, LayerTemp and LayerLabel arrays are indexed by layer and
    /// get LayerCount entries. NaN in fan or temperature means no value was given.
    /// </summary>
    public float[] LayerZ = Array.Empty<float>();
    public float[] LayerTime = Array.Empty<float>();
    public float[] LayerFan = Array.Empty<float>();
    public float[] LayerTemp = Array.Empty<float>();
    public string[] LayerLabel = Array.Empty<string>();

    public BBox3 Bounds = BBox3.Empty;

    /// <summary>
    /// Pairs a layer index with each event from that layer's EventsBefore.
    /// </summary>
    public List<(int, LayerEvent)> Events = new();
    public List<string> ObjectNames = new();
    /// <summary>
    /// Not filled by either builder. Value adds its entry to the tool number only for layers inside
    /// its length.
    /// </summary>
    public int[] LayerColorSlot = Array.Empty<int>();

    /// <summary>
    /// Build toolpath data from a sliced model; wipe-tower paths are flagged.
    /// </summary>
    public static ToolpathData FromSliced(SlicedModel model, double retractMinTravel = 1.0)
    {
        var b = new Builder();
        var d = new ToolpathData();
        int L = model.Layers.Count;
        var Z = new float[L]; var T = new float[L];
        var fanArr = new float[L];
        var tempArr = new float[L];
        var label = new string[L];
        Vec3? last = null;
        // When any path carries an explicit Retract flag, those flags decide retractions.
        // Otherwise retractions are inferred from travel length against retractMinTravel.
        bool anyRetract = model.Layers.Any(l => l.Paths.Any(p => p.Retract));
        for (int li = 0; li < L; li++)
        {
            var layer = model.Layers[li];
            // Layer-level values serve as the fallback for paths without their own. NaN means
            // unset.
            float fan = layer.FanPercent.HasValue ? (float)layer.FanPercent.Value : float.NaN;
            float nozzle = layer.NozzleTempC.HasValue ? (float)layer.NozzleTempC.Value : float.NaN;
            b.BeginLayer();
            // lt sums extrusion time, and zSum/zn averages the first-point Z of the layer's
            // extrusion paths.
            double lt = 0; double zSum = 0; int zn = 0;
            foreach (var p in layer.Paths)
            {
                // Empty paths are skipped without moving last, so the next path bridges from the
                // earlier endpoint.
                int n = p.Points.Count; if (n == 0) continue;
                // ---- travel and wipe paths ----
                if (p.Role == PathRole.SlicerTravel || p.Role == PathRole.Wipe)
                {
                    // A bridging travel is added only when the previous endpoint is more than 1e-3
                    // mm from this path's start.
                    if (last is { } from && Vec3.Distance(from, p.Points[0].P) > 1e-3)
                        b.Travel(from, p.Points[0].P);
                    // Inferred case with retractMinTravel 1.0: a 0.6 mm travel path gets no
                    // retract point, and a 2 mm one gets one at its start.
                    if (p.Role == PathRole.SlicerTravel && (anyRetract ? p.Retract : p.Length() >= retractMinTravel))
                        b.Retract(p.Points[0].P);
                    for (int i = 1; i < n; i++)
                    {
                        if (p.Role == PathRole.SlicerTravel) b.Travel(p.Points[i - 1].P, p.Points[i].P);
                        else b.Wipe(p.Points[i - 1].P, p.Points[i].P);
                    }
                    // The next path's bridging travel starts from here.
                    last = p.Points[n - 1].P;
                    continue;
                }
                // ---- extrusion path ----
                var p0 = p.Points[0].P;
                if (last is { } from2 && Vec3.Distance(from2, p0) > 1e-3)
                {
                    b.Travel(from2, p0);
                    // Inferred retractions for the gap before an extrusion are placed at the
                    // departure point from2, not at the path start.
                    if (!anyRetract && Vec3.Distance(from2, p0) >= retractMinTravel) b.Retract(from2);
                }
                float w = (float)p.Width; float h = (float)p.Height; float spd = (float)p.Speed;
                // Displayed flow convention matches import: speed × max(0, w − h(1−π/4)) × h × flow (excess width beyond the round-thread envelope)
                float fl = (float)(p.Speed * Math.Max(0, p.Width - p.Height * (1 - Math.PI / 4)) * p.Height * p.FlowFactor);
                // Index the new PathInfo will get. Every vertex of this path stores it in VPath.
                int pi = b.Paths.Count;
                PathRole role = PreviewRole(p.Role, p.ObjectIndex);
                // Path values override the layer's fan and temperature. Where both are missing the
                // result stays NaN.
                float pFan = p.FanPercent.HasValue ? (float)p.FanPercent.Value : fan;
                float pTemp = p.NozzleTempC.HasValue ? (float)p.NozzleTempC.Value : nozzle;
                b.Paths.Add(new PathInfo(role, w, h, spd, fl, li, pFan, pTemp, p.Tool, p.ObjectIndex, IsWipeTower(p)));
                // v0 is the path's first vertex index in the shared buffer.
                int v0 = b.V;
                for (int i = 0; i < n; i++) b.Vertex(p.Points[i].P, p.Points[i].N, pi);
                // explicit close: append start vertex so segments fill polygon gap (avoids visual knife‑edge transitions)
                if (p.Closed && n > 2 && Vec3.Distance(p.Points[n - 1].P, p0) > 1e-6) b.Vertex(p0, p.Points[0].N, pi);
                int cnt = b.V - v0;
                // cnt vertices yield cnt − 1 segments. A closed four-point square gets five
                // vertices and four segments.
                for (int i = 0; i < cnt - 1; i++) b.Segment(v0 + i, role);
                // A closed path ends where it began, so the next bridge starts at p0.
                last = p.Closed ? p0 : p.Points[n - 1].P;
                // Paths with zero speed add no time.
                if (p.Speed > 0) lt += p.Length() / p.Speed;
                zSum += p0.Z; zn++;
            }
            // A layer with no extrusion inherits the previous layer's Z, or 0 when it is the first
            // layer.
            Z[li] = zn > 0 ? (float)(zSum / zn) : (li > 0 ? Z[li - 1] : 0);
            T[li] = (float)lt;
            fanArr[li] = layer.FanPercent.HasValue ? (float)layer.FanPercent.Value : float.NaN;
            tempArr[li] = layer.NozzleTempC.HasValue ? (float)layer.NozzleTempC.Value : float.NaN;
            try { var raw = layer.Surface.Describe(); label[li] = string.IsNullOrWhiteSpace(raw) ? $"z {Z[li]:0.00}" : raw; } catch { label[li] = $"z {Z[li]:0.00}"; } // empty or throwing description → z fallback
        }
        for (int li = 0; li < L; li++)
            foreach (var ev in model.Layers[li].EventsBefore) d.Events.Add((li, ev));
        d.ObjectNames.AddRange(model.ObjectNames);
        // empty model: still produce a well-formed buffer (sentinel ranges)
        if (L == 0) b.BeginLayer();
        // For an empty model the extra BeginLayer plus Finish's sentinel give LayerCount 1. That
        // is why the replacement arrays below have one entry each.
        b.Finish(d);
        if (L == 0) { Z = new float[1]; T = new float[1]; fanArr = new[] { float.NaN }; tempArr = new[] { float.NaN }; label = new[] { "" }; }
        d.LayerZ = Z; d.LayerTime = T; d.LayerFan = fanArr; d.LayerTemp = tempArr; d.LayerLabel = label;
        return d;
    }

    /// <summary>
    /// Only extrusion segments and travels count. Wipes and retracts alone leave the data empty.
    /// </summary>
    public bool IsEmpty => SegmentCount == 0 && TravelCount == 0;
    public Vec3 Vertex(int v) => new(Pos[3 * v], Pos[3 * v + 1], Pos[3 * v + 2]);
    /// <summary>
    /// Falls back to +Z when Finish dropped the normals because nothing was tilted.
    /// </summary>
    public Vec3 Axis(int v) => Nrm != null ? new(Nrm[3 * v], Nrm[3 * v + 1], Nrm[3 * v + 2]) : Vec3.UnitZ;

    /// <summary>
    /// Binary search for the last layer whose first segment is at or before k. The upward-rounded
    /// mid keeps the loop from stalling when hi = lo + 1. Example: LayerSegStart {0,10,25,40} with
    /// k 12 gives mid 1 (10 ≤ 12, lo 1), then mid 2 (25 &gt; 12, hi 1), so it returns 1. With equal
    /// starts from empty layers, the later layer wins. A k past the end returns the last layer.
    /// </summary>
    public int LayerOfSegment(int k)
    {
        int lo = 0, hi = LayerCount - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) >> 1;
            if (LayerSegStart[mid] <= k) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>
    /// Build toolpath data from machine poses via forward kinematics; wipe-tower paths are flagged as in the sliced build.
    /// </summary>
    public static ToolpathData FromPoses(System.Collections.Generic.IReadOnlyList<MachinePose> poses, IKinematics kin,
        double filamentDiameter = 1.75, double beadWidth = 0.45, double defaultLayerHeight = 0.25, double layerTol = 0.02,
        System.Collections.Generic.IReadOnlyList<int>? layerStarts = null)
    {
        // Index into layerStarts. It only moves forward.
        int cursor = 0;
        var b = new Builder();
        var d = new ToolpathData { FromMotion = true };

        int n = poses.Count;
        var P = new Vec3[n]; var N = new Vec3[n];
        // Forward kinematics runs in parallel. Each iteration writes only its own slot of P and N.
        System.Threading.Tasks.Parallel.For(0, n, i =>
        {
            var p = poses[i];
            (P[i], N[i]) = kin.Forward(p.X, p.Y, p.Z, p.B, p.C);
        });
        // Filament cross-section, about 2.405 mm² for 1.75 mm. Flow is the change in E times this
        // area, divided by dt.
        double filArea = Math.PI * filamentDiameter * filamentDiameter / 4.0;

        // per-vertex speed, flow and B/C angles; per-segment start/end times
        var vsSpeed = new Buf<float>(1 << 15); var vsF = new Buf<float>(1 << 15); var vsB = new Buf<float>(1 << 15); var vsC = new Buf<float>(1 << 15);
        // tos and tot hold each segment's start and end machine time, one entry per Segment call.
        var tot = new Buf<double>(1 << 15); var tos = new Buf<double>(1 << 15);

        // zs keeps each layer's height along the tool axis, lsT and leT its start and end time,
        // and lsIdx its identifier (the pose Layer when byLayer, otherwise the ordinal).
        var zs = new System.Collections.Generic.List<double>(); var lsT = new System.Collections.Generic.List<double>(); var leT = new System.Collections.Generic.List<double>();
        var lsIdx = new System.Collections.Generic.List<int>();
        bool ext = false; int curPath = -1;
        double prevZ = double.NaN;
        // Pose layer numbers are used only when no layerStarts were passed and some pose has Layer
        // ≥ 0. Measured width and height are kept only when some extruding pose has a positive
        // width.
        bool byLayer = layerStarts == null && poses.Any(q => q.Layer >= 0); bool anyMeas = poses.Any(q => q.Extruding && q.Width > 0);
        Buf<float>? vsW = anyMeas ? new(1 << 15) : null; // per-vertex measured width/height, only when the poses carry them
        Buf<float>? vsH = anyMeas ? new(1 << 15) : null;
        for (int i = 1; i < poses.Count; i++)
        {
            var prev = poses[i - 1]; var cur = poses[i];
            // dt is clamped to 1e-9, so duplicate timestamps give very large speeds instead of a
            // division by zero.
            double dt = Math.Max(1e-9, cur.T - prev.T);
            double dL = Vec3.Distance(P[i - 1], P[i]);
            if (cur.Extruding)
            {
                // The first extruding move after a non-extruding one picks the layer, opens a new
                // path, and emits the run's first vertex at the previous pose.
                if (!ext)
                {
                    // Height is the position projected on the tool axis, so tilted moves are
                    // grouped by distance along that axis.
                    double z = P[i - 1].Dot(N[i - 1].Normalized());
                    if (layerStarts != null)
                    {
                        // caller-supplied pose indices where layers start
                        bool isNew = zs.Count == 0;
                        // Skips every layer start at or before the run's first pose. Layers change
                        // only at run starts, so a start that falls inside a run takes effect at
                        // the next run.
                        while (cursor < layerStarts.Count && layerStarts[cursor] <= i - 1) { cursor++; isNew = true; }
                        if (isNew)
                        {
                            b.BeginLayer(); zs.Add(z); lsT.Add(prev.T); leT.Add(prev.T); prevZ = z;
                            lsIdx.Add(zs.Count - 1);
                        }
                    }
                    else if (byLayer)
                    {
                        // Poses with Layer < 0 stay in the current layer. Only a different
                        // non-negative Layer opens a new one.
                        bool isNew = zs.Count == 0 || (cur.Layer >= 0 && cur.Layer != lsIdx[lsIdx.Count - 1]);
                        if (isNew) { b.BeginLayer(); zs.Add(z); lsT.Add(prev.T); leT.Add(prev.T); prevZ = z; lsIdx.Add(cur.Layer); }
                    }
                    else if (zs.Count == 0 || Math.Abs(z - prevZ) > layerTol)
                    {
                        b.BeginLayer(); zs.Add(z); lsT.Add(prev.T); leT.Add(prev.T); prevZ = z; lsIdx.Add(zs.Count - 1);
                    }

                    // A travel role on an extruding pose is shown as Unknown.
                    var ppRole = cur.Role == PathRole.SlicerTravel ? PathRole.Unknown : PreviewRole(cur.Role, cur.ObjectIndex);
                    curPath = b.Paths.Count;
                    // Speed and flow are placeholders until the averaging pass after Finish.
                    // Height is also replaced there.
                    b.Paths.Add(new PathInfo(ppRole, (float)beadWidth, (float)defaultLayerHeight, 0f, 0f,
                        zs.Count - 1, float.NaN, float.NaN, cur.Tool, cur.ObjectIndex, ppRole == PathRole.WipeTower));
                    // The first vertex takes the previous pose's angles but this move's speed and
                    // flow, so each per-vertex buffer gets one entry per Vertex call.
                    b.Vertex(P[i - 1], N[i - 1], curPath);
                    vsSpeed.Add((float)(dL / dt)); vsF.Add((float)((cur.E - prev.E) * filArea / dt));
                    vsB.Add((float)prev.B); vsC.Add((float)prev.C);
                    vsW?.Add((float)(cur.Width > 0 ? cur.Width : beadWidth));
                    vsH?.Add((float)(cur.Height > 0 ? cur.Height : defaultLayerHeight));
                    ext = true;
                }
                int v0 = b.V;
                b.Vertex(P[i], N[i], curPath);
                vsSpeed.Add((float)(dL / dt)); vsF.Add((float)((cur.E - prev.E) * filArea / dt));
                vsB.Add((float)cur.B); vsC.Add((float)cur.C);
                vsW?.Add((float)(cur.Width > 0 ? cur.Width : beadWidth));
                vsH?.Add((float)(cur.Height > 0 ? cur.Height : defaultLayerHeight));
                // v0 − 1 is the vertex just before, which is always in this run, so segments never
                // bridge a travel.
                b.Segment(v0 - 1, b.Paths[curPath].Role);
                tos.Add(prev.T); tot.Add(cur.T);
                // Extends the current layer's end time to this move.
                leT[leT.Count - 1] = cur.T;
            }
            else
            {
                // Ending the run forces the next extruding pose to open a new path.
                if (ext) ext = false;
                if (dL > 1e-6)
                {
                    b.Travel(P[i - 1], P[i]);
                }
                // A drop in E of more than 1e-6 marks a retraction at the arrival point.
                if (cur.E < prev.E - 1e-6) b.Retract(P[i]);
            }
        }
        // Without any extrusion, one empty layer keeps the offset tables well formed.
        if (zs.Count == 0) b.BeginLayer();
        b.Finish(d);

        int L = d.LayerCount;
        d.VSpeed = vsSpeed.ToArray(); d.VFlow = vsF.ToArray(); d.VB = vsB.ToArray(); d.VC = vsC.ToArray();
        d.SegEndTime = tot.ToArray(); d.SegStartTime = tos.ToArray();
        // Null unless measurements were seen, so Value falls back to path width and height.
        d.VWidth = vsW?.ToArray(); d.VHeight = vsH?.ToArray();

        // layer height from the spacing between layers; steps outside 0.03–1.2 mm fall back to the default
        var layerH = new float[L];
        for (int k = 0; k < L; k++)
        {
            // The first layer uses the default. Example: zs 0.20 then 0.45 gives 0.25 for layer 1,
            // and a 2.0 step falls back to the default.
            double dH = (k > 0 && k < zs.Count) ? Math.Abs(zs[k] - zs[k - 1]) : defaultLayerHeight;
            layerH[k] = (float)(dH > 0.03 && dH < 1.2 ? dH : defaultLayerHeight);
        }

        // per-path average speed and flow over its vertices
        var pathSpeed = new double[d.Paths.Length * 2]; var pathCnt = new int[d.Paths.Length];
        // Sums speed and flow per path into interleaved slots: 2p holds speed and 2p+1 holds flow.
        for (int v = 0; v < d.VertexCount; v++)
        {
            int p = d.VPath[v]; pathSpeed[2 * p] += d.VSpeed[v]; pathSpeed[2 * p + 1] += d.VFlow[v]; pathCnt[p]++;
        }
        for (int p = 0; p < d.Paths.Length; p++)
        {
            // c is clamped to 1 so a path without vertices avoids dividing by zero.
            var pp = d.Paths[p]; int c = Math.Max(1, pathCnt[p]);
            d.Paths[p] = pp with { Speed = (float)(pathSpeed[2 * p] / c), Flow = (float)(pathSpeed[2 * p + 1] / c),
                Height = layerH[Math.Min(pp.Layer, L - 1)] };
        }
        d.LayerZ = new float[L]; d.LayerTime = new float[L]; d.LayerFan = new float[L]; d.LayerTemp = new float[L]; d.LayerLabel = new string[L];
        for (int k = 0; k < L; k++)
        {
            int s = d.LayerVertStart[k];
            // Uses the machine Z of the layer's first vertex, not the axis height in zs. An empty
            // layer gets 0.
            d.LayerZ[k] = s < d.VertexCount ? d.Pos[3 * s + 2] : 0f;
            d.LayerTime[k] = k < lsT.Count ? (float)(leT[k] - lsT[k]) : 0f;
            d.LayerFan[k] = float.NaN; d.LayerTemp[k] = float.NaN;
            // Labels show the pose layer number when byLayer, otherwise the axis height. Layers
            // without an entry in zs stay blank.
            d.LayerLabel[k] = k >= zs.Count ? ""
                : byLayer ? $"layer {lsIdx[k]}, z {d.LayerZ[k]:0.00}"
                : $"h {zs[k]:0.00} along n, z {d.LayerZ[k]:0.00}";
        }
        return d;
    }

    /// <summary>Preview path classification; wipe-tower paths map to WipeTower.</summary>
    public static PathRole PreviewRole(PathRole role, int objectIndex) =>
        IsWipeTower(role, objectIndex) ? PathRole.WipeTower : role;

    /// <summary>Wipe-tower test: Role is WipeTower, or CustomGCode without an object.</summary>
    public static bool IsWipeTower(ExtrusionPath p) => IsWipeTower(p.Role, p.ObjectIndex);

    /// <summary>Wipe-tower test on a role and object index.</summary>
    public static bool IsWipeTower(PathRole role, int objectIndex) => role == PathRole.WipeTower ||
        (role == PathRole.CustomGCode && objectIndex < 0);

    /// <summary>
    /// Buffers grow as data is appended. Travel, Wipe and Retract each record the number of
    /// segments emitted so far, which anchors them in segment order.
    /// </summary>
    private sealed class Builder
    {
        public readonly Buf<float> Pos = new(1 << 16);
        public readonly Buf<float> Nrm = new(1 << 16);
        public readonly Buf<float> TravelPos = new(1 << 10);
        public readonly Buf<float> WipePos = new(1 << 10);
        public bool AnyTilt;
        public readonly Buf<float> RetractPos = new(1 << 10);
        public readonly Buf<int> VPath = new(1 << 15);
        public readonly Buf<int> SegStart = new(1 << 15);
        public readonly Buf<int> LayerSeg = new(1 << 10);
        public readonly Buf<int> LayerVert = new(1 << 10);
        public readonly Buf<int> TravelAfter = new(1 << 10);
        public readonly Buf<int> WipeAfter = new(1 << 10);
        public readonly Buf<int> RetractAfter = new(1 << 10);
        public readonly Buf<byte> SegRole = new(1 << 15);
        public readonly System.Collections.Generic.List<PathInfo> Paths = new();
        public BBox3 Bounds = BBox3.Empty;

        public int V => Pos.N / 3;
        public void Vertex(Vec3 p, Vec3 n, int path)
        {
            Pos.Add((float)p.X, (float)p.Y, (float)p.Z);
            Nrm.Add((float)n.X, (float)n.Y, (float)n.Z);
            // Any normal with a non-negligible XY component counts as tilt. Without tilt, Finish
            // stores no normals at all.
            if (n.X * n.X + n.Y * n.Y > 1e-10) AnyTilt = true;
            VPath.Add(path);
            Bounds = Bounds.Include(p);
        }
        /// <summary>
        /// Only the start vertex is stored, because a segment always ends at the next vertex.
        /// </summary>
        public void Segment(int v0, PathRole role) { SegStart.Add(v0); SegRole.Add((byte)role); }
        public void Travel(Vec3 a, Vec3 b) { TravelPos.Add((float)a.X, (float)a.Y, (float)a.Z); TravelPos.Add((float)b.X, (float)b.Y, (float)b.Z); TravelAfter.Add(SegStart.N); }
        public void Wipe(Vec3 a, Vec3 b) { WipePos.Add((float)a.X, (float)a.Y, (float)a.Z); WipePos.Add((float)b.X, (float)b.Y, (float)b.Z); WipeAfter.Add(SegStart.N); }
        public void Retract(Vec3 a) { RetractPos.Add((float)a.X, (float)a.Y, (float)a.Z); RetractAfter.Add(SegStart.N); }
        /// <summary>
        /// Records where the new layer starts in both segment and vertex counts.
        /// </summary>
        public void BeginLayer() { LayerSeg.Add(SegStart.N); LayerVert.Add(V); }
        public ToolpathData Finish(ToolpathData d)
        {
            // The closing sentinel makes LayerCount one less than the entries. Two BeginLayer
            // calls give three entries and two layers.
            LayerSeg.Add(SegStart.N); LayerVert.Add(V);
            d.VertexCount = V; d.SegmentCount = SegStart.N; d.LayerCount = LayerSeg.N - 1;
            d.Pos = Pos.ToArray(); d.Nrm = AnyTilt ? Nrm.ToArray() : null;
            d.VPath = VPath.ToArray(); d.SegStart = SegStart.ToArray(); d.SegRole = SegRole.ToArray();
            d.LayerSegStart = LayerSeg.ToArray(); d.LayerVertStart = LayerVert.ToArray();
            d.Paths = Paths.ToArray();
            d.TravelPos = TravelPos.ToArray(); d.TravelAfterSeg = TravelAfter.ToArray(); d.TravelCount = TravelAfter.N;
            d.WipePos = WipePos.ToArray(); d.WipeAfterSeg = WipeAfter.ToArray(); d.WipeCount = WipeAfter.N;
            d.RetractPos = RetractPos.ToArray(); d.RetractAfterSeg = RetractAfter.ToArray(); d.RetractCount = RetractAfter.N;
            d.Bounds = Bounds;
            return d;
        }
    }

    // Legend unit and title per colour mode.
    public static (string Unit, string Name) ModeInfo(PreviewColorMode m) => m switch
    {
        PreviewColorMode.Speed => ("mm/s", "Speed"),
        PreviewColorMode.Width => ("mm", "Width"),
        PreviewColorMode.Height => ("mm", "Height"),
        PreviewColorMode.Layer => ("", "Layer"),
        PreviewColorMode.Flow => ("mm³/s", "Volumetric flow"),
        PreviewColorMode.Fan => ("%", "Fan speed"),
        PreviewColorMode.Temperature => ("°C", "Nozzle temperature"),
        PreviewColorMode.BTilt => ("°", "B tilt"),
        PreviewColorMode.CAngle => ("°", "C angle"),
        PreviewColorMode.LayerTime => ("s", "Layer time"),
        PreviewColorMode.Tool => ("", "Tool / extruder"),
        PreviewColorMode.ObjectIndex => ("", "Object"),
        PreviewColorMode.ColorPrint => ("", "Colour print"),
        _ => ("", "Feature type")
    };

    public float Value(PreviewColorMode m, int v)
    {
        // Every mode reads the vertex's path through VPath.
        var pi = Paths[VPath[v]];
        switch (m)
        {
            case PreviewColorMode.Speed:
                // Per-vertex arrays exist only for pose builds. Slices use the path value.
                if (VSpeed != null) return VSpeed[v]; return pi.Speed;
            case PreviewColorMode.Width: if (VWidth != null) return VWidth[v]; return pi.Width;
            case PreviewColorMode.Height: if (VHeight != null) return VHeight[v]; return pi.Height;
            // Layers are reported as 1-based numbers.
            case PreviewColorMode.Layer: return pi.Layer + 1;
            case PreviewColorMode.Flow: if (VFlow != null) return VFlow[v]; return pi.Flow;
            // Path fan first, then layer fan. The result is NaN when neither is set.
            case PreviewColorMode.Fan: return !float.IsNaN(pi.Fan) ? pi.Fan : LayerFan[pi.Layer];
            case PreviewColorMode.Temperature: return !float.IsNaN(pi.Temp) ? pi.Temp : LayerTemp[pi.Layer];
            case PreviewColorMode.LayerTime: return LayerTime[pi.Layer];
            case PreviewColorMode.Tool: return pi.Tool;
            case PreviewColorMode.ObjectIndex: return pi.Tower ? -2 : pi.Obj; // -2 = wipe tower
            // The layer's colour slot is offset by the tool. Layers beyond the table give the tool
            // alone.
            case PreviewColorMode.ColorPrint: return pi.Layer < LayerColorSlot.Length ? LayerColorSlot[pi.Layer] + pi.Tool : pi.Tool;
            case PreviewColorMode.BTilt:
                if (VB != null) return VB[v];
                if (Nrm == null) return 0;
                float nx = Nrm[3 * v], ny = Nrm[3 * v + 1], nz = Nrm[3 * v + 2];
                // Angle between the axis and +Z. The axis (0.5, 0, 0.866) gives 30°.
                return (float)(Math.Atan2(Math.Sqrt(nx * nx + ny * ny), nz) * 180.0 / Math.PI);
            case PreviewColorMode.CAngle:
                if (VC != null) return VC[v];
                if (Nrm == null) return 0;
                float ux = Nrm[3 * v], uy = Nrm[3 * v + 1];
                // Negated azimuth of the axis. A vertical axis gives 0, and (0, 1, 0) gives −90°.
                return ux * ux + uy * uy < 1e-10 ? 0 : (float)(-Math.Atan2(uy, ux) * 180.0 / Math.PI);
            default: return 0;
        }
    }
}
