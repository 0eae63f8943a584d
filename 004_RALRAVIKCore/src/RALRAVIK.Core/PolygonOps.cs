namespace RALRAVIK.Core.Polygons;

public enum EndCap { Round, Square, Butt, Joined }
public enum JoinStyle { Miter, Round, Square }
