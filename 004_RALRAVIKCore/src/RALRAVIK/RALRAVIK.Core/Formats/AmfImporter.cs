/*
 * Reads an AMF model, given as plain XML or as a ZIP holding it, into an ImportResult of model
 * objects. Import buffers non-seekable input, checks the first two bytes for a ZIP signature and
 * hands the XML stream to Parse. Parse walks the XML once with a forward-only reader and records
 * objects with a shared vertex pool, volumes with raw triangle indices, metadata and instance
 * records. It then scales coordinates by a unit factor, builds one checked mesh per volume and
 * keeps objects with surviving volumes as templates. Instances become transformed copies of those
 * templates; if none resolve, the templates themselves are returned in document order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Additive Manufacturing File: plain XML, or a ZIP wrapper containing one
/// .amf inside. Drops colour and other unsupported nodes; keeps object
/// instancing. The slic3r.* metadata supplies named volumes, modifiers and
/// per-part extruders.
/// </summary>
public sealed class AmfImporter : MeshImporterBase
{
    public override IReadOnlyList<string> Extensions { get; } = [".amf"];
    public override string FormatName => "AMF";

    /// <summary>
    /// Triangle indices are stored exactly as read and point into the owning object's Verts; they
    /// are range-checked only when Parse builds meshes. Metadata keys ignore case.
    /// </summary>
    private sealed class AmfVolume
    {
        public List<(int a, int b, int c)> Tris = [];
        public Dictionary<string, string> Meta = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Id is the id attribute or, when that is missing, the object's position in document order.
    /// Verts is one pool shared by all of the object's volumes.
    /// </summary>
    private sealed class AmfObject
    {
        public string Id = "";
        public List<Vec3> Verts = [];
        public List<AmfVolume> Volumes = [];
        public Dictionary<string, string> Meta = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class Instance
    {
        public string ObjectId = "";
        /// <summary>
        /// Scale and mirror factors default to 1, so missing elements leave the instance unscaled
        /// and unmirrored. Mirror fields only ever hold -1 or 1.
        /// </summary>
        public double Dx, Dy, Dz, Rx, Ry, Rz, Sx = 1, Sy = 1, Sz = 1, Mx = 1, My = 1, Mz = 1;
    }

    public override ImportResult Import(Stream stream, string name)
    {
        // A non-seekable stream is copied into memory so the two-byte sniff can rewind and
        // ZipArchive can seek.
        if (!stream.CanSeek) { var ms = new MemoryStream(); stream.CopyTo(ms); ms.Position = 0; stream = ms; }
        // Some exporters ship a ZIP; sniff 2 bytes then rewind.
        long start = stream.Position;
        int b0 = stream.ReadByte(), b1 = stream.ReadByte();
        stream.Position = start;

        // 'P','K' are the first two bytes of a ZIP local file header.
        if (b0 == 'P' && b1 == 'K')
        {
            // leaveOpen keeps the caller's stream alive after the archive is disposed.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // The first entry whose name ends in .amf wins; otherwise the first non-empty entry is
            // used. The entry stream is parsed while the archive is still open.
            var entry = zip.Entries.FirstOrDefault(x => x.FullName.EndsWith(".amf", StringComparison.OrdinalIgnoreCase))
                        ?? zip.Entries.FirstOrDefault(x => x.Length > 0)
                        ?? throw new InvalidDataException("AMF: empty zip archive");
            using var es = entry.Open();
            return Parse(es, name);
        }
        return Parse(stream, name);
    }

    private ImportResult Parse(Stream s, string name)
    {
        var r = new ImportResult { Format = "AMF" };
        var objects = new Dictionary<string, AmfObject>();
        var order = new List<AmfObject>();
        var instances = new List<Instance>();
        string unit = "millimeter";

        using var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true, IgnoreWhitespace = true });

        AmfObject? curObj = null;
        AmfVolume? curVol = null;
        Instance? curInst = null;
        // Coordinates reset to NaN at each vertex, so a missing x, y or z stays NaN. Triangles
        // that use such a vertex are rejected later.
        double x = double.NaN, y = double.NaN, z = double.NaN;
        int v1 = -1, v2 = -1, v3 = -1;
        bool inVertex = false, inTri = false, inCoords = false;

        // Cases that call ReadElementContentAsString have already moved past their end tag, so
        // they `continue` to skip the xr.Read at the bottom. Without that, the following node
        // would be skipped.
        while (!xr.EOF)
        {
            if (xr.NodeType == XmlNodeType.Element)
            {
                string n = xr.LocalName;
                switch (n)
                {
                    case "amf": unit = xr.GetAttribute("unit") ?? "millimeter"; break;
                    case "object":
                        // Example: a third object with no id gets Id "2". A repeated id replaces
                        // the map entry but still adds a second entry to order.
                        curObj = new AmfObject { Id = xr.GetAttribute("id") ?? order.Count.ToString(CultureInfo.InvariantCulture) };
                        objects[curObj.Id] = curObj; order.Add(curObj);
                        break;
                    case "volume":
                        // A volume outside an object is ignored, and curVol stays null, so its
                        // triangles are dropped.
                        if (curObj is null) break;
                        curVol = new AmfVolume(); curObj.Volumes.Add(curVol); break;
                    case "coordinates": inCoords = true; break;
                    case "vertex": inVertex = true; x = y = z = double.NaN; break;
                    case "x": case "y": case "z":
                        // Outside vertex coordinates these elements just break, and the reader
                        // steps into them normally without storing a value.
                        if (!inVertex || !inCoords) break;
                        {
                            double c = D(xr.ReadElementContentAsString());
                            if (n == "x") x = c; else if (n == "y") y = c; else z = c;
                        }
                        continue;
                    case "triangle": inTri = true; v1 = v2 = v3 = -1; break;
                    case "v1": case "v2": case "v3":
                        if (!inTri) break;
                        {
                            // An unparsable index becomes -1, which the unsigned range check
                            // rejects later.
                            int v = I(xr.ReadElementContentAsString());
                            if (n == "v1") v1 = v; else if (n == "v2") v2 = v; else v3 = v;
                        }
                        continue;
                    case "instance": curInst = new Instance { ObjectId = xr.GetAttribute("objectid") ?? "" }; instances.Add(curInst); break;
                    case "deltax": case "deltay": case "deltaz":
                    case "rx": case "ry": case "rz":
                    case "scale": case "scalex": case "scaley": case "scalez":
                    case "mirrorx": case "mirrory": case "mirrorz":
                        if (curInst is null) break;
                        {
                            double v = D(xr.ReadElementContentAsString());
                            // Non-finite or unparsable values are ignored, so the field keeps its
                            // default or an earlier value.
                            if (!double.IsFinite(v)) continue;
                            switch (n)
                            {
                                case "deltax": curInst.Dx = v; break; case "deltay": curInst.Dy = v; break; case "deltaz": curInst.Dz = v; break;
                                case "rx": curInst.Rx = v; break; case "ry": curInst.Ry = v; break; case "rz": curInst.Rz = v; break;
                                case "scalex": curInst.Sx = v; break; case "scaley": curInst.Sy = v; break; case "scalez": curInst.Sz = v; break;
                                // Document order matters: scale 2 followed by scalex 3 gives (3,
                                // 2, 2), while the reverse order gives (2, 2, 2).
                                case "scale": curInst.Sx = curInst.Sy = curInst.Sz = v; break;
                                // Only the sign counts: mirrorx -0.5 gives -1, and 0 or 2 give 1.
                                case "mirrorx": curInst.Mx = v < 0 ? -1 : 1; break;
                                case "mirrory": curInst.My = v < 0 ? -1 : 1; break;
                                case "mirrorz": curInst.Mz = v < 0 ? -1 : 1; break;
                            }
                        }
                        continue;
                    case "metadata":
                        string mt = xr.GetAttribute("type") ?? "";
                        // Inside a volume, metadata goes to that volume; otherwise it goes to the
                        // current object. curVol is cleared at </volume>, so object metadata after
                        // the volumes still lands on the object. For a repeated type, the last
                        // value wins.
                        string mv = xr.ReadElementContentAsString();
                        if (curVol is not null) curVol.Meta[mt] = mv;
                        else if (curObj is not null) curObj.Meta[mt] = mv;
                        continue;
                }
            }
            else if (xr.NodeType == XmlNodeType.EndElement)
            {
                switch (xr.LocalName)
                {
                    case "vertex":
                        // Each vertex is appended even if some coordinates are NaN, so pool
                        // indices match document order.
                        if (curObj is not null) curObj.Verts.Add(new Vec3(x, y, z));
                        inVertex = false; break;
                    case "coordinates": inCoords = false; break;
                    case "triangle":
                        // A triangle missing v1, v2 or v3 keeps -1 there and is skipped as
                        // invalid.
                        if (curVol is not null) curVol.Tris.Add((v1, v2, v3));
                        inTri = false; break;
                    case "volume": curVol = null; break;
                    case "object": curObj = null; break;
                    case "instance": curInst = null; break;
                }
            }
            xr.Read();
        }

        // When ApplyUnits is false the factor is always 1. Example: unit "Inch " trims and
        // lowercases to "inch", giving 25.4.
        double k = Options.ApplyUnits
            ? unit.Trim().ToLowerInvariant() switch
            {
                "millimeter" or "millimetre" or "mm" or "" => 1.0,
                "inch" => 25.4,
                "feet" or "foot" => 304.8,
                "meter" or "metre" => 1000.0,
                "micron" or "micrometer" => 0.001,
                _ => 1.0,
            }
            : 1.0;
        // Because this test only checks k, a recognised unit such as "inch" with ApplyUnits off
        // also gets this warning.
        if (k == 1.0 && !(unit.Trim().ToLowerInvariant() is "millimeter" or "millimetre" or "mm" or ""))
            r.Warnings.Add("AMF: unknown unit '" + unit + "', assuming millimetres");

        var templates = new Dictionary<string, ModelObject>();
        int seq = 0;
        foreach (var o in order)
        {
            seq++;
            // Example: import name "part" with three unnamed objects gives part_1, part_2 and
            // part_3. seq counts every object, including ones dropped later.
            string oname = o.Meta.TryGetValue("name", out var n0) && n0.Length > 0 ? n0 :
                           order.Count == 1 ? name : $"{name}_{seq}";
            var mo = new ModelObject { Name = oname, Extruder = ExtruderOf(o.Meta, 0) };
            int vseq = 0;
            foreach (var vol in o.Volumes)
            {
                vseq++;
                var tm = new TriangleMesh();
                // Each volume gets a scaled copy of the whole pool, so indices need no remapping.
                // Vertices this volume never uses are still included.
                foreach (var v in o.Verts) tm.Vertices.Add(v * k);
                int bad = 0;
                foreach (var (a, b, c) in vol.Tris)
                {
                    // References index the object's shared vertex pool.
                    if ((uint)a >= o.Verts.Count || (uint)b >= o.Verts.Count || (uint)c >= o.Verts.Count
                        || !MeshMath.IsFinite(tm.Vertices[a])
                        || !MeshMath.IsFinite(tm.Vertices[b])
                        || !MeshMath.IsFinite(tm.Vertices[c]))
                    { bad++; continue; }
                    // AMF specifies counter-clockwise outward winding; triangles
                    // are kept as written and instance transforms are applied
                    // as a whole later.
                    tm.Triangles.Add((a, b, c));
                }
                // This runs after the triangle filter, so no kept triangle points at a vertex
                // zeroed here.
                for (int i = 0; i < tm.Vertices.Count; i++) // belt & braces for NaN/Infinity in <coordinates>
                    if (!MeshMath.IsFinite(tm.Vertices[i])) tm.Vertices[i] = Vec3.Zero;
                if (bad > 0) r.Warnings.Add($"AMF object {o.Id} volume {vseq}: {bad} invalid triangles skipped");
                r.SourceTriangles += tm.Triangles.Count;
                // A volume whose finished mesh has no triangles is left out of the object.
                var finished = Finish(tm, r, "AMF object " + o.Id);
                if (finished.Triangles.Count == 0) continue;
                mo.Volumes.Add(new ModelVolume
                {
                    Name = vol.Meta.TryGetValue("name", out var vn) ? vn : oname,
                    Mesh = finished,
                    Kind = KindOf(vol.Meta),
                    Extruder = ExtruderOf(vol.Meta, mo.Extruder),
                });
            }
            // Objects without surviving volumes get no template, so instances of them are reported
            // as unknown.
            if (mo.Volumes.Count > 0) templates[o.Id] = mo;
        }

        if (instances.Count > 0)
        {
            int icount = 0;
            foreach (var i in instances)
            {
                if (!templates.TryGetValue(i.ObjectId, out var tpl)) { r.Warnings.Add("AMF: instance of unknown object " + i.ObjectId); continue; }
                icount++;
                // Offsets are scaled by k because they are in file units; scale and mirror factors
                // have no unit and are used as they are.
                var xform = Transform3.Translation(new Vec3(i.Dx, i.Dy, i.Dz) * k)
                    * TransformUtil.RotationXYZDeg(i.Rx, i.Ry, i.Rz)
                    * Transform3.Scale(new Vec3(i.Sx * i.Mx, i.Sy * i.My, i.Sz * i.Mz));
                // Example: three instances of "Box" are named Box#1, Box#2 and Box#3, while a
                // single instance keeps the name "Box". seqIdx is this instance's 1-based position
                // among instances of the same object.
                int total = instances.Count(x => x.ObjectId == i.ObjectId);
                int seqIdx = instances.Take(instances.IndexOf(i) + 1).Count(x => x.ObjectId == i.ObjectId);
                var copy = new ModelObject { Name = total == 1 ? tpl.Name : $"{tpl.Name}#{seqIdx}", Transform = xform, Extruder = tpl.Extruder };
                // Each copy gets its own clone of every volume transform, but reuses the
                // template's mesh.
                foreach (var v in tpl.Volumes) copy.Volumes.Add(new ModelVolume { Name = v.Name, Mesh = v.Mesh, Kind = v.Kind, Transform = v.Transform.Clone(), Extruder = v.Extruder });
                r.Objects.Add(copy);
            }
        }
        // This runs when the file has no instances or none of them matched a template.
        if (r.Objects.Count == 0)
        {
            r.Objects.AddRange(order.Where(o => templates.ContainsKey(o.Id)).Select(o => templates[o.Id]));
        }
        if (r.Objects.Count == 0) throw new InvalidDataException("AMF: no geometry found");
        return r;
    }

    /// <summary>slic3r.extruder is 1-based and is shifted to 0-based here.
    /// A value of 0 (or absent) inherits.</summary>
    private static int ExtruderOf(Dictionary<string, string> meta, int inherited)
        => meta.TryGetValue("slic3r.extruder", out var v) && int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int e) && e > 0
           ? e - 1 : inherited;

    /// <summary>Older files write slic3r.modifier 0/1; newer ones use slic3r.volume_type.</summary>
    private static VolumeKind KindOf(Dictionary<string, string> meta)
    {
        // volume_type is matched case-sensitively. An unrecognised value gives ModelPart and still
        // takes precedence over slic3r.modifier.
        if (meta.TryGetValue("slic3r.volume_type", out var vt))
            return vt switch
            {
                "ParameterModifier" => VolumeKind.ParameterModifier,
                "SupportBlocker" => VolumeKind.SupportBlocker,
                "SupportEnforcer" => VolumeKind.SupportEnforcer,
                "NegativeVolume" => VolumeKind.NegativeVolume,
                _ => VolumeKind.ModelPart,
            };
        // Only the exact trimmed value "1" marks a modifier.
        if (meta.TryGetValue("slic3r.modifier", out var m) && m.Trim() == "1") return VolumeKind.ParameterModifier;
        return VolumeKind.ModelPart;
    }

    /// <summary>
    /// Parse failures become NaN or -1, values the later finite and range checks reject.
    /// </summary>
    private static double D(string s) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
    private static int I(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1;
}
