using RALRAVIK.Contracts;
using RALRAVIK.Core.Step;

namespace RALRAVIK.Core;

public sealed class StepImportOptions
{
    /// <summary>Maximum chordal deviation, in mm, between the surface and its tessellation.</summary>
    public double ChordalTolerance { get; set; } = 0.05;
    /// <summary>Angular deflection, in degrees, per facet.</summary>
    public double AngularToleranceDeg { get; set; } = 20;
    /// <summary>Heal imported solids toward manifold output.</summary>
    public bool RepairSolids { get; set; } = true;
    /// <summary>
    /// One object per solid, each named by its STEP solid label; otherwise
    /// everything merges into a single object with a volume per solid.
    /// </summary>
    public bool ObjectPerSolid { get; set; } = true;
}

/// <summary>
/// STEP importer: the ISO 10303 P21 physical file is parsed by
/// <see cref="Step.StepFile"/>, its solids are read into triangle meshes by
/// <see cref="StepReader"/>, and each solid is healed through
/// <see cref="MeshRepair"/>.
/// </summary>
public sealed class StepImporter : MeshImporterBase
{
    public override string FormatName => "STEP";
    public override IReadOnlyList<string> Extensions { get; } = [".step", ".stp", ".p21"];

    public StepImportOptions Step { get; set; } = new();

    public override ImportResult Import(Stream stream, string name)
    {
        // Latin-1 keeps every byte — the file is ASCII, so this is lossless.
        string text;
        // The 64 KiB buffer is for throughput. BOM detection is off, so every byte maps to one
        // char. leaveOpen leaves the caller's stream open.
        using (var reader = new StreamReader(stream, System.Text.Encoding.Latin1, false, 1 << 16, leaveOpen: true))
            text = reader.ReadToEnd();

        var file = StepFile.Parse(text);
        var result = new ImportResult
        {
            Format = "STEP" + (file.Schema.Length > 0 ? $" ({file.Schema.Split(' ')[0]})" : ""),
        };

        var solids = new StepReader(file, Step, result).Read();
        if (solids.Count == 0)
            throw new InvalidDataException("STEP: no solid or surface geometry found");

        var repair = new MeshRepair();
        int solidNumber = 0;
        ModelObject? merged = null;

        foreach (var (label, raw) in solids)
        {
            // Every solid advances the counter, including ones dropped later. An unlabelled third
            // solid is therefore named name_3 even if the second was empty.
            solidNumber++;
            // This counts raw triangles before Finish and repair.
            result.SourceTriangles += raw.Triangles.Count;
            var mesh = Finish(raw, result, label);

            if (Step.RepairSolids && mesh.Triangles.Count > 0)
            {
                mesh = repair.Repair(mesh, out var report);
                if (!report.Manifold)
                    result.Warnings.Add($"STEP: '{label}' is not closed after repair ({report.OpenEdges} open edges)");
            }

            // Solids that end up empty are skipped silently.
            if (mesh.Triangles.Count == 0)
                continue;

            var volumeName = string.IsNullOrWhiteSpace(label)
                ? (solids.Count == 1 ? name : $"{name}_{solidNumber}")
                : label;

            // A lone solid always becomes its own object. Here "lone" means only one solid was
            // read, not one non-empty mesh.
            if (Step.ObjectPerSolid || solids.Count == 1)
            {
                result.Objects.Add(SingleObject(volumeName, mesh));
                continue;
            }

            merged ??= new ModelObject { Name = name };
            merged.Volumes.Add(new ModelVolume { Name = volumeName, Mesh = mesh });
        }

        if (merged is not null)
            result.Objects.Add(merged);
        // Throws if every solid ended up empty, even though solids were found.
        if (result.Objects.Count == 0)
            throw new InvalidDataException("STEP: tessellation produced no triangles");

        return result;
    }
}
