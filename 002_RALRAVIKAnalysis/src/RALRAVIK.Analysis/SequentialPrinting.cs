using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// An object to be printed during the same session, in some order.
/// </summary>
/// <param name="Name">Identifier of the object.</param>
/// <param name="Footprint">XY polygon of the object on the plate.</param>
/// <param name="HeightMm">Vertical extent of the object.</param>
/// <param name="MaxTiltDeg">Maximum tilt angle this object requires from the plate normal.</param>
public sealed record SequentialObject(
    string Name,
    IReadOnlyList<Vec2> Footprint,
    double HeightMm,
    double MaxTiltDeg = 0.0
);

/// <summary>
/// A conflict: object <paramref name="Later"/> must approach while object
/// <paramref name="Earlier"/> is still on the plate.
/// </summary>
public sealed record SequentialConflict(
    int Earlier,
    int Later,
    double CDeg,
    string Body,
    double BodyBottomMm,
    double EarlierHeightMm,
    string Message
);

/// <summary>
/// The sequential-print result.
/// </summary>
/// <param name="Printable">True when the objects can be printed in sequence.</param>
/// <param name="Order">A print order (earlier objects print first).</param>
/// <param name="CDeg">Tilt angles in degrees.</param>
/// <param name="Conflicts">Conflicts found.</param>
/// <param name="ClassicRadiusMm">Radius of the classic clearance cone.</param>
/// <param name="ClassicHeightMm">The height the classic check uses.</param>
/// <param name="RadiusProfile">Per-height collision envelope.</param>
/// <param name="Notes">Advisories.</param>
public sealed record SequentialPlan(
    bool Printable,
    IReadOnlyList<int> Order,
    IReadOnlyList<double> CDeg,
    IReadOnlyList<SequentialConflict> Conflicts,
    double ClassicRadiusMm,
    double ClassicHeightMm,
    IReadOnlyList<(double HMm, double RadiusMm, string GoverningObject)> RadiusProfile,
    IReadOnlyList<string> Notes
);
