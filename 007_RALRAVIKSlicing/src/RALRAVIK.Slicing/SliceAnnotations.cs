using RALRAVIK.Contracts;
using System;
using System.Runtime.CompilerServices;

namespace RALRAVIK.Slicing;

/// <summary>
/// Typed views over sliced layers and regions.
/// </summary>
/// <remarks>
/// <para>
/// <b>Lazy attachment, not a wire-boundary</b>: layer bookkeeping rides an
/// attachment (<see cref="ConditionalWeakTable{TKey, TValue}"/>).
/// <see cref="LayerExtras"/> and <see cref="RegionInfo"/> are engine
/// bookkeeping that stops where the engine ends. Anything a downstream
/// consumer needs must be promoted into the contract proper at the
/// boundary, never reached via an attachment.
/// </para>
///
/// <para>
/// Attachments neither serialize nor follow clones: a cloned or
/// deserialized model arrives without its annotations.
/// </para>
/// </remarks>
public static class SliceAnnotations
{
    /// <summary>
    /// Keys match by reference identity, not Equals, so two value-equal slices get separate extras.
    /// An entry lives only as long as its slice. The extras' back-reference to the slice does not
    /// keep the slice alive. GetValue is thread-safe: concurrent first calls all receive the same
    /// single published instance, even if the factory runs more than once.
    /// </summary>
    private static readonly ConditionalWeakTable<LayerSlice, LayerExtras> Layers = new();

    /// <summary>Engine bookkeeping for a slice (lazily attached).</summary>
    public static LayerExtras Extras(this LayerSlice layer) =>
        Layers.GetValue(layer, static l => new LayerExtras(l));

    /// <summary>Typed view of a region's metric bag (also reachable directly
    /// as <see cref="RegionInfo.FromMetrics"/>).</summary>
    public static RegionInfo Info(this SliceRegion region) =>
        RegionInfo.FromMetrics(region.Metrics);

    /// <summary>Publish the typed view over the wire metric bag. Internal:
    /// only the slicer publishes metrics.</summary>
    internal static void SetInfo(this SliceRegion region, RegionInfo info) =>
        region.Metrics = info.ToMetrics();

    /// <summary>Metric-bag key for the 0-based extruder id assigned by the
    /// Extruders stage.</summary>
    public const string ExtruderKey = "extruder";

    /// <summary>The assigned extruder, or null when the region's metric bag
    /// carries none.</summary>
    public static int? Extruder(this SliceRegion region) =>
        region.Metrics is not null && region.Metrics.TryGetValue(ExtruderKey, out var e)
            ? (int)Math.Round(e)
            : null;
}
