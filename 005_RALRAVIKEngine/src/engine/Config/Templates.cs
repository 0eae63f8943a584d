using System.Reflection;
using System.Text.RegularExpressions;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Config;

/// <summary>Expand user G-code templates. Full expressions go through RALRAVIK.Settings.GCodeTemplate, which sits ABOVE
/// RALRAVIK.Engine in the dependency order and is therefore reached by reflection. When that is unavailable or fails, only
/// a bare {key} is expanded; anything else is left as written.</summary>
public static class Templates
{
    public static string Expand(string template, ConfigSet cfg, IReadOnlyDictionary<string, string>? runtime = null)
    {
        // Normalize CRLF -> LF first so no stray '\r' ends up in the expanded G-code.
        template = template.Replace("\r\n", "\n");
        try
        {
            // The argument order must match the reflected signature (string, ConfigSet,
            // dictionary); runtime may be null.
            if (Settings.Value?.Invoke(null, [template, cfg, runtime]) is string done) return done;
            // A non-string result (or a missing evaluator) falls through to the plain-word substitution.
        }
        // A missing/faulted reflective lookup or an expansion failure falls back to the plain-word replacement below.
        catch { }
        // Only lowercase letters, digits and underscores match, so "{Key}" or "{a.b}" stay
        // literal. Runtime values beat config, and unknown keys keep their braces.
        return Regex.Replace(template, @"\{([a-z0-9_]+)\}", m =>
        {
            var key = m.Groups[1].Value;
            if (runtime is not null && runtime.TryGetValue(key, out var rv)) return rv;
            return Cfg.Raw(cfg, key) ?? m.Value;
        });
    }

    /// <summary>The expression engine lives in RALRAVIK.Settings, which sits above RALRAVIK.Engine and cannot be referenced, so
    /// it resolves here by name.</summary>
    private static readonly Lazy<MethodInfo?> Settings = new(() => Type.GetType("RALRAVIK.Settings.GCodeTemplate, RALRAVIK.Settings", false)
        ?.GetMethod("Expand", BindingFlags.Public | BindingFlags.Static, [typeof(string), typeof(ConfigSet), typeof(IReadOnlyDictionary<string, string>)]));
}
