using RALRAVIK.Contracts;

namespace RALRAVIK.Viewer.Rendering;

/// <summary>
/// Per-instance attributes for path rendering. <c>NaN</c> in the fan/temp slots means "no such value recorded".
/// </summary>
internal readonly record struct PathInfo(
    PathRole Role,
    float Width,
    float Height,
    float Speed,
    float Flow,
    int Layer,
    float Fan = float.NaN,
    float Temp = float.NaN,
    int Tool = 0,
    int Obj = -1,
    bool Tower = false);
