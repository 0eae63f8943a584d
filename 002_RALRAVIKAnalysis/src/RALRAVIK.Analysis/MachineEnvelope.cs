/*
 * Builds a collision model of convex solids from machine geometry JSON, optionally with a separate
 * head geometry JSON, and answers clearance questions against it. FromSettings resolves the file
 * paths from settings, falls back to an embedded machine geometry when none is found, and caches
 * each parsed model under its path pair and file write time. Parse turns every primitive into an
 * EnvelopeSolid with a Z range and a convex XY outline. GantryOverBed, ClassicEquivalent and
 * RadiusProfile then reduce those solids to bed-relative heights and reaches.
 */
using System.Text.Json;
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// 3D collision model built from the envelope definition in profiles/machine/geometry.json
/// (and head_geometry.json for a custom head). The JSON is the single source of truth; the
/// model is rebuilt from it and cached per file modification time. Convex solids only.
/// </summary>
public sealed class MachineEnvelope
{
    /// <summary>
    /// Guards Cache and also serialises parsing, so concurrent callers with the same key parse only
    /// once.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Keyed by the resolved machine and head paths joined with "|"; the value holds the write-time
    /// stamp the model was parsed at. Entries are replaced, never removed.
    /// </summary>
    private static readonly Dictionary<string, (DateTime, MachineEnvelope)> Cache = new();

    public IReadOnlyList<EnvelopeSolid> Solids { get; }
    public string Source { get; }

    public MachineEnvelope(IReadOnlyList<EnvelopeSolid> solids, string source)
    {
        Solids = solids;
        Source = source;
    }

    /// <summary>Load per settings: machine_geometry_file defaults to profiles/machine/geometry.json,
    /// head_geometry_file to head_geometry.json (only for a custom head model or an explicit file);
    /// file mtime part of the cache key; embedded geometry.json fallback if nothing is on disk.</summary>
    public static MachineEnvelope FromSettings(ConfigSet? s)
    {
        // Resolve returns null when the file is not found, which selects the embedded machine
        // geometry below.
        var gf = Resolve(Cfg.Str(s, "machine_geometry_file", "machine/geometry.json"));
        var needCustom = Cfg.Str(s, "head_model", "ralravik250_rev_b") == "custom" ||
                         !string.IsNullOrEmpty(Cfg.Str(s, "head_geometry_file", ""));
        // A null hf means the head comes from the group b parts of the machine file.
        var hf = needCustom ? Resolve(Cfg.Str(s, "head_geometry_file", "machine/head_geometry.json")) : null;
        var key = (gf ?? "<embedded>") + "|" + (hf ?? "<embedded>");
        // The stamp is the newest write time of the files on disk; DefaultIfEmpty keeps Max from
        // throwing when both are embedded, giving DateTime.MinValue.
        var stamp = new[] { gf, hf }.Where(f => f != null).Select(f => File.GetLastWriteTimeUtc(f!)).DefaultIfEmpty(DateTime.MinValue).Max();
        lock (Lock)
        {
            // A hit needs the stamp to match exactly, so a later write to either file forces a
            // reparse.
            if (Cache.TryGetValue(key, out var e) && e.Item1 == stamp) return e.Item2;
            var machineJson = gf != null ? File.ReadAllText(gf) : Embedded("geometry.json");
            var headJson = hf != null ? File.ReadAllText(hf) : null;
            var env = Parse(machineJson, headJson, "machine " + (gf ?? "embedded geometry.json (2026-10-08)")
                            + (hf != null ? ", head " + hf : ""));
            Cache[key] = (stamp, env);
            return env;
        }
    }

    public static MachineEnvelope Default => FromSettings(null);

    private static string Embedded(string name)
    {
        // The resource name is the assembly's default namespace plus the Resources folder and file
        // name.
        using var st = typeof(MachineEnvelope).Assembly.GetManifestResourceStream("RALRAVIK.Analysis.Resources." + name)
                       ?? throw new InvalidOperationException("embedded " + name + " missing");
        using var r = new StreamReader(st);
        return r.ReadToEnd();
    }

    private static string? Resolve(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A rooted path is used only if it exists; otherwise the result is null rather than an
        // error.
        if (Path.IsPathRooted(value)) return File.Exists(value) ? Path.GetFullPath(value) : null;
        // Walks from the application base directory up to the file system root, taking the first
        // profiles/<value> that exists, so the profiles folder may sit in any ancestor directory.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "profiles", value);
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }

    /// <summary>Parse geometry.json (parts of group b/x/z) plus optional head_geometry.json, whose
    /// parts form the head and are lifted by pivot_to_tip. Group b parts are skipped when a head
    /// file is given.</summary>
    public static MachineEnvelope Parse(string machineJson, string? headJson = null, string source = "")
    {
        var solids = new List<EnvelopeSolid>();
        using (var doc = JsonDocument.Parse(machineJson))
        {
            foreach (var part in doc.RootElement.GetProperty("parts").EnumerateArray())
            {
                var group = (part.TryGetProperty("group", out var g) ? g.GetString() : "") ?? "";
                // Group b maps to Head, x to Carriage and z to Gantry; any other or missing group
                // yields null and is skipped.
                EnvelopeGroup? eg = group switch { "b" => EnvelopeGroup.Head, "x" => EnvelopeGroup.Carriage, "z" => EnvelopeGroup.Gantry, _ => null };
                if (eg == null || (eg == EnvelopeGroup.Head && headJson != null)) continue; // other groups are viz-only; head comes from head_geometry.json
                var name = (part.TryGetProperty("name", out var nm) ? nm.GetString() : "") ?? "";
                foreach (var q in part.GetProperty("primitives").EnumerateArray())
                {
                    var s = Solid(q, name, eg.Value, 0.0);
                    if (s != null) solids.Add(s);
                }
            }
        }
        if (headJson != null)
        {
            using var doc = JsonDocument.Parse(headJson);
            // Head parts are modelled relative to the pivot; every head solid's Z range is shifted
            // by pivot_to_tip, which defaults to 60 when absent.
            var pivotToTip = doc.RootElement.TryGetProperty("pivot_to_tip", out var p) ? p.GetDouble() : 60.0;
            foreach (var part in doc.RootElement.GetProperty("parts").EnumerateArray())
            {
                var name = (part.TryGetProperty("name", out var nm) ? nm.GetString() : "") ?? "";
                foreach (var q in part.GetProperty("primitives").EnumerateArray())
                {
                    var s = Solid(q, name, EnvelopeGroup.Head, pivotToTip);
                    if (s != null) solids.Add(s);
                }
            }
        }
        return new MachineEnvelope(solids, source);
    }

    private static Vec3 V3(JsonElement e) => new(e[0].GetDouble(), e[1].GetDouble(), e[2].GetDouble());

    private static Vec3 Axis(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
            return (e.GetString() ?? "z").TrimStart('+', '-') switch { "x" => Vec3.UnitX, "y" => Vec3.UnitY, _ => Vec3.UnitZ };
        return V3(e).Normalized();
    }

    private static EnvelopeSolid? Solid(JsonElement q, string partName, EnvelopeGroup grp, double zLift)
    {
        // Primitives marked clearance_body false take no part in collisions and produce no solid.
        if (q.TryGetProperty("clearance_body", out var cb) && cb.ValueKind == JsonValueKind.False) return null;
        var type = q.GetProperty("type").GetString() ?? "";
        var pts = new List<Vec3>();
        switch (type)
        {
            case "box":
            {
                var c = V3(q.GetProperty("center"));
                var s = V3(q.GetProperty("size"));
                var r = q.TryGetProperty("rotation_deg", out var rv) ? V3(rv) : Vec3.Zero;
                var rot = Transform3.Rotation(Vec3.UnitX, r.X * Math.PI / 180.0)
                        * Transform3.Rotation(Vec3.UnitY, r.Y * Math.PI / 180.0)
                        * Transform3.Rotation(Vec3.UnitZ, r.Z * Math.PI / 180.0);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the negative or positive half-size on X, Y and
                    // Z; for example i = 5 (binary 101) gives (+X, -Y, +Z) corners scaled by half
                    // the size.
                    var local = new Vec3(((i & 1) == 0 ? -0.5 : 0.5) * s.X, ((i & 2) == 0 ? -0.5 : 0.5) * s.Y, ((i & 4) == 0 ? -0.5 : 0.5) * s.Z);
                    pts.Add(c + rot.ApplyVector(local));
                }
                break;
            }
            case "cylinder":
            {
                var c = V3(q.GetProperty("center"));
                var ax = Axis(q.GetProperty("axis"));
                var rad = q.GetProperty("radius").GetDouble();
                var len = q.GetProperty("length").GetDouble();
                // The helper axis is X unless the cylinder axis is mostly along X, which keeps the
                // cross product away from zero length; u and v then span the plane perpendicular
                // to the axis.
                var u = (Math.Abs(ax.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY).Cross(ax).Normalized();
                var v = ax.Cross(u);
                const int slices = 24;
                for (int i = 0; i < slices; i++)
                {
                    var ang = 2 * Math.PI * i / slices;
                    // Dividing by cos(pi/24) places the 24 vertices so the polygon's edges touch
                    // the true circle, so the faceted cylinder fully contains it; a radius of 10
                    // gives a vertex radius of about 10.086.
                    var scale = rad / Math.Cos(Math.PI / slices);
                    var rim = (u * Math.Cos(ang) + v * Math.Sin(ang)) * scale;
                    // Each rim point is emitted at both end caps, giving 48 points in total.
                    pts.Add(c + ax * (0.5 * len) + rim);
                    pts.Add(c - ax * (0.5 * len) + rim);
                }
                break;
            }
            case "hull":
                foreach (var v in q.GetProperty("points").EnumerateArray()) pts.Add(V3(v));
                break;
            case "extrusion":
            {
                var origin = V3(q.GetProperty("origin"));
                var u = V3(q.GetProperty("u_dir"));
                var v = V3(q.GetProperty("v_dir"));
                var n = V3(q.GetProperty("n_dir"));
                var th = q.GetProperty("thickness").GetDouble();
                foreach (var o in q.GetProperty("outline").EnumerateArray())
                {
                    var p = origin + u * o[0].GetDouble() + v * o[1].GetDouble();
                    // Every outline point appears on both faces of the plate, the second offset
                    // along n_dir by the thickness.
                    pts.Add(p); pts.Add(p + n * th);
                }
                break;
            }
            default:
                return null;
        }
        if (pts.Count == 0) return null;
        // The solid keeps only the convex hull of the points projected onto XY plus the Z extent,
        // so it is treated as a vertical prism.
        var outline = MeshTools.ConvexHull(pts.Select(p => new Vec2(p.X, p.Y)));
        // A primitive with a non-empty name is reported as "part: primitive"; otherwise the part
        // name alone is used.
        var name = q.TryGetProperty("name", out var nm) && nm.GetString() is { Length: > 0 } s2 ? partName + ": " + s2 : partName;
        return new EnvelopeSolid(name, grp, pts.Min(p => p.Z) + zLift, pts.Max(p => p.Z) + zLift, outline);
    }

    /// <summary>Gantry parts whose XY outline overlaps the x range of the bed radius around
    /// the bed axis at x=<paramref name="cx"/>.</summary>
    public IEnumerable<EnvelopeSolid> GantryOverBed(double bedRadius, double cx = 0.0) =>
        Solids.Where(s => s.Group == EnvelopeGroup.Gantry && s.Outline.Count > 0
                          && s.Outline.Max(v => v.X) >= cx - bedRadius && s.Outline.Min(v => v.X) <= cx + bedRadius);

    /// <summary>The lowest gantry part over the bed and the furthest-reaching non-gantry part
    /// below it, with the bed axis at x=<paramref name="cx"/>. Without a gantry part over the bed
    /// the height is positive infinity.</summary>
    public (double classicRadius, double classicHeight, string radPart, string gantryPart) ClassicEquivalent(double bedRadius = 125.0, double cx = 0.0)
    {
        // The lowest bottom among overlapping gantry parts becomes the height datum.
        var gant = GantryOverBed(bedRadius, cx).OrderBy(s => s.BottomMm).FirstOrDefault();
        double zDatum = gant?.BottomMm ?? double.PositiveInfinity;
        // Only head and carriage solids starting below the datum count; the one with the largest
        // Reach supplies the radius, and with none the radius is 0 and its part name empty.
        var rad = Solids.Where(s => s.Group != EnvelopeGroup.Gantry && s.BottomMm < zDatum).OrderByDescending(s => s.Reach).FirstOrDefault();
        return (rad?.Reach ?? 0.0, zDatum, rad?.Name ?? "", gant?.Name ?? "");
    }

    /// <summary>Ordered (lowest z, reach, part) steps over the non-gantry solids, taken bottom-up
    /// wherever the reach grows.</summary>
    public IReadOnlyList<(double Z, double Xy, string Part)> RadiusProfile()
    {
        var raw = new List<(double Z, double Xy, string Part)>();
        double maxReach = 0;
        // Solids are visited by ascending bottom Z, so each recorded step is at or above the
        // previous one.
        foreach (var s in Solids.Where(s => s.Group != EnvelopeGroup.Gantry).OrderBy(s => s.BottomMm))
        {
            // A step is recorded only when the reach grows by more than 1e-9; bottoms 0, 10 and 30
            // with reaches 20, 15 and 40 give steps (0, 20) and (30, 40).
            if (s.Reach > maxReach + 1e-9) { maxReach = s.Reach; raw.Add((s.BottomMm, maxReach, s.Name)); }
        }
        return raw;
    }
}
