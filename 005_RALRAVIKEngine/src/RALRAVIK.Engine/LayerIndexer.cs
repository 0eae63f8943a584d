using RALRAVIK.Contracts;

namespace RALRAVIK.Engine;

/// <summary>
/// Attaches machine poses back to slicer layers. Motion that already carries layer
/// numbers is left as it is; otherwise layer windows are inferred from where each
/// layer's last non-wall path ends.
/// </summary>
public static class LayerIndexer
{
    public static void EnsureLayers(SlicedModel model, MotionResult motion, IKinematics kin)
    {
        var poses = motion.Poses;
        if (poses.Count == 0 || model.Layers.Count == 0) return;
        // A single pose with a layer number means the motion is already layered and is left
        // untouched.
        if (poses.Any(p => p.Layer >= 0)) return;

        int[] ends = LayerEnds(model, motion, kin);
        int assigned = 0;
        for (int l = 0; l < ends.Length; l++)
        {
            int end = Math.Min(ends[l], poses.Count - 1);
            // A layer whose end lies before the assigned count receives no poses.
            for (int i = assigned; i <= end; i++) poses[i] = poses[i] with { Layer = l };
            assigned = Math.Max(assigned, end + 1);
        }
        // Trailing poses (final retraction/park) belong to the last layer.
        for (int i = assigned; i < poses.Count; i++) poses[i] = poses[i] with { Layer = model.Layers.Count - 1 };
    }

    public static int[] LayerEnds(SlicedModel model, MotionResult motion, IKinematics kin)
    {
        var ends = new int[model.Layers.Count];
        int minPose = 0;
        for (int l = 0; l < model.Layers.Count; l++)
        {
            var lastNonWall = model.Layers[l].Paths.LastOrDefault(path => path.Role is not (PathRole.OuterWall or PathRole.InnerWall) && path.Points.Count > 0);
            // A layer with no non-wall path ends at the previous layer's end, so it gets no poses.
            if (lastNonWall is null) { ends[l] = Math.Max(0, minPose - 1); continue; }
            // A closed path finishes back at its first point.
            var anchor = lastNonWall.Closed ? lastNonWall.Points[0].P : lastNonWall.Points[^1].P;

            int matchedEnd = minPose;
            for (; matchedEnd < motion.Poses.Count; matchedEnd++)
            {
                var p = motion.Poses[matchedEnd];
                // The search starts after the previous match, so ends never decrease; positions
                // within 0.02 of the anchor count as a match.
                if (p.Extruding && Vec3.Distance(kin.Forward(p.X, p.Y, p.Z, p.B, p.C).Item1, anchor) < 0.02) break;
            }

            // With no match, minPose stays put and later layers search from the same pose.
            if (matchedEnd >= motion.Poses.Count)
            {
                ends[l] = Math.Max(0, minPose - 1);
                continue;
            }

            ends[l] = matchedEnd;
            minPose = matchedEnd + 1;
        }

        return ends;
    }
}
