namespace RALRAVIK.Viewer.Rendering;

// How the preview toolpath is colored.
public enum PreviewColorMode
{
	FeatureRole,
	Speed,
	Width,
	Height,
	Layer,
	Flow,
	Fan,
	Temperature,
	BTilt,
	CAngle,
	LayerTime,
	Tool,
	ObjectIndex,
	ColorPrint,
	/// <summary>
	/// Role shares FeatureRole's value; it is an alias, not another mode.
	/// </summary>
	Role = FeatureRole,
}
