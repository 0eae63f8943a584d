using System;
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath
{
    /// <summary>A costable, reorderable unit of output: a polyline or a closed loop, plus a way to emit
    /// it reversed / re-started at the best shared point.</summary>
    internal abstract class Chunk
    {
        public abstract double Cost(Vec2 from, out int option);        // option encodes reverse/restart
        public abstract List<Path2> Emit(int option);
        public abstract Vec2 Anchor { get; }                           // where this chunk sits (for 2-opt)
        public int Island = -1;                                        // partition id when islands are kept separate
    }

    internal sealed class PathChunk : Chunk
    {
        public readonly List<Path2> Paths;
        public bool Reversible = true;
        public PathChunk(List<Path2> paths, bool reversible = true) { Paths = paths; Reversible = reversible; }
        public PathChunk(Path2 p, bool reversible = true) : this(new List<Path2> { p }, reversible) { }
        public override Vec2 Anchor => Paths[0].Start;
        public override double Cost(Vec2 from, out int option)
        {
            double fwd = Geo.Dist(from, Paths[0].Start);
            option = 0;
            // Only an open final path can be entered from its end. A closed one is always costed
            // from its start.
            if (Reversible && !Paths[^1].Closed)
            {
                double rev = Geo.Dist(from, Paths[^1].End);
                if (rev < fwd) { option = 1; return rev; }
            }
            return fwd;
        }
        public override List<Path2> Emit(int option)
        {
            // Option 0 hands back the chunk's own list rather than a copy.
            if (option == 0) return Paths;
            // Reverse order and each path's point order.
            var res = new List<Path2>(Paths.Count);
            for (int i = Paths.Count - 1; i >= 0; i--)
            {
                var p = Paths[i].CloneShallow();
                // The points are copied before reversing, so the chunk keeps its forward order.
                // The widths are reversed in step with the points.
                p.Pts = new List<Vec2>(Paths[i].Pts);
                p.Pts.Reverse();
                if (p.W != null) { p.W = new List<double>(p.W); p.W.Reverse(); }
                // Traversed the other way, a spiral-ramp entry becomes an exit, so the ramp bounds swap.
                if (p.SpiralRamp) { (p.RampStart, p.RampEnd) = (p.RampEnd, p.RampStart); }
                res.Add(p);
            }
            return res;
        }
    }

    internal sealed class LoopChunk : Chunk
    {
        public readonly Path2 Loop;          // closed; option = index where traversal starts
        public LoopChunk(Path2 loop) { Loop = loop; }
        public override Vec2 Anchor => Loop.Pts[0];
        public override double Cost(Vec2 from, out int option)
        {
            option = 0; double best = double.MaxValue;
            for (int i = 0; i < Loop.Pts.Count; i++)
            {
                // Squared distances are compared, and the square root is taken once, on the
                // winner.
                double d = Geo.Dist2(from, Loop.Pts[i]);
                if (d < best) { best = d; option = i; }
            }
            return Math.Sqrt(best);
        }
        public override List<Path2> Emit(int option)
        {
            var p = Loop.CloneShallow();
            int n = Loop.Pts.Count;
            p.Pts = new List<Vec2>(n);
            // The loop is rotated to start at the option index. With 5 points and option 3, the
            // order is 3, 4, 0, 1, 2.
            for (int i = 0; i < n; i++) p.Pts.Add(Loop.Pts[(option + i) % n]);
            // Widths are rotated only when there is exactly one per point.
            if (Loop.W != null && Loop.W.Count == n)
            { p.W = new List<double>(n); for (int i = 0; i < n; i++) p.W.Add(Loop.W[(option + i) % n]); }
            p.Closed = true;
            return new List<Path2> { p };
        }
    }

    internal static class Ordering
    {
        /// <summary>Greedy nearest-neighbour on chunk start points, choosing the best orientation for
        /// each. Optionally continue a running path (firstIndex) from the tool's current position.</summary>
        public static void EmitNearest(List<Chunk> chunks, ref Vec2 pos, List<Path2> output, int firstIndex = -1)
        {
            if (chunks.Count == 0) return;
            var remaining = new List<Chunk>(chunks);
            // The running chunk goes first whatever its distance; only its orientation is chosen.
            if (firstIndex >= 0 && firstIndex < remaining.Count)
            {
                var c = remaining[firstIndex]; remaining.RemoveAt(firstIndex);
                c.Cost(pos, out int opt);
                var p = c.Emit(opt);
                output.AddRange(p); pos = p[^1].End;
            }
            while (remaining.Count > 0)
            {
                int bi = 0, bo = 0; double bd = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double d = remaining[i].Cost(pos, out int o);
                    if (d < bd) { bd = d; bi = i; bo = o; }
                }
                var c = remaining[bi];
                // Swap-removal is O(1) but reorders the remaining chunks. That changes which chunk
                // wins a tie, since a later equal cost never replaces the first.
                remaining[bi] = remaining[^1]; remaining.RemoveAt(remaining.Count - 1);
                var path = c.Emit(bo);
                // An empty emission leaves the tool position unchanged.
                if (path.Count > 0) { output.AddRange(path); pos = path[^1].End; }
            }
        }

        /// <summary>Order points of a loose tour (no fixed endpoints) by nearest-neighbour + 2-opt.
        /// Returns the visiting order as indices into <paramref name="pts"/>.</summary>
        public static int[] Tour(IReadOnlyList<Vec2> pts, Vec2? start, int maxPasses = 50)
        {
            int n = pts.Count;
            if (n <= 1) return Enumerable.Range(0, n).ToArray();
            var used = new bool[n]; var order = new int[n];

            Vec2 P(int k) => k < 0 ? (start ?? pts[order[0]]) : pts[order[k]];

            // Nearest-neighbour.
            Vec2 cur = start ?? pts[0];
            for (int k = 0; k < n; k++)
            {
                int bi = -1; double bd = double.MaxValue;
                for (int i = 0; i < n; i++) if (!used[i])
                {
                    double d = Geo.Dist2(cur, pts[i]);
                    if (d < bd) { bd = d; bi = i; }
                }
                used[bi] = true; order[k] = bi; cur = pts[bi];
            }
            // Two points with a free start cannot be shortened by reversal.
            if (n < 3 && start == null) return order;

            // 2-opt on the open path: reverse a segment when it shortens.
            bool improved = true; int pass = 0; int first = start == null ? 1 : 0;
            while (improved && pass++ < maxPasses)
            {
                improved = false;
                // Without a start, a segment beginning at index 0 has no preceding edge to price,
                // so the first point stays fixed.
                for (int i = first; i < n - 1; i++)
                    for (int j = i + 1; j < n; j++)
                    {
                        // Reversing the segment [i..j] changes only the edges (i-1,i) and (j,j+1).
                        double before = Geo.Dist(P(i - 1), P(i)) + (j + 1 < n ? Geo.Dist(P(j), P(j + 1)) : 0);
                        double after = Geo.Dist(P(i - 1), P(j)) + (j + 1 < n ? Geo.Dist(P(i), P(j + 1)) : 0);
                        // The tolerance stops swaps of equal length from repeating pass after
                        // pass.
                        if (after < before - 1e-9)
                        {
                            // When j is the last index, there is no trailing edge, and the open
                            // tail is simply reversed.
                            Array.Reverse(order, i, j - i + 1);
                            improved = true;
                        }
                    }
            }
            return order;
        }
    }
}
