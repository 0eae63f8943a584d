using RALRAVIK.Contracts;
using System.Collections.Generic;

namespace RALRAVIK.Slicing;

/// <summary>
/// The engine-internal members of a sliced layer around the wire-shared
/// <see cref="LayerSlice"/>.
/// </summary>
/// <remarks>
/// The wire type is the data contract's output model; the engine accrues
/// things the output model does not carry. This class owns that side-band,
/// reached through <see cref="SliceAnnotations.Extras"/>.
///
/// <para>
/// Members that are plain per-layer data on <see cref="LayerSlice"/> (the
/// slice's own <see cref="LayerSlice.Warnings"/>, the support
/// enforcer/blocker bands and the seam enforce/block lists) are forwarded
/// to the slice rather than copied here.
/// </para>
/// </remarks>
public sealed class LayerExtras
{
    /// <summary>
    /// The forwarding members read the slice's lists on each access rather than caching them. A
    /// list later swapped out on the slice is therefore what callers see, and mutations through
    /// these members land in the wire model.
    /// </summary>
    private readonly LayerSlice slice;

    /// <summary>Modifier volume areas on this layer.</summary>
    public List<ModifierArea> Modifiers { get; } = new List<ModifierArea>();

    /// <summary>Extruder assignment areas on this layer.</summary>
    public List<ExtruderArea> ExtruderAreas { get; } = new List<ExtruderArea>();

    /// <summary>
    /// Instances are created through SliceAnnotations.Extras, which keeps one per slice. A second
    /// instance built for the same slice would split Modifiers, ExtruderAreas and DroppedOpenLoops
    /// across two objects. The forwarded members would still be shared.
    /// </summary>
    internal LayerExtras(LayerSlice slice) { this.slice = slice; }

    /// <summary>
    /// Explicit support-enforcement bands (forced support here). These live
    /// on the slice; the extras class carries no shadow copy.
    /// </summary>
    public List<ExPolygon> SupportEnforcers => slice.SupportEnforcers;

    /// <summary>Explicit support-blocking bands (never support here).</summary>
    public List<ExPolygon> SupportBlockers => slice.SupportBlockers;

    /// <summary>
    /// Open segments dropped from the outline during ring formation.
    /// </summary>
    public int DroppedOpenLoops { get; set; }

    /// <summary>Non-fatal per-layer warnings (the wire's own buffer).</summary>
    public List<string> Warnings => slice.Warnings;

    /// <summary>
    /// Seam-enforcement bands (explicit seam moves), forwarded to the slice.
    /// </summary>
    public List<(Vec2 A, Vec2 B)> SeamEnforced => slice.SeamEnforced;
    /// <summary>Seam-blocking bands (never a seam here), forwarded to the
    /// slice like <see cref="SeamEnforced"/>.</summary>
    public List<(Vec2 A, Vec2 B)> SeamBlocked => slice.SeamBlocked;
}
