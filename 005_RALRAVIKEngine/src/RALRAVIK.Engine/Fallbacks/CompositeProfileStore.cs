using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

/// A store that layers a preferred catalog over a backup. Lists come from the
/// primary when it has any profiles; lookups fall back to the backup.
public sealed class CompositeProfileStore : IProfileStore
{
    public IProfileStore Primary { get; }
    public IProfileStore Backup { get; }
    public CompositeProfileStore(IProfileStore primary, IProfileStore backup) { Primary = primary; Backup = backup; }

    /// <summary>
    /// A non-empty primary list is used whole and never merged, so one primary profile hides all
    /// backup profiles of that scope.
    /// </summary>
    private static IReadOnlyList<ConfigSet> Pick(IReadOnlyList<ConfigSet> a, IReadOnlyList<ConfigSet> b) => a.Count > 0 ? a : b;

    public IReadOnlyList<ConfigSet> Printers => Pick(Primary.Printers, Backup.Printers);
    public IReadOnlyList<ConfigSet> Filaments => Pick(Primary.Filaments, Backup.Filaments);
    public IReadOnlyList<ConfigSet> Processes => Pick(Primary.Processes, Backup.Processes);

    public ConfigSet Get(SettingScope scope, string name)
    {
        // Any exception from the primary, such as an unknown name, retries on the backup, which
        // may throw in turn.
        try { return Primary.Get(scope, name); } catch { return Backup.Get(scope, name); }
    }
    /// <summary>
    /// Saves go only to the primary, so the first save in a scope switches that scope's list away
    /// from the backup.
    /// </summary>
    public void Save(SettingScope scope, ConfigSet profile) => Primary.Save(scope, profile);
    /// True when this scope's display list came from the backup (no primary profiles yet).
    public bool UsesBackup(SettingScope scope) => scope switch
    {
        SettingScope.Printer => Primary.Printers.Count == 0,
        SettingScope.Filament => Primary.Filaments.Count == 0,
        _ => Primary.Processes.Count == 0,
    };
}
