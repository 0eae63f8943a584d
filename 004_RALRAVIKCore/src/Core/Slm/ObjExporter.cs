/*
 * Writes objects as Wavefront OBJ text, one "o" block per object holding its world-space vertices
 * followed by faces whose indices continue across objects.
 */
using System.Globalization;
using System.Text;

namespace RALRAVIK.Core;

/// <summary>Wavefront OBJ writer. Vertices are shared within an object (indexed per object).</summary>
public sealed class ObjExporter : MeshExporterBase
{
    public override string FormatName => "OBJ";
    public override IReadOnlyList<string> Extensions { get; } = new[] { ".obj" };

    public override void Write(Stream stream, IReadOnlyList<Contracts.ModelObject> objects)
    {
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 65536, leaveOpen: true);
        var ic = CultureInfo.InvariantCulture;
        writer.WriteLine("# RALRAVIK Slicer OBJ export");
        // OBJ indices are 1-based and global to the file, so each object's faces are shifted by
        // the vertices written before it; after a first object with 8 vertices, the second starts
        // at 9.
        int offset = 1;
        int n = 0;
        foreach (var obj in objects)
        {
            var mesh = MeshMath.WorldMesh(obj);
            n++;
            writer.Write("o ");
            writer.WriteLine(string.IsNullOrWhiteSpace(obj.Name) ? $"object{n}" : obj.Name.Replace(' ', '_'));
            foreach (var p in mesh.Vertices)
                writer.WriteLine(string.Create(ic, $"v {p.X:R} {p.Y:R} {p.Z:R}"));
            foreach (var (a, b, c) in mesh.Triangles)
                writer.WriteLine(string.Create(ic, $"f {a + offset} {b + offset} {c + offset}"));
            offset += mesh.Vertices.Count;
        }
    }
}
