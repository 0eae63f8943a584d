namespace RALRAVIK.Viewer;

// Standard camera views of the viewer.
public enum CameraView
{
	/// <summary>
	/// Iso is the only member that is not axis-aligned; ViewForNormal never returns it.
	/// </summary>
	Iso,
	Top,
	Bottom,
	Front,
	Back,
	Left,
	Right,
}
