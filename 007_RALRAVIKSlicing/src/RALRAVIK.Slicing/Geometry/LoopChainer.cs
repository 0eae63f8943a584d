/*
 * Turns unordered boundary segments into closed loops. SegmentBuffer stores each segment as
 * parallel columns: a start key, an end key and the two endpoints. Chain indexes segments by start
 * key, then walks from each unused segment, following end key to matching start key until it
 * reaches the first start key again. On a periodic axis it shifts X by whole periods so each loop
 * stays continuous. Chains that never close go to CloseOpen, which joins nearby ends or drops the
 * chain, counting each drop in `dropped`.
 */
namespace RALRAVIK.Slicing.Geometry;

/// <summary>Parallel columns of quantized segment keys and endpoints.</summary>
internal sealed class SegmentBuffer {
    public readonly System.Collections.Generic.List<long> KS = new(), KE = new();
    public readonly System.Collections.Generic.List<RALRAVIK.Contracts.Vec2> PS = new(), PE = new();
    public int Count => KS.Count;
    public void Add(long ks, long ke, RALRAVIK.Contracts.Vec2 ps, RALRAVIK.Contracts.Vec2 pe) { KS.Add(ks); KE.Add(ke); PS.Add(ps); PE.Add(pe); }
    public void Clear() { KS.Clear(); KE.Clear(); PS.Clear(); PE.Clear(); }
}

/// <summary>One closed contig boundary; winding counts full periods crossed (0 = fits in one period, +1 closed through +X, …).</summary>
internal readonly record struct ChainedLoop(System.Collections.Generic.List<RALRAVIK.Contracts.Vec2> Points, int Winding);

internal static class LoopChainer {
    /// <summary>Chain quantized segment endpoints into closed periodic loops, unwrapping X across the period.</summary>
    public static System.Collections.Generic.List<ChainedLoop> Chain(SegmentBuffer seg, double closingRadius, double period, out int dropped) {
        dropped = 0;
        var n = seg.Count;
        var loops = new System.Collections.Generic.List<ChainedLoop>();
        if (n == 0) return loops;
        var at = new System.Collections.Generic.Dictionary<long, int>(n);
        var next = new int[n];
        for (var i = 0; i < n; i++) {
            // Builds a per-key linked list, newest first: `at` holds the latest index for a key
            // and `next` points to the earlier one. For example, if segments 0 and 3 both start at
            // key k, then at[k]=3, next[3]=0 and next[0]=-1.
            next[i] = at.TryGetValue(seg.KS[i], out var j) ? j : -1;
            at[seg.KS[i]] = i;
        }
        var used = new bool[n];
        var open = new System.Collections.Generic.List<System.Collections.Generic.List<RALRAVIK.Contracts.Vec2>>();
        for (var start = 0; start < n; start++) {
            if (used[start]) continue;
            used[start] = true;
            var pts = new System.Collections.Generic.List<RALRAVIK.Contracts.Vec2> { seg.PS[start], seg.PE[start] };
            var shift = 0.0;
            var cur = start;
            var closed = false;
            var origin = seg.KS[start];
            // Each step uses up one unused segment, so a walk can take at most n-1 picks; the n+1
            // bound only stops the loop.
            for (var guard = 0; guard <= n; guard++) {
                var want = seg.KE[cur];
                // Closure is tested on keys, not coordinates, so the end point added last repeats
                // the start and is removed below.
                if (want == origin) { closed = true; break; }
                var pick = -1;
                if (at.TryGetValue(want, out var j)) for (; j >= 0; j = next[j]) if (!used[j]) { pick = j; break; }
                if (pick < 0) break;
                used[pick] = true;
                if (period > 0) {
                    // This picks a whole-period shift that puts the next segment's start nearest
                    // the previous point. For period 10, previous X 9.9 and next start X 0.1:
                    // d=-9.8, Round(-0.98)=-1, so the shift becomes +10 and the start lands at
                    // 10.1.
                    var d = seg.PS[pick].X + shift - pts[^1].X;
                    shift -= System.Math.Round(d / period) * period;
                }
                pts.Add(new RALRAVIK.Contracts.Vec2(seg.PE[pick].X + shift, seg.PE[pick].Y));
                cur = pick;
            }
            if (closed) {
                var last = pts[^1];
                pts.RemoveAt(pts.Count - 1);
                // The removed duplicate is the start shifted by the accumulated unwrap, so the X
                // gap in periods is the winding. A loop closed once through +X gives a gap of one
                // period, so wind=1.
                var wind = period > 0 ? (int)System.Math.Round((last.X - pts[0].X) / period) : 0;
                // Loops with fewer than three points are kept only when they wrap the period,
                // since such a band still encloses something.
                if (pts.Count >= 3 || wind != 0) loops.Add(new ChainedLoop(pts, wind));
            } else open.Add(pts);
        }
        if (open.Count > 0) CloseOpen(open, loops, 2 * closingRadius, ref dropped);
        return loops;
    }

    /// <summary>Join open chains end to end within <paramref name="gap"/>; close the rest when their ends meet, otherwise drop them.</summary>
    private static void CloseOpen(System.Collections.Generic.List<System.Collections.Generic.List<RALRAVIK.Contracts.Vec2>> open,
        System.Collections.Generic.List<ChainedLoop> loops, double gap, ref int dropped) {
        while (open.Count > 0) {
            // The last chain is always the one extended; all other open chains are candidates to
            // attach after its tail.
            var chain = open[^1];
            int bestI = -1; var flip = false; var bestDist = double.MaxValue;
            for (var i = 0; i < open.Count - 1; i++) {
                var d0 = (open[i][0] - chain[^1]).Length;
                var d1 = (open[i][^1] - chain[^1]).Length;
                // A candidate head is appended as is, while a candidate tail needs the candidate
                // reversed. Strict < keeps the earlier candidate on ties and prefers no flip.
                if (d0 < bestDist) { bestDist = d0; bestI = i; flip = false; }
                if (d1 < bestDist) { bestDist = d1; bestI = i; flip = true; }
            }
            var self = (chain[0] - chain[^1]).Length;
            // A join is refused when the chain's own start is at least as near, so a nearly closed
            // chain closes instead of taking a neighbour. After RemoveAt the chain is still last,
            // so the next pass keeps growing it.
            if (bestI >= 0 && bestDist <= gap && bestDist <= self) {
                var o = open[bestI];
                if (flip) o.Reverse();
                chain.AddRange(o); open.RemoveAt(bestI);
            } else {
                open.RemoveAt(open.Count - 1);
                // Loops closed here always get winding 0, whatever their unwrapped X span.
                if (self <= gap && chain.Count >= 3) loops.Add(new ChainedLoop(chain, 0));
                else dropped++;
            }
        }
    }
}
