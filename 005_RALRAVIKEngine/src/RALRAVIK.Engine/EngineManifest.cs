namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// Marks a declared-but-unimplemented engine module.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
public sealed class FallbackAttribute : System.Attribute
{
    /// <summary>
    /// Only one per class, since AllowMultiple stays false; the name is stored as passed.
    /// </summary>
    public FallbackAttribute(string module) => Module = module;

    public string Module { get; }
}
