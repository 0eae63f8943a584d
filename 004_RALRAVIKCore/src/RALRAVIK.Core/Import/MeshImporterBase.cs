using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>Knobs shared by every importer, normally fed from the user settings.</summary>
public sealed class ImportOptions
{
    /// <summary>Absolute on-disk tolerance for vertex welding. 0 disables welding.</summary>
    public double WeldTolerance { get; set; } = 1e-5;

    /// <summary>Drop triangles with repeated vertices after welding.</summary>
    public bool DropDegenerate { get; set; } = true;

    /// <summary>Honour the format's unit metadata; otherwise assume mm.</summary>
    public bool ApplyUnits { get; set; } = true;

    /// <summary>Import support enforcers, paint blockers, negative parts and modifiers too.</summary>
    public bool IncludeNonModelVolumes { get; set; } = true;
}

/// <summary>What an importer found in a file.</summary>
public sealed class ImportResult
{
    public List<ModelObject> Objects { get; } = [];
    public List<string> Warnings { get; } = [];
    public int SourceTriangles { get; set; }

    /// <summary>Display name of the source (file) format, shown in status bars and dialogs.</summary>
    public string Format { get; init; } = "";
}

public abstract class MeshImporterBase : IMeshImporter
{
    protected MeshImporterBase()
    {
    }

    /// <summary>
    /// One instance is shared by every Import call, so set it before importing.
    /// </summary>
    public ImportOptions Options { get; set; } = new();

    public abstract IReadOnlyList<string> Extensions { get; }

    public abstract string FormatName { get; }

    /// <summary>Parses the format from a stream; <paramref name="name"/> names the resulting objects.</summary>
    public abstract ImportResult Import(Stream stream, string name);

    public bool CanRead(string path)
    {
        return Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    public ModelObject Read(string path)
    {
        var r = Import(path);
        // Every object found is merged into a single object named after the file.
        return MeshIO.MergeObjects(r.Objects, Path.GetFileNameWithoutExtension(path), path);
    }

    public (IReadOnlyList<ModelObject> Objects, IReadOnlyList<string> Warnings) ReadWithWarnings(string path)
    {
        var r = Import(path);
        return (r.Objects, r.Warnings);
    }

    /// <summary>Opens the file from disk and delegates to <see cref="Import(Stream,string)"/>.</summary>
    public ImportResult Import(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        var result = Import(fs, Path.GetFileNameWithoutExtension(path));
        foreach (var obj in result.Objects)
        {
            // This overwrites any SourcePath the importer set with the path opened here.
            obj.SourcePath = path;
        }

        return result;
    }

    /// <summary>Welds vertices and, if enabled, removes degenerate triangles.</summary>
    protected TriangleMesh Finish(TriangleMesh raw, ImportResult result, string what)
    {
        var welded = VertexWelder.Weld(raw, Options.WeldTolerance, out int nonManifold, out int degenerate);
        // With DropDegenerate off, the mesh is rebuilt by the overload below, which keeps
        // degenerate triangles because that same option is off.
        if (!Options.DropDegenerate && degenerate > 0)
        {
            return Finish(raw, result, what, out _); // keep degenerate triangles after welding; the repair stage reports them
        }
        else if (degenerate > 0)
        {
            result.Warnings.Add($"{what}: dropped {degenerate} degenerate triangles");
        }
        return MeshMath.Compact(welded);
    }

    /// <summary>
    /// Welds vertices (when enabled), drops degenerate triangles, reports counts, compacts — and
    /// returns, for each surviving triangle, the index of its source triangle in <paramref name="raw"/>,
    /// so callers that parallel another array (per-triangle colour, etc.) can remap it.
    /// </summary>
    protected TriangleMesh Finish(TriangleMesh raw, ImportResult result, string what, out int[] sourceTriangle)
    {
        // map[i] is the index in unique of raw vertex i. A tolerance of 0 disables welding.
        var map = VertexWelder.WeldMap(raw.Vertices, Options.WeldTolerance, out var unique);
        var welded = new TriangleMesh();
        welded.Vertices.AddRange(unique);
        var src = new List<int>(raw.Triangles.Count);
        int dropped = 0;
        for (int i = 0; i < raw.Triangles.Count; i++)
        {
            var (a, b, c) = raw.Triangles[i];
            int ia = map[a], ib = map[b], ic = map[c];
            // A triangle is degenerate when welding merged two of its corners into one vertex.
            if (Options.DropDegenerate && (ia == ib || ib == ic || ia == ic))
            {
                dropped++;
                continue;
            }

            welded.Triangles.Add((ia, ib, ic));
            // src holds raw indices in output order. For example, if raw triangle 2 of five is
            // dropped, src becomes [0,1,3,4].
            src.Add(i);
        }

        if (dropped > 0)
        {
            result.Warnings.Add($"{what}: dropped {dropped} degenerate triangles");
        }

        sourceTriangle = [.. src];
        return MeshMath.Compact(welded);
    }

    protected static ModelObject SingleObject(string name, TriangleMesh mesh) =>
        new()
        {
            Name = name,
            Volumes = { new ModelVolume { Name = name, Mesh = mesh } },
        };
}
