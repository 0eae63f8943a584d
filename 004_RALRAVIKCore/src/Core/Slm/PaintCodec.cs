namespace RALRAVIK.Core;

/// <summary>
/// Decodes the per-facet paint-state hex string into painted area fractions per state.
///
/// Format: the string is read from its last character, each nibble LSB first. <c>code = nibble &amp; 3</c>
/// selects the node: <c>0</c> is a leaf whose state is the high two bits (when both are set, the
/// state is the next nibble + 3); <c>1</c>, <c>2</c> and <c>3</c> split the area into
/// <c>code + 1</c> equal children.
/// </summary>
public static class PaintCodec
{
    /// <summary>Painted area fractions per state (index = state; state 0 = unpainted area).</summary>
    public static double[] DecodeAreas(string hex)
    {
        // Slot 0 is unpainted, and extended states above 16 are clamped into slot 16.
        var acc = new double[17];
        // Empty input, or any non-hex character, means the facet is wholly unpainted.
        if (string.IsNullOrEmpty(hex)) { acc[0] = 1; return acc; }
        var bits = new List<bool>(hex.Length * 4);
        // The last character supplies the first nibble, and its bits are stored LSB first.
        for (int i = hex.Length - 1; i >= 0; i--)
        {
            int v = Hex(hex[i]);
            if (v < 0) { acc[0] = 1; return acc; }
            for (int b = 0; b < 4; b++) bits.Add((v & (1 << b)) != 0);
        }
        int pos = 0;
        int Nibble()
        {
            int v = 0;
            // Reading past the end yields zero bits rather than failing.
            for (int i = 0; i < 4; i++) { if (pos < bits.Count && bits[pos]) v |= 1 << i; pos++; }
            return v;
        }
        void Node(double area, int depth)
        {
            // Truncated data and nesting deeper than 32 count as unpainted, which also bounds the
            // recursion.
            if (pos >= bits.Count || depth > 32) { acc[0] += area; return; }
            int h = Nibble();
            int code = h & 3;
            if (code == 0)
            {
                // For example, nibble 0xC (leaf, both high bits set) followed by nibble 2 gives
                // state 5.
                int full = (h & 12) == 12 ? Nibble() + 3 : h >> 2;
                acc[Math.Min(16, full)] += area;
                return;
            }
            int children = code + 1;
            for (int i = 0; i < children; i++) Node(area / children, depth + 1);
        }
        Node(1, 0);
        return acc;
    }

    /// <summary>Dominant painted state (largest area; earliest wins ties; 0 = unpainted).</summary>
    public static byte Decode(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return 0;
        var a = DecodeAreas(hex);
        int best = 0;
        for (int s = 1; s < a.Length; s++)
            if (a[s] > a[best] + 1e-12 || (a[s] >= a[best] - 1e-12 && a[s] > 0 && best == 0)) best = s;
        return (byte)best;
    }

    public static string Encode(byte state)
    {
        if (state == 0) return "";
        // States 1 and 2 fit in a leaf's high bits: 1 becomes "4" and 2 becomes "8".
        if (state < 3) return ((state << 2) & 0xF).ToString("X");
        // "C" is written last so it is decoded first as an extended leaf; state 5 becomes "2C",
        // and states above 18 clamp to "FC".
        int high = Math.Min(15, state - 3);
        return high.ToString("X") + "C";
    }

    private static int Hex(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'A' and <= 'F' => c - 'A' + 10,
        >= 'a' and <= 'f' => c - 'a' + 10,
        _ => -1,
    };
}
