/*
 * Turns a parsed STEP entity graph into triangle meshes in millimetres, one per placed solid
 * instance. Read first resolves the file's length unit, then Instances walks representation
 * relationships and mapped items to produce (solid, placement, name) triples. Each distinct solid
 * is tessellated once, cached by entity id, then scaled and placed per instance. Tessellation runs
 * solid → shells → faces: face loops are assembled from cached edge polylines, planar faces are
 * triangulated directly, and curved faces are triangulated in scaled parameter space and then
 * refined against the surface. A parameter-space crossing throws RefineEdges, which
 * TessellateSolid catches to resample those edges finer and redo every finished face sharing them;
 * per-face state such as _faceId, _pointEdges and _allowCrossings is reset before each face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Step;

namespace RALRAVIK.Core;

/// <summary>
/// Reads a single-entity-per-line STEP (model) and produces per-product-instance
/// triangle meshes.
///
/// The walk is:
///   MANIFOLD_SOLID_BREP / SHELL_BASED_SURFACE_MODEL
///     -> CLOSED_SHELL / OPEN_SHELL
///     -> ORIENTED_FACE -> ADVANCED_FACE (surface + bounds)
///     -> FACE_BOUND -> EDGE_LOOP -> ORIENTED_EDGE -> EDGE_CURVE
///
/// Each EDGE_CURVE is sampled once (cached) so that the two faces sharing an edge
/// produce bit-identical boundary vertices and the welder sees a watertight shell.
/// </summary>
internal sealed class StepReader
{
    private readonly StepFile _f;
    private readonly ImportResult _res;
    /// <summary>
    /// Chord tolerance in millimetres; _tol is derived from it once the file unit is known.
    /// </summary>
    private readonly double _chordMm;
    /// <summary>
    /// Angular tolerance in radians, used both for edge sampling and for surface refinement.
    /// </summary>
    private readonly double _ang;

    private double _unit = 1;          // file units → mm
    private double _tol;               // chord tolerance in file units
    private bool _allowCrossings;      // last-resort pass, see EmitRegions

    /// <summary>
    /// Memo of built curves by entity id. A failed build stores null, so TryGetValue in CurveOf
    /// returns that null and the entity is never rebuilt.
    /// </summary>
    private readonly Dictionary<int, Curve> _curves = new();
    private readonly Dictionary<int, Surface> _surfaces = new();
    /// <summary>
    /// Sampled edge polylines in file units, always stored in the edge's own start-to-end
    /// direction; faces reverse copies as needed. An entry is removed when its edge is refined,
    /// which forces resampling.
    /// </summary>
    private readonly Dictionary<int, List<Vec3>> _edgePoly = new();
    /// <summary>
    /// Per-edge tolerance multiplier, 1 when absent and divided by 4 on each refinement of that
    /// edge.
    /// </summary>
    private readonly Dictionary<int, double> _edgeScale = new();
    /// <summary>
    /// Edge ids used by each face, keyed by face id (for an ORIENTED_FACE, by both its own id and
    /// its inner face's id), so that a refinement can find finished faces sharing the refined
    /// edges.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _faceEdges = new();
    /// <summary>
    /// Rebuilt for every face: maps each sampled boundary point to the ids of the edges whose
    /// polyline contains it, letting CheckCrossings trace a crossing segment back to its edge.
    /// </summary>
    private Dictionary<Vec3, List<int>> _pointEdges = new();
    /// <summary>
    /// Tessellations in file units, before unit scaling and placement, keyed by solid entity id so
    /// repeated instances reuse one mesh.
    /// </summary>
    private readonly Dictionary<int, TriangleMesh> _solidMesh = new();
    /// <summary>
    /// Reasons for skipped or malformed entities; a set, so repeated reasons appear once in the
    /// warning.
    /// </summary>
    private readonly HashSet<string> _unsupported = new();
    /// <summary>
    /// Id of the face being tessellated, passed to the UvTriangulated hook.
    /// </summary>
    private int _faceId;
    private int _skippedFaces;

    /// <summary>Sampled polyline of every edge tessellated so far, by edge id.</summary>
    internal IReadOnlyDictionary<int, List<Vec3>> EdgePolylines => _edgePoly;

    /// <summary>
    /// Test hook: called once per face with the range of triangle indices the face
    /// contributed to its solid's mesh.
    /// </summary>
    internal static Action<StepEntity, int, int>? FaceTessellated { get; set; }
    /// <summary>
    /// Test hook exposing the parameter-space triangulation of a face (face id, UVs,
    /// rings, triangle indices, stage). Stage: planar | earcut | flipped.
    /// </summary>
    internal static Action<int, List<Vec2>, List<IReadOnlyList<int>>, List<(int, int, int)>, string>? UvTriangulated { get; set; }

    public StepReader(StepFile f, StepImportOptions o, ImportResult res)
    {
        _f = f;
        _res = res;
        // Chord tolerance is floored at 1e-5 mm; the angle is clamped to 1..90 degrees and
        // converted, e.g. 15 → 0.2618 rad.
        _chordMm = Math.Max(1e-5, o.ChordalTolerance);
        _ang = Math.Clamp(o.AngularToleranceDeg, 1, 90) * Math.PI / 180;
    }

    public List<(string Name, TriangleMesh Mesh)> Read()
    {
        // The unit must be known before _tol, which converts the millimetre tolerance into file
        // units: with inch files _unit is 25.4, so a 0.1 mm chord gives _tol ≈ 0.003937.
        _unit = FindUnit();
        _tol = _chordMm / _unit;

        var solids = new List<(string, TriangleMesh)>();
        foreach (var (root, placement, name) in Instances())
        {
            // Several instances of one solid share a single tessellation; only the final transform
            // differs.
            if (!_solidMesh.TryGetValue(root.Id, out var mesh))
                _solidMesh[root.Id] = mesh = TessellateSolid(root);
            // Solids whose faces all failed or produced nothing are not returned.
            if (mesh.Triangles.Count == 0) continue;
            // scale from file units to mm, then place the instance
            var m = MeshMath.Transform(mesh, Transform3.Scale(new Vec3(_unit, _unit, _unit)) * placement);
            solids.Add((name, m));
        }
        if (_skippedFaces > 0)
            _res.Warnings.Add($"STEP: {_skippedFaces} faces skipped ({string.Join(", ", _unsupported)}); the holes they leave are closed by repair");
        return solids;
    }

    // ---- instance enumeration -------------------------------------------------

    private static bool IsSolid(StepEntity e) => SolidTypes.Any(e.Is);

    private List<(StepEntity Root, Transform3 Placement, string Name)> Instances()
    {
        // Representations linked by a plain representation relationship describe
        // the same shape: they form one group, and each group is emitted once.
        // A relationship with a transformation, or a MAPPED_ITEM, places a child
        // representation in its parent's frame.
        var sameShape = new Dictionary<int, List<int>>();   // same-shape adjacency
        // Every member of a group maps to the same HashSet instance, so the Distinct below, which
        // compares sets by reference, collapses groups reached from different members.
        var groupOf = new Dictionary<int, HashSet<int>>();
        // Records a symmetric same-shape link between two representations.
        void Same(int a, int b)
        {
            if (!sameShape.TryGetValue(a, out var sa)) sameShape[a] = sa = new();
            sa.Add(b);
            if (!sameShape.TryGetValue(b, out var sb)) sameShape[b] = sb = new();
            sb.Add(a);
        }

        // Breadth-first closure over sameShape links, memoised for every member found. It is first
        // called after all relationships are read, so the cached groups are complete.
        HashSet<int> Group(int r)
        {
            if (groupOf.TryGetValue(r, out var g)) return g;
            g = new HashSet<int> { r };
            var q = new Queue<int>(); q.Enqueue(r);
            while (q.Count > 0)
            {
                int x = q.Dequeue();
                if (sameShape.TryGetValue(x, out var ns))
                    foreach (int n in ns) if (g.Add(n)) q.Enqueue(n);
            }
            foreach (int x in g) groupOf[x] = g;
            return g;
        }

        // representation id -> its items
        var items = new Dictionary<int, List<object>>();
        foreach (var e in _f.Entities.Values)
        {
            // Collects the item lists of every representation-like entity; for complex entities
            // the representation part's arguments are used.
            if (!e.Type.EndsWith("REPRESENTATION", StringComparison.Ordinal) && !e.Is("SHAPE_REPRESENTATION")
                && !e.Is("ADVANCED_BREP_SHAPE_REPRESENTATION"))
                continue;
            var args = e.PartArgs("SHAPE_REPRESENTATION") ?? e.PartArgs("REPRESENTATION") ?? e.Args;
            // The second argument of a representation is its list of items.
            if (args.Count >= 2 && args[1] is List<object> li)
                items[e.Id] = li;
        }

        // Keyed by the representation that is walked first; each entry lists a representation
        // emitted beneath it with the transform from the lower frame into the upper. Any
        // representation listed here is marked in isChild and is never a root.
        var children = new Dictionary<int, List<(int, Transform3)>>();
        var isChild = new HashSet<int>();

        // (SHAPE_)REPRESENTATION_RELATIONSHIP(name, desc, rep1, rep2)
        foreach (var e in _f.Entities.Values)
        {
            var ra = e.PartArgs("REPRESENTATION_RELATIONSHIP") ?? e.PartArgs("SHAPE_REPRESENTATION_RELATIONSHIP");
            if (ra == null || ra.Count < 4 || ra[2] is not StepRef par || ra[3] is not StepRef chi)
                continue;
            // with a transformation: ITEM_DEFINED_TRANSFORMATION maps its first
            // placement onto its second
            var twt = e.PartArgs("REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION");
            // A relationship without a transformation only joins the two representations into one
            // same-shape group.
            if (twt == null)
            { Same(par.Id, chi.Id); continue; }
            var op = _f.Get(twt.Count > 0 ? twt[0] : null);
            var t = Transform3.Identity;
            // A missing or unrecognised operator leaves t as identity, so the child is placed in
            // the parent frame unchanged.
            if (op != null && op.Is("ITEM_DEFINED_TRANSFORMATION") && op.Args.Count >= 4)
                t = Placement(op.Args[3]).ToTransform() * Placement(op.Args[2]).ToTransform().Inverse();

            // By default the fourth argument's representation is the upper one and the third
            // argument's representation hangs below it.
            int idp = par.Id, idc = chi.Id;            // edge direction = child in parent frame
            // When the context-dependent data says the pair runs the other way, the roles swap and
            // t is inverted so it still maps lower into upper.
            if (Reversed(e, par.Id, chi.Id))
            {
                (idp, idc) = (idc, idp); t = t.Inverse();
            }
            if (!children.TryGetValue(idc, out var lst)) children[idc] = lst = new();
            lst.Add((idp, t));
            isChild.Add(idp);
        }

        // MAPPED_ITEM(name, REPRESENTATION_MAP, target): the mapped representation
        // becomes a child of the representation holding the item
        foreach (var id in items.Keys.ToList())
            foreach (var r in items[id])
            {
                // Only MAPPED_ITEM entries with at least three arguments are followed; other items
                // are solids or placements handled elsewhere.
                var mi = _f.Get(r);
                if (mi == null || !mi.Is("MAPPED_ITEM") || mi.Args.Count < 3) continue;
                var map = _f.Get(mi.Args[1]);
                var orig = map != null && map.Args.Count >= 2 ? map.Args[1] : null;
                if (orig is not StepRef maprep) continue;
                // Maps the representation map's origin placement onto the item's target placement,
                // the same construction used for ITEM_DEFINED_TRANSFORMATION.
                var t = Placement(mi.Args[2]).ToTransform() * Placement(map!.Args[0]).ToTransform().Inverse();
                if (!children.TryGetValue(id, out var lst)) children[id] = lst = new();
                lst.Add((maprep.Id, t));
                isChild.Add(maprep.Id);
            }

        // Roots are groups with no member marked as a child; each is walked once, starting from
        // its smallest id.
        var result = new List<(StepEntity, Transform3, string)>();
        // one walk per top-level group
        foreach (var rep in items.Keys
            .Select(x => Group(x))
            .Where(g => !g.Any(isChild.Contains)).Distinct().Select(g => g.Min()).ToList())
            Emit(rep, Transform3.Identity, 0, "");

        // Recursive walk that accumulates transforms downward: a child's placement is the parent's
        // t composed with the link transform ct. The same solid reached along two paths is emitted
        // twice, once per placement, which is how repeated instances appear.
        void Emit(int rep, Transform3 t, int depth, string name)
        {
            // Depth beyond 32 ends the walk, so cyclic relationship data cannot recurse forever.
            if (depth > 32) return;             // guard against pathological cycles
            var group = Group(rep);
            // the group's name is the first product name found for any member;
            // a solid listed by several members is emitted once
            var groupName = RepName(group) ?? name;
            var seenInGroup = new HashSet<int>();
            foreach (int r in group)
            {
                if (items.TryGetValue(r, out var rs))
                    foreach (var item in rs)
                    {
                        var b = _f.Get(item);
                        if (b != null && IsSolid(b) && seenInGroup.Add(b.Id))
                            result.Add((b, t, SolidName(b, groupName)));
                    }
                if (children.TryGetValue(r, out var kids))
                    foreach (var (child, ct) in kids)
                        Emit(child, t * ct, depth + 1, groupName);
            }
        }

        // nothing reachable from a representation: take every solid in place
        if (result.Count == 0)
            foreach (var b in _f.Entities.Values.Where(IsSolid))
                result.Add((b, Transform3.Identity, SolidName(b, "")));
        return result;
    }

    // the instance name wins; the solid's own name is the fallback
    private string SolidName(StepEntity s, string fallback)
    {
        // A solid's own name is its first argument when that is a string.
        var ownName = s.Args.Count > 0 ? s.Args[0] as string : null;
        // A non-blank fallback always wins; otherwise the solid's own name, or the empty string.
        return string.IsNullOrWhiteSpace(fallback) ? ownName ?? "" : fallback;
    }

    // SHAPE_DEFINITION_REPRESENTATION → PRODUCT_DEFINITION_SHAPE → ... → named
    // product entity of the first member of the group that has one
    private string? RepName(HashSet<int> group)
    {
        // Entities are scanned in enumeration order, so the first matching
        // SHAPE_DEFINITION_REPRESENTATION in that order decides, not the order of group members.
        foreach (var e in _f.Entities.Values)
        {
            if (!e.Is("SHAPE_DEFINITION_REPRESENTATION") || e.Args.Count < 2) continue;
            if (e.Args[1] is not StepRef rep || !group.Contains(rep.Id)) continue;
            var prs = _f.Get(e.Args[0]);                 // PRODUCT_DEFINITION_SHAPE
            var pdf = prs != null && prs.Args.Count >= 3 ? _f.Get(prs.Args[2]) : null;
            var product = pdf != null && pdf.Args.Count >= 3 ? _f.Get(pdf.Args[2]) : null;
            var nauo = product != null && product.Args.Count >= 3 ? _f.Get(product.Args[2]) : null;
            if (nauo == null || nauo.Args.Count < 2) continue;
            // The second argument of the final entity is preferred; a blank one falls back on its
            // first argument.
            var name = nauo.Args[1] as string;
            if (string.IsNullOrWhiteSpace(name)) name = nauo.Args[0] as string;
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        return null;
    }

    /// <summary>
    /// Decides whether rep1 belongs to the product definition referenced by the fourth argument of
    /// the occurrence reached through the CONTEXT_DEPENDENT_SHAPE_REPRESENTATION that cites this
    /// relationship. It returns true only when the SHAPE_DEFINITION_REPRESENTATION for that product
    /// definition names rep1 and not rep2; any missing link yields false, keeping the default
    /// direction.
    /// </summary>
    private bool Reversed(StepEntity relationship, int rep1, int rep2)
    {
        // Full scans of all entities, repeated for every relationship with a transformation.
        foreach (var e in _f.Entities.Values)
        {
            if (!e.Is("CONTEXT_DEPENDENT_SHAPE_REPRESENTATION") || e.Args.Count < 2) continue;
            if (e.Args[0] is not StepRef rr || rr.Id != relationship.Id) continue;
            var rrep = _f.Get(e.Args[1]);
            var q = rrep != null && rrep.Args.Count >= 3 ? _f.Get(rrep.Args[2]) : null;
            if (q == null || q.Args.Count < 5 || q.Args[3] is not StepRef da) return false;
            foreach (var s in _f.Entities.Values)
            {
                if (!s.Is("SHAPE_DEFINITION_REPRESENTATION") || s.Args.Count < 2) continue;
                if (s.Args[1] is not StepRef sr) continue;
                var pd = _f.Get(s.Args[0]);
                if (pd != null && pd.Args.Count >= 3 && pd.Args[2] is StepRef ra && ra.Id == da.Id)
                    return sr.Id == rep1 && sr.Id != rep2;
            }
            return false;
        }
        return false;
    }

    // ---- unit -----------------------------------------------------------------

    private double FindUnit()
    {
        // A length unit listed in a global unit context takes priority; the first one found wins.
        foreach (var e in _f.Entities.Values)
        {
            var pa = e.PartArgs("GLOBAL_UNIT_ASSIGNED_CONTEXT");
            if (pa == null || pa.Count == 0 || pa[0] is not List<object> units) continue;
            foreach (var u in units)
            {
                var entity = _f.Get(u);
                if (entity != null && entity.Is("LENGTH_UNIT")) return LengthUnitMm(entity, 0);
            }
        }
        // files without a units block fall back on the first length unit found
        var named = _f.Entities.Values.FirstOrDefault(e => e.Is("LENGTH_UNIT"));
        return named != null ? LengthUnitMm(named, 0) : 1.0;
    }

    /// <summary>
    /// Returns millimetres per file unit. SI units map by prefix, conversion-based units multiply
    /// their stated factor by their base unit recursively, and anything else counts as 1.
    /// </summary>
    private double LengthUnitMm(StepEntity u, int depth)
    {
        // Depth guard against units that refer back to each other.
        if (depth > 8) return 1.0;
        var si = u.PartArgs("SI_UNIT");
        // No prefix (or an unrecognised one) means metres, 1000 mm; e.g. MILLI gives 1, CENTI
        // gives 10.
        if (si != null) return si.Count > 0 ? (si[0] as StepEnum)?.Value switch
        {
            "MILLI" => 1.0, "CENTI" => 10.0, "DECI" => 100.0,
            "KILO" => 1e6, "MICRO" => 1e-3, "NANO" => 1e-6, "DECA" => 1e4, "HECTO" => 1e5,
            _ => 1000.0,
        } : 1000.0;
        var named = u.PartArgs("CONVERSION_BASED_UNIT");
        if (named != null)
        {
            var kind = (named.Count > 0 ? named[0] as string : "")?.Trim().ToUpperInvariant() ?? "";
            var mu = named.Count > 1 ? _f.Get(named[1]) : null;
            if (mu != null && mu.Args.Count >= 2)
            {
                // factor may be wrapped in a unit tag (LENGTH_MEASURE_WITH_UNIT)
                var v = mu.Args[0] is StepTyped tg ? Num(tg.Value) : Num(mu.Args[0]);
                var basis = _f.Get(mu.Args[1]);
                // e.g. an inch declared as 0.0254 of an SI metre gives 0.0254 × 1000 = 25.4 mm.
                if (double.IsFinite(v) && basis != null) return v * LengthUnitMm(basis, depth + 1);
            }
            // Without a usable measure the unit name decides; unknown names count as millimetres.
            return kind switch { "INCH" => 25.4, "FOOT" => 304.8, "MILLIMETRE" or "MILLIMETER" => 1, "METRE" or "METER" => 1000, "CENTIMETRE" => 10, _ => 1 };
        }
        return 1.0;
    }

    /// <summary>
    /// Unwraps typed values recursively; anything that is not numeric becomes NaN, which callers
    /// test with IsFinite.
    /// </summary>
    private static double Num(object? o) => o is double d ? d : o is StepTyped t ? Num(t.Value) : double.NaN;
    /// <summary>
    /// Enum T or TRUE is true, any other enum false, null false, and any other non-null value true.
    /// </summary>
    private static bool Bool(object? o) => o is StepEnum e ? e.Value is "T" or "TRUE" : o is not null;

    // ---- geometry helpers -----------------------------------------------------

    private Vec3 Point(object? r)
    {
        var e = _f.Get(r);
        if (e == null) return Vec3.Zero;
        // A VERTEX_POINT resolves to the point in its second argument.
        if (e.Is("VERTEX_POINT")) return Point(e.Args[1]);
        var c = e.Args.Count > 1 ? e.Args[1] as List<object> : null;
        if (c == null) return Vec3.Zero;
        // Missing coordinates read as 0 and an unresolved reference gives the origin, so a
        // malformed point never throws here.
        return new Vec3(c.Count > 0 ? Num(c[0]) : 0, c.Count > 1 ? Num(c[1]) : 0, c.Count > 2 ? Num(c[2]) : 0);
    }

    /// <summary>
    /// Unlike Point, returns null when the direction cannot be read, letting callers choose their
    /// own default axis.
    /// </summary>
    private Vec3? Dir(object? r)
    {
        var e = _f.Get(r);
        if (e == null) return null;
        var c = e.Args.Count > 1 ? e.Args[1] as List<object> : null;
        if (c == null) return null;
        return new Vec3(c.Count > 0 ? Num(c[0]) : 0, c.Count > 1 ? Num(c[1]) : 0, c.Count > 2 ? Num(c[2]) : 0);
    }

    private Frame Placement(object? r)
    {
        var e = _f.Get(r);
        if (e == null) return Frame.World;
        if (e.Is("AXIS2_PLACEMENT_3D"))
            return Frame.From(Point(e.Args[1]), Dir(e.Args.Count > 2 ? e.Args[2] : null), Dir(e.Args.Count > 3 ? e.Args[3] : null));
        if (e.Is("AXIS1_PLACEMENT"))
            return Frame.From(Point(e.Args[1]), Dir(e.Args.Count > 2 ? e.Args[2] : null), null);
        // CARTESIAN_TRANSFORMATION_OPERATOR_3D(name,axis1,axis2,local_origin,scale,axis3)
        if (e.Is("CARTESIAN_TRANSFORMATION_OPERATOR_3D"))
            return Frame.From(Point(e.Args.Count > 3 ? e.Args[3] : null),
                              Dir(e.Args.Count > 5 ? e.Args[5] : null),
                              Dir(e.Args.Count > 1 ? e.Args[1] : null));
        return Frame.World;
    }

    private Curve? CurveOf(object? r)
    {
        var e = _f.Get(r);
        if (e == null) return null;
        if (_curves.TryGetValue(e.Id, out var c)) return c;
        // The result, null included, is cached before return.
        return _curves[e.Id] = MakeCurve(e);
    }

    private Curve? MakeCurve(StepEntity e)
    {
        try
        {
            if (e.Is("LINE"))
            {
                var p = Point(e.Args[1]);
                var vec = _f.Get(e.Args[2]);
                // A LINE direction is the VECTOR's unit direction times its magnitude; a missing
                // vector falls back on the X axis.
                Vec3 d = vec == null ? Vec3.UnitX : (Dir(vec.Args[1]) ?? Vec3.UnitX).Normalized() * Num(vec.Args[2]);
                return new LineCurve(p, d);
            }
            if (e.Is("CIRCLE")) return new CircleCurve(Placement(e.Args[1]), Num(e.Args[2]));
            if (e.Is("ELLIPSE")) return new EllipseCurve(Placement(e.Args[1]), Num(e.Args[2]), Num(e.Args[3]));
            if (e.Is("POLYLINE"))
                return new PolylineCurve(((List<object>)e.Args[1]).Select(Point).ToList());
            if (e.Is("SURFACE_CURVE") || e.Is("SEAM_CURVE") || e.Is("INTERSECTION_CURVE"))
                return CurveOf(((e.PartArgs("SURFACE_CURVE") ?? e.Args))[1]);
            if (e.Is("TRIMMED_CURVE"))
                return CurveOf(e.Args[1]);   // domain is implied by the edge vertices
            if (e.Is("B_SPLINE_CURVE_WITH_KNOTS") || e.Is("B_SPLINE_CURVE"))
            {
                var bc = e.PartArgs("B_SPLINE_CURVE") ?? e.Args;
                var kp = e.PartArgs("B_SPLINE_CURVE_WITH_KNOTS") ?? e.Args;
                // A simple entity carries its name first, so offsets shift by one; in a complex
                // entity each part holds only its own arguments, and the knot data sit at the
                // start of the WITH_KNOTS part.
                int off = e.Parts == null ? 1 : 0;
                int deg = (int)Num(bc[off]);
                var pts = ((List<object>)bc[off + 1]).Select(Point).ToList();
                var mults = (List<object>)(e.Parts == null ? kp[6] : kp[0]);
                var ks = (List<object>)(e.Parts == null ? kp[7] : kp[1]);
                // Knot values are repeated by their multiplicities, e.g. knots [0,1] with
                // multiplicities [4,4] give eight knots.
                var knots = BSpline.Expand(ks.Select(Num).ToList(), mults.Select(m => (int)Num(m)).ToList());
                double[]? wts = null;
                var rat = e.PartArgs("RATIONAL_B_SPLINE_CURVE");
                if (rat != null && rat.Count > 0 && rat[0] is List<object> wl)
                    wts = wl.Select(Num).ToArray();
                // The expanded knot count must equal poles + degree + 1, e.g. 4 poles at degree 3
                // need 8; otherwise the curve is rejected as null.
                if (knots.Length != pts.Count + deg + 1) return null;
                return new BSplineCurve(deg, pts, wts, knots);
            }
        }
        catch (Exception ex) when (ex is InvalidCastException or ArgumentException or IndexOutOfRangeException or NullReferenceException)
        {
            // Malformed argument lists are recorded as "bad TYPE" and yield null instead of
            // aborting the import.
            _unsupported.Add("bad " + e.Type);
        }
        return null;
    }

    private Surface? SurfaceOf(object? r)
    {
        var e = _f.Get(r);
        if (e == null) return null;
        if (_surfaces.TryGetValue(e.Id, out var s)) return s;
        // Cached like curves, including null for unsupported or malformed surfaces.
        return _surfaces[e.Id] = MakeSurface(e);
    }

    private Surface? MakeSurface(StepEntity e)
    {
        try
        {
            if (e.Is("PLANE")) return new PlaneSurface(Placement(e.Args[1]));
            if (e.Is("CYLINDRICAL_SURFACE")) return new CylinderSurface(Placement(e.Args[1]), Num(e.Args[2]));
            // The cone's semi-angle goes through AngleRad so degree-valued files are converted.
            if (e.Is("CONICAL_SURFACE")) return new ConeSurface(Placement(e.Args[1]), Num(e.Args[2]), AngleRad(e.Args[3]));
            if (e.Is("SPHERICAL_SURFACE")) return new SphereSurface(Placement(e.Args[1]), Num(e.Args[2]));
            if (e.Is("TOROIDAL_SURFACE") || e.Is("DEGENERATE_TOROIDAL_SURFACE"))
                return new TorusSurface(Placement(e.Args[1]), Num(e.Args[2]), Num(e.Args[3]));
            if (e.Is("SURFACE_OF_REVOLUTION"))
            {
                var c = CurveOf(e.Args[1]);
                var axis = _f.Get(e.Args[2]);
                if (c == null || axis == null) return null;
                // The revolution axis is an AXIS1_PLACEMENT: location in its second argument,
                // direction in its third, defaulting to Z.
                return new RevolutionSurface(c, Point(axis.Args[1]), Dir(axis.Args.Count > 2 ? axis.Args[2] : null) ?? Vec3.UnitZ);
            }
            if (e.Is("SURFACE_OF_LINEAR_EXTRUSION"))
            {
                var c = CurveOf(e.Args[1]);
                var v = _f.Get(e.Args[2]);
                if (c == null || v == null) return null;
                var d = Dir(v.Args[1]) ?? Vec3.UnitZ;
                // The extrusion vector is the VECTOR's direction scaled by its magnitude.
                return new ExtrusionSurface(c, d.Normalized() * Num(v.Args[2]));
            }
            if (e.Is("B_SPLINE_SURFACE_WITH_KNOTS") || e.Is("B_SPLINE_SURFACE"))
            {
                var bc = e.PartArgs("B_SPLINE_SURFACE") ?? e.Args;
                var kp = e.PartArgs("B_SPLINE_SURFACE_WITH_KNOTS") ?? e.Args;
                int off = e.Parts == null ? 1 : 0;
                int du = (int)Num(bc[off]), dv = (int)Num(bc[off + 1]);
                var grid = (List<object>)bc[off + 2];
                int nu = grid.Count, nv = ((List<object>)grid[0]).Count;
                var pts = new Vec3[nu, nv];
                for (int i = 0; i < nu; i++)
                {
                    var row = (List<object>)grid[i];
                    for (int j = 0; j < nv; j++) pts[i, j] = Point(row[j]);
                }
                List<object> tu, tv, mu, mv;
                // Simple-entity argument positions for the multiplicities and knots of both
                // directions; the complex form again starts them at zero in its own part.
                if (e.Parts == null) { mu = (List<object>)kp[8]; mv = (List<object>)kp[9]; tu = (List<object>)kp[10]; tv = (List<object>)kp[11]; }
                else { mu = (List<object>)kp[0]; mv = (List<object>)kp[1]; tu = (List<object>)kp[2]; tv = (List<object>)kp[3]; }
                var ku = BSpline.Expand(tu.Select(Num).ToList(), mu.Select(m => (int)Num(m)).ToList());
                var kv = BSpline.Expand(tv.Select(Num).ToList(), mv.Select(m => (int)Num(m)).ToList());
                double[,]? w = null;
                var rat = e.PartArgs("RATIONAL_B_SPLINE_SURFACE");
                if (rat != null && rat.Count > 0 && rat[0] is List<object> wl)
                {
                    w = new double[nu, nv];
                    for (int i = 0; i < nu; i++)
                    {
                        var row = (List<object>)wl[i];
                        for (int j = 0; j < nv; j++) w[i, j] = Num(row[j]);
                    }
                }
                // `grid` came out row-by-row as Poles[iu][iv]; construct with (u,v)-major
                if (ku.Length != nu + du + 1 || kv.Length != nv + dv + 1) return null;
                return new BSplineSurface(du, dv, pts, w, ku, kv);
            }
        }
        catch (Exception ex) when (ex is InvalidCastException or ArgumentException or IndexOutOfRangeException or NullReferenceException)
        {
            _unsupported.Add("bad " + e.Type);
        }
        return null;
    }

    /// <summary>
    /// Uses the file's declared angle unit when there is one. Otherwise magnitudes above π are
    /// taken as degrees and smaller ones as radians as they stand, e.g. 30 → 0.5236 rad while 0.5
    /// stays 0.5.
    /// </summary>
    private double AngleRad(object? o)
    {
        double v = Num(o);
        // The unit is looked up lazily on first use; null means not yet looked up.
        if (_angUnit == null) _angUnit = AngleUnit();
        if (!double.IsNaN(_angUnit.Value)) return v * _angUnit.Value;
        return Math.Abs(v) > Math.PI ? v * Math.PI / 180 : v;
    }

    private double? _angUnit;          // file plane-angle unit → radians, NaN when undeclared

    /// <summary>
    /// Returns radians per file angle unit: an SI plane-angle unit gives 1, a conversion-based one
    /// gives its stated factor, or π/180 when that factor is unreadable. NaN means no plane-angle
    /// unit is declared.
    /// </summary>
    private double AngleUnit()
    {
        foreach (var e in _f.Entities.Values)
        {
            var pa = e.PartArgs("GLOBAL_UNIT_ASSIGNED_CONTEXT");
            if (pa == null || pa.Count == 0 || pa[0] is not List<object> units) continue;
            foreach (var u in units)
            {
                var entity = _f.Get(u);
                if (entity == null || !entity.Is("PLANE_ANGLE_UNIT")) continue;
                var cb = entity.PartArgs("CONVERSION_BASED_UNIT");
                if (cb == null) return 1.0;
                var mu = cb.Count > 1 ? _f.Get(cb[1]) : null;
                double f = mu != null && mu.Args.Count > 0 ? Num(mu.Args[0]) : double.NaN;
                return double.IsFinite(f) ? f : Math.PI / 180;
            }
        }
        return double.NaN;
    }

    // ---- edge sampling --------------------------------------------------------

    private List<Vec3> EdgePolyline(StepEntity edge)
    {
        if (_edgePoly.TryGetValue(edge.Id, out var cached)) return cached;
        // Refinement shrinks the chord tolerance by the scale and the angle by its square root:
        // after one refinement (scale 0.25) tol is quartered and the angle halved; after two,
        // tol/16 and angle/4.
        double tol = _tol * _edgeScale.GetValueOrDefault(edge.Id, 1);
        double ang = _ang * Math.Sqrt(_edgeScale.GetValueOrDefault(edge.Id, 1));

        var vs = Point(edge.Args[1]);
        var ve = Point(edge.Args[2]);
        // The fifth argument is the edge's same_sense flag; when absent the curve runs from start
        // to end vertex.
        bool sense = edge.Args.Count < 5 || Bool(edge.Args[4]);
        Curve? c = edge.Is("EDGE_CURVE") ? CurveOf(edge.Args[3]) : null;

        var pts = new List<Vec3> { vs };
        // Straight or unreadable geometry gives a two-point chord, or a single point for a
        // zero-length edge.
        if (c == null || c.IsLine)
        {
            if ((vs - ve).Length > 0) pts.Add(ve);
            _edgePoly[edge.Id] = pts;
            return pts;
        }

        // An edge whose end vertex coincides with its start vertex is a full closed loop, such as
        // a whole circle.
        bool closed = (vs - ve).Length <= 1e-9 * Math.Max(1, vs.Length)
                      || (vs - ve).Length < _tol * 1e-3;
        double t0 = c.Param(vs), t1 = c.Param(ve);
        if (c.Period != null)
        {
            double T = c.Period.Value;
            // wrap the end parameter in the edge's direction
            while (sense && t1 <= t0 + 1e-12) t1 += T;
            while (!sense && t1 >= t0 - 1e-12) t1 -= T;
            // A closed periodic edge always covers exactly one period in its direction.
            if (sense && closed) t1 = t0 + T;
            if (!sense && closed) t1 = t0 - T;
        }
        else if (closed && c is BSplineCurve)
        {
            (t0, t1) = sense ? (c.T0, c.T1) : (c.T1, c.T0);
        }

        var breaks = new List<double>();
        // Curves that can compute a uniform segment count return it; otherwise sampling is
        // adaptive.
        int? seg = c.Segments(t1 - t0, tol, ang);
        if (seg != null)
        {
            int n = seg.Value;
            for (int i = 1; i < n; i++) breaks.Add(t0 + (t1 - t0) * i / n);
        }
        else Adaptive(c, t0, t1, breaks, tol, ang);

        foreach (var t in breaks) pts.Add(c.Eval(t));
        // For a closed edge with no interior samples the end vertex is omitted, since it would
        // only repeat the start.
        if (!closed || pts.Count > 1) pts.Add(ve);
        _edgePoly[edge.Id] = pts;
        return pts;
    }

    /// <summary>
    /// Appends parameters strictly between a and b, ordered from a to b, to outT.
    /// </summary>
    private void Adaptive(Curve c, double a, double b, List<double> outT, double tol, double ang)
    {
        if (c is PolylineCurve pl)
        {
            // A polyline's own break parameters are its corners, so they are copied directly and
            // no further splitting is needed.
            foreach (var t in pl.Breaks)
                if ((t - a) * (t - b) < 0) outT.Add(t);
            if (b < a) outT.Reverse();
            return;
        }
        // seed with the B-spline's span breaks (or a uniform ladder) so that each
        // refinement stays local to one span
        var seed = new List<double> { a };
        if (c is BSplineCurve bs)
        {
            // Span breaks closer than 1/32 of the range to the previous seed or to b are skipped;
            // e.g. with a = 0 and b = 1, a break at 0.02 is dropped.
            double minGap = Math.Abs(b - a) / 32;
            // span order in the parametrisation, not domain order: a seam's
            // traversal ends at a lower domain T1 than it starts
            foreach (var t in bs.SpanBreaks().Where(t => (t - a) * (t - b) < 0).OrderBy(t => (t - a) / (b - a)))
                if (Math.Abs(t - seed[^1]) >= minGap && Math.Abs(b - t) >= minGap) seed.Add(t);
        }
        else
        {
            const int ladder = 4;
            // Other curves are seeded at the quarter points a, a+(b−a)/4, a+(b−a)/2 and a+3(b−a)/4
            // before b.
            seed.AddRange(Enumerable.Range(1, ladder - 1).Select(i => a + (b - a) * i / ladder));
        }
        seed.Add(b);
        for (int i = 1; i < seed.Count; i++)
        {
            Split(c, seed[i - 1], seed[i], c.Eval(seed[i - 1]), c.Eval(seed[i]), 0, outT, tol, ang);
            // Because Split emits left half, midpoint, right half in that order, adding each
            // interior seed between intervals keeps outT sorted along the edge.
            if (i < seed.Count - 1) outT.Add(seed[i]);   // keep param order along the edge
        }
    }

    /// <summary>
    /// Recursive bisection that stops once both deviation and turning are within tolerance. The
    /// depth cap of 14 bounds one interval to at most 32767 added parameters.
    /// </summary>
    private static void Split(Curve c, double a, double b, Vec3 pa, Vec3 pb, int depth, List<double> outT, double tol, double ang)
    {
        if (depth > 14) return;
        double m = (a + b) / 2;
        var pm = c.Eval(m);
        var q1 = c.Eval((a + m) / 2);
        var q3 = c.Eval((m + b) / 2);
        // worst-deviation estimate: a point sampled between parameters need
        // not land at mid height for a non-uniform parametrisation, so sample
        // two quarter points too rather than trusting the midpoint alone
        double sag = Math.Max(DistToSeg(pm, pa, pb), Math.Max(DistToSeg(q1, pa, pb), DistToSeg(q3, pa, pb)));
        // Turning is measured between the outer quarter chords and between the two half chords,
        // whichever is larger.
        double turn = Math.Max(Angle(q1 - pa, pb - q3), Angle(pm - pa, pb - pm));
        if (sag <= tol && turn <= ang) return;
        Split(c, a, m, pa, pm, depth + 1, outT, tol, ang);
        outT.Add(m);
        Split(c, m, b, pm, pb, depth + 1, outT, tol, ang);
    }

    // both guard their degenerate cases: 0/0 would yield NaN, which fails every
    // comparison in Split
    private static double DistToSeg(Vec3 p, Vec3 a, Vec3 b)
    {
        // A zero-length segment makes s 0, so the distance is measured to a.
        var ab = b - a;
        double L2 = ab.Dot(ab);
        double s = L2 > 0 ? Math.Clamp((p - a).Dot(ab) / L2, 0, 1) : 0;
        return (p - (a + ab * s)).Length;
    }

    private static double Angle(Vec3 a, Vec3 b)
    {
        double la = a.Length, lb = b.Length;
        if (la == 0 || lb == 0) return 0;
        // The clamp keeps rounding just past ±1 from making Acos return NaN.
        return Math.Acos(Math.Clamp(a.Dot(b) / (la * lb), -1, 1));
    }

    // ---- solids and shells ----------------------------------------------------

    private static readonly string[] SolidTypes =
        { "MANIFOLD_SOLID_BREP", "BREP_WITH_VOIDS", "FACETED_BREP", "SHELL_BASED_SURFACE_MODEL" };

    /// <summary>
    /// Collects the solid's shells (the outer shell plus voids for BREP_WITH_VOIDS, or the listed
    /// shells of a surface model), tessellates each shell's faces into its own mesh, and appends
    /// them in shell order.
    /// </summary>
    private TriangleMesh TessellateSolid(StepEntity solid)
    {
        var mesh = new TriangleMesh();
        var shells = new List<StepEntity>();
        if (solid.Is("BREP_WITH_VOIDS") || solid.Is("MANIFOLD_SOLID_BREP") || solid.Is("FACETED_BREP"))
        {
            var outer = _f.Get(solid.Args.Count > 1 ? solid.Args[1] : null);
            if (outer != null) shells.Add(outer);
            if (solid.Is("BREP_WITH_VOIDS") && solid.Args.Count > 2 && solid.Args[2] is List<object> voids)
                foreach (var v in voids) { var s = _f.Get(v); if (s != null) shells.Add(s); }
        }
        else if (solid.Is("SHELL_BASED_SURFACE_MODEL") && solid.Args.Count > 1 && solid.Args[1] is List<object> sbsm)
            foreach (var s in sbsm) { var e = _f.Get(s); if (e != null) shells.Add(e); }

        foreach (var shellRef in shells)
        {
            // an ORIENTED_CLOSED_SHELL wraps another shell, possibly reversed
            var shell = shellRef;
            bool flip = false;
            if (shell.Is("ORIENTED_CLOSED_SHELL") && shell.Args.Count > 3)
            {
                // ORIENTED_CLOSED_SHELL keeps the wrapped shell in its third argument and its
                // orientation in the fourth; a false orientation reverses every triangle of that
                // shell.
                flip = !Bool(shell.Args[3]);
                shell = _f.Get(shell.Args[2]) ?? shell;
            }
            if (shell.Args.Count < 2 || shell.Args[1] is not List<object> faceRefs) continue;

            int start = mesh.Triangles.Count;
            var faces = faceRefs.Select(r => _f.Get(r)).OfType<StepEntity>().ToList();
            var done = new Dictionary<int, TriangleMesh>();
            var queue = new Queue<StepEntity>(faces);
            var refines = new Dictionary<int, int>();
            var crossingOk = new HashSet<int>();
            // a face whose boundary crosses itself in parameter space asks for its
            // curved edges to be sampled finer; faces already done that share such
            // an edge are redone so both sides keep identical boundaries
            int budget = faces.Count * 8 + 64;
            while (queue.Count > 0 && budget-- > 0)
            {
                var face = queue.Dequeue();
                var faceMesh = new TriangleMesh();
                // A face is checked for crossings unless its edge refinement was already
                // exhausted.
                _allowCrossings = crossingOk.Contains(face.Id);
                try
                {
                    TessellateFace(face, faceMesh);
                    done[face.Id] = faceMesh;
                }
                catch (RefineEdges re)
                {
                    // Each edge is refined at most four times, so its tolerance can fall to 1/256
                    // of the original.
                    var edges = re.Edges.Where(e => refines.GetValueOrDefault(e) < 4).ToList();
                    if (edges.Count == 0)
                    {
                        // refinement exhausted: accept the crossing on the next try
                        crossingOk.Add(face.Id);
                        queue.Enqueue(face);
                        continue;
                    }
                    foreach (int id in edges)
                    {
                        refines[id] = refines.GetValueOrDefault(id) + 1;
                        _edgeScale[id] = _edgeScale.GetValueOrDefault(id, 1) / 4;
                        // Dropping the cached polyline makes the next EdgePolyline call resample
                        // at the finer tolerance.
                        _edgePoly.Remove(id);
                    }
                    queue.Enqueue(face);
                    // Finished faces sharing a refined edge are redone so both sides of the edge
                    // use the same new samples.
                    foreach (var other in faces)
                        if (other.Id != face.Id && done.ContainsKey(other.Id)
                            && _faceEdges.TryGetValue(other.Id, out var otherEdges) && edges.Any(otherEdges.Contains))
                        {
                            done.Remove(other.Id);
                            queue.Enqueue(other);
                        }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _skippedFaces++;
                    _unsupported.Add($"face #{face.Id}: {ex.Message}");
                    done[face.Id] = new TriangleMesh();
                }
            }
            _allowCrossings = false;

            // Faces are appended in shell order rather than completion order, so refinement
            // retries do not change the triangle order.
            foreach (var face in faces)
                if (done.TryGetValue(face.Id, out var faceMesh))
                {
                    int first = mesh.Triangles.Count;
                    MeshMath.Append(mesh, faceMesh, null);
                    FaceTessellated?.Invoke(face, first, mesh.Triangles.Count);
                }

            if (flip)
                for (int t = start; t < mesh.Triangles.Count; t++)
                {
                    var (i0, i1, i2) = mesh.Triangles[t];
                    mesh.Triangles[t] = (i0, i2, i1);
                }
        }
        return mesh;
    }

    // ---- faces ----------------------------------------------------------------

    private void TessellateFace(StepEntity face, TriangleMesh mesh)
    {
        // Recorded for the UvTriangulated hook; for an ORIENTED_FACE it ends up holding the inner
        // face's id.
        _faceId = face.Id;
        // ORIENTED_FACE wraps its face in the third argument and an orientation in the fourth; the
        // inner face is tessellated first and reversed when the orientation is false.
        if (face.Is("ORIENTED_FACE") && face.Args.Count > 3)
        {
            var inner = _f.Get(face.Args[2]);
            if (inner == null) return;
            int start = mesh.Triangles.Count;
            TessellateFace(inner, mesh);
            // The oriented face's own id is what the shell's face list holds, so it receives the
            // inner face's edge set for refinement lookups.
            if (_faceEdges.TryGetValue(inner.Id, out var innerEdges)) _faceEdges[face.Id] = innerEdges;
            if (!Bool(face.Args[3]))
                for (int t = start; t < mesh.Triangles.Count; t++)
                {
                    var (i0, i1, i2) = mesh.Triangles[t];
                    mesh.Triangles[t] = (i0, i2, i1);
                }
            return;
        }

        // ADVANCED_FACE arguments: name, bounds, surface and same_sense; a face without a surface
        // argument (faceted) leaves surface null.
        if (face.Args.Count < 2 || face.Args[1] is not List<object> bounds) return;
        Surface? surface = null;
        bool sameSense = true;
        if (face.Args.Count > 2)
        {
            var surfaceEntity = _f.Get(face.Args[2]);
            surface = SurfaceOf(face.Args[2]);
            // A surface that exists but cannot be built skips the face and records its type.
            if (surface == null && surfaceEntity != null)
            {
                _skippedFaces++;
                _unsupported.Add(surfaceEntity.Type);
                return;
            }
            sameSense = face.Args.Count < 4 || Bool(face.Args[3]);
        }

        // each loop: its edge segments, whether it is the outer bound, and the
        // point of a VERTEX_LOOP (an apex) instead of segments
        var loops = new List<(List<(int Edge, List<Vec3> Pts)> Segs, bool Outer, Vec3? Vertex)>();
        var edgeUse = new Dictionary<int, int>();
        foreach (var br in bounds)
        {
            var bound = _f.Get(br);
            if (bound == null || bound.Args.Count < 2) continue;
            var loop = _f.Get(bound.Args[1]);
            // The bound's third argument is its orientation; reversing a loop reverses both the
            // edge order and each edge's points.
            bool orientation = bound.Args.Count < 3 || Bool(bound.Args[2]);
            bool outer = bound.Is("FACE_OUTER_BOUND");
            if (loop == null) continue;
            if (loop.Is("VERTEX_LOOP"))
            {
                // A VERTEX_LOOP has no segments; its point becomes the apex used to close a curved
                // face over a pole.
                loops.Add((new List<(int Edge, List<Vec3> Pts)>(), outer, Point(loop.Args[1])));
                continue;
            }

            var segs = new List<(int Edge, List<Vec3> Pts)>();
            if (loop.Is("POLY_LOOP"))
            {
                // POLY_LOOP corners become straight segments with edge id −1, including the
                // segment back from the last corner to the first.
                var poly = ((List<object>)loop.Args[1]).Select(Point).ToList();
                for (int i = 0; i < poly.Count; i++)
                    segs.Add((-1, new List<Vec3> { poly[i], poly[(i + 1) % poly.Count] }));
            }
            else if (loop.Args[1] is List<object> orientedEdges)
            {
                foreach (var oeRef in orientedEdges)
                {
                    var oe = _f.Get(oeRef);
                    if (oe == null) continue;
                    var edge = oe.Is("ORIENTED_EDGE") ? _f.Get(oe.Args[3]) : oe;
                    if (edge == null) continue;
                    // A false orientation on ORIENTED_EDGE walks the shared cached polyline
                    // backwards through a reversed copy, so the cache itself is never reordered.
                    bool forward = !oe.Is("ORIENTED_EDGE") || Bool(oe.Args[4]);
                    var edgePts = EdgePolyline(edge);
                    segs.Add((edge.Id, forward ? edgePts : Enumerable.Reverse(edgePts).ToList()));
                    // An edge used twice in one face is a seam, where the face meets itself across
                    // a surface period.
                    edgeUse[edge.Id] = edgeUse.GetValueOrDefault(edge.Id) + 1;
                }
            }
            if (!orientation)
            {
                segs.Reverse();
                for (int i = 0; i < segs.Count; i++)
                    segs[i] = (segs[i].Edge, Enumerable.Reverse(segs[i].Pts).ToList());
            }
            if (segs.Count > 0) loops.Add((segs, outer, null));
        }
        if (loops.Count == 0) return;

        _faceEdges[face.Id] = new HashSet<int>(edgeUse.Keys);
        // Rebuilt per face and keyed by the exact point values copied from the cached polylines; a
        // point where two edges meet maps to both.
        _pointEdges = new Dictionary<Vec3, List<int>>();
        foreach (var loop in loops)
            foreach (var (edgeId, pts) in loop.Segs)
            {
                if (edgeId < 0) continue;
                foreach (var p in pts)
                {
                    if (!_pointEdges.TryGetValue(p, out var ids)) _pointEdges[p] = ids = new List<int>(2);
                    if (!ids.Contains(edgeId)) ids.Add(edgeId);
                }
            }

        // Without a surface, a plane is fitted through the first loop that has segments; a
        // degenerate (zero) Newell normal drops the face.
        if (surface == null)
        {
            // faceted face: fit a plane through the outer ring
            var ring = Flatten(loops.First(l => l.Vertex == null).Segs);
            if (ring.Count < 3) return;
            var normal = Triangulator.NewellNormal(ring);
            if (normal.Length == 0) return;
            surface = new PlaneSurface(Frame.From(ring[0], normal, null));
            sameSense = true;
        }

        if (surface.IsPlane)
        {
            PlanarFace((PlaneSurface)surface, loops, sameSense, mesh);
            return;
        }
        CurvedFace(surface, loops, edgeUse, sameSense, mesh);
    }

    /// <summary>
    /// Concatenates segment points, dropping consecutive repeats and a closing repeat; e.g. edges
    /// [A,B],[B,C],[C,A] give A,B,C.
    /// </summary>
    private static List<Vec3> Flatten(List<(int Edge, List<Vec3> Pts)> segs)
    {
        var ring = new List<Vec3>();
        foreach (var (_, pts) in segs)
            foreach (var p in pts)
                if (ring.Count == 0 || (ring[^1] - p).Length > 0) ring.Add(p);
        if (ring.Count > 1 && (ring[0] - ring[^1]).Length == 0) ring.RemoveAt(ring.Count - 1);
        return ring;
    }

    private void PlanarFace(PlaneSurface s, List<(List<(int Edge, List<Vec3> Pts)> Segs, bool Outer, Vec3? Vertex)> loops, bool sameSense, TriangleMesh mesh)
    {
        // Rings with fewer than three distinct points cannot enclose area and are dropped.
        var rings = loops.Where(l => l.Vertex == null)
            .Select(l => (Pts: Flatten(l.Segs), l.Outer))
            .Where(r => r.Pts.Count >= 3).ToList();
        if (rings.Count == 0) return;

        var pts2 = new List<Vec2>();
        var pts3 = new List<Vec3>();
        var indexed = new List<(int[] Ring, bool Outer, double Area)>();
        foreach (var (pts, outer) in rings)
        {
            var ring = new int[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                // All rings share one index space: pts2 holds plane coordinates, pts3 the original
                // 3D points at the same indices.
                var (u, v) = s.Project(pts[i], null);
                ring[i] = pts2.Count;
                pts2.Add(new Vec2(u, v));
                pts3.Add(pts[i]);
            }
            indexed.Add((ring, outer, Math.Abs(ConvexHull2D.SignedArea(ring.Select(k => pts2[k]).ToList()))));
        }
        EmitRegions(indexed, pts2, pts3, sameSense, mesh, null);
    }

    /// <summary>Triangulates each outer ring with the holes inside it. With
    /// <paramref name="refine"/> the result is refined against that surface;
    /// otherwise it is emitted as is (planar faces).</summary>
    private void EmitRegions(List<(int[] Ring, bool Outer, double Area)> rings, List<Vec2> pts2, List<Vec3> pts3, bool sameSense, TriangleMesh mesh, Surface? refine)
    {
        if (!_allowCrossings)
            CheckCrossings(rings.Select(r => r.Ring).ToList(), pts2, pts3);

        var outers = rings.Where(r => r.Outer).ToList();
        // When no ring is marked as an outer bound, the ring with the largest area is taken as the
        // outer one.
        if (outers.Count == 0)
            outers.Add(rings.OrderByDescending(r => r.Area).First());
        var holes = rings.Where(r => !outers.Contains(r)).ToList();

        // Smaller outers are processed first, so a hole nested in several outers goes to the
        // smallest one containing its first vertex; each hole is used once.
        foreach (var outer in outers.OrderBy(o => o.Area))
        {
            var regionRings = new List<IReadOnlyList<int>> { outer.Ring };
            var outline = outer.Ring.Select(i => pts2[i]).ToList();
            foreach (var hole in holes.ToList())
                if (outers.Count == 1 || InPoly(outline, pts2[hole.Ring[0]]))
                {
                    regionRings.Add(hole.Ring);
                    holes.Remove(hole);
                }

            var tris = Triangulator.Triangulate(pts2, regionRings, true);
            if (refine == null)
                UvTriangulated?.Invoke(_faceId, pts2, regionRings, tris, "planar");

            if (refine != null)
            {
                EmitRefined(tris, regionRings, pts2, pts3, sameSense, mesh, refine);
                continue;
            }

            var map = new Dictionary<int, int>();
            // Maps ring indices to mesh vertices, adding each point once per region.
            int Vertex(int i)
            {
                if (!map.TryGetValue(i, out int v))
                {
                    v = mesh.Vertices.Count;
                    map[i] = v;
                    mesh.Vertices.Add(pts3[i]);
                }
                return v;
            }
            foreach (var (a, b, c) in tris)
                mesh.Triangles.Add(sameSense ? (Vertex(a), Vertex(b), Vertex(c)) : (Vertex(a), Vertex(c), Vertex(b)));
        }
    }

    /// <summary>Throws <see cref="RefineEdges"/> naming the curved edges whose
    /// sampled segments properly cross another ring segment in parameter space.</summary>
    private void CheckCrossings(List<int[]> rings, List<Vec2> pts2, List<Vec3> pts3)
    {
        // Every ring contributes its closing segment from the last index back to the first.
        var segs = new List<(int A, int B)>();
        foreach (var r in rings)
            for (int i = 0; i < r.Length; i++) segs.Add((r[i], r[(i + 1) % r.Length]));
        // Fewer than four segments cannot contain two segments that share no endpoint, so no
        // proper crossing is possible.
        if (segs.Count < 4) return;

        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (a, _) in segs)
        {
            var p = pts2[a];
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }
        double size = Math.Max(maxX - minX, maxY - minY);
        if (!(size > 0)) return;

        // bin the segments into a uniform grid by their bounding boxes
        int n = Math.Clamp((int)Math.Sqrt(segs.Count), 1, 256);
        double cell = size / n + 1e-300;
        var grid = new Dictionary<(int, int), List<int>>();
        for (int s = 0; s < segs.Count; s++)
        {
            var u = pts2[segs[s].A];
            var v = pts2[segs[s].B];
            int x0 = (int)((Math.Min(u.X, v.X) - minX) / cell);
            int x1 = (int)((Math.Max(u.X, v.X) - minX) / cell);
            int y0 = (int)((Math.Min(u.Y, v.Y) - minY) / cell);
            int y1 = (int)((Math.Max(u.Y, v.Y) - minY) / cell);
            // A segment whose box would cover more than 4096 cells is placed only in its lowest
            // cell.
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 4096) { x1 = x0; y1 = y0; }
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    if (!grid.TryGetValue((x, y), out var bin)) grid[(x, y)] = bin = new List<int>();
                    bin.Add(s);
                }
        }

        double eps = 1e-12 * size * size;
        var crossing = new HashSet<int>();
        var tested = new HashSet<long>();
        foreach (var bin in grid.Values)
            for (int i = 0; i < bin.Count; i++)
                for (int j = i + 1; j < bin.Count; j++)
                {
                    int s1 = bin[i], s2 = bin[j];
                    // The pair key makes each segment pair tested once even when both share
                    // several cells.
                    if (!tested.Add(((long)Math.Min(s1, s2) << 32) | (uint)Math.Max(s1, s2))) continue;
                    var (a1, b1) = segs[s1];
                    var (a2, b2) = segs[s2];
                    // Segments sharing an index or an identical point are neighbours in a ring and
                    // are not crossings.
                    if (a1 == a2 || a1 == b2 || b1 == a2 || b1 == b2) continue;
                    Vec2 p1 = pts2[a1], q1 = pts2[b1], p2 = pts2[a2], q2 = pts2[b2];
                    if (p1 == p2 || p1 == q2 || q1 == p2 || q1 == q2) continue;
                    double d1 = (q1 - p1).Cross(p2 - p1);
                    double d2 = (q1 - p1).Cross(q2 - p1);
                    double d3 = (q2 - p2).Cross(p1 - p2);
                    double d4 = (q2 - p2).Cross(q1 - p2);
                    // Proper means each segment's endpoints lie strictly on opposite sides of the
                    // other, beyond a tolerance scaled by size². e.g. (0,0)–(2,2) against
                    // (0,2)–(2,0) gives d1 = 4, d2 = −4, d3 = −4, d4 = 4, a crossing; touching or
                    // collinear pairs are not.
                    bool proper = (d1 > eps && d2 < -eps || d1 < -eps && d2 > eps)
                               && (d3 > eps && d4 < -eps || d3 < -eps && d4 > eps);
                    if (!proper) continue;
                    foreach (int e in EdgesOf(pts3[a1], pts3[b1])) crossing.Add(e);
                    foreach (int e in EdgesOf(pts3[a2], pts3[b2])) crossing.Add(e);
                }

        if (crossing.Count == 0) return;
        // only curved edges can be sampled finer
        var curved = crossing.Where(id => _f[id] is { } edge && edge.Is("EDGE_CURVE")
                                          && CurveOf(edge.Args[3]) is { IsLine: false }).ToHashSet();
        if (curved.Count > 0) throw new RefineEdges(curved);
    }

    /// <summary>
    /// A segment's edge is the one whose polyline contains both endpoints; points not found, such
    /// as POLY_LOOP corners, give no edge.
    /// </summary>
    private IEnumerable<int> EdgesOf(Vec3 p, Vec3 q) =>
        _pointEdges.TryGetValue(p, out var a) && _pointEdges.TryGetValue(q, out var b)
            ? a.Intersect(b)
            : Array.Empty<int>();

    /// <summary>
    /// Even-odd ray test toward +X: each polygon edge straddling the point's Y and lying to its
    /// right flips the result.
    /// </summary>
    private static bool InPoly(List<Vec2> poly, Vec2 q)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y)
                && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Maps each loop into the surface's scaled parameter space, unwrapping periodic coordinates so
    /// each ring is continuous, then closes rings that wrap around a period into one strip outline
    /// before triangulating and refining.
    /// </summary>
    private void CurvedFace(Surface s0, List<(List<(int Edge, List<Vec3> Pts)> Segs, bool Outer, Vec3? Vertex)> loops, Dictionary<int, int> edgeUse, bool sameSense, TriangleMesh mesh)
    {
        // Shifts x by whole periods to the copy nearest target; e.g. T = 2π, x = 6.2, target 0.1
        // gives 6.2 − 2π ≈ −0.083. Non-periodic coordinates are unchanged.
        static double Near(double x, double target, double? period) =>
            period is double T ? x + Math.Round((target - x) / T) * T : x;

        // work in a parameter space scaled to roughly metric proportions
        var (scaleU, scaleV) = s0.MetricScale;
        // Unusable scales fall back to 1, leaving that direction unscaled.
        if (!(scaleU > 0) || !double.IsFinite(scaleU)) scaleU = 1;
        if (!(scaleV > 0) || !double.IsFinite(scaleV)) scaleV = 1;
        Surface s = scaleU == 1 && scaleV == 1 ? s0 : new ScaledSurface(s0, scaleU, scaleV);
        double? periodU = s.PeriodU, periodV = s.PeriodV;
        // V values where the surface collapses to a point; U is meaningless there.
        var poles = s.PolesV;
        bool IsPole(double v) => poles.Any(pv => Math.Abs(v - pv) < 1e-7 * Math.Max(1, Math.Abs(pv)));

        // U of each seam edge as first seen, with its V direction
        var seamU = new Dictionary<int, (double U, double Dir)>();
        var uvRings = new List<(List<UvPt> Pts, bool Outer, int WrapU, int WrapV)>();
        Vec3? apex = null;

        foreach (var (segs, outer, vertex) in loops)
        {
            if (vertex != null) { apex = vertex; continue; }
            var ring = new List<UvPt>();
            (double, double)? hint = null;
            foreach (var (edgeId, pts) in segs)
            {
                var seg = new List<UvPt>(pts.Count);
                foreach (var p in pts)
                {
                    // The last non-pole parameter guides projection, so consecutive points stay on
                    // the same branch of a periodic surface.
                    var (u, v) = s.Project(p, hint);
                    var pt = new UvPt { U = u, V = v, P = p, Pole = IsPole(v) };
                    if (seg.Count > 0)
                    {
                        var prev = seg[^1];
                        // U is unwrapped only against a non-pole predecessor; V is always
                        // unwrapped.
                        if (!prev.Pole) pt.U = Near(pt.U, prev.U, periodU);
                        pt.V = Near(pt.V, prev.V, periodV);
                    }
                    seg.Add(pt);
                    if (!pt.Pole) hint = (pt.U, pt.V);
                }
                // a pole has no U of its own: borrow a neighbour's
                for (int i = 0; i < seg.Count; i++)
                {
                    if (!seg[i].Pole) continue;
                    // A pole takes U from the preceding point when that is not a pole, else from
                    // the following point.
                    int k = i > 0 && !seg[i - 1].Pole ? i - 1 : i + 1 < seg.Count ? i + 1 : -1;
                    if (k >= 0 && k < seg.Count) seg[i].U = seg[k].U;
                }
                // A second unwrap pass so borrowed pole U values stay continuous with their
                // neighbours.
                for (int i = 1; i < seg.Count; i++)
                {
                    seg[i].U = Near(seg[i].U, seg[i - 1].U, periodU);
                    seg[i].V = Near(seg[i].V, seg[i - 1].V, periodV);
                }
                if (seg.Count == 0) continue;

                if (ring.Count > 0)
                {
                    // shift the segment by whole periods to join the ring so far
                    var last = ring[^1];
                    var head = seg[0];
                    double du = 0, dv = 0;
                    bool bothPoles = last.Pole && head.Pole;
                    if (periodU is double segPeriodU)
                    {
                        // The second traversal of a seam edge between two poles is placed one full
                        // period from its first, on the side given by the recorded V direction and
                        // the face sense.
                        if (bothPoles && edgeUse.GetValueOrDefault(edgeId) >= 2 && seamU.TryGetValue(edgeId, out var seen))
                        {
                            double dir = sameSense ? -seen.Dir : seen.Dir;
                            du = Math.Round((seen.U + dir * segPeriodU - head.U) / segPeriodU) * segPeriodU;
                        }
                        else
                            du = Math.Round(((bothPoles ? NonPoleU(ring) : last.U) - head.U) / segPeriodU) * segPeriodU;
                    }
                    if (periodV is double segPeriodV)
                        dv = Math.Round((last.V - head.V) / segPeriodV) * segPeriodV;
                    foreach (var x in seg) { x.U += du; x.V += dv; }
                    // The shared corner is removed unless the two points sit at a pole with
                    // different U, where both are kept so the pole becomes an edge in UV.
                    if ((last.P - head.P).Length <= Math.Max(1e-12, 1e-9 * last.P.Length)
                        && (!last.Pole || !(Math.Abs(last.U - head.U) > 1e-9)))
                        seg.RemoveAt(0);
                }
                // The first traversal of a seam edge records its mean U and V direction for the
                // second traversal.
                if (edgeId >= 0 && edgeUse.GetValueOrDefault(edgeId) >= 2 && !seamU.ContainsKey(edgeId) && seg.Count > 0)
                    seamU[edgeId] = (seg.Average(x => x.U), Math.Sign(seg[^1].V - seg[0].V));
                ring.AddRange(seg);
            }

            if (ring.Count < 2) continue;
            var start = ring[0];
            var end = ring[^1];
            int wrapU = 0, wrapV = 0;
            bool poleEnds = start.Pole && end.Pole;
            bool joined = (start.P - end.P).Length <= Math.Max(1e-12, 1e-9 * start.P.Length);
            // e.g. a full circle on a cylinder starts at U 0 and ends at U 2π, so wrapU is 1 and
            // the closing point is kept as the strip's far end.
            if (joined && !poleEnds)
            {
                // a ring that closes in 3D but not in UV wraps around the surface
                if (periodU is double ringPeriodU) wrapU = (int)Math.Round((end.U - start.U) / ringPeriodU);
                if (periodV is double ringPeriodV) wrapV = (int)Math.Round((end.V - start.V) / ringPeriodV);
                // A ring that closes in both 3D and UV drops its duplicated closing point.
                if (wrapU == 0 && wrapV == 0) ring.RemoveAt(ring.Count - 1);
            }
            else if (joined && poleEnds && Math.Abs(end.U - start.U) < 1e-12)
                ring.RemoveAt(ring.Count - 1);
            uvRings.Add((ring, outer, wrapU, wrapV));
        }
        if (uvRings.Count == 0) return;

        var pts2 = new List<Vec2>();
        var pts3 = new List<Vec3>();
        // Appends a parameter-space point with its 3D point at the same index.
        int AddPt(double u, double v, Vec3 p)
        {
            pts2.Add(new Vec2(u, v));
            pts3.Add(p);
            return pts2.Count - 1;
        }
        (int[] Ring, bool Outer, double Area) ToRing(List<UvPt> pts, bool isOuter)
        {
            var idx = new int[pts.Count];
            for (int i = 0; i < pts.Count; i++) idx[i] = AddPt(pts[i].U, pts[i].V, pts[i].P);
            return (idx, isOuter, Math.Abs(ConvexHull2D.SignedArea(idx.Select(k => pts2[k]).ToList())));
        }

        var plain = uvRings.Where(r => r.WrapU == 0 && r.WrapV == 0).ToList();
        var wrapsU = uvRings.Where(r => r.WrapU != 0 && r.WrapV == 0).ToList();
        // Rings wrapping in both directions are in none of these lists.
        var wrapsV = uvRings.Where(r => r.WrapV != 0 && r.WrapU == 0).ToList();
        var rings = new List<(int[] Ring, bool Outer, double Area)>();

        // With no wrapping loops the rings are triangulated as they are.
        if (wrapsU.Count == 0 && wrapsV.Count == 0)
        {
            foreach (var r in plain) rings.Add(ToRing(r.Pts, r.Outer));
        }
        else if (wrapsU.Count >= 1 && wrapsV.Count == 0 && periodU is double T)
        {
            // a loop wrapping around U: close it into one outline in the UV strip
            var first = wrapsU[0].Pts;
            int wrap = wrapsU[0].WrapU;
            var outline = new List<int>();
            foreach (var x in first) outline.Add(AddPt(x.U, x.V, x.P));
            double endU = first[0].U + wrap * T;

            if (wrapsU.Count >= 2)
            {
                // a band: walk the second wrapping loop back the other way
                var second = wrapsU[1].Pts;
                int wrap2 = wrapsU[1].WrapU;
                // The second loop must run against the first so the outline goes around the band
                // once; same-sign wraps are reversed.
                if (Math.Sign(wrap2) == Math.Sign(wrap))
                {
                    second = Enumerable.Reverse(second).ToList();
                    wrap2 = -wrap2;
                }
                int from = 0;
                double best = double.MaxValue, shift = 0;
                // Finds the vertex of the second loop whose period-shifted U lies closest to the
                // first loop's end U, and starts the return walk there.
                for (int i = 0; i < second.Count - 1; i++)
                {
                    double sh = Math.Round((endU - second[i].U) / T) * T;
                    double dist = Math.Abs(second[i].U + sh - endU);
                    if (dist < best) { best = dist; from = i; shift = sh; }
                }
                outline.Add(AddPt(endU, first[0].V, first[0].P));
                // The last point of the second loop repeats its first in 3D, so only Count−1
                // distinct points cycle; walking m+1 steps returns to the start shifted by
                // wrap2·T, closing the strip. e.g. a cylinder between two circles becomes the
                // rectangle [0,2π]×[0,h].
                int m = second.Count - 1;
                for (int i = 0; i <= m; i++)
                {
                    int k = (from + i) % m;
                    double u = second[k].U + shift + (from + i >= m ? wrap2 * T : 0);
                    outline.Add(AddPt(u, second[k].V, second[k].P));
                }
            }
            else
            {
                // a single wrapping loop: close it over the nearest pole on its open side
                double meanV = first.Average(x => x.V);
                // The open side follows the wrap direction and face sense: the nearest pole above
                // the mean V, or below it.
                bool up = (wrap > 0) == sameSense;
                double? pole = null;
                foreach (double pv in poles)
                    if ((up ? pv > meanV : pv < meanV)
                        && (pole == null || Math.Abs(pv - meanV) < Math.Abs(pole.Value - meanV)))
                        pole = pv;
                if (pole == null)
                {
                    _skippedFaces++;
                    _unsupported.Add("face wrapping the surface without a closing pole");
                    return;
                }
                // Both pole corners map to one 3D tip, e.g. a spherical cap becomes a rectangle
                // whose top edge collapses to the apex; a VERTEX_LOOP apex is preferred over
                // evaluating the surface.
                var tip = apex ?? s.Eval(0, pole.Value);
                outline.Add(AddPt(endU, first[0].V, first[0].P));
                outline.Add(AddPt(endU, pole.Value, tip));
                outline.Add(AddPt(first[0].U, pole.Value, tip));
            }

            // When the first loop already ends at endU on its start point, that last point
            // duplicates the added corner and is removed.
            if (outline.Count > first.Count && first.Count > 1 && Math.Abs(first[^1].U - endU) < 1e-9
                && (first[^1].P - first[0].P).Length < 1e-9 * Math.Max(1, first[0].P.Length))
                outline.RemoveAt(first.Count - 1);
            var outlineIdx = outline.ToArray();
            rings.Add((outlineIdx, true, Math.Abs(ConvexHull2D.SignedArea(outlineIdx.Select(k => pts2[k]).ToList()))));

            // move the holes into the strip the outline spans
            double lo = Math.Min(first[0].U, endU), hi = Math.Max(first[0].U, endU);
            foreach (var (holePts, _, _, _) in plain)
            {
                double mid = holePts.Average(x => x.U);
                double shiftU = 0;
                while (mid + shiftU < lo) shiftU += T;
                while (mid + shiftU > hi) shiftU -= T;
                foreach (var x in holePts) x.U += shiftU;
                rings.Add(ToRing(holePts, false));
            }
        }
        else
        {
            _skippedFaces++;
            _unsupported.Add("face wrapping a doubly periodic surface");
            return;
        }

        if (rings.Count == 0) return;
        // The scaled surface is passed so refinement works in the same parameter space as the
        // rings.
        EmitRegions(rings, pts2, pts3, sameSense, mesh, s);
    }

    /// <summary>
    /// Latest non-pole U in the ring, or the last U when every point is a pole.
    /// </summary>
    private static double NonPoleU(List<UvPt> ring)
    {
        for (int i = ring.Count - 1; i >= 0; i--)
            if (!ring[i].Pole) return ring[i].U;
        return ring[^1].U;
    }

    /// <summary>Refines a parameter-space triangulation until its edges and
    /// centroids lie within tolerance of the surface, then emits it.</summary>
    private void EmitRefined(List<(int, int, int)> tris0, List<IReadOnlyList<int>> rings, List<Vec2> pts2, List<Vec3> pts3, bool sameSense, TriangleMesh mesh, Surface s)
    {
        // Works on copies so added midpoints stay local to this face until emitted.
        var uv = new List<Vec2>(pts2);
        var xyz = new List<Vec3>(pts3);
        var tris = new List<(int, int, int)>(tris0);

        // boundary edges stay as sampled so neighbouring faces keep matching
        var fixedEdges = new HashSet<long>(EdgeKeyComparer.Instance);
        // Ring edges, including each closing edge, are never split or flipped, so they match the
        // neighbouring faces' samples exactly.
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
                fixedEdges.Add(EdgeKey(ring[i], ring[(i + 1) % ring.Count]));

        var mids = new Dictionary<long, int>(EdgeKeyComparer.Instance);
        // Memoised per undirected edge, so the two triangles sharing a split edge get one midpoint
        // vertex and the mesh stays conforming.
        int Mid(int p, int q)
        {
            long key = EdgeKey(p, q);
            if (mids.TryGetValue(key, out int m)) return m;
            var c = (uv[p] + uv[q]) * 0.5;
            m = uv.Count;
            uv.Add(c);
            xyz.Add(s.Eval(c.X, c.Y));
            mids[key] = m;
            return m;
        }

        double cosAng = Math.Cos(_ang);
        UvTriangulated?.Invoke(_faceId, uv, rings, new List<(int, int, int)>(tris), "earcut");
        FlipToDelaunay(tris, uv, fixedEdges);
        FlipToSurface(tris, uv, xyz, fixedEdges, s);
        UvTriangulated?.Invoke(_faceId, uv, rings, new List<(int, int, int)>(tris), "flipped");

        // At most 14 passes; the triangle limit is checked before each pass, so one pass can go
        // past it.
        const int maxTriangles = 400000;
        for (int pass = 0; pass < 14 && tris.Count < maxTriangles; pass++)
        {
            var split = new HashSet<long>(EdgeKeyComparer.Instance);
            var centre = new List<int>();
            for (int t = 0; t < tris.Count; t++)
            {
                var (a, b, c) = tris[t];
                bool touched = false;
                foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                {
                    long key = EdgeKey(p, q);
                    if (fixedEdges.Contains(key) || split.Contains(key))
                        touched |= split.Contains(key);
                    else if (NeedsSplit(s, uv[p], uv[q], xyz[p], xyz[q], cosAng))
                    {
                        split.Add(key);
                        touched = true;
                    }
                }
                if (touched) continue;

                // edges are fine: check the triangle's middle against the surface
                var cuv = (uv[a] + uv[b] + uv[c]) / 3;
                var cxyz = (xyz[a] + xyz[b] + xyz[c]) / 3;
                // A triangle with good edges but a centroid off the surface splits its longest
                // free edge in 3D, or gets a centre vertex when all three edges are boundary.
                if (SurfDist(s, cxyz, cuv, _tol) <= _tol) continue;
                var free = new[] { (a, b), (b, c), (c, a) }
                    .Where(e => !fixedEdges.Contains(EdgeKey(e.Item1, e.Item2)))
                    .OrderByDescending(e => (xyz[e.Item1] - xyz[e.Item2]).Length).ToList();
                if (free.Count > 0) split.Add(EdgeKey(free[0].Item1, free[0].Item2));
                else centre.Add(t);
            }
            if (split.Count == 0 && centre.Count == 0) break;

            var next = new List<(int, int, int)>(tris.Count * 2);
            var centreSet = new HashSet<int>(centre);
            for (int t = 0; t < tris.Count; t++)
            {
                var (a, b, c) = tris[t];
                bool sab = split.Contains(EdgeKey(a, b));
                bool sbc = split.Contains(EdgeKey(b, c));
                bool sca = split.Contains(EdgeKey(c, a));
                int count = (sab ? 1 : 0) + (sbc ? 1 : 0) + (sca ? 1 : 0);
                if (count == 0)
                {
                    if (centreSet.Contains(t))
                    {
                        var m = (uv[a] + uv[b] + uv[c]) / 3;
                        int ci = uv.Count;
                        uv.Add(m);
                        xyz.Add(s.Eval(m.X, m.Y));
                        next.Add((a, b, ci));
                        next.Add((b, c, ci));
                        next.Add((c, a, ci));
                    }
                    else next.Add((a, b, c));
                    continue;
                }

                // rotate so the first edge is split (and, with two, the second as well)
                while (!(sab && (count == 1 || count == 3 || (count == 2 && sbc))))
                {
                    (a, b, c) = (b, c, a);
                    (sab, sbc, sca) = (sbc, sca, sab);
                }

                if (count == 1)
                {
                    int mab = Mid(a, b);
                    next.Add((a, mab, c));
                    next.Add((mab, b, c));
                }
                else if (count == 2)
                {
                    int mab = Mid(a, b);
                    int mbc = Mid(b, c);
                    next.Add((mab, b, mbc));
                    // split the remaining quad along its shorter diagonal
                    if ((xyz[a] - xyz[mbc]).Length < (xyz[mab] - xyz[c]).Length)
                    {
                        next.Add((a, mab, mbc));
                        next.Add((a, mbc, c));
                    }
                    else
                    {
                        next.Add((a, mab, c));
                        next.Add((mab, mbc, c));
                    }
                }
                else
                {
                    int mab = Mid(a, b);
                    int mbc = Mid(b, c);
                    int mca = Mid(c, a);
                    next.Add((a, mab, mca));
                    next.Add((mab, b, mbc));
                    next.Add((mca, mbc, c));
                    next.Add((mab, mbc, mca));
                }
            }
            tris = next;
            // Each pass ends by restoring a Delaunay shape in UV and then improving fit to the
            // surface.
            FlipToDelaunay(tris, uv, fixedEdges);
            FlipToSurface(tris, uv, xyz, fixedEdges, s);
        }

        int baseIndex = mesh.Vertices.Count;
        // Every vertex of this face is appended, so boundary vertices repeat across faces with
        // identical coordinates.
        mesh.Vertices.AddRange(xyz);
        foreach (var (a, b, c) in tris)
            mesh.Triangles.Add(sameSense
                ? (a + baseIndex, b + baseIndex, c + baseIndex)
                : (a + baseIndex, c + baseIndex, b + baseIndex));
    }

    /// <summary>
    /// Returns the triangle's vertex that is neither p nor q.
    /// </summary>
    private static int Opposite((int, int, int) tri, int p, int q)
    {
        var (a, b, c) = tri;
        return a != p && a != q ? a : b != p && b != q ? b : c;
    }

    /// <summary>
    /// Directed edge key: (a,b) and (b,a) differ, so each side of an interior edge is owned by its
    /// own triangle.
    /// </summary>
    private static long Directed(int a, int b) => ((long)a << 32) | (uint)b;

    /// <summary>Edge flips toward a Delaunay triangulation in parameter space.</summary>
    private static void FlipToDelaunay(List<(int, int, int)> tris, List<Vec2> uv, HashSet<long> fixedEdges)
    {
        static double Orient(Vec2 a, Vec2 b, Vec2 c) => (b - a).Cross(c - a);
        static bool InCircle(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            double ax = a.X - d.X, ay = a.Y - d.Y;
            double bx = b.X - d.X, by = b.Y - d.Y;
            double cx = c.X - d.X, cy = c.Y - d.Y;
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                       - (bx * bx + by * by) * (ax * cy - cx * ay)
                       + (cx * cx + cy * cy) * (ax * by - bx * ay);
            double scale = ax * ax + ay * ay + bx * bx + by * by + cx * cx + cy * cy;
            // The relative tolerance treats near-cocircular quads as not needing a flip, which
            // keeps nearly cocircular pairs from flipping back and forth.
            return det > 1e-12 * scale * scale;
        }

        var owner = new Dictionary<long, int>(tris.Count * 3, EdgeKeyComparer.Instance);
        for (int t = 0; t < tris.Count; t++)
        {
            var (a, b, c) = tris[t];
            owner[Directed(a, b)] = t;
            owner[Directed(b, c)] = t;
            owner[Directed(c, a)] = t;
        }
        var queue = new Queue<(int, int)>();
        foreach (var (a, b, c) in tris)
        {
            queue.Enqueue((a, b));
            queue.Enqueue((b, c));
            queue.Enqueue((c, a));
        }

        int budget = 60 * tris.Count + 100;
        while (queue.Count > 0 && budget-- > 0)
        {
            var (p, q) = queue.Dequeue();
            // Only edges owned in both directions are interior; boundary edges have one owner and
            // are skipped.
            if (fixedEdges.Contains(EdgeKey(p, q))
                || !owner.TryGetValue(Directed(p, q), out int t1)
                || !owner.TryGetValue(Directed(q, p), out int t2))
                continue;
            int r = Opposite(tris[t1], p, q);
            int w = Opposite(tris[t2], p, q);
            if (r == w || !InCircle(uv[p], uv[q], uv[r], uv[w])) continue;
            double span = Math.Max((uv[p] - uv[q]).Dot(uv[p] - uv[q]), (uv[r] - uv[w]).Dot(uv[r] - uv[w]));
            // the flipped pair must stay properly oriented
            if (Orient(uv[p], uv[w], uv[r]) <= 1e-12 * span || Orient(uv[w], uv[q], uv[r]) <= 1e-12 * span) continue;

            owner.Remove(Directed(p, q));
            owner.Remove(Directed(q, p));
            // The edge p–q is replaced by w–r in both triangles, and the four outer edges are
            // queued again.
            tris[t1] = (p, w, r);
            tris[t2] = (w, q, r);
            owner[Directed(p, w)] = t1;
            owner[Directed(w, r)] = t1;
            owner[Directed(r, p)] = t1;
            owner[Directed(w, q)] = t2;
            owner[Directed(q, r)] = t2;
            owner[Directed(r, w)] = t2;
            queue.Enqueue((p, w));
            queue.Enqueue((w, q));
            queue.Enqueue((q, r));
            queue.Enqueue((r, p));
        }
    }

    /// <summary>Edge flips that bring the chord midpoints closer to the surface.</summary>
    private static void FlipToSurface(List<(int, int, int)> tris, List<Vec2> uv, List<Vec3> xyz, HashSet<long> fixedEdges, Surface s)
    {
        static double Orient(Vec2 a, Vec2 b, Vec2 c) => (b - a).Cross(c - a);
        double Dev(int a, int b)
        {
            var m = (uv[a] + uv[b]) * 0.5;
            // The length term is a tie-breaker: on a surface matched exactly by chords, the
            // shorter diagonal wins.
            return (s.Eval(m.X, m.Y) - (xyz[a] + xyz[b]) * 0.5).Length + 1e-9 * (xyz[a] - xyz[b]).Length;
        }

        var owner = new Dictionary<long, int>(tris.Count * 3, EdgeKeyComparer.Instance);
        for (int t = 0; t < tris.Count; t++)
        {
            var (a, b, c) = tris[t];
            owner[Directed(a, b)] = t;
            owner[Directed(b, c)] = t;
            owner[Directed(c, a)] = t;
        }
        var queue = new Queue<(int, int)>();
        foreach (var (a, b, c) in tris)
        {
            queue.Enqueue((a, b));
            queue.Enqueue((b, c));
            queue.Enqueue((c, a));
        }

        int budget = 30 * tris.Count + 100;
        while (queue.Count > 0 && budget-- > 0)
        {
            var (p, q) = queue.Dequeue();
            if (fixedEdges.Contains(EdgeKey(p, q))
                || !owner.TryGetValue(Directed(p, q), out int t1)
                || !owner.TryGetValue(Directed(q, p), out int t2))
                continue;
            int r = Opposite(tris[t1], p, q);
            int w = Opposite(tris[t2], p, q);
            if (r == w) continue;
            double span = Math.Max((uv[p] - uv[q]).Dot(uv[p] - uv[q]), (uv[r] - uv[w]).Dot(uv[r] - uv[w]));
            if (Orient(uv[p], uv[w], uv[r]) <= 1e-9 * span || Orient(uv[w], uv[q], uv[r]) <= 1e-9 * span) continue;
            // no sliver triangles in 3D
            double diag = (xyz[r] - xyz[w]).Dot(xyz[r] - xyz[w]);
            // Twice the triangle area must exceed 1e-6 times the squared new diagonal, so flips
            // never create near-degenerate triangles in 3D.
            if (MeshMath.RawNormal(xyz[p], xyz[w], xyz[r]).Length <= 1e-6 * diag) continue;
            if (MeshMath.RawNormal(xyz[w], xyz[q], xyz[r]).Length <= 1e-6 * diag) continue;
            // The factor just under 1 demands a strict improvement, so equal deviations never flip
            // back and forth.
            if (Dev(r, w) >= Dev(p, q) * 0.999999999) continue;

            owner.Remove(Directed(p, q));
            owner.Remove(Directed(q, p));
            tris[t1] = (p, w, r);
            tris[t2] = (w, q, r);
            owner[Directed(p, w)] = t1;
            owner[Directed(w, r)] = t1;
            owner[Directed(r, p)] = t1;
            owner[Directed(w, q)] = t2;
            owner[Directed(q, r)] = t2;
            owner[Directed(r, w)] = t2;
            queue.Enqueue((p, w));
            queue.Enqueue((w, q));
            queue.Enqueue((q, r));
            queue.Enqueue((r, p));
        }
    }

    /// <summary>
    /// Distance from p to the surface: the guess parameter is used directly when already within
    /// tol, otherwise p is projected and the smaller of the two distances is returned.
    /// </summary>
    private static double SurfDist(Surface s, Vec3 p, Vec2 guess, double tol = 0)
    {
        double direct = (s.Eval(guess.X, guess.Y) - p).Length;
        if (direct <= tol) return direct;
        var (u, v) = s.Project(p, (guess.X, guess.Y));
        return Math.Min(direct, (s.Eval(u, v) - p).Length);
    }

    /// <summary>
    /// An edge needs splitting when its chord midpoint is off the surface, when the parameter
    /// midpoint lands far from the chord midpoint, or when surface normals at its ends differ by
    /// more than the angular tolerance on an edge longer than 4·_tol. e.g. with 15° (cos ≈ 0.966),
    /// normals 20° apart force a split.
    /// </summary>
    private bool NeedsSplit(Surface s, Vec2 ua, Vec2 ub, Vec3 pa, Vec3 pb, double cosAng)
    {
        var muv = (ua + ub) * 0.5;
        var mid = (pa + pb) * 0.5;
        if (SurfDist(s, mid, muv, _tol) > _tol) return true;
        // the parameter midpoint lands far from the chord midpoint
        if ((s.Eval(muv.X, muv.Y) - mid).Length > Math.Max(2 * _tol, 0.3 * (pa - pb).Length)) return true;
        var na = s.Normal(ua.X, ua.Y);
        var nb = s.Normal(ub.X, ub.Y);
        return na.Dot(nb) < cosAng && (pa - pb).Length > _tol * 4;
    }

    /// <summary>Undirected key of the edge between two vertex indices.</summary>
    internal static long EdgeKey(int a, int b) =>
        a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>
    /// Carries the ids of curved edges to refine from CheckCrossings up to TessellateSolid, which
    /// resamples them and retries.
    /// </summary>
    private sealed class RefineEdges : Exception
    {
        public HashSet<int> Edges { get; }

        public RefineEdges(HashSet<int> e)
        {
            Edges = e;
        }
    }

    /// <summary>
    /// A mutable class, so period shifts applied to a point change it in every ring list that holds
    /// it.
    /// </summary>
    private sealed class UvPt
    {
        public double U;
        public double V;
        public Vec3 P;
        public bool Pole;
    }
}
