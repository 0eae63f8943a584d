// Stand-in for the HelixToolkit renderer (HelixToolkit.SharpDX.Core): only the members RALRAVIK.Viewer calls; nothing is rendered.
using System.IO;
using SharpDX;

namespace HelixToolkit.SharpDX.Core;

/// <summary>Vertex and index buffers of a model. The buffers are read where they stand, so the Update calls have nothing to upload.</summary>
public abstract class Geometry3D
{
    public Vector3Collection? Positions { get; set; }
    public IntCollection? Indices { get; set; }
    public Color4Collection? Colors { get; set; }
    public bool IsDynamic { get; set; }
    public int PreDefinedIndexCount { get; set; }
    public void UpdateTriangles() { }
    public void UpdateColors() { }
}

public class MeshGeometry3D : Geometry3D
{
    public IntCollection? TriangleIndices { get => Indices; set => Indices = value; }
    public Vector3Collection? Normals { get; set; }
    public Vector2Collection? TextureCoordinates { get; set; }
}

public class LineGeometry3D : Geometry3D { }

public class PointGeometry3D : Geometry3D { }

/// <summary>One billboard label.</summary>
public sealed class TextInfo
{
    public TextInfo(string text, Vector3 origin) { Text = text; Origin = origin; }
    public string Text { get; set; }
    public Vector3 Origin { get; set; }
    public Color4 Foreground { get; set; } = new(0, 0, 0, 1);
    public float Scale { get; set; } = 1;
}

public class BillboardText3D : Geometry3D
{
    public List<TextInfo> TextInfo { get; } = new();
}

/// <summary>A texture read from a stream.</summary>
public sealed class TextureModel
{
    public TextureModel(Stream stream, bool autoCloseStream = false) { Stream = stream; }
    public Stream Stream { get; }
}

/// <summary>One ray hit: the element hit, its distance along the ray, the world normal and the hit triangle's vertex indices.</summary>
public sealed class HitTestResult
{
    public object? ModelHit { get; set; }
    public Vector3 NormalAtHit { get; set; }
    public Tuple<int, int, int>? TriangleIndices { get; set; }
    public double Distance { get; set; }
}
