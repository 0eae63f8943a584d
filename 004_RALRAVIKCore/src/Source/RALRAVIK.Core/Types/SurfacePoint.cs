/*
 * Immutable value record pairing a point with its triangle index and a distance.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

public readonly record struct SurfacePoint(Vec3 Point, int Triangle, double Distance);
