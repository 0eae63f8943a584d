/*
 * Loads a nozzle-head description from JSON into a list of primitives (boxes, finite cylinders and
 * convex hulls), each able to report a signed distance for a query point. Resolve turns the
 * tool-head setting into a file path and keeps parsed geometry per path, reloading when the file's
 * last-write time changes; any failure falls back to the built-in resource copy, with a note
 * saying why. Parse builds each primitive, copies its part metadata onto it, then calls Finish.
 * Finish generates surface samples and derives the bounding box and sphere from them, so bounds
 * exist only after that call.
 */
using System.Text.Json;
using RALRAVIK.Contracts;
using RALRAVIK.Settings;

namespace RALRAVIK.Motion;

/// <summary>
/// The nozzle head as an analytic implicit solid. Every primitive answers an
/// exact signed distance, so clearance queries are analytic points of the
/// solid rather than triangle soup.
/// </summary>
public sealed class HeadGeometry
{
    /// <summary>Built-in copy — works with no settings and no file system.</summary>
    public const string EmbeddedSource = "embedded copy (drawings/head/head_geometry.json, 2026-10-11)";

    /// <summary>
    /// Keyed by resolved path, ignoring case; an entry is replaced when the stored last-write time
    /// differs from the file's current one, and the lock in Resolve guards every access.
    /// </summary>
    static readonly Dictionary<string, (DateTime Mtime, HeadGeometry Geom)> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled on the first read of Default and returned from then on.
    /// </summary>
    static HeadGeometry? _default;

    /// <summary>The geometry the tool-head setting currently designates, with
    /// its resolved source note. File changes are picked up automatically
    /// (mtime-keyed cache).</summary>
    public static (HeadGeometry Geom, string Note) Resolve(ConfigSet settings, string? profilesDir = null)
    {
        var cfg = new Cfg(settings);
        // head_model_file is consulted only when head_geometry_file yields null.
        string? spec = cfg.Raw("head_geometry_file") ?? cfg.Raw("head_model_file");
        if (spec == null)
            return (Default, Default.Source + " (head_geometry_file empty)");
        string? path;
        string? error = null;
        // Resolution errors are caught so that their message can go into the fallback note instead
        // of propagating.
        try { path = ProfileStore.ResolveFile(spec, profilesDir, ProfileStore.DefaultUserDir); }
        catch (Exception e) { path = null; error = e.Message; }
        if (path == null)
        {
            // A null path with no captured error means the file was not found; otherwise the error
            // text is reported.
            return (Default, error == null
                ? $"{Default.Source} (head_geometry_file '{spec}' not found under the profiles root)"
                : $"{Default.Source} (head_geometry_file '{spec}': {error})");
        }
        try
        {
            // The timestamp is read before the file content, so a write landing between the two
            // leaves an older stamp in the cache and forces a reload on the next call.
            var mtime = File.GetLastWriteTimeUtc(path);
            lock (Cache)
            {
                // Parsing happens while the lock is held, so other callers wait for it rather than
                // parsing the same file twice.
                if (!Cache.TryGetValue(path, out var hit) || hit.Mtime != mtime)
                    Cache[path] = hit = (mtime, Load(path));
                // On success the note is just the resolved path.
                return (hit.Geom, path);
            }
        }
        catch (Exception e)
        {
            // Covers both stat and parse failures, such as bad JSON or a missing "parts" array;
            // nothing is cached, so the file is retried on the next call.
            return (Default, $"{Default.Source} ({path} unreadable: {e.Message})");
        }
    }

    /// <summary>Resolve the configured geometry and forget the source note
    /// (convenience for callers that only need the geometry).</summary>
    public static HeadGeometry FromSettings(ConfigSet settings, string? profilesDir = null) =>
        Resolve(settings, profilesDir).Geom;

    /// <summary>The built-in copy, read once from the embedded resource.</summary>
    public static HeadGeometry Default
    {
        get
        {
            if (_default != null) return _default;
            using var stream = typeof(HeadGeometry).Assembly.GetManifestResourceStream("RALRAVIK.Motion.Resources.head_geometry.json")
                               ?? throw new InvalidOperationException("embedded head_geometry.json missing");
            using var reader = new StreamReader(stream);
            return _default = Parse(reader.ReadToEnd(), EmbeddedSource);
        }
    }

    /// <summary>
    /// Source records the full path, which is what Resolve compares notes against for a loaded
    /// file.
    /// </summary>
    public static HeadGeometry Load(string path) => Parse(File.ReadAllText(path), Path.GetFullPath(path));

    public static HeadGeometry Parse(string json, string source = "")
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // When nozzle_tip is absent it defaults to (0,0,-60), the same value as the property
        // default.
        var tip = root.TryGetProperty("nozzle_tip", out var tipEl) ? V(tipEl) : new Vec3(0, 0, -60);
        var geom = new HeadGeometry
        {
            Title = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "" : "",
            NozzleTip = tip,
            Source = source,
        };
        // "parts" is required and GetProperty throws without it; parts with no "primitives" array
        // are skipped.
        foreach (var part in root.GetProperty("parts").EnumerateArray())
        {
            string tag = part.TryGetProperty("tag", out var tagEl) ? tagEl.GetString() ?? "" : "";
            string partName = part.TryGetProperty("name", out var partNameEl) ? partNameEl.GetString() ?? "" : "";
            if (!part.TryGetProperty("primitives", out var prims)) continue;
            foreach (var p in prims.EnumerateArray())
            {
                string type = p.GetProperty("type").GetString() ?? "";
                // Only a literal JSON false turns clearance off; a missing key, 0 or the string
                // "false" all leave it on.
                bool body = !p.TryGetProperty("clearance_body", out var bodyEl) || bodyEl.ValueKind != JsonValueKind.False;
                string name = p.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                // Box sizes are full extents and are halved here; rotation_deg is optional.
                // Unknown type strings give null and are dropped without error.
                HeadPrimitive? prim = type switch
                {
                    "box" => new BoxPrimitive(V(p.GetProperty("center")), V(p.GetProperty("size")) * 0.5,
                                              p.TryGetProperty("rotation_deg", out var rot) ? V(rot) : Vec3.Zero),
                    "cylinder" => new CylinderPrimitive(V(p.GetProperty("center")), V(p.GetProperty("axis")),
                                                        p.GetProperty("radius").GetDouble(), p.GetProperty("length").GetDouble()),
                    "hull" => new HullPrimitive(p.GetProperty("points").EnumerateArray().Select(V).ToList()),
                    _ => null,
                };
                if (prim == null) continue;
                prim.PartTag = tag;
                prim.PartName = partName;
                prim.Name = name;
                prim.ClearanceBody = body;
                // Must run after the constructor and after construction finishes, because the
                // hull's samples depend on the planes its constructor builds.
                prim.Finish();
                geom.Primitives.Add(prim);
            }
        }
        return geom;
    }

    static Vec3 V(JsonElement e)
    {
        // Reads the first three numbers; fewer than three throws, and extra entries are ignored.
        var a = e.EnumerateArray().Select(x => x.GetDouble()).ToArray();
        return new Vec3(a[0], a[1], a[2]);
    }

    public string Title { get; init; } = "";
    public Vec3 NozzleTip { get; init; } = new(0, 0, -60);
    public List<HeadPrimitive> Primitives { get; } = new();
    /// <summary>Provenance note (file path or embedded copy).</summary>
    public string Source { get; init; } = "";
}

public abstract class HeadPrimitive
{
    /// <summary>Part the primitive belongs to and a label for pick/stats output.</summary>
    public string PartTag { get; set; } = "";
    public string PartName { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Counts for clearance tests; false when the primitive sets
    /// clearance_body to false.</summary>
    public bool ClearanceBody { get; set; } = true;

    /// <summary>
    /// Negative inside, zero on the surface, positive outside; callers take the minimum over
    /// primitives to get clearance.
    /// </summary>
    public abstract double Sdf(double x, double y, double z);
    public double Sdf(Vec3 q) => Sdf(q.X, q.Y, q.Z);

    /// <summary>
    /// These are the bounds of the sample points, not of the analytic shape.
    /// </summary>
    public Vec3 BoxMin { get; protected set; }
    public Vec3 BoxMax { get; protected set; }
    public Vec3 BoundCenter { get; private set; }
    public double BoundRadius { get; private set; }

    /// <summary>Exact-surface sample: vertices/boundary points whose
    /// min Sdf over the head is the clearance candidate set.</summary>
    public Vec3[] Samples { get; protected set; } = Array.Empty<Vec3>();

    protected abstract IEnumerable<Vec3> MakeSamples();

    /// <summary>
    /// Yields n+1 evenly spaced values including both ends, with spacing at most step; e.g. a=-5,
    /// b=5, step=3 gives n=ceil(10/3)=4, so -5, -2.5, 0, 2.5, 5. If a equals b, n is 1 and a is
    /// yielded twice.
    /// </summary>
    protected static IEnumerable<double> Steps(double a, double b, double step)
    {
        int n = Math.Max(1, (int)Math.Ceiling((b - a) / step));
        for (int i = 0; i <= n; i++) yield return a + (b - a) * i / n;
    }

    internal void Finish()
    {
        Samples = MakeSamples().ToArray();
        // With no samples, lo and hi keep these sentinel values, so BoxMin ends up above BoxMax.
        Vec3 lo = new(double.MaxValue, double.MaxValue, double.MaxValue), hi = -lo;
        foreach (var p in Samples)
        {
            lo = new(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
            hi = new(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
        }
        BoxMin = lo;
        BoxMax = hi;
        BoundCenter = (lo + hi) * 0.5;
        // Half the box diagonal, so the sphere around BoundCenter encloses the whole sample box.
        BoundRadius = (hi - lo).Length * 0.5;
    }

    /// <summary>
    /// Trim drops the separator when either PartTag or Name is empty.
    /// </summary>
    public string Label => (PartTag + " " + Name).Trim();
}

/// <summary>Oriented box; rotDeg holds X/Y/Z angles in degrees, applied X, then Y, then Z.</summary>
public sealed class BoxPrimitive : HeadPrimitive
{
    /// <summary>
    /// The rotation columns form an orthonormal frame, so dot products with them give local
    /// coordinates exactly.
    /// </summary>
    readonly Vec3 _ux, _uy, _uz;   // rotated local axes (world dirs)
    public Vec3 Center { get; }
    public Vec3 Half { get; }

    public BoxPrimitive(Vec3 center, Vec3 half, Vec3 rotDeg)
    {
        Center = center;
        Half = half;
        double rx = rotDeg.X * Math.PI / 180, ry = rotDeg.Y * Math.PI / 180, rz = rotDeg.Z * Math.PI / 180;
        // The product is Rz·Ry·Rx, so a vector is rotated about X first, then Y, then Z, matching
        // the class summary.
        var R = Transform3.Rotation(Vec3.UnitZ, rz) * Transform3.Rotation(Vec3.UnitY, ry) * Transform3.Rotation(Vec3.UnitX, rx);
        _ux = R.ApplyVector(Vec3.UnitX);
        _uy = R.ApplyVector(Vec3.UnitY);
        _uz = R.ApplyVector(Vec3.UnitZ);
        // Layout: indices 0–2 centre, 3–5 half extents, 6–8 ux, 9–11 uy, 12–14 uz; Sdf indexes
        // into these fixed slots.
        _m = new[] { center.X, center.Y, center.Z, half.X, half.Y, half.Z,
                     _ux.X, _ux.Y, _ux.Z, _uy.X, _uy.Y, _uy.Z, _uz.X, _uz.Y, _uz.Z };
    }

    readonly double[] _m;   // center half ux uy uz — hoisted so Sdf allocates nothing

    public override double Sdf(double qx, double qy, double qz)
    {
        double dx = qx - _m[0], dy = qy - _m[1], dz = qz - _m[2];
        // Projects the offset onto each local axis and subtracts the half extent; a positive
        // result means the point is outside along that axis.
        double ax = Math.Abs(dx * _m[6] + dy * _m[7] + dz * _m[8]) - _m[3];
        double ay = Math.Abs(dx * _m[9] + dy * _m[10] + dz * _m[11]) - _m[4];
        double az = Math.Abs(dx * _m[12] + dy * _m[13] + dz * _m[14]) - _m[5];
        double ox = ax > 0 ? ax : 0, oy = ay > 0 ? ay : 0, oz = az > 0 ? az : 0;
        double inside = ax > ay ? (ax > az ? ax : az) : (ay > az ? ay : az);
        // Outside, this is the Euclidean length of the positive excesses; inside, it is the
        // largest (least negative) excess, i.e. the distance to the nearest face. Half (1,1,1):
        // local (3,0,0) gives 2, and (0.5,0,0) gives -0.5.
        return Math.Sqrt(ox * ox + oy * oy + oz * oz) + (inside < 0 ? inside : 0);
    }

    protected override IEnumerable<Vec3> MakeSamples()
    {
        // Each pair of opposite faces gets a grid with spacing at most 3; edges and corners appear
        // in several face grids, so they repeat.
        foreach (var x in Steps(-Half.X, Half.X, 3))
            foreach (var y in Steps(-Half.Y, Half.Y, 3))
            {
                yield return Wc(x, y, -Half.Z); yield return Wc(x, y, Half.Z);
            }
        foreach (var x in Steps(-Half.X, Half.X, 3))
            foreach (var z in Steps(-Half.Z, Half.Z, 3))
            {
                yield return Wc(x, -Half.Y, z); yield return Wc(x, Half.Y, z);
            }
        foreach (var y in Steps(-Half.Y, Half.Y, 3))
            foreach (var z in Steps(-Half.Z, Half.Z, 3))
            {
                yield return Wc(-Half.X, y, z); yield return Wc(Half.X, y, z);
            }
    }

    /// <summary>
    /// Maps local box coordinates to world space.
    /// </summary>
    Vec3 Wc(double fx, double fy, double fz) => Center + _ux * fx + _uy * fy + _uz * fz;
}

/// <summary>Finite cylinder.</summary>
public sealed class CylinderPrimitive : HeadPrimitive
{
    public Vec3 Center { get; }
    public Vec3 Axis { get; }
    public double Radius { get; }
    public double Length { get; }
    readonly Vec3 _e1, _e2;

    public CylinderPrimitive(Vec3 center, Vec3 axis, double radius, double length)
    {
        Center = center;
        // The axis is normalised, but Length is the full length, so the code below works with half
        // of it.
        Axis = axis.Normalized();
        Radius = radius;
        Length = length;
        // The helper is picked so it is never nearly parallel to Axis, which keeps the cross
        // product well away from zero; _e1 and _e2 are used only for sampling.
        Vec3 helper = Math.Abs(Axis.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY;
        _e1 = Axis.Cross(helper).Normalized();
        _e2 = Axis.Cross(_e1);
    }

    public override double Sdf(double qx, double qy, double qz)
    {
        double dx = qx - Center.X, dy = qy - Center.Y, dz = qz - Center.Z;
        double along = dx * Axis.X + dy * Axis.Y + dz * Axis.Z;
        // Squared distance from the axis line by Pythagoras; the clamp below absorbs small
        // negative rounding results.
        double d = dx * dx + dy * dy + dz * dz - along * along;
        double dr = Math.Sqrt(d > 0 ? d : 0) - Radius;
        double da = Math.Abs(along) - Length / 2;
        double mr = dr > 0 ? dr : 0, ma = da > 0 ? da : 0;
        double inside = dr > da ? dr : da;
        // The same outside/inside composition as the box, reduced to a radial term and an axial
        // term.
        return Math.Sqrt(mr * mr + ma * ma) + (inside < 0 ? inside : 0);
    }

    protected override IEnumerable<Vec3> MakeSamples()
    {
        // Angular count gives chords of about 3 units, with at least 16; radius 10 gives
        // ceil(20.94)=21.
        int na = Math.Max(16, (int)Math.Ceiling(2 * Math.PI * Radius / 3.0));
        // Rings on the curved wall, spaced at most 3 apart along the axis.
        foreach (var s in Steps(-Length / 2, Length / 2, 3))
            for (int k = 0; k < na; k++)
            {
                double a = 2 * Math.PI * k / na;
                yield return Center + Axis * s + (_e1 * Math.Cos(a) + _e2 * Math.Sin(a)) * Radius;
            }
        // Concentric rings on both end caps; rr=0 places na copies of the cap centre.
        foreach (var s in new[] { -Length / 2, Length / 2 })
            foreach (var rr in Steps(0, Radius, 3))
                for (int k = 0; k < na; k++)
                {
                    double a = 2 * Math.PI * k / na;
                    yield return Center + Axis * s + (_e1 * Math.Cos(a) + _e2 * Math.Sin(a)) * rr;
                }
    }

    /// <summary>Surface point lowest along unit direction.</summary>
    public Vec3 Lowest(Vec3 up)
    {
        // The part of up perpendicular to the axis; the rim point is offset against it by Radius.
        // When up is parallel to the axis, m is 0 and the result is the cap centre.
        var perp = up - Axis * up.Dot(Axis);
        double m = perp.Length;
        var rim = m > 1e-12 ? perp * (-Radius / m) : Vec3.Zero;
        // Picks the cap facing away from up; when up is perpendicular to the axis, the +Length/2
        // end is returned, and every point along that lowest line is equally low.
        var end = Axis * (Axis.Dot(up) > 0 ? -Length / 2 : Length / 2);
        return Center + end + rim;
    }
}

/// <summary>Convex hull as plane intersection — exact, and exact across hull
/// edges (max of plane distances is the true convex SDF).</summary>
public sealed class HullPrimitive : HeadPrimitive
{
    public IReadOnlyList<Vec3> Points { get; }
    private readonly List<(Vec3 N, double D)> _planes = new();   // unit outward normal, plane constant
    double[]? _pl;   // planes as (Nx,Ny,Nz,D) — hoisted out of the per-candidate SDF loop

    /// <summary>
    /// Tests every point triple against all points, which is O(n⁴) in the number of points.
    /// </summary>
    public HullPrimitive(List<Vec3> pts)
    {
        Points = pts;
        int n = pts.Count;
        double maxNorm = 0;
        foreach (var p in pts) maxNorm = Math.Max(maxNorm, p.Length);
        // The tolerance scales with the farthest point from the origin and never drops below 1e-7.
        double tol = 1e-7 * Math.Max(1, maxNorm);
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                for (int k = j + 1; k < n; k++)
                {
                    var nn = (pts[j] - pts[i]).Cross(pts[k] - pts[i]);
                    double len = nn.Length;
                    // Skips near-collinear triples, which define no plane.
                    if (len < 1e-9) continue;
                    nn = nn / len;
                    double d = nn.Dot(pts[i]);
                    // side means every point lies on or below the plane, and other means every
                    // point lies on or above it; only supporting planes survive, and the flip
                    // makes each normal point outward.
                    bool side = true, other = true;
                    foreach (var p in pts)
                    {
                        double h = nn.Dot(p) - d;
                        if (h > tol) side = false;
                        if (h < -tol) other = false;
                    }
                    if (!(side || other)) continue;
                    if (!side) { nn = -nn; d = -d; }
                    // Coplanar triples repeat a face; a square face's four corners give four
                    // triples with one plane, which is stored once.
                    if (_planes.Any(pl => pl.N.Dot(nn) > 1 - 1e-9 && Math.Abs(pl.D - d) < 1e-6)) continue;
                    _planes.Add((nn, d));
                }
    }

    public int FaceCount => _planes.Count;

    public override double Sdf(double qx, double qy, double qz)
    {
        // Flattened lazily on the first call, since the planes no longer change after the
        // constructor.
        var pl = _pl ??= _planes.SelectMany(t => new[] { t.N.X, t.N.Y, t.N.Z, t.D }).ToArray();
        double m = double.NegativeInfinity;
        for (int i = 0; i < pl.Length; i += 4)
        {
            double h = pl[i] * qx + pl[i + 1] * qy + pl[i + 2] * qz - pl[i + 3];
            if (h > m) m = h;
        }
        // Returns the largest signed plane distance; with no planes it stays at negative infinity.
        return m;
    }

    protected override IEnumerable<Vec3> MakeSamples()
    {
        // Vertices first, then points along the hull edges.
        foreach (var p in Points) yield return p;
        for (int i = 0; i < Points.Count; i++)
            for (int j = i + 1; j < Points.Count; j++)
            {
                var a = Points[i];
                var b = Points[j];
                // A pair is treated as an edge only when both endpoints lie on at least two stored
                // planes; face diagonals touch just one plane and are skipped.
                int on = 0;
                foreach (var (n, d) in _planes)
                    if (Math.Abs(n.Dot(a) - d) < 1e-6 && Math.Abs(n.Dot(b) - d) < 1e-6) on++;
                if (on < 2) continue;
                // A parameter step of 3/length keeps samples at most 3 apart; length 10 gives t =
                // 0, 0.25, 0.5, 0.75, 1, which repeats both vertices.
                foreach (var t in Steps(0, 1, 3 / Math.Max(1e-9, Vec3.Distance(a, b))))
                    yield return Vec3.Lerp(a, b, t);
            }
    }
}
