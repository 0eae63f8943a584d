using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>Static mesh health summary.</summary>
public sealed record MeshDiagnostics(
    int Vertices, int Triangles,
    int DegenerateTriangles, int DuplicateTriangles,
    int OpenEdges, int NonManifoldEdges, int BoundaryLoops,
    int Shells, int OrientationConflicts, int FlippedFaces,
    int InvertedShells, double Volume, double Area, BBox3 Bounds)
{
    /// <summary>No open and no non-manifold edges.</summary>
    public bool Manifold => OpenEdges == 0 && NonManifoldEdges == 0;
    /// <summary>Manifold, non-degenerate, non-duplicate, no flipped faces.</summary>
    public bool IsClean => Manifold && DegenerateTriangles == 0 && DuplicateTriangles == 0 && FlippedFaces == 0;
}
