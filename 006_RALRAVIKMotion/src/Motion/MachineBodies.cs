/*
 * Builds the machine's collision bodies from a JSON geometry document, keeping carriage parts
 * (group "x") and gantry parts (group "z") as lists of primitives. Resolve finds the configured
 * file and parses it again only when its write time changes. When lookup or reading fails, it
 * falls back to the embedded resource and appends the reason to the source text. Parse walks each
 * part's primitives, turns each typed primitive into a box, cylinder or hull, and reduces large
 * hulls and extrusions to axis-aligned bounding boxes. The cache and the default copy are static,
 * so every call shares them.
 */
using System.Text.Json;
using RALRAVIK;
using RALRAVIK.Contracts;
using RALRAVIK.Settings;

namespace RALRAVIK.Motion;

/// <summary>Collision bodies of the machine: the carriage (group x) and the gantry (group z), read from a geometry file.</summary>
public sealed class MachineBodies
{
    public string Title { get; init; } = "";

    public string Source { get; init; } = "";

    public List<HeadPrimitive> Carriage { get; } = new();

    public List<HeadPrimitive> Gantry { get; } = new();

    public int Count => Carriage.Count + Gantry.Count;

    public static MachineBodies Load(string path)
        => Parse(File.ReadAllText(path), Path.GetFullPath(path));

    /// <summary>Bodies from the file the machine_geometry_file setting names, resolved through <see cref="ProfileStore.ResolveFile"/> and cached by write time; else the embedded copy, with the reason added to its <see cref="Source"/>.</summary>
    public static (MachineBodies Bodies, string Where) Resolve(ConfigSet settings, string? profilesDir = null)
    {
        // When the setting has no raw value, the relative name machine/geometry.json is looked up
        // instead.
        var name = new Cfg(settings).Raw("machine_geometry_file") ?? "machine/geometry.json";
        string? path;
        // A lookup that throws and a lookup that returns null both give the embedded default, and
        // the Where text carries the cause instead of an exception.
        try { path = ProfileStore.ResolveFile(name, profilesDir, ProfileStore.DefaultUserDir); }
        catch (Exception ex) { return (Default, $"{Default.Source} (machine_geometry_file '{name}': {ex.Message})"); }
        if (path is null) return (Default, Default.Source + $" (machine_geometry_file '{name}' not found under the profiles root)");
        try
        {
            var changed = File.GetLastWriteTimeUtc(path);
            lock (Cache)
            {
                // Entries are keyed by path, ignoring case, and a changed write time replaces the
                // entry, so an edited file is parsed again on the next call; parsing happens
                // inside the lock, and an exception from Load drops to the catch below.
                if (!Cache.TryGetValue(path, out var hit) || hit.Stamp != changed)
                    Cache[path] = (changed, Load(path));
                return (Cache[path].Bodies, path);
            }
        }
        catch (Exception ex) { return (Default, $"{Default.Source} ({path} unreadable: {ex.Message})"); }
    }

    private static readonly Dictionary<string, (DateTime Stamp, MachineBodies Bodies)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static MachineBodies? _default;

    /// <summary>The embedded copy of the machine geometry, loaded on first use.</summary>
    public static MachineBodies Default => _default ??= LoadDefault();

    private static MachineBodies LoadDefault()
    {
        using var stream = typeof(MachineBodies).Assembly
                              .GetManifestResourceStream("RALRAVIK.Motion.Resources.machine_bodies.json")
                          ?? throw new InvalidOperationException("embedded machine_bodies.json missing");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd(), EmbeddedSource);
    }

    public const string EmbeddedSource = "embedded copy (drawings/mec/geometry.json groups x, z, 2026-10-11)";

    public static MachineBodies Parse(string json, string source = "")
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or null title becomes the empty string.
        var mb = new MachineBodies { Title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "", Source = source };
        foreach (var part in root.GetProperty("parts").EnumerateArray())
        {
            string group = part.TryGetProperty("group", out var g) ? g.GetString() ?? "" : "";
            // Parts in any other group, or with no group, are skipped, and so is a part without a
            // primitives array.
            if (group != "x" && group != "z") continue;
            string tag = part.TryGetProperty("tag", out var tg) ? tg.GetString() ?? "" : "";
            string name = part.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            if (!part.TryGetProperty("primitives", out var prims)) continue;
            foreach (var pr in prims.EnumerateArray())
            {
                // Only an explicit JSON false for clearance_body leaves a primitive out; a missing
                // key or any other value keeps it.
                if (pr.TryGetProperty("clearance_body", out var cb) && cb.ValueKind == JsonValueKind.False) continue;
                var hp = Primitive(pr);
                if (hp is null) continue;
                hp.PartTag = tag; hp.PartName = name;
                // A non-empty primitive name wins; otherwise the primitive takes its part's name.
                hp.Name = pr.TryGetProperty("name", out var pn) && pn.GetString() is { Length: > 0 } ps ? ps : name;
                hp.Finish();
                (group == "x" ? mb.Carriage : mb.Gantry).Add(hp);
            }
        }
        return mb;
    }

    /// <summary>
    /// An unknown type string yields null, which Parse skips. Box sizes in the file are full
    /// extents, halved here into half-extents, and a box without rotation_deg gets a zero rotation.
    /// </summary>
    private static HeadPrimitive? Primitive(JsonElement p)
        => (p.GetProperty("type").GetString() ?? "") switch
        {
            "box"      => new BoxPrimitive(V(p.GetProperty("center")), V(p.GetProperty("size")) * 0.5,
                p.TryGetProperty("rotation_deg", out var r) ? V(r) : Vec3.Zero),
            "cylinder" => new CylinderPrimitive(V(p.GetProperty("center")), Axis(p.GetProperty("axis")),
                p.GetProperty("radius").GetDouble(), p.GetProperty("length").GetDouble()),
            "hull"     => Hull(p.GetProperty("points").EnumerateArray().Select(V).ToList()),
            "extrusion" => ExtrusionBox(p),
            _          => null
        };

    /// <summary>A hull with more than 24 points becomes its bounding box.</summary>
    private static HeadPrimitive Hull(List<Vec3> pts)
        => pts.Count > 24 ? BoxOf(pts) : new HullPrimitive(pts);

    /// <summary>Bounding box of an extruded outline: every outline point in the plane spanned by u_dir and v_dir from origin, and again shifted by thickness along n_dir.</summary>
    private static BoxPrimitive? ExtrusionBox(JsonElement p)
    {
        var origin = V(p.GetProperty("origin"));
        var u = V(p.GetProperty("u_dir"));
        var v = V(p.GetProperty("v_dir"));
        var n = V(p.GetProperty("n_dir"));
        double thickness = p.GetProperty("thickness").GetDouble();
        var pts = new List<Vec3>();
        foreach (var pt in p.GetProperty("outline").EnumerateArray())
        {
            // Example: origin (0,0,0), u (1,0,0), v (0,1,0) and outline point (2,3) give corner
            // (2,3,0); with n (0,0,1) and thickness 5 the shifted point is (2,3,5).
            var corner = origin + u * pt[0].GetDouble() + v * pt[1].GetDouble();
            pts.Add(corner);
            pts.Add(corner + n * thickness);
        }
        // An empty outline gives null, which Parse skips like an unknown type.
        return pts.Count != 0 ? BoxOf(pts) : null;
    }

    private static BoxPrimitive BoxOf(List<Vec3> pts)
    {
        var lo = new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
        var hi = new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
        var half = (hi - lo) * 0.5;
        // Each half-extent has a floor of 0.5, so flat or single-point sets still give a box one
        // unit thick. For example, points (0,0,0) and (4,0,0) give centre (2,0,0) and half-extents
        // (2,0.5,0.5).
        return new BoxPrimitive((lo + hi) * 0.5, new Vec3(Math.Max(half.X, 0.5), Math.Max(half.Y, 0.5), Math.Max(half.Z, 0.5)), Vec3.Zero);
    }

    /// <summary>
    /// Reads the first three numbers of a JSON array; extra entries are ignored, and fewer than
    /// three throw.
    /// </summary>
    private static Vec3 V(JsonElement e)
    { var a = e.EnumerateArray().Select(x => x.GetDouble()).ToArray(); return new Vec3(a[0], a[1], a[2]); }

    /// <summary>
    /// A string axis loses its leading signs, so "-x" and "+x" both give UnitX. Any other string,
    /// or null, gives UnitZ, and a non-string is read as a vector.
    /// </summary>
    private static Vec3 Axis(JsonElement e)
        => e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "z").TrimStart('+', '-') switch
            {
                "x" => Vec3.UnitX,
                "y" => Vec3.UnitY,
                _ => Vec3.UnitZ
            }
            : V(e);
}
