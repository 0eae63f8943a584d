using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Rendering;
using RALRAVIK.Viewer.Internal;
using SharpDX;
using Color4 = SharpDX.Color4;
using CullMode = SharpDX.Direct3D11.CullMode;
using MeshGeometry3D = HelixToolkit.SharpDX.Core.MeshGeometry3D;
using Vector3 = SharpDX.Vector3;
using W = System.Windows.Media;

namespace RALRAVIK.Viewer.Scene;

/// <summary>The loaded model's HelixToolkit Element3D tree; one MeshGeometryModel3D per volume, GeometryModel3D.Tag carries
/// (ObjectId, VolumeIndex) back to hit tests.</summary>
internal sealed class ModelLayer
{
	public const string SelectionEffect = "p5xsel";
	private static readonly uint[] ObjectColours = [0xE8A33D, 0x5FA8D3, 0x8BC34A, 0xE57373, 0xBA68C8, 0x4DB6AC, 0xFFD54F, 0x90A4AE];
	public GroupModel3D Root { get; } = new();

	private readonly Dictionary<System.Guid, ObjVisual> map = [];
	private readonly List<ObjVisual> order = [];
	public bool ShowOverlay { get; private set; } = true;
	private IReadOnlyList<W.Color> extruderColors = RALRAVIK.Viewer.Rendering.Palette.DefaultExtruders;
	public Vec3 ShadowLight { get; set; } = new(-0.45, 0.55, -1.0);          // model-space direction used to project the shadow planes
	private readonly DiffuseMaterial shadowMat = new()
		{ DiffuseColor = new Color4(0.42f, 0.33f, 0.18f, 1f), EnableUnLit = true };  // shared shadow-plane material (recoloured by ApplyShadowTheme)
	public bool ThrowShadows { get; set; }                                   // shadow plane below each model volume, off by default

	public IReadOnlyList<ObjVisual> Objects => order;

	public ObjVisual? Get(Guid id) => map.TryGetValue(id, out var o) ? o : null;

	/// <summary>Hides the non-model volume meshes; they stay in the scene.</summary>
	public bool HideHelperVolumes { get; private set; }
	public void SetHideHelperVolumes(bool on)
	{
		HideHelperVolumes = on;
		foreach (var ov in order) UpdateMaterials(ov);
	}
	/// <summary>Tint model volumes by extruder.</summary>
	public bool ColorByExtruder { get; private set; }
	public void SetExtruderColors(IReadOnlyList<W.Color> c)
	{
		extruderColors = c;
		foreach (var ov in order) UpdateMaterials(ov);
	}

	public void SetColorByExtruder(bool on)
	{
		ColorByExtruder = on;
		foreach (var ov in order) UpdateMaterials(ov);
	}

	/// <summary>Full rebuild: clears the scene, builds each object's geometry + Phong material and transforms,
	/// then a first visual refresh (bounds + material colours).</summary>
	public void SetScene(IEnumerable<ModelObject> objects)
	{
		// Children are copied and detached before disposal, so the scene never holds a disposed
		// element.
		var dropped = Root.Children.ToList();
		Root.Children.Clear();
		map.Clear(); order.Clear();
		foreach (var d in dropped) d.Dispose();
		// Colour index follows enumeration order, so objects cycle through the eight
		// ObjectColours.
		int ci = 0;
		foreach (var o in objects) Add(o, ci++);
	}

	private void Add(ModelObject o, int ci)
	{
		var ov = new ObjVisual { Obj = o, ColourIndex = ci };
		int triOff = 0;
		for (int vi = 0; vi < o.Volumes.Count; vi++)
		{
			var v = o.Volumes[vi];
			var geo = BuildGeometry(v.Mesh);
			var mat = new PhongMaterial { EnableFlatShading = true, SpecularShininess = 30 };
			var m = new MeshGeometryModel3D
			{
				Geometry = geo, Material = mat, Tag = new PickTag(o.Id, vi),
				CullMode = CullMode.Back,
				IsTransparent = v.Kind != VolumeKind.Model,
				DepthBias = v.Kind == VolumeKind.Model ? 0 : -20,      // helper volumes drawn ahead of coincident model faces
			};
			var vv = new VolVisual { Vol = v, Index = vi, Model = m, Mat = mat, Geo = geo };
			if (v.Kind == VolumeKind.Model)                            // shadow copy of the volume, flattened by ShadowProjection
			{
				var shadow = new MeshGeometryModel3D
				{
					Geometry = geo, Material = shadowMat, IsHitTestVisible = false,
					CullMode = CullMode.None, Visibility = ThrowShadows ? Visibility.Visible : Visibility.Collapsed,
				};
				vv.Shadow = shadow;
				// The shadow shares geo with the model mesh and sits at the front of the children,
				// ahead of every model mesh.
				Root.Children.Insert(0, shadow);
			}
			// Only model volumes advance the offset: with model volumes of 100 and 50 triangles
			// and a helper between them, the offsets are 0 and 100.
			if (v.Kind == VolumeKind.Model) { vv.TriOffset = triOff; triOff += v.Mesh.Triangles.Count; }
			ov.Vols.Add(vv);
			Root.Children.Add(m);
		}
		map[o.Id] = ov; order.Add(ov);
		Refresh(ov);
	}

	// Indexed mesh, normals averaged over incident faces.
	private static MeshGeometry3D BuildGeometry(TriangleMesh m)
	{
		var n = m.Vertices.Count; var nt = m.Triangles.Count;
		var positions = new Vector3Collection(n);
		positions.Resize(n);
		var pa = positions.GetInternalArray();
		for (int i = 0; i < n; i++) { var v = m.Vertices[i]; pa[i] = new((float)v.X, (float)v.Y, (float)v.Z); }
		var indices = new IntCollection(nt * 3);
		indices.Resize(nt * 3);
		var ia = indices.GetInternalArray();
		var normals = new Vector3[n];
		for (int t = 0; t < nt; t++)
		{
			var (a, b, c) = m.Triangles[t];
			ia[3 * t] = a; ia[3 * t + 1] = b; ia[3 * t + 2] = c;
			// The cross product is left unnormalised, so larger faces weigh more in the averaged
			// vertex normal.
			Vector3 nrm = Vector3.Cross(pa[b] - pa[a], pa[c] - pa[a]);
			normals[a] += nrm; normals[b] += nrm; normals[c] += nrm;
		}
		for (int i = 0; i < n; i++)
		{
			var nv = normals[i];
			// Vertices used by no triangle, or only by degenerate ones, get +Z instead of a zero
			// normal.
			if (nv.LengthSquared() > 0) nv.Normalize(); else nv = Vector3.UnitZ;
			normals[i] = nv;
		}
		return new MeshGeometry3D
		{
			Positions = positions,
			TriangleIndices = indices,
			Normals = new Vector3Collection(normals)
		};
	}

	/// <summary>Recompute an object's transforms, WorldBounds (from each model volume's transformed vertices) and material
	/// colours. inside != null → also settle the Outside flag from those vertices.</summary>
	public void Refresh(ObjVisual ov, Func<Vec3, bool>? inside = null)
	{
		var bounds = BBox3.Empty;
		bool outside = false;
		foreach (var vv in ov.Vols)
		{
			var m = ov.Obj.Transform * vv.Vol.Transform;
			var t = Conv.ToWpf(m);
			vv.Model.Transform = t;
			if (vv.Overlay != null) vv.Overlay.Transform = t;
			if (vv.Paint != null) vv.Paint.Transform = t;
			// The projection multiplies after m, so with the default light (fx = 0.45, fy = -0.55)
			// a vertex 10 units above the plane lands 4.5 further in -x and 5.5 further in +y.
			if (vv.Shadow != null) vv.Shadow.Transform = Conv.ToWpf(ShadowProjection() * m);   // object transform with the projection applied after it
			if (vv.Vol.Kind == VolumeKind.Model)
			{
				foreach (var lp in vv.Vol.Mesh.Vertices)
				{
					var w = m.Apply(lp);
					bounds = bounds.Include(w);
					// After the first vertex found outside, the inside test is skipped for the
					// rest.
					if (inside != null && !outside && !inside(w)) outside = true;
				}
			}
		}
		ov.WorldBounds = bounds;
		// Without an inside test the previous Outside value is kept.
		if (inside != null) ov.Outside = outside;
		UpdateMaterials(ov);
	}

	public void RefreshAll(Func<Vec3, bool> inside)
	{
		foreach (var ov in order) Refresh(ov, inside);
	}

	/// <summary>Push object transform × per-volume transform to the visuals without recomputing bounds (drag preview).
	/// Drag-path variant of <see cref="Refresh"/>: no bounds/Outside pass and no material recolour.</summary>
	public void ApplyTransforms(ObjVisual ov)
	{
		foreach (var vv in ov.Vols)
		{
			var m = ov.Obj.Transform * vv.Vol.Transform;
			var t = Conv.ToWpf(m);
			vv.Model.Transform = t;
			if (vv.Overlay != null) vv.Overlay.Transform = t;
			if (vv.Paint != null) vv.Paint.Transform = t;
			if (vv.Shadow != null) vv.Shadow.Transform = Conv.ToWpf(ShadowProjection() * m);
		}
	}

	/// <summary>The coloured paint surface for one volume: shows the given vertex-coloured geometry over the volume's
	/// mesh, lit with a Phong material or unlit. geometry == null removes the surface.</summary>
	public void SetPaintOverlay(ObjVisual ov, int vi, MeshGeometry3D? geometry, bool lit = false, int[]? sourceTriangles = null)
	{
		var vv = ov.Vols[vi];
		vv.PaintSource = sourceTriangles;
		if (geometry is null)
		{
			if (vv.Paint != null)
			{
				Root.Children.Remove(vv.Paint);
				vv.Paint.Dispose();
				vv.Paint = null;
				UpdateMaterials(ov);
			}
			return;
		}
		if (vv.Paint == null)
		{
			vv.Paint = new MeshGeometryModel3D
				{ Tag = vv.Model.Tag, CullMode = CullMode.Back, DepthBias = -1000, SlopeScaledDepthBias = -1.0 };
			Root.Children.Add(vv.Paint);
		}
		// The material is rebuilt on every call, so switching lit and unlit needs no other step.
		vv.Paint.Material = lit
			? new PhongMaterial { DiffuseColor = new Color4(1, 1, 1, 1), AmbientColor = new Color4(.35f, .35f, .35f, 1), SpecularColor = new Color4(.15f, .15f, .15f, 1), VertexColorBlendingFactor = 1 }
			: new DiffuseMaterial { DiffuseColor = new Color4(1, 1, 1, 1), VertexColorBlendingFactor = 1, EnableUnLit = true };
		vv.Paint.Geometry = geometry;
		vv.Paint.Transform = Conv.ToWpf(ov.Obj.Transform * vv.Vol.Transform);
		UpdateMaterials(ov);
	}

	/// <summary>Projection for the shadow planes: flattens onto the plane z = 0.01 along <see cref="ShadowLight"/>,
	/// x/y shifting by light.x / light.z and light.y / light.z per unit of height.</summary>
	private Transform3 ShadowProjection()
	{
		var l = ShadowLight;
		var p = new Transform3();
		// ShadowLight.Z must be non-zero: with a horizontal light both factors become infinite or
		// NaN and the shadow mesh collapses.
		var fx = l.X / l.Z;
		var fy = l.Y / l.Z;
		p.M[2] = -fx;
		p.M[3] = 0.01 * fx;
		p.M[6] = -fy;
		p.M[7] = 0.01 * fy;
		p.M[10] = 0;
		p.M[11] = 0.01;
		return p;
	}

	/// <summary>Colours from volume kind + object colours + states.</summary>
	public void UpdateMaterials(ObjVisual ov)
	{
		foreach (var vv in ov.Vols)
		{
			Color4 objDiffuse;
			switch (vv.Vol.Kind)
			{
				case VolumeKind.SupportEnforcer: objDiffuse = Conv.C4(0xF5D547, .42f); break;
				case VolumeKind.SupportBlocker: objDiffuse = Conv.C4(0x3D8BFF, .42f); break;
				case VolumeKind.Holder: objDiffuse = Conv.C4(0xFF4D4D, .42f); break;
				case VolumeKind.Seam: objDiffuse = Conv.C4(0x9E9E9E, .45f); break;
				default:
					objDiffuse = ov.FixedColour ?? Conv.C4(ObjectColours[ov.ColourIndex % ObjectColours.Length]);
					if (ColorByExtruder && ov.FixedColour is null && extruderColors.Count > 0)
					{
						// Volume extruder 0 means the volume inherits the object's extruder.
						var e = vv.Vol.Extruder != 0 ? vv.Vol.Extruder : ov.Obj.Extruder;
						// The double modulo keeps negative extruder numbers in range: -1 with 4
						// colours maps to index 3.
						objDiffuse = Conv.C4(extruderColors[((e % extruderColors.Count) + extruderColors.Count) % extruderColors.Count]);
					}
					if (!ov.Obj.Printable) objDiffuse = new Color4(.6f, .6f, .6f, 1);
					// The outside tint comes last, so it also covers fixed, extruder and
					// non-printable colours: 35% own colour plus 65% of (0.95, 0.25, 0.18); grey
					// 0.6 gives red 0.8275.
					if (ov.Outside) objDiffuse = new Color4(objDiffuse.Red * .35f + .65f * .95f, objDiffuse.Green * .35f + .65f * .25f, objDiffuse.Blue * .35f + .65f * .18f, 1);
					break;
			}
			vv.Mat.DiffuseColor = objDiffuse;
			vv.Mat.AmbientColor = new Color4(objDiffuse.Red * .3f, objDiffuse.Green * .3f, objDiffuse.Blue * .3f, 1);
			vv.Mat.SpecularColor = new Color4(.18f, .18f, .18f, 1);
			vv.Mat.EmissiveColor = ov.Selected ? new Color4(.03f, .08f, .16f, 1) : ov.Hover ? new Color4(.12f, .12f, .12f, 1) : new Color4(0, 0, 0, 1);
			vv.Model.PostEffects = ov.Selected ? SelectionEffect : "";   // outline effect only when selected
			bool hideShell = ShowOverlay && vv.Overlay != null && vv.Paint == null;   // the overlay replaces the volume's own faces
			// A model mesh is hidden while a paint surface exists or while the overlay stands in
			// for it; paint wins over the overlay.
			vv.Model.Visibility = hideShell || vv.Paint != null || (HideHelperVolumes && vv.Vol.Kind != VolumeKind.Model)
				? Visibility.Collapsed : Visibility.Visible;
			if (vv.Paint != null) vv.Paint.PostEffects = vv.Model.PostEffects;
			if (vv.Overlay != null)
			{
				vv.Overlay.Visibility = hideShell ? Visibility.Visible : Visibility.Collapsed;
				((DiffuseMaterial)vv.Overlay.Material).DiffuseColor = ov.Outside
					? new Color4(1f, .55f, .45f, 1)
					: (ov.Hover && !ov.Selected) ? new Color4(1.15f, 1.15f, 1.15f, 1) : new Color4(1, 1, 1, 1);  // tint per state
				vv.Overlay.PostEffects = vv.Model.PostEffects;
			}
		}
	}

	/// <summary>The per-triangle coloured overlay: per model volume an unlit, unindexed overlay mesh with colours from
	/// <paramref name="colours"/>, shaded by a fixed light direction. Each volume's TriOffset marks where its triangles
	/// start in the object's colour list. null removes the overlays.</summary>
	public void SetOverlay(ObjVisual ov, IReadOnlyList<W.Color>? colours)
	{
		ov.OverlayColours = colours;
		foreach (var vv in ov.Vols)
		{
			if (vv.Overlay != null) { Root.Children.Remove(vv.Overlay); vv.Overlay.Dispose(); vv.Overlay = null; }
			// Helper volumes keep TriOffset -1, so they never get an overlay.
			if (colours == null || vv.TriOffset < 0) continue;
			var m = vv.Vol.Mesh;
			int nt = m.Triangles.Count;
			var positions = new Vector3Collection(nt * 3); var vcols = new Color4Collection(nt * 3); var normals = new Vector3Collection(nt * 3); var idx = new IntCollection(nt * 3);
			var t = ov.Obj.Transform * vv.Vol.Transform;
			// Unlit colours are shaded by hand from the world-space face normal.
			var lightDir = new Vec3(-.35, -.55, .76).Normalized();
			for (int i = 0; i < nt; i++)
			{
				var (a, b, c) = m.Triangles[i];
				// Positions stay in model space; Refresh at the end sets the overlay's transform
				// to match the volume.
				var pa = Conv.V(m.Vertices[a]);
				var pb = Conv.V(m.Vertices[b]);
				var pc = Conv.V(m.Vertices[c]);
				var n = Vector3.Cross(pb - pa, pc - pa);
				if (n.LengthSquared() > 0) n.Normalize();
				int triIdx = vv.TriOffset + i;
				// A colour list shorter than the object's triangles leaves the remaining faces
				// grey.
				var col = triIdx < colours.Count ? Conv.C4(colours[triIdx]) : new Color4(.6f, .6f, .6f, 1);
				// Shading uses the world-space normal, so after a rotation the overlay keeps its
				// old shading until SetOverlay runs again.
				var d = t.Apply(m.Vertices[b]) - t.Apply(m.Vertices[a]);
				d = d.Cross(t.Apply(m.Vertices[c]) - t.Apply(m.Vertices[a]));
				// The brightness runs from 0.68 facing away from the light to 1.0 facing it; a
				// face side-on to the light gets 0.84.
				float light = (float)(0.68 + 0.32 * (0.5 + 0.5 * d.Normalized().Dot(lightDir)));
				col = new Color4(col.Red * light, col.Green * light, col.Blue * light, col.Alpha);
				// Unindexed: each triangle gets its own three vertices so its colour does not
				// bleed into neighbours.
				foreach (var p in new[] { pa, pb, pc })
				{
					idx.Add(positions.Count); positions.Add(p); normals.Add(n); vcols.Add(col);
				}
			}
			vv.Overlay = new MeshGeometryModel3D
			{
				Geometry = new MeshGeometry3D { Positions = positions, Normals = normals, Colors = vcols, TriangleIndices = idx },
				Material = new DiffuseMaterial { DiffuseColor = new Color4(1, 1, 1, 1), VertexColorBlendingFactor = 1, EnableUnLit = true },
				Tag = vv.Model.Tag, CullMode = CullMode.Back,
			};
			Root.Children.Add(vv.Overlay);
		}
		Refresh(ov);
	}

	/// <summary>Sets a fixed colour for an object's model volumes; it wins over object and extruder colours.</summary>
	public void MarkFixedColour(System.Guid id, Color4 c)
	{
		var ov = Get(id);
		if (ov != null) { ov.FixedColour = c; UpdateMaterials(ov); }
	}

	/// <summary>Shows or hides the coloured overlays; hidden overlays leave the volume meshes visible.</summary>
	public void SetShowOverlay(bool on) { ShowOverlay = on; foreach (var ov in order) UpdateMaterials(ov); }

	/// <summary>The only place the shadow planes' own visibility is driven.</summary>
	public void SetShadows(bool on)
	{
		ThrowShadows = on;
		foreach (var ov in order) foreach (var vv in ov.Vols)
			if (vv.Shadow != null) vv.Shadow.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>Shadow-plane colour per theme.</summary>
	public void ApplyShadowTheme(bool dark)
		=> shadowMat.DiffuseColor = dark ? new Color4(0.33f, 0.26f, 0.14f, 1f) : new Color4(0.47f, 0.37f, 0.2f, 1f);

	/// <summary>Triangle index in <paramref name="vv"/>'s mesh with these three vertices in this winding (any rotation); -1 when absent.</summary>
	public static int FindTriangle(VolVisual vv, int a, int b, int c)
	{
		var idx = vv.Geo.TriangleIndices.GetInternalArray();
		for (int t = 0, n = vv.Geo.TriangleIndices.Count / 3; t < n; t++)
		{
			int p = idx[3 * t], q = idx[3 * t + 1], r = idx[3 * t + 2];
			// Only the three rotations of the winding match; the reversed order a, c, b is a
			// different triangle.
			if ((p == a && q == b && r == c) || (p == b && q == c && r == a) || (p == c && q == a && r == b)) return t;
		}
		return -1;
	}

	/// <summary>Triangles whose model-space normals are within ~1° of the given one's and that lie in its plane.</summary>
	public static List<int> CoplanarRegion(VolVisual vv, int t)
	{
		var m = vv.Vol.Mesh;
		var list = new List<int>();
		var n0 = m.Normal(t);
		var p0 = m.Vertices[m.Triangles[t].Item1];
		double cos1deg = Math.Cos(Math.PI / 180);
		for (int i = 0; i < m.Triangles.Count; i++)
		{
			var p = m.Vertices[m.Triangles[i].Item1];
			var n = m.Normal(i);
			// The picked triangle always passes both tests, so the list includes t.
			if (n.Dot(n0) < cos1deg) continue;
			// Same plane, not only the same normal: parallel facets offset from the picked one stay out.
			if (Math.Abs((p - p0).Dot(n0)) > 0.02) continue;
			list.Add(i);
		}
		return list;
	}

	internal sealed class VolVisual
	{
		public required ModelVolume Vol;
		public int Index;
		public required MeshGeometryModel3D Model;
		public required PhongMaterial Mat;
		public required MeshGeometry3D Geo;
		public MeshGeometryModel3D? Overlay;
		public MeshGeometryModel3D? Shadow;
		public MeshGeometryModel3D? Paint;
		public int[]? PaintSource;
		/// <summary>
		/// -1 marks a non-model volume; model volumes get their start index in the object's
		/// triangle colour list.
		/// </summary>
		public int TriOffset = -1;
	}

	internal sealed class ObjVisual
	{
		public required ModelObject Obj;
		public int ColourIndex;
		public bool Outside;
		public bool Hover;
		public bool Selected;
		public Color4? FixedColour;
		public IReadOnlyList<W.Color>? OverlayColours;
		public List<VolVisual> Vols = new();
		public BBox3 WorldBounds = BBox3.Empty;
	}
}
