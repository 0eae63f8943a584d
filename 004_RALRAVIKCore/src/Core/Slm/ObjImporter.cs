/*
 * Reads Wavefront OBJ text into a single triangle mesh, using only vertex positions, faces and the
 * first object name and ignoring every other line type. Faces are resolved against the vertices
 * read so far and polygons are split into triangles. Problems are counted rather than thrown, then
 * reported as warnings. Unreadable vertices keep their index slot until the end so face indices
 * stay aligned; their faces are then dropped before the mesh goes through Finish and is wrapped as
 * the one returned object.
 */
using System.Globalization;
using System.Text;

namespace RALRAVIK.Core;

/// <summary>
/// Wavefront OBJ reader. All faces become one object named after the first "o" line; faces with
/// more than three vertices are triangulated (fan fallback), and lines ending in '\' are continued.
/// </summary>
public sealed class ObjImporter : MeshImporterBase
{
    public override string FormatName => "OBJ";
    public override IReadOnlyList<string> Extensions { get; } = new[] { ".obj" };

    public override ImportResult Import(Stream stream, string name)
    {
        var result = new ImportResult { Format = "OBJ" };
        var raw = new Contracts.TriangleMesh();
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 65536, leaveOpen: true);
        var face = new List<int>(8);
        int badFaces = 0, triangulated = 0, badVertices = 0;
        string? objectName = null;

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // A trailing backslash is replaced by a space and the next line appended; at end of
            // input the loop stops with whatever has been joined.
            while (line.EndsWith('\\'))
            {
                var next = reader.ReadLine();
                line = line[..^1] + " " + next;
                if (next == null) break;
            }

            var trimmed = line.AsSpan().Trim();
            // A line shorter than two characters can't hold a keyword plus separator, so it is
            // skipped along with comments.
            if (trimmed.Length < 2 || trimmed[0] == '#') continue;

            // Checking the second character keeps "vt" and "vn" lines out of vertex parsing.
            if (trimmed[0] == 'v' && (trimmed[1] == ' ' || trimmed[1] == '\t'))
            {
                // A bad vertex still takes an index slot, so later faces that refer to the
                // vertices after it still point at the right ones.
                if (TryParse3(trimmed[2..], out var p)) raw.Vertices.Add(p);
                else { raw.Vertices.Add(new Contracts.Vec3(double.NaN, double.NaN, double.NaN)); badVertices++; }
                continue;
            }
            if (trimmed[0] == 'f' && (trimmed[1] == ' ' || trimmed[1] == '\t'))
            {
                face.Clear();
                var rest = trimmed[2..];
                bool ok = true;
                while (true)
                {
                    rest = rest.TrimStart();
                    if (rest.Length == 0) break;
                    int end = 0;
                    while (end < rest.Length && !char.IsWhiteSpace(rest[end])) end++;
                    var tok = rest[..end];
                    rest = rest[end..];
                    // "v", "v/vt", "v/vt/vn", "v//vn" — only the vertex index matters.
                    int slash = tok.IndexOf('/');
                    if (!int.TryParse(slash >= 0 ? tok[..slash] : tok,
                                      NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                        || v == 0) { ok = false; break; }
                    // Negative indices count back from the vertices read so far: with 5 vertices,
                    // -1 maps to 4. Index 0 is invalid in OBJ and is rejected above.
                    int idx = v > 0 ? v - 1 : raw.Vertices.Count + v;
                    // The unsigned compare rejects negative results and indices past the end in
                    // one test.
                    if ((uint)idx >= (uint)raw.Vertices.Count) { ok = false; break; }
                    face.Add(idx);
                }
                if (!ok || face.Count < 3) { badFaces++; continue; }
                if (face.Count == 3) { raw.Triangles.Add((face[0], face[1], face[2])); continue; }

                triangulated++;
                // The triangulator returns indices into the ring it was given, so they are mapped
                // back through face. When it returns null, a fan from the first corner is used: a
                // quad a,b,c,d gives (a,b,c) and (a,c,d).
                var tri = Triangulator.TriangulateRing3D(face.Select(i => raw.Vertices[i]).ToList());
                if (tri != null)
                    foreach (var (i, j, k) in tri) raw.Triangles.Add((face[i], face[j], face[k]));
                else
                    for (int i = 1; i + 1 < face.Count; i++) raw.Triangles.Add((face[0], face[i], face[i + 1]));
                continue;
            }
            // Object name: only the first one wins (one imported object).
            if (trimmed[0] == 'o' && (trimmed[1] == ' ' || trimmed[1] == '\t') && objectName == null)
                objectName = trimmed[2..].Trim().ToString();
        }

        if (badVertices > 0) result.Warnings.Add($"OBJ: {badVertices} unreadable vertices");
        if (badFaces > 0) result.Warnings.Add($"OBJ: {badFaces} faces with bad or out-of-range indices skipped");
        if (triangulated > 0) result.Warnings.Add($"OBJ: {triangulated} polygons triangulated");

        // Unreadable vertices were stored as NaN placeholders; drop faces using them and zero the placeholders.
        if (badVertices > 0)
        {
            // Only triangles whose three corners are finite are kept. The placeholders are zeroed
            // rather than removed so that no vertex index shifts.
            var kept = raw.Triangles.Where(t => MeshMath.IsFinite(raw.Vertices[t.A])
                && MeshMath.IsFinite(raw.Vertices[t.B]) && MeshMath.IsFinite(raw.Vertices[t.C])).ToList();
            raw.Triangles.Clear();
            raw.Triangles.AddRange(kept);
            for (int i = 0; i < raw.Vertices.Count; i++)
                if (!MeshMath.IsFinite(raw.Vertices[i])) raw.Vertices[i] = Contracts.Vec3.Zero;
        }

        // SourceTriangles counts triangles after bad faces and faces on unreadable vertices have
        // been dropped, but before Finish.
        result.SourceTriangles = raw.Triangles.Count;
        var mesh = Finish(raw, result, name);
        // The first "o" name wins; a missing or blank one falls back to the name passed in.
        result.Objects.Add(SingleObject(string.IsNullOrWhiteSpace(objectName) ? name : objectName, mesh));
        return result;
    }

    /// <summary>
    /// Parses the first three whitespace-separated numbers. Extra tokens such as a w component or
    /// vertex colors are ignored, while a missing, non-numeric or infinite value fails.
    /// </summary>
    private static bool TryParse3(ReadOnlySpan<char> s, out Contracts.Vec3 p)
    {
        p = default;
        Span<double> c = stackalloc double[3];
        for (int i = 0; i < 3; i++)
        {
            s = s.TrimStart();
            int end = 0;
            while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
            if (end == 0 || !double.TryParse(s[..end], NumberStyles.Float,
                                              CultureInfo.InvariantCulture, out c[i])
                || !double.IsFinite(c[i])) return false;
            s = s[end..];
        }
        // Adding 0d turns a parsed -0.0 into +0.0 under IEEE rounding and leaves every other value
        // unchanged.
        p = new Contracts.Vec3(c[0] + 0d, c[1] + 0d, c[2] + 0d);
        return true;
    }
}
