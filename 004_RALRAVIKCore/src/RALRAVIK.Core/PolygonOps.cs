/*
 * Enumerations for polyline end caps and corner joins; OpenRound shares Round's value, so the two
 * compare equal.
 */
namespace RALRAVIK.Core.Polygons;

public enum EndCap { Round, Square, Butt, Joined, OneSideLeft, OpenRound = Round }
public enum JoinStyle { Miter, Round, Square }
