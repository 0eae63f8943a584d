namespace RALRAVIK.Contracts;

/// <summary>
/// The default ReadAll wraps Read in a one-element array. Multi-object formats must override it,
/// and ReadWithWarnings reports nothing unless overridden too.
/// </summary>
public interface IMeshImporter
{
    bool CanRead(string path);
    ModelObject Read(string path);
    /// All objects in the file (flattening 3MF assemblies).
    IReadOnlyList<ModelObject> ReadAll(string path) => new[] { Read(path) };
    /// Importer warnings only (3MF bed-extent exclusion, degenerate/empty facets) — the
    /// host-prewarm path reads a job's models while the
    /// operator prepares and logs these, never showing dialogs for them. Default: none.
    (IReadOnlyList<ModelObject> Objects, IReadOnlyList<string> Warnings) ReadWithWarnings(string path)
        => (ReadAll(path), Array.Empty<string>());
}

/// Writer half of a mesh format (v0.0.0 file-format adapters) — StlExporter
/// and ThreeMfExporter implement it; the Window's mesh export uses these
/// directly (removes the ExportMeshBinary/Format3mf delegate wiring in the
/// opener's OnPicker). Placed here rather than Core.Model
/// because the impls are RALRAVIK.Core types and
/// ProjectBundleAdapter.cs houses the IProjectAdapter implementations — a
/// mesh format needs no BundleFormat plumbing (models are referenced by
/// basename from project.json; files are copied as-is).
public interface IMeshExporter
{
    /// <summary>
    /// CanWrite defaults to false even though Write is implemented, so an exporter that does not
    /// override it reports every path as not writable.
    /// </summary>
    void Write(string path, IReadOnlyList<ModelObject> objects);
    /// True when <paramref name="path"/> is natively writable. Default: false;
    /// an exporter that can write natively overrides it.
    bool CanWrite(string path) => false;
}
