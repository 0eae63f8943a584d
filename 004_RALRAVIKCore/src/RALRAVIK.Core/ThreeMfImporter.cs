/*
 * Reads a 3MF zip package into model objects and, for a disk file, into a project with one scene
 * per plate. The root model part is located through the package relationships or by entry name,
 * and model parts are parsed on first reference and cached by path. Three slicer metadata entries
 * are read into one per-object-id metadata table and a plate list before any object is built. Each
 * root build item is then expanded recursively through its components into volumes on a new model
 * object, reusing volumes that were cut once per object definition. Finally, plates are filled by
 * matching each plate's object-id and instance pairs against the built objects.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// 3MF reader that keeps the slicer-specific content of the package:
///
/// * modifier / negative / support volumes become <see cref="ModelVolume"/>s of their kind;
/// * per-triangle paint (Prusa <c>custom_*</c> / <c>mmu_segmentation</c>, Bambu/Orca
///   <c>paint_*</c>) is kept per volume as one code per triangle;
/// * PrusaSlicer and BambuStudio / OrcaSlicer object and part settings become overrides;
/// * per-object layer-height ranges become <see cref="ModelObject.LayerRangeOverrides"/>;
/// * Prusa volume splits (Slic3r_PE_model.config) cut an object's triangles into volumes;
/// * BambuStudio plates (model_settings.config) assign objects to plates.
/// </summary>
public sealed class ThreeMfImporter : MeshImporterBase
{
    /// <summary>Paint channel names.</summary>
    public const string PaintSupport = "support", PaintSeam = "seam", PaintMmu = "mmu";

    public override string FormatName => "3MF";
    public override IReadOnlyList<string> Extensions { get; } = [".3mf"];

    /// <summary>
    /// The plate list that ImportCore produces is discarded here; only ImportProject turns it into
    /// scenes.
    /// </summary>
    public override ImportResult Import(Stream stream, string name)
        => ImportCore(stream, name, out _);

    /// <summary>
    /// Import a disk file as a <see cref="Project"/>: one <see cref="Scene"/> per plate.
    /// <paramref name="result"/> carries the warnings and the flat object list.
    /// </summary>
    public Project ImportProject(string path, out ImportResult result, bool centerPlates = true)
    {
        // The stream stays open until this method returns, and ImportCore finishes all archive
        // reading before then.
        using var fs = File.OpenRead(path);
        result = ImportCore(fs, Path.GetFileNameWithoutExtension(path), out var plates);
        // Tag provenance.
        foreach (var o in result.Objects)
            o.SourcePath = path;
        var proj = new Project { Name = Path.GetFileNameWithoutExtension(path) };
        proj.Plates.Clear();
        foreach (var (pname, objs) in plates)
        {
            var s = new Scene { Name = pname };
            s.Objects.AddRange(objs);
            // Centering runs only when there are two or more plates, so a single-plate file keeps
            // its coordinates. For example, combined bounds of X 200..260 and Y 10..50 give a
            // center of (230, 30) and a translation of (-230, -30, 0).
            if (centerPlates && objs.Count > 0 && plates.Count > 1)
            {
                // Center the plate's footprint on the bed; the vertical position is kept.
                var b = BBox3.Empty;
                foreach (var o in objs)
                {
                    var ob = MeshMath.Bounds(o);
                    // Objects with empty bounds add nothing to the plate box; if every object is
                    // empty, the box stays empty and no translation is applied.
                    if (ob.IsEmpty) continue;
                    b = b.Include(ob.Min); b = b.Include(ob.Max);
                }
                if (!b.IsEmpty)
                {
                    var t = Transform3.Translation(new Vec3(-b.Center.X, -b.Center.Y, 0));
                    // The same translation is left-multiplied onto every object of the plate, so
                    // their relative layout is kept.
                    foreach (var o in objs) o.Transform = t * o.Transform;
                }
            }
            proj.Plates.Add(s);
        }
        if (proj.Plates.Count == 0)
            proj.Plates.Add(new Scene());
        return proj;
    }

    #region Model

    // A <model> part can be referenced by build items and components, so model parts
    // are parsed on demand and placement objects are built from the root build's items.

    private sealed class ObjDef
    {
        /// <summary>
        /// Type is the lowercased object type attribute, defaulting to "model"; Expand skips
        /// "support" and "other".
        /// </summary>
        public string Id = "", Name = "", Type = "model";
        public TriangleMesh? Raw;                 // null for mesh-less objects
        /// <summary>
        /// Each component carries the referenced object id, the optional path attribute naming
        /// another model part, and the component transform.
        /// </summary>
        public List<(string ObjectId, string? Path, Transform3 T)> Components = [];
        public Dictionary<string, List<byte>>? Paint;   // per-triangle codes, by channel
        /// <summary>
        /// Volumes is filled on the first Volumes() call, after which Raw and Paint are set to
        /// null.
        /// </summary>
        public List<VolumeData>? Volumes;         // materialized per volume
    }
    /// <summary>
    /// Settings holds the Prusa volume metadata and is mapped with the "prusa" scheme. Paint maps a
    /// channel to one code per triangle of Mesh.
    /// </summary>
    private sealed record VolumeData(
        TriangleMesh Mesh, VolumeKind Kind, string Name, int Extruder,
        Dictionary<string, string> Settings, Dictionary<string, byte[]> Paint);

    /// <summary>
    /// Items are collected only from inside the build element; Objects is keyed by the object id
    /// attribute, so a repeated id keeps the last definition.
    /// </summary>
    private sealed class Part
    {
        public string Path = "";
        public string Unit = "millimeter";
        public Dictionary<string, ObjDef> Objects = new(StringComparer.Ordinal);
        public List<(string ObjectId, string? Path, Transform3 T, bool Printable, string? Name)> Items = [];
    }

    // Slicer-proprietary per-object / per-volume metadata.
    private sealed class ObjMeta
    {
        public Dictionary<string, string> Meta = new(StringComparer.Ordinal);           // object keys
        public List<PrusaVolume> PrusaVolumes = [];                                     // Slic3r_PE_model.config volumes
        /// <summary>
        /// Keyed by the part id from model_settings.config, which Expand matches against a
        /// component's object id; the kind comes from the part subtype.
        /// </summary>
        public Dictionary<string, (VolumeKind Kind, Dictionary<string, string> Meta)> Parts = new(StringComparer.Ordinal);
        public List<(double Z0, double Z1, Dictionary<string, string> Keys)> Ranges = [];  // layer-height ranges
    }
    private sealed class PrusaVolume
    {
        /// <summary>
        /// First and Last are an inclusive triangle index range into the object's raw mesh; volumes
        /// with a negative First or Last below First are dropped when closed.
        /// </summary>
        public int First, Last;
        public VolumeKind Kind;
        public int Extruder;
        public string Name = "";
        public Dictionary<string, string> Meta = new(StringComparer.Ordinal);
    }
    private sealed class PlateInfo
    {
        /// <summary>
        /// Id starts as the plate's position in the file (1-based) and is replaced by plater_id
        /// metadata when that parses as an integer.
        /// </summary>
        public int Id;
        public string Name = "";
        public List<(string ObjectId, int InstanceId)> Instances = [];
    }

    /// <summary>
    /// Order matters: the root part and scale come first, then all metadata, then build items, then
    /// plates, because Expand and the plate matching read what the earlier steps filled.
    /// </summary>
    private ImportResult ImportCore(Stream stream, string name, out List<(string Name, List<ModelObject> Objects)> plates)
    {
        var res = new ImportResult { Format = "3MF" };
        // Non-seekable streams are copied to a MemoryStream first, since the archive
        // reader needs to seek.
        if (!stream.CanSeek)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            stream = ms;
        }
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        // A package without a root model part is fatal and throws; every later problem becomes a
        // warning where possible.
        var rootPath = FindRootModel(zip) ?? throw new InvalidDataException("3MF: no 3D model part found in the package");
        var parts = new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
        // Paths are normalized and cached case-insensitively, so a part referenced from several
        // items or components is parsed only once; a path that has no entry throws.
        Part Get(string path)
        {
            path = Norm(path);
            if (parts.TryGetValue(path, out var cached)) return cached;
            var entry = FindEntry(zip, path) ?? throw new InvalidDataException($"3MF: model part '{path}' is missing");
            using var s = entry.Open();
            var p = ParseModel(s, path, res);
            parts[path] = p;
            return p;
        }
        var root = Get(rootPath);
        // The scale comes from the root part's unit alone and is applied to the meshes and
        // translations of every part. For example, unit "inch" gives 25.4.
        var scale = Options.ApplyUnits ? UnitScale(root.Unit, res) : 1.0;

        var meta = new Dictionary<string, ObjMeta>(StringComparer.Ordinal);
        var plateInfos = new List<PlateInfo>();
        // All three readers merge into the same ObjMeta per object id, creating entries as needed;
        // a key present in more than one file keeps the value read last.
        ReadPrusaConfig(zip, res, meta);
        ReadPrusaLayers(zip, res, meta);
        ReadBambuConfig(zip, res, meta, plateInfos);

        int skippedKinds = 0;
        // Unmapped setting keys from all volumes, items and ranges are collected, deduplicated and
        // sorted for one summary warning.
        var unmapped = new SortedSet<string>(StringComparer.Ordinal);

        // ---- materialize the volumes of an object (once, shared by all its placements)
        List<VolumeData> Volumes(ObjDef d, bool isRoot)
        {
            // A cached result is returned as-is, so scaling, counting and splitting happen once
            // per object definition however many items or components place it.
            if (d.Volumes != null) return d.Volumes;
            var raw = d.Raw!;
            if (scale != 1.0)
                for (int i = 0; i < raw.Vertices.Count; i++) raw.Vertices[i] *= scale;
            // SourceTriangles counts each object definition once, not once per placement.
            res.SourceTriangles += raw.Triangles.Count;
            var ctx = $"object {d.Id}" + (d.Name.Length > 0 ? $" '{d.Name}'" : "");
            d.Volumes = [];

            // volume boundaries: root-part objects may carry a Prusa volume split;
            // otherwise the whole object is one model part
            var splits = isRoot && meta.TryGetValue(d.Id, out var m) ? m.PrusaVolumes : null;
            if (splits == null || splits.Count == 0)
                splits = [new PrusaVolume { First = 0, Last = raw.Triangles.Count - 1, Kind = VolumeKind.ModelPart, Name = d.Name, Extruder = -1 }];

            foreach (var s in splits)
            {
                // Every volume copies the full vertex list and keeps only its triangle slice.
                // Bounds are clamped, so First -5 and Last 99 over 50 triangles give lo 0 and hi
                // 49.
                var vm = new TriangleMesh();
                vm.Vertices.AddRange(raw.Vertices);
                int lo = Math.Max(0, s.First), hi = Math.Min(s.Last, raw.Triangles.Count - 1);
                for (int t = lo; t <= hi; t++) vm.Triangles.Add(raw.Triangles[t]);
                var mesh = Finish(vm, res, ctx, out var kept);
                var paint = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                if (d.Paint != null)
                    foreach (var (ch, codes) in d.Paint)
                    {
                        // Codes are remapped to the finished triangles. With lo 10 and kept [0,
                        // 2], the codes are codes[10] and codes[12]. Indices past the code list
                        // read as 0, and a channel is stored only if some code is non-zero.
                        var volumeCodes = new byte[kept.Length]; var any = false;
                        for (int i = 0; i < kept.Length; i++)
                        {
                            int src = lo + kept[i];
                            volumeCodes[i] = src < codes.Count ? codes[src] : (byte)0;
                            any |= volumeCodes[i] != 0;
                        }
                        if (any) paint[ch] = volumeCodes;
                    }
                d.Volumes.Add(new VolumeData(mesh, s.Kind, s.Name, s.Extruder, s.Meta, paint));
            }
            // From here on only the cached volumes exist, which is why Expand tests Raw or Volumes
            // to decide whether an object has geometry.
            d.Raw = null; d.Paint = null;   // only volumes are needed from now on
            return d.Volumes;
        }

        // ---- walk components / build items into placement objects
        Transform3 ScaleT(Transform3 t)
        {
            // Only the translation entries M[3], M[7] and M[11] are scaled, since vertices are
            // already scaled. With inch units, a translation of 10, 20, 30 becomes 254, 508, 762.
            // The clone leaves the source transform unchanged.
            if (scale == 1.0) return t;
            var m = t.Clone();
            m.M[3] *= scale; m.M[7] *= scale; m.M[11] *= scale;
            return m;
        }

        // Recursively adds the volumes of object id and of its components to target. acc is the
        // product of the component transforms below the build item, kind is the inherited volume
        // kind, and the part arguments carry the name, extruder and settings from the root part's
        // model_settings.config entry.
        void Expand(Part part, string id, Transform3 acc, ModelObject target, int depth,
            VolumeKind kind, string? partName, int partExtruder, Dictionary<string, string>? partSettings)
        {
            // The depth limit stops endless recursion when components refer back to an ancestor.
            if (depth > 32) { res.Warnings.Add("3MF: component nesting deeper than 32 (cycle?) - truncated"); return; }
            if (!part.Objects.TryGetValue(id, out var d)) { res.Warnings.Add($"3MF: object id {id} not found in {part.Path}"); return; }
            // Any other type, including "model", proceeds.
            if (d.Type is "support" or "other")
            { res.Warnings.Add($"3MF: object {id} of type '{d.Type}' skipped"); return; }
            if (d.Raw != null || d.Volumes != null)
            {
                // Prusa volume splits apply only to objects of the root part, because metadata ids
                // refer to root-part objects.
                foreach (var v in Volumes(d, part == root))
                {
                    // A volume's own non-ModelPart kind beats the kind inherited from the
                    // component entry.
                    var vkind = v.Kind != VolumeKind.ModelPart ? v.Kind : kind;
                    if (vkind != VolumeKind.ModelPart && !Options.IncludeNonModelVolumes)
                    { skippedKinds++; continue; }
                    if (v.Mesh.Triangles.Count == 0) continue;          // nothing printable survived
                    // Names fall back from the component part name, to the volume name, to the
                    // object name, and finally to the target object's name.
                    var nm = !string.IsNullOrEmpty(partName) ? partName
                        : v.Name.Length > 0 ? v.Name
                        : d.Name.Length > 0 ? d.Name : target.Name;
                    // Extruder precedence is the volume's own value, then the component part's
                    // value, then the target object's extruder; -1 means unset at each level.
                    var mv = new ModelVolume
                    {
                        Name = nm, Mesh = v.Mesh, Transform = acc, Kind = vkind,
                        Extruder = v.Extruder >= 0 ? v.Extruder
                            : (partExtruder >= 0 ? partExtruder : target.Extruder),
                    };
                    foreach (var (ch, bits) in v.Paint)
                        mv.Paint[ch] = bits;
                    // Volume settings are mapped with the "prusa" scheme first, then component
                    // part settings with the "orca" scheme; every key the map returns is recorded
                    // as unmapped.
                    foreach (var key in SlicerSettingsMap.Apply(v.Settings, "prusa", mv.Overrides))
                        unmapped.Add(key);
                    if (partSettings != null)
                        foreach (var key in SlicerSettingsMap.Apply(partSettings, "orca", mv.Overrides))
                            unmapped.Add(key);
                    target.Volumes.Add(mv);
                }
            }
            foreach (var c in d.Components)
            {
                // A component with a path refers to an object in another model part, which is
                // loaded through the cache.
                var childPart = string.IsNullOrEmpty(c.Path) ? part : Get(c.Path!);
                // volume kind / name / extruder of a component come from the root
                // part's model_settings.config entry
                var ckind = kind; string? cname = null; int cext = partExtruder;
                Dictionary<string, string>? csettings = null;
                // Component metadata is looked up only for root-part parents, by parent object id
                // and then component object id.
                if (part == root && meta.TryGetValue(d.Id, out var m) && m.Parts.TryGetValue(c.ObjectId, out var pm))
                {
                    ckind = pm.Kind; cname = pm.Meta.GetValueOrDefault("name");
                    // When the entry exists but has no positive extruder, cext becomes -1 instead
                    // of keeping the inherited value.
                    cext = ExtruderOf(pm.Meta, -1);
                    csettings = pm.Meta;
                }
                // The component transform is scaled and right-multiplied onto the accumulated
                // transform, and depth grows by one.
                Expand(childPart, c.ObjectId, acc * ScaleT(c.T), target, depth + 1, ckind, cname, cext, csettings);
            }
        }

        // A copy is taken so fallback items can be appended without changing the root part's list.
        var items = root.Items.ToList();
        if (items.Count == 0)
        {
            res.Warnings.Add("3MF: no build items - importing every top-level object");
            // objects used as components of another object are not top-level
            var lent = new HashSet<string>(root.Objects.Values.SelectMany(o => o.Components
                        .Where(c => string.IsNullOrEmpty(c.Path)).Select(c => c.ObjectId)), StringComparer.Ordinal);
            foreach (var d in root.Objects.Values)
                if (!lent.Contains(d.Id))
                    items.Add((d.Id, null, Transform3.Identity, true, null));
        }

        // built pairs each object id with a 0-based instance number, counting only items that
        // produced an object. An object placed three times gets instances 0, 1 and 2, which plates
        // match against.
        var built = new List<(string ObjectId, int Instance, ModelObject Obj)>();
        var seq = new Dictionary<string, int>(StringComparer.Ordinal);

        int ordinal = 0;
        foreach (var item in items)
        {
            ordinal++;
            var part = string.IsNullOrEmpty(item.Path) ? root : Get(item.Path!);
            part.Objects.TryGetValue(item.ObjectId, out var d);
            // Slicer metadata is keyed by root-part ids, so items that point into other parts get
            // none.
            var om = part == root ? meta.GetValueOrDefault(item.ObjectId) : null;
            var metaName = om?.Meta.GetValueOrDefault("name");

            // per-item ConfigSet with the object-level settings
            var mo2 = new ModelObject
            {
                Name = !string.IsNullOrEmpty(item.Name) ? item.Name
                    : !string.IsNullOrEmpty(metaName) ? metaName
                    : d != null && d.Name.Length > 0 ? d.Name
                    : items.Count != 1 ? $"{name}_{ordinal}" : name,
                Transform = ScaleT(item.T),
                Printable = item.Printable,
                Extruder = om != null ? ExtruderOf(om.Meta, 0) : 0,
            };
            if (om != null)
            {
                foreach (var k in SlicerSettingsMap.Apply(om.Meta, "orca", mo2.Overrides)) unmapped.Add(k);
                foreach (var r in om.Ranges)
                {
                    // The ConfigSet name joins the object name and the Z range in invariant
                    // culture, for example "Cube 0.2-1.5".
                    var cs = new ConfigSet($"{mo2.Name} {r.Z0.ToString(CultureInfo.InvariantCulture)}-{r.Z1.ToString(CultureInfo.InvariantCulture)}", null);
                    foreach (var k in SlicerSettingsMap.Apply(r.Keys, "prusa", cs)) unmapped.Add(k);
                    if (r.Keys.TryGetValue("extruder", out var rex) && int.TryParse(rex, out int re) && re > 0)
                        cs.Values["extruder"] = rex;   // extruder 0 is the Prusa default; some files store literal 0
                    // Range bounds are scaled like the mesh, so 1..2 in inches becomes 25.4..50.8.
                    mo2.LayerRangeOverrides.Add((r.Z0 * scale, r.Z1 * scale, cs));
                }
            }
            // Expansion starts from identity because the item transform sits on the object itself,
            // and volume transforms are relative to it.
            Expand(part, item.ObjectId, Transform3.Identity, mo2, 0, VolumeKind.ModelPart, null, -1, null);
            // An item whose volumes are all modifiers, negatives or supports, or that has none at
            // all, is dropped and does not advance the instance count.
            if (!mo2.Volumes.Any(v => v.Kind == VolumeKind.ModelPart))
            { res.Warnings.Add($"3MF: build item {ordinal} (object {item.ObjectId}) has no model geometry"); continue; }
            res.Objects.Add(mo2);
            int n = seq.GetValueOrDefault(item.ObjectId);
            seq[item.ObjectId] = n + 1;
            built.Add((item.ObjectId, n, mo2));
        }

        if (skippedKinds > 0)
            res.Warnings.Add($"3MF: {skippedKinds} modifier / negative / support volumes skipped (ImportOptions.IncludeNonModelVolumes = false)");
        if (unmapped.Count > 0)
            res.Warnings.Add($"3MF: {unmapped.Count} object settings have no RALRAVIK equivalent and were ignored: {string.Join(", ", unmapped.Take(20))}{(unmapped.Count > 20 ? ", ..." : "")}");

        if (res.Objects.Count == 0)
            throw new InvalidDataException("3MF: the package contains no printable geometry");

        // ---- plates from model_settings.config. Every plate is emitted, even one whose
        // instances didn't survive as objects. Objects no plate claimed go to the first
        // plate.
        plates = [];
        var assigned = new HashSet<ModelObject>();
        // Plates are visited by Id, so plater_id metadata decides both order and which plate
        // receives unclaimed objects.
        foreach (var pi in plateInfos.OrderBy(p => p.Id))
        {
            var objs = new List<ModelObject>();
            foreach (var (oid, inst) in pi.Instances)
            {
                // A missing match yields the default tuple, whose Obj is null. assigned.Add keeps
                // an object on the first plate that claims it.
                var mo3 = built.FirstOrDefault(x => x.ObjectId == oid && x.Instance == inst).Obj;
                if (mo3 != null && assigned.Add(mo3)) objs.Add(mo3);
            }
            plates.Add((pi.Name.Length > 0 ? pi.Name : $"Plate {pi.Id}", objs));
        }
        var unassigned = res.Objects.Where(o => !assigned.Contains(o)).ToList();
        // With no plate info, every object goes to one "Plate 1"; otherwise unclaimed objects join
        // the lowest-Id plate.
        if (plates.Count == 0) plates.Add(("Plate 1", unassigned));
        else if (unassigned.Count > 0) plates[0].Objects.AddRange(unassigned);

        return res;
    }

    /// <summary>
    /// Converts a 1-based extruder key to 0-based: "2" gives 1, while "0", a negative value, a
    /// non-number or no key at all returns inherited.
    /// </summary>
    private static int ExtruderOf(Dictionary<string, string> meta, int inherited)
    {
        if (!meta.TryGetValue("extruder", out var s) || !int.TryParse(s.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int e) || e <= 0) return inherited;
        return e - 1;   // 1-based in the file, 0-based in-model
    }

    /// <summary>
    /// An explicit volume_type wins; an absent or unknown value falls back to the modifier flag, so
    /// only modifier "1" gives ParameterModifier.
    /// </summary>
    private static VolumeKind KindFromPrusa(string? volumeType, bool modifierFlag) => volumeType switch
    {
        "ParameterModifier" => VolumeKind.ParameterModifier,
        "NegativeVolume" => VolumeKind.NegativeVolume,
        "SupportEnforcer" => VolumeKind.SupportEnforcer,
        "SupportBlocker" => VolumeKind.SupportBlocker,
        "ModelPart" => VolumeKind.ModelPart,
        _ => modifierFlag ? VolumeKind.ParameterModifier : VolumeKind.ModelPart,    // legacy "modifier" attribute
    };
    /// <summary>Bambu / Orca part subtype to volume kind.</summary>
    private static VolumeKind KindFromBambu(string? subtype) => subtype switch
    {
        "modifier_part" => VolumeKind.ParameterModifier,
        "negative_part" => VolumeKind.NegativeVolume,
        "support_enforcer" => VolumeKind.SupportEnforcer,
        "support_blocker" => VolumeKind.SupportBlocker,
        _ => VolumeKind.ModelPart,
    };

    #endregion

    #region Prusa / Bambu configs

    /// <summary>
    /// Shared reader for the metadata entries: DTDs are ignored and comments skipped, but unlike
    /// ParseModel, whitespace nodes are kept.
    /// </summary>
    private static XmlReader Xml(Stream s) => XmlReader.Create(s, new XmlReaderSettings
    { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true });

    // ---- Slic3r_PE_model.config ------------------------------------------------------

    private static void ReadPrusaConfig(ZipArchive zip, ImportResult res, Dictionary<string, ObjMeta> meta)
    {
        // Without the entry nothing changes, and volumes fall back to one whole-object part.
        var entry = FindEntry(zip, "/Metadata/Slic3r_PE_model.config");
        if (entry == null) return;
        try
        {
            using var s = entry.Open();
            using var r = Xml(s);
            // obj and vol track the object and volume elements currently open; metadata outside an
            // object is ignored.
            ObjMeta? obj = null;
            PrusaVolume? vol = null;
            void CloseVolume()
            {
                // Kind, name and extruder are derived only once all of the volume's metadata has
                // been read.
                if (vol == null || obj == null) return;
                vol.Kind = KindFromPrusa(vol.Meta.GetValueOrDefault("volume_type"),
                    vol.Meta.GetValueOrDefault("modifier") == "1");
                vol.Name = vol.Meta.GetValueOrDefault("name") ?? "";
                vol.Extruder = ExtruderOf(vol.Meta, -1);
                // A missing firstid or lastid parses as -1, so such a volume is dropped here.
                if (vol.First >= 0 && vol.Last >= vol.First) obj.PrusaVolumes.Add(vol);
                vol = null;
            }
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    if (r.LocalName == "object")
                    {
                        var id = r.GetAttribute("id") ?? "";
                        // merge with any entry already present for this id
                        obj = meta.TryGetValue(id, out var existing) ? existing : (meta[id] = new());
                    }
                    else if (r.LocalName == "volume" && obj != null)
                    {
                        // Triangle bounds come from attributes; the volume stays open to collect
                        // metadata until its end element.
                        vol = new PrusaVolume { First = I(r.GetAttribute("firstid")), Last = I(r.GetAttribute("lastid")) };
                        // A self-closing volume produces no end element, so it is closed
                        // immediately.
                        if (r.IsEmptyElement) CloseVolume();
                    }
                    else if (r.LocalName == "metadata" && obj != null)
                    {
                        var key = r.GetAttribute("key"); var val = r.GetAttribute("value") ?? "";
                        // continue skips only this element; the while condition still advances the
                        // reader.
                        if (key == null) continue;
                        var type = r.GetAttribute("type");
                        // Volume-typed keys go to the open volume and object-typed keys to the
                        // object; any other type is dropped.
                        if (type == "volume" && vol != null) vol.Meta[key] = val;
                        else if (type == "object") obj.Meta[key] = val;
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement)
                {
                    if (r.LocalName == "volume") CloseVolume();
                    else if (r.LocalName == "object") obj = null;
                }
            }
        }
        catch (XmlException ex) { res.Warnings.Add($"3MF: unreadable Slic3r_PE_model.config ({ex.Message}) - volumes not split"); }
    }

    // ---- Prusa_Slicer_layers_config.xml (per-object layer-height ranges) --------------

    private static void ReadPrusaLayers(ZipArchive zip, ImportResult res, Dictionary<string, ObjMeta> meta)
    {
        var entry = FindEntry(zip, "/Metadata/Prusa_Slicer_layers_config.xml");
        if (entry == null) return;
        try
        {
            using var s = entry.Open();
            using var r = Xml(s);
            // The reader is positioned before its first node; ReadRanges advances it at the end of
            // each pass.
            ReadRanges(r, meta, "objects");
        }
        catch (XmlException ex) { res.Warnings.Add($"3MF: unreadable layer ranges ({ex.Message})"); }
    }

    private static void ReadRanges(XmlReader r, Dictionary<string, ObjMeta> meta, string objectElement)
    {
        ObjMeta? obj = null;
        (double Z0, double Z1, Dictionary<string, string> Keys)? range = null;
        while (!r.EOF)
        {
            if (r.NodeType == XmlNodeType.Element)
            {
                if (r.LocalName == "object")
                {
                    var id = r.GetAttribute("id") ?? "";
                    obj = meta.TryGetValue(id, out var existing) ? existing : (meta[id] = new());
                }
                else if (r.LocalName == "range" && obj != null)
                    range = (D(r.GetAttribute("min_z")), D(r.GetAttribute("max_z")), new(StringComparer.Ordinal));
                else if (r.LocalName == "option" && range.HasValue)
                {
                    var key = r.GetAttribute("opt_key"); var val = r.ReadElementContentAsString();
                    if (key != null) range.Value.Keys[key] = val;
                    continue;
                }
            }
            else if (r.NodeType == XmlNodeType.EndElement)
            {
                if (r.LocalName == "range" && range.HasValue && obj != null)
                {
                    var (z0, z1, keys) = range.Value;
                    // Only finite ranges with a positive height are kept, so min_z 0.5 with max_z
                    // 0.5 is dropped.
                    if (double.IsFinite(z0) && double.IsFinite(z1) && z1 > z0) obj.Ranges.Add((z0, z1, keys));
                    range = null;
                }
                else if (r.LocalName == "object") obj = null;
            }
            r.Read();
        }
    }

    // ---- Metadata/model_settings.config (BambuStudio 3MF) ------------------------------

    private static void ReadBambuConfig(ZipArchive zip, ImportResult res, Dictionary<string, ObjMeta> meta, List<PlateInfo> plates)
    {
        // Part kinds and settings, object keys, layer ranges and plate contents all come from this
        // one entry, parsed with the same manual-advance loop as ReadRanges.
        var entry = FindEntry(zip, "/Metadata/model_settings.config");
        if (entry == null) return;
        try
        {
            using var s = entry.Open();
            using var r = Xml(s);
            ObjMeta? obj = null;
            string? partId = null, partSubtype = null;
            Dictionary<string, string>? partMeta = null;
            (double, double, Dictionary<string, string>)? range = null;
            PlateInfo? plate = null;
            Dictionary<string, string>? inst = null;
            while (!r.EOF)
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    switch (r.LocalName)
                    {
                        case "object":
                            { var id = r.GetAttribute("id") ?? ""; obj = meta.TryGetValue(id, out var e) ? e : (meta[id] = new()); break; }
                        case "part":
                            if (obj != null)
                            {
                                partId = r.GetAttribute("id"); partSubtype = r.GetAttribute("subtype");
                                partMeta = new(StringComparer.Ordinal);
                                // A self-closing part has no end element, so it is stored at once
                                // under its id, or an empty id when absent.
                                if (r.IsEmptyElement) { obj.Parts[partId ?? ""] = (KindFromBambu(partSubtype), partMeta); partId = null; partMeta = null; }
                            }
                            break;
                        case "plate":
                            // The plate is appended at once with its position as Id, so plates
                            // whose metadata later fails still appear.
                            plate = new PlateInfo { Id = plates.Count + 1 }; plates.Add(plate); break;
                        case "model_instance":
                            // Instance metadata is collected only inside a plate.
                            if (plate != null) inst = new(StringComparer.Ordinal);
                            break;
                        case "range":
                            if (obj != null) range = (D(r.GetAttribute("min_z")), D(r.GetAttribute("max_z")), new(StringComparer.Ordinal));
                            break;
                        case "option":
                            // As in ReadRanges, options outside a range fall through, and reading
                            // the content advances the reader, hence the continue.
                            if (range.HasValue)
                            {
                                var key = r.GetAttribute("opt_key"); var val = r.ReadElementContentAsString();
                                if (key != null) range.Value.Item3[key] = val;
                                continue;
                            }
                            break;
                        case "metadata":
                            {
                                var key = r.GetAttribute("key"); var val = r.GetAttribute("value") ?? "";
                                if (key == null) break;
                                // Metadata goes to the innermost open scope: instance, then plate,
                                // then part, then object.
                                if (inst != null) inst[key] = val;
                                else if (plate != null)
                                {
                                    if (key == "plater_id" && int.TryParse(val, out int pid)) plate.Id = pid;
                                    else if (key == "plater_name") plate.Name = val;
                                }
                                else if (partMeta != null) partMeta[key] = val;
                                else if (obj != null) obj.Meta[key] = val;
                                break;
                            }
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement)
                {
                    switch (r.LocalName)
                    {
                        case "part":
                            if (obj != null && partMeta != null)
                            {
                                obj.Parts[partId ?? ""] = (KindFromBambu(partSubtype), partMeta);
                                partId = null; partMeta = null;
                            }
                            break;
                        case "object": obj = null; break;
                        case "model_instance":
                            if (plate != null && inst != null)
                            {
                                // An instance without object_id is ignored; a missing or
                                // unparsable instance_id counts as 0.
                                if (inst.TryGetValue("object_id", out var oid))
                                    plate.Instances.Add((oid, inst.TryGetValue("instance_id", out var iid) && int.TryParse(iid, out int i) ? i : 0));
                                inst = null;
                            }
                            break;
                        case "plate": plate = null; break;
                        case "range":
                            if (range.HasValue && obj != null)
                            {
                                var (z0, z1, keys) = range.Value;
                                if (double.IsFinite(z0) && double.IsFinite(z1) && z1 > z0) obj.Ranges.Add((z0, z1, keys));
                                range = null;
                            }
                            break;
                    }
                }
                r.Read();
            }
        }
        catch (XmlException ex) { res.Warnings.Add($"3MF: unreadable model_settings.config ({ex.Message}) - part types, settings and plates ignored"); }
    }

    #endregion

    #region Package access

    // Part names as rooted forward-slash paths; FindEntry compares them case-insensitively.
    private static string Norm(string p)
    {
        // For example, "3D\\x.model" becomes "/3D/x.model".
        p = p.Replace('\\', '/');
        return p.StartsWith('/') ? p : "/" + p;
    }
    private static ZipArchiveEntry? FindEntry(ZipArchive zip, string path)
    {
        // Linear scan that strips leading slashes on both sides and compares case-insensitively,
        // so "/3D/a.model" matches an entry named "3d/A.model".
        var want = Norm(path).TrimStart('/');
        foreach (var e in zip.Entries)
            if (string.Equals(e.FullName.Replace('\\', '/').TrimStart('/'), want, StringComparison.OrdinalIgnoreCase))
                return e;
        return null;
    }

    private static string? FindRootModel(ZipArchive zip)
    {
        // OPC rels: <Relationship Type=".../3dmodel" Target="/3D/3dmodel.model"/>
        var rels = FindEntry(zip, "/_rels/.rels");
        if (rels != null)
        {
            using var s = rels.Open();
            using var r = Xml(s);
            while (r.Read())
                if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship")
                {
                    var type = r.GetAttribute("Type") ?? "";
                    var target = r.GetAttribute("Target");
                    // The first relationship whose type ends in "/3dmodel" and whose target exists
                    // in the archive wins.
                    if (target != null && type.EndsWith("/3dmodel", StringComparison.OrdinalIgnoreCase) &&
                        FindEntry(zip, target) != null)
                        return Norm(target);
                }
        }
        // Without a usable relationship, an entry ending in "3dmodel.model" is preferred, then any
        // ".model" entry; null means there is no model part.
        return (zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("3dmodel.model", StringComparison.OrdinalIgnoreCase))
             ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase)))?.FullName is { } f
            ? Norm(f) : null;
    }

    #endregion

    #region Model part (mesh XML)

    /// <summary>
    /// Factors convert the unit to millimetres; the name is trimmed and lowercased, and null or
    /// empty counts as millimetre.
    /// </summary>
    private static double UnitScale(string? unit, ImportResult res) => (unit ?? "millimeter").Trim().ToLowerInvariant() switch
    {
        "micron" => 0.001,
        "millimeter" or "" => 1.0,
        "centimeter" => 10.0,
        "inch" => 25.4,
        "foot" => 304.8,
        "meter" => 1000.0,
        _ => Report(res, unit),
    };
    /// <summary>
    /// An unknown unit adds a warning and scales by 1.
    /// </summary>
    private static double Report(ImportResult res, string? unit)
    {
        res.Warnings.Add($"3MF: unknown unit '{unit}', assuming millimetres");
        return 1.0;
    }

    /// <summary>
    /// Single forward pass: objects, meshes, components and build items are collected first, then
    /// bad triangles and vertices are repaired per object.
    /// </summary>
    private static Part ParseModel(Stream s, string path, ImportResult res)
    {
        var p = new Part { Path = path };
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true, IgnoreWhitespace = true };
        using var r = XmlReader.Create(s, settings);
        ObjDef? cur = null;
        bool inBuild = false;
        // Triangles with invalid vertex indices or coordinates are degenerated and
        // counted, not fatal.
        int skipped = 0;
        while (r.Read())
        {
            if (r.NodeType != XmlNodeType.Element)
            {
                if (r.NodeType == XmlNodeType.EndElement)
                {
                    if (r.LocalName == "object") cur = null;
                    else if (r.LocalName == "build") inBuild = false;
                }
                continue;
            }
            switch (r.LocalName)
            {
                case "model":
                    // Only the unit attribute of the model element is read.
                    p.Unit = r.GetAttribute("unit") ?? "millimeter";
                    break;
                case "object":
                    // A repeated object id replaces the earlier definition in the dictionary.
                    cur = new ObjDef { Id = r.GetAttribute("id") ?? "", Name = r.GetAttribute("name") ?? "",
                        Type = (r.GetAttribute("type") ?? "model").ToLowerInvariant() };
                    p.Objects[cur.Id] = cur;
                    break;
                case "mesh":
                    // Vertices and triangles are recorded only after a mesh element has created
                    // Raw, so objects made only of components keep Raw null.
                    if (cur != null) cur.Raw = new TriangleMesh();
                    break;
                case "vertex":
                    // Unparsable coordinates become NaN and are repaired after the pass.
                    cur?.Raw?.Vertices.Add(new Vec3(D(r.GetAttribute("x")), D(r.GetAttribute("y")), D(r.GetAttribute("z"))));
                    break;
                case "triangle":
                    if (cur?.Raw is { } mesh)
                    {
                        // Missing or unparsable indices become -1 and are degenerated after the
                        // pass.
                        int a = I(r.GetAttribute("v1")), b = I(r.GetAttribute("v2")), c = I(r.GetAttribute("v3"));
                        int ti = mesh.Triangles.Count;
                        mesh.Triangles.Add((a, b, c));
                        // Paint is looked for only when there are attributes beyond the three
                        // vertex indices.
                        if (r.AttributeCount > 3) ReadPaint(r, cur!, ti);
                    }
                    break;
                case "component":
                    if (cur != null)
                        cur.Components.Add((r.GetAttribute("objectid") ?? "", PathAttr(r), ParseTransform(r.GetAttribute("transform"))));
                    break;
                case "build":
                    inBuild = true;
                    break;
                case "item":
                    if (!inBuild) break;
                    var pr = r.GetAttribute("printable");
                    // Only printable "0" or "false" mark an item as not printable; a missing
                    // attribute means printable.
                    p.Items.Add((r.GetAttribute("objectid") ?? "", PathAttr(r), ParseTransform(r.GetAttribute("transform")),
                        pr != "0" && pr != "false", r.GetAttribute("name")));
                    break;
            }
        }
        // degenerate triangles with bad indices or non-finite coordinates
        foreach (var d in p.Objects.Values)
        {
            // Bad triangles are replaced by (0,0,0) rather than removed, so triangle indices still
            // line up with paint codes and Prusa volume ranges.
            if (d.Raw == null) continue;
            int vc = d.Raw.Vertices.Count;
            var bad = d.Raw.Vertices.Any(v => !MeshMath.IsFinite(v));
            for (int t = 0; t < d.Raw.Triangles.Count; t++)
            {
                var (a, b, c) = d.Raw.Triangles[t];
                // Finiteness is checked per triangle only when some vertex is bad, so the common
                // case costs one scan of the vertices.
                if (a < 0 || b < 0 || c < 0 || a >= vc || b >= vc || c >= vc ||
                    (bad && (!MeshMath.IsFinite(d.Raw.Vertices[a]) || !MeshMath.IsFinite(d.Raw.Vertices[b]) || !MeshMath.IsFinite(d.Raw.Vertices[c]))))
                { d.Raw.Triangles[t] = (0, 0, 0); skipped++; }
            }
            if (bad)
                for (int i = 0; i < vc; i++)
                    if (!MeshMath.IsFinite(d.Raw.Vertices[i])) d.Raw.Vertices[i] = Vec3.Zero;
            // An object with triangles but no vertices gets one zero vertex, so its degenerate
            // triangles point at a real index.
            if (vc == 0 && d.Raw.Triangles.Count > 0)
                d.Raw.Vertices.Add(Vec3.Zero);               // pad so degenerates can still reference vertex 0
            // pad paint codes to one per triangle
            if (d.Paint != null)
                foreach (var codes in d.Paint.Values)
                    while (codes.Count < d.Raw.Triangles.Count) codes.Add(0);
        }
        if (skipped > 0) res.Warnings.Add($"3MF {path}: {skipped} triangles with invalid vertex indices or coordinates skipped");
        return p;
    }

    /// <summary>Reads the Prusa / Bambu / Orca paint attributes of a triangle element.</summary>
    private static void ReadPaint(XmlReader r, ObjDef cur, int t)
    {
        // Each attribute is checked, so a triangle may carry codes on several channels.
        if (!r.MoveToFirstAttribute()) return;
        do
        {
            string? ch = r.LocalName switch
            {
                "custom_supports" or "paint_supports" => PaintSupport,
                "custom_seam" or "paint_seam" => PaintSeam,
                "mmu_segmentation" or "paint_color" => PaintMmu,
                _ => null,
            };
            // Prusa and Bambu/Orca attribute names share channels; other attributes and empty
            // values are skipped.
            if (ch == null || r.Value.Length == 0) continue;
            var code = PaintCodec.Decode(r.Value);
            // A code of 0 is not stored, so a channel list is created only once a triangle is
            // painted.
            if (code == 0) continue;                 // unpainted faces are implied by absence
            var paint = (cur.Paint ??= new(StringComparer.Ordinal));
            if (!paint.TryGetValue(ch, out var codes)) paint[ch] = codes = [];
            // gaps (paint-less triangles) default to unpainted
            while (codes.Count < t) codes.Add(0);
            if (codes.Count == t) codes.Add(code); else codes[t] = code;
        } while (r.MoveToNextAttribute());
        // The reader is returned to the element so the main loop continues from the right node.
        r.MoveToElement();
    }

    /// <summary>
    /// Matches any attribute whose local name is "path", whatever its prefix, and always leaves the
    /// reader on the element.
    /// </summary>
    private static string? PathAttr(XmlReader r)
    {
        if (r.MoveToFirstAttribute())
        {
            do
            {
                if (r.LocalName == "path") { var v = r.Value; r.MoveToElement(); return v; }
            } while (r.MoveToNextAttribute());
            r.MoveToElement();
        }
        return null;
    }

    #endregion

    #region Primitives

    /// <summary>
    /// NaN marks a missing or unparsable number, which the vertex repair and range checks reject.
    /// </summary>
    private static double D(string? s) => s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
    /// <summary>
    /// -1 marks a missing or unparsable index, which fails the index range checks.
    /// </summary>
    private static int I(string? s) => s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : -1;

    /// <summary>
    /// Fewer or more than 12 numbers, or any unparsable number, gives identity. The 3MF order m00
    /// m01 m02 m10 ... m30 m31 m32 is stored with translation in M[3], M[7] and M[11], so "1 0 0 0
    /// 1 0 0 0 1 10 20 30" gives translation 10, 20, 30.
    /// </summary>
    public static Transform3 ParseTransform(string? s)
    {
        var t = Transform3.Identity;
        if (string.IsNullOrWhiteSpace(s)) return t;
        var p = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 12) return t;
        var v = new double[12];
        for (int i = 0; i < 12; i++)
            if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return t;
        t.M[0] = v[0]; t.M[1] = v[3]; t.M[2] = v[6]; t.M[3] = v[9];
        t.M[4] = v[1]; t.M[5] = v[4]; t.M[6] = v[7]; t.M[7] = v[10];
        t.M[8] = v[2]; t.M[9] = v[5]; t.M[10] = v[8]; t.M[11] = v[11];
        return t;
    }

    /// <summary>
    /// Writes M back in the order ParseTransform reads, using "R" formatting so each number
    /// round-trips.
    /// </summary>
    public static string FormatTransform(Transform3 t)
    {
        var m = t.M;
        var ci = CultureInfo.InvariantCulture;
        var v = new[] { m[0], m[4], m[8], m[1], m[5], m[9], m[2], m[6], m[10], m[3], m[7], m[11] };
        return string.Join(" ", v.Select(x => x.ToString("R", ci)));
    }

    #endregion
}
