using System.Collections.Generic;

namespace RALRAVIK.Contracts;
/// Mesh repair result. 'Fixes' lists the actions taken.
public sealed record MeshReport(
    int Vertices, int Triangles, bool Manifold, int OpenEdges, int FlippedFaces, int Shells,
    double Volume, double Area, IReadOnlyList<string> Fixes,
    int NonManifoldEdges = 0, int Holes = 0);
