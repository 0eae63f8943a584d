namespace RALRAVIK.Viewer.Scene;

// Paint brush footprint: circle or sphere.
public enum BrushShape
{
	/// <summary>
	/// Circle is 0, so an unset BrushShape is a circle.
	/// </summary>
	Circle,
	Sphere,
}
