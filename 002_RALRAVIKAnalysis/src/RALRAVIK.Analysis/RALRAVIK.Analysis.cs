/*
 * Formats a Vec3 as "(X, Y, Z)" with three decimals per component, using the current culture.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public static class Fmt
{
    public static string V(Vec3 v) => $"({v.X:F3}, {v.Y:F3}, {v.Z:F3})";
}
