using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Infill;

/// <summary>What a fill pattern is laid out for: the layer, its line spacing, width, density and direction.</summary>
internal sealed class PatternContext
{
    public ILayerSurface Surface { get; init; } = NullSurface.Instance;
    public int Layer { get; init; }
    public double Z { get; init; }
    public double Spacing { get; set; }
    public double Width { get; init; }
    public double Density { get; set; } = 1;
    public double AngleDeg { get; set; }
    public bool NoAlternate { get; set; }
    public Vec2 Center { get; set; }
    public bool Planar { get; set; } = true;
    public double Resolution { get; init; } = 0.0125;
    /// <summary>Density level of the cubic family (each level doubles the line distance).</summary>
    public int Level { get; set; }

    public PatternContext Clone() => (PatternContext)MemberwiseClone();
}

/// <summary>A pattern's output: open lines and closed loops, with how the lines may be connected and ordered.</summary>
internal sealed class PatternResult
{
    public List<List<Vec2>> Lines { get; set; } = new();
    public List<List<Vec2>> Loops { get; set; } = new();
    public bool Connect { get; set; } = true;
    public bool ConnectAll { get; set; }
    public bool Monotonic { get; set; }
    public bool Unidirectional { get; set; }
    public double LineDistance { get; set; }
    /// <summary>Direction of the lines, radians.</summary>
    public double LineAngle { get; set; }
    /// <summary>Offset of the line family across its direction.</summary>
    public double Phase { get; set; }
    public double FlowScale { get; set; } = 1;
}
