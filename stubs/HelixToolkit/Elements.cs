// Stand-in for the HelixToolkit renderer (HelixToolkit.Wpf.SharpDX): only the members RALRAVIK.Viewer calls; nothing is rendered.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Media3D;
using HelixToolkit.SharpDX.Core;
using SharpDX;
using Geometry3D = HelixToolkit.SharpDX.Core.Geometry3D;
using SharpDX.Direct3D11;
using Color = System.Windows.Media.Color;

namespace HelixToolkit.Wpf.SharpDX;

/// <summary>A scene element: visibility, transform, hit-test flag and a user tag.</summary>
public abstract class Element3D : IDisposable
{
    /// <summary>
    /// Plain auto-properties in this stub, while HelixToolkit's elements are WPF framework elements
    /// with dependency properties, so setting one here raises no change notification, supports no
    /// binding and redraws nothing.
    /// </summary>
    public Visibility Visibility { get; set; } = Visibility.Visible;
    public Transform3D Transform { get; set; } = Transform3D.Identity;
    public bool IsHitTestVisible { get; set; } = true;
    public object? Tag { get; set; }
    /// <summary>Names of the post effects (e.g. a border highlight) applied to this element.</summary>
    public string PostEffects { get; set; } = "";
    /// <summary>
    /// Disposing does nothing here, since the stub holds no render resources to release.
    /// </summary>
    public virtual void Dispose() { }
}

public abstract class GroupElement3D : Element3D
{
    public ObservableCollection<Element3D> Children { get; } = new();
}

public class GroupModel3D : GroupElement3D { }

/// <summary>A group drawn over everything else when <see cref="EnableTopMost"/> is set.</summary>
public class TopMostGroup3D : GroupElement3D
{
    public bool EnableTopMost { get; set; }
}

public abstract class GeometryModel3D : Element3D
{
    public Geometry3D? Geometry { get; set; }
    public bool IsTransparent { get; set; }
    public int DepthBias { get; set; }
    public double SlopeScaledDepthBias { get; set; }
    public bool IsThrowingShadow { get; set; }
}

public abstract class MaterialGeometryModel3D : GeometryModel3D
{
    public Material? Material { get; set; }
    public CullMode CullMode { get; set; } = CullMode.None;
}

public class MeshGeometryModel3D : MaterialGeometryModel3D { }

public class LineGeometryModel3D : GeometryModel3D
{
    public Color Color { get; set; } = System.Windows.Media.Colors.Black;
    public double Thickness { get; set; } = 1;
    public double Smoothness { get; set; }
}

public class PointGeometryModel3D : GeometryModel3D
{
    public Color Color { get; set; } = System.Windows.Media.Colors.Black;
    public Size Size { get; set; } = new(4, 4);
}

public class BillboardTextModel3D : GeometryModel3D { }

public abstract class Light3D : Element3D
{
    public Color Color { get; set; } = System.Windows.Media.Colors.White;
}

public class AmbientLight3D : Light3D { }

public class DirectionalLight3D : Light3D
{
    public Vector3D Direction { get; set; } = new(0, 0, -1);
}

public abstract class Material { }

public class PhongMaterial : Material
{
    public Color4 DiffuseColor { get; set; } = new(1, 1, 1, 1);
    public Color4 AmbientColor { get; set; } = new(0, 0, 0, 1);
    public Color4 SpecularColor { get; set; } = new(0, 0, 0, 1);
    public Color4 EmissiveColor { get; set; } = new(0, 0, 0, 1);
    public float SpecularShininess { get; set; } = 1;
    public TextureModel? DiffuseMap { get; set; }
    public bool RenderShadowMap { get; set; }
    public bool EnableFlatShading { get; set; }
    public float VertexColorBlendingFactor { get; set; }
}

public class DiffuseMaterial : Material
{
    public Color4 DiffuseColor { get; set; } = new(1, 1, 1, 1);
    public bool EnableUnLit { get; set; }
    public float VertexColorBlendingFactor { get; set; }
}
