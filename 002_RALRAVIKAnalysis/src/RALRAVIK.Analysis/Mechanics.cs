using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// Power-law scaling of a lattice property with relative density: <c>C * rho^N</c>.
/// </summary>
/// <remarks>
/// Plateau constants are dimensionless (ratios of lattice to solid property)
/// and come from Gibson & Ashby (1997), Cellular Solids, ch. 4-5:
/// E*/E_s = C rho^2 for bending-dominated structures, C rho for
/// stretch-dominated; sigma*/sigma_y = C rho^1.5 (bending) or C rho (stretch).
/// </remarks>
public readonly record struct ScalingLaw(double C, double N)
{
    /// <summary>
    /// Zero or negative density yields 0 instead of passing a negative base to Math.Pow. With C
    /// 0.5, N 1 and rho 0.2 the factor is 0.1.
    /// </summary>
    public double Factor(double rho) => rho <= 0 ? 0 : C * Math.Pow(rho, N);

    /// <summary>dProperty/dRho - how much the property moves per unit relative density.</summary>
    public double PerMaterial(double rho) => rho <= 0 ? 0 : C * Math.Pow(rho, N - 1);
}

/// <summary>
/// An in-fill pattern's scaling laws in the four directions that matter for
/// a branching print: in-plane and out-of-plane modulus and yield.
/// </summary>
public sealed record InfillPattern(
    string Name,
    string Family,
    ScalingLaw ModulusInPlane,
    ScalingLaw StrengthInPlane,
    ScalingLaw ModulusOutOfPlane,
    ScalingLaw StrengthOutOfPlane,
    string Source);

/// <summary>
/// A quantitative estimate of a pattern's mechanical response at one density.
/// </summary>
public sealed record InfillProperties(
    string Pattern,
    string Family,
    double Density,
    double ModulusInPlaneMPa,
    double ModulusOutOfPlaneMPa,
    double StrengthInPlaneMPa,
    double StrengthOutOfPlaneMPa,
    double EffectiveModulusMPa,
    string Source);

/// <summary>
/// In-fill micro-mechanics - the cells' contribution on top of the thickness
/// model. Slicer density is volumetric and fill geometry is directional, so
/// every pattern needs its own curve.
///
/// Scaling-law constants:
///   Foam3D (triply periodic; literature: gyroid & Schwarz P-type, Maskery et al. 2018, Polymer 152:62):
///     E & sigma - Gibson & Ashby (1997) Cellular Solids eq. 5.25 / 5.6:
///                 E*/Es = 1.0 rho^2, sigma_pl*/sigma_ys = 0.3 rho^1.5.
///   Lines / Triangles (planar lattices, loaded in plane - the standard honeycomb loading;
///     Lines = square lattice, Triangles = triangular lattice):
///     E & sigma - Gibson & Ashby (1997) ch. 4 eqs. 4.1-4.16, E*/Es = C rho with
///                 C = 1/2 (square, E1*) and 1/3 (triangular, Fleck, Deshpande & Ashby
///                 2010, Proc. R. Soc. A 466:2495-2516); sigma*/sigma_ys = C rho .
///     Out of plane the struts bend: E3* and sigma_3 scale rho^1.
///   Honeycomb (regular hexagonal, in-plane):
///     E & sigma - Gibson & Ashby (1997) eq. 4.7: E1*/Es = 2.3 (t/l)^3 with
///                 rho = (2/sqrt3)(t/l) gives C = 2.3 (sqrt3/2)^3;
///                 eq. 4.13: sigma_pl*/sigma_ys = 2/3 (t/l)^2 gives C = 0.5, N = 2.
///   Octet (stretch-dominated 3-D truss):
///     E - Deshpande, Fleck & Ashby (2001) JMPS 49:1747: E*/Es = (rho)/9;
///     sigma - sigma*/sigma_ys ~ 0.3 rho.
///   Lightning: not structural - it is a support tree under printed top skins.
///     Stiffness and strength are reported as zero.
///
/// Cautionary: these are solid-wall-model estimates.
/// </summary>
public static class Infill
{
    /// <summary>
    /// Shared out-of-plane law for the planar lattices: the property ratio equals the relative
    /// density.
    /// </summary>
    private static readonly ScalingLaw Linear = new(1.0, 1.0);

    /// <summary>Planar square lattice.</summary>
    public static readonly InfillPattern Lines = new(
        Name: "rectilinear",
        Family: "2-D square lattice",
        ModulusInPlane: new ScalingLaw(0.5, 1),
        StrengthInPlane: new ScalingLaw(0.5, 1),
        ModulusOutOfPlane: Linear,
        StrengthOutOfPlane: Linear,
        Source: "Gibson & Ashby (1997) ch. 4, square honeycomb loaded along its walls: " +
                "E*/Es = rho/2, sigma*/sigma_s = rho/2; out of plane E3*/Es = rho.");

    /// <summary>Planar triangular lattice.</summary>
    public static readonly InfillPattern Triangles = new(
        Name: "triangles",
        Family: "2-D triangular lattice",
        ModulusInPlane: new ScalingLaw(1.0 / 3.0, 1),
        StrengthInPlane: new ScalingLaw(1.0 / 3.0, 1),
        ModulusOutOfPlane: Linear,
        StrengthOutOfPlane: Linear,
        Source: "Gibson & Ashby (1997); Fleck, Deshpande & Ashby (2010) Micro-architectured " +
                "materials, Proc. R. Soc. A 466:2495 - triangular lattice E*/Es = rho/3.");

    /// <summary>Planar regular honeycomb.</summary>
    public static readonly InfillPattern Honeycomb = new(
        Name: "honeycomb",
        Family: "2-D hexagonal honeycomb",
        ModulusInPlane: new ScalingLaw(2.3 * Math.Pow(Math.Sqrt(3) / 2.0, 3), 3),
        StrengthInPlane: new ScalingLaw(0.5, 2),
        ModulusOutOfPlane: Linear,
        StrengthOutOfPlane: Linear,
        Source: "Gibson & Ashby (1997) eqs. 4.7 / 4.13: E1*/Es = 2.3 (t/l)^3, " +
                "sigma_pl*/sigma_ys = 2/3 (t/l)^2 with rho = (2/sqrt3)(t/l).");

    /// <summary>Bending-dominated bulk open-cell foam.</summary>
    public static readonly InfillPattern Foam3D = new(
        Name: "gyroid",
        Family: "3-D bending-dominated (open-cell law)",
        ModulusInPlane: new ScalingLaw(1.0, 2),
        StrengthInPlane: new ScalingLaw(0.3, 1.5),
        ModulusOutOfPlane: new ScalingLaw(1.0, 2),
        StrengthOutOfPlane: new ScalingLaw(0.3, 1.5),
        Source: "Gibson & Ashby (1997) eqs. 5.6 / 5.25, open-cell foam: E*/Es = 1.0 rho^2, " +
                "sigma_pl*/sigma_ys = 0.3 rho^1.5; gyroid networks follow the same exponents " +
                "(Maskery et al. 2018, Polymer 152:62).");

    /// <summary>Stretch-dominated 3-D truss, isotropic.</summary>
    public static readonly InfillPattern Octet = new(
        Name: "octet",
        Family: "3-D stretch-dominated truss",
        ModulusInPlane: new ScalingLaw(1.0 / 9.0, 1),
        StrengthInPlane: new ScalingLaw(0.3, 1),
        ModulusOutOfPlane: new ScalingLaw(1.0 / 9.0, 1),
        StrengthOutOfPlane: new ScalingLaw(0.3, 1),
        Source: "Deshpande, Fleck & Ashby (2001) Effective properties of the octet-truss " +
                "lattice material, JMPS 49:1747: E*/Es = rho/9, sigma*/sigma_y = 0.3 rho.");

    /// <summary>Lightning is support scaffolding, not a structure.</summary>
    public static readonly InfillPattern Lightning = new(
        Name: "lightning",
        Family: "non-structural (top-skin support only)",
        ModulusInPlane: new ScalingLaw(0.0, 1),
        StrengthInPlane: new ScalingLaw(0.0, 1),
        ModulusOutOfPlane: new ScalingLaw(0.0, 1),
        StrengthOutOfPlane: new ScalingLaw(0.0, 1),
        Source: "Lightning infill is a support tree for top skins (PrusaSlicer / Cura); " +
                "it is not credited with stiffness or strength.");

    /// <summary>
    /// Look a pattern up by its slicer name (case-insensitive). Anything the analysis
    /// has no law for is assumed periodic-open-cell (volumetric), flagged as such.
    /// </summary>
    public static InfillPattern Pattern(string? name)
    {
        // Null reads as empty. Case, underscores, hyphens and spaces are dropped, so
        // "Aligned_Rectilinear" and "aligned rectilinear" both become "alignedrectilinear".
        var key = (name ?? "").Trim().ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
        // Lines, Triangles and Foam3D matches take the normalized slicer key as Name. Honeycomb,
        // Octet and Lightning keep their fixed names. Empty input returns plain Foam3D, named
        // "gyroid", with no unknown flag. Every other unmatched key is kept in the Name with an
        // unknown marker.
        return key switch
        {
            // planar square lattice
            "rectilinear" or "alignedrectilinear" or "line" or "grid" or "lines" or "cross"
                or "zigzag" or "monotonic" or "monotoniclines" or "monotonicline" or "octagramspiral"
                or "concentric" or "hilbertcurve" or "archimedeanchords"
                => Lines with { Name = key },

            // planar triangular lattice
            "stars" or "triangles" or "trihexagon" => Triangles with { Name = key },

            // planar hexagonal honeycomb
            "honeycomb" => Honeycomb,

            // stretch-dominated truss
            "octet" => Octet,

            // support scaffolding only
            "lightning" => Lightning,

            // periodic open-cell (bending-dominated) family
            "3dhoneycomb" or "cubicsubdiv" or "tetrahedral" or "cubic" or "gyroid"
                or "supportcubic" or "quartercubic" or "adaptivecubic" or "cross3d"
                => Foam3D with { Name = key },

            "" => Foam3D,
            _  => Foam3D with { Name = key + " (unknown: open-cell law assumed)" },
        };
    }

    /// <summary>
    /// Evaluate a pattern at a relative density against a material's solid report.
    /// The effective modulus is the lower of the in-plane and out-of-plane moduli.
    /// </summary>
    public static InfillProperties Evaluate(InfillPattern p, double density, MaterialClass m)
    {
        // Density is clamped to [0, 1], so 1.3 is evaluated and reported as 1, and a negative
        // value as 0.
        var rho = Math.Clamp(density, 0, 1);
        // In-plane laws multiply m.EL and m.SigmaL, and out-of-plane laws multiply m.EZ and
        // m.SigmaZ. For example, Lines at rho 0.2 with EL 2000 MPa gives 0.5 * 0.2 * 2000 = 200
        // MPa.
        var el = p.ModulusInPlane.Factor(rho) * m.EL;
        var ez = p.ModulusOutOfPlane.Factor(rho) * m.EZ;
        var sl = p.StrengthInPlane.Factor(rho) * m.SigmaL;
        var sz = p.StrengthOutOfPlane.Factor(rho) * m.SigmaZ;
        // The effective modulus is the weaker direction. Lines at rho 0.2 takes min(0.1 EL, 0.2
        // EZ), and Lightning always reports 0.
        return new InfillProperties(p.Name, p.Family, rho, el, ez, sl, sz, Math.Min(el, ez), p.Source);
    }

    /// <summary>
    /// Strength per unit of material, dSigma/drho, at relative density <c>rho</c>
    /// with an out-of-plane fraction <c>w</c> of the load.
    /// </summary>
    public static double StrengthPerMaterial(InfillPattern p, double rho, double w)
        => (1 - w) * p.StrengthInPlane.PerMaterial(rho) + w * p.StrengthOutOfPlane.PerMaterial(rho);

    /// <summary>dModulus/drho at relative density <c>rho</c> and out-of-plane fraction <c>w</c>.</summary>
    public static double ModulusPerMaterial(InfillPattern p, double rho, double w)
        => (1 - w) * p.ModulusInPlane.PerMaterial(rho) + w * p.ModulusOutOfPlane.PerMaterial(rho);
}
