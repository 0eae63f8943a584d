using System.Reflection;
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>
/// Reads the per-layer user seam-paint off a <see cref="LayerSlice"/>.  The slice's own
/// <c>SeamEnforced/SeamBlocked</c> segments are used when present; otherwise the slicer assembly's annotations are
/// looked up by reflection, and when neither is available the result is <c>(null, null)</c>.
/// </summary>
internal static class SeamPaint
{
    /// <summary>
    /// Only a successful lookup is cached. A miss is repeated on every call.
    /// </summary>
    private static MethodInfo? _extras;

    private static MethodInfo? ExtrasMethod()
    {
        if (_extras is not null) return _extras;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only assemblies already loaded into the AppDomain are searched. If the slicer is not
            // loaded yet, this finds nothing.
            if (a.GetName().Name != "RALRAVIK.Slicing") continue;
            Type? t = a.GetType("RALRAVIK.Slicing.SliceAnnotations", throwOnError: false);
            MethodInfo? m = t?.GetMethod("Extras", new[] { typeof(LayerSlice) });
            if (m is not null) return _extras = m;
        }
        return null;
    }

    public static (SegmentGrid?, SegmentGrid?) Read(LayerSlice slice)
    {
        // The slice's own lists win when either one is non-empty. An empty list on the other side
        // then gives a null grid.
        if (slice.SeamEnforced.Count > 0 || slice.SeamBlocked.Count > 0)
        {
            return (Grid(slice.SeamEnforced), Grid(slice.SeamBlocked));
        }
        MethodInfo? extras = ExtrasMethod();
        if (extras is null) return (null, null);
        object? ann;
        // Any exception thrown by the invoked method is swallowed and treated as no paint.
        try { ann = extras.Invoke(null, new object[] { slice }); }
        catch { return (null, null); }
        if (ann is null) return (null, null);
        // Properties are found by name on the runtime type. A missing property gives null, and so
        // a null grid.
        return (Grid(ann.GetType().GetProperty("SeamEnforced")?.GetValue(ann)),
                Grid(ann.GetType().GetProperty("SeamBlocked")?.GetValue(ann)));
    }

    /// <summary>Accepts a collection of <c>(Vec2,Vec2)</c> segments and/or <c>ExPolygon</c>s (their ring edges).</summary>
    private static SegmentGrid? Grid(object? o)
    {
        if (o is null) return null;
        if (o is not System.Collections.IEnumerable items) return null;
        var segs = new List<(Vec2 A, Vec2 B, int Ring)>();
        foreach (object? it in items)
        {
            switch (it)
            {
                // (x,y),(x,y) — a plain 2-D segment
                case System.ValueTuple<Vec2, Vec2> s: segs.Add((s.Item1, s.Item2, 0)); break;
                // ExPolygon → its consecutive edges (any face)
                case ExPolygon poly:
                    foreach (var ring in Geo.Rings(poly))
                        for (int i = 0; i < ring.Count; i++) segs.Add((ring[i], ring[(i + 1) % ring.Count], 0));
                    break;
            }
        }
        // Empty input gives null, the same as absent input.
        return segs.Count == 0 ? null : new SegmentGrid(segs, 0);
    }
}
