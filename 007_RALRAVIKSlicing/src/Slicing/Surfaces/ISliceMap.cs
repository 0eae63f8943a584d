/*
 * Declares an interface that turns a Vec3 point into a level, a gradient and a three-value
 * mapping.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Surfaces;

public interface ISliceMap
{
    bool IsLinear { get; }

    double Period { get; }

    void Map(Vec3 p, out double a, out double b, out double w);

    double Level(Vec3 p);

    Vec3 Gradient(Vec3 p);

    double Nonlinearity(Vec3 p, Vec3 q);

    string Describe();
}
