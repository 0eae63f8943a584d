using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// A material class for the anisotropic failure analysis. Strengths are the filament's bulk tensile
/// strength, derated by the printed-part ratios below; modulus is the bulk elastic modulus, orthotropic
/// moduli judged by the strength ratios.
/// </summary>
/// <remarks>
/// Sources:
/// <list type="bullet">
/// <item>Ahn, Montero, Odell, Roundy, Wright (2002) "Anisotropic material properties of fused deposition
/// modeling ABS", Rapid Prototyping J. 8(4):248-257 — raster-aligned FDM ABS reaches about two thirds of
/// moulded strength; transverse rasters are much weaker (bead and transverse factors).</item>
/// <item>Rodriguez, Thomas, Renaud (2001) "Mechanical behavior of ABS fused deposition materials —
/// experimental investigation", Rapid Prototyping J. 7(3):148-158 (transverse / interlayer weakness of ABS).</item>
/// <item>Torrado, Roberson (2016) "Failure analysis and anisotropy evaluation of 3D-printed tensile test
/// specimens of different geometries and print raster patterns", J. Fail. Anal. Prev. 16:154-164 (ABS Z vs XY).</item>
/// <item>Chacon, Caminero, Garcia-Plaza, Nunez (2017) "Additive manufacturing of PLA structures using FDM:
/// effect of process parameters on mechanical properties", Materials &amp; Design 124:143-157 (PLA upright
/// vs flat / on-edge).</item>
/// <item>Song, Li, Song, Yee, Lee, Tagarielli (2017) "Measurements of the mechanical response of
/// unidirectional 3D-printed PLA", Materials &amp; Design 123:154-164 (PLA along / across bead).</item>
/// <item>Stratasys ABS-M30 data sheet, XZ vs ZX tensile strength — heated-chamber industrial reference,
/// the top of the ABS interlayer range.</item>
/// <item>Filled grades (CF/GF): fibres align along the bead and do not cross the interface, so the bead
/// factor rises and the interlayer ratio falls (manufacturer XY/Z data sheets, e.g. BASF Ultrafuse /
/// Polymaker CF grades).</item>
/// <item>Failure criterion: Tsai &amp; Wu (1971) "A general theory of strength for anisotropic materials",
/// J. Compos. Mater. 5:58-80, with F_ij = -1/2 sqrt(F_ii F_jj) (Tsai &amp; Hahn 1980, Introduction to
/// Composite Materials); shear strengths S_ij = min(X_i, X_j)/sqrt(2) — an assumption between the
/// von Mises value /sqrt3 and the tensile value; it keeps the weakest direction of a planar print on the
/// build axis (upright specimens weakest, as the orientation studies above find) and overstates an
/// isotropic solid at 45 deg by 15 %.</item>
/// <item>Bead cross-section: rectangle with semicircular ends, area (w - h(1 - pi/4)) h (the
/// ExtrusionPath.Volume model, as PrusaSlicer's flow math).</item>
/// </list>
/// </remarks>
public sealed record MaterialClass(
    string Name,
    double TensileStrengthMPa,   // representative bulk (XY) tensile strength, MPa
    double TensileModulusMPa,    // representative bulk tensile modulus, MPa
    double DensityGcm3,          // filament density, g/cm^3
    double BeadFactor,           // along-bead strength / bulk          (ABS 0.85; PLA 0.9)
    double TransverseFactor,     // across-bead / along-bead             (ABS 0.65; PLA 0.75)
    double InterlayerFactor,     // Z (perpendicular to the layer) / along-bead
    double InterlayerMin,        // range of the interlayer factor
    double InterlayerMax,
    double ModulusTransverseFactor,  // E_T / E_L (judged from the transverse ratio)
    double ModulusInterlayerFactor,  // E_Z / E_L (judged from the interlayer ratio)
    double TypicalMaxVolumetricSpeed) // mm^3/s — what real printers reach with this grade
{
    /// <summary>
    /// Along-bead strength is the bulk figure derated by the bead factor, and the other two
    /// directions are derived from it rather than from bulk. For PLA: 0.90 × 60 = 54 MPa along the
    /// bead, 0.75 × 54 = 40.5 MPa across it, and 0.65 × 54 = 35.1 MPa in Z.
    /// </summary>
    public double SigmaL => BeadFactor * TensileStrengthMPa;
    public double SigmaT => TransverseFactor * SigmaL;
    public double SigmaZ => InterlayerFactor * SigmaL;
    /// <summary>
    /// The along-bead modulus is always 95 % of bulk, whatever BeadFactor is. For PLA: EL = 3325,
    /// ET = 2992.5, EZ ≈ 2826 MPa.
    /// </summary>
    public double EL => 0.95 * TensileModulusMPa;
    public double ET => ModulusTransverseFactor * EL;
    public double EZ => ModulusInterlayerFactor * EL;
}

/// <summary>
/// Find only ever builds names that exist in Table.
/// </summary>
public static class Materials
{
    /// <summary>The fixed material table (printed-part short-term allowables).</summary>
    public static readonly IReadOnlyList<MaterialClass> Table = new[]
    {
        // name        σL   E     ρ     bead   transv interl  Imin  Imax  ET/EL EZ/EL  Vmax
        new MaterialClass("PLA",     60,  3500, 1.24, 0.90, 0.75, 0.65, 0.50, 0.85, 0.90, 0.85, 24),
        new MaterialClass("PETG",    50,  2000, 1.27, 0.90, 0.80, 0.75, 0.55, 0.90, 0.92, 0.90, 18),
        // ABS: bead 0.85 (raster-aligned FDM ABS ≈ two thirds of moulded; Ahn et al. 2002),
        // transverse 0.65 (Ahn; Rodriguez et al. 2001), interlayer 0.3-0.7 (Stratasys ABS-M30 XZ/ZX
        // data; Ahn et al. 2002; Torrado & Roberson 2016)
        new MaterialClass("ABS",     40,  2200, 1.04, 0.85, 0.65, 0.50, 0.30, 0.70, 0.88, 0.80, 24),
        // ASA ≈ ABS mechanics, a touch higher interlayer bonding
        new MaterialClass("ASA",     45,  2100, 1.07, 0.85, 0.65, 0.55, 0.35, 0.75, 0.88, 0.80, 22),
        // HIPS — about half the ABS strength
        new MaterialClass("HIPS",    26,  1900, 1.04, 0.85, 0.65, 0.50, 0.30, 0.70, 0.88, 0.80, 20),
        // PA (Nylon/PAHT): semi-crystalline, better interlayer bonding than ABS
        new MaterialClass("PA",      60,  1800, 1.12, 0.85, 0.70, 0.60, 0.40, 0.80, 0.88, 0.80, 15),
        // PC — tough, brittle-ish interlayer, needs an enclosure
        new MaterialClass("PC",      62,  2300, 1.20, 0.85, 0.65, 0.55, 0.35, 0.75, 0.88, 0.80, 15),
        // TPU 95A — nearly isotropic, low modulus
        new MaterialClass("TPU",     35,    26, 1.21, 0.90, 0.85, 0.85, 0.70, 0.95, 0.95, 0.95,  4),
        // PLA-CF — carbon fibre aligned along the bead (it does not cross the interface), so the bead
        // factor rises and the interlayer ratio falls (Ultrafuse PLA CF / Polymaker PolyLite PLA-CF data)
        new MaterialClass("PLA-CF",  60,  5000, 1.29, 0.90, 0.60, 0.45, 0.25, 0.60, 0.70, 0.60, 15),
        // PETG-CF — same fibre-direction logic
        new MaterialClass("PETG-CF", 52,  3800, 1.30, 0.90, 0.60, 0.45, 0.25, 0.60, 0.70, 0.60, 15),
        // PA-CF — strongest printed material here; strong along the bead, weak transversely
        new MaterialClass("PA-CF",   85,  6000, 1.15, 0.90, 0.55, 0.40, 0.25, 0.60, 0.65, 0.55, 12),
        // PP — semi-crystalline, good interlayer bonding, tough-brittle
        new MaterialClass("PP",      28,  1200, 0.90, 0.85, 0.75, 0.60, 0.40, 0.80, 0.90, 0.85, 12),
        // PEEK — high-temperature grade, medium interlayer, needs a hot enclosure
        new MaterialClass("PEEK",    95,  3800, 1.30, 0.80, 0.60, 0.45, 0.20, 0.75, 0.88, 0.80, 10),
        // PEI (Ultem) — as PEEK, lower toughness
        new MaterialClass("PEI",     80,  3000, 1.27, 0.80, 0.60, 0.45, 0.20, 0.75, 0.88, 0.80, 10),
        // PVA — water-soluble support material, low strength
        new MaterialClass("PVA",     40,  2000, 1.23, 0.85, 0.70, 0.60, 0.40, 0.80, 0.90, 0.85,  8),
    };

    /// <summary>
    /// These are the same entries as the MaterialClass remarks, written as plain strings with ASCII
    /// dashes and unescaped ampersands; edit both lists together.
    /// </summary>
    public static readonly IReadOnlyList<string> Sources = new[]
    {
        "Ahn, Montero, Odell, Roundy, Wright (2002) Anisotropic material properties of fused deposition modeling ABS, Rapid Prototyping J. 8(4):248-257 - raster-aligned FDM ABS reaches about two thirds of moulded strength; transverse rasters are much weaker (bead and transverse factors).",
        "Rodriguez, Thomas, Renaud (2001) Mechanical behavior of ABS fused deposition materials - experimental investigation, Rapid Prototyping J. 7(3):148-158 (transverse / interlayer weakness of ABS).",
        "Torrado, Roberson (2016) Failure analysis and anisotropy evaluation of 3D-printed tensile test specimens of different geometries and print raster patterns, J. Fail. Anal. Prev. 16:154-164 (ABS Z vs XY).",
        "Chacon, Caminero, Garcia-Plaza, Nunez (2017) Additive manufacturing of PLA structures using FDM: effect of process parameters on mechanical properties, Materials & Design 124:143-157 (PLA upright vs flat / on-edge).",
        "Song, Li, Song, Yee, Lee, Tagarielli (2017) Measurements of the mechanical response of unidirectional 3D-printed PLA, Materials & Design 123:154-164 (PLA along / across bead).",
        "Stratasys ABS-M30 data sheet, XZ vs ZX tensile strength - heated-chamber industrial reference, the top of the ABS interlayer range.",
        "Filled grades (CF/GF): fibres align along the bead and do not cross the interface, so the bead factor rises and the interlayer ratio falls (manufacturer XY/Z data sheets, e.g. BASF Ultrafuse / Polymaker CF grades).",
        "Failure criterion: Tsai & Wu (1971) A general theory of strength for anisotropic materials, J. Compos. Mater. 5:58-80, with F_ij = -1/2 sqrt(F_ii F_jj) (Tsai & Hahn 1980, Introduction to Composite Materials); shear strengths S_ij = min(X_i, X_j)/sqrt(2) - an assumption between the von Mises value /sqrt3 and the tensile value; it keeps the weakest direction of a planar print on the build axis (upright specimens weakest, as the orientation studies above find) and overstates an isotropic solid at 45 deg by 15 %.",
        "Bead cross-section: rectangle with semicircular ends, area (w - h(1 - pi/4)) h (the ExtrusionPath.Volume model, as PrusaSlicer's flow math).",
    };

    /// <summary>
    /// The class for a filament type string (PrusaSlicer's filament_type value, e.g. "PLA", "PETG",
    /// "ABS", "PA-CF"); unknown types fall back to PLA. A "-CF"/"-GF" (or "CF"/"GF"/"CARBON"/"GLASS")
    /// suffix or marker on a PLA/PETG/PA base selects the corresponding fibre-filled class.
    /// </summary>
    public static MaterialClass Find(string? type)
    {
        // Null maps to PLA. Underscores and spaces become hyphens, so "pla_cf" and "PLA CF" both
        // become "PLA-CF" before matching.
        var t = (type ?? "PLA").Trim().ToUpperInvariant().Replace('_', '-').Replace(' ', '-');
        // This is a substring test anywhere in the name, so "CF-PETG" and "PETG-CF" both count as
        // filled.
        var filled = t.Contains("CF") || t.Contains("GF") || t.Contains("CARBON") || t.Contains("GLASS");
        // Branch order matters. PCTG is caught by the PETG branch before the "PC" prefix test is
        // reached, and PAHT and PA-CF fall to the "PA" branch. Any name that matches no prefix
        // becomes PLA.
        var baseName = t.StartsWith("PETG") || t.StartsWith("PET") || t.StartsWith("PCTG") || t.StartsWith("COPE") ? "PETG"
            : t.StartsWith("ASA") ? "ASA"
            : t.StartsWith("ABS") ? "ABS"
            : t.StartsWith("HIPS") ? "HIPS"
            : t.StartsWith("PA") || t.StartsWith("NYLON") || t.StartsWith("PAHT") ? "PA"
            : t.StartsWith("PC") ? "PC"
            : t.StartsWith("PP") ? "PP"
            : t.StartsWith("PEEK") || t.StartsWith("PEKK") ? "PEEK"
            : t.StartsWith("PEI") || t.StartsWith("ULTEM") ? "PEI"
            : t.StartsWith("PVA") || t.StartsWith("BVOH") ? "PVA"
            : t.StartsWith("TPU") || t.StartsWith("TPE") || t.StartsWith("FLEX") ? "TPU"
            : "PLA";
        // Only PLA, PETG and PA have filled classes, and glass-filled names select those same CF
        // classes. A filled ABS, PC or other base keeps its unfilled class. Every name built here
        // is in Table, so First always finds it.
        var name = filled && (baseName == "PLA" || baseName == "PETG" || baseName == "PA") ? baseName + "-CF" : baseName;
        return Table.First(m => m.Name == name);
    }

    /// <summary>
    /// The material class for a print: its type with the print's measured strength figures overriding
    /// the table (filament_tensile_strength, filament_density, strength_bead_factor, and when they are
    /// present the modulus and the transverse / interlayer factors).
    /// </summary>
    public static MaterialClass FromSettings(ConfigSet s)
    {
        // Every numeric override reads 0 when absent, and Positive then keeps the table value. A
        // zero, negative, NaN or infinite setting therefore never replaces it.
        var baseClass = Find(Cfg.Str(s, "filament_type", "PLA"));
        var tensile = Cfg.Float(s, "filament_tensile_strength", 0);
        var bead = Cfg.Float(s, "strength_bead_factor", 0);
        // A measured tensile strength given without a bead factor sets BeadFactor to 1, so the
        // measured figure is used as SigmaL directly: 48 MPa gives SigmaL = 48 instead of PLA's
        // 54. InterlayerMin, InterlayerMax and both modulus ratios always stay the table's values,
        // and an overridden InterlayerFactor is not held inside that range.
        return baseClass with
        {
            TensileStrengthMPa = Positive(tensile, baseClass.TensileStrengthMPa),
            TensileModulusMPa = Positive(Cfg.Float(s, "filament_tensile_modulus", 0), baseClass.TensileModulusMPa),
            DensityGcm3 = Positive(Cfg.Float(s, "filament_density", 0), baseClass.DensityGcm3),
            BeadFactor = Positive(bead, tensile > 0 ? 1.0 : baseClass.BeadFactor),
            TransverseFactor = Positive(Cfg.Float(s, "strength_transverse_factor", 0), baseClass.TransverseFactor),
            InterlayerFactor = Positive(Cfg.Float(s, "strength_interlayer_factor", 0), baseClass.InterlayerFactor),
        };
    }

    /// <summary>
    /// NaN fails the &gt; 0 test and infinities fail IsFinite, so both fall back to dflt.
    /// </summary>
    private static double Positive(double v, double dflt) => v > 0 && double.IsFinite(v) ? v : dflt;
}
