using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// Bending stiffness of a section for a beam along <see cref="BeamAxis"/>: EI about the stiff and
/// soft axes, split into shell and infill parts, with a solid reference and the section areas.
/// </summary>
public sealed record SectionStiffness(
    Vec3   BeamAxis,
    Vec3   StiffAxis,
    Vec3   SoftAxis,
    double EIStiff,
    double EISoft,
    double EIStiffShell,
    double EIStiffInfill,
    double EISoftShell,
    double EISoftInfill,
    double SolidReferenceEISoft,
    double SectionAreaMm2,
    double SectionMaterialAreaMm2)
{
    /// <summary>
    /// The three EI values print in scientific form with three decimals. The unit N mm2 at the end
    /// applies to all of them.
    /// </summary>
    public override string ToString() =>
        $"beam {Fmt.V(BeamAxis)}: EI stiff {EIStiff:E3} about {Fmt.V(StiffAxis)}, soft {EISoft:E3} about {Fmt.V(SoftAxis)} N mm2";
}
