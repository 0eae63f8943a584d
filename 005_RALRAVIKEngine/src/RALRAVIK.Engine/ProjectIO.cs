/*
 * Reads and writes a project as a zip archive holding a JSON manifest, binary mesh blocks,
 * per-volume paint blobs and an optional thumbnail. Load parses the manifest into plates, objects
 * and volumes, fetching each mesh entry on demand and caching it by entry name. Save walks the
 * same tree, collects every distinct mesh instance and non-empty paint array under generated entry
 * names, then writes the manifest and those entries. WriteMesh and ReadMesh define the mesh block
 * layout that Load and Save both depend on.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine;

/// <summary>The project container (<c>.ralravik</c>), a zip archive: a small JSON manifest (<c>project.json</c>, deterministic and diffable)
/// and the bulky binary <c>meshes/*.bin</c> blocks. Saving writes to a sibling file and swaps it in after, so a save can never leave a truncated project.</summary>
public static class ProjectIO
{
    public const int FormatVersion = 2; // v1: single plate, inline profiles; v2: a list of plates

    /// <summary>
    /// Eight ASCII bytes written at the start of every mesh block and compared on read, so a
    /// non-mesh entry is rejected before any counts are trusted.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("P5XMESH1");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // ---------------------------------------------------------------------- load

    public static Project Load(string path)
    {
        // The archive stays open until Load returns, which the Mesh and Blob helpers rely on
        // because they read entries lazily while the plates are built.
        using var zip = ZipFile.OpenRead(path);
        var manifestEntry = zip.GetEntry("project.json") ?? throw new InvalidDataException($"{path}: not a RALRAVIK project (project.json missing)");
        JsonNode manifest;
        using (Stream manifestStream = manifestEntry.Open())
            manifest = JsonNode.Parse(manifestStream) ?? throw new InvalidDataException("project.json is empty");
        // A manifest without a Format field is read as format 1, while a newer format is refused
        // rather than partly understood.
        int format = manifest["Format"]?.GetValue<int>() ?? 1;
        if (format > FormatVersion) throw new InvalidDataException($"project format {format} is newer than this engine reads ({FormatVersion})");

        var meshes = new Dictionary<string, TriangleMesh>();
        // Caches meshes by entry name, so volumes that Save pointed at one shared block get the
        // same TriangleMesh instance back after loading.
        TriangleMesh Mesh(string name)
        {
            if (meshes.TryGetValue(name, out TriangleMesh m)) return m;
            using Stream s = (zip.GetEntry(name) ?? throw new InvalidDataException($"mesh {name} missing from the project")).Open();
            return meshes[name] = ReadMesh(s);
        }
        byte[] Blob(string name)
        {
            ZipArchiveEntry? e = zip.GetEntry(name);
            // A missing paint entry is not an error, and the caller then simply drops that paint
            // layer.
            if (e is null) return null;
            using Stream s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
        }

        var project = new Project { Name = (string)manifest["Name"] ?? Path.GetFileNameWithoutExtension(path) };
        // Cleared so the returned project holds only the plates read from the file.
        project.Plates.Clear();
        // v1 had one scene's worth of data at the top level
        JsonArray plates = manifest["Plates"] as JsonArray;
        // When Plates is absent or empty, the top-level Objects and profiles are wrapped into one
        // synthetic plate named "Plate 1", letting one loop handle both layouts.
        foreach (JsonNode pn in plates is { Count: > 0 } ? (IEnumerable<JsonNode>)plates : [new JsonObject { ["Name"] = "Plate 1",
                    ["Objects"] = manifest["Objects"]?.DeepClone(), ["Printer"] = manifest["Printer"]?.DeepClone(),
                    ["Filament"] = manifest["Filament"]?.DeepClone(), ["Process"] = manifest["Process"]?.DeepClone() }])
        {
            if (pn is null) continue;
            // Unnamed plates are numbered from the plates added so far, so a skipped null entry
            // does not leave a gap.
            var scene = new Scene { Name = (string)pn["Name"] ?? $"Plate {project.Plates.Count + 1}" };
            // A profile is only assigned when present, so a missing one keeps whatever the new
            // Scene already holds.
            if (Profile(pn["Printer"]) is { } pr) scene.Printer = pr;
            if (Profile(pn["Filament"]) is { } fi) scene.Filament = fi;
            if (Profile(pn["Process"]) is { } pc) scene.Process = pc;
            foreach (JsonNode ef in pn["ExtruderFilaments"] as JsonArray ?? new JsonArray())
                if (Profile(ef) is { } fl) scene.ExtruderFilaments.Add(fl);
            foreach (JsonNode o in pn["Objects"] as JsonArray ?? new JsonArray())
            {
                if (o is null) continue;
                var obj = new ModelObject { Name = (string)o["Name"] ?? "", SourcePath = (string)o["Source"] ?? "",
                    Printable = (bool?)o["Printable"] ?? true, Transform = Tf(o["Transform"]), Extruder = (int?)o["Extruder"] ?? 0 };
                Dict(o["Overrides"], obj.Overrides);
                foreach (JsonNode lr in o["LayerRanges"] as JsonArray ?? new JsonArray())
                    if (lr is not null)
                    {
                        var ov = new ConfigSet("layer range"); Dict(lr["Values"], ov);
                        // From and To default to 0 when absent.
                        obj.LayerRangeOverrides.Add(((double?)lr["From"] ?? 0, (double?)lr["To"] ?? 0, ov));
                    }
                foreach (JsonNode ev in o["LayerEvents"] as JsonArray ?? new JsonArray())
                    if (ev is not null)
                        obj.LayerEvents.Add(new LayerEvent((double?)ev["Z"] ?? 0,
                            Enum.TryParse((string)ev["Kind"], out LayerEventKind k) ? k : LayerEventKind.Custom,
                            (int?)ev["Extruder"] ?? 0, (string)ev["Text"] ?? ""));
                foreach (JsonNode v in o["Volumes"] as JsonArray ?? new JsonArray())
                {
                    if (v is null) continue;
                    var vol = new ModelVolume
                    {
                        Name = (string)v["Name"] ?? "",
                        Kind = Enum.TryParse((string)v["Kind"], out VolumeKind k) ? k : VolumeKind.Part,
                        Mesh = Mesh((string)v["Mesh"] ?? throw new InvalidDataException("volume without mesh")),
                        Transform = Tf(v["Transform"]),
                        Extruder = (int?)v["Extruder"] ?? 0,
                    };
                    Dict(v["Overrides"], vol.Overrides);
                    if (v["Paint"] is JsonObject paint)
                        foreach (var (seam, blob) in paint)
                            if ((string)blob is { } name)
                            {
                                byte[] data = Blob(name);
                                // Paint is one byte per triangle, so a 12-triangle mesh accepts
                                // only a 12-byte blob.
                                if (data is { Length: var len } && len == vol.Mesh.Triangles.Count) vol.Paint[seam] = data; // a blob for a different mesh would crash the cut later — refuse it here
                            }
                    obj.Volumes.Add(vol);
                }
                scene.Objects.Add(obj);
            }
            project.Plates.Add(scene);
        }
        // Guarantees at least one plate, for example when Plates contains only null entries.
        if (project.Plates.Count == 0) project.Plates.Add(new Scene());
        return project;
    }

    // --------------------------------------------------------------------- save

    public static void Save(string path, Project project, byte[] thumbnailPng = null)
    {
        // Keyed by reference, so only volumes sharing the same mesh object share a block, named
        // after the first volume that uses it, e.g. meshes/0_2_0.bin.
        var meshNames = new Dictionary<TriangleMesh, string>(ReferenceEqualityComparer.Instance);
        var blobs = new List<(string, byte[])>();
        JsonArray platesJson = [];
        int pi = 0;
        foreach (Scene scene in project.Plates)
        {
            JsonArray objs = [];
            int oi = 0;
            foreach (ModelObject obj in scene.Objects)
            {
                JsonArray vols = [];
                int vi = 0;
                foreach (ModelVolume v in obj.Volumes)
                {
                    // identical parts share a mesh block (common for arrays, and keeps the project small)
                    if (!meshNames.TryGetValue(v.Mesh, out string meshName)) meshNames[v.Mesh] = meshName = $"meshes/{pi}_{oi}_{vi}.bin";
                    var paint = new JsonObject();
                    foreach (var (seam, data) in v.Paint)
                        if (data.Length > 0 && data.Any(b => b != 0))
                        {
                            // Non-alphanumeric characters in the seam key become underscores, so
                            // key "a-b" on plate 0, object 1, volume 0 becomes
                            // paint/0_1_0_a_b.bin.
                            string blobName = $"paint/{pi}_{oi}_{vi}_{new string(seam.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray())}.bin";
                            paint[seam] = blobName; blobs.Add((blobName, data));
                        }
                    vols.Add(new JsonObject
                    {
                        ["Name"] = v.Name, ["Kind"] = v.Kind.ToString(), ["Mesh"] = meshName, ["Transform"] = Arr(v.Transform.M),
                        ["Overrides"] = Obj(v.Overrides.Values), ["Extruder"] = v.Extruder, ["Paint"] = paint,
                    });
                    vi++;
                }
                objs.Add(new JsonObject
                {
                    ["Name"] = obj.Name, ["Source"] = obj.SourcePath, ["Printable"] = obj.Printable, ["Visible"] = true,
                    ["Transform"] = Arr(obj.Transform.M), ["Overrides"] = Obj(obj.Overrides.Values),
                    ["LayerRanges"] = new JsonArray(obj.LayerRangeOverrides.Select(r => (JsonNode)new JsonObject { ["From"] = r.Low, ["To"] = r.High, ["Values"] = Obj(r.S.Values) }).ToArray()),
                    ["Volumes"] = vols, ["Extruder"] = obj.Extruder,
                    ["LayerEvents"] = new JsonArray(obj.LayerEvents.Select(e => (JsonNode)new JsonObject { ["Z"] = e.Z, ["Kind"] = e.Kind.ToString(), ["Extruder"] = e.Extruder, ["Text"] = e.Text }).ToArray()),
                });
                oi++;
            }
            platesJson.Add(new JsonObject
            {
                ["Name"] = scene.Name, ["Objects"] = objs, ["Printer"] = ProfileNode(scene.Printer), ["Filament"] = ProfileNode(scene.Filament), ["Process"] = ProfileNode(scene.Process),
                ["ExtruderFilaments"] = new JsonArray(scene.ExtruderFilaments.Select(ProfileNode).ToArray()),
            });
            pi++;
        }

        var manifest = new JsonObject
        {
            ["Format"] = FormatVersion,
            ["App"] = $"RALRAVIK Engine {typeof(ProjectIO).Assembly.GetName().Version}",
            ["Saved"] = DateTime.UtcNow,
            ["Name"] = project.Name,
            ["CurrentPlate"] = 0,
            ["Plates"] = platesJson,
        };

        // Everything is written to a sibling file first, and any leftover from an earlier
        // interrupted save is deleted before the archive is created.
        string tmp = path + ".saving";
        File.Delete(tmp);
        using (ZipArchive zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            using (Stream s = zip.CreateEntry("project.json", CompressionLevel.Optimal).Open())
                s.Write(Encoding.UTF8.GetBytes(manifest.ToJsonString(Json)));
            foreach (var (mesh, name) in meshNames)
                using (Stream s = zip.CreateEntry(name, CompressionLevel.Fastest).Open())
                    WriteMesh(s, mesh);
            foreach (var (name, data) in blobs)
                using (Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open())
                    s.Write(data);
            if (thumbnailPng is not null)
                using (Stream s = zip.CreateEntry("thumbnail.png", CompressionLevel.NoCompression).Open())
                    s.Write(thumbnailPng);
        }
        // Only a fully written archive replaces the target, because the move happens after the zip
        // is disposed and flushed.
        File.Move(tmp, path, overwrite: true);
    }

    // ------------------------------------------------------------------ helpers

    static ConfigSet Profile(JsonNode n)
    {
        if (n is null) return null;
        // A profile without a Name is called "profile".
        var c = new ConfigSet((string)n["Name"] ?? "profile");
        // prefer the whole flattened profile in Full; fall back to Values when Full is missing or empty
        Dict(n["Full"] is JsonObject full && full.Count > 0 ? full : n["Values"], c);
        return c;
    }
    // Values holds the profile's own keys, Full the flattened set including what it inherits
    static JsonObject ProfileNode(ConfigSet c) => new() { ["Name"] = c.Name, ["Inherits"] = c.Parent?.Name, ["Values"] = Obj(c.Values), ["Full"] = Obj(ConfigSet.Flatten(c).ToDictionary(k => k.Key, k => k.Value)) };
    /// <summary>
    /// String values are stored as-is and any other JSON value is stored as its JSON text, so 0.2
    /// becomes "0.2" and true becomes "true", while null values are skipped.
    /// </summary>
    static void Dict(JsonNode n, ConfigSet into) { if (n is not JsonObject o) return; foreach (var (k, v) in o) if (v is not null) into.Values[k] = v is JsonValue jv && jv.TryGetValue<string>(out string s) ? s : v.ToJsonString(); }
    static JsonObject Obj(IEnumerable<KeyValuePair<string, string>> d) { var o = new JsonObject(); foreach (var (k, v) in d) o[k] = v; return o; }
    static JsonArray Arr(double[] a) => new(a.Select(x => (JsonNode)x).ToArray());
    /// <summary>
    /// Only a 16-element array replaces the default transform, and a null element keeps that slot's
    /// default value.
    /// </summary>
    static Transform3 Tf(JsonNode n) { var t = new Transform3(); if (n is JsonArray a && a.Count == 16) for (int i = 0; i < 16; i++) t.M[i] = (double?)a[i] ?? t.M[i]; return t; }

    // ------------------------------------------------------------ mesh blocks

    public static void WriteMesh(Stream s, TriangleMesh m)
    {
        // leaveOpen keeps the zip entry stream open so the caller's using block closes it.
        using var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        w.Write(Magic);
        // The layout is the magic, an Int32 vertex count, an Int32 triangle count, the vertex
        // coordinates, then three Int32 indices per triangle. Read back as doubles, a cube with 8
        // vertices and 12 triangles takes 8 + 4 + 4 + 8×24 + 12×12 = 352 bytes.
        w.Write(m.Vertices.Count); w.Write(m.Triangles.Count);
        foreach (Vec3 v in m.Vertices) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        foreach ((int a, int b, int c) in m.Triangles) { w.Write(a); w.Write(b); w.Write(c); }
    }

    public static TriangleMesh ReadMesh(Stream s)
    {
        using var r = new BinaryReader(s, Encoding.UTF8, leaveOpen: true);
        // ReadBytes returns fewer bytes at end of stream, so a truncated header also fails this
        // comparison.
        if (!r.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic)) throw new InvalidDataException("bad mesh block");
        int vc = r.ReadInt32(), tc = r.ReadInt32();
        // Negative counts are rejected before the loops, and a block shorter than its counts claim
        // makes BinaryReader throw EndOfStreamException.
        if (vc < 0 || tc < 0) throw new InvalidDataException("bad mesh counts");
        var m = new TriangleMesh();
        for (int i = 0; i < vc; i++) m.Vertices.Add(new Vec3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble()));
        for (int i = 0; i < tc; i++)
        {
            int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32();
            // The unsigned cast folds the negative check into the upper-bound check, because -1
            // becomes 4294967295 and is never below vc.
            if ((uint)a >= (uint)vc || (uint)b >= (uint)vc || (uint)c >= (uint)vc) throw new InvalidDataException("bad mesh triangle index");
            m.Triangles.Add((a, b, c));
        }
        return m;
    }
}
