/*
 * Declares the shared enums for path roles, layer events, regions, settings, surfaces and volumes.
 * Most enums add alias members that point back to an earlier member. An alias has the same
 * underlying value as its target, so the two compare equal, and parsing either name gives the same
 * value.
 */
using System;
using System.Numerics;

namespace RALRAVIK.Contracts;

// ------------------------------------------------------------------ Extrusions per capa

public enum PathRole
{
    /// <summary>
    /// Members without explicit values number upward from 0 in the order listed. Reordering them
    /// changes any stored integer values.
    /// </summary>
    ExternalPerimeter, Perimeter, OverhangPerimeter, GapFill,
    InternalInfill, SolidInfill, TopSolidInfill, BottomSolidInfill, Bridge, Ironing,
    Skirt, Brim, Raft,
    Support, SupportInterface, SupportTransition,
    Wipe, Travel, Custom,
    WipeTower,                                                  // torre de neteja
    /// <summary>
    /// Unknown is the last distinct value. The aliases that follow add no new values, but
    /// Enum.GetValues still returns them as duplicates.
    /// </summary>
    Thin, GlueLine, GlueLineMid, MachineSwitch, Retract, Unknown,
    // other spellings of the roles above
    OuterWall = ExternalPerimeter, OuterPerimeter = ExternalPerimeter, PerimeterExternal = ExternalPerimeter, WallOuter = ExternalPerimeter,
    /// <summary>
    /// An alias cannot appear in a switch next to its target, because the compiler rejects
    /// duplicate case values.
    /// </summary>
    InnerWall = Perimeter, InnerPerimeter = Perimeter, InternalPerimeter = Perimeter, PerimeterWall = Perimeter, WallInner = Perimeter,
    Overhang = OverhangPerimeter, OverhangWall = OverhangPerimeter,
    Infill = InternalInfill, InfillSparseDense = InternalInfill,
    InternalSolidInfill = SolidInfill, InfillSolid = SolidInfill, MiddleSolid = SolidInfill,
    TopSurface = TopSolidInfill, TopSolid = TopSolidInfill,
    BottomSurface = BottomSolidInfill, BottomSolid = BottomSolidInfill,
    BridgeInfill = Bridge, ExternalBridge = Bridge, InternalBridge = Bridge,
    /// <summary>
    /// Tree is equal to Support, so tree supports cannot be told apart from other supports by role.
    /// </summary>
    SupportMaterial = Support, SupportBase = Support, Tree = Support,
    SupportMaterialInterface = SupportInterface,
    BrimAdhesion = Brim, RaftBase = Raft, CustomGcode = Custom, InfillGap = GapFill,
    SlicerTravel = Travel, CustomGCode = Custom
}

public enum LayerEventKind
{
    ColorChange, Pause, ToolChange, Custom,
    /// <summary>
    /// Each event alias collapses into one of the four base kinds.
    /// </summary>
    FilamentChange = ColorChange, PauseWithUnload = Pause, GcodeEvent = Custom,
    Color = ColorChange, Tool = ToolChange
}

public enum RegionKind
{
    Internal, Top, Bottom, Bridge, Overhang, InternalSolid,
    Sparse = Internal, SparseInfill = Internal, Infill = Internal,
    /// <summary>
    /// All bridge variants become Bridge, so their region kinds cannot be distinguished.
    /// </summary>
    BottomBridge = Bridge, InternalBridge = Bridge, InternalBridgeSolid = Bridge
}

public enum SettingLevel
{
    Simple, Advanced, Expert
}

public enum SettingScope
{
    Printer, Filament, Process, Object, Machine, Numeric
}

public enum SettingType
{
    Bool, Int, Float, Percent, String, Enum, FloatList, GCode, Color,
    MultiLine = GCode
}

public enum SurfaceKind
{
    Planar, Conical, Cylindrical, Curved, None, Spiral,
    /// <summary>
    /// Top, Raft and Slanted are all equal to Planar, so the kind alone cannot distinguish those
    /// surfaces.
    /// </summary>
    Plane = Planar, Flat = Planar, Top = Planar, Raft = Planar, Slanted = Planar, Cylinder = Cylindrical
}

public enum VolumeKind
{
    Model, NegativeVolume, ModifierVolume, SupportEnforcer, SupportBlocker, Support, Holder, Seam,
    /// <summary>
    /// Part names collapse into Model, NegativeVolume and ModifierVolume.
    /// </summary>
    ModelPart = Model, Part = Model, Body = Model, NegativePart = NegativeVolume,
    Modifier = ModifierVolume, ModifierMesh = ModifierVolume, ParameterModifier = ModifierVolume
}
