/*
 * Turns a model file into one object: STL gives one volume named after the file, while 3MF returns
 * a lone object as read or merges several objects' volumes into one file-named object.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

// Built-in STL and 3MF readers.
[Fallback("Core")]
public sealed class FallbackStlImporter: IMeshImporter
{
	public bool CanRead(string path) => path.EndsWith(".stl", StringComparison.OrdinalIgnoreCase);
	public ModelObject Read(string path)
	{
		var mesh = Core.MeshIO.LoadMesh(path);
		var obj = new ModelObject { Name = Path.GetFileNameWithoutExtension(path), SourcePath = path };
		obj.Volumes.Add(new ModelVolume { Name = obj.Name, Mesh = mesh });
		return obj;
	}
}

[Fallback("Core")]
public sealed class Fallback3mfImporter: IMeshImporter
{
	public bool CanRead(string path) => path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase);
	public ModelObject Read(string path)
	{
		var objs = Core.MeshIO.ReadAll(path);
		// A single object is returned unchanged, keeping its own name, source path and transform.
		if (objs.Count == 1) return objs[0];
		// Several objects become one object of several volumes.
		var ag = new ModelObject { Name = Path.GetFileNameWithoutExtension(path), SourcePath = path };
		// Each volume folds its object's transform into its own, so placement survives the merge.
		foreach (var o in objs)
			foreach (var v in o.Volumes)
				ag.Volumes.Add(new ModelVolume { Name = o.Name, Kind = v.Kind, Mesh = v.Mesh, Transform = o.Transform * v.Transform });
		return ag;
	}
}
