using System;
using System.Collections.Generic;
using System.Linq;

namespace RALRAVIK.Motion;

/// <summary>
/// Axis data is flattened five values per point, so point p's axes sit at p*5..p*5+4; limit lists
/// need at least five entries.
/// </summary>
public static class MotionLimits
{
    /// <summary>
    /// Stretches segment durations until the per-axis acceleration at every knot stays within
    /// <paramref name="margin"/> times the axis limit in <paramref name="amax"/>.
    /// </summary>
    public static RetimeResult Retime(double[] axes, double[] t, IReadOnlyList<double> amax, double margin = 0.98, int maxPasses = 400)
        => Retime(axes, t, amax, margin, null, maxPasses);

    /// <summary>
    /// As above. The duration of a segment is not stretched on behalf of a junction when the knot at the
    /// other end of that segment is marked in <paramref name="locked"/>.
    /// </summary>
    public static RetimeResult Retime(double[] axes, double[] t, IReadOnlyList<double> amax, double margin, bool[]? locked, int maxPasses)
    {
        int points = t.Length;
        // With fewer than two knots there is no segment, so the times are copied unchanged with
        // zero passes and a worst ratio of 0.
        if (points < 2) return new RetimeResult((double[])t.Clone(), 0, 0);

        int m = points - 1;
        var lim = new double[5];
        for (int axis = 0; axis < 5; axis++) lim[axis] = margin * amax[axis];

        var dt = new double[m];
        var diff = new double[m * 5];
        var vel = new double[m * 5];
        for (int seg = 0; seg < m; seg++)
        {
            // Segments shorter than 1e-4 s, or running backwards, are treated as 1e-4 s, and the
            // rebuilt output times keep that length.
            dt[seg] = Math.Max(t[seg + 1] - t[seg], 1e-4);
            for (int axis = 0; axis < 5; axis++)
            {
                diff[seg * 5 + axis] = axes[(seg + 1) * 5 + axis] - axes[seg * 5 + axis];
                vel[seg * 5 + axis] = diff[seg * 5 + axis] / dt[seg];
            }
        }

        double Junction(int at)
        {
            // An end knot has one neighbour, so its segment counts twice and the mean is that
            // segment's own duration.
            double junctionDt = (((at == 0) ? dt[0] : dt[at - 1]) + ((at == m) ? dt[m - 1] : dt[at])) / 2;
            double ratio = double.NegativeInfinity;

            int leftBase = (at - 1) * 5;
            int rightBase = at * 5;

            for (int axis = 0; axis < 5; axis++)
            {
                // The path starts and ends at rest, so the first and last knots brake from or
                // accelerate to zero.
                double leftVel = (at == 0) ? 0 : vel[leftBase + axis];
                double rawAccel = Math.Abs(((at == m) ? 0 : vel[rightBase + axis]) - leftVel) / junctionDt;
                double raw2 = rawAccel / lim[axis];
                // A NaN ratio wins here so it surfaces in WorstRatio instead of being hidden by a
                // finite axis.
                if (raw2 > ratio || double.IsNaN(raw2)) ratio = raw2;
            }

			return ratio;
        }

        var junction2 = new double[m + 1];
        var offenders = new List<int>();
        for (int at = 0; at <= m; at++)
        {
            junction2[at] = Junction(at);
            if (junction2[at] > 1) offenders.Add(at);
        }

        var factor = new double[m];
        Array.Fill(factor, 1);

        var scaled = new List<int>();
        var worklist = new List<int>();
        var queued = new bool[m + 1];
        var newly = new List<int>();

        int pass = 0;
        for (; pass < maxPasses && offenders.Count > 0; pass++)
        {
            scaled.Clear();
            foreach (int at in offenders)
            {
                // Stretching both neighbours by k divides velocities by k and multiplies the mean
                // duration by k, so acceleration drops by k². Ratio 4 gives 2.002, leaving about
                // 0.998; the 0.001 pushes the result just under 1.
                double adjust = Math.Sqrt(junction2[at]) * 1.001;
                // Segment at-1 runs from knot at-1 to at, so the far knot is at-1. For segment at
                // it is at+1, so locked needs one entry per knot.
                if (at - 1 >= 0 && (locked is null || !locked[at - 1]) && adjust > factor[at - 1])
                {
                    // A segment is queued once per pass and keeps the larger demand from its two
                    // end knots.
                    if (factor[at - 1] == 1) scaled.Add(at - 1);
                    factor[at - 1] = adjust;
                }

                if (at < m && (locked is null || !locked[at + 1]) && adjust > factor[at])
                {
                    if (factor[at] == 1) scaled.Add(at);
                    factor[at] = adjust;
                }
            }

            worklist.Clear();
            foreach (int at in scaled)
            {
                dt[at] *= factor[at];
                // Factors restart at 1 each pass; dt already carries the stretch.
                factor[at] = 1;
                for (int axis = 0; axis < 5; axis++) vel[at * 5 + axis] = diff[at * 5 + axis] / dt[at];
                // Only the two end knots of a stretched segment change ratio, so only they are
                // re-evaluated.
                if (!queued[at]) { queued[at] = true; worklist.Add(at); }
                if (!queued[at + 1]) { queued[at + 1] = true; worklist.Add(at + 1); }
            }

            offenders.Clear();
            // Sorting keeps the next pass's offenders in knot order regardless of stretch order.
            worklist.Sort();
            foreach (int at in worklist)
            {
                // A knot whose neighbouring segments are both locked drops out of the offenders,
                // but its ratio still counts toward the worst value.
                queued[at] = false;
                junction2[at] = Junction(at);
                if (junction2[at] > 1) offenders.Add(at);
            }
        }

        double worst = double.NegativeInfinity;
        for (int at = 0; at <= m; at++)
        {
            if (junction2[at] > worst || double.IsNaN(junction2[at])) worst = junction2[at];
        }

        if (pass == maxPasses) pass = maxPasses - 1;

        var output = new double[points];
        output[0] = t[0];
        double sum = 0;
        for (int seg = 0; seg < m; seg++)
        {
            sum += dt[seg];
            output[seg + 1] = t[0] + sum;
        }

        return new RetimeResult(output, pass, worst);
    }

    /// <summary>
    /// Estimates, per segment, an acceleration-limited duration: junction speeds are limited by the
    /// direction change between neighbouring segments and by backward and forward acceleration passes,
    /// then each segment is timed as a trapezoidal speed profile.
    /// </summary>
    /// <param name="axes">Flattened axes coordinates.</param>
    /// <param name="dt0">Per segment nominal duration.</param>
    /// <param name="fixedMove">Per segment flag; a flagged segment keeps its nominal duration.</param>
    /// <param name="vmax">Per axis velocity limit.</param>
    /// <param name="amax">Per axis acceleration limit.</param>
    /// <param name="jerk">Per axis limit on the junction speed times the direction change.</param>
    public static double[] Lookahead(double[] axes, double[] dt0, bool[] fixedMove, IReadOnlyList<double> vmax, IReadOnlyList<double> amax, IReadOnlyList<double> jerk, double margin = 0.98)
    {
        int points = dt0.Length;
        var result = new double[points];
        if (points < 2) return result;

        var len = new double[points];
        var vorig = new double[points];
        var amaxCap = new double[points];
        var atRest = new bool[points];
        var dir = new double[points * 5];	// unit direction of the segment ending at point t, all zero for a stationary pause segment

        for (int t = 1; t < points; t++)
        {
            double dx = axes[t * 5 + 0] - axes[t * 5 - 5], dy = axes[t * 5 + 1] - axes[t * 5 - 4], dz = axes[t * 5 + 2] - axes[t * 5 - 3],
                   da = axes[t * 5 + 3] - axes[t * 5 - 2], db = axes[t * 5 + 4] - axes[t * 5 - 1];

            bool hasMotion = dx != 0 || dy != 0 || dz != 0 || da != 0 || db != 0;
            // Flagged, motionless or non-positive-duration segments keep their nominal duration
            // and force zero speed at both ends.
            atRest[t] = ((fixedMove is not null && fixedMove[t]) || !hasMotion || !(dt0[t] > 0));
            if (atRest[t]) continue;

            double[] d = new[] { dx, dy, dz, da, db };
            double vq = 0;
            for (int i = 0; i < 5; i++) { double u = d[i] / vmax[i]; vq += u * u; }
            double scale = Math.Sqrt(vq);
            // Length is measured with each axis divided by its velocity limit, so vorig is the
            // nominal speed in those units.
            len[t] = scale;
            vorig[t] = scale / dt0[t];

            double dcap = double.PositiveInfinity;
            for (int i = 0; i < 5; i++)
            {
                dir[t * 5 + i] = d[i] / scale;
                // Path acceleration a moves axis i at a·|d_i|/scale, so this is the largest a that
                // keeps every axis within margin·amax.
                if (d[i] != 0) dcap = Math.Min(dcap, (margin * amax[i] * scale) / Math.Abs(d[i]));
            }

			amaxCap[t] = dcap;
        }

        // Junction speed limit from the direction change between consecutive segments.
        var mergeVel = new double[points];
        for (int t = 1; t < points - 1; t++)
        {
            if (atRest[t] || atRest[t + 1]) { mergeVel[t] = 0; continue; }

            double lim = Math.Min(vorig[t], vorig[t + 1]);
            for (int i = 0; i < 5; i++)
            {
                double dAngle = Math.Abs(dir[(t + 1) * 5 + i] - dir[t * 5 + i]);
                // A sharper turn on an axis lowers the speed allowed through the junction.
                if (dAngle > 0) lim = Math.Min(lim, jerk[i] / dAngle);
            }

			mergeVel[t] = lim;
        }

        // The path starts and ends at rest.
        mergeVel[0] = 0;
        mergeVel[points - 1] = 0;

        // The backward pass runs first so each junction can still brake to the next one within the
        // following segment: v² ≤ v_next² + 2·a·len.
        for (int t = points - 2; t >= 1; t--)
        {
            if (atRest[t + 1]) continue;
            mergeVel[t] = Math.Min(mergeVel[t], Math.Sqrt(mergeVel[t + 1] * mergeVel[t + 1] + 2 * amaxCap[t + 1] * len[t + 1]));
        }

        // The forward pass then caps each junction to what the preceding segment can reach from
        // the previous one.
        for (int t = 1; t <= points - 2; t++)
        {
            if (atRest[t]) continue;
            mergeVel[t] = Math.Min(mergeVel[t], Math.Sqrt(mergeVel[t - 1] * mergeVel[t - 1] + 2 * amaxCap[t] * len[t]));
        }

        // Moving segments are capped at vorig, so they never come out shorter than dt0; result[0]
        // stays 0.
        for (int t = 1; t < points; t++)
        {
            if (atRest[t])
            {
                result[t] = Math.Max(0, dt0[t]);	// point at rest
            }
            else result[t] = Trapezoid(len[t], mergeVel[t - 1], mergeVel[t], vorig[t], amaxCap[t]);
        }

        return result;
    }

    /// <summary>Duration needed to traverse <paramref name="len"/> units starting at speed <paramref name="v0"/>, ending at <paramref name="v1"/>, capped at <paramref name="vmax"/> and acceleration <paramref name="a"/>.</summary>
    public static double Trapezoid(double len, double v0, double v1, double vmax, double a)
    {
        if (!(len > 0)) return 0;
        if (double.IsPositiveInfinity(a)) return len / vmax;	// no acceleration limit
        v0 = Math.Min(v0, vmax); v1 = Math.Min(v1, vmax);

        // This is the squared peak of a triangle profile. For len 1, v0 = v1 = 0 and a = 2, the
        // peak is √2 and the time about 1.414.
        double peak = (2 * a * len + v0 * v0 + v1 * v1) / 2;
        if (peak <= vmax * vmax)
        {
            // If the segment is too short to reach v1 from v0, this returns only the time of that
            // speed change.
            double vp = Math.Sqrt(Math.Max(peak, Math.Max(v0 * v0, v1 * v1)));
            return (vp - v0) / a + (vp - v1) / a;
        }
        else
        {
            // Cruise case. For len 10, a 1 and vmax 2 from and to rest, each ramp covers 2 and the
            // total is 2 + 2 + 6/2 = 7.
            double dRamp = (vmax * vmax - v0 * v0) / (2 * a);
            double uRamp = (vmax * vmax - v1 * v1) / (2 * a);
            return (vmax - v0) / a + (vmax - v1) / a + (len - dRamp - uRamp) / vmax;
        }
    }

    /// <summary>
    /// The frequency band [bandLow&middot;f1, bandHigh&middot;f1] around <paramref name="f1"/>, widened by
    /// <paramref name="margin"/> on both sides.
    /// </summary>
    public static (double Low, double High) DetuneBand(double f1, double bandLow = 0.7, double bandHigh = 1.5, double margin = 0.03)
        => (bandLow * f1 * (1 - margin), bandHigh * f1 * (1 + margin));

    /// <summary>
    /// Per-segment piece counts (entry i covers t[i-1] -> t[i]). A segment whose rate lies inside
    /// <c>DetuneBand(f1)</c> is split into the fewest equal pieces whose rate exceeds the band's high edge
    /// (<c>ceil(high * dt)</c>); every other segment gets 1.
    /// </summary>
    public static int[] DetunePieces(double[] t, double f1, double bandLow = 0.7, double bandHigh = 1.5, double margin = 0.03)
    {
        var (low, high) = DetuneBand(f1, bandLow, bandHigh, margin);
        var pieces = new int[t.Length];
        // Entry 0 covers no segment and is fixed at 1.
        pieces[0] = 1;
        for (int i = 1; i < t.Length; i++)
        {
            double dt = t[i] - t[i - 1];
            pieces[i] = 1;
            // The 1.0001 pushes an exact integer up by one, so the piece rate ends strictly above
            // high. With f1 10 (high 15.45) and dt 0.1, this gives 2 pieces at rate 20.
            if (dt > 0 && low <= 1.0 / dt && 1.0 / dt <= high)
                pieces[i] = (int)Math.Ceiling(high * dt * 1.0001);
        }
        return pieces;
    }

    /// <summary>Splits each segment into the <see cref="DetunePieces"/> pieces by linear interpolation of the
    /// five axes and the time column. Returns the resulting frames and the number of split segments.</summary>
    public static (List<double[]> Frames, int Detuned) Detune(IReadOnlyList<double[]> frames, double f1,
        double bandLow = 0.7, double bandHigh = 1.5, double margin = 0.03)
    {
        var pieces = DetunePieces(frames.Select(f => f[6]).ToArray(), f1, bandLow, bandHigh, margin);
        var output = new List<double[]>(frames.Count + 16) { frames[0] };
        int detuned = 0;
        for (int i = 1; i < frames.Count; i++)
        {
            double[] a = frames[i - 1], b = frames[i];
            double span = b[6] - a[6];
            if (pieces[i] > 1) detuned++;
            for (int k = 1; k < pieces[i]; k++)
            {
                double s = (double)k / pieces[i];
                var frame = new double[7];
                for (int axis = 0; axis < 5; axis++) frame[axis] = a[axis] + (b[axis] - a[axis]) * s;
                // Column 5 is not interpolated; each inserted frame takes the end frame's value.
                frame[5] = b[5];
                frame[6] = a[6] + span * s;
                output.Add(frame);
            }
            // Original frames are added as the same array instances, not copies.
            output.Add(b);
        }
        return (output, detuned);
    }

    /// <summary>
    /// Merges consecutive segments with matching per-axis velocities into runs, then returns the per-axis
    /// acceleration magnitude at each run boundary (including start and end from and to rest), using the
    /// mean duration of the two adjacent runs.
    /// </summary>
    public static List<double[]> MergedAccel(double[] axes, double[] t)
    {
        int points = t.Length;
        var segVel = new List<double[]>();			// 5 axis velocities per segment
        var segSec = new List<double>();			// duration seconds
        for (int i = 0; i + 1 < points; i++)
        {
            double dt = t[i + 1] - t[i];
            if (!(dt > 1e-9)) continue;				// skip zero-length segments
            var vel = new double[5];

            for (int axis = 0; axis < 5; axis++) vel[axis] = (axes[(i + 1) * 5 + axis] - axes[i * 5 + axis]) / dt;

            segVel.Add(vel);
            segSec.Add(dt);
        }

        var result = new List<double[]>();                // acceleration magnitudes at each run boundary
        if (segVel.Count == 0) return result;

        var bounds = new List<double[]> { segVel[0] };    // velocities of each merged run
        var winSec = new List<double> { segSec[0] };      // accumulated seconds per run

        for (int i = 1; i < segVel.Count; i++)
        {
            // Runs compare against their first segment's velocity, so gradual drift eventually
            // starts a new run.
            var last = bounds[bounds.Count - 1];
            double dt = segSec[i];
            bool match = true;
            for (int axis = 0; axis < 5; axis++)
            {
                // The tolerance allows 0.0025 position units over the segment plus 0.1 % of the
                // run's velocity. For dt 0.01 and velocity 100, that is 0.35.
                double delta = 0.0025 / dt + 0.001 * Math.Abs(last[axis]);
                if (!(Math.Abs(segVel[i][axis] - last[axis]) <= delta)) { match = false; break; }
            }

			if (match) winSec[winSec.Count - 1] += dt;
            else { bounds.Add(segVel[i]); winSec.Add(dt); }
        }

        int groups = bounds.Count;
        for (int section = 0; section <= groups; section++)
        {
            double tleft = section == 0 ? winSec[0] : winSec[section - 1];
            double tright = section == groups ? winSec[groups - 1] : winSec[section];
            var acc = new double[5];

            for (int axis = 0; axis < 5; axis++)
            {
                double al = section == 0 ? 0 : bounds[section - 1][axis];
                double ar = section == groups ? 0 : bounds[section][axis];
                // As in Retime, end boundaries use the single adjacent run's full duration. Runs +
                // 1 entries are returned.
                acc[axis] = Math.Abs(ar - al) / ((tleft + tright) / 2);
            }

            result.Add(acc);
        }

        return result;
    }

    /// <summary>Retiming result: the new knot times, the pass count and the worst junction ratio.
    /// <c>WorstRatio > 1</c> means some junction still exceeds its per-axis acceleration limit by that factor.</summary>
    public sealed record RetimeResult(double[] T, int Iterations, double WorstRatio);

}
