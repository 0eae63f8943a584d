/*
 * Holds value-type items in a backing array that grows by doubling; A and N are public, and only
 * the first N slots hold valid items.
 */
using SharpDX;
using SVec3 = SharpDX.Vector3;
namespace RALRAVIK.Viewer.Internal;

/// <summary>Growable struct array.</summary>
internal sealed class Buf<T> where T : struct
{
    public T[] A;
    public int N;
    public Buf(int cap = 1024) { A = new T[Math.Max(16, cap)]; }
    public void Add(T v)
    {
        // The constructor's floor of 16 keeps the length above zero, so doubling always makes
        // room.
        if (N == A.Length) Array.Resize(ref A, A.Length * 2);
        A[N++] = v;
    }
    public void Add(T a, T b, T c)
    {
        if (N + 3 > A.Length) Array.Resize(ref A, Math.Max(A.Length * 2, N + 3));
        A[N] = a; A[N + 1] = b; A[N + 2] = c; N += 3;
    }
    public T[] ToArray()
    {
        var o = new T[N]; Array.Copy(A, o, N); return o;
    }
    public T this[int i] => A[i];
}
