using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// FDM-relevant measures of a mesh for a given build direction: the distribution of surface
/// orientations, which facets an overhang threshold flags as unsupported, and how much of
/// the part actually rests on the bed.
///
/// Angle convention throughout: <paramref name="up"/> is the build direction; a facet's angle
/// is between its outward normal and straight up, so 0° is a horizontal top face and 90° a
/// vertical wall.
/// </summary>
public static class MeshAnalysis
{
    /// <summary>
    /// Surface area bucketed by the angle between each facet's outward normal and
    /// <paramref name="up"/>. <paramref name="binDeg"/> sets the bucket width (5° → 36 bins
    /// covering 0–180°). 0° is a face pointing straight up (horizontal top), 90° a vertical wall,
    /// 180° a face pointing straight down.
    /// </summary>
    public static double[] NormalAngleHistogram(TriangleMesh m, Vec3 up, double binDeg = 5.0)
    {
        up = up.Normalized();
        // Widths that don't divide 180 leave a narrower last bin: 7° gives 26 bins, the last
        // covering 175–180°.
        int bins = (int)System.Math.Ceiling(180.0 / binDeg);
        var result = new double[bins];
        var v = m.Vertices;
        foreach (var (a, b, c) in m.Triangles)
        {
            var nRaw = MeshMath.RawNormal(v[a], v[b], v[c]);
            var length = nRaw.Length;
            if (length == 0) continue;
            // The clamp keeps rounding just outside [-1, 1] from making Acos return NaN.
            var ang = System.Math.Acos(System.Math.Clamp(nRaw.Dot(up) / length, -1, 1)) * 180.0 / System.Math.PI;
            // Min places an angle of exactly 180° into the last bin.
            result[System.Math.Min(bins - 1, (int)(ang / binDeg))] += length / 2.0; // triangle area = |cross|/2
        }
        return result;
    }

    /// <summary>
    /// Triangle indices facing downward by more than <paramref name="maxOverhangDeg"/> relative
    /// to vertical. With <paramref name="excludeBed"/> (default) triangles already on the build
    /// plate — those touching the lowest Z-coordinate along <paramref name="up"/> — are excluded.
    /// </summary>
    public static List<int> OverhangTriangles(TriangleMesh m, Vec3 up, double maxOverhangDeg = 45.0, bool excludeBed = true, double bedTolerance = 0.01)
    {
        up = up.Normalized();
        var v = m.Vertices;
        // cos is measured against straight down, and a facet tilted more than maxOverhangDeg from
        // vertical has that cos above sin(maxOverhangDeg). 45° gives 0.7071; 30° gives 0.5,
        // flagging normals within 60° of straight down.
        double overhangCos = System.Math.Sin(maxOverhangDeg * System.Math.PI / 180.0);
        double minHeight = double.MaxValue;
        if (excludeBed)
            foreach (var (a, b, c) in m.Triangles)
                minHeight = System.Math.Min(minHeight, System.Math.Min(up.Dot(v[a]), System.Math.Min(up.Dot(v[b]), up.Dot(v[c]))));
        var result = new List<int>();
        for (int i = 0; i < m.Triangles.Count; i++)
        {
            var (a, b, c) = m.Triangles[i];
            var n = MeshMath.RawNormal(v[a], v[b], v[c]);
            var length = n.Length;
            if (length == 0) continue;
            double cos = -n.Dot(up) / length; // 1 straight down .. -1 straight up
            // Facets exactly at the threshold are not flagged.
            if (cos <= overhangCos + 1e-12) continue;
            // A triangle is treated as on the bed only if its highest vertex is within
            // bedTolerance of the lowest point.
            if (excludeBed && System.Math.Max(up.Dot(v[a]), System.Math.Max(up.Dot(v[b]), up.Dot(v[c]))) - minHeight <= bedTolerance) continue;
            result.Add(i);
        }
        return result;
    }

    /// <summary>Total surface area of the overhanging triangles (same thresholds as <see cref="OverhangTriangles"/>).</summary>
    public static double OverhangArea(TriangleMesh m, Vec3 up, double maxOverhangDeg = 45.0, bool excludeBed = true, double bedTolerance = 0.01) =>
        OverhangTriangles(m, up, maxOverhangDeg, excludeBed, bedTolerance).Sum(m.Area);

    /// <summary>Total area of triangles lying at the lowest Z along <paramref name="up"/> within <paramref name="tolerance"/> (a proxy for the bed-contact footprint).</summary>
    public static double BedContactArea(TriangleMesh m, Vec3 up, double tolerance = 0.01)
    {
        up = up.Normalized();
        var v = m.Vertices;
        // An empty mesh leaves minHeight untouched and returns 0.
        var minHeight = double.MaxValue;
        foreach (var (a, b, c) in m.Triangles)
            minHeight = System.Math.Min(minHeight, System.Math.Min(up.Dot(v[a]), System.Math.Min(up.Dot(v[b]), up.Dot(v[c]))));
        var area = 0.0;
        for (int i = 0; i < m.Triangles.Count; i++)
        {
            var (a, b, c) = m.Triangles[i];
            // The whole triangle must lie within tolerance of the lowest height.
            if (System.Math.Max(up.Dot(v[a]), System.Math.Max(up.Dot(v[b]), up.Dot(v[c]))) - minHeight > tolerance) continue;
            // Vertical walls inside the band have n·up = 0 and are not counted.
            var n = MeshMath.RawNormal(v[a], v[b], v[c]);
            if (n.Dot(up) < 0.0) area += n.Length / 2.0; // outward normal points down → a bed-contact bottom face
        }
        return area;
    }
}
