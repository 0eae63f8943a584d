/*
 * Defines the event payloads the viewport raises for layer events, paint changes, paint strokes
 * and layer-height profile edits. PaintSnapshot records one volume's paint for one channel as a
 * flat byte list plus keyed strings, so the before and after states of a stroke can be compared
 * with ContentEquals.
 */
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Scene;

namespace RALRAVIK.Viewer;

public sealed class LayerEventArgs(int layer, RALRAVIK.Contracts.LayerEvent ev) : System.EventArgs
{
    public int Layer { get; } = layer;
    public RALRAVIK.Contracts.LayerEvent Event { get; } = ev;
}

public sealed class PaintChangedEventArgs(ModelObject o, int vi, string channel, int triangles) : System.EventArgs
{
    public ModelObject Object { get; } = o;
    public int VolumeIndex { get; } = vi;
    public string Channel { get; } = channel;
    public int Triangles { get; } = triangles;
}

public sealed class PaintStrokeEventArgs(PaintSnapshot before, PaintSnapshot after, PaintTool tool) : System.EventArgs
{
    public PaintSnapshot Before { get; } = before;
    public PaintSnapshot After { get; } = after;
    public PaintTool Tool { get; } = tool;
}

public sealed class PaintSnapshot
{
    /// <summary>
    /// The constructor is internal, so only this assembly creates snapshots.
    /// </summary>
    internal PaintSnapshot(ModelObject o, int vi, PaintChannel ch,
        byte[] flat, Dictionary<int, string> trees)
    {
        Object = o;
        VolumeIndex = vi;
        Channel = ch;
        Flat = flat;
        Trees = trees;
    }

    public ModelObject Object { get; }
    public int VolumeIndex { get; }
    public PaintChannel Channel { get; }
    /// <summary>
    /// The byte array is exposed read-only as a list.
    /// </summary>
    public IReadOnlyList<byte> Flat { get; }
    public IReadOnlyDictionary<int, string> Trees { get; }
    /// <summary>
    /// Object is compared with ==, Flat element by element, and Trees by count plus lookup. Equal
    /// counts together with every key of this snapshot having the same string in the other mean
    /// both hold the same entries. For example, {1:"a"} against {1:"a", 2:"b"} fails on count.
    /// </summary>
    public bool ContentEquals(PaintSnapshot o) => o.Object == Object && o.VolumeIndex == VolumeIndex && o.Channel == Channel
        && o.Flat.SequenceEqual(Flat) && o.Trees.Count == Trees.Count && Trees.All(kv =>
            o.Trees.TryGetValue(kv.Key, out var s) && s == kv.Value);
}

public sealed class LayerHeightProfileEventArgs(
    ModelObject o, IReadOnlyList<(double Height, double Thickness)> p, bool final) : System.EventArgs
{
    public ModelObject Object { get; } = o;
    public IReadOnlyList<(double Height, double Thickness)> Profile { get; } = p;
    public bool IsFinal { get; } = final;
}
