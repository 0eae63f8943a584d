using RALRAVIK.Contracts;
using Vec3 = RALRAVIK.Contracts.Vec3;

namespace RALRAVIK.Analysis;

/// <summary>How an orientation is scored: the weighted cost terms and their sum, plus the raw quantities
/// they were built from. <c>TransitionZ</c> and <c>CoreRadius</c> describe the conical and cylindrical
/// strategies.</summary>
public sealed record OrientScore(double Total, string Strategy, double ResidualOverhangMm2,
    double CuredOverhangMm2, double ContactAreaMm2, double TippingRatio, double HeightMm, double MaxRadiusMm,
    bool FitsEnvelope, double LoadAlignment, double TermOverhang, double TermTilted, double TermContact,
    double TermStability, double TermHeight, double TermStrength, double TermEnvelope, double TermRotation)
{
    public double TransitionZ { get; init; }

    public double CoreRadius { get; init; }

    public override string ToString()
        => $"total {Total:F4} [{Strategy}" + (Strategy is "conical" or "cylindrical"
            ? $" from z {TransitionZ:F1}, core r {CoreRadius:F1}" : "") + "] "
         + $"residual {ResidualOverhangMm2:F0} mm2 (+{TermOverhang:F4}), tilted {CuredOverhangMm2:F0} mm2 (+{TermTilted:F4}), "
         + $"contact {ContactAreaMm2:F0} mm2 (+{TermContact:F4}), tipping {TippingRatio:F2} (+{TermStability:F4}), height {HeightMm:F1} (+{TermHeight:F4}), "
         + $"r_max {MaxRadiusMm:F1}{(FitsEnvelope ? "" : " OUTSIDE")} (+{TermEnvelope:F4}), load.n^2 {LoadAlignment:F2} (+{TermStrength:F4}), rotation +{TermRotation:F4}";
}

/// <summary>The search's report: the transform for the winner, the winner's model up direction, its score,
/// the as-loaded score, the ranked candidates with their up directions, the evaluation count, and notes.</summary>
public sealed record OrientResult(Transform3 Transform, Vec3 UpInModel, OrientScore Score, OrientScore AsLoaded,
    IReadOnlyList<(Vec3 Up, OrientScore Score)> Ranked, int Evaluations, IReadOnlyList<string> Notes)
{
    public override string ToString() => $"up {Fmt.V(UpInModel)}: {Score}";
}
