namespace RALRAVIK.Support;

/// <summary>
/// Backed by a byte, so each value takes one byte wherever it is stored.
/// </summary>
public enum OverhangClass : byte { None, BedContact, Printable, Cured, NeedsSupport, Bridge, Blocked }
/// <summary>
/// How a tree branch ends: it reaches the plate, rests on the model, merges into another branch, or
/// is dropped.
/// </summary>
public enum BranchEnd { Plate, Model, Merged, Dropped }

/// <summary>Brim shape variants.</summary>
public enum BrimType { None, Outer, Inner, OuterAndInner, Ears }

/// <summary>Normal-support body pattern.</summary>
public enum NormalStyle { Grid, Snug }

/// <summary>Draft shield modes.</summary>
public enum DraftShield { Disabled, Limited, Enabled }

/// <summary>Infill pattern vocabulary.</summary>
public enum FillPattern { Rectilinear, RectilinearInterlaced, Grid, Honeycomb, Concentric, Lightning, Gyroid }

public enum SupportKind
{
    /// <summary>The classic model-derived stack support.</summary>
    Normal,
    /// <summary>Organic branch trees.</summary>
    Tree,
}
