using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing;

/// <summary>How overlapping outlines combine within one layer (Slice/Infill settings).</summary>
public enum FillMode
{
    /// <summary>Non-zero winding. Nested islands with the same orientation merge into one solid.</summary>
    Regular,

    /// <summary>Even-odd. Nested islands become holes regardless of winding — correct for doubled contours.</summary>
    EvenOdd,

    /// <summary>Even-odd, then any hole narrower than twice the dilation distance is filled (CloseHoles).</summary>
    CloseHoles,
}

/// <summary>Which parts of a model-wide record a change touches.</summary>
[Flags]
public enum SettingsUse
{
    /// <summary>Polygon geometry, quantization, fills.</summary>
    Plan = 1 << 0,

    /// <summary>The section cut: <b>every field that affects where a slice falls</b>.</summary>
    Slice = 1 << 1,

    /// <summary>Paint-derived geometry.</summary>
    Regions = 1 << 2,

    /// <summary>
    /// All covers only the three flags listed here; a new flag is not part of All unless it is
    /// added to this expression.
    /// </summary>
    All = Plan | Slice | Regions,
}
