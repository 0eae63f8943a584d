/*
 * Immutable value record with field-wise equality holding a ray hit's triangle index, point, T, U,
 * V and facing flag.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

public readonly record struct RayHit(double T, int Triangle, Vec3 Point, double U, double V, bool FrontFacing);
