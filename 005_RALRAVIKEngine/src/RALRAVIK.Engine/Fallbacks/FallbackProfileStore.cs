/*
 * Keeps three in-memory lists of built-in printer, filament and process profiles. When the
 * directory exists, it overlays JSON profiles from its printers, filaments and processes
 * subfolders. A loaded file replaces any profile of the same name, and parent links are set only
 * after the whole folder is read. Get matches exact names and throws KeyNotFoundException on a
 * miss, while Save replaces by name and also writes JSON when a directory is set.
 */
using System.Text.Json;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// Fallback role: Settings
/// Built-in printer/filament/process profiles. User profiles are stored
/// as JSON and optionally overlaid from a directory.
/// </summary>
[Fallback("Settings")]
public sealed class FallbackProfileStore : IProfileStore
{
    /// <summary>
    /// When this is null, profiles exist only in memory and Save never touches disk.
    /// </summary>
    private readonly string? _dir;
    private readonly List<ConfigSet> _printers = new();
    private readonly List<ConfigSet> _filaments = new();
    private readonly List<ConfigSet> _processes = new();

    public FallbackProfileStore() : this(null) { }
    public FallbackProfileStore(string? directory)
    {
        _dir = directory;
        var pr = P("Teltevel RALRAVIK-250 0.4 nozzle", _printers);
        pr.Set("printer_model", "RALRAVIK-250"); pr.Set("nozzle_diameter", 0.4);
        var pla = P("Generic PLA", _filaments);
        pla.Set("filament_type", "PLA"); pla.Set("temperature", 210); pla.Set("bed_temperature", 60); pla.Set("filament_density", 1.24);
        var petg = P("Generic PETG", _filaments);
        petg.Set("filament_type", "PETG"); petg.Set("temperature", 240); petg.Set("first_layer_temperature", 240);
        petg.Set("bed_temperature", 80); petg.Set("first_layer_bed_temperature", 80); petg.Set("filament_density", 1.27); petg.Set("max_fan_speed", 50);
        var standard = P("0.20mm Standard", _processes);
        standard.Set("slicing_mode", "planar"); standard.Set("layer_height", 0.2);
        var conical = P("0.20mm Conical 5-axis", _processes);
        conical.Set("slicing_mode", "conical"); conical.Set("layer_height", 0.2); conical.Set("conical_angle", 45);
        var auto5Axis = P("0.20mm Auto 5-axis", _processes);
        auto5Axis.Set("slicing_mode", "auto_5axis"); auto5Axis.Set("layer_height", 0.2);
        var draft = P("0.28mm Draft", _processes);
        draft.Set("layer_height", 0.28); draft.Set("first_layer_height", 0.28);
        if (_dir != null && Directory.Exists(_dir)) LoadDir(_dir);
    }

    /// <summary>
    /// Appends the new parentless profile to the list and returns it, so the constructor can fill
    /// in its values.
    /// </summary>
    private static ConfigSet P(string name, List<ConfigSet> into) { var c = new ConfigSet(name, null); into.Add(c); return c; }

    private void LoadDir(string dir)
    {
        foreach (var (f, l) in new[] { ("printers", _printers), ("filaments", _filaments), ("processes", _processes) })
        {
            var d = Path.Combine(dir, f);
            if (!Directory.Exists(d)) continue;
            // Parents are resolved after the folder loop so a parent from a later file can be
            // found; Replaced holds the same-named profile present before this file.
            var parents = new List<(ConfigSet Profile, string Parent, ConfigSet? Replaced)>();
            foreach (var file in Directory.GetFiles(d, "*.json"))
            {
                try
                {
                    using var j = JsonDocument.Parse(File.ReadAllText(file));
                    // A missing or null name falls back to the file name without extension.
                    var name = j.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? Path.GetFileNameWithoutExtension(file) : Path.GetFileNameWithoutExtension(file);
                    var cs = new ConfigSet(name, null);
                    // "parent" is read only when "inherits" is absent, and a non-string value
                    // leaves the profile without a parent.
                    if ((j.RootElement.TryGetProperty("inherits", out var inh) || j.RootElement.TryGetProperty("parent", out inh)) && inh.ValueKind == JsonValueKind.String)
                        parents.Add((cs, inh.GetString()!, l.FirstOrDefault(x => x.Name == name)));
                    if (j.RootElement.TryGetProperty("values", out var vals))
                        foreach (var p in vals.EnumerateObject()) cs.Values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
                    // A later file with the same name replaces an earlier file or a built-in
                    // profile.
                    l.RemoveAll(x => x.Name == name); l.Add(cs);
                }
                catch { /* ignore */ }
            }
            // a profile that inherits its own name inherits the one it replaces
            foreach (var (cs, parent, replaced) in parents) cs.Parent = parent == cs.Name ? replaced : l.FirstOrDefault(x => x.Name == parent);
        }
    }

    public IReadOnlyList<ConfigSet> Printers => _printers;
    public IReadOnlyList<ConfigSet> Filaments => _filaments;
    public IReadOnlyList<ConfigSet> Processes => _processes;

    /// <summary>
    /// Any scope other than Printer or Filament maps to the processes list.
    /// </summary>
    private List<ConfigSet> ListOf(SettingScope s) => s == SettingScope.Printer ? _printers : s == SettingScope.Filament ? _filaments : _processes;

    public ConfigSet Get(SettingScope scope, string name) => ListOf(scope).FirstOrDefault(c => c.Name == name) ?? throw new KeyNotFoundException($"no {scope} profile '{name}'");

    public void Save(SettingScope scope, ConfigSet profile)
    {
        var l = ListOf(scope); l.RemoveAll(c => c.Name == profile.Name); l.Add(profile);
        if (_dir == null) return;
        // The folder name is the lowercased enum name plus a suffix (Printer gives printers,
        // Process gives processes), which matches the folders LoadDir reads.
        var d = Path.Combine(_dir, scope.ToString().ToLowerInvariant() + (scope == SettingScope.Process ? "es" : "s"));
        Directory.CreateDirectory(d);
        // Invalid file-name characters become '_', so "A/B" is written to A_B.json.
        File.WriteAllText(Path.Combine(d, string.Concat(profile.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)) + ".json"), profile.ToJson());
    }
}
