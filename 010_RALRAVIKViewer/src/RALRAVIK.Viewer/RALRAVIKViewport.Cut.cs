/*
 * Carries the outcome of a committed cut to event handlers: the object that was cut, the cut
 * plane's point and normal, and the two resulting halves, either of which may be null.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Viewer;

/// <summary>Raised after a cut commits. <c>Above</c>/<c>Below</c> are the cut halves.</summary>
public sealed class CutEventArgs(ModelObject o, Vec3 p, Vec3 n, RALRAVIK.Contracts.TriangleMesh? above, RALRAVIK.Contracts.TriangleMesh? below) : System.EventArgs
{
    public ModelObject Object { get; } = o;
    public Vec3 Point { get; } = p;
    public Vec3 Normal { get; } = n;
    public RALRAVIK.Contracts.TriangleMesh? Above { get; } = above;
    public RALRAVIK.Contracts.TriangleMesh? Below { get; } = below;
}

/// <summary>
/// Being a record, two tags compare equal whenever their handles are equal.
/// </summary>
internal sealed record CutTag(CutHandle Handle);
