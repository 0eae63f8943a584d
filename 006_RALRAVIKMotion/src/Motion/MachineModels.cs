using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RALRAVIK.Contracts;
namespace RALRAVIK.Motion;

/// <summary>
/// Builds `MachineModel`s and the machine-grounded `Kinematics` from configuration settings.
/// Missing/unparsable keys fall back to the supplied base model, so machines can be partially specified.
/// </summary>
public static class MachineModels
{
    /// <summary>The motion solver's machine model from the active settings, falling back to `baseModel`'s fields.</summary>
    public static MachineModel FromSettings(ConfigSet settings, MachineModel? baseModel = null)
    {
        // Cfg reads a null ConfigSet as all keys missing, so every field then comes from the base
        // model.
        var s = new Cfg(settings);
        MachineModel b = baseModel ?? new MachineModel();

        // Only C's speed and acceleration are configurable. Its Min and Max always come from the
        // base model.
        var m = new MachineModel
        {
            PivotL = s.F("machine_pivot_length", b.PivotL),
            CX     = s.F("machine_c_axis_x", b.CX),
            CY0    = s.F("machine_c_axis_y", b.CY0),
            HY     = s.F("machine_head_y", b.HY),
            FrameModeHz = s.F("machine_frame_mode_hz", b.FrameModeHz),
            BedSize        = s.F("machine_bed_size", b.BedSize),
            WorkDiameter   = s.F("machine_work_diameter", b.WorkDiameter),
            WorkHeight     = s.F("machine_work_height", b.WorkHeight),
            X = Axis(s, "x", b.X),
            Y = Axis(s, "y", b.Y),
            Z = Axis(s, "z", b.Z),
            B = Axis(s, "b", b.B),
            C = new AxisLimit(s.F("machine_max_speed_c", b.C.VMax), s.F("machine_max_acceleration_c", b.C.AMax), b.C.Min, b.C.Max),
        };
        // Whatever the new model's list starts with is cleared, so the curve is exactly the
        // configured one or the base one, never a merge of both.
        m.XMinByB.Clear();
        m.XMinByB.AddRange(XMinByB(s) ?? b.XMinByB);
        return m;
    }

    private static AxisLimit Axis(Cfg c, string a, AxisLimit d) => new(
        c.F($"machine_max_speed_{a}", d.VMax),
        c.F($"machine_max_acceleration_{a}", d.AMax),
        c.F($"machine_min_{a}", d.Min),
        c.F($"machine_max_{a}", d.Max));

    /// <summary>The tabulated `x_min(B)` keepaway curve from `machine_x_min_by_b`, when present.</summary>
    private static List<(double, double)>? XMinByB(Cfg c)
    {
        var s = c.Raw("machine_x_min_by_b"); if (s == null) return null;
        var v = s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
        // The curve is all-or-nothing: at least two (B, x) pairs, an even count and every token
        // numeric. "0 -100 30 -80" gives (0,-100) and (30,-80). Anything else falls back to the
        // base curve.
        if (v.Length < 4 || v.Length % 2 != 0 || v.Any(double.IsNaN)) return null;
        var pts = new List<(double, double)>();
        for (int i = 0; i < v.Length; i += 2) pts.Add((v[i], v[i + 1]));
        // B must be strictly increasing for interpolation.
        for (int i = 1; i < pts.Count; i++) if (!(pts[i].Item1 > pts[i - 1].Item1)) return null;
        return pts;
    }

    /// <summary>`Kinematics` configured entirely from the settings.</summary>
    public static Kinematics Kinematics(ConfigSet settings, MachineModel? baseModel = null, double verticalEpsDeg = 0.05)
    {
        var s = new Cfg(settings);
        // The cable-loop values default to -15 and -133 when their keys are missing, independent
        // of the base model.
        return new Kinematics(FromSettings(settings, baseModel), verticalEpsDeg)
        {
            CableLoopBMax = s.F("cable_loop_b_min", -15.0),
            CableLoopXMin = s.F("cable_loop_x_min", -133.0),
        };
    }
}
