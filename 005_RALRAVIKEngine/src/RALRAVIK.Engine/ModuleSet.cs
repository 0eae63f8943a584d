/*
 * Holds the pipeline components chosen for one run and picks import and export handlers by file
 * path. ModuleBinding records, for each interface, which type was bound and whether a fallback
 * stood in. RegistryOptions carries the flags and preferences for that choice. Both path lookups
 * first ask components directly through CanWrite or CanRead and treat any exception from that
 * check as a refusal.
 */
namespace RALRAVIK.Engine;

/// <summary>One construction trace entry.</summary>
public sealed record ModuleBinding(Type Interface, string Module, Type? Implementation, bool IsFallback, IReadOnlyList<Type> Candidates, string Note)
{
    /// <summary>
    /// Pads the interface name to 20 characters so trace lines align, and prints a null
    /// implementation as MISSING.
    /// </summary>
    public override string ToString()
        => $"{Interface.Name,-20} <- {(Implementation is null ? "MISSING" : Implementation.FullName)}{(IsFallback ? "  [FALLBACK: RALRAVIK." + Module + " has no implementation]" : "")}{(Note.Length > 0 ? "  (" + Note + ")" : "")}";
}

public sealed class RegistryOptions
{
    public bool Strict { get; set; }
    public bool FallbacksOnly { get; set; }
    /// <summary>
    /// Keys compare case-sensitively.
    /// </summary>
    public Dictionary<string, string> Prefer { get; } = new(StringComparer.Ordinal);
    public string? ProfilesDirectory { get; set; }
}

/// <summary>Resolved pipeline implementations.</summary>
public sealed class ModuleSet
{
    public required IReadOnlyList<Contracts.IMeshImporter> Importers { get; init; }
    public required Contracts.IMeshExporter Exporter { get; init; }
    public required IReadOnlyList<Contracts.IMeshExporter> Exporters { get; init; }
    public required Contracts.IMeshRepair Repair { get; init; }
    public required Contracts.ILayerPlanner Planner { get; init; }
    public required Contracts.ISlicer Slicer { get; init; }
    public required Contracts.IRegionClassifier Classifier { get; init; }
    public required Contracts.ISupportGenerator Support { get; init; }
    public required Contracts.IToolpathGenerator Toolpath { get; init; }
    public required Contracts.IKinematics Kinematics { get; init; }
    public required Contracts.IMotionPlanner Motion { get; init; }
    public required Contracts.ICollisionChecker Collision { get; init; }
    public required Contracts.IGCodeWriter GCode { get; init; }
    public required Contracts.IAnalysis Analysis { get; init; }
    public required Contracts.ISettingsSchema Schema { get; init; }
    public required Contracts.IProfileStore Profiles { get; init; }
    public required Contracts.MachineModel Machine { get; init; }

    /// <summary>Picks the exporter for a file path.</summary>
    public Contracts.IMeshExporter ExporterFor(string path)
    {
        var native = Exporters.FirstOrDefault(e => { try { return e.CanWrite(path); } catch { return false; } });
        if (native is not null) return native;

        // Otherwise the lowercased extension is matched against exporter type names, with 3mf also
        // trying "threemf", so "part.3MF" finds a type named ThreeMfExporter. A path with no
        // extension yields "", which every name contains, so the first exporter is returned.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        string[] names = ext switch { "3mf" => ["threemf", "3mf"], _ => [ext] };
        bool Match(Contracts.IMeshExporter e) =>
            names.Any(n => e.GetType().Name.ToLowerInvariant().Contains(n));
        // If no name matches, the fallback exporter in the list wins, and the Exporter property is
        // the last resort.
        return Exporters.FirstOrDefault(Match)
            ?? Exporters.FirstOrDefault(e => e is Fallbacks.FallbackMeshExporter)
            ?? Exporter;
    }

    /// <summary>
    /// Reading has no name or fallback matching, so an unmatched path throws, and the message lists
    /// every importer type tried.
    /// </summary>
    public Contracts.IMeshImporter ImporterFor(string path) =>
        Importers.FirstOrDefault(i => { try { return i.CanRead(path); } catch { return false; } })
        ?? throw new NotSupportedException($"no importer reads '{Path.GetExtension(path)}' files ({string.Join(", ", Importers.Select(i => i.GetType().Name))})");
}
