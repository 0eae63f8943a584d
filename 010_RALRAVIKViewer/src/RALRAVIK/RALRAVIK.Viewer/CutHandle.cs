namespace RALRAVIK.Viewer;

// Parts of the cut-plane handle.
public enum CutHandle
{
	/// <summary>
	/// Values are implicit from 0; inserting a member renumbers those after it.
	/// </summary>
	Plane,
	Arrow,
	TiltU,
	TiltV,
}
