namespace RALRAVIK.Viewer.Scene;

// Build-volume model: a cylinder for five-axis work or a box for three-axis
// work.
public enum EnvelopeKind
{
	FiveAxisCylinder,
	ThreeAxisBox,
	/// <summary>
	/// Cylinder aliases FiveAxisCylinder, which is also the default value.
	/// </summary>
	Cylinder = FiveAxisCylinder,
}
