namespace RALRAVIK.Contracts;

/// The trusted source for the UI's "Print time" metric — replaces the multiply-guess
/// (host estimate / total moves x count). Sourced from the bounded eTaMD screen
/// (P5XG-509) = machine ground truth (DB retains exactly one snapshot, async,
/// never blocking the stream — emulate Print2.cs:986). Driven by the decision chain inside the firmware's busy window:
/// 1. Parse TMUDEVICE\TotalTimeString = "h:mm:ss" SERVER-SIDE (emulate
///    JobDataHandler.cs:48-55) => 2. ecT readout fallback on mismatch. Units/accuracy corrected by
/// jog measurement (x60 server bug; clock reports wall-clock — re-measure when moving). (Color): server total at 87:11 on a mid-stream job — capability not workflow evidence.
public sealed class MotionResult
{
    /// <summary>
    /// PrintTimeS and FilamentMm read only the last pose, so poses must be appended in time order
    /// with T and E cumulative. For example, a last pose with T = 95.2 gives 95.2 s. An empty list
    /// gives 0 for both.
    /// </summary>
    public List<MachinePose> Poses { get; } = new();
    /// <summary>
    /// The derived totals follow a trim of Poses automatically; this list and CollisionPoses do
    /// not. Whoever trims Poses must drop CollisionPoses indices at or beyond the new count.
    /// </summary>
    public List<string> Violations { get; } = new();   // a-max breach / a-max uphill-stat breach / motor over-temp
    /// v1.6.0: indices into Poses where the ACTIVE region polyline crosses the
    /// opposing region's geometry (the twin-arm / Zjj nozzle pair). StepIK already
    /// emits the exact pair position — this SURFACES that signal
    /// ("collision detection exists upstream — feed its output into the IR"). Gate-
    /// shaped: the caller disposition decides step-over / abort / capability block.
    public List<int> CollisionPoses { get; } = new();
    /// ecT's eTaMD3 is ABSENT under a cold solenoid, so ETA_Time comes out 0.
    /// Printed time MUST therefore NEVER be computed by summing per-move estimateTime()s
    /// (the old totalEstMs path + the tableMs miss both defaulted to 0.0).
    ///
    /// DERIVED, NOT STORED (adaptive-feed v1.6.0, the feed discipline): the kept
    /// trajectory's terminal feedtime. ANY trim of Poses is then ALWAYS reflected —
    /// there is no setter to forget. A frozen "kept-at-end value" field was an
    /// invariant bomb: every trim site had to re-stamp it.
    public double PrintTimeS => Poses.Count > 0 ? Poses[^1].T : 0.0;
    /// Cumulative E for the WHOLE run — the cold-solenoid replacement for
    /// ecT's eTaMD9 (which stays 0 until the IDLE latch flips it).
    /// DERIVED like PrintTimeS: the kept trajectory's terminal extrusion.
    public double FilamentMm => Poses.Count > 0 ? Poses[^1].E : 0.0;
}
