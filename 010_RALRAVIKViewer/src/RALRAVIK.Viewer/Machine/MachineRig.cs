/*
 * Builds a HelixToolkit scene graph for the machine from a MachineDefinition: one group node per
 * named group, nested under its parent, with each mesh placed under its group and coloured by
 * material class. SetPose writes joint transforms into those nodes and into a local-matrix map.
 * World walks that map up the parent chain to get a group's world matrix, which TipWorld and
 * TipError use to compare the rendered tip with the kinematics model. A tip marker sphere rides on
 * group b, and Collision swaps the materials of the meshes in group b.
 */
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Internal;
using RALRAVIK.Viewer.Rendering;
using SharpDX;
using CModel = HelixToolkit.SharpDX.Core.MeshGeometry3D;
using Tr3 = RALRAVIK.Contracts.Transform3;
using WMedia = System.Windows.Media;
using WPoint = System.Windows.Media.Media3D.Point3D;
using WVec = System.Windows.Media.Media3D.Vector3D;
using WMatrix = System.Windows.Media.Media3D.Matrix3D;
using SColor4 = SharpDX.Color4;
using SVec3 = SharpDX.Vector3;

namespace RALRAVIK.Viewer.Machine;

/// <summary>Scene-graph of head / Z carriage / table / B / C with FK, tip marker, and a collision tint on
/// the head.</summary>
internal sealed class MachineRig
{
    /// <summary>
    /// For each definition group, node holds its scene group and local holds the matrix last set by
    /// SetPose, which stays Identity until a joint moves it.
    /// </summary>
    readonly Dictionary<string, GroupModel3D> node = new();
    readonly Dictionary<string, WMatrix> local = new();
    /// <summary>
    /// Head meshes paired with their original materials, so Collision can restore them.
    /// </summary>
    readonly List<(MeshGeometryModel3D m, Material mat)> headModels = new();
    readonly List<MeshGeometryModel3D> allModels = new();
    readonly PhongMaterial collisionMat;
    bool collision;

    // Colour and specular weight per material class; unknown classes fall back to magenta.
    static readonly Dictionary<string, (uint rgb, float specular)> ClassColour = new()
    {
        ["aluminium"] = (0xC3C8CD, 0.5f), ["steel"] = (0xB7BDC3, 0.8f), ["black"] = (0x2A2D31, 0.2f),
        ["brass"] = (0xD2A646, 0.8f), ["PEI"] = (0xC9A55A, 0.1f), ["heater"] = (0xE0592C, 0.1f),
        ["belt"] = (0x1A1B1D, 0.05f), ["PCB"] = (0x1F5A3A, 0.15f), ["cork"] = (0x93714C, 0f),
        ["red"] = (0xCC2430, 0.1f), ["printed"] = (0x3B4148, 0.05f), ["felt"] = (0x8D8F8A, 0f),
    };

    public GroupModel3D Root { get; }
    public MachineDefinition Def { get; }
    public MeshGeometryModel3D TipMarker { get; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
    public double B { get; private set; }
    public double C { get; private set; }

    public MachineRig(MachineDefinition def)
    {
        Def = def;
        // Machine meshes take no part in hit-testing.
        Root = new GroupModel3D { IsHitTestVisible = false };

        // Order groups so each parent is created before its children.
        var order = new List<string>();
        // Depth-first visit: a parent absent from Groups counts as no parent, and a group reached
        // twice is added only once.
        void Visit(string k)
        {
            if (order.Contains(k)) return;
            var p = def.Groups[k].Parent;
            if (p is not null && def.Groups.ContainsKey(p)) Visit(p);
            order.Add(k);
        }
        foreach (var k in def.Groups.Keys) Visit(k);

        foreach (var k in order)
        {
            var g = new GroupModel3D { IsHitTestVisible = false };
            node[k] = g;
            local[k] = WMatrix.Identity;
            var parent = def.Groups[k].Parent;
            // A group whose parent is missing from node attaches to Root.
            if (parent is not null && node.TryGetValue(parent, out var p)) p.Children.Add(g);
            else Root.Children.Add(g);
        }

        // One shared material per distinct class.
        var materialCache = new Dictionary<string, PhongMaterial>();
        foreach (var ((grp, cls), geo) in def.Meshes)
        {
            if (!materialCache.TryGetValue(cls, out var mat))
            {
                // For example, steel gives diffuse 0xB7BDC3, specular 0.15 + 0.5·0.8 = 0.55 and
                // shininess 20 + 60·0.8 = 68; ambient is always a quarter of the diffuse colour.
                var (rgb, spec) = ClassColour.TryGetValue(cls, out var cc) ? cc : (0xFF00FFu, 0f);
                var diff = Conv.C4(rgb);
                materialCache[cls] = mat = new PhongMaterial
                {
                    DiffuseColor = diff,
                    AmbientColor = new SColor4(diff.Red * 0.25f, diff.Green * 0.25f, diff.Blue * 0.25f, 1),
                    SpecularColor = new SColor4(0.15f + 0.5f * spec, 0.15f + 0.5f * spec, 0.15f + 0.5f * spec, 1),
                    SpecularShininess = 20 + 60 * spec,
                };
            }
            var mm = new MeshGeometryModel3D { Geometry = geo, Material = mat, IsHitTestVisible = false, CullMode = SharpDX.Direct3D11.CullMode.Back };
            // A mesh that doesn't name one of our groups belongs to the fixed frame — root.
            if (node.TryGetValue(grp, out var parentGroup)) parentGroup.Children.Add(mm);
            else Root.Children.Add(mm);
            allModels.Add(mm);
            // Only meshes assigned to group b are tinted on collision.
            if (grp == "b") headModels.Add((mm, mat));
        }

        var tip = new MeshAcc();
        // TipHome is the same point TipWorld maps through group b's world matrix, so the sphere
        // follows the head once it is parented below b.
        MeshFactory.Sphere(tip, def.TipHome, 1.2f);
        TipMarker = new MeshGeometryModel3D
        {
            Geometry = tip.ToMesh(), IsHitTestVisible = false,
            Material = new PhongMaterial { DiffuseColor = new SColor4(1, 0.39f, 0.06f, 1), EmissiveColor = new SColor4(1f, 0.39f, 0.06f, 1) },
        };
        // Parent under `b` so it translates/tilts/swivels with the head.
        if (node.TryGetValue("b", out var head)) head.Children.Add(TipMarker);

        collisionMat = new PhongMaterial
        {
            DiffuseColor = new SColor4(0.95f, 0.12f, 0.10f, 1),
            EmissiveColor = new SColor4(0.45f, 0.02f, 0.02f, 1),
            SpecularColor = new SColor4(0.3f, 0.3f, 0.3f, 1),
            SpecularShininess = 20,
        };
        // Puts every movable joint at zero and records that pose in X through C.
        SetPose(0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Write-only; sets the shadow flag on every machine mesh, but not on the tip marker.
    /// </summary>
    public bool ThrowShadows
    {
        set
        {
            foreach (var m in allModels) m.IsThrowingShadow = value;
        }
    }

    public void SetPose(double x, double y, double z, double b, double c)
    {
        X = x; Y = y; Z = z; B = b; C = c;
        foreach (var (g, j) in Def.Groups)
        {
            // Groups whose variable is not one of the five axes, or whose joint is fixed, keep
            // their current transform and local matrix.
            var qv = j.Variable switch { "X" => x, "Y" => y, "Z" => z, "B" => b, "C" => c, _ => double.NaN };
            if (double.IsNaN(qv) || j.Joint == "fixed") continue;
            WMatrix m;
            if (j.Joint == "prismatic")
            {
                m = WMatrix.Identity;
                // A prismatic joint translates by axis × value; for example, axis (1,0,0) with X =
                // 12 moves the group 12 units along X.
                m.Translate(new WVec(j.Axis.X * qv, j.Axis.Y * qv, j.Axis.Z * qv));
            }
            else
            {
                // Any other joint type rotates by value degrees about its axis through the joint
                // origin.
                m = Conv.RotationAbout(new WVec(j.Axis.X, j.Axis.Y, j.Axis.Z), qv, new WPoint(j.Origin.X, j.Origin.Y, j.Origin.Z));
            }
            local[g] = m;
            node[g].Transform = new System.Windows.Media.Media3D.MatrixTransform3D(m);
        }
    }

    public WMatrix World(string group)
    {
        var w = WMatrix.Identity;
        string? k = group;
        // Multiplying the child's matrix first and then each parent's gives child·parent·…, the
        // WPF row-vector order in which a point is moved by the child before its ancestors; the
        // walk stops at a name not found in Groups.
        while (k is not null && Def.Groups.TryGetValue(k, out var j)) { w *= local[k]; k = j.Parent; }
        return w;
    }

    /// <summary>
    /// The table frame is group c's world matrix, or Identity when there is no c group.
    /// </summary>
    public WMatrix TableWorld => Def.Groups.ContainsKey("c") ? World("c") : WMatrix.Identity;

    public Vec3 TipWorld()
    {
        var p = new WPoint(Def.TipHome.X, Def.TipHome.Y, Def.TipHome.Z);
        // Without a b group, the home point is returned unmoved.
        return Conv.V(Def.Groups.ContainsKey("b") ? World("b").Transform(p) : p);
    }

    public double TipError(IKinematics kin)
    {
        // The Forward result is mapped through the table's world matrix before its distance to the
        // rendered tip is measured, so zero means the scene graph and the kinematics agree at the
        // current pose.
        var (ideal, _) = kin.Forward(X, Y, Z, B, C);
        var inWorld = TableWorld.Transform(new WPoint(ideal.X, ideal.Y, ideal.Z));
        return Vec3.Distance(TipWorld(), Conv.V(inWorld));
    }

    /// <summary>Red while a collision is flagged, reverting to the original materials when clear.</summary>
    public bool Collision
    {
        get => collision;
        set
        {
            // Unchanged values return early, so head materials are reassigned only when the flag
            // flips.
            if (collision == value) return;
            collision = value;
            foreach (var (m, original) in headModels) m.Material = value ? collisionMat : original;
        }
    }
}
