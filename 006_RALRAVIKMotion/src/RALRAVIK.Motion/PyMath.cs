using System.Globalization;

namespace RALRAVIK.Motion;

/// <summary>Numeric helpers with the results Python's math module and float formatting give.</summary>
public static class PyMath
{
    public static double DegToRad => Math.PI / 180.0;

    public static double RadToDeg => 180.0 / Math.PI;

    /// <summary>math.hypot(x, y).</summary>
    public static double Hypot(double x, double y) => double.Hypot(x, y);

    /// <summary>math.dist between two points.</summary>
    public static double Dist(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        double dx = x1 - x0, dy = y1 - y0, dz = z1 - z0;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>sum((a, b, c)): added left to right.</summary>
    public static double Sum3(double a, double b, double c) => a + b + c;

    /// <summary>f"{v:.1f}": one decimal, an exact half rounded to even.</summary>
    public static string F1(double v)
    {
        double t = v * 10;
        if (Math.FusedMultiplyAdd(v, 10, -t) == 0 && t - Math.Floor(t) == 0.5)
            v = Math.Round(t, MidpointRounding.ToEven) / 10;
        return v.ToString("F1", CultureInfo.InvariantCulture);
    }
}
