using System.Collections.Concurrent;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Config;

/// <summary>Records which effective settings an engine computation READ. Reads go through ConfigSet.Raw, which
/// consults ConfigSet.DefaultLookup; this class installs a wrapper there.
///
/// IT WRAPS WHATEVER LOOKUP IS THERE RATHER THAN REPLACING IT, so a lookup installed earlier keeps answering.
/// Reads are recorded through an AsyncLocal scope, so concurrent computations are tracked independently.</summary>
public static class SettingsTracker
{
    private static readonly AsyncLocal<Scope?> Current = new();
    private static readonly Func<string, string?> Wrapper = Lookup;
    private static readonly object InstallGate = new();
    private static Func<string, string?>? _inner;

    /// <summary>Installs the wrapper lazily, on demand; calling it again is harmless.</summary>
    public static void EnsureInstalled() { lock (InstallGate) { var current = ConfigSet.DefaultLookup; if (!ReferenceEquals(current, Wrapper)) { _inner = current; ConfigSet.DefaultLookup = Wrapper; } } }

    private static string? Lookup(string key)
    {
        var scope = Current.Value;
        // Work that inherits the AsyncLocal shares one HashSet, hence the lock.
        if (scope is not null) lock (scope.Gate) scope.Read.Add(key);
        // A value from the scope's flattened snapshot wins; anything else falls through to the wrapped lookup.
        if (scope is not null && scope.Source.TryGetValue(key, out var overlaid)) return overlaid;
        // An exception in the wrapped lookup is turned into null, so a tracked read never throws
        // from here.
        try { return _inner?.Invoke(key); } catch { return null; }
    }

    /// <summary>Runs <paramref name="body"/> with lookups answered from a flattened snapshot of
    /// <paramref name="effective"/>, while recording which keys the body reads.</summary>
    /// <param name="explicitKeys">Keys whose values in <paramref name="effective"/> are copied into the config handed
    /// to the body.</param>
    public static (T Result, IReadOnlySet<string> Read) Track<T>(ConfigSet effective, Func<ConfigSet, T> body, IEnumerable<string>? explicitKeys = null)
    {
        EnsureInstalled();
        // The snapshot is copied once, before the body runs; later changes to effective are not
        // seen through this scope.
        var scope = new Scope { Source = ConfigSet.Flatten(effective).ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal) };
        // The previous scope is restored in finally, so a nested Track hands back to its caller's
        // scope even when the body throws.
        var prev = Current.Value;
        Current.Value = scope;
        try
        {
            // The body gets a parentless config carrying only the explicit keys; every other read falls back to the
            // lookup and is recorded.
            var overlay = new ConfigSet(effective.Name + "+tracked", null);
            if (explicitKeys is not null)
                foreach (var k in explicitKeys) if (effective.Has(k)) if (effective.Raw(k) is string frozen) overlay.Values[k] = frozen;
            // The returned set is the scope's own set, not a copy.
            return (body(overlay), scope.Read);
        }
        finally { Current.Value = prev; }
    }

    /// <summary>The value the EFFECTIVE config resolves for <paramref name="key"/>.</summary>
    public static string? Resolve(ConfigSet effective, string key) { EnsureInstalled(); return effective.Raw(key); }

    /// <summary>A canonical, order-stable fingerprint of the values the effective config resolves for
    /// <paramref name="keys"/>. Sorted so two lists with equal content hash equally.</summary>
    public static string Fingerprint(ConfigSet effective, IEnumerable<string> keys)
    {
        var sb = new System.Text.StringBuilder();
        // Ordinal sorting makes input order irrelevant, but duplicate keys are written twice and
        // change the hash. A null resolution is written as a NUL character, so an unset key hashes
        // differently from an empty value.
        foreach (var k in keys.OrderBy(k => k, StringComparer.Ordinal)) sb.Append(k).Append('=').Append(Resolve(effective, k) ?? "\0").Append('\n');
        return Hashing.Sha(sb.ToString());
    }

    private sealed class Scope { public required IReadOnlyDictionary<string, string> Source { get; init; } public readonly HashSet<string> Read = new(StringComparer.Ordinal); public readonly object Gate = new(); }
}
