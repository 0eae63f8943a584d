namespace RALRAVIK.Analysis;

/// <summary>
/// A contact between two different materials: the shared area, how well the materials
/// bond to each other, the interlocking and the expected interface strength.
/// </summary>
/// <param name="Affinity">0-1, from <see cref="MaterialAffinity"/>; 1 is the same family.</param>
public sealed record MaterialInterface(int ToolA, int ToolB, string MaterialA, string MaterialB,
    double AreaMm2, double LateralAreaMm2, double StackedAreaMm2,
    double Affinity, string AffinityClass, double AdhesionStrengthMPa,
    bool Interlocking, double InterlockedFraction, double BeamFraction,
    double InterlockStrengthMPa, double InterfaceStrengthMPa);
