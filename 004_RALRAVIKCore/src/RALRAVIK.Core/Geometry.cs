/*
 * Enumerations for which side of a cut to keep, cut connector kinds and bed outline shapes.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

public enum CutKeep { Both, Upper, Lower }
public enum CutConnectorType { None, DowelHoles, Plugs }
public enum BedShape { Rectangle, Circle }
