/*
 * Shared exporter base: derived classes supply the extensions, format name and stream writer, and
 * the path overload creates any missing parent directory before writing a new file.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

public abstract class MeshExporterBase : IMeshExporter
{
    protected MeshExporterBase()
    {
    }

    public abstract IReadOnlyList<string> Extensions { get; }

    public abstract string FormatName { get; }

    /// <summary>
    /// The extension is lower-cased before matching, so "part.AMF" matches ".amf".
    /// </summary>
    public bool CanWrite(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public void Write(string path, IReadOnlyList<ModelObject> objects)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Write(fs, objects);
    }

    /// <summary>Serializes the objects to a stream in the implementing format.</summary>
    public abstract void Write(Stream stream, IReadOnlyList<ModelObject> objects);
}
