/*
 * Keeps a locked registry of importer and exporter factories and routes every load and save
 * through it. A path is matched by asking each handler's CanRead or CanWrite, newest registration
 * first; reads fall back to sniffing the file's leading bytes when no importer claims the path.
 * Import, ReadAll, Read, LoadMesh and ImportProject all start from FindImporter and differ only in
 * how they package the resulting objects, while the write methods start from FindExporter. The
 * Importers and Exporters properties call every factory on each access, so with the built-in
 * factories each access yields new handler instances rather than shared ones.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace RALRAVIK.Core;

/// <summary>
/// Public facade for mesh I/O. Importers and exporters are tried in registration order.
/// </summary>
public static class MeshIO
{
    /// <summary>Registers an importer; newest registrations are tried first.</summary>
    public static void Register(Func<MeshImporterBase> importer)
    { lock (_lock) _importers.Insert(0, importer); }

    /// <summary>
    /// Insert(0) puts the new exporter ahead of the built-ins, so one that claims an existing
    /// extension takes over that extension in FindExporter.
    /// </summary>
    public static void Register(Func<MeshExporterBase> exporter)
    { lock (_lock) _exporters.Insert(0, exporter); }

    /// <summary>
    /// Each read runs every factory under the lock and returns a snapshot list, so registrations
    /// made afterwards don't change a list already returned.
    /// </summary>
    public static IReadOnlyList<MeshImporterBase> Importers
    { get { lock (_lock) return _importers.Select(f => f()).ToList(); } }

    public static IReadOnlyList<MeshExporterBase> Exporters
    { get { lock (_lock) return _exporters.Select(f => f()).ToList(); } }

    /// <summary>
    /// Distinct collapses an extension claimed by more than one handler; order follows the
    /// registry, newest registration first.
    /// </summary>
    public static IReadOnlyList<string> ImportExtensions => Importers.SelectMany(i => i.Extensions).Distinct().ToList();
    public static IReadOnlyList<string> ExportExtensions => Exporters.SelectMany(i => i.Extensions).Distinct().ToList();

    /// <summary>A file-dialog filter covering every registered importer plus "All files".</summary>
    public static string OpenFileFilter
    {
        get
        {
            // One snapshot feeds both the combined pattern and the per-format pairs, so the
            // factories run once and both parts list the same handlers.
            var importers = Importers;
            // The result alternates label and pattern separated by '|': with only an STL and an
            // OBJ importer it reads "3D models|*.stl;*.obj", then one label-and-pattern pair per
            // importer, such as "OBJ|*.obj", then "All files|*.*".
            var sb = new StringBuilder("3D models|" + string.Join(";",
                importers.SelectMany(i => i.Extensions).Distinct().Select(e => "*" + e)));
            foreach (var i in importers)
                sb.Append('|').Append(i.FormatName).Append('|').Append(string.Join(";", i.Extensions.Select(e => "*" + e)));
            sb.Append("|All files|*.*");
            return sb.ToString();
        }
    }

    public static MeshImporterBase? FindImporter(string path)
    {
        // The first importer whose CanRead accepts the path wins, newest registration first.
        foreach (var i in Importers)
            if (i.CanRead(path)) return i;
        // Content sniffing runs only when no importer accepts the path and the file exists; the
        // sniffed extension is then looked up in each importer's Extensions, so a mesh saved with
        // a wrong or missing extension can still load.
        var fmt = File.Exists(path) ? SniffFormat(path) : null;
        return fmt != null ? Importers.FirstOrDefault(i => i.Extensions.Contains(fmt)) : null;
    }

    public static MeshExporterBase? FindExporter(string path)
        => Exporters.FirstOrDefault(e => e.CanWrite(path));

    // ----- Magic-byte / content sniffing for unknown extensions -----
    /// <summary>Identifies a mesh file by its leading bytes; returns a canonical extension or null.</summary>
    public static string? SniffFormat(string path)
    {
        // Only the first 512 bytes are examined; Read may return fewer, and n bounds every text
        // check to the bytes actually read.
        var head = new byte[512];
        int n;
        using (var fs = File.OpenRead(path)) n = fs.Read(head, 0, head.Length);
        // A file starting with the ZIP signature is treated only as an archive: a ".model" entry
        // means 3MF, an ".amf" entry means zipped AMF. Any other archive, or one the zip reader
        // rejects as invalid, yields null without trying the text checks.
        if (n >= 2 && head[0] == 0x50 && head[1] == 0x4B)
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                if (zip.Entries.Any(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase))) return ".3mf";
                if (zip.Entries.Any(e => e.FullName.EndsWith(".amf", StringComparison.OrdinalIgnoreCase))) return ".amf";
            }
            catch (InvalidDataException) { }
            return null;
        }
        // The text tests run in a fixed order, so a STEP header or an "<amf" tag wins over a
        // leading "solid". The loose OBJ test, any line starting "v " or "f ", runs only when
        // those fail.
        var text = Encoding.ASCII.GetString(head, 0, n);
        if (text.TrimStart().StartsWith("ISO-10303-21", StringComparison.Ordinal)) return ".step";
        if (text.Contains("<amf", StringComparison.OrdinalIgnoreCase)) return ".amf";
        if (text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase)) return ".stl";
        if (text.Split('\n').Any(l => l.StartsWith("v ") || l.StartsWith("f "))) return ".obj";
        var size = new FileInfo(path).Length;
        // Binary STL fallback: an 84-byte header block ending in a triangle count at offset 80,
        // then 50 bytes per triangle, so a file whose size equals 84 + 50 × count matches; 12
        // triangles give 84 + 600 = 684 bytes. The unsigned 64-bit arithmetic keeps a large count
        // from overflowing.
        if (size >= 84 && (long)(84ul + 50ul * BitConverter.ToUInt32(head, 80)) == size) return ".stl";
        return null;
    }

    // ============================== Import API ==============================

    /// <summary>Imports a mesh file into model objects (each list item is one independent object).</summary>
    public static ImportResult Import(string path, ImportOptions? options = null)
    {
        // Options are set only when given; otherwise the importer keeps its own defaults.
        // FindImporter hands back an instance from a fresh snapshot, so with the built-in
        // factories the assignment affects only this import.
        var importer = FindImporter(path) ?? throw new NotSupportedException($"no importer for '{Path.GetFileName(path)}'");
        if (options != null) importer.Options = options;
        return importer.Import(path);
    }

    /// <summary>Imports a mesh file as independent objects.</summary>
    public static List<Contracts.ModelObject> ReadAll(string path, ImportOptions? options = null)
        => Import(path, options).Objects;

    /// <summary>Imports and merges everything into a single object.</summary>
    public static Contracts.ModelObject Read(string path, ImportOptions? options = null)
        => MergeObjects(Import(path, options).Objects, Path.GetFileNameWithoutExtension(path), path);

    /// <summary>The whole file merged into one world-space triangle mesh.</summary>
    public static Contracts.TriangleMesh LoadMesh(string path, ImportOptions? options = null)
    {
        // Each object is converted to world space before it is appended, so object and volume
        // transforms are baked into the single returned mesh.
        var mesh = new Contracts.TriangleMesh();
        foreach (var o in Import(path, options).Objects)
            MeshMath.Append(mesh, MeshMath.WorldMesh(o), null);
        return mesh;
    }

    /// <summary>Studio import: returns a project for native round-trip fidelity (single plate otherwise).</summary>
    public static Contracts.Project ImportProject(string path, out ImportResult result, ImportOptions? options = null)
    {
        var importer = FindImporter(path) ?? throw new NotSupportedException($"no importer for '{Path.GetFileName(path)}'");
        if (options != null) importer.Options = options;
        // 3MF is the only format imported as a full project. Every other importer's objects all go
        // into the first plate of a new project named after the file.
        if (importer is ThreeMfImporter three)
            return three.ImportProject(path, out result, true);
        result = importer.Import(path);
        var project = new Contracts.Project { Name = Path.GetFileNameWithoutExtension(path) };
        project.Plates[0].Objects.AddRange(result.Objects);
        return project;
    }

    public static void WriteProject(string path, Contracts.Project project)
    {
        var exporter = FindExporter(path) ?? throw new NotSupportedException($"no exporter for '{Path.GetFileName(path)}'");
        // Non-3MF exporters receive every plate's objects flattened into one list, so plate
        // grouping is not written.
        if (exporter is ThreeMfExporter three) { three.WriteProject(path, project); return; }
        exporter.Write(path, project.Plates.SelectMany(p => p.Objects).ToList());
    }

    // ============================== Export API ==============================

    public static void Write(string path, IReadOnlyList<Contracts.ModelObject> objects)
    {
        var exporter = FindExporter(path) ?? throw new NotSupportedException($"no exporter for '{Path.GetFileName(path)}'");
        exporter.Write(path, objects);
    }

    public static void Write(string path, Contracts.TriangleMesh mesh, string name = "mesh")
    {
        // A bare mesh is wrapped as one object with one volume, both given the same name, and then
        // written through the object-list overload.
        var obj = new Contracts.ModelObject { Name = name };
        obj.Volumes.Add(new Contracts.ModelVolume { Name = name, Mesh = mesh });
        Write(path, new[] { obj });
    }

    /// <summary>Merge several independent objects into one ModelObject's volumes.</summary>
    public static Contracts.ModelObject MergeObjects(IReadOnlyList<Contracts.ModelObject> objects, string name, string sourcePath = "")
    {
        // With exactly one object nothing is copied: the same instance is returned, with its name
        // and source path filled in only where they are empty.
        if (objects.Count == 1)
        {
            var single = objects[0];
            if (string.IsNullOrEmpty(single.Name)) single.Name = name;
            if (string.IsNullOrEmpty(single.SourcePath)) single.SourcePath = sourcePath;
            return single;
        }
        // With zero objects the result is an empty object carrying the name and path; otherwise
        // every volume of every object becomes a new volume of one merged object.
        var merged = new Contracts.ModelObject { Name = name, SourcePath = sourcePath };
        foreach (var o in objects)
            foreach (var v in o.Volumes)
            {
                // The copy shares the source mesh and folds the owning object's transform into its
                // own, so each volume keeps its placement once the parent object is gone; an
                // unnamed volume takes its object's name.
                var copy = new Contracts.ModelVolume
                {
                    Name = string.IsNullOrEmpty(v.Name) ? o.Name : v.Name,
                    Kind = v.Kind,
                    Mesh = v.Mesh,
                    Transform = o.Transform * v.Transform,
                };
                // Per-volume override entries are copied one by one into the new volume.
                foreach (var (k, val) in v.Overrides.Values) copy.Overrides.Values[k] = val;
                merged.Volumes.Add(copy);
            }
        return merged;
    }

    // ============================== Registry ==============================
    private static readonly object _lock = new();
    /// <summary>
    /// Built-in handlers in list order; Register inserts ahead of them, so they act as the
    /// lowest-priority fallback.
    /// </summary>
    private static readonly List<Func<MeshImporterBase>> _importers = new()
    {
        () => new StlImporter(), () => new ObjImporter(), () => new ThreeMfImporter(),
        () => new AmfImporter(), () => new StepImporter(),
    };
    private static readonly List<Func<MeshExporterBase>> _exporters = new()
    {
        () => new StlExporter(), () => new ThreeMfExporter(), () => new ObjExporter(), () => new AmfExporter(),
    };
}

/// <summary>
/// <see cref="Contracts.IMeshImporter"/> wrapper over the full <see cref="MeshIO"/> pipeline.
/// </summary>
public sealed class MeshImporter : Contracts.IMeshImporter
{
    /// <summary>
    /// Through FindImporter a path counts as readable when an importer accepts it or, for an
    /// existing file, when its content sniffs as a known format.
    /// </summary>
    public bool CanRead(string path) => MeshIO.FindImporter(path) != null;
    /// <summary>
    /// This wrapper's Options is passed to every MeshIO call, so settings made on it apply to each
    /// read.
    /// </summary>
    public Contracts.ModelObject Read(string path) => MeshIO.Read(path, Options);
    public IReadOnlyList<Contracts.ModelObject> ReadAll(string path) => MeshIO.ReadAll(path, Options);
    public ImportResult Import(string path) => MeshIO.Import(path, Options);
    public (IReadOnlyList<Contracts.ModelObject> Objects, IReadOnlyList<string> Warnings) ReadWithWarnings(string path)
    { var r = Import(path); return (r.Objects, r.Warnings); }
    public ImportOptions Options { get; set; } = new();
}

/// <summary>
/// <see cref="Contracts.IMeshExporter"/> wrapper over the full <see cref="MeshIO"/> pipeline.
/// </summary>
public sealed class MeshExporter : Contracts.IMeshExporter
{
    public bool CanWrite(string path) => MeshIO.FindExporter(path) != null;
    public void Write(string path, IReadOnlyList<Contracts.ModelObject> objects) => MeshIO.Write(path, objects);
}
