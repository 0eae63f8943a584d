using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Internal;
using Color4 = SharpDX.Color4;

namespace RALRAVIK.Viewer.Rendering;

/// <summary>
/// The colour maps the viewer paints with: per-<see cref="PathRole"/> extrusion colours, a discrete category
/// palette, a turbo-style continuous ramp, and the default extruder colours. All are opaque.
/// </summary>
public static class Palette
{
    // Indices are the PathRole enum values — keep this array in lockstep with RALRAVIK.Contracts.PathRole.
    private static uint[] BuildRoleRgb()
    {
        // The array is sized from the enum count, so a role not assigned below stays 0 (black)
        // rather than throwing.
        int n = Enum.GetValues<PathRole>().Length;
        var t = new uint[n];
        t[(int)PathRole.ExternalPerimeter] = 0xff7d38;
        t[(int)PathRole.Perimeter] = 0xffe64d;
        t[(int)PathRole.OverhangPerimeter] = 0x1f3dff;
        t[(int)PathRole.GapFill] = 0xf2f2f2;
        t[(int)PathRole.InternalInfill] = 0xb03029;
        t[(int)PathRole.SolidInfill] = 0x9654cc;
        t[(int)PathRole.TopSolidInfill] = 0xf04040;
        t[(int)PathRole.BottomSolidInfill] = 0x6b47b8;
        t[(int)PathRole.Bridge] = 0x4d80ba;
        t[(int)PathRole.Ironing] = 0xff8c69;
        t[(int)PathRole.Skirt] = 0x00876e;
        t[(int)PathRole.Brim] = 0x00a383;
        t[(int)PathRole.Raft] = 0x8c8c8c;
        t[(int)PathRole.Support] = 0x2fd32f;
        t[(int)PathRole.SupportInterface] = 0x128a12;
        t[(int)PathRole.SupportTransition] = 0x86d98b;
        t[(int)PathRole.Wipe] = 0xffff00;
        t[(int)PathRole.Travel] = 0x3d63d6;
        t[(int)PathRole.Custom] = 0x5ed194;
        t[(int)PathRole.WipeTower] = 0xb89870;
        return t;
    }

    /// <summary>WPF colour for <paramref name="r"/>.</summary>
    public static Color RoleColor(PathRole r) => Conv.Wpf(RoleRgb[(int)r]);

    /// <inheritdoc cref="RoleColor"/>
    public static Color4 RoleColor4(PathRole r) => Conv.C4(RoleRgb[(int)r]);

    /// <summary>
    /// Any role not listed, including Custom itself, falls through to "Custom".
    /// </summary>
    public static string RoleLabel(PathRole r) => r switch
    {
        PathRole.ExternalPerimeter => "External perimeter",
        PathRole.Perimeter => "Perimeter",
        PathRole.OverhangPerimeter => "Overhang perimeter",
        PathRole.GapFill => "Gap fill",
        PathRole.InternalInfill => "Internal infill",
        PathRole.SolidInfill => "Solid infill",
        PathRole.TopSolidInfill => "Top solid infill",
        PathRole.BottomSolidInfill => "Bottom solid infill",
        PathRole.Bridge => "Bridge",
        PathRole.Ironing => "Ironing",
        PathRole.Skirt => "Skirt",
        PathRole.Brim => "Brim",
        PathRole.Raft => "Raft",
        PathRole.Support => "Support",
        PathRole.SupportInterface => "Support interface",
        PathRole.SupportTransition => "Support transition",
        PathRole.Wipe => "Wipe",
        PathRole.Travel => "Travel",
        PathRole.WipeTower => "Wipe tower",
        _ => "Custom",
    };

    /// <summary>Discrete 10-entry category colour <c>k</c> (mod 10).</summary>
    public static Color4 Category4(int k) => Conv.C4(Categories[((k % Categories.Length) + Categories.Length) % Categories.Length]);

    /// <summary>Wipe-tower colour — the same opaque value as <see cref="RoleColor4(PathRole)"/> for the tower role.</summary>
    public static Color4 WipeTowerColor4 => RoleColor4(PathRole.WipeTower);

    /// <summary>The continuous turbo-style ramp colour at <paramref name="t"/> in [0, 1] (clamped).</summary>
    public static Color4 RampColor(float t)
    {
        // `!(t >= 0)` also catches NaN, so NaN is painted as the low end instead of poisoning the
        // interpolation.
        if (!(t >= 0)) t = 0;
        if (t > 1) t = 1;
        float x = t * (Ramp4.Length - 1);
        // The cap keeps `i + 1` in range at t = 1. With 11 stops, x = 10 gives i = 9 and u = 1,
        // which is exactly the last stop.
        int i = Math.Min((int)x, Ramp4.Length - 2);
        float u = x - i;
        var a = Ramp4[i]; var b = Ramp4[i + 1];
        return new Color4(a.Red + ((b.Red - a.Red) * u), a.Green + ((b.Green - a.Green) * u), a.Blue + ((b.Blue - a.Blue) * u), 1);
    }

    /// <summary>Legend of the <see cref="RampColor"/> ramp mapped onto [min, max] in <paramref name="rows"/> rows,
    /// row[0] = the max end (top of the bar).</summary>
    public static IReadOnlyList<LegendEntry> RampLegend(double min, double max, string unit, int rows = 6)
    {
        var rs = new List<LegendEntry>();
        // This branch also catches equal, inverted or NaN bounds, which get a single mid-ramp
        // swatch.
        if (!(max > min))
        {
            rs.Add(new LegendEntry(Conv.Wpf(RampColor(0.5f)), Fmt(min, unit)));
            return rs;
        }
        for (int k = rows - 1; k >= 0; k--)
        {
            // t steps from 1 down to 0. For example, rows = 6 gives 1, 0.8, … 0. Rows of 0 or less
            // yield an empty list.
            double t = (double)k / (rows - 1);
            rs.Add(new LegendEntry(Conv.Wpf(RampColor((float)t)), Fmt(min + ((max - min) * t), unit)));
        }
        return rs;
    }

    private static string Fmt(double v, string unit)
    {
        double a = Math.Abs(v);
        // This keeps about three significant digits: 123.4 → "123", 12.34 → "12.3", 1.234 →
        // "1.23", 0.1234 → "0.123". The decimal separator follows the current culture.
        string s = a >= 100 ? v.ToString("0") : a >= 10 ? v.ToString("0.0") : a >= 1 ? v.ToString("0.00") : v.ToString("0.000");
        return unit.Length > 0 ? s + " " + unit : s;
    }

    private static readonly uint[] RoleRgb = BuildRoleRgb();

    public static readonly IReadOnlyList<Color> DefaultExtruders = new uint[]
    {
        0xe8a33d, 0x3d8bff, 0x43a047, 0xe53935, 0x8e24aa, 0x00acc1, 0xfdd835, 0x6d4c41,
    }.Select(c => Conv.Wpf(c)).ToArray();

    private static readonly uint[] Categories =
    {
        0x1f77b4, 0xff7f0e, 0x2ca02c, 0xd62728, 0x9467bd, 0x8c564b, 0xe377c2, 0x17becf, 0xbcbd22, 0x7f7f7f,
    };

    private static readonly uint[] Ramp =
    {
        0x0b2c7a, 0x135985, 0x1c8891, 0x04b85a, 0x5ed40f, 0xaaf200, 0xfcf903, 0xf5ce0a, 0xe9853a, 0xd1452f, 0x942616,
    };

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below `Ramp`, which it reads.
    /// </summary>
    private static readonly Color4[] Ramp4 = Ramp.Select(x => Conv.C4(x)).ToArray();
}
