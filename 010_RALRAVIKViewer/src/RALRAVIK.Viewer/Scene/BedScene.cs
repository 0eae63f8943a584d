/*
 * Builds the fixed bed scene for a machine model: a textured square sheet on a thin base slab, a
 * round table with a centre post, two line grids, an origin marker and two wireframe work
 * envelopes, all placed under one Root group. The constructor creates every mesh and line set
 * once. After that, ShowTable, ShowGrid, SetEnvelope and ApplyTheme change only visibility and
 * line colours. Inside tests a point against the chosen envelope kind with a tolerance, without
 * using the drawn geometry.
 */
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using System.Windows.Media;
using RALRAVIK.Viewer.Rendering;
using RALRAVIK.Viewer.Internal;
using Color = System.Windows.Media.Color;

namespace RALRAVIK.Viewer.Scene;

/// <summary>
/// 加工台与标定纸：方形标定纸 + 底板、圆形台面、10mm/50mm 网格、原点标记与工作包络（圆柱/长方体）。
/// </summary>
internal sealed class BedScene
{
    /// <summary>
    /// Holds half the bed size and is passed by ref into GridLines, so the grid spans the same
    /// extent as the sheet.
    /// </summary>
    private struct HalfExtent
    {
        public float h;
    }

    private readonly MeshGeometryModel3D sheetEdge, table;
    private readonly LineGeometryModel3D minor, major, marker, envCyl, envBox;
    private readonly PhongMaterial sheetMat;
    /// <summary>
    /// The sheet is the only child of Root with hit testing on, and its Tag "bed" lets picks on it
    /// be recognised.
    /// </summary>
    public MeshGeometryModel3D Sheet { get; }
    public GroupModel3D Root { get; } = new();
    public double BedSize { get; }
    public double EnvRadius { get; }
    public double EnvHeight { get; }

    public BedScene(RALRAVIK.Contracts.MachineModel m)
    {
        // The radius is half the work diameter, so a diameter of 300 gives EnvRadius 150.
        BedSize = m.BedSize; EnvRadius = m.WorkDiameter / 2.0; EnvHeight = m.WorkHeight;
        HalfExtent half;
        // For example, BedSize 250 gives h = 125, so the sheet runs from -125 to 125 in X and Y.
        half.h = (float)BedSize / 2f;

        // —— 标定纸：方形
        var sa = new MeshAcc { WithTex = true };
        // V runs from 1 at -Y to 0 at +Y, so the top row of the texture lands on the +Y edge.
        int s0 = sa.V(new Vector3(-half.h, -half.h, 0), Vector3.UnitZ, new Vector2(0, 1));
        int s1 = sa.V(new Vector3(half.h, -half.h, 0), Vector3.UnitZ, new Vector2(1, 1));
        int s2 = sa.V(new Vector3(half.h, half.h, 0), Vector3.UnitZ, new Vector2(1, 0));
        int s3 = sa.V(new Vector3(-half.h, half.h, 0), Vector3.UnitZ, new Vector2(0, 0));
        // Both triangles are wound counter-clockwise as seen from +Z, which matches the +Z
        // normals.
        sa.Tri(s0, s1, s2); sa.Tri(s0, s2, s3);
        sheetMat = new PhongMaterial
        {
            DiffuseColor = new Color4(1, 1, 1, 1f),
            AmbientColor = new Color4(.35f, .35f, .35f, 1),
            SpecularColor = new Color4(.12f, .12f, .12f, 1),
            SpecularShininess = 12,
            DiffuseMap = new TextureModel(PeiTexturePng(), true),
            RenderShadowMap = true,
        };
        Sheet = new MeshGeometryModel3D { Geometry = sa.ToMesh(), Material = sheetMat, IsHitTestVisible = true, Tag = "bed" };

        // —— 标定纸底板（与标定纸等大，厚 1.5）
        var ba = new MeshAcc();
        // Centred at z -0.77 with thickness 1.5, the slab spans about -1.52 to -0.02, so its top
        // stays just under the sheet at z 0 and the faces do not overlap.
        MeshFactory.Box(ba, new Vector3(0, 0, -0.77f), new Vector3(half.h * 2f, half.h * 2f, 1.5f));
        sheetEdge = new MeshGeometryModel3D
        {
            Geometry = ba.ToMesh(),
            IsHitTestVisible = false,
            Material = new PhongMaterial
            {
                DiffuseColor = Conv.C4(0x7A6033, 1f),
                SpecularColor = new Color4(.1f, .1f, .1f, 1),
            },
        };

        // —— 台面
        var ta = new MeshAcc();
        // 台面：圆柱体 + 中心柱
        MeshFactory.Cylinder(ta, new Vector3(0, 0, -9.5f), Vector3.UnitZ, 140f, 0, 16f, 96);
        MeshFactory.Cylinder(ta, new Vector3(0, 0, -30f), Vector3.UnitZ, 45f, 0, 26f, 48);      // 中心柱
        table = new MeshGeometryModel3D
        {
            Geometry = ta.ToMesh(),
            Material = new PhongMaterial
            {
                DiffuseColor = Conv.C4(0x8E959C, 1f),
                SpecularColor = new Color4(.50f, .50f, .50f, 1),
                SpecularShininess = 40,
                RenderShadowMap = true,
            },
            IsHitTestVisible = false,
        };

        // —— 10mm / 50mm 网格
        minor = new LineGeometryModel3D { Geometry = GridLines(10f, .03f, ref half), Thickness = .6, IsHitTestVisible = false };
        // The grids sit at z 0.03 and 0.05 above the sheet, and the major grid is higher because
        // every 50 mm line also falls on the 10 mm grid.
        major = new LineGeometryModel3D { Geometry = GridLines(50f, .05f, ref half), Thickness = 1.2, IsHitTestVisible = false };

        // —— 原点坐标轴：X 红、Y 绿、Z 蓝
        var acc = new LineAcc { pos = new Vector3Collection(), idx = new IntCollection(), col = new Color4Collection() };
        // Here y is used as a height on Z, not as a Y coordinate.
        float y = .08f;   // 略高于纸面
        Seg(new Vector3(0, 0, y), new Vector3(25f, 0, y), new Color4(.9f, .15f, .1f, 1), ref acc);
        Seg(new Vector3(0, 0, y), new Vector3(0, 25f, y), new Color4(.1f, .7f, .2f, 1), ref acc);
        Seg(new Vector3(0, 0, y), new Vector3(0, 0, 25f), new Color4(.15f, .35f, .95f, 1), ref acc);
        // 原点圆
        var ck = new Color4(.15f, .15f, .15f, 1);
        // Draws the origin circle of radius 6 as 48 chords.
        for (int i = 0; i < 48; i++)
        {
            double a0 = 2 * Math.PI * i / 48, a1 = 2 * Math.PI * (i + 1) / 48;
            Seg(new Vector3((float)(6 * Math.Cos(a0)), (float)(6 * Math.Sin(a0)), y),
                new Vector3((float)(6 * Math.Cos(a1)), (float)(6 * Math.Sin(a1)), y), ck, ref acc);
        }
        // 十字刻线
        Seg(new Vector3(-9f, 0, y), new Vector3(-3f, 0, y), ck, ref acc);
        // Tick marks run only on the -X and -Y sides, from -9 to -3, because the coloured axes
        // cover the positive side.
        Seg(new Vector3(0, -9f, y), new Vector3(0, -3f, y), ck, ref acc);
        marker = new LineGeometryModel3D
        {
            Geometry = new LineGeometry3D { Positions = acc.pos, Indices = acc.idx, Colors = acc.col },
            Color = Colors.White, Thickness = 2, IsHitTestVisible = false
        };

        // —— 工作包络：+Z 向圆柱（z = 0~高度）
        var ea = new LineAcc { pos = new Vector3Collection(), idx = new IntCollection() };
        float r = (float)EnvRadius, hgt = (float)EnvHeight;
        const int N = 96;
        // Draws three rings, at the bottom, middle and top of the envelope, each with 96 chords;
        // every chord adds two new vertices, so no vertex is shared.
        foreach (float z in new[] { 0f, hgt / 2, hgt })
            for (int i = 0; i < N; i++)
            {
                double a0 = 2 * Math.PI * i / N, a1 = 2 * Math.PI * (i + 1) / N;
                ea.idx.Add(ea.pos.Count); ea.pos.Add(new Vector3(r * (float)Math.Cos(a0), r * (float)Math.Sin(a0), z));
                ea.idx.Add(ea.pos.Count); ea.pos.Add(new Vector3(r * (float)Math.Cos(a1), r * (float)Math.Sin(a1), z));
            }
        // Adds 16 vertical lines, one every 22.5 degrees, joining the bottom ring to the top ring.
        for (int i = 0; i < 16; i++)
        {
            double a = 2 * Math.PI * i / 16;
            ea.idx.Add(ea.pos.Count); ea.pos.Add(new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), 0));
            ea.idx.Add(ea.pos.Count); ea.pos.Add(new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), hgt));
        }
        envCyl = new LineGeometryModel3D { Geometry = new LineGeometry3D { Positions = ea.pos, Indices = ea.idx }, Thickness = 1, IsHitTestVisible = false };

        // —— 工作包络：长方体（250×250×250，z = 0~250）
        var eb = new LineAcc { pos = new Vector3Collection(), idx = new IntCollection() };
        // The box half-size of 125 and height of 250 are fixed and do not come from the machine
        // model.
        float bh = 125f;
        var corners = new List<Vector3>();
        foreach (float x in new[] { -bh, bh }) foreach (float yv in new[] { -bh, bh }) foreach (float z in new[] { 0f, 250f })
                    corners.Add(new Vector3(x, yv, z));
        // Checks all 28 corner pairs and keeps only those that differ on exactly one axis, which
        // gives the 12 box edges.
        for (int i = 0; i < 8; i++) for (int j = i + 1; j < 8; j++)
            {
                var dif = corners[i] - corners[j];
                // 轴向棱线：恰好 1 维非零
                int nz = (dif.X != 0 ? 1 : 0) + (dif.Y != 0 ? 1 : 0) + (dif.Z != 0 ? 1 : 0);
                if (nz == 1)
                { eb.idx.Add(eb.pos.Count); eb.pos.Add(corners[i]); eb.idx.Add(eb.pos.Count); eb.pos.Add(corners[j]); }
            }
        // The box starts collapsed, so only the cylinder shows until SetEnvelope is called.
        envBox = new LineGeometryModel3D { Geometry = new LineGeometry3D { Positions = eb.pos, Indices = eb.idx }, Thickness = 1, IsHitTestVisible = false, Visibility = System.Windows.Visibility.Collapsed };

        foreach (Element3D e in new Element3D[] { table, sheetEdge, Sheet, minor, major, marker, envCyl, envBox })
            Root.Children.Add(e);
        // Sets the light-theme line colours at once, so the grid and envelopes have colours before
        // any theme switch.
        ApplyTheme(false);
    }

    /// <summary>线段辅助（两点一段）</summary>
    private static void Seg(Vector3 p, Vector3 q, Color4 cc, ref LineAcc a)
    {
        // Each call adds two new vertices with the same colour, so the accumulator must have a
        // colour collection.
        a.idx.Add(a.pos.Count); a.pos.Add(p); a.col.Add(cc);
        a.idx.Add(a.pos.Count); a.pos.Add(q); a.col.Add(cc);
    }

    /// <summary>
    /// Both properties are write-only, so callers cannot read back the current visibility.
    /// </summary>
    public bool ShowTable { set => table.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
    public bool ShowGrid { set => minor.Visibility = major.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }

    public void SetEnvelope(bool show, EnvelopeKind kind)
    {
        // Each envelope shows only when show is true and its kind matches, so any other kind hides
        // both.
        envCyl.Visibility = show && kind == EnvelopeKind.Cylinder ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        envBox.Visibility = show && kind == EnvelopeKind.ThreeAxisBox ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    public void ApplyTheme(bool dark)
    {
        // Only grid and envelope colours change with the theme; the marker keeps its per-vertex
        // colours.
        minor.Color = dark ? Color.FromRgb(0x6E, 0x5A, 0x34) : Color.FromRgb(0xA8, 0x86, 0x48);
        major.Color = dark ? Color.FromRgb(0x8E, 0x76, 0x46) : Color.FromRgb(0x86, 0x66, 0x30);
        var env = dark ? Color.FromRgb(0x5A, 0xA9, 0xE6) : Color.FromRgb(0x0B, 0x66, 0xA1);
        envCyl.Color = env; envBox.Color = env;
    }

    /// <summary>工作包络裁检（圆柱/长方体）</summary>
    public bool Inside(RALRAVIK.Contracts.Vec3 p, EnvelopeKind kind, double tol = 1e-3)
    {
        // The height check applies to both kinds and allows a range of -tol to EnvHeight + tol.
        if (p.Z < -tol || p.Z > EnvHeight + tol) return false;
        // The cylinder test compares squared distances, so no square root is needed: radius 150
        // and point (100, 110) give 22100 ≤ about 22500.3, which is inside. Any kind other than
        // Cylinder takes the box branch with fixed ±125 limits.
        return kind == EnvelopeKind.Cylinder
            ? p.X * p.X + p.Y * p.Y <= (EnvRadius + tol) * (EnvRadius + tol)
            : Math.Abs(p.X) <= 125.0 + tol && Math.Abs(p.Y) <= 125.0 + tol;
    }

    /// <summary>掉漆 PEI+GF 纹理 512²（grain 噪点+斑剥）</summary>
    private static MemoryStream PeiTexturePng()
    {
        // Uses four bytes per pixel, so 512 × 512 × 4 = 1,048,576 bytes.
        int n = 512; var px = new byte[n * n * 4];
        // The fixed seed makes the texture the same on every run.
        var rnd = new Random(250);
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // The base brightness is in [0.92, 0.98); about 1.5% of pixels are darkened to 82%
                // and about 1.2% are brightened by 7%.
                double g = 0.920 + 0.060 * rnd.NextDouble();
                double r = rnd.NextDouble();
                if (r > 0.985) g *= 0.82; else if (r < 0.012) g *= 1.07;
                double rr = 201 * g, gg = 162 * g, bb = 90 * g;
                int i = (y * n + x) * 4;
                // Bytes are written blue, green, red, alpha to match Bgra32, and the clamp keeps
                // each channel in byte range.
                px[i] = (byte)Math.Clamp(bb, 0, 255); px[i + 1] = (byte)Math.Clamp(gg, 0, 255); px[i + 2] = (byte)Math.Clamp(rr, 0, 255); px[i + 3] = 255;
            }
        var bmp = System.Windows.Media.Imaging.BitmapSource.Create(n, n, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, n * 4);
        var pngE = new System.Windows.Media.Imaging.PngBitmapEncoder();
        pngE.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // The position is reset to 0 so the texture reader starts at the PNG header, and the
        // stream is handed to the caller.
        var ms = new MemoryStream(); pngE.Save(ms); ms.Position = 0; return ms;
    }

    /// <summary>
    /// Lines go outward from 0 in step-sized steps, mirrored to ±v, and each spans the full ±h.
    /// With h 125 and step 50 this gives lines at -100, -50, 0, 50 and 100 on both axes. The 1e-3
    /// margin keeps a line that sits exactly on the edge despite float rounding.
    /// </summary>
    private static LineGeometry3D GridLines(float step, float z, ref HalfExtent a)
    {
        var pos = new Vector3Collection(); var idx = new IntCollection();
        // 经纬成对
        for (float v = 0.0f; v <= a.h + 1e-3f; v += step)
            foreach (float s in v == 0 ? new[] { 1f } : new[] { 1f, -1f })
            {
                idx.Add(pos.Count); pos.Add(new Vector3(s * v, -a.h, z));
                idx.Add(pos.Count); pos.Add(new Vector3(s * v, a.h, z));
                idx.Add(pos.Count); pos.Add(new Vector3(-a.h, s * v, z));
                idx.Add(pos.Count); pos.Add(new Vector3(a.h, s * v, z));
            }
        return new LineGeometry3D { Positions = pos, Indices = idx };
    }

    /// <summary>
    /// The envelope accumulators leave col unset, so they are filled directly and not through Seg.
    /// </summary>
    private struct LineAcc
    {
        public IntCollection idx;
        public Vector3Collection pos;
        public Color4Collection col;
    }
}
/// <summary>Gizmo 手柄（操作模式 + 轴）</summary>
internal sealed record GizmoHandle(GizmoMode Op, int Axis);
