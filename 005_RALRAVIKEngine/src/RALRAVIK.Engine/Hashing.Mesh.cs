/*
 * Hashes a mesh by feeding the raw bytes of its vertex list, then its triangle list, to SHA-256,
 * so equal data in equal order gives equal strings.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine;

public static partial class Hashing
{
    /// <summary>Hash of the mesh's vertex coordinates and triangle indices, in order.</summary>
    public static string Mesh(TriangleMesh m)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(m.Vertices)));
        h.AppendData(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(m.Triangles)));
        // Keeps 24 hex characters, which is 12 of the digest's 32 bytes.
        return Convert.ToHexString(h.GetHashAndReset())[..24];
    }
}
