/*
 * Declares the calibration coupon kinds as an enum whose values are numbered from zero in the
 * listed order.
 */
#pragma warning disable CA1822
using System.IO.Compression;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Calibration;

// ─────────────────────────────────────────────────  SCHEMA
/// <summary>Calibration coupon kinds.</summary>
public enum CalibrationKind
{
    /// <summary>
    /// TemperatureTower is zero, so an unset CalibrationKind reads as it.
    /// </summary>
    TemperatureTower,
    Flow,
    PressureAdvance,
    PressureAdvancePattern,
    Retraction,
    MaxVolumetricSpeed,
    OverhangAngles,
    Tolerance,
}
