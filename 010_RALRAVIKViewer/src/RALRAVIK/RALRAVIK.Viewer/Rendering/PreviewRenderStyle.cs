namespace RALRAVIK.Viewer.Rendering;

// How the preview toolpath is drawn: native lines or extruded tubes along
// each move.
public enum PreviewRenderStyle
{
	/// <summary>Native line primitives.</summary>
	Lines,
	/// <summary>Extruded tubes.</summary>
	Tubes,
	/// <summary>
	/// FastLines and Fast3D equal Lines, so both draw native lines, not tubes.
	/// </summary>
	FastLines = Lines,
	Fast3D = Lines,
}
