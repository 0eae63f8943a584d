using System.Text.Json;
using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Planning;

/// <summary>
/// The physical head envelope used by the planner (the head geometry file) as
/// nozzle-axis profiles: the hull of the head in the nozzle frame, relative to the
/// nozzle tip. Used in place of the toolpath.py head model wherever the config points
/// at a head_geometry_file.
/// </summary>
public sealed class HeadEnvelope
{
    private readonly Dictionary<int, (Vec3 Point, int Source)[]> cache = new();

    public IReadOnlyList<(double Z, double Radius, string Source)> Profile { get; }

    public double Top { get; }

    public string Source { get; }

    public HeadEnvelope(IReadOnlyList<(double z, double radius, string source)> profile, double top, string source)
    {
        Profile = profile;
        Top = top;
        Source = source;
    }

    /// <summary>The built-in toolpath.py head model: a r12 cylinder from 3 up to 25 with a
    /// r40 disc above it, topping out at 60 above the nozzle tip — the fallback.</summary>
    public static HeadEnvelope ToolpathModel => new(
        [(3.0, 12.0, "toolpath.py head cylinder r12"), (25.0, 40.0, "toolpath.py head disc r40")],
        60.0,
        "toolpath.py head model");

    /// <summary>The configured envelope (head_geometry_file), or the built-in head model
    /// when none is configured or the file cannot be read.</summary>
    public static HeadEnvelope From(ConfigSet c)
    {
        var path = ResolveFile(Cfg.Raw(c, "head_geometry_file"));
        if (path is null) return ToolpathModel;
        try
        {
            var bodies = new List<(string Name, List<Vec3> Points)>();
            // Heights are measured from the tip. This default applies when nozzle_tip is absent or
            // lacks three elements.
            Vec3 tip = new(0, 0, -60.0);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("nozzle_tip", out var tipEl) && tipEl.GetArrayLength() is 3)
                tip = new Vec3(tipEl[0].GetDouble(), tipEl[1].GetDouble(), tipEl[2].GetDouble());
            foreach (var part in root.GetProperty("parts").EnumerateArray())
            {
                var name = part.TryGetProperty("tag", out var t) ? t.GetString() ?? "" : "";
                if (part.TryGetProperty("name", out var nm)) name = $"{name} {nm.GetString()}".Trim();
                if (!part.TryGetProperty("primitives", out var prims)) continue;
                foreach (var pr in prims.EnumerateArray())
                {
                    // Only an explicit false excludes a primitive; a missing flag counts as
                    // clearance.
                    if (pr.TryGetProperty("clearance_body", out var cb) && cb.ValueKind == JsonValueKind.False) continue;
                    var pts = MachineReach.PrimitivePoints(pr);
                    if (pts.Count > 0) bodies.Add((name, pts));
                }
            }
            if (bodies.Count == 0) return ToolpathModel;
            var metrics = bodies.Select(b => (
                Bot: b.Points.Min(p => p.Z - tip.Z),
                Msr: b.Points.Max(p => Math.Sqrt((p.X - tip.X) * (p.X - tip.X) + (p.Y - tip.Y) * (p.Y - tip.Y))),
                Top: b.Points.Max(p => p.Z - tip.Z),
                b.Name)).OrderBy(b => b.Bot).ToList();
            var profile = new List<(double, double, string)>();
            double run = 0;
            foreach (var (bot, msr, _, name) in metrics)
                if (msr > run + 1e-9) { run = msr; profile.Add((Math.Max(0.0, bot), run, name)); }
            return new HeadEnvelope(profile, metrics.Max(m => m.Top),
                $"head geometry {Path.GetFileName(path)} ({bodies.Count} bodies)");
        }
        catch { }
        return ToolpathModel;
    }

    /// <summary>Resolves a head geometry reference: an absolute path, or a relative one
    /// found by walking up from the program's directory and the working directory,
    /// trying profiles/&lt;file&gt; and &lt;file&gt; at each level.</summary>
    public static string? ResolveFile(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (Path.IsPathRooted(value)) return File.Exists(value) ? Path.GetFullPath(value) : null;
        // Search order is the program directory first, and profiles/ before the bare name at each
        // level, up to the root.
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var d = new DirectoryInfo(start); d is not null; d = d.Parent)
                foreach (var candidate in new[] { Path.Combine(d.FullName, "profiles", value), Path.Combine(d.FullName, value) })
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        return null;
    }

    /// <summary>
    /// Points of the head hull (nozzle frame), rotated into the machine frame: tilt
    /// about +Y by <paramref name="tiltDeg"/> (clamped to 0..120, in half-degree steps),
    /// then a yaw about +Z that turns the tilt plane toward <paramref name="dir"/>.
    /// Second item is the profile index.
    /// </summary>
    public IEnumerable<(Vec3 Point, int Source)> Samples(double tiltDeg, Vec2 dir)
    {
        // Cache key in half degrees: 37.3° gives 74.6, rounded to 75, which is 37.5°.
        var key = (int)Math.Round(Math.Clamp(tiltDeg, 0.0, 120.0) * 2.0);
        (Vec3 Point, int Source)[] local;
        // The cache is shared across callers, so building and storing happen under the lock.
        lock (cache)
        {
            if (!cache.TryGetValue(key, out local!))
            {
                var pts = new List<(Vec3, int)>();
                for (var idx = 0; idx < Profile.Count; idx++)
                {
                    var (z, r, _) = Profile[idx];
                    var bottom = (z, r);
                    var above = r;
                    // Ring 0 is the single centre point. Rings 1 to 4 step out by r/4 with 24
                    // points each, filling the bottom disc.
                    for (var ring = 0; ring <= 4; ring++)
                    {
                        var rr = above * ring / 4.0;
                        var n = ring == 0 ? 1 : 24;
                        for (var k = 0; k < n; k++)
                        {
                            var a = 2.0 * Math.PI * k / n;
                            pts.Add((new Vec3(rr * Math.Cos(a), rr * Math.Sin(a), bottom.z), idx));
                        }
                    }
                    // Each step's wall runs up to Top in 1.5 steps, not just up to the next step.
                    for (var cz = bottom.z + 1.0; cz < Top; cz += 1.5)
                        for (var k = 0; k < 24; k++)
                        {
                            var a = 2.0 * Math.PI * k / 24;
                            pts.Add((new Vec3(above * Math.Cos(a), above * Math.Sin(a), cz), idx));
                        }
                }
                // The tilt comes from the key, not tiltDeg, so every tilt sharing a key gets
                // identical cached points.
                var t = key / 2.0 * Math.PI / 180.0;
                var ca = Math.Cos(t); var sa = Math.Sin(t);
                // Rotation about +Y: x' = x·cos + z·sin, z' = −x·sin + z·cos.
                local = pts.Select(q => (new Vec3(q.Item1.X * ca + q.Item1.Z * sa, q.Item1.Y,
                        -q.Item1.X * sa + q.Item1.Z * ca), q.Item2)).ToArray();
                cache[key] = local;
            }
        }
        // A zero-length direction falls back to +X, which leaves the yaw as identity.
        var u = dir.Length > 1e-12 ? dir / dir.Length : new Vec2(1, 0);
        foreach (var (q, source) in local)
            yield return (new Vec3(q.X * u.X - q.Y * u.Y, q.X * u.Y + q.Y * u.X, q.Z), source);
    }
}
