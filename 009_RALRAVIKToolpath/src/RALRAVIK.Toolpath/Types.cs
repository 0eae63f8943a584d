/*
 * Layers sharing one surface, each paired with its object, plus the paths generated for them.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath;

/// 一个工作组：共用同一曲面的若干层及其生成的路径
internal sealed class LayerGroup
{
    public required ILayerSurface Surface;
    public List<(ObjectJob Obj, LayerJob Layer)> Members = [];
    public List<Path2> Paths = [];
}
