namespace RALRAVIK.Viewer.Scene;

// Per-object painting tools.
public enum PaintTool
{
	/// <summary>
	/// None is 0, so a default PaintTool selects no tool.
	/// </summary>
	None,
	Brush,
	SmartFill,
	Triangle,
	BucketFill,
}

// Per-object painting channels.
public enum PaintChannel
{
	Support,
	Seam,
	Mmu,
}
