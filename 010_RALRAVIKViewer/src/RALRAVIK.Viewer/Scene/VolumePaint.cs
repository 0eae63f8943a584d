using RALRAVIK.Contracts;
using RALRAVIK.Core;
using Color4 = SharpDX.Color4;

namespace RALRAVIK.Viewer.Scene;

/// <summary>The paint model of one volume: per channel ("support", "seam", "mmu") one state byte per triangle, stored
/// into <see cref="ModelVolume.Paint"/> by <see cref="Commit"/>, plus fine paint (the side table): per triangle a
/// <see cref="PaintCodec"/> tree whose splits cut the triangle into four at its edge midpoints.</summary>
internal sealed class VolumePaint(ModelObject o, int volumeIndex)
{
    /// <summary>One channel's per-triangle values and fine-paint trees.</summary>
    internal sealed class PaintChannelData
    {
        public byte[] Flat = [];
        public string?[] Trees = [];
    }

    /// <summary>A fine-paint tree node: a leaf state, or four children.</summary>
    sealed class Node
    {
        public byte S;
        public Node[]? K;
    }

    public ModelObject Obj { get; } = o;
    public int VolumeIndex { get; } = volumeIndex;
    public ModelVolume Vol { get; } = o.Volumes[volumeIndex];
    public Dictionary<string, PaintChannelData> Channels { get; } = new();

    Vec3[]? world;
    (Transform3 O, Transform3 V, TriangleMesh M)? worldOf;
    List<int>[]? adjacent;

    /// <summary>The channel's working copy, first read from <see cref="ModelVolume.Paint"/>.</summary>
    public PaintChannelData Channel(string key)
    {
        if (Channels.TryGetValue(key, out var ch)) return ch;
        int n = Vol.Mesh.Triangles.Count;
        ch = new PaintChannelData { Flat = new byte[n], Trees = new string?[n] };
        if (Vol.Paint.TryGetValue(key, out var stored)) Array.Copy(stored, ch.Flat, Math.Min(n, stored.Length));
        return Channels[key] = ch;
    }

    public (byte[] Flat, Dictionary<int, string> Trees) Capture(string key)
        => (Channel(key).Flat.ToArray(), new Dictionary<int, string>(SideTable(key)));

    public void Restore(string key, byte[] flat, IReadOnlyDictionary<int, string> trees)
    {
        var ch = Channel(key);
        ch.Flat = new byte[ch.Flat.Length];
        Array.Copy(flat, ch.Flat, Math.Min(flat.Length, ch.Flat.Length));
        ch.Trees = new string?[ch.Flat.Length];
        foreach (var (t, s) in trees) if (t < ch.Trees.Length) ch.Trees[t] = s;
    }

    /// <summary>Writes the channel's per-triangle states into <see cref="ModelVolume.Paint"/> (an unpainted channel is removed).</summary>
    public void Commit(string key)
    {
        var ch = Channel(key);
        if (ch.Flat.Any(b => b != 0)) Vol.Paint[key] = ch.Flat.ToArray();
        else Vol.Paint.Remove(key);
    }

    /// <summary>One brush stamp at world point <paramref name="at"/>: a ball of <paramref name="radius"/> (Sphere) or a cylinder
    /// along the view direction <paramref name="dir"/> over the faces turned to the viewer (Circle). Triangles the stamp only
    /// partly covers are split up to <paramref name="depth"/> levels; a leaf at the limit takes the value when its centre is
    /// covered. Returns the number of triangles changed.</summary>
    public int Brush(string key, byte value, Vec3 at, double radius, BrushShape shape, Vec3 dir, int depth = 6)
    {
        var ch = Channel(key);
        var w = World();
        var tris = Vol.Mesh.Triangles;
        bool mirrors = (Obj.Transform * Vol.Transform).Mirrors;
        var d = dir.Normalized();
        double r2 = radius * radius;
        Vec3 Off(Vec3 p) { var q = p - at; return shape == BrushShape.Circle ? q - d * q.Dot(d) : q; }
        bool In(Vec3 p) { var q = Off(p); return q.Dot(q) <= r2; }
        bool Near(Vec3 a, Vec3 b, Vec3 c)
        {
            var m = (a + b + c) / 3;
            double reach = Math.Max(Vec3.Distance(m, a), Math.Max(Vec3.Distance(m, b), Vec3.Distance(m, c)));
            return Off(m).Length <= radius + reach;
        }
        Node Paint(Node n, Vec3 a, Vec3 b, Vec3 c, int level)
        {
            if (n.K == null && n.S == value) return n;
            if (In(a) && In(b) && In(c)) return new Node { S = value };
            if (!Near(a, b, c)) return n;
            if (n.K == null && level >= depth) return In((a + b + c) / 3) ? new Node { S = value } : n;
            var k = n.K ?? [new() { S = n.S }, new() { S = n.S }, new() { S = n.S }, new() { S = n.S }];
            Vec3 ab = (a + b) / 2, bc = (b + c) / 2, ca = (c + a) / 2;
            k = [Paint(k[0], a, ab, ca, level + 1), Paint(k[1], ab, b, bc, level + 1), Paint(k[2], ca, bc, c, level + 1), Paint(k[3], ab, bc, ca, level + 1)];
            return k.All(x => x.K == null && x.S == k[0].S) ? new Node { S = k[0].S } : new Node { K = k };
        }
        int changed = 0;
        for (int t = 0; t < tris.Count; t++)
        {
            var (ia, ib, ic) = tris[t];
            Vec3 a = w[ia], b = w[ib], c = w[ic];
            if (!Near(a, b, c)) continue;
            if (shape == BrushShape.Circle && (b - a).Cross(c - a).Dot(d) * (mirrors ? -1 : 1) >= 0) continue;
            var old = Parse(ch.Trees[t], ch.Flat[t]);
            var root = Paint(old, a, b, c, 0);
            if (ReferenceEquals(root, old)) continue;
            string? tree = root.K == null ? null : Encode(root);
            byte flat = tree == null ? root.S : PaintCodec.Decode(tree);
            if (tree == ch.Trees[t] && flat == ch.Flat[t]) continue;
            ch.Trees[t] = tree; ch.Flat[t] = flat; changed++;
        }
        return changed;
    }

    /// <summary>Sets whole triangles from <paramref name="tri"/>: the triangle alone (Triangle), the faces reached across edges
    /// bending by at most <paramref name="angle"/> degrees (SmartFill), or the connected faces holding the seed's value (BucketFill).
    /// Returns the number of triangles changed.</summary>
    public int Fill(string key, byte value, int tri, PaintTool tool, double angle)
    {
        var ch = Channel(key);
        var mesh = Vol.Mesh;
        if (tri < 0 || tri >= mesh.Triangles.Count) return 0;
        double cos = Math.Cos(angle * Math.PI / 180);
        byte seed = ch.Flat[tri];
        var region = new List<int> { tri };
        if (tool is PaintTool.SmartFill or PaintTool.BucketFill)
        {
            var adj = Adjacent();
            var seen = new HashSet<int> { tri };
            for (int i = 0; i < region.Count; i++)
                foreach (int u in adj[region[i]])
                    if (!seen.Contains(u) && (tool == PaintTool.SmartFill
                            ? mesh.Normal(u).Dot(mesh.Normal(region[i])) >= cos
                            : ch.Flat[u] == seed && ch.Trees[u] == null))
                    { seen.Add(u); region.Add(u); }
        }
        int changed = 0;
        foreach (int t in region)
        {
            if (ch.Flat[t] == value && ch.Trees[t] == null) continue;
            ch.Flat[t] = value; ch.Trees[t] = null; changed++;
        }
        return changed;
    }

    /// <summary>Every triangle of the volume in volume coordinates, fine paint split into its leaves, three vertices per
    /// triangle coloured by <paramref name="colour"/> and shaded by its world normal; Owners holds each one's mesh triangle.</summary>
    public (List<Vec3> Positions, List<Color4> Colours, List<int> Owners) BuildOverlay(string key, Func<byte, Color4> colour)
    {
        var ch = Channel(key);
        var mesh = Vol.Mesh;
        var w = World();
        bool mirrors = (Obj.Transform * Vol.Transform).Mirrors;
        var light = new Vec3(-0.35, -0.55, 0.76).Normalized();
        var pos = new List<Vec3>(); var col = new List<Color4>(); var owners = new List<int>();
        for (int t = 0; t < mesh.Triangles.Count; t++)
        {
            var (ia, ib, ic) = mesh.Triangles[t];
            var n = (w[ib] - w[ia]).Cross(w[ic] - w[ia]).Normalized() * (mirrors ? -1 : 1);
            float shade = (float)(.68 + .32 * (.5 + .5 * n.Dot(light)));
            void Emit(Node node, Vec3 a, Vec3 b, Vec3 c)
            {
                if (node.K is { } k)
                {
                    Vec3 ab = (a + b) / 2, bc = (b + c) / 2, ca = (c + a) / 2;
                    Emit(k[0], a, ab, ca); Emit(k[1], ab, b, bc); Emit(k[2], ca, bc, c); Emit(k[3], ab, bc, ca);
                    return;
                }
                var c4 = colour(node.S);
                c4 = new Color4(c4.Red * shade, c4.Green * shade, c4.Blue * shade, c4.Alpha);
                pos.Add(a); pos.Add(b); pos.Add(c);
                col.Add(c4); col.Add(c4); col.Add(c4);
                owners.Add(t);
            }
            Emit(Parse(ch.Trees[t], ch.Flat[t]), mesh.Vertices[ia], mesh.Vertices[ib], mesh.Vertices[ic]);
        }
        return (pos, col, owners);
    }

    /// <summary>The channel's fine paint: triangle index -> <see cref="PaintCodec"/> tree.</summary>
    public IReadOnlyDictionary<int, string> SideTable(string key)
    {
        var trees = Channel(key).Trees;
        var r = new Dictionary<int, string>();
        for (int t = 0; t < trees.Length; t++) if (trees[t] is { } s) r[t] = s;
        return r;
    }

    /// <summary>Loads fine paint; each listed triangle's state becomes the tree's dominant state.</summary>
    public void LoadSideTable(string key, IReadOnlyDictionary<int, string> table)
    {
        var ch = Channel(key);
        foreach (var (t, s) in table)
            if (t >= 0 && t < ch.Trees.Length && !string.IsNullOrEmpty(s)) { ch.Trees[t] = s; ch.Flat[t] = PaintCodec.Decode(s); }
    }

    /// <summary>World positions of the mesh vertices, kept while the transforms and the mesh stay the same.</summary>
    Vec3[] World()
    {
        if (worldOf is not { } k || !ReferenceEquals(k.O, Obj.Transform) || !ReferenceEquals(k.V, Vol.Transform) || !ReferenceEquals(k.M, Vol.Mesh))
        {
            var xf = Obj.Transform * Vol.Transform;
            world = Vol.Mesh.Vertices.Select(xf.Apply).ToArray();
            worldOf = (Obj.Transform, Vol.Transform, Vol.Mesh);
        }
        return world!;
    }

    /// <summary>Per triangle, the triangles sharing one of its edges.</summary>
    List<int>[] Adjacent()
    {
        if (adjacent != null) return adjacent;
        var tris = Vol.Mesh.Triangles;
        var edges = new Dictionary<(int, int), List<int>>();
        for (int t = 0; t < tris.Count; t++)
        {
            var (a, b, c) = tris[t];
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                var e = p < q ? (p, q) : (q, p);
                if (!edges.TryGetValue(e, out var l)) edges[e] = l = new List<int>();
                l.Add(t);
            }
        }
        adjacent = new List<int>[tris.Count];
        for (int t = 0; t < tris.Count; t++) adjacent[t] = new List<int>();
        foreach (var l in edges.Values)
            foreach (int t in l) adjacent[t].AddRange(l.Where(u => u != t));
        return adjacent;
    }

    // ---------------------------------------------------------------- PaintCodec trees
    // Nibbles are read from the string's last character. A node's nibble holds its code in the low two bits: 0 is a leaf
    // with the state in the high two bits (both set: state = next nibble + 3), 3 is a split into four. A split into two or
    // three (code 1, 2) is read as a leaf of its largest state, as PaintCodec.Decode weighs it.

    static Node Parse(string? tree, byte flat)
    {
        if (string.IsNullOrEmpty(tree)) return new Node { S = flat };
        var nib = tree.Reverse().Select(ch => "0123456789ABCDEF".IndexOf(char.ToUpperInvariant(ch))).ToArray();
        if (nib.Contains(-1)) return new Node { S = flat };
        int pos = 0;
        int Next() => pos < nib.Length ? nib[pos++] : 0;
        Node Read(int level)
        {
            int h = Next(), code = h & 3;
            if (code == 0) return new Node { S = (byte)((h & 12) == 12 ? Next() + 3 : h >> 2) };
            var k = Enumerable.Range(0, code + 1).Select(_ => Read(level + 1)).ToArray();
            if (code == 3 && level < 32) return new Node { K = k };
            var area = new double[256];
            void Add(Node n, double a) { if (n.K == null) area[n.S] += a; else foreach (var c in n.K) Add(c, a / 4); }
            foreach (var c in k) Add(c, 1.0 / k.Length);
            return new Node { S = (byte)Array.IndexOf(area, area.Max()) };
        }
        return Read(0);
    }

    static string Encode(Node root)
    {
        var nib = new List<int>();
        void Write(Node n)
        {
            if (n.K != null) { nib.Add(3); foreach (var c in n.K) Write(c); }
            else if (n.S < 3) nib.Add(n.S << 2);
            else { nib.Add(12); nib.Add(Math.Min(15, n.S - 3)); }
        }
        Write(root);
        return string.Concat(Enumerable.Reverse(nib).Select(x => x.ToString("X")));
    }
}
