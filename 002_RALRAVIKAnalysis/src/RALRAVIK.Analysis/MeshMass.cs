using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// The mesh's volume, surface area, centroid and the covariance of the volume about its centroid.
/// </summary>
public sealed record MeshMass(double Volume, double Area, Vec3 Centroid, double[,] Covariance)
{
    /// <summary>Principal axes of the volume: unit directions with their variances (descending).</summary>
    public (Vec3 Direction, double Variance)[] PrincipalAxes()
    {
        // Jacobi returns the eigenvalues unsorted, so the sort carries each value's own column
        // along with it. The values are those of Covariance as stored, which is not divided by
        // volume.
        var (vals, vecs) = MeshTools.SymmetricEigen(Covariance);
        return new[] { 0, 1, 2 }.OrderByDescending(i => vals[i]).Select(i =>
            (new Vec3(vecs[0, i], vecs[1, i], vecs[2, i]).Normalized(), vals[i])).ToArray();
    }
}
