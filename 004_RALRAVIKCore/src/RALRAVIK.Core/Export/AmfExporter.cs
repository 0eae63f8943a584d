/*
 * Writes model objects as AMF 1.1 XML, either straight to the stream or inside a zip entry. Each
 * written object becomes one mesh whose vertex list joins all of its non-empty volumes. After the
 * objects comes a constellation with one instance per written object. Decompose decides per object
 * whether its transform can be written as an instance (translation, XYZ Euler angles in degrees,
 * scale and mirror flags). If it cannot, the transform is multiplied into every vertex and the
 * instance is the identity.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>Additive Manufacturing Format 1.1; optionally zipped (.amf).</summary>
public sealed class AmfExporter : MeshExporterBase
{
    public override string FormatName => "AMF";
    public override IReadOnlyList<string> Extensions { get; } = [".amf"];

    /// <summary>True writes the standard zip container around model.amf.</summary>
    public bool Compressed { get; set; }

    public override void Write(Stream stream, IReadOnlyList<ModelObject> objects)
    {
        if (Compressed)
        {
            // leaveOpen keeps the caller's stream usable afterwards; the entry stream, declared
            // second, is disposed first, so the XML is complete before the archive finishes.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            using var entry = archive.CreateEntry("model.amf", CompressionLevel.Optimal).Open();
            WriteXml(entry, objects);
        }
        else
        {
            WriteXml(stream, objects);
        }
    }

    private static void WriteXml(Stream s, IReadOnlyList<ModelObject> objects)
    {
        var inv = CultureInfo.InvariantCulture;
        // UTF-8 without a byte-order mark; CloseOutput false leaves s for the zip entry or the
        // caller to close.
        using var w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false });
        w.WriteStartDocument();
        w.WriteStartElement("amf");
        w.WriteAttributeString("unit", "millimeter");
        w.WriteAttributeString("version", "1.1");
        Meta(w, "producer", "RALRAVIK Slicer");

        // An object transform that decomposes into an AMF instance goes to the constellation;
        // otherwise it is baked into the vertices and the instance is the identity.
        var instances = new List<(int ObjectId, Decomposed T)>();
        // Ids are handed out only to objects actually written, so skipped objects leave no gaps:
        // if the second of three objects has no triangles, the others get ids 0 and 1.
        int nextId = 0;
        foreach (var obj in objects)
        {
            // Volumes without triangles are left out, and an object with none left is skipped
            // entirely.
            var vols = obj.Volumes.Where(v => v.Mesh.Triangles.Count > 0).ToList();
            if (vols.Count == 0)
            {
                continue;
            }

            var inst = Decompose(obj.Transform);
            // xf is non-null only when decomposition failed; it is then premultiplied onto each
            // volume transform below.
            Transform3? xf = inst is null ? obj.Transform : null; // bake instead, keep object pure

            w.WriteStartElement("object");
            w.WriteAttributeString("id", nextId.ToString(inv));
            Meta(w, "name", obj.Name);
            // Extruder indices are zero-based here and written one-based; index 0 writes no
            // metadata.
            if (obj.Extruder > 0)
            {
                Meta(w, "slic3r.extruder", (obj.Extruder + 1).ToString(inv));
            }

            w.WriteStartElement("mesh");
            w.WriteStartElement("vertices");
            // starts holds where each volume's vertices begin in the shared vertex list, so its
            // triangle indices can be shifted: volumes of 8 and 6 vertices give starts [0, 8].
            var starts = new List<int>();
            int offset = 0;
            foreach (var v in vols)
            {
                starts.Add(offset);
                var vx = xf is null ? v.Transform : xf * v.Transform;
                foreach (var p in v.Mesh.Vertices)
                {
                    var q = vx.Apply(p);
                    w.WriteStartElement("vertex");
                    w.WriteStartElement("coordinates");
                    w.WriteElementString("x", q.X.ToString("R", inv));
                    w.WriteElementString("y", q.Y.ToString("R", inv));
                    w.WriteElementString("z", q.Z.ToString("R", inv));
                    w.WriteEndElement();
                    w.WriteEndElement();
                }

                offset += v.Mesh.Vertices.Count;
            }

            w.WriteEndElement(); // vertices

            for (int vi = 0; vi < vols.Count; vi++)
            {
                var v = vols[vi];
                int start = starts[vi];
                // A mirroring transform reverses triangle orientation, so v2 and v3 are swapped to
                // keep the facing the source mesh had.
                bool flip = (xf is null ? v.Transform : xf * v.Transform).Mirrors;
                w.WriteStartElement("volume");
                Meta(w, "name", v.Name);
                if (v.Kind != VolumeKind.ModelPart)
                {
                    Meta(w, "slic3r.volume_type", v.Kind switch
                    {
                        VolumeKind.NegativeVolume => "NegativeVolume",
                        VolumeKind.Modifier => "ParameterModifier",
                        VolumeKind.SupportEnforcer => "SupportEnforcer",
                        VolumeKind.SupportBlocker => "SupportBlocker",
                        _ => "ModelPart",
                    });
                    if (v.Kind == VolumeKind.Modifier) // PrusaSlicer's own modifier flag
                    {
                        Meta(w, "slic3r.modifier", "1");
                    }
                }

                // The volume gets its own extruder entry only when it differs from the object's.
                if (v.Extruder != obj.Extruder)
                {
                    Meta(w, "slic3r.extruder", (v.Extruder + 1).ToString(inv));
                }

                foreach (var (a, b, c) in v.Mesh.Triangles)
                {
                    w.WriteStartElement("triangle");
                    w.WriteElementString("v1", (a + start).ToString(inv));
                    w.WriteElementString("v2", ((flip ? c : b) + start).ToString(inv));
                    w.WriteElementString("v3", ((flip ? b : c) + start).ToString(inv));
                    w.WriteEndElement();
                }

                w.WriteEndElement(); // volume
            }

            w.WriteEndElement(); // mesh
            w.WriteEndElement(); // object
            // Baked objects get an identity instance: zero translation and rotation, unit scale.
            instances.Add((nextId, inst ?? new Decomposed(Vec3.Zero, Vec3.Zero, new Vec3(1, 1, 1))));
            nextId++;
        }

        // Constellation with one instance per exported object.
        w.WriteStartElement("constellation");
        // The constellation takes the next free id, one past the last object id, so it never
        // clashes with an object.
        w.WriteAttributeString("id", nextId.ToString(inv));
        foreach (var (objId, t) in instances)
        {
            w.WriteStartElement("instance");
            w.WriteAttributeString("objectid", objId.ToString(inv));
            w.WriteElementString("deltax", t.T.X.ToString("R", inv));
            w.WriteElementString("deltay", t.T.Y.ToString("R", inv));
            w.WriteElementString("deltaz", t.T.Z.ToString("R", inv));
            w.WriteElementString("rx", t.RDeg.X.ToString("R", inv));
            w.WriteElementString("ry", t.RDeg.Y.ToString("R", inv));
            w.WriteElementString("rz", t.RDeg.Z.ToString("R", inv));
            // Scale is written as magnitude plus a mirror flag per negative axis; Decompose only
            // ever makes S.X negative.
            w.WriteElementString("scalex", Math.Abs(t.S.X).ToString("R", inv));
            w.WriteElementString("scaley", Math.Abs(t.S.Y).ToString("R", inv));
            w.WriteElementString("scalez", Math.Abs(t.S.Z).ToString("R", inv));
            if (t.S.X < 0)
            {
                w.WriteElementString("mirrorx", "-1");
            }

            if (t.S.Y < 0)
            {
                w.WriteElementString("mirrory", "-1");
            }

            if (t.S.Z < 0)
            {
                w.WriteElementString("mirrorz", "-1");
            }

            w.WriteEndElement();
        }

        w.WriteEndElement();
        w.WriteEndElement(); // amf
        w.WriteEndDocument();
    }

    private static void Meta(XmlWriter w, string type, string value)
    {
        w.WriteStartElement("metadata");
        w.WriteAttributeString("type", type);
        w.WriteString(value);
        w.WriteEndElement();
    }

    /// <summary>
    /// Recovers the object transform as an exact AMF instance (translate + Euler XYZ + scale).
    /// Succeeds when the reconstruction matches the original within 1e-9; transforms that
    /// AMF cannot express (e.g. shear) fall back to baking.
    /// </summary>
    private static Decomposed? Decompose(Transform3 m)
    {
        // M is read with stride 4: indices 0–2, 4–6 and 8–10 form the scaled rotation columns, and
        // 3, 7, 11 the translation.
        var M = m.M;
        var cx = new Vec3(M[0], M[4], M[8]);
        var cy = new Vec3(M[1], M[5], M[9]);
        var cz = new Vec3(M[2], M[6], M[10]);
        // Column lengths give the per-axis scale; a zero-length column collapses an axis, which no
        // instance can express, so the object is baked.
        double sx = cx.Length, sy = cy.Length, sz = cz.Length;
        if (sx == 0 || sy == 0 || sz == 0)
        {
            return null;
        }

        // Column lengths are never negative, so the reflection has to go into one scale, and X is
        // the one chosen.
        if (m.Mirrors)
        {
            sx = -sx; // odd number of reflections: two negative scales express the same columns
        }

        var nx = cx / sx;
        var ny = cy / sy;
        var nz = cz / sz;

        // General Euler X·Y·Z extraction: R = Rx(rx)·Ry(ry)·Rz(rz).
        double ry = Math.Asin(Math.Clamp(-nx.Z, -1, 1));
        double rx, rz;
        // Away from ry = ±90° both other angles come from the remaining entries; the margin keeps
        // atan2 off near-zero pairs.
        if (Math.Abs(nx.Z) < 1 - 1e-12)
        {
            rx = Math.Atan2(ny.Z, nz.Z);
            rz = Math.Atan2(nx.Y, nx.X);
        }
        else
        {
            rz = 0; // gimbal lock: fold the whole twist into rx
            rx = Math.Atan2(-nz.Y, ny.Y);
        }

        var rDeg = new Vec3(rx * (180 / Math.PI), ry * (180 / Math.PI), rz * (180 / Math.PI));

        // Verify: AMF's TRS composes exactly T * R * S with S applied to the object's own vertices.
        var d = new Decomposed(new Vec3(M[3], M[7], M[11]), rDeg, new Vec3(sx, sy, sz));
        var rebuilt = Transform3.Translation(d.T) * TransformUtil.RotationXYZDeg(d.RDeg.X, d.RDeg.Y, d.RDeg.Z) * Transform3.Scale(d.S);
        // Tolerance grows with the largest scale magnitude, with a floor of 1: a scale of 2 allows
        // 2e-9 on rotation entries.
        double scale = Math.Max(1, Math.Max(Math.Abs(sx), Math.Max(sy, sz)));
        for (int i = 0; i < 12; i++)
        {
            // Translation entries (i % 4 == 3) are also scaled by their own size, so with scale 2
            // a translation of 100 is allowed 2e-7.
            double tol = 1e-9 * scale * (i % 4 == 3 ? Math.Max(1, Math.Abs(M[i])) : 1);
            if (Math.Abs(rebuilt.M[i] - M[i]) > tol)
            {
                return null; // not representable as an AMF instance -- bake instead
            }
        }

        return d;
    }

    /// <summary>
    /// T is the translation, RDeg the Euler angles in degrees, and S the per-axis scale whose X may
    /// be negative for a mirror.
    /// </summary>
    private readonly record struct Decomposed(Vec3 T, Vec3 RDeg, Vec3 S);
}
