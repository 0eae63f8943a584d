namespace RALRAVIK.Viewer.Scene;

// Transform-gizmo coordinate space: World keeps the gizmo on the world axes;
// Local follows the selected object's rotation.
public enum GizmoSpace
{
	/// <summary>
	/// World is 0, so a default GizmoSpace uses world axes.
	/// </summary>
	World,
	Local,
}
