using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

/// <summary>Maps a 3-D point to the print surface it lies on: binary-search by signed distance
/// (valid when surfaces are ordered by distance above the part), then fall back to scanning
/// neighbours and finally a full linear scan.</summary>
public sealed class SurfaceLocator
{
    private readonly IReadOnlyList<ILayerSurface> _s;
    /// <summary>True when every surface is plane-parametrized (fast analytic placement available).</summary>
    public bool AllPlanar { get; }
    public int Count => _s.Count;
    public ILayerSurface this[int i] => _s[i];

    public SurfaceLocator(LayerPlan plan)
    {
        _s = plan?.Surfaces ?? [];
        // This is also true for an empty plan.
        AllPlanar = _s.All(x => x.Kind == SurfaceKind.Planar);
    }

    public int Locate(Vec3 p)
    {
        int n = _s.Count;
        if (n == 0) return -1;
        // Binary search on signed distance (sorted by distance above the part).
        int lo = 0, hi = n - 1;
        // This finds the first surface whose signed distance is not positive, assuming distance
        // falls as the index rises.
        while (lo < hi) { int mid = (lo + hi) >> 1; if (_s[mid].SignedDistance(p) > 0) lo = mid + 1; else hi = mid; }
        int best = -1; double bestD = double.MaxValue;
        // Prefer surfaces near the point's distance; verify domain membership.
        int from = Math.Max(0, lo - 2), to = Math.Min(n - 1, lo + 2);
        for (int k = from; k <= to; k++)
        {
            double d = Math.Abs(_s[k].SignedDistance(p));
            if (d < bestD && _s[k].InDomain(p)) { bestD = d; best = k; }
        }
        // A nearby hit is accepted only within twice the surface thickness. The 1e-3 floor covers
        // zero thickness.
        if (best >= 0 && bestD <= 2.0 * Math.Max(_s[best].Thickness, 1e-3)) return best;
        // Fallback: full scan for the nearest surface whose domain contains the point.
        int bestAny = -1; double bestD2 = double.MaxValue;
        for (int k = 0; k < n; k++)
        {
            double d = Math.Abs(_s[k].SignedDistance(p));
            if (d < bestD && _s[k].InDomain(p)) { bestD = d; best = k; }
            // bestAny ignores the domain and is the last resort.
            if (d < bestD2) { bestD2 = d; bestAny = k; }
        }
        return best >= 0 ? best : bestAny;
    }

    /// <summary>Same, but resolves a point sitting exactly on a layer interface to the printing
    /// (upper) layer — its thickness belongs to that layer.</summary>
    public int LocatePrinting(Vec3 p)
    {
        // Scanning from the top surface down lets a point on a shared interface resolve to the
        // upper layer first.
        for (int k = _s.Count - 1; k >= 0; k--)
        {
            var s = _s[k]; double d = s.SignedDistance(p); if (d > 1e-9) continue;
            double t = s.ThicknessAt(s.ToUV(p));
            // The point must lie within this layer's thickness below the surface, with a small
            // relative and absolute tolerance.
            if (d > -t * 1.000001 - 1e-9 && s.InDomain(p)) return k;
        }
        return Locate(p);
    }

    /// <summary>Part normal at p (nozzle axis for CC surfaces), from the surface that contains it.</summary>
    public Vec3 Axis(Vec3 p)
    {
        int k = Locate(p);
        return k >= 0 ? AxisOn(k, p) : Vec3.UnitZ;
    }

    /// <summary>Part normal on surface k at the projection of p.</summary>
    public Vec3 AxisOn(int k, Vec3 p)
    {
        var n = _s[k].NozzleAxis(_s[k].ToUV(p));
        double l = n.Length;
        // A zero-length or NaN normal falls back to +Z.
        return (l < 1e-9 || double.IsNaN(l)) ? Vec3.UnitZ : n / l;
    }
}
