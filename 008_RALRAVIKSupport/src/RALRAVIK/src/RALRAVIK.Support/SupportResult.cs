using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using System.Runtime.CompilerServices;

namespace RALRAVIK.Support;

/// <summary>
/// Extrusion paths for one support layer, kept in a conditional weak table
/// keyed by the layer slice.
/// </summary>
public static class SupportPaths
{
    /// <summary>
    /// Weak keys: an entry disappears with its slice and never keeps the slice alive.
    /// </summary>
    static readonly ConditionalWeakTable<LayerSlice, List<ExtrusionPath>> Table = new();
    public static IReadOnlyList<ExtrusionPath> For(LayerSlice slice) =>
        Table.TryGetValue(slice, out var p) ? p : Array.Empty<ExtrusionPath>();
    internal static void Set(LayerSlice slice, List<ExtrusionPath> paths)
    {
        // Add throws on an existing key, so any earlier entry is removed first; the new list
        // replaces it.
        Table.Remove(slice);
        Table.Add(slice, paths);
    }
}
