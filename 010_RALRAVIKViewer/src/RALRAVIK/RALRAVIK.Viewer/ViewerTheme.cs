namespace RALRAVIK.Viewer;

// Colour theme of the viewer.
public enum ViewerTheme
{
	/// <summary>
	/// Light is 0, so a default ViewerTheme is light.
	/// </summary>
	Light,
	Dark,
}
