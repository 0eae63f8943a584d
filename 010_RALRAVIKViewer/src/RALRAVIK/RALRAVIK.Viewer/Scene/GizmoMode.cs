namespace RALRAVIK.Viewer.Scene;

// Transform-gizmo mode: None = no gizmo; Move = translate; Rotate = orient;
// Scale = resize.
public enum GizmoMode
{
	/// <summary>
	/// None is 0, so a default GizmoMode shows no gizmo.
	/// </summary>
	None,
	Move,
	Rotate,
	Scale,
}
