using System;
using System.Numerics;

namespace RALRAVIK.Contracts;

// ------------------------------------------------------------------ Extrusions per capa (entregable 3)

public enum PathRole
{
    ExternalPerimeter, Perimeter, OverhangPerimeter, GapFill,
    InternalInfill, SolidInfill, TopSolidInfill, BottomSolidInfill, Bridge, Ironing,
    Skirt, Brim, Raft,
    Support, SupportInterface, SupportTransition,
    Wipe, Travel, Custom,
    WipeTower                                                   // torre de neteja
}

public enum LayerEventKind
{
    ColorChange, Pause, ToolChange, Custom
}

public enum RegionKind
{
    Internal, Top, Bottom, Bridge, Overhang, InternalSolid
}

public enum SettingLevel
{
    Simple, Advanced, Expert
}

public enum SettingScope
{
    Printer, Filament, Process, Object
}

public enum SettingType
{
    Bool, Int, Float, Percent, String, Enum, FloatList, GCode, Color
}

public enum SurfaceKind
{
    Planar, Conical, Cylindrical, Curved
}

public enum VolumeKind
{
    Model, NegativeVolume, ModifierVolume, SupportEnforcer, SupportBlocker
}
