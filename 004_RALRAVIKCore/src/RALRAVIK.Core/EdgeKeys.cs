namespace RALRAVIK.Core;

using System.Runtime.CompilerServices;

/// <summary>Deterministic, non-randomized hash equality for packed edge keys, so topology is stable across
/// rebuilds of the same input.</summary>
internal sealed class EdgeKeyComparer : IEqualityComparer<long>
{
    /// <summary>
    /// Stateless, so one shared instance serves all lookups.
    /// </summary>
    public static readonly EdgeKeyComparer Instance = new();
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(long x, long y) => x == y;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetHashCode(long k)
    {
        ulong v = (ulong)k * 0x9E3779B97F4A7C15UL; // fibonacci hashing — the multiply diffuses the
        return (int)(v >> 32) ^ (int)v;            // key, the xor folds the high bits into the low
    }
}
