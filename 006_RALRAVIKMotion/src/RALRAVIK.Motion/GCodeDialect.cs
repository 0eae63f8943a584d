/*
 * Produces the firmware-specific lines of a G-code file for Marlin2, Klipper or RepRapFirmware.
 * From reads a merged settings set once into an instance whose properties are init-only, so the
 * flavor, the rotary axis letters and the Klipper stepper names are fixed afterwards. MachineBlock
 * writes the header of limits, input shaping, pressure advance and firmware retraction. Fan, Pause
 * and ColorChange render single events. SafeName, ObjectsHeader, ObjectStart and ObjectEnd label
 * plate objects; the last three take the same firmware flag, and with it false they return only
 * comments or nothing.
 */
namespace RALRAVIK.Motion;

using System.Globalization;
using RALRAVIK.Contracts;

/// <summary>The dialect-specific pieces of the G-code emission.</summary>
public sealed class GCodeDialect
{
    /// <summary>
    /// Title, Key and DefaultPause treat any value other than Marlin2 or Klipper as RepRapFirmware,
    /// but MachineBlock and Fan test for RepRapFirmware explicitly.
    /// </summary>
    public GCodeFlavor Flavor { get; init; }

    /// <summary>The rotary axes as this printer's firmware names them. B and C are the defaults,
    /// and the Klipper stepper names default to one stepper per axis.</summary>
    public char AxisB { get; init; } = 'B';
    public char AxisC { get; init; } = 'C';
    public string KlipperStepperB { get; init; } = "stepper_b";
    public string KlipperStepperC { get; init; } = "stepper_c";

    /// <summary>Emit the Klipper MANUAL_STEPPER registrations for the rotary axes.</summary>
    public bool KlipperRegisterAxes { get; init; } = true;

    /// <summary>Parses the profile's gcode_flavor key; anything unrecognised is RepRapFirmware.</summary>
    public static GCodeFlavor ParseFlavor(string? s)
    {
        // Null becomes empty, and the value is trimmed and lowercased, so " Klipper " maps to
        // Klipper while an empty or misspelled value falls to RepRapFirmware.
        return (s ?? "").Trim().ToLowerInvariant() switch
        {
            "marlin" or "marlin2" or "marlin_2" or "marlinfirmware" => GCodeFlavor.Marlin2,
            "klipper" => GCodeFlavor.Klipper,
            _ => GCodeFlavor.RepRapFirmware,
        };
    }

    /// <summary>The single axis letter in a profile value like `gcode_axis_b = "U"`; anything that is
    /// not one usable letter falls back to the default.</summary>
    private static char Letter(string? s, char def)
    {
        var t = (s ?? "").Trim().ToUpperInvariant();
        // Only one letter outside "XYZEFGMNT" is accepted, which keeps the rotary letters from
        // clashing with the X, Y, Z, E and F words written on the same M201/M203/M205 lines; "u"
        // gives 'U', while "X", "AB" or "1" give the default.
        return t.Length == 1 && char.IsLetter(t[0]) && "XYZEFGMNT".IndexOf(t[0]) < 0 ? t[0] : def;
    }

    /// <summary>The dialect of a merged settings set, defaulting to RepRapFirmware.</summary>
    public static GCodeDialect From(ConfigSet settings)
    {
        var c = new Cfg(settings);
        // Stepper names are trimmed but otherwise go verbatim into the MANUAL_STEPPER lines.
        return new GCodeDialect
        {
            Flavor = ParseFlavor(c.Raw("gcode_flavor")),
            AxisB = Letter(c.Raw("gcode_axis_b"), 'B'),
            AxisC = Letter(c.Raw("gcode_axis_c"), 'C'),
            KlipperStepperB = c.S("klipper_stepper_b", "stepper_b").Trim(),
            KlipperStepperC = c.S("klipper_stepper_c", "stepper_c").Trim(),
            KlipperRegisterAxes = c.B("klipper_register_axes", true),
        };
    }

    public string Title =>
        Flavor switch
        {
            GCodeFlavor.Marlin2 => "Marlin 2.1 (multi-axis)",
            GCodeFlavor.Klipper => "Klipper (manual_stepper G-code axes)",
            _ => "RepRapFirmware 3.5",
        };

    /// <summary>Short key for listings.</summary>
    public string Key =>
        Flavor switch
        {
            GCodeFlavor.Marlin2 => "marlin2",
            GCodeFlavor.Klipper => "klipper",
            _ => "reprapfirmware",
        };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string N(double v, int d) => GCodeFormat.Num(v, d);

    /// <summary>The machine-limits block at the head of the file, in this firmware's spellings.</summary>
    public List<string> MachineBlock(Cfg c, MachineModel m, PlannerSettings ps, bool relE)
    {
        var block = new List<string>();
        var B = AxisB;
        var C = AxisC;
        // Jerk defaults are in mm/s or deg/s: Marlin writes them as given, RepRapFirmware
        // multiplies them by 60 for M566, and Klipper uses the lower of X and Y as its square
        // corner velocity.
        var jx = c.F("machine_max_jerk_x", 10.0);
        var jy = c.F("machine_max_jerk_y", 10.0);
        var jz = c.F("machine_max_jerk_z", 1.0);
        var jb = c.F("machine_max_jerk_b", 10.0);
        var jc = c.F("machine_max_jerk_c", 5.0);
        var je = c.F("machine_max_jerk_e", 3.0);
        var ae = c.F("machine_max_acceleration_e", 5000.0);
        var vmaxE = c.F("machine_max_speed_e", 120.0);
        var emit = c.B("emit_machine_limits", true);
        var shaping = c.S("input_shaping_type", "zvd").Trim().ToLowerInvariant();
        var shapingHz = c.F("input_shaping_frequency", 0);
        // The negated test also catches NaN, so a zero, negative or NaN frequency falls back to
        // the model's frame mode frequency.
        if (!(shapingHz > 0))
        {
            shapingHz = m.FrameModeHz;
        }

        var damping = c.F("input_shaping_damping", 0.10);
        // A present key counts even at 0, so an explicit zero still writes the command and sets
        // pressure advance to zero rather than leaving it as it was.
        var hasPa = c.Has("pressure_advance") || c.F("pressure_advance", 0) > 0;
        var pa = c.F("pressure_advance", 0.0);
        // Only the RepRapFirmware branch checks this before writing M204; Marlin always writes
        // M204, using the 2000/3000/2000 defaults when the keys are absent.
        var hasMoveAccel = c.Has("machine_max_acceleration_extruding") ||
                           c.Has("machine_max_acceleration_travel");
        var accel = c.F("machine_max_acceleration_extruding", 2000.0);
        var travelAccel = c.F("machine_max_acceleration_travel", 2000.0);
        var retractAccel = c.F("machine_max_acceleration_retracting", 3000.0);
        switch (Flavor)
        {
            case GCodeFlavor.Marlin2:
                block.Add("G21 ; millimetres");
                block.Add("G90 ; absolute axes");
                block.Add(relE ? "M83 ; relative extrusion" : "M82 ; absolute extrusion");
                if (emit)
                {
                    // Marlin takes speeds and jerk per second, so the model's values are written
                    // unscaled, with the rotary axes under their configured letters.
                    block.Add($"M201 X{N(m.X.AMax, 1)} Y{N(m.Y.AMax, 1)} Z{N(m.Z.AMax, 1)} " +
                              $"{B}{N(m.B.AMax, 1)} {C}{N(m.C.AMax, 1)} E{N(ae, 1)} ; max accelerations, mm/s^2 and deg/s^2");
                    block.Add($"M203 X{N(m.X.VMax, 2)} Y{N(m.Y.VMax, 2)} Z{N(m.Z.VMax, 2)} " +
                              $"{B}{N(m.B.VMax, 2)} {C}{N(m.C.VMax, 2)} E{N(vmaxE, 2)} ; max speeds, mm/s and deg/s");
                    block.Add($"M204 P{N(accel, 1)} R{N(retractAccel, 1)} T{N(travelAccel, 1)} ; print / retract / travel acceleration");
                    block.Add($"M205 X{N(jx, 2)} Y{N(jy, 2)} Z{N(jz, 2)} " +
                              $"{B}{N(jb, 2)} {C}{N(jc, 2)} E{N(je, 2)} ; jerk, mm/s and deg/s");
                }

                // An empty value or "none" skips shaping; Marlin's M593 takes only frequency and
                // damping, not the shaper type.
                if (shaping != "none" && shaping.Length > 0)
                {
                    block.Add($"M593 F{N(shapingHz, 2)} D{N(damping, 3)} ; input shaping (X and Y) at f1");
                }

                if (hasPa)
                {
                    block.Add("M900 K" + N(pa, 4) + " ; linear advance (filament)");
                }

                // Speeds are mm/s in the plan and mm/min for F, so a retract speed of 40 gives
                // F2400.
                if (ps.FirmwareRetraction)
                {
                    block.Add($"M207 S{N(ps.RetractLength, 3)} F{N(ps.RetractSpeed * 60, 1)} Z0 ; " +
                              "firmware retraction (the lift is planned along the nozzle axis)");
                    block.Add($"M208 S{N(ps.RetractRestartExtra, 3)} F{N(ps.DeretractSpeed * 60, 1)} ; firmware unretraction");
                }

                break;
            case GCodeFlavor.Klipper:
                block.Add("G90 ; absolute axes");
                block.Add(relE ? "M83 ; relative extrusion" : "M82 ; absolute extrusion");
                // Registers each rotary stepper as a G-code axis, carrying its own velocity and
                // acceleration limits, since Klipper's global limit below covers only the
                // toolhead.
                if (KlipperRegisterAxes)
                {
                    block.Add($"MANUAL_STEPPER STEPPER={KlipperStepperB} GCODE_AXIS={B} " +
                              $"LIMIT_VELOCITY={N(m.B.VMax, 2)} LIMIT_ACCEL={N(m.B.AMax, 1)} ; B tilt as a G-code axis (deg)");
                    block.Add($"MANUAL_STEPPER STEPPER={KlipperStepperC} GCODE_AXIS={C} " +
                              $"LIMIT_VELOCITY={N(m.C.VMax, 2)} LIMIT_ACCEL={N(m.C.AMax, 1)} ; C table as a G-code axis (deg)");
                }

                if (emit)
                {
                    // Klipper has one toolhead limit, so the faster X/Y speed and the lower X/Y
                    // acceleration are used: X 300 and Y 250 mm/s with 5000 and 4000 mm/s^2 give
                    // VELOCITY=300 and ACCEL=4000.
                    block.Add($"SET_VELOCITY_LIMIT VELOCITY={N(Math.Max(m.X.VMax, m.Y.VMax), 1)} " +
                              $"ACCEL={N(Math.Min(m.X.AMax, m.Y.AMax), 1)} " +
                              $"SQUARE_CORNER_VELOCITY={N(Math.Min(jx, jy), 2)}");
                }

                if (shaping != "none" && shaping.Length > 0)
                {
                    // The lowercased shaper type is passed through unchanged as SHAPER_TYPE.
                    block.Add($"SET_INPUT_SHAPER SHAPER_FREQ_X={N(shapingHz, 2)} SHAPER_FREQ_Y={N(shapingHz, 2)} " +
                              $"SHAPER_TYPE={shaping} DAMPING_RATIO_X={N(damping, 3)} DAMPING_RATIO_Y={N(damping, 3)}");
                }

                if (hasPa)
                {
                    block.Add("SET_PRESSURE_ADVANCE ADVANCE=" + N(pa, 4));
                }

                if (ps.FirmwareRetraction)
                {
                    // Unlike the M207 lines, Klipper's retraction speeds stay in mm/s.
                    block.Add($"SET_RETRACTION RETRACT_LENGTH={N(ps.RetractLength, 3)} " +
                              $"RETRACT_SPEED={N(ps.RetractSpeed, 2)} " +
                              $"UNRETRACT_EXTRA_LENGTH={N(ps.RetractRestartExtra, 3)} " +
                              $"UNRETRACT_SPEED={N(ps.DeretractSpeed, 2)}");
                }

                break;
            case GCodeFlavor.RepRapFirmware:
                block.Add("G21 ; millimetres");
                block.Add("G90 ; absolute axes");
                block.Add(relE ? "M83 ; relative extrusion" : "M82 ; absolute extrusion");
                if (emit)
                {
                    block.Add($"M201 X{N(m.X.AMax, 1)} Y{N(m.Y.AMax, 1)} Z{N(m.Z.AMax, 1)} " +
                              $"{B}{N(m.B.AMax, 1)} {C}{N(m.C.AMax, 1)} E{N(ae, 1)} ; max accelerations, mm/s^2 and deg/s^2");
                    // RepRapFirmware takes speeds in mm/min, so 200 mm/s is written as 12000.
                    block.Add($"M203 X{N(m.X.VMax * 60, 1)} Y{N(m.Y.VMax * 60, 1)} Z{N(m.Z.VMax * 60, 1)} " +
                              $"{B}{N(m.B.VMax * 60, 1)} {C}{N(m.C.VMax * 60, 1)} E{N(vmaxE * 60, 1)} ; max speeds, mm/min and deg/min");
                    block.Add($"M566 X{N(jx * 60, 1)} Y{N(jy * 60, 1)} Z{N(jz * 60, 1)} " +
                              $"{B}{N(jb * 60, 1)} {C}{N(jc * 60, 1)} E{N(je * 60, 1)} ; max instantaneous speed changes, mm/min and deg/min");
                    if (hasMoveAccel)
                    {
                        block.Add($"M204 P{N(accel, 1)} T{N(travelAccel, 1)} ; print / travel acceleration");
                    }
                }

                // RepRapFirmware always gets an M593, switching shaping off explicitly when the
                // type is empty or "none".
                block.Add(shaping != "none" && shaping.Length > 0
                    ? $"M593 P\"{shaping}\" F{N(shapingHz, 2)} S{N(damping, 3)} ; input shaping at f1 (frame mode, MEC-CAL ST-01)"
                    : "M593 P\"none\" ; input shaping off");
                if (hasPa)
                {
                    block.Add("M572 D0 S" + N(pa, 4) + " ; pressure advance (filament)");
                }

                if (ps.FirmwareRetraction)
                {
                    // One M207 holds both retract and unretract here, where Marlin splits them
                    // into M207 and M208.
                    block.Add($"M207 S{N(ps.RetractLength, 3)} R{N(ps.RetractRestartExtra, 3)} " +
                              $"F{N(ps.RetractSpeed * 60, 1)} T{N(ps.DeretractSpeed * 60, 1)} Z0 ; " +
                              "firmware retraction (the lift is planned along the nozzle axis)");
                }

                break;
        }

        // A flavor that matches no case leaves the list empty.
        return block;
    }

    /// <summary>A fan command, scaled like the firmware it speaks: RRF's M106 takes a 0..1 float,
    /// the other firmwares take 0..255.</summary>
    public string Fan(double pct)
    {
        if (Flavor == GCodeFlavor.RepRapFirmware)
        {
            // Percent maps to 0..1 with the top capped at 100, so 50 gives 0.5 and 150 gives 1;
            // zero or below writes S0.
            return !(pct <= 0) ? "M106 S" + N(Math.Min(100.0, pct) / 100.0, 3) : "M106 S0";
        }

        // 50% gives 127.5, which Math.Round's default to-even rounding turns into 128; 100% gives
        // 255, and values outside 0..100 are clamped first.
        return $"M106 S{(int)Math.Round(Math.Clamp(pct, 0, 100) * 2.55)}";
    }

    /// <summary>The pause command for this firmware.</summary>
    public string DefaultPause =>
        Flavor switch
        {
            GCodeFlavor.Marlin2 => "M601 ; pause print (PARK_HEAD_ON_PAUSE)",
            GCodeFlavor.Klipper => "PAUSE",
            _ => "M226 ; pause (RRF runs pause.g)",
        };

    private static bool Equiv(string? a, GCodeFlavor f)
    {
        if (a == null)
        {
            return false;
        }

        // Only the first word before a space or semicolon is compared, uppercased, so "m601 ;
        // park" reads as M601.
        var t = a.Trim().Split(' ', ';')[0].ToUpperInvariant();
        // True when the word is another flavor's pause spelling: under Klipper, M226 and M601
        // count, while PAUSE does not.
        return f switch
        {
            GCodeFlavor.Marlin2 => t == "M226" || t == "PAUSE",
            GCodeFlavor.Klipper => t == "M226" || t == "M601",
            _ => t == "M601" || t == "PAUSE",
        };
    }

    /// <summary>A user command that is merely the other firmware's pause spelling is translated;
    /// one that means something else entirely is used as given.</summary>
    public string Pause(Cfg c)
    {
        var p = c.Raw("pause_print_gcode");
        // A missing command or a foreign pause spelling gives this flavor's default; a command
        // already in this flavor's own spelling, or any other command, is kept as given, so Marlin
        // with "PAUSE" gets M601 while Marlin with "M601 X" keeps it.
        return p != null && !Equiv(p, Flavor) ? p : DefaultPause;
    }

    /// <summary>A colour change. On RepRapFirmware, when the profile gives no command or a plain M600,
    /// it is a message to the operator, an optional filament-change macro and a pause; otherwise the
    /// profile's command is used as given, or M600 when there is none.</summary>
    /// <param name="c">The merged configuration.</param>
    /// <param name="layer">The 1-based layer about to print.</param>
    /// <param name="extruder">The 1-based toolhead.</param>
    public List<string> ColorChange(Cfg c, int layer, int extruder)
    {
        var p = c.Raw("color_change_gcode");
        // A missing command or any command beginning with M600, in any case, counts as plain.
        var plain = p == null || p.Trim().StartsWith("M600", StringComparison.OrdinalIgnoreCase);
        if (Flavor == GCodeFlavor.RepRapFirmware && plain)
        {
            // On RepRapFirmware a plain colour change becomes an operator message with S1 and an
            // M226 pause, using the 1-based layer and tool in the text.
            var lines = new List<string>
            {
                $"M291 P\"Colour change before layer {layer}: change the filament of tool {extruder}, then resume\" R\"Colour change\" S1",
                "M226 ; pause (RRF runs pause.g)",
            };
            var macro = c.Raw("filament_change_macro");
            if (macro != null)
            {
                // Inserting at index 1 runs the macro after the message and before the pause; the
                // macro text is quoted verbatim.
                lines.Insert(1, "M98 P\"" + macro + "\"");
            }

            return lines;
        }

        // Other flavors, or a non-plain command, return the profile text as one entry, or M600
        // when there is none.
        return new List<string> { p ?? "M600 ; colour change" };
    }

    /// <summary>A firmware-safe object name: letters, digits and single underscores only, with
    /// "_id" and the object index appended so it is unique per plate.</summary>
    public static string SafeName(string name, int index)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            // char.IsLetterOrDigit accepts non-ASCII letters and digits too; everything else
            // becomes an underscore, and a run of them collapses into one.
            var ok = char.IsLetterOrDigit(c) ? c : '_';
            if (ok != '_' || sb.Length == 0 || sb[^1] != '_')
            {
                sb.Append(ok);
            }
        }

        // "My part (2)" with index 3 builds "My_part_2_", trims it to "My_part_2" and returns
        // "My_part_2_id3"; a name with no letters or digits becomes "object_id3".
        var mapped = sb.ToString().Trim('_');
        return (mapped.Length == 0 ? "object" : mapped) + "_id" + index.ToString(Inv);
    }

    /// <summary>The object definitions at the head of the file: the object count (M486 T) for Marlin,
    /// one EXCLUDE_OBJECT_DEFINE per object for Klipper, nothing for RepRapFirmware.</summary>
    public List<string> ObjectsHeader(IReadOnlyList<GCodeObject> objects, bool firmware)
    {
        var lines = new List<string>();
        // With the firmware flag off, or no objects, nothing is written; RepRapFirmware also falls
        // through to an empty list.
        if (!firmware || objects.Count == 0)
        {
            return lines;
        }

        if (Flavor == GCodeFlavor.Marlin2)
        {
            lines.Add($"M486 T{objects.Count} ; objects on the plate");
        }
        else if (Flavor == GCodeFlavor.Klipper)
        {
            foreach (var o in objects)
            {
                // Each object defines its name, centre and hull polygon to three decimals, so
                // Klipper can exclude it later by that name.
                lines.Add($"EXCLUDE_OBJECT_DEFINE NAME={o.SafeName} CENTER={N(o.Center.X, 3)},{N(o.Center.Y, 3)} " +
                          $"POLYGON=[{string.Join(",", o.Polygon.Select(p => $"[{N(p.X, 3)},{N(p.Y, 3)}]"))}]");
            }
        }

        return lines;
    }

    /// <summary>The per-object opening: a comment, and the firmware's own marker when it has one.</summary>
    public List<string> ObjectStart(GCodeObject ob, bool firmware)
    {
        // The comment is written whatever the flag, with a fixed copy number of 0.
        var lines = new List<string> { $"; printing object {ob.Name} id:{ob.Index} copy 0" };
        if (!firmware)
        {
            return lines;
        }

        // Every non-Klipper flavor, RepRapFirmware included, gets M486 S with the index, with
        // double quotes in the name turned into single quotes to keep the quoted A argument
        // intact.
        lines.Add(Flavor == GCodeFlavor.Klipper
            ? "EXCLUDE_OBJECT_START NAME=" + ob.SafeName
            : $"M486 S{ob.Index} A\"{ob.Name.Replace("\"", "'")}\"");
        return lines;
    }

    /// <summary>The per-object close: the firmware's own marker, and the comment.</summary>
    public List<string> ObjectEnd(GCodeObject ob, bool firmware)
    {
        var lines = new List<string>();
        if (firmware)
        {
            // Closing mirrors the opening in reverse: the firmware marker comes first, then the
            // comment, with S-1 ending the current object for M486.
            lines.Add(Flavor == GCodeFlavor.Klipper ? "EXCLUDE_OBJECT_END NAME=" + ob.SafeName : "M486 S-1");
        }

        lines.Add($"; stop printing object {ob.Name} id:{ob.Index} copy 0");
        return lines;
    }
}
