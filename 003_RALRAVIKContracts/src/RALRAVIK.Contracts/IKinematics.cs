namespace RALRAVIK.Contracts;

/// RALRAVIK real-axes physics envelope (axis-map.yaml: X/Y cartesian, Z beds lift, B/C swivel).
/// vMax/aMax = MANUFACTURER-DEFINED safety ceilings we MUST NOT exceed (inputs, not learned).
/// min/max = INTERIOR travel range. Plateau, empirical department practice (2026-07-06): ~20 mm
/// is the max distance the axes can move at full speed while still covering their position — i.e. a
/// full-bed traverse ≈ 20 mm decel-limited and 40 mm accel-limited. This is a PLATEAU, not a
/// trapezoid→s-curve boundary: < 20 mm ⇒ decel-limited, > 20 mm ⇒ accel-limited
/// (v=UD_VMAX + s=UD_DELAY). v_max ≥ ~1.4 m/s (CLIENT-confirmed: B@1000 PASSed ecT 1.4 s; C ~1.6 m/s),
/// decel 2000→3000 mm/s². (The tunable user ceilings, max_acceleration 2000–40000 / max_velocity 40–400,
/// are set in Core PrinterProfileDomain — this contract carries the M205/M203 caps.) C continuous (no wrap).
public sealed record AxisLimit(double VMax, double AMax, double Min, double Max);

/// <summary>
/// Mutable defaults for one machine: each axis limit, the pivot geometry and the work envelope can
/// be replaced per printer instead of hard-coded at call sites.
/// </summary>
public sealed class MachineModel
{
    /// <summary>
    /// AxisLimit arguments are positional: VMax, AMax, Min, Max. X travel -195..195 gives a 390 mm
    /// span, centred on zero.
    /// </summary>
    public AxisLimit X { get; set; } = new(400, 2000, -195,  195);  // vMax v1.7.6r (was 200)
    public AxisLimit Y { get; set; } = new(120, 4600, -150,  150);  // v1.7.7i Y ≤120 mm/s (manufacturer safety); was 600
    /// <summary>
    /// Z travel is asymmetric: -60 below zero to 260 above, a 320 mm span, so a check against the
    /// midpoint would be wrong.
    /// </summary>
    public AxisLimit Z { get; set; } = new( 40, 2000,  -60,  260);  // manufacturer vMax 40 (code was 10)
    public AxisLimit B { get; set; } = new(360, 3000, -105, 105);   // manufacturer vMax 360 (code was 170)
    /// <summary>
    /// C is unbounded both ways, so every Min/Max test on C passes. Code that computes Max - Min or
    /// clamps C gets an infinite span.
    /// </summary>
    public AxisLimit C { get; set; } = new(100, 1000, double.NegativeInfinity, double.PositiveInfinity); // v1.7.7d ≤100 (was 60); continuous
    /// <summary>
    /// Rocker length in mm between the combined tool point and the nozzle.
    /// </summary>
    public double PivotL { get; set; } = 60.0;          // rocker bar, combinedToolPoint != nozzle
    /// swivel_center = (0, -C_Y0, H_Y): (B,C)-independent — only TOOL-CENTER Y is C_Y0-offset.
    public double CX { get; set; }
    /// <summary>
    /// CX, CY0 and HY default to 0, which places the swivel centre at the origin until a profile
    /// sets them.
    /// </summary>
    public double CY0 { get; set; }
    public double HY { get; set; }
    /// firmware frame_mode cutoff (v1.6.0 Frame_IK: |ΔB|&|ΔC|<23.11° → square model).
    /// Historical only — M214 is now validated across the whole B/C envelope;
    /// kept for the square-frame geometry paths / tests that still pin it.
    public double FrameModeHz { get; set; } = 43.3;
    /// v1.7.7a bed size (XY footprint, mm) — machine physics, PAIRED with
    /// ManualJogDomain.BedSizeMm (the jog soft-limit bound; kept in X/Y independently
    /// decided 07-08). No reference yet; the lattice agreement is the first use.
    public double BedSize { get; set; } = 260.0;
    /// v1.7.7c work-volume envelope (diameter x height MIRROR of bed_size; re-LEARNED
    /// NOT a drop-in clamp — under-print measured ONLY at x1/1/1): a printer host TARGET
    /// is NOT clamped to these (a CAM target is the near-bed, gates-satisfiable
    /// interaction — clamping it burned through the distal retry gates to false
    /// failures); the work-volume containment lives at CAM generation
    /// (GridRayCast.GridEnvelope intersection seed) + the enforced ResidualCheck. A
    /// DIRECT command must be inside the envelope. 250 then per chamber image
    /// 2026-07-09 → 255/255/256 v1.7.7f (3 mm dish recess adopted) → reverted to 250/250
    /// (matches WorkEnvelopeDialog / PrintingHubDomain.BedGridSize).
    public double WorkDiameter { get; set; } = 250.0;
    /// <summary>
    /// Height defaults to the same 250 as the diameter; change them separately if the envelope is
    /// not a square cylinder.
    /// </summary>
    public double WorkHeight { get; set; } = 250.0;
    /// v1.8.4a: minimum LEGAL X — the OBSERVED backlash
    /// and rel-BEHIND limit = capability physics via a stowage mapping DERIVED from the field-519
    /// baseline (no fabrication; a literal half-circle X!B solves INTERIOR ±97, the derived
    /// stowage reaches back to TPA), one swept map at X 0/−8/−15, piecewise-linear by measured
    /// B plateau. Abs -15 evidenced COMPLETE — patent claim 4
    /// (docs/reference/us-00202601-A1-claims.md). IncomingStagePlanner.MinLegalX = the hull
    /// extreme NEGATED.
    public List<(double B, double XMin)> XMinByB { get; } = new() {
        (-105, -194.2), (-90, -177.1), (-75, -172.5), (-60, -176.3), (-45, -179.0),
        (-30, -187.8), (-15, -195),
        ( 45, -195),    (60, -186.6),  (75, -175.6),  (90, -183.2), (105, -176.7),
    };
}
