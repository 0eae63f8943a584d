using RALRAVIK.Contracts;

namespace RALRAVIK.Motion;

/// <summary>The G-code thumbnail block: each PNG of the model as base64 in comment lines of 78 characters.</summary>
public static class Thumbnails
{
    public static IEnumerable<string> Lines(SlicedModel model, ConfigSet settings)
    {
        foreach (var (w, h, png) in model.Thumbnails)
        {
            var text = Convert.ToBase64String(png);
            yield return ";";
            yield return $"; thumbnail begin {w}x{h} {text.Length}";
            for (int i = 0; i < text.Length; i += 78)
                yield return "; " + text.Substring(i, Math.Min(78, text.Length - i));
            yield return "; thumbnail end";
            yield return ";";
        }
    }
}
