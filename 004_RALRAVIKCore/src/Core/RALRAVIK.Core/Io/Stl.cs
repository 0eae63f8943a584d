/*
 * Reads STL meshes from a stream and writes them back out. Import copies input that cannot seek
 * into memory, sniffs at most the first kilobyte to choose binary or ASCII, then parses triangles
 * while merging repeated positions into a shared vertex list through a dictionary. Warnings and
 * the format label collect in an ImportResult before Finish and SingleObject wrap the mesh. Export
 * merges all objects into one world-space mesh and writes binary records or ASCII facets,
 * recomputing each facet normal from the vertex order.
 */
using System.Globalization;
using System.Text;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// ASCII and binary STL. STL has no units, so everything stays in millimetres.
/// Writing is binary by default: it is half to a quarter the size of ASCII and much faster to load.
/// </summary>
public sealed class StlImporter : MeshImporterBase
{
    public override string FormatName => "STL";
    public override IReadOnlyList<string> Extensions { get; } = [".stl"];

    public override ImportResult Import(Stream stream, string name)
    {
        // Sniffing reads the head and rewinds, and the binary reader seeks past the header, so a
        // stream that cannot seek is first copied whole into memory and used in its place.
        if (!stream.CanSeek)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            stream = ms;
        }
        // Lengths are measured from the current position, so a stream already advanced past other
        // data is read from there.
        long s = stream.Position;
        long len = stream.Length - s;

        // Sniff from the first kilobyte only instead of reading the whole file.
        var head = new byte[(int)Math.Min(len, 1024)];
        ReadFully(stream, head, head.Length);
        stream.Position = s;
        // The head is shorter than 1024 bytes when the remaining length is, and LooksAscii relies
        // on that to accept short files on their solid prefix alone.
        bool isBin = IsBinary(head, len, out uint declared, out string? warn);

        var res = new ImportResult { Format = isBin ? "STL (binary)" : "STL (ASCII)" };
        if (warn != null) res.Warnings.Add(warn);

        TriangleMesh raw = isBin ? ReadBinary(stream, s, declared, res) : ReadAscii(stream, res);
        // This counts the triangles parsed before Finish runs; skipped triangles are not included.
        res.SourceTriangles = raw.Triangles.Count;

        var mesh = Finish(raw, res, name);
        res.Objects.Add(SingleObject(name, mesh));
        return res;
    }

    static void ReadFully(Stream s, byte[] buf, int n)
    {
        int off = 0;
        // Stream.Read may return fewer bytes than asked, so this loops until n bytes arrive or the
        // stream ends; on a short read the rest of the buffer stays zero.
        while (off < n) { int r = s.Read(buf, off, n - off); if (r <= 0) break; off += r; }
    }

    /// <summary>
    /// Binary STL is ASCII-compatible trouble: many binary files start their 80-byte header
    /// with “solid”, and some ASCII files are huge facet runs. The count field is authoritative:
    /// a file is binary when its length equals 84 + 50 * count.
    /// </summary>
    public static bool IsBinary(byte[] head, long len, out uint count, out string? warning)
    {
        count = 0; warning = null;
        // 84 bytes is the 80-byte header plus the 4-byte little-endian count, so anything shorter
        // is treated as ASCII.
        if (len < 84) return false;
        uint n = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(80, 4));
        long avail = (len - 84) / 50;
        // An exact match wins even when the header starts with solid: count 12 in a 684-byte file
        // gives 84 + 50 * 12 = 684, so the file is binary with 12 triangles.
        if (84 + 50L * n == len) { count = n; return true; }

        // Text is looked at only on a mismatch.
        if (LooksAscii(head)) return false;

        // Binary but the count disagrees with the length: read the declared triangles when
        // they fit, otherwise read the triangles that are actually there.
        if (n > 0 && n <= avail)
        {
            // Example: count 12 in a 700-byte file gives avail (700 - 84) / 50 = 12, so 12
            // triangles are read and the 16 trailing bytes are reported.
            count = n;
            warning = $"binary STL has {len - 84 - 50L * n} bytes after the {n} declared triangles (ignored)";
        }
        else
        {
            // Example: count 20 in a 684-byte file gives avail 12, so 12 are read. A declared
            // count of zero also lands here, so records in such a file are still read.
            count = (uint)Math.Min(avail, uint.MaxValue);
            warning = $"binary STL header declares {n} triangles but the file holds {avail}; reading {avail}";
        }
        return true;
    }

    static bool LooksAscii(byte[] head)
    {
        int i = 0; while (i < head.Length && (head[i] == ' ' || head[i] == '\t' || head[i] == '\r' || head[i] == '\n')) i++;
        if (head.Length - i < 5 || !Encoding.ASCII.GetString(head, i, 5).Equals("solid", StringComparison.OrdinalIgnoreCase)) return false;
        for (int j = 0; j < head.Length; j++) if (head[j] == 0) return false;            // NUL byte: definitely binary
        string t = Encoding.ASCII.GetString(head);
        // Binary headers often begin with solid, so a full kilobyte also needs facet or endsolid
        // in it; a shorter head holds the whole file and passes on the prefix alone.
        return t.Contains("facet", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("endsolid", StringComparison.OrdinalIgnoreCase) || head.Length < 1024;
    }

    // ---------------- binary ----------------

    static TriangleMesh ReadBinary(Stream s, long start, uint count, ImportResult res)
    {
        // Records follow the 84-byte header, 50 bytes each: a 12-byte normal, three 12-byte
        // vertices and a 2-byte attribute; only the vertices are used.
        s.Position = start + 84;
        var m = new TriangleMesh();
        m.Triangles.Capacity = (int)Math.Min(count, int.MaxValue);
        // The dictionary starts at half the triangle count, with the count capped at 1 << 24, plus
        // 16.
        var dict = new Dictionary<FloatKey, int>((int)Math.Min(count, 1 << 24) / 2 + 16);
        // The mesh and dictionary travel by ref as one tuple, so the static local Fp can reach
        // them without capturing locals.
        var st = (m: m, dict: dict);
        // One buffer holds a batch of 8192 records, 409,600 bytes.
        var buf = new byte[8192 * 50];
        long left = count;
        int skippedBad = 0;
        while (left > 0)
        {
            int want = (int)Math.Min(left, 8192);
            int bytes = want * 50, got = 0;
            while (got < bytes) { int n = s.Read(buf, got, bytes - got); if (n <= 0) break; got += n; }
            // A partial trailing record is dropped by the integer division.
            int done = got / 50;
            for (int i = 0; i < done; i++)
            {
                var sp = buf.AsSpan(i * 50 + 12, 36);            // skip the normal
                int a = Fp(sp[..], 0, ref st);
                int b = Fp(sp[12..], 0, ref st);
                int c = Fp(sp[24..], 0, ref st);
                // A triangle with any non-finite corner is dropped whole and counted for one
                // summary warning.
                if (a < 0 || b < 0 || c < 0) { skippedBad++; continue; }
                m.Triangles.Add((a, b, c));
            }
            left -= done;
            // A short batch means the stream ended early; count - left is the records consumed so
            // far, skipped ones included.
            if (done < want) { res.Warnings.Add($"binary STL truncated: read {count - left} of {count} triangles"); break; }
        }
        if (skippedBad > 0) res.Warnings.Add($"skipped {skippedBad} triangles with non-finite coordinates");
        return m;

        static int Fp(Span<byte> sp, int o, ref (TriangleMesh m, Dictionary<FloatKey, int> dict) a)
        {
            // float32 coordinates: identical vertices are bit-identical, no quantisation needed;
            // adding 0 turns -0 into 0 so equal vertices hash equal
            float x = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(sp.Slice(o, 4)) + 0f;
            float y = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(sp.Slice(o + 4, 4)) + 0f;
            float z = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(sp.Slice(o + 8, 4)) + 0f;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return -1;
            var k = new FloatKey(x, y, z);
            if (a.dict.TryGetValue(k, out int i)) return i;
            i = a.m.Vertices.Count;
            a.m.Vertices.Add(new Vec3(x, y, z));
            a.dict.Add(k, i);
            return i;
        }
    }

    /// <summary>
    /// Dictionary key for float32 positions compared with ==; Fp rejects non-finite values before
    /// building one.
    /// </summary>
    readonly struct FloatKey(float x, float y, float z) : IEquatable<FloatKey>
    {
        readonly float X = x, Y = y, Z = z;
        public bool Equals(FloatKey o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object? obj) => obj is FloatKey k && Equals(k);
        public override int GetHashCode()
        {
            // The hash mixes the raw bit pattern of each coordinate with multiply and xor-shift
            // steps; -0 is already turned into 0, so equal keys have equal bits and equal hashes.
            int h = BitConverter.SingleToInt32Bits(X) * unchecked((int)0x9E3779B1);
            h = (h ^ (h >>> 15)) + BitConverter.SingleToInt32Bits(Y) * unchecked((int)0x85EBCA77);
            h = (h ^ (h >>> 13)) + BitConverter.SingleToInt32Bits(Z) * unchecked((int)0xC2B2AE3D);
            return h ^ (h >>> 16);
        }
    }

    // ---------------- ASCII ----------------

    static TriangleMesh ReadAscii(Stream s, ImportResult res)
    {
        var m = new TriangleMesh();
        var idx = new Dictionary<Vec3, int>();
        // leaveOpen keeps the caller's stream open after the reader is disposed.
        using var sr = new StreamReader(s, Encoding.ASCII, false, 65536, leaveOpen: true);
        // loop holds the vertex indices of the current facet, and inLoop tells whether they sit
        // between outer loop and endloop.
        var loop = new List<int>(4);
        bool inLoop = false;
        int badVert = 0, lineNo = 0, polyWarned = 0;

        void Emit()
        {
            // A facet with fewer than three vertices is dropped without a warning.
            if (loop.Count < 3) { loop.Clear(); return; }
            if (loop.Count > 3) polyWarned++;
            // Fan triangulation from the first vertex: indices [0,1,2,3] give (0,1,2) and (0,2,3).
            for (int i = 1; i + 1 < loop.Count; i++) m.Triangles.Add((loop[0], loop[i], loop[i + 1]));
            loop.Clear();
        }

        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            lineNo++;
            var t = line.AsSpan().Trim();
            if (t.Length == 0) continue;
            if (t.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
            {
                // An unreadable vertex clears the facet and leaves the loop, so the facet's
                // remaining vertices number fewer than three and are dropped at endloop.
                if (!ParseVertex(t[6..], out var p)) { badVert++; loop.Clear(); inLoop = false; continue; }
                // Vertices merge by exact equality of their three doubles.
                if (!idx.TryGetValue(p, out int i)) { i = m.Vertices.Count; m.Vertices.Add(p); idx.Add(p, i); }
                loop.Add(i);
                // Vertex lines outside any outer loop are taken three at a time as triangles.
                if (!inLoop && loop.Count == 3) Emit();
            }
            else if (t.StartsWith("outer", StringComparison.OrdinalIgnoreCase))
                { loop.Clear(); inLoop = true; }
            else if (t.StartsWith("endloop", StringComparison.OrdinalIgnoreCase))
                { Emit(); inLoop = false; }
            else if (t.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase))
                { if (loop.Count >= 3) Emit(); loop.Clear(); inLoop = false; }
        }
        if (badVert > 0) res.Warnings.Add($"ASCII STL: {badVert} unreadable vertex lines (their facets were skipped)");
        if (polyWarned > 0) res.Warnings.Add($"ASCII STL: {polyWarned} facets had more than 3 vertices and were fan-triangulated");
        return m;
    }

    static bool ParseVertex(ReadOnlySpan<char> s, out Vec3 p)
    {
        p = default;
        Span<double> v = stackalloc double[3];
        for (int k = 0; k < 3; k++)
        {
            // Each number is the run of non-whitespace after trimming; text after the third number
            // is ignored.
            s = s.TrimStart(); int n = 0; while (n < s.Length && !char.IsWhiteSpace(s[n])) n++;
            // Invariant culture with NumberStyles.Float accepts forms such as -1.5e3 whatever the
            // machine locale, and infinities and NaN are rejected.
            if (n == 0 || !double.TryParse(s[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out v[k]) || !double.IsFinite(v[k])) return false;
            s = s[n..];
        }
        p = new Vec3(v[0] + 0.0, v[1] + 0.0, v[2] + 0.0);  // normalise -0.0 → 0.0 so equal vertices hash equal
        return true;
    }
}

public sealed class StlExporter : MeshExporterBase
{
    public override string FormatName => "STL";
    public override IReadOnlyList<string> Extensions { get; } = [".stl"];

    /// <summary>ASCII is for diffing and for interoperating with ancient tools; binary is the sane default.</summary>
    public bool Ascii { get; set; }

    public override void Write(Stream stream, IReadOnlyList<ModelObject> objects)
    {
        var combined = new TriangleMesh();
        // Each object is converted to world coordinates and appended, so the file holds one merged
        // mesh with no object boundaries.
        foreach (var o in objects) MeshMath.Append(combined, MeshMath.WorldMesh(o));
        // Only a lone object lends its name to the solid line.
        if (Ascii) WriteAscii(stream, combined, objects.Count == 1 ? objects[0].Name : "ralravik");
        else WriteBinary(stream, combined);
    }

    public static void WriteBinary(Stream s, TriangleMesh mesh, string header = "RALRAVIK Slicer binary STL")
    {
        var hdr = new byte[84];
        // A header starting with solid gets a leading underscore so prefix sniffers do not take
        // the file for ASCII; the header is cut to 80 bytes, and the unused header bytes stay
        // zero.
        var hb = Encoding.ASCII.GetBytes(header.StartsWith("solid", StringComparison.OrdinalIgnoreCase) ? "_" + header : header);
        Array.Copy(hb, hdr, Math.Min(80, hb.Length));
        // The count must equal the records that follow, or IsBinary's exact-length check fails on
        // reimport.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(80), (uint)mesh.Triangles.Count);
        s.Write(hdr);

        const int per = 8192;
        var buf = new byte[per * 50];
        int n = 0;
        var V = mesh.Vertices;
        foreach (var (a, b, c) in mesh.Triangles)
        {
            var sp = buf.AsSpan(n * 50, 50);
            // The normal follows the winding order a, b, c.
            var nn = MeshMath.RawNormal(V[a], V[b], V[c]).Normalized();
            WriteVec3(sp, 0, nn); WriteVec3(sp, 12, V[a]); WriteVec3(sp, 24, V[b]); WriteVec3(sp, 36, V[c]);
            // The buffer is reused across batches, so the attribute bytes are zeroed on every
            // record.
            sp[48] = 0; sp[49] = 0;
            // Full batches of 8192 records are flushed, and the remainder is written after the
            // loop.
            if (++n == per) { s.Write(buf, 0, n * 50); n = 0; }
        }
        if (n > 0) s.Write(buf, 0, n * 50);
    }

    internal static void WriteVec3(Span<byte> sp, int o, Vec3 p)
    {
        // Doubles are narrowed to float32, so precision beyond about seven significant digits is
        // lost.
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(sp[o..], (float)p.X);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(sp[(o + 4)..], (float)p.Y);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(sp[(o + 8)..], (float)p.Z);
    }

    public static void WriteAscii(Stream s, TriangleMesh mesh, string name = "ralravik")
    {
        // UTF-8 without a byte order mark keeps solid as the first bytes of the file, as
        // LooksAscii expects.
        using var w = new StreamWriter(s, new UTF8Encoding(false), 65536, leaveOpen: true);
        var ci = CultureInfo.InvariantCulture;
        w.Write("solid "); w.WriteLine(name);
        var V = mesh.Vertices;
        foreach (var (a, b, c) in mesh.Triangles)
        {
            var n = MeshMath.RawNormal(V[a], V[b], V[c]).Normalized();
            // Normals use six-decimal exponent notation; vertices below use R so they parse back
            // to the same doubles.
            w.WriteLine(string.Create(ci, $"  facet normal {n.X:E6} {n.Y:E6} {n.Z:E6}"));
            w.WriteLine("    outer loop");
            w.WriteLine(string.Create(ci, $"      vertex {V[a].X:R} {V[a].Y:R} {V[a].Z:R}"));
            w.WriteLine(string.Create(ci, $"      vertex {V[b].X:R} {V[b].Y:R} {V[b].Z:R}"));
            w.WriteLine(string.Create(ci, $"      vertex {V[c].X:R} {V[c].Y:R} {V[c].Z:R}"));
            w.WriteLine("    endloop");
            w.WriteLine("  endfacet");
        }
        // The closing line repeats the same name as the solid line.
        w.Write("endsolid "); w.WriteLine(name);
    }
}
