/*
 * Builds the list of (top, height) layers from z0 to zEnd. The height source is the profile if one
 * is set, else the adaptive stepper, else the fixed layer height. With precise_z and no adaptive
 * mode, it divides each gap between horizontal facet heights evenly and returns at once. Otherwise
 * it walks up greedily, forces the last top onto zEnd, and merges or halves a thin final layer.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Engine;

/// Vertical layer ladder for the planar regime, sequential bottom-up so the adaptive rule can carry an inherited height:
/// angle-bounded to the quality blend of max/min, clamped to [min,max], grown by variation_step of the previous layer, overridden by any facet just above,
/// with `precise_z` snapping each exact star height and never leaving a sub-min remainder at a forced roof.
namespace RALRAVIK.Slicing.Planning;
internal static class PlanarHeights
{
    public static List<(double Top, double H)> Build(MeshData md, SlicingSettings s, double z0, double zEnd, bool firstLayer, List<string>? notes = null)
    {
        List<(double Top, double H)> res = [];
        double total = zEnd - z0;
        // An empty or inverted range yields no layers.
        if (total <= 1e-9) return res;
        double z = z0;
        if (firstLayer)
        {
            double fh = Math.Min(s.FirstLayerHeight, total);
            // A first layer that covers the whole range gets zEnd exactly as its top, and its
            // height is capped at the total.
            z = fh >= total ? zEnd : Math.Round(z0 + fh, 9);
            res.Add((z, fh));
        }
        Func<double, double> step;
        // The adaptive closure reads res as it grows, so each step sees the height of the layer
        // added just before it.
        if (s.HeightProfile.Count > 0) step = zz => Profile(s, zz);
        else if (s.Adaptive) { var stepper = new AdaptiveStepper(md, s); step = zz => stepper.Step(zz, res.Count > 0 ? res[^1].H : 0); }
        else step = _ => s.LayerHeight;
        if (s.PreciseZ && !s.Adaptive)
        {
            // zEnd is always a target, so the last segment ends on it. A facet counts only if it
            // is near-horizontal, has area at least 0.5, and its first vertex lies at least one
            // min height above the start and below zEnd.
            SortedSet<double> stars = [zEnd];
            for (int i = 0; i < md.NT; i++)
            {
                double a = md.Z[md.T[3 * i]];
                Vec3 nn = md.Normal(i);
                if (Math.Abs(nn.Z) <= 0.9999 || md.Area(i) < 0.5 || a <= z + s.MinLayerHeight - 1e-9 || a >= zEnd - s.MinLayerHeight + 1e-9) continue;
                stars.Add(Math.Round(a, 9));
            }
            foreach (double sz in stars)
            {
                double dz = sz - z;
                // Gaps thinner than the min height are skipped, except the final one up to zEnd.
                if (dz > 1e-9 && (dz >= s.MinLayerHeight - 1e-9 || sz >= zEnd))
                {
                    double want = Math.Clamp(step(z), s.MinLayerHeight, s.MaxLayerHeight);
                    // Splits the gap into n equal layers near the wanted height. The min check
                    // comes last, so it wins when both bounds can't hold. Example: dz = 1.0, want
                    // = max = 0.3: round(3.33) = 3 gives 0.333, which is above max, so n = 4 and
                    // each layer is 0.25.
                    int n = Math.Max(1, (int)Math.Round(dz / want));
                    if (dz / n > s.MaxLayerHeight + 1e-9) n = (int)Math.Ceiling(dz / s.MaxLayerHeight - 1e-9);
                    if (dz / n < s.MinLayerHeight - 1e-9) n = Math.Max(1, (int)Math.Floor(dz / s.MinLayerHeight + 1e-9));
                    // The last layer of each gap takes sz exactly, so rounding does not drift off
                    // the facet height.
                    for (int k = 1; k <= n; k++) res.Add((k == n ? sz : z + (dz * k / n), dz / n));
                    z = sz;
                }
            }
            // This path returns here, so the thin-layer merge below never applies to it.
            return res;
        }
        else while (zEnd - z > 1e-9)
        {
            // When the next step would reach zEnd, the layer instead takes exactly the remaining
            // gap, which can fall below the min height.
            double h = Math.Clamp(step(z), s.MinLayerHeight, s.MaxLayerHeight);
            bool final = z + h > zEnd - 1e-9;
            if (final) h = zEnd - z;
            double top = final ? zEnd : Math.Round(z + h, 9);
            res.Add((top, h));
            z = top;
        }
        if (res.Count > 0 && res[^1].Top != zEnd) res[^1] = (zEnd, zEnd - (res.Count > 1 ? res[^2].Top : z0));
        int firstIdx = firstLayer ? 1 : 0;
        // At least two layers after the first are required, so the first layer is never merged. If
        // the combined height fits under max, the two layers become one; otherwise they become two
        // equal halves. Example: prev 0.3, last 0.05, max 0.3: 0.35 is over max, so two layers of
        // 0.175.
        if (res.Count - firstIdx >= 2 && res[^1].H < s.MinLayerHeight - 1e-9)
        {
            (double Top, double H) last = res[^1], prev = res[^2];
            double merged = prev.H + last.H;
            res.RemoveAt(res.Count - 1);
            if (merged <= s.MaxLayerHeight + 1e-9) res[^1] = (last.Top, merged);
            else { res[^1] = (prev.Top - prev.H + merged / 2, merged / 2); res.Add((last.Top, merged / 2)); }
        }
        else if (res.Count > 0 && res[^1].H < s.MinLayerHeight - 1e-9 && notes != null)
            notes.Add($"last planar layer is {res[^1].H:0.###} mm, below min_layer_height");
        return res;
    }
    /// <summary>
    /// Splits the triangles into flats (|nz| &gt; 0.9999, stored as their rounded centroid z) and
    /// sloped ones sorted by lowest z. Step sweeps these with a cursor that only moves forward, so
    /// calls must come with z that does not decrease.
    /// </summary>
    private sealed class AdaptiveStepper
    {
        private readonly double[] zmin, zmax, nz, flats;
        private readonly double delta, minH, maxH, variation;
        private int next;
        private readonly List<int> active = [];
        public AdaptiveStepper(MeshData md, SlicingSettings s)
        {
            minH = s.MinLayerHeight; maxH = s.MaxLayerHeight; variation = s.AdaptiveVariationStep;
            // Half the quality blend: quality 0 gives maxH/2 and quality 1 gives minH/2.
            delta = .5 * ((1 - s.AdaptiveQuality) * maxH + s.AdaptiveQuality * minH);
            List<(double lo, double hi, double nz)> tris = new(md.NT);
            SortedSet<double> fl = [];
            for (int i = 0; i < md.NT; i++)
            {
                double a = md.Z[md.T[3 * i]], b = md.Z[md.T[3 * i + 1]], c = md.Z[md.T[3 * i + 2]];
                double lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c)), nzz = Math.Abs(md.Normal(i).Z);
                if (nzz > .9999) fl.Add(Math.Round((a + b + c) / 3, 6)); else tris.Add((lo, hi, nzz));
            }
            tris.Sort((a, b) => a.lo.CompareTo(b.lo));
            zmin = [.. tris.Select(x => x.lo)]; zmax = [.. tris.Select(x => x.hi)]; nz = [.. tris.Select(x => x.nz)];
            flats = [.. fl];
        }
        public double Step(double z, double prevH)
        {
            while (next < zmin.Length && zmin[next] < z + maxH) active.Add(next++);
            active.RemoveAll(k => zmax[k] <= z);
            double h = maxH;
            // Each sloped triangle in the window caps h at 2δ/|nz|. Example: δ = 0.1, nz = 0.5
            // caps h at 0.4. Near-vertical walls allow tall layers up to maxH.
            foreach (int k in active) if (nz[k] > 1e-9) h = Math.Min(h, 2 * delta / nz[k]);
            h = Math.Clamp(h, minH, maxH);
            // Growth over the previous layer is limited to variation, but never below minH.
            if (variation > 0 && prevH > 0) h = Math.Max(minH, Math.Min(h, prevH + variation));
            int lo = 0, hi = flats.Length;
            // Binary search for the first flat above z + minH/2.
            while (lo < hi) { int m = (lo + hi) >> 1; if (flats[m] > z + .5 * minH) hi = m; else lo = m + 1; }
            // If that flat is within reach and at least minH away, the layer is shortened to land
            // exactly on it.
            if (lo < flats.Length && flats[lo] <= z + h + 1e-9 && flats[lo] - z >= minH - 1e-9) h = flats[lo] - z;
            return h;
        }
    }
    /// <summary>
    /// Interpolates linearly between profile points, which are taken in order of Z, and holds the
    /// end values beyond them. Example: points (0, 0.2) and (10, 0.3) give 0.25 at z = 5. The 1e-12
    /// floor guards against two points sharing a Z.
    /// </summary>
    private static double Profile(SlicingSettings s, double z)
    {
        var prof = s.HeightProfile;
        if (z <= prof[0].Z) return prof[0].H;
        for (int i = 1; i < prof.Count; i++)
            if (z <= prof[i].Z)
            {
                double t = (z - prof[i - 1].Z) / Math.Max(1e-12, prof[i].Z - prof[i - 1].Z);
                return prof[i - 1].H + (prof[i].H - prof[i - 1].H) * t;
            }
        return prof[^1].H;
    }
}
