/*
 * Turns a chosen slicing strategy into a per-point print normal, finds the planned layer surface a
 * point belongs to, and describes the solids of the print head envelope.
 * StrategyModel.FromSettings reads the config into a record, using -1 for the transition height
 * and core radius when they are still to be worked out. Resolve then fills those in from the mesh,
 * and LayerNormal compares points against the resolved values. PlanLookup sorts the layer surfaces
 * once and binary-searches them by signed distance, scanning every layer only when the pick is far
 * off.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// FromSettings builds Auto through the conical arm, and Resolve treats it as radial, but
/// LayerNormal gives it the default vertical normal.
/// </summary>
public enum StrategyKind { Planar, Conical, Cylindrical, Curved, Auto }

/// <summary>
/// 切片策略的几何模型：把所选「策略」归一为一组参数。
/// Planar 即三轴退化；Conical 与 Cylindrical 绕同一条竖直轴线按同一套公式倾斜；Curved 按面法线的水平方向倾斜。
/// Auto 读取锥形的设置项。
/// </summary>
public sealed record StrategyModel(StrategyKind Kind, double ThresholdDeg, double TiltDeg,
    double AxisX, double AxisY, bool Inward, bool FlatCore,
    double CoreRadius, double TransitionZ, double MinBedClearance)
{
    /// <summary>选项文本 → 策略；空或无法识别的按平面处理。</summary>
    public static StrategyKind Parse(string s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "planar" or "3-axis" or "3axis" or "flat" or "" => StrategyKind.Planar,
        "cone" or "conical" => StrategyKind.Conical,
        "cylindrical" or "cylinder" => StrategyKind.Cylindrical,
        "curved" or "s3" or "nonplanar" or "non-planar" => StrategyKind.Curved,
        "auto" or "auto_5axis" => StrategyKind.Auto,
        _ => StrategyKind.Planar
    };

    /// <summary>
    /// A non-null force overrides slicing_mode. Every tilt is capped by max_tilt_angle; for
    /// example, conical_angle 45 with max_tilt_angle 60 gives TiltDeg 45. Cylindrical always sets
    /// FlatCore and leaves TransitionZ at -1 for Resolve to compute.
    /// </summary>
    public static StrategyModel FromSettings(ConfigSet s, StrategyKind? force = null)
    {
        StrategyKind k = force ?? Parse(Cfg.Str(s, "slicing_mode", "planar"));
        double th = Cfg.Float(s, "support_threshold_angle", 50), tilt = Cfg.Float(s, "max_tilt_angle", 60);
        double clear = Cfg.Float(s, "head_bed_clearance_height", 6);
        return k switch
        {
            StrategyKind.Cylindrical => new(k, th, Math.Min(90, tilt),
                Cfg.Float(s, "cylindrical_axis_x", 0), Cfg.Float(s, "cylindrical_axis_y", 0),
                Cfg.Str(s, "cylindrical_direction", "outward").Equals("inward", StringComparison.OrdinalIgnoreCase),
                true, Cfg.Float(s, "cylindrical_core_radius", -1), -1, clear),
            StrategyKind.Curved => new(k, th, Math.Min(Cfg.Float(s, "curved_angle", 45), tilt),
                0, 0, false, true, -1, Cfg.Float(s, "curved_transition_height", -1), clear),
            _ => new(k, th, Math.Min(Cfg.Float(s, "conical_angle", 45), tilt),
                Cfg.Float(s, "conical_axis_x", 0), Cfg.Float(s, "conical_axis_y", 0),
                Cfg.Str(s, "conical_direction", "outward").Equals("inward", StringComparison.OrdinalIgnoreCase),
                Cfg.Bool(s, "conical_flat_core", true), Cfg.Float(s, "conical_core_radius", -1),
                Cfg.Float(s, "conical_transition_height", -1), clear)
        };
    }

    /// <summary>
    /// Gives the angle of a face against the downward build direction: with a +Z build direction,
    /// normal (0,0,-1) gives 90, a vertical wall gives 0, and an upward face gives -90. The clamp
    /// keeps rounding error inside the Asin domain.
    /// </summary>
    public static double OverhangAngle(Vec3 faceNormal, Vec3 buildDir)
        => Math.Asin(Math.Clamp(-faceNormal.Dot(buildDir.Normalized()), -1, 1)) * 180 / Math.PI;

    /// <summary>给定倾角所需的 Z 余量；倾角不超过 1° 时为 0。</summary>
    public double Clearance(double tiltDeg) => tiltDeg <= 1 ? 0 : Math.Max(Kinematics5.HeadBedClearanceNeeded(tiltDeg), MinBedClearance);

    /// <summary>
    /// Only Resolve uses this, to decide whether a core radius must be derived.
    /// </summary>
    private bool Radial => Kind is StrategyKind.Conical or StrategyKind.Cylindrical or StrategyKind.Auto;

    /// <summary>
    /// 补全未指定的过渡高度（未贴床的悬垂面的最低 Z，且不低于倾斜所需余量）
    /// 与芯半径（过渡高度稍下方的截面相对轴线的最大半径）。
    /// </summary>
    public StrategyModel Resolve(IReadOnlyList<Vec3> v, IReadOnlyList<(int, int, int)> tris,
        Func<int, Vec3> normal, Func<int, bool> onBed)
    {
        if (Kind == StrategyKind.Planar) return this;
        double tz = TransitionZ;
        if (tz < 0)
        {
            // -normal.Z > sin(threshold) is the same test as OverhangAngle > ThresholdDeg; with a
            // threshold of 50 the cutoff is about 0.766.
            double c = Math.Sin(ThresholdDeg * Math.PI / 180);
            double minShed = double.PositiveInfinity;
            for (int i = 0; i < tris.Count; i++)
                if (!onBed(i) && -normal(i).Z > c)
                {
                    var (a, b, cc) = tris[i];
                    minShed = Math.Min(minShed, Math.Min(v[a].Z, Math.Min(v[b].Z, v[cc].Z)));
                }
            // The transition never sits below the tilt clearance, and with no qualifying overhang
            // it equals that clearance.
            tz = Math.Max(Clearance(TiltDeg), double.IsFinite(minShed) ? minShed : 0);
        }
        double r = CoreRadius;
        if (Radial && r < 0)
        {
            double zs = Math.Max(tz - 0.05, 1e-3);  // 略低于过渡高度，避免与其共面
            double best = 0; bool any = false;
            void Edge(Vec3 pa, Vec3 pb)
            {
                // Skips edges lying wholly above or below zs, and horizontal edges, whose
                // interpolation would divide by zero.
                if ((pa.Z - zs) * (pb.Z - zs) > 0 || pa.Z == pb.Z) return;
                Vec3 p = Vec3.Lerp(pa, pb, (zs - pa.Z) / (pb.Z - pa.Z));
                double dx = p.X - AxisX, dy = p.Y - AxisY;
                best = Math.Max(best, Math.Sqrt(dx * dx + dy * dy)); any = true;
            }
            for (int i = 0; i < tris.Count; i++)
            {
                var (a, b, c) = tris[i];
                Edge(v[a], v[b]); Edge(v[b], v[c]); Edge(v[c], v[a]);
            }
            // When no edge crosses zs, bed-level vertices (Z ≤ 1e-3) give the radius instead.
            if (!any) foreach (var p in v) if (p.Z <= 1e-3) { double dx = p.X - AxisX, dy = p.Y - AxisY; best = Math.Max(best, Math.Sqrt(dx * dx + dy * dy)); }
            r = best;
        }
        // Clamping to zero keeps the -1 sentinels out of LayerNormal's comparisons.
        return this with { TransitionZ = Math.Max(0, tz), CoreRadius = Math.Max(0, r) };
    }

    /// <summary>
    /// 点 c 处的打印法线：
    ///  - 锥形/圆柱：低于过渡高度或倾斜余量、位于轴线上、或处在平芯范围内时保持竖直；否则绕轴线外倾（内收为内倾）TiltDeg。
    ///  - 曲面：悬垂角超过阈值且高于过渡高度时，沿面法线的水平方向倾斜，倾角不超过 TiltDeg 并满足床余量。
    ///  - 其他：竖直。
    /// </summary>
    public Vec3 LayerNormal(Vec3 faceNormal, Vec3 c)
    {
        switch (Kind)
        {
            case StrategyKind.Conical or StrategyKind.Cylindrical:
                // Points below either the transition height or the tilt clearance print
                // vertically.
                if (c.Z < TransitionZ || c.Z < Clearance(TiltDeg)) return Vec3.UnitZ;
                double rx = c.X - AxisX, ry = c.Y - AxisY, rr = Math.Sqrt(rx * rx + ry * ry);
                if (rr < 1e-9) return Vec3.UnitZ;
                // Outward tilt keeps a vertical core at or inside CoreRadius, while inward tilt
                // keeps vertical everything at or outside it; the 1e-9 absorbs rounding at the
                // boundary.
                if (!Inward && FlatCore && rr <= CoreRadius + 1e-9) return Vec3.UnitZ;
                if (Inward && FlatCore && rr >= CoreRadius - 1e-9) return Vec3.UnitZ;
                double an = TiltDeg * Math.PI / 180, s = Inward ? -1 : 1;
                // Builds a unit vector tipped along the radial direction: at TiltDeg 45 and 10 mm
                // along +X from the axis this gives (0.707, 0, 0.707), and inward gives (-0.707,
                // 0, 0.707).
                return new(s * Math.Sin(an) * rx / rr, s * Math.Sin(an) * ry / rr, Math.Cos(an));
            case StrategyKind.Curved:
                double ov = OverhangAngle(faceNormal, Vec3.UnitZ);
                if (ov <= ThresholdDeg || c.Z < TransitionZ) return Vec3.UnitZ;
                var H = new Vec3(faceNormal.X, faceNormal.Y, 0);
                // A face with no horizontal component falls back to tilting toward +X.
                double hl = H.Length; H = hl < 1e-9 ? Vec3.UnitX : H / hl;
                // Tilt grows with the overhang beyond the threshold; for example, an overhang of
                // 70 with a threshold of 50 and TiltDeg 45 gives 20.5. The loop then lowers it one
                // degree at a time until the head clearance at c.Z allows it.
                double tilt = Math.Min(TiltDeg, ov - ThresholdDeg + 0.5);
                while (tilt > 0 && c.Z < Clearance(tilt)) tilt--;
                if (tilt <= 0) return Vec3.UnitZ;
                double rad = tilt * Math.PI / 180;
                return (H * Math.Sin(rad) + Vec3.UnitZ * Math.Cos(rad)).Normalized();
            default:
                return Vec3.UnitZ;
        }
    }
}

/// <summary>
/// 层面查找：按 Index 排序一次，再对有向距离二分定位，避免逐层顺序扫描。
/// </summary>
public sealed class PlanLookup
{
    private readonly ILayerSurface[] _s;

    /// <summary>
    /// The search below assumes signed distance is positive for layers before the point and falls
    /// as Index rises.
    /// </summary>
    public PlanLookup(LayerPlan plan) => _s = plan.Surfaces.OrderBy(x => x.Index).ToArray();

    public int Count => _s.Length;

    /// <summary>
    /// 返回点 p 所属的层面：二分找到有向距离变号的相邻两层，取距离绝对值较小者，再经 <c>Check</c> 校验。
    /// </summary>
    public ILayerSurface? At(Vec3 p)
    {
        if (_s.Length == 0) return null;
        int l = 0, h = _s.Length - 1;
        // Points beyond the first or last surface clamp to that end.
        if (_s[0].SignedDistance(p) <= 0) return Check(0, p);
        if (_s[h].SignedDistance(p) >= 0) return Check(h, p);

        // 不变式：SignedDistance(l) > 0 ≥ SignedDistance(h)
        while (h - l > 1)
        {
            int m = (l + h) / 2;
            if (_s[m].SignedDistance(p) > 0) l = m; else h = m;
        }

        // On equal distances the lower-index layer wins.
        return Math.Abs(_s[l].SignedDistance(p)) <= Math.Abs(_s[h].SignedDistance(p)) ? Check(l, p) : Check(h, p);
    }

    /// <summary>
    /// 所选层的距离不超过 3 倍层厚（层厚至少按 0.05 计）时直接返回；否则逐层扫描，取距离绝对值最小的层。
    /// </summary>
    private ILayerSurface? Check(int i, Vec3 p)
    {
        ILayerSurface? s = _s[i];
        // With a layer thickness of 0.2 the accepted distance is 0.6, and with 0.01 it is 0.15. A
        // larger distance means the monotonic assumption failed, so every layer is scanned.
        if (Math.Abs(s.SignedDistance(p)) <= 3 * Math.Max(s.Thickness, 0.05)) return s;
        ILayerSurface? best = s; double bd = double.MaxValue;
        foreach (var x in _s)
        {
            double d = Math.Abs(x.SignedDistance(p));
            if (d < bd) { bd = d; best = x; }
        }
        return best;
    }
}

/// <summary>包络实体的分组：b = 打印头，x = X 滑车，z = 龙门横梁。</summary>
public enum EnvelopeGroup { Head, Carriage, Gantry }

/// <summary>带分组的包络实体：底部与顶部高度及水平轮廓。</summary>
public sealed record EnvelopeSolid(string Name, EnvelopeGroup Group, double BottomMm, double TopMm, IReadOnlyList<Vec2> Outline)
{
    /// <summary>
    /// Reach is the farthest outline vertex from the origin, and 0 for an empty outline.
    /// </summary>
    public double Reach => Outline.Count == 0 ? 0 : Outline.Max(v => v.Length);
    public override string ToString() => $"{Name} [{Group}] z {BottomMm:F1}..{TopMm:F1}, reach {Reach:F1}";
}
