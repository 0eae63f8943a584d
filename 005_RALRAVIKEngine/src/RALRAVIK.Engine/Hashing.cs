/*
 * Builds short content fingerprints, each the first 24 hex digits of a SHA-256 over UTF-8 text.
 * Object nests the transform, volume, mesh and settings hashes into one string and hashes that
 * string again.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine;

/// <summary>Canonical content hashes of scene parts.</summary>
public static partial class Hashing
{
    public static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..24];

    /// <summary>
    /// Null parts become "-", so a missing part still keeps its position in the joined string.
    /// </summary>
    public static string Combine(params string[] parts) => Sha(string.Join("|", parts.Select(p => p ?? "-")));

    public static string Transform(Transform3 t)
        => Sha(string.Join(",", t.M.Select(x => x.ToString("R", CultureInfo.InvariantCulture))));

    /// <summary>
    /// Sorting keys ordinally makes the hash independent of entry order, just as "R" formatting of
    /// the matrix above keeps doubles independent of culture.
    /// </summary>
    public static string Settings(ConfigSet? c) => c is null ? "-"
        : Sha(string.Join("\n", ConfigSet.Flatten(c).OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value)));

    public static string Object(ModelObject o)
    {
        var sb = new StringBuilder();
        sb.Append(Transform(o.Transform)).Append(';');
        foreach (var v in o.Volumes) sb.Append(v.Kind).Append(':').Append(Mesh(v.Mesh)).Append(':').Append(Transform(v.Transform)).Append(':').Append(Settings(v.Overrides)).Append(';');
        foreach (var (fromZ, toZ, settings) in o.LayerRangeOverrides) sb.Append(fromZ).Append('-').Append(toZ).Append(':').Append(Settings(settings)).Append(';');
        return Sha(sb.ToString());
    }
}
