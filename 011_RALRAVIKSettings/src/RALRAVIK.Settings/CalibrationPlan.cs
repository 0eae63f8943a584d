using RALRAVIK.Analysis;
using RALRAVIK.Contracts;

namespace RALRAVIK.Settings;

/// <summary>The layer ranges of an explicit calibration_schedule, for the calibration generator.</summary>
public static class CalibrationPlan
{
    /// <summary>One range per band of the schedule (as <see cref="Calibration.Bands"/> reads it): from its z to the next
    /// band's, the last to <paramref name="modelZ"/>, its config holding the calibrated setting at the band's value.</summary>
    public static List<(double Z0, double Z1, ConfigSet Config)> LayerRanges(ConfigSet effective, double modelZ)
    {
        var key = Calibration.KeyFor(effective.Raw("calibration_mode") ?? "none");
        var bands = Calibration.Bands(effective);
        var ranges = new List<(double Z0, double Z1, ConfigSet Config)>();
        for (var i = 0; i < bands.Count; i++)
        {
            var config = new ConfigSet("calibration_schedule");
            config.Set(key!, bands[i].Value);
            ranges.Add((bands[i].Z, i + 1 < bands.Count ? bands[i + 1].Z : modelZ, config));
        }
        return ranges;
    }
}
