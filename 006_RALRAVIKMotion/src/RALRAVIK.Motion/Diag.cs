namespace RALRAVIK.Motion;

using System.Diagnostics;

/// <summary>Opt-in diagnostics: set RALRAVIK_MOTION_LOG=path and the motion slicer appends
/// elapsed-time lines to that file, one per call.</summary>
internal static class Diag
{
    /// <summary>
    /// Read once when the class initialises, so changing the variable later has no effect.
    /// </summary>
    private static readonly string? Path = Environment.GetEnvironmentVariable("RALRAVIK_MOTION_LOG");

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();

    public static bool On => Path != null;

    public static void Log(string what)
    {
        var path = Path;
        if (path == null)
        {
            return;
        }

        // Serialises the appends so lines from concurrent callers never interleave.
        lock (Gate)
        {
            File.AppendAllText(path,
                $"{Clock.Elapsed.TotalSeconds,9:F2}s  {what}{Environment.NewLine}");
        }
    }
}
