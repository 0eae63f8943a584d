using System.Windows.Input;
using RALRAVIK.Contracts;

namespace RALRAVIK.Viewer;

/// <summary>What lies under a screen point: the object, its volume and mesh triangle (-1 when none), the point and
/// the surface normal in part coordinates.</summary>
public sealed record PickResult(ModelObject? Object, int VolumeIndex, int TriangleIndex, Vec3 Point, Vec3 Normal)
{
    public static readonly PickResult None = new(null, -1, -1, Vec3.Zero, Vec3.Zero);
}

/// <summary>Raised on a click in the viewport, with what was under the pointer.</summary>
public sealed class PickedEventArgs(PickResult pick, MouseButton button) : EventArgs
{
    public PickResult Pick { get; } = pick;
    public MouseButton Button { get; } = button;
}

/// <summary>Raised in lay-on-face mode with the picked face and its coplanar triangles; set <see cref="Handled"/> to
/// keep the viewport from laying the object on it.</summary>
public sealed class FacePickedEventArgs(PickResult pick, List<int> region) : EventArgs
{
    public PickResult Pick { get; } = pick;
    public List<int> Region { get; } = region;
    public bool Handled { get; set; }
}

/// <summary>Size of the loaded toolpath preview and the time its last build, upload, range and colour passes took.</summary>
public sealed record PreviewStats(int Layers, int Segments, int Vertices, int Travels, int Chunks, int VisibleSegments,
    int TubeSegmentsBuilt, double BuildMs, double UploadMs, double LastIndexUpdateMs, double LastColorUpdateMs);

/// <summary>Average time between rendered frames.</summary>
public sealed record FrameStats(double AvgMs);
