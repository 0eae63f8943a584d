using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine.Fallbacks;

// Simple contour-parallel toolpaths with rectilinear fill, used when the real
// toolpath generator is not wired in. Layers are processed in parallel. Each island
// gets its perimeter loops, then infill per region, clipped to the inset inside the
// innermost loop.
[Fallback("Toolpath")]
public sealed class FallbackToolpathGenerator: IToolpathGenerator
{
	private sealed class Params
	{
		public double W, Wo, Wi, Density, InfillAngle, SupportSpacing;
		public double VOuter, VInner, VInfill, VSolid, VTop, VSupport, VFirst;
		public int Loops;
		public Params(ConfigSet s)
		{
			double nd = Cfg.F(s, "nozzle_diameter", 0.4);
			W = Cfg.Width(s, "perimeter_line_width", nd, Cfg.Width(s, "line_width", nd, 0.45));
			Wo = Cfg.Width(s, "external_perimeter_line_width", nd, W);
			Wi = Cfg.Width(s, "infill_line_width", nd, W);
			Loops = Math.Max(0, Cfg.I(s, "perimeters", 2));
			Density = Math.Clamp(Cfg.Pct(s, "fill_density", 0.15), 0, 1);
			InfillAngle = Cfg.F(s, "fill_angle", 45);
			SupportSpacing = Math.Max(W, Cfg.F(s, "support_base_pattern_spacing", 2.5));
			VOuter = Cfg.F(s, "external_perimeter_speed", 40); VInner = Cfg.F(s, "perimeter_speed", 60);
			VInfill = Cfg.F(s, "infill_speed", 80); VSolid = Cfg.F(s, "solid_infill_speed", 60);
			VTop = Cfg.F(s, "top_solid_infill_speed", 40); VSupport = Cfg.F(s, "support_speed", 60);
			VFirst = Cfg.F(s, "first_layer_speed", 25);
		}
	}

	public SlicedModel Generate(IReadOnlyList<LayerSlice> layers, ConfigSet s, IProgressSink progress)
	{
		var p = new Params(s);
		var doc = new SlicedModel();
		var outs = new LayerToolpaths[layers.Count];
		int done = 0;
		// Each task writes only its own slot in outs, so layer order survives the parallel loop
		// without locking.
		Parallel.For(0, layers.Count, new ParallelOptions { CancellationToken = progress.Token }, i =>
		{
			outs[i] = Layer(layers[i], i, p);
			int n = Interlocked.Increment(ref done);
			// Increment hands each task a distinct count, so progress is reported once per 16
			// finished layers, though reports from different threads may reach the sink out of
			// order.
			if (n % 16 == 0) progress.Report("toolpath", (double)n / layers.Count);
		});
		// Layers without paths are dropped, so positions in doc.Layers can differ from the input
		// layer index.
		doc.Layers.AddRange(outs.Where(l => l.Paths.Count > 0));
		doc.Warnings.Add("toolpaths from the FALLBACK generator (RALRAVIK.Toolpath not wired): no gap fill, no ironing, no bridges");
		return doc;
	}

	static LayerToolpaths Layer(LayerSlice L, int index, Params p)
	{
		var S = L.Surface;
		var lt = new LayerToolpaths { Surface = S };
		bool first = index == 0;
		// Local to one layer, so parallel layers never share the cursor.
		var pos = Vec2.Zero;    // continuity cursor; nearest-neighbour stands in for travel optimisation

		double Thick(Vec2 uv) => S.ThicknessAt(uv);

		void Emit(List<Vec2> pts, bool closed, PathRole role, double w, double speed)
		{
			if (pts.Count < 2) return;
			// On the first layer every role is capped at VFirst.
			var path = new ExtrusionPath { Role = role, Closed = closed, Width = w, Speed = first ? Math.Min(speed, p.VFirst) : speed };
			// Curved surfaces are resampled to steps of at most 1.0 so the mapped 3D path and
			// nozzle axis follow the surface.
			var pp = S.Kind == SurfaceKind.Planar ? pts : Densify(pts, closed, 1.0);
			foreach (var u in pp) path.Points.Add(new PathPoint(S.To3D(u), S.NozzleAxis(u)));
			// Height is sampled once, at the middle point, for the whole path.
			path.Height = Thick(pp[pp.Count / 2]);
			lt.Paths.Add(path);
			// A closed loop ends where it started, so the cursor goes back to its first point.
			pos = closed ? pts[0] : pts[^1];
		}

		// 1. Support infill (rectilinear)
		if (L.SupportAreas.Count > 0)
		{
			var lines = OrderLines(Rectilinear(L.SupportAreas, p.SupportSpacing, 0), ref pos);
			foreach (var ln in lines) Emit(ln, false, PathRole.Support, p.W, p.VSupport);
		}

		// 2. Per island: perimeters, then infill clipped to the inset inside the loops
		var islands = L.Islands.ToList();
		while (islands.Count > 0)
		{
			// nearest island first
			var here = pos;
			var isl = islands.OrderBy(e => e.Contour.Points.Min(q => (q - here).Length)).First();
			islands.Remove(isl);
			var surface = new List<ExPolygon> { isl };

			// 2a. Perimeter ladder: the outermost loop sits half an external width inside the
			// contour, inner loops step inward by one perimeter width. `Loops` is the perimeter
			// count; loops are emitted innermost first.
			for (int k = p.Loops - 1; k >= 0; k--)
			{
				// Loop centre lines: with Wo = W = 0.45, k = 0 sits 0.225 inside the contour and k
				// = 1 sits 0.675 inside.
				double off = k == 0 ? p.Wo / 2 : p.Wo + (k - 0.5) * p.W;
				var ring = PolyOps.Offset(surface, -off);
				foreach (var band in ring)
				{
					var role = k == 0 ? PathRole.ExternalPerimeter : PathRole.InternalPerimeter;
					var w = k == 0 ? p.Wo : p.W;
					var v = k == 0 ? p.VOuter : p.VInner;
					foreach (var poly in new[] { band.Contour }.Concat(band.Holes))
						Emit(Seam(poly.Points, k == 0, pos), true, role, w, v);
				}
			}

			// 2b. Infill target: the island inset past the last loop, overlapping it by 15% of
			// a width, intersected with each region of the layer
			double inset = p.Loops == 0 ? 0 : p.Wo + (p.Loops - 1) * p.W - p.W * 0.15;
			// With 2 loops and both widths 0.45, inset = 0.9 - 0.0675 = 0.8325.
			var target = inset > 0 ? PolyOps.Offset(surface, -inset) : surface;
			// The island is too thin for infill; its perimeters are already emitted.
			if (target.Count == 0) continue;

			// One fill direction per layer, turned by 90° on odd layers.
			double ang = p.InfillAngle + (index % 2 == 0 ? 0 : 90);

			// A layer without classified regions is filled as one region covering its islands;
			// that region is sparse, and solid only on the first layer.
			List<SliceRegion> pass = L.Regions.Count > 0 ? L.Regions : new() { MakeInternal(L.Islands) };
			// Solid regions are filled before sparse ones.
			foreach (var R in pass.OrderBy(r => r.Kind == RegionKind.Sparse ? 1 : 0))
			{
				var isec = PolyOps.Intersection(target, R.Areas);
				if (isec.Count == 0) continue;
				bool solid = R.Kind != RegionKind.Sparse || first;
				if (!solid && p.Density <= 0) continue;    // no sparse infill at 0%
				// Sparse spacing is width over density: 0.45 at 15% gives 3.0. Density here is
				// above zero, and the floor caps spacing at 100 widths.
				double sp = solid ? p.Wi : p.Wi / Math.Max(0.01, p.Density);
				var role = R.Kind == RegionKind.Top ? PathRole.TopSurface
					: R.Kind == RegionKind.Bottom ? PathRole.BottomSurface
					: R.Kind == RegionKind.Overhang ? PathRole.Overhang
					: solid ? PathRole.SolidInfill : PathRole.Infill;
				double v = R.Kind == RegionKind.Top ? p.VTop : solid ? p.VSolid : p.VInfill;
				var lines = OrderLines(Rectilinear(isec, sp, ang), ref pos);
				foreach (var ln in lines) Emit(ln, false, role, p.Wi, v);
			}
		}
		return lt;
	}

	static SliceRegion MakeInternal(List<ExPolygon> islands)
	{
		var r = new SliceRegion { Kind = RegionKind.Sparse };
		r.Areas.AddRange(islands);
		return r;
	}

	// Outer-wall loops start at the outermost vertex (highest Y, then lowest X) so the
	// seam lands in a predictable place; inner loops start at the vertex nearest the head.
	static List<Vec2> Seam(List<Vec2> pts, bool outer, Vec2 from)
	{
		if (pts.Count == 0) return pts;
		int b = 0;
		for (int i = 1; i < pts.Count; i++)
		{
			// Y values within 1e-9 count as equal, so X breaks the tie.
			bool better = outer
				? pts[i].Y > pts[b].Y + 1e-9 || (Math.Abs(pts[i].Y - pts[b].Y) <= 1e-9 && pts[i].X < pts[b].X)
				: (pts[i] - from).Length < (pts[b] - from).Length;
			if (better) b = i;
		}
		var o = new List<Vec2>(pts.Count);
		for (int i = 0; i < pts.Count; i++) o.Add(pts[(b + i) % pts.Count]);
		return o;
	}

	static List<List<Vec2>> Rectilinear(List<ExPolygon> area, double spacing, double angleDeg)
	{
		double a = angleDeg * Math.PI / 180;
		var dir = new Vec2(Math.Cos(a), Math.Sin(a));
		var nor = dir.Perp;
		double k0 = double.MaxValue, k1 = double.MinValue, t0 = double.MaxValue, t1 = double.MinValue;
		foreach (var e in area) foreach (var q in e.Contour.Points)
		{
			double k = q.Dot(nor); k0 = Math.Min(k0, k); k1 = Math.Max(k1, k);
			double t = q.Dot(dir); t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
		}
		// Only reached when no contour has points.
		if (k0 > k1) return new();
		var lines = new List<List<Vec2>>();
		// Lines lie on multiples of spacing along the normal, so they stay aligned across islands;
		// each reaches 1 past the extents so clipping sets both ends.
		for (double k = Math.Ceiling(k0 / spacing) * spacing; k <= k1; k += spacing)
			lines.Add(new List<Vec2> { nor * k + dir * (t0 - 1), nor * k + dir * (t1 + 1) });
		if (lines.Count == 0) return new();
		// Fragments of 0.05 or shorter are dropped.
		return PolyOps.ClipLines(lines, area).Where(l => l.Count >= 2 && (l[^1] - l[0]).Length > 0.05).ToList();
	}

	// Nearest-neighbour either way; closest endpoint reversed. Cheap travel minimisation.
	static List<List<Vec2>> OrderLines(List<List<Vec2>> lines, ref Vec2 pos)
	{
		var output = new List<List<Vec2>>(lines.Count);
		var used = new bool[lines.Count];
		for (int step = 0; step < lines.Count; step++)
		{
			int bi = -1; bool rev = false; double best = double.MaxValue;
			for (int i = 0; i < lines.Count; i++)
			{
				if (used[i]) continue;
				double d0 = (lines[i][0] - pos).Length, d1 = (lines[i][^1] - pos).Length;
				if (d0 < best) { best = d0; bi = i; rev = false; }
				if (d1 < best) { best = d1; bi = i; rev = true; }
			}
			used[bi] = true;
			// Reversal makes a copy; otherwise the input list itself is emitted.
			var ln = rev ? lines[bi].AsEnumerable().Reverse().ToList() : lines[bi];
			output.Add(ln);
			pos = ln[^1];
		}
		return output;
	}

	static List<Vec2> Densify(List<Vec2> pts, bool closed, double maxStep)
	{
		var o = new List<Vec2>();
		int n = pts.Count;
		for (int i = 0, m = closed ? n : n - 1; i < m; i++)
		{
			var a = pts[i]; var b = pts[(i + 1) % n];
			// A 2.5-long segment at maxStep 1 gives 3 parts; each segment leaves out its end
			// point, which the next segment starts with.
			int parts = Math.Max(1, (int)Math.Ceiling((b - a).Length / maxStep));
			for (int j = 0; j < parts; j++) o.Add(a + (b - a) * ((double)j / parts));
		}
		// Only open paths get their last point back; closed ones do not repeat the first.
		if (!closed) o.Add(pts[^1]);
		return o;
	}
}
