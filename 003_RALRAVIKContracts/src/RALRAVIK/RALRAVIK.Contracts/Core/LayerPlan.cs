namespace RALRAVIK.Contracts;

/// <summary>A layer = an ordered set of surfaces (one XY layer classically;<br/>
/// several in an n-surface layer).</summary>
public sealed record LayerPlan(IReadOnlyList<ILayerSurface> Surfaces,
    string Strategy, IReadOnlyList<string> Notes);
