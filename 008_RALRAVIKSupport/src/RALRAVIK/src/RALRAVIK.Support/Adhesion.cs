/*
 * Stores counts, lengths, areas and heights for the skirt, brim and raft, along with layer-0 brim
 * polygons and free-text notes. It only holds values and computes nothing.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>What bed/edge adhesion generation produced.</summary>
public sealed class AdhesionReport
{
    public int SkirtLoops { get; set; }
    public double SkirtLengthMm { get; set; }
    public int SkirtLayers { get; set; }
    public int BrimLoops { get; set; }
    public double BrimAreaMm2 { get; set; }
    public double TreeBrimAreaMm2 { get; set; }
    public int RaftLayers { get; set; }
    public double RaftTopZ { get; set; }
    public double PartLiftZ { get; set; }
    public List<ExPolygon> BrimArea { get; } = new();   // print-order layer 0 polygons
    public List<string> Notes { get; } = new();
}
