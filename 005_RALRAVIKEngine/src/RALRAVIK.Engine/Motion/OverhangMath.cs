using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>Shared overhang measurement: area of faces whose outward normal points down more steeply than the threshold.</summary>
public static class OverhangMath
{
    /// <summary>Returns (area mm^2 of faces overhanging against +Z, overhang area mm^2 against the local build direction,
    /// overhang triangle indices), both counting only faces above the bed.
    /// A face counts when -n.d exceeds sin(threshold), d = build direction there (varies with cone/dome mode).</summary>
    public static (double TotalArea, double OverhangArea, List<int> Faces) Analyse(
        TriangleMesh m, Func<Vec3, Vec3> buildDir, double thresholdDeg)
    {
        // Example: 50 deg gives sin 0.766, so the outward normal must point more than 50 deg below
        // horizontal.
        double sinT = System.Math.Sin(System.Math.Clamp(thresholdDeg, 0, 90) * System.Math.PI / 180);
        // An empty mesh gives minZ 0 and no faces.
        double minZ = m.Vertices.Count > 0 ? m.Vertices.Min(v => v.Z) : 0;
        double total = 0, over = 0;
        var faces = new List<int>();
        for (int i = 0; i < m.Triangles.Count; i++)
        {
            var (a, b, c) = m.Triangles[i];
            var pa = m.Vertices[a]; var pb = m.Vertices[b]; var pc = m.Vertices[c];
            // Faces with all three vertices within 0.05 mm of the lowest Z are left out of both
            // areas and the face list.
            if (pa.Z < minZ + 0.05 && pb.Z < minZ + 0.05 && pc.Z < minZ + 0.05) continue; // bed contact
            var n = m.Normal(i);
            double ar = m.Area(i);
            // This total always uses +Z. Only the next test uses the build direction at the face
            // centroid.
            if (-n.Z > sinT) total += ar;
            var d = buildDir((pa + pb + pc) / 3);
            if (-n.Dot(d) > sinT) { over += ar; faces.Add(i); }
        }
        return (total, over, faces);
    }
}
