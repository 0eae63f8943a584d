namespace RALRAVIK.Motion;

/// <summary>The firmware whose G-code dialect the writer speaks (profile key gcode_flavor).</summary>
public enum GCodeFlavor
{
    RepRapFirmware, Marlin2, Klipper,
    RepRap = RepRapFirmware
}

/// <summary>What the F word of a G1 measures (profile key gcode_feedrate_mode).</summary>
public enum FeedrateMode
{
    LinearFirst, AllAxes
}
