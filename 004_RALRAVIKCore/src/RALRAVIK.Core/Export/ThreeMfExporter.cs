/*
 * Writes models as a 3MF zip package. The package holds the content-type and relationship parts,
 * one model part and a Slic3r-style config. A layer-range config is added when needed, and a plate
 * config is added for projects. Write emits one unnamed plate without the plate config, and
 * WriteProject emits every plate of a project with it. Both go through WritePackage. Objects whose
 * volumes have no triangles are dropped. Every remaining object gets a 1-based id from its
 * position in the combined list, and all parts use that id to refer to it. Each object's volumes
 * are merged into one mesh with the volume transforms applied. The config parts record which
 * triangle range belongs to which volume, so the volumes can be split apart again.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>3MF core package, with the Slic3r volume / settings config and, for a project, the Bambu plate config
/// that <see cref="ThreeMfImporter"/> reads back.</summary>
public sealed class ThreeMfExporter : MeshExporterBase
{
    public override string FormatName => "3MF";
    public override IReadOnlyList<string> Extensions { get; } = [".3mf"];

    /// <summary>
    /// Passes a single plate and no plate config, so the package holds only objects, volumes and
    /// layer ranges.
    /// </summary>
    public override void Write(Stream stream, IReadOnlyList<ModelObject> objects)
        => WritePackage(stream, [("Plate 1", objects)], false);

    /// <summary>Writes every plate of the project; plates are kept through the plate config.</summary>
    public void WriteProject(string path, Project project)
    {
        // Creates the parent folder when the path has one. FileMode.Create truncates an existing
        // file. The buffer is 64 KiB.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        // Plates keep their project order, which becomes their plater_id order in the plate
        // config.
        WritePackage(fs, project.Plates.Select(p => (p.Name, (IReadOnlyList<ModelObject>)p.Objects)).ToList(), true);
    }

    /// <summary>
    /// Pairs each paint channel with its triangle attribute name. The array order is the order in
    /// which the attributes appear on a triangle.
    /// </summary>
    private static readonly (string Channel, string Attribute)[] PaintAttributes =
        [(ThreeMfImporter.PaintSupport, "paint_supports"), (ThreeMfImporter.PaintSeam, "paint_seam"), (ThreeMfImporter.PaintMmu, "paint_color")];

    private static void WritePackage(Stream stream, List<(string Name, IReadOnlyList<ModelObject> Objects)> plates, bool withPlates)
    {
        var inv = CultureInfo.InvariantCulture;
        // UTF-8 without a byte-order mark. CloseOutput is false because each entry stream is
        // disposed by its own using in Part.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
        // leaveOpen keeps the caller's stream usable after the archive is disposed. Disposal at
        // the end of this method writes the zip directory.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        // Each part's entry is opened, written and disposed before the next part starts. A
        // ZipArchive in Create mode allows only one open entry stream at a time.
        void Part(string name, Action<XmlWriter> body)
        {
            using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            using var w = XmlWriter.Create(s, settings);
            w.WriteStartDocument();
            body(w);
            w.WriteEndDocument();
        }
        // Maps package extensions to content types. Both .config and .xml metadata parts are
        // declared as text/xml.
        Part("[Content_Types].xml", w =>
        {
            w.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
            foreach (var (ext, type) in new[] { ("rels", "application/vnd.openxmlformats-package.relationships+xml"),
                         ("model", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml"), ("config", "text/xml"), ("xml", "text/xml") })
            {
                w.WriteStartElement("Default");
                w.WriteAttributeString("Extension", ext);
                w.WriteAttributeString("ContentType", type);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
        Part("_rels/.rels", w =>
        {
            w.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
            w.WriteStartElement("Relationship");
            // The single root relationship points readers to the model part.
            w.WriteAttributeString("Target", "/3D/3dmodel.model");
            w.WriteAttributeString("Id", "rel0");
            w.WriteAttributeString("Type", "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel");
            w.WriteEndElement();
            w.WriteEndElement();
        });

        // Objects from all plates are flattened in plate order. An object counts only if at least
        // one of its volumes has triangles. Ids and every later part use this filtered list.
        var objects = plates.SelectMany(p => p.Objects.Where(o => o.Volumes.Any(v => v.Mesh.Triangles.Count > 0))).ToList();
        // Returns the 1-based position in the filtered list. IndexOf scans the list on each call.
        int Id(ModelObject o) => objects.IndexOf(o) + 1;
        Part("3D/3dmodel.model", w =>
        {
            const string ns = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
            w.WriteStartElement("model", ns);
            w.WriteAttributeString("unit", "millimeter");
            w.WriteStartElement("resources", ns);
            foreach (var o in objects)
            {
                w.WriteStartElement("object", ns);
                w.WriteAttributeString("id", Id(o).ToString(inv));
                w.WriteAttributeString("name", o.Name);
                w.WriteAttributeString("type", "model");
                w.WriteStartElement("mesh", ns);
                w.WriteStartElement("vertices", ns);
                // Writes each volume's vertices after applying that volume's transform, volume
                // after volume. The object's own transform is left for the build item.
                foreach (var v in o.Volumes)
                    foreach (var p in v.Mesh.Vertices.Select(v.Transform.Apply))
                    {
                        w.WriteStartElement("vertex", ns);
                        w.WriteAttributeString("x", p.X.ToString("R", inv));
                        w.WriteAttributeString("y", p.Y.ToString("R", inv));
                        w.WriteAttributeString("z", p.Z.ToString("R", inv));
                        w.WriteEndElement();
                    }
                w.WriteEndElement();
                w.WriteStartElement("triangles", ns);
                // Offset of the current volume's first vertex in the merged list. For example,
                // with volumes of 8 and 4 vertices, the second volume's vertex 0 is written as
                // index 8.
                int start = 0;
                foreach (var v in o.Volumes)
                {
                    // A mirroring transform reverses triangle winding. Swapping the second and
                    // third vertices keeps the orientation consistent.
                    bool flip = v.Transform.Mirrors;
                    for (int t = 0; t < v.Mesh.Triangles.Count; t++)
                    {
                        var (a, b, c) = v.Mesh.Triangles[t];
                        w.WriteStartElement("triangle", ns);
                        w.WriteAttributeString("v1", (a + start).ToString(inv));
                        w.WriteAttributeString("v2", ((flip ? c : b) + start).ToString(inv));
                        w.WriteAttributeString("v3", ((flip ? b : c) + start).ToString(inv));
                        // A paint attribute is written only when the channel exists, its code
                        // array reaches this triangle index, and the code is non-zero. Triangles
                        // beyond a shorter array stay unpainted.
                        foreach (var (ch, attr) in PaintAttributes)
                            if (v.Paint.TryGetValue(ch, out var codes) && t < codes.Length && codes[t] != 0)
                                w.WriteAttributeString(attr, PaintCodec.Encode(codes[t]));
                        w.WriteEndElement();
                    }
                    start += v.Mesh.Vertices.Count;
                }
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
            // One build item per object. The transform string comes from
            // ThreeMfImporter.FormatTransform, so the reader parses the same format. printable is
            // written only as "0".
            w.WriteStartElement("build", ns);
            foreach (var o in objects)
            {
                w.WriteStartElement("item", ns);
                w.WriteAttributeString("objectid", Id(o).ToString(inv));
                w.WriteAttributeString("transform", ThreeMfImporter.FormatTransform(o.Transform));
                if (!o.Printable) w.WriteAttributeString("printable", "0");
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        });

        // Writes a metadata element in no namespace, with type, key and value attributes.
        void Meta(XmlWriter w, string type, string key, string value)
        {
            w.WriteStartElement("metadata");
            w.WriteAttributeString("type", type);
            w.WriteAttributeString("key", key);
            w.WriteAttributeString("value", value);
            w.WriteEndElement();
        }
        Part("Metadata/Slic3r_PE_model.config", w =>
        {
            w.WriteStartElement("config");
            foreach (var o in objects)
            {
                w.WriteStartElement("object");
                w.WriteAttributeString("id", Id(o).ToString(inv));
                Meta(w, "object", "name", o.Name);
                // Extruders are stored 1-based, and only when above 0. Extruder 0 is left
                // implicit.
                if (o.Extruder > 0) Meta(w, "object", "extruder", (o.Extruder + 1).ToString(inv));
                foreach (var (k, v) in o.Overrides.Values) Meta(w, "object", k, v);
                // Triangle index within the merged mesh. It advances per volume in the same order
                // as the triangles were written: volumes of 12 and 6 triangles get ranges 0..11
                // and 12..17. A volume with no triangles gets a lastid one below its firstid.
                int first = 0;
                foreach (var v in o.Volumes)
                {
                    w.WriteStartElement("volume");
                    w.WriteAttributeString("firstid", first.ToString(inv));
                    w.WriteAttributeString("lastid", (first + v.Mesh.Triangles.Count - 1).ToString(inv));
                    Meta(w, "volume", "name", v.Name);
                    Meta(w, "volume", "volume_type", v.Kind switch
                    {
                        VolumeKind.NegativeVolume => "NegativeVolume",
                        VolumeKind.ModifierVolume => "ParameterModifier",
                        VolumeKind.SupportEnforcer => "SupportEnforcer",
                        VolumeKind.SupportBlocker => "SupportBlocker",
                        _ => "ModelPart",
                    });
                    // A volume's extruder is written only when it differs from its object's.
                    if (v.Extruder != o.Extruder) Meta(w, "volume", "extruder", (v.Extruder + 1).ToString(inv));
                    foreach (var (k, val) in v.Overrides.Values) Meta(w, "volume", k, val);
                    w.WriteEndElement();
                    first += v.Mesh.Triangles.Count;
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
        // This part is added only when some object has layer ranges. Heights use round-trip "R"
        // formatting, and each setting value is the text of an option element.
        if (objects.Any(o => o.LayerRangeOverrides.Count > 0))
            Part("Metadata/Prusa_Slicer_layers_config.xml", w =>
            {
                w.WriteStartElement("objects");
                foreach (var o in objects.Where(o => o.LayerRangeOverrides.Count > 0))
                {
                    w.WriteStartElement("object");
                    w.WriteAttributeString("id", Id(o).ToString(inv));
                    foreach (var (low, high, s) in o.LayerRangeOverrides)
                    {
                        w.WriteStartElement("range");
                        w.WriteAttributeString("min_z", low.ToString("R", inv));
                        w.WriteAttributeString("max_z", high.ToString("R", inv));
                        foreach (var (k, v) in s.Values)
                        {
                            w.WriteStartElement("option");
                            w.WriteAttributeString("opt_key", k);
                            w.WriteString(v);
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            });
        // Written only for projects. plater_id is the 1-based plate position. Objects dropped by
        // the filter get no instance. instance_id is always "0", one instance per object.
        if (withPlates)
            Part("Metadata/model_settings.config", w =>
            {
                w.WriteStartElement("config");
                for (int i = 0; i < plates.Count; i++)
                {
                    w.WriteStartElement("plate");
                    Meta(w, "plate", "plater_id", (i + 1).ToString(inv));
                    Meta(w, "plate", "plater_name", plates[i].Name);
                    foreach (var o in plates[i].Objects.Where(objects.Contains))
                    {
                        w.WriteStartElement("model_instance");
                        Meta(w, "instance", "object_id", Id(o).ToString(inv));
                        Meta(w, "instance", "instance_id", "0");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            });
    }
}
