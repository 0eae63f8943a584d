/*
 * Turns a triangle mesh into STEP Part 21 text for a planar-faced solid. An optional first pass
 * pairs each unused triangle with at most one coplanar neighbour across a shared edge, giving a
 * mix of quads and triangles. The local emitter E then writes numbered entities into one builder:
 * units and context, shared points and vertices, deduplicated edges, and one bounded plane per
 * face. These are gathered into a closed shell, a solid, a shape representation and a product
 * chain, then wrapped in the header and data sections.
 */
using System.Globalization;
using System.Text;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Samples;

/// <summary>Writes a TriangleMesh as a minimal, approximately faithful STEP AP214 solid —
/// one ADVANCED_FACE per triangle (or per coplanar triangle pair when merging), no further topology merging.
/// Good enough for CAD systems to recognise as a solid body; not a B-rep-optimal export.</summary>
public static class StepWriter
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the machine locale, as the
    /// STEP text needs.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The pattern always keeps at least one fractional digit and allows up to twelve, so 2 prints
    /// as "2.0" and 0.125 as "0.125".
    /// </summary>
    internal static string FormatNumber(double x) => x.ToString("0.0###########", Inv).Replace("E", "E");
    internal static string FormatPoint(Vec3 v) => $"({FormatNumber(v.X)},{FormatNumber(v.Y)},{FormatNumber(v.Z)})";

    public static string Box(double dx, double dy, double dz)
        => FromMesh(SampleModels.Box(Vec3.Zero, new Vec3(dx, dy, dz)), "box", true);

    public static string FromMesh(TriangleMesh mesh, string name, bool mergeCoplanar = false)
    {
        // 1) Optional coplanar-pair merging: a triangle absorbs one coplanar neighbour -> quad face.
        var faces = new List<int[]>();
        if (mergeCoplanar)
        {
            // Maps each directed edge (from, to) to its triangle. A consistently wound neighbour
            // holds the same edge in reverse, hence the (eb, ea) lookup below; if a directed edge
            // repeats, the last triangle wins.
            var em = new Dictionary<(int, int), int>();
            for (int i = 0; i < mesh.Triangles.Count; i++)
            {
                var (a, b, c) = mesh.Triangles[i];
                em[(a, b)] = i; em[(b, c)] = i; em[(c, a)] = i;
            }
            var used = new bool[mesh.Triangles.Count];
            for (int start = 0; start < mesh.Triangles.Count; start++)
            {
                if (used[start]) continue;
                // Marking the start triangle first stops it from pairing with itself.
                used[start] = true;
                var (a0, b0, c0) = mesh.Triangles[start];
                var poly = new List<int> { a0, b0, c0 };
                var n0 = mesh.Normal(start);
                // Extend across the first edge whose opposite triangle is coplanar and still free.
                foreach (var (ea, eb, oppRing) in new[] { (a0, b0, c0), (b0, c0, a0), (c0, a0, b0) })
                {
                    if (!em.TryGetValue((eb, ea), out var j) || used[j]) continue;
                    var nj = mesh.Normal(j);
                    // Only neighbours facing the same way within about 0.003 degrees merge;
                    // opposite-facing ones fail this test.
                    if (nj.Dot(n0) < 0.999999999) continue;
                    var (x, y, z) = mesh.Triangles[j];
                    // The apex is the neighbour's vertex that is not on the shared edge.
                    int apex = (x != ea && x != eb) ? x : (y != ea && y != eb) ? y : z;
                    used[j] = true;
                    // Keeps the winding. For example, start (0,1,2) with neighbour (1,0,3) across
                    // edge 0-1 gives ea=0, apex=3, eb=1, oppRing=2, so the quad is (0,3,1,2).
                    poly = new List<int> { ea, apex, eb, oppRing };
                    break;
                }
                faces.Add(poly.ToArray());
            }
        }
        else foreach (var (a, b, c) in mesh.Triangles) faces.Add(new[] { a, b, c });

        // 2) Emit entities.
        var sb = new StringBuilder();
        int id = 0;
        // Ids start at 1 and rise in emission order, and E returns the new id, so every reference
        // points to an entity already written.
        int E(string s) { sb.Append('#').Append(++id).Append('=').Append(s).Append(";\n"); return id; }
        int Dir(Vec3 d) { d = d.Normalized(); return E($"DIRECTION(''," + FormatPoint(d) + ")"); }

        int gLen = E("( LENGTH_UNIT() NAMED_UNIT(*) SI_UNIT(.MILLI.,.METRE.) )");
        int gAng = E("( NAMED_UNIT(*) PLANE_ANGLE_UNIT() SI_UNIT($,.RADIAN.) )");
        int gSA = E("( NAMED_UNIT(*) SI_UNIT($,.STERADIAN.) SOLID_ANGLE_UNIT() )");
        int unc = E($"UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(1.E-07),#{gLen},'distance_accuracy_value','confusion accuracy')");
        int repCtx = E($"( GEOMETRIC_REPRESENTATION_CONTEXT(3) " +
                       $"GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#{unc})) " +
                       $"GLOBAL_UNIT_ASSIGNED_CONTEXT((#{gLen},#{gAng},#{gSA})) " +
                       $"REPRESENTATION_CONTEXT('Context #1','3D Context with UNIT and UNCERTAINTY') )");

        // Shared vertex points / vertices.
        var vpt = new int[mesh.Vertices.Count]; var vtx = new int[mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            vpt[i] = E("CARTESIAN_POINT(''," + FormatPoint(mesh.Vertices[i]) + ")");
            vtx[i] = E($"VERTEX_POINT('',#{vpt[i]})");
        }
        var edges = new Dictionary<(int, int), int>();
        // Edges are keyed by the unordered vertex pair, so the two faces sharing an edge reuse one
        // EDGE_CURVE. That curve always runs from the lower to the higher vertex index.
        int Edge(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (edges.TryGetValue(key, out int eid)) return eid;
            var d0 = mesh.Vertices[key.Item2] - mesh.Vertices[key.Item1];
            // The vector's magnitude is the edge length, so the line spans the whole edge.
            int vec = E($"VECTOR('',#{Dir(d0)},{FormatNumber(d0.Length)})");
            int line = E($"LINE('',#{vpt[key.Item1]},#{vec})");
            return edges[key] = E($"EDGE_CURVE('',#{vtx[key.Item1]},#{vtx[key.Item2]},#{line},.T.)");
        }

        var faceIds = new List<int>();
        foreach (var poly in faces)
        {
            var oes = new List<int>();
            for (int i = 0; i < poly.Length; i++)
            {
                int a = poly[i], b = poly[(i + 1) % poly.Length];
                // .T. when the face walks the edge from the lower to the higher index, as stored;
                // a face walking 5 to 2 over stored edge 2 to 5 gets .F.
                oes.Add(E($"ORIENTED_EDGE('',*,*,#{Edge(a, b)},{(a < b ? ".T." : ".F.")})"));
            }
            int loop = E("EDGE_LOOP('',(" + string.Join(",", oes.Select(o => "#" + o)) + "))");
            int bound = E($"FACE_OUTER_BOUND('',#{loop},.T.)");
            var o0 = mesh.Vertices[poly[0]];
            // The plane normal comes from the first three face vertices, so vertex order must
            // follow the outward winding for the .T. face sense below. uy along the first edge
            // serves as the reference direction.
            var ux = (mesh.Vertices[poly[1]] - o0).Cross(mesh.Vertices[poly[2]] - o0).Normalized();
            var uy = (mesh.Vertices[poly[1]] - o0).Normalized();
            int axis = E($"AXIS2_PLACEMENT_3D('',#{E("CARTESIAN_POINT(''," + FormatPoint(o0) + ")")},#{Dir(ux)},#{Dir(uy)})");
            int plane = E($"PLANE('',#{axis})");
            faceIds.Add(E($"ADVANCED_FACE('',(#{bound}),#{plane},.T.)"));
        }

        int shell = E("CLOSED_SHELL('',(" + string.Join(",", faceIds.Select(f => "#" + f)) + "))");
        int solid = E($"MANIFOLD_SOLID_BREP('{name}',#{shell})");
        int ax = E($"AXIS2_PLACEMENT_3D('',#{E("CARTESIAN_POINT('',(0.,0.,0.))")},#{Dir(Vec3.UnitZ)},#{Dir(Vec3.UnitX)})");
        // Pairs the solid with a world placement at the origin, in the millimetre and uncertainty
        // context.
        int shape = E($"ADVANCED_BREP_SHAPE_REPRESENTATION('{name}',(#{ax},#{solid}),#{repCtx})");

        // The product chain ties the shape to a part definition so AP214 readers find the body.
        int app = E("APPLICATION_CONTEXT('core data for automotive mechanical design processes')");
        E($"APPLICATION_PROTOCOL_DEFINITION('international standard','automotive_design',2000,#{app})");
        int appCtx = E($"PRODUCT_CONTEXT('',#{app},'mechanical')");
        int product = E($"PRODUCT('{name}','{name}','',(#{appCtx}))");
        int pdf = E($"PRODUCT_DEFINITION_FORMATION('','',#{product})");
        int pd = E($"PRODUCT_DEFINITION_CONTEXT('part definition',#{app},'design')");
        int pdn = E($"PRODUCT_DEFINITION('design','',#{pdf},#{pd})");
        int pds = E($"PRODUCT_DEFINITION_SHAPE('','',#{pdn})");
        E($"SHAPE_DEFINITION_REPRESENTATION(#{pds},#{shape})");

        // The doubled braces in the interpolated schema string emit literal braces.
        return "ISO-10303-21;\nHEADER;\n" +
               $"FILE_DESCRIPTION(('RALRAVIK sample solid'),'2;1');\n" +
               $"FILE_NAME('{name}.step','2026-10-11T00:00:00',('RALRAVIK Slicer'),('Sample Works'),'RALRAVIK Engine StepWriter','RALRAVIK Engine','');\n" +
               $"FILE_SCHEMA(('AUTOMOTIVE_DESIGN {{ 1 0 10303 214 1 1 1 1 }}'));\nENDSEC;\nDATA;\n" +
               sb + "ENDSEC;\nEND-ISO-10303-21;\n";
    }
}
