/*
 * Sorts each mesh triangle into an overhang class by comparing two slopes against thresholds: one
 * measured against gravity and one against the local printing-layer axis. Painted marks and
 * enforcer or blocker volumes can override the slope result. ClassifyScope owns the per-triangle
 * arrays that ClassifyFace fills, and its query methods read those arrays back, so ClassifyFace
 * must run for a triangle before it is queried. CavityScope tests whether the air just outside a
 * face lies in a sealed cavity.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core;

namespace RALRAVIK.Support;

internal sealed partial class OverhangAnalyser
{
    private struct FaceFrame
    {
        public OverhangAnalyser Owner;
        public int k;
        public Vec3 nrm;
    }

    private sealed class ClassifyScope
    {
        public OverhangAnalyser Owner;
        public float[] gs, ls;
        public Vec3[] pin;
        public int[] ks;
        public bool onBed;
        public double minZ;
        public OverhangClass[] cls;
        public double thr, ovThr, enforceZ;
        public bool[] enforced, unanchored;
        public int n;

        internal void ClassifyFace(int t)
        {
            Vec3 n = Owner._mi.N[t];
            // Near-zero-area faces get 90° for both slopes and return early, leaving cls, pin and
            // ks for that index unset.
            if (Owner._mi.A[t] < 1e-12) { gs[t] = ls[t] = 90f; return; }
            // This is the angle between the normal and straight down: n.Z = -1 gives 0°, a flat
            // ceiling, and n.Z = -0.5 gives 60°. Faces that do not point down count as 90°, so a
            // lower value means a steeper overhang.
            double gravity = n.Z < 0 ? Deg(Math.Acos(Math.Min(1, -n.Z))) : 90;
            double step = 0.5 * Owner._cfg.LayerHeight;
            // The probe point steps half a layer into the mesh, but a wall hit within two steps
            // shrinks the step to half the hit distance. For example, layer 0.2 gives step 0.1,
            // and a hit at T = 0.06 gives step 0.03.
            RayHit? h = Owner.Rays.Raycast(Owner._mi.C[t], -n, 1e-6, 2 * step);
            if (h != null) step = Math.Min(step, 0.5 * h.Value.T);
            pin[t] = Owner._mi.C[t] - n * step;
            ks[t] = Owner._loc.LocatePrinting(pin[t]);
            Vec3 axIn = ks[t] < 0 ? Vec3.UnitZ : Owner._loc.AxisOn(ks[t], pin[t]);
            double local = n.Dot(axIn);
            double localDeg = local < 0 ? Deg(Math.Acos(Math.Min(1, -local))) : 90;
            gs[t] = (float)gravity; ls[t] = (float)localDeg;
            // Faces whose top is within 0.02 of the lowest Z and whose normal points mostly down
            // rest on the bed.
            if (onBed && Owner._mi.ZMax[t] <= minZ + 0.02 && n.Z < -0.5)
            { cls[t] = OverhangClass.BedContact; return; }
            bool steepG = gravity < thr, steepL = localDeg < thr;
            bool nearBoth = gravity < ovThr || localDeg < ovThr;
            byte paint = (Owner._paint != null && t < Owner._paint.Length) ? Owner._paint[t] : (byte)0;   // 1: painted enforcer, 2: painted blocker
            // Enforcing comes before blocking, but a painted blocker (2) still wins over any
            // enforcer for a downward face.
            if (n.Z < -0.05 && paint != 2)
                if (paint == 1 || Owner._mi.C[t].Z <= enforceZ || Owner._enf.Contains(Owner._mi.C[t]))
                { enforced[t] = true; cls[t] = OverhangClass.NeedsSupport; return; }
            // Blocking only applies to faces that are steep by at least one measure.
            if (steepG || steepL)
                if (paint == 2 || Owner._blk.Contains(Owner._mi.C[t]))
                { cls[t] = OverhangClass.Blocked; return; }
            // Steepness against the layer axis needs support whether or not the face is anchored.
            if (steepL) { cls[t] = OverhangClass.NeedsSupport; return; }
            if (steepG)
            {
                if (Owner.Anchored(t)) { cls[t] = OverhangClass.Cured; return; }
                cls[t] = OverhangClass.NeedsSupport; unanchored[t] = true; return;
            }
            // Faces within ovThr by either slope are printable overhangs, and the rest are not
            // overhangs at all.
            cls[t] = nearBoth ? OverhangClass.Printable : OverhangClass.None;
        }

        internal bool IsNotBlocked(Vec3 p) => !Owner._blk.Contains(p);

        internal bool IsSupportCandidate(int t) => cls[t] == OverhangClass.NeedsSupport && !enforced[t];

        internal double CandidateArea(int t) => Owner._mi.A[t];

        internal bool IsRegionSeed(int t) => cls[t] == OverhangClass.NeedsSupport && !enforced[t];

        internal bool IsNearlyFlat(int t) => gs[t] < 15f;

        internal double FlatArea(int t) => Owner._mi.A[t];

        internal bool IsUnanchored(int t) => unanchored[t];

        internal double UnanchoredArea(int t) => Owner._mi.A[t];

        internal bool IsNeeded(int t) => cls[t] == OverhangClass.NeedsSupport;

        internal double ComponentZMin(List<int> c) => c.Min(t => Owner._mi.ZMin[t]);

        internal double TriangleZMin(int t) => Owner._mi.ZMin[t];

        internal double SupportArea(int t) => Owner._mi.A[t];

        internal bool IsEnforced(int t) => enforced[t];

        internal double EnforcedArea(int t) => Owner._mi.A[t];

        /// <summary>
        /// Only the first n triangles are summed.
        /// </summary>
        internal double AreaWhere(System.Func<OverhangClass, bool> f) { double s = 0; for (int t = 0; t < n; t++) if (f(cls[t])) s += Owner._mi.A[t]; return s; }

        internal bool IsNeededAt(int t) => cls[t] == OverhangClass.NeedsSupport;
    }

    private sealed class CavityScope
    {
        public CavityFinder cav;
        public double dz;
        public ClassifyScope Classify;

        internal bool IsSealedAir(Vec3 air) => cav.InHoleOfLayer(air) && !(cav.SealedAt(air) < 0);

        /// <summary>
        /// The probe point lies dz outside the face along its normal.
        /// </summary>
        internal bool FacesSealedAir(int t) => IsSealedAir(Classify.Owner._mi.C[t] + Classify.Owner._mi.N[t] * dz);
    }
}
