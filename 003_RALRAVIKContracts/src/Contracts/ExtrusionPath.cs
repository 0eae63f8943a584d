/*
 * Holds one extrusion or travel path, with its points and print settings, and computes its length
 * and the volume of filament it lays down. The volume uses a cross-section shaped as a rectangle
 * with rounded ends: (width − height·(1 − π/4))·height. Closed paths count the segment from the
 * last point back to the first in both results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALRAVIK.Contracts;

public sealed class ExtrusionPath
{
    public PathRole Role { get; set; }
    public List<PathPoint> Points { get; } = new();
    public bool Closed { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Speed { get; set; }
    public double FlowFactor { get; set; } = 1;
    public List<double>? PointWidths { get; set; }
    public bool Retract { get; set; }
    public double? FanPercent { get; set; }
    public double? NozzleTempC { get; set; }
    public int Tool { get; set; }
    public int ObjectIndex { get; set; } = -1;

    public double Length()
    {
        double l = 0;
        for (int i = 1; i < Points.Count; i++) l += Vec3.Distance(Points[i - 1].P, Points[i].P);
        // The closing segment is added only when the path is Closed and has at least two points.
        // With zero or one point the length is 0.
        if (Closed && Points.Count > 1) l += Vec3.Distance(Points[^1].P, Points[0].P);
        return l;
    }

    /// <summary>Volum de filament fornit (mm³). Travel/Wipe no es comptabilitzen.</summary>
    public double Volume()
    {
        if (Role is PathRole.Travel or PathRole.Wipe) return 0;
        double area;
        // Per-point widths are used only when there is exactly one per point; otherwise the
        // constant Width applies. Example: Width 0.45 and Height 0.2 give (0.45 − 0.2·0.2146)·0.2
        // ≈ 0.0814 mm² per mm of length.
        if (PointWidths == null || PointWidths.Count != Points.Count)
            area = (Width - Height * (1 - Math.PI / 4)) * Height;      // rectangle + tapes circulars
        else
        {
            // volum = Σ llargada_segment × amplada_mitjana × alçada; per a camins tancats s'inclou el segment de tancament.
            double sum = 0;
            int n = Points.Count;
            int segs = Closed ? n : n - 1;
            for (int i = 1; i <= segs; i++)
            {
                // When i equals n on a closed path, b wraps to 0, so the last iteration is the
                // closing segment.
                int a = i - 1, b = i % n;
                double wMid = 0.5 * (PointWidths![a] + PointWidths[b]);
                sum += Vec3.Distance(Points[a].P, Points[b].P) * (wMid - Height * (1 - Math.PI / 4)) * Height;
            }
            // This branch returns early, so the path length is never computed through Length()
            // here.
            return sum * FlowFactor;
        }
        return Length() * area * FlowFactor;
    }
}
