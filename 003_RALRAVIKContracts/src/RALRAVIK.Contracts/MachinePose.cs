namespace RALRAVIK.Contracts;

/// The physical state for one emitted tool position — the single per-move primitive
/// behind movement. The router emits
/// exactly one MachinePose per actual-print G-code move; IK fans each into the two motion
/// regions' coupled rows in lockstep (one shared Boolean sequences valve/extrusion).
/// Fields mirror MotionNode's machine coords directly. `role` is carried for metrics/UI
/// classification (width by role) — the motion endpoints themselves are pure machine space.
public readonly record struct MachinePose(
    double X, double Y, double Z, double B, double C, double E, double T,
    PathRole Role, bool Extruding)
{
    /// <summary>
    /// Layer and ObjectIndex default to -1 so an unassigned pose is not mistaken for layer 0 or the
    /// first object. Tool defaults to 0.
    /// </summary>
    public int Layer { get; init; } = -1;
    public double Width { get; init; }
    public double Height { get; init; }
    public int Tool { get; init; }
    public int ObjectIndex { get; init; } = -1;
}
