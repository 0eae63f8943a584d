namespace RALRAVIK.Toolpath;

using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

// Multi-material (MMU) output. Everything in here is inert unless the object has painted (extruder-tagged)
// regions: `Changes` finds the tool switches; with fewer than two tools in use no tower is built and the
// paths are left as they are.
internal static class MultiMaterial {
  public const string ExtruderKey = "extruder"; // per-region metric

  // the extruder the painted surface a region was cut from wore - null = "the object's extruder"
  private static int? RegionExtruder(SliceRegion r) {
    // The negated comparison also rejects NaN, not just negative values, so a missing, NaN or
    // negative tag means the object's extruder.
    if (r.Metrics == null || !r.Metrics.TryGetValue(ExtruderKey, out double e) || !(e >= 0)) {
      return null;
    }
    return (int)Math.Round(e);
  }

  // ------- split islands by tool -------
  // Slices with at most one painted extruder come back unchanged, every island on that tool (0 when unpainted).
  // Otherwise each island is intersected with the union of every tool's patches (pieces with area > 0.001 go to
  // that tool) and the unpainted rest goes to the lowest painted tool.
  public static List<(ExPolygon Poly, int Tool)> SplitIslands(LayerSlice slice) {
    List<(ExPolygon Poly, int Tool)> o = new();
    Dictionary<int, List<ExPolygon>> patches = new();
    foreach (SliceRegion rgn in slice.Regions) {
      if (RegionExtruder(rgn) is int t && rgn.Areas.Count > 0) {
        if (!patches.TryGetValue(t, out var pl)) {
          patches[t] = pl = new();
        }
        pl.AddRange(rgn.Areas);
      }
    }
    if (patches.Count <= 1) { // nothing painted, or a layer the colours never reach: every island the right tool
      int rt = patches.Count == 1 ? patches.Keys.First() : 0;
      foreach (ExPolygon p in slice.Islands) {
        o.Add((p, rt));
      }
      return o;
    }
    List<ExPolygon> allPatches = PolyOps.Union(patches.Values.SelectMany(v => v));
    int defaultTool = patches.Keys.Min();
    foreach (ExPolygon ip in slice.Islands) {
      List<ExPolygon> one = new() { ip };
      foreach (var (tool, poly) in patches.OrderBy(kv => kv.Key)) { // ascending tool order
        foreach (ExPolygon part in PolyOps.Intersection(one, PolyOps.Union(poly))) {
          if (Math.Abs(part.Area()) > 0.001) {
            o.Add((part, tool));
          }
        }
      }
      foreach (ExPolygon part in PolyOps.Difference(one, allPatches)) {
        if (Math.Abs(part.Area()) > 0.001) {
          o.Add((part, defaultTool));
        }
      }
    }
    return o;
  }

  // ------- tool of a path (per-role extruder) -------
  public static int ToolFor(ToolpathSettings s, IslandWork iw, PathRole role) {
    int e = role switch {
      PathRole.InnerPerimeter or PathRole.OuterPerimeter or PathRole.OverhangPerimeter or PathRole.Thin => s.PerimeterExtruder,
      PathRole.Infill => s.InfillExtruder,
      PathRole.TopSolid or PathRole.BottomSolid or PathRole.MiddleSolid or PathRole.InternalBridge or PathRole.ExternalBridge => s.SolidInfillExtruder,
      _ => 0
    };
    // The per-role settings count extruders from 1 with 0 meaning unset, so e - 1 gives the
    // 0-based tool; for example an InfillExtruder of 2 becomes tool 1.
    return e > 0 ? e - 1 : iw.Tool; // 0 = the island's own extruder
  }

  // ------- order a seam's paths: the current material first, then the others in ascending order -------
  // returns the material the printer stands at after the seam
  public static int OrderByTool(List<Path2> seq, int current) {
    // Travel and Custom moves are not counted as tool uses; only printing roles decide which tools
    // occur.
    List<int> tools = seq.Where(p => p.Role is not (PathRole.Custom or PathRole.Travel)).Select(p => p.Tool).Distinct().ToList();
    if (tools.Count == 0) {
      return current;
    }
    if (tools.Count == 1) {
      return tools[0];
    }
    List<int> order = new();
    if (tools.Contains(current)) {
      order.Add(current);
    }
    order.AddRange(tools.Where(t => t != current).OrderBy(t => t));
    List<Path2> res = new(seq.Count);
    foreach (int t in order) {
      res.AddRange(seq.Where(p => p.Tool == t));
    }
    seq.Clear();
    seq.AddRange(res);
    // The last tool in the order is where the nozzle ends up, so the next seam starts from it.
    return order[^1];
  }

  // ------- purge volume for changing from material @from to @to (flush matrix: row = from, column = to;
  //         without a usable entry the default flush applies) -------
  public static double Purge(ToolpathSettings s, int from, int to) {
    // The side length grows to cover out-of-range tools, so the matrix is used only when it holds
    // at least nn * nn entries; otherwise the default flush applies.
    int nn = Math.Max(s.ExtruderCount, Math.Max(from, to) + 1);
    double u = s.FlushDefault;
    // For example, with 4 extruders, from 1 to 3 reads entry 1 * 4 + 3 = 7.
    int idx = from * nn + to; // row = from, column = to
    if (from >= 0 && s.FlushMatrix.Length >= nn * nn && idx < s.FlushMatrix.Length) {
      u = s.FlushMatrix[idx];
    }
    // The minimum purge applies after the multiplier, so scaling can never go below it.
    return Math.Max(u * s.FlushMultiplier, s.MinPurge);
  }

  // ------- all tool changes of a tower-planned print, in order (first use adds the prime volume) -------
  internal sealed class Change {
    public int Group, Index, From, To;
    public double Volume;
    public bool Prime;
  }

  internal static List<Change> Changes(List<LayerGroup> groups, ToolpathSettings s, out HashSet<int> used) {
    List<Change> ch = new();
    int current = -1;
    used = new();
    for (int g = 0; g < groups.Count; g++) {
      List<Path2> paths = groups[g].Paths;
      for (int i = 0; i < paths.Count; i++) {
        Path2 p = paths[i];
        // Travel, Custom and tower paths never trigger a change, and neither does a path already
        // on the current tool.
        if (p.Role is PathRole.Travel or PathRole.Custom or PathRole.WipeTower || p.Tool == current) {
          continue;
        }
        if (used.Add(p.Tool)) {
          // The first use of each tool adds the prime volume; at the start of the print (From =
          // -1) there is no previous material to flush.
          ch.Add(new Change { Group = g, Index = i, From = current, To = p.Tool, Volume = (current >= 0 ? Purge(s, current, p.Tool) : 0) + s.PrimeVolume, Prime = true });
        } else {
          ch.Add(new Change { Group = g, Index = i, From = current, To = p.Tool, Volume = Purge(s, current, p.Tool) });
        }
        current = p.Tool;
      }
    }
    return ch;
  }

  // ------- the single printed wiping tower -------
  // One W x depth tower per layer up to the last change: every change prints purge lines in the incoming nozzle
  // (flow scaled so the lines carry the change's volume); the first change of a layer also prints the wall (plus
  // diagonals for the rib type and the brim on the first layer); a layer without changes prints the wall and,
  // unless disabled, sparse lines.
  public static void BuildTower(List<LayerGroup> groups, ToolpathSettings s, IEnumerable<ExPolygon> partsFootprint, List<string> warnings) {
    List<Change> ch = Changes(groups, s, out var used);
    if (used.Count <= 1) {
      return;
    }
    if (!s.WipeTower) {
      warnings.Add($"info: {used.Count} extruders, {ch.Count(c => c.From >= 0)} tool changes, no wipe tower (wipe_tower = 0): the nozzle is not purged between materials");
      return;
    }
    // There are at least two used tools here, so there is at least one change and Max has input.
    int lastLayer = ch.Max(c => c.Group);
    if (groups.Take(lastLayer + 1).Any(g => g.Surface.Kind != SurfaceKind.Plane || g.Members.Any(m => m.Layer.Tilted))) {
      warnings.Add("wipe tower impossible: tool changes on tilted (5-axis) layers - the table turns under a tower. Print with a single extruder and colour changes (pause / M600 at layer heights) instead, or keep the multi-material layers planar.");
      return;
    }
    LayerJob first = groups[0].Members[0].Layer;
    double w = s.SolidWidth, spH = ToolpathSettings.FlowSpacing(w, first.H) * s.TowerSpacing, W = s.TowerWidth, innerW = Math.Max(W - 3 * w, w), depth = 0;
    for (int l = 0; l <= lastLayer; l++) {
      double h = groups[l].Members[0].Layer.H;
      // Lines needed for the layer's total volume, plus one spare line per change for each block's
      // own rounding. For example, 30 mm3 at innerW 40, spacing 0.5 and h 0.2 gives 30 / 4 = 7.5,
      // so 8 lines.
      double d = Math.Ceiling(ch.Where(c => c.Group == l).Sum(c => c.Volume) / (innerW * ToolpathSettings.FlowSpacing(w, h) * h)) + ch.Count(c => c.Group == l);
      depth = Math.Max(depth, d * spH + 3 * w);
    }
    depth = Math.Max(depth, 4 * w + 2);
    // Keep-out zone: parts grown by 5 mm plus the brim width.
    List<ExPolygon> parts = PolyOps.Offset(PolyOps.Union(partsFootprint), 5 + s.TowerBrim, JoinStyle.Round, 3);
    Vec2 o = new(s.TowerX, s.TowerY);
    double rot = s.TowerRotation * Math.PI / 180, cr = Math.Cos(rot), sr = Math.Sin(rot);
    bool placed = Fits(o);
    if (!placed) { // the configured spot overlaps a part (or leaves the bed): search rings 5 mm apart in 5 degree steps
      var bb = Geo.Bounds(parts);
      // Rings start beyond the farthest part coordinate (at least 10 mm) and stop inside the 125
      // mm bed radius.
      for (double r0 = bb.IsEmpty ? 10 : Math.Max(10, Math.Max(Math.Max(Math.Abs(bb.MinX), Math.Abs(bb.MaxX)), Math.Max(Math.Abs(bb.MinY), Math.Abs(bb.MaxY)))); r0 < 125 && !placed; r0 += 5) {
        for (int k = 0; k < 72 && !placed; k++) {
          double a1 = k * 5 * Math.PI / 180;
          // Shifts the candidate by half the tower so the unrotated tower centre sits on the ring.
          Vec2 cand = new Vec2(r0 * Math.Cos(a1), r0 * Math.Sin(a1)) - new Vec2(W / 2, depth / 2);
          if (Fits(cand)) {
            o = cand;
            placed = true;
          }
        }
      }
      if (!placed) {
        warnings.Add($"wipe tower: no free {W:F0} x {depth:F0} mm spot on the bed clear of the parts - no tower");
        return;
      }
      warnings.Add($"info: wipe tower moved to x {o.X:F1} y {o.Y:F1} (the configured spot overlaps a part)");
    }
    double purge = 0;
    for (int l = 0; l <= lastLayer; l++) {
      LayerGroup g = groups[l];
      LayerJob L = g.Members[0].Layer;
      ToolpathSettings S = g.Members[0].Obj.S;
      double h = L.H, sp2 = ToolpathSettings.FlowSpacing(w, h);
      double speed = L.First ? S.FirstLayerSpeed : S.SolidSpeed;
      List<(int Index, List<Path2> blk)> placed2 = new();
      double x = w;
      foreach (Change c in ch.Where(c => c.Group == l).OrderBy(c => c.Index)) {
        int n = (int)Math.Ceiling(c.Volume / (innerW * sp2 * h));
        List<Path2> blk = Blk(x, n, c.To, spH);
        double len = blk.Sum(p => p.Length() * sp2 * h);
        if (len > 1e-9) {
          foreach (Path2 p in blk) {
            // Rescales flow so the lines extrude exactly the change's volume, even when Blk
            // clipped lines at the wall.
            p.Flow = c.Volume / len;
          }
        }
        purge += blk.Sum(p => p.Length() * sp2 * h * p.Flow);
        // Each change gets its own band further along, so the blocks of one layer do not overlap.
        x += n * spH;
        List<Path2> seq = new(blk);
        if (placed2.Count == 0) {
          // Only the layer's first change prints the wall, brim and diagonals, in the tower
          // extruder if one is set, else the incoming tool.
          seq.AddRange(Crossing(s.TowerExtruder > 0 ? s.TowerExtruder - 1 : c.To));
        }
        placed2.Add((c.Index, seq));
      }
      if (placed2.Count == 0) { // a single-material layer keeping the tower alive in the last used nozzle
        // A layer with no printing paths falls back to tool 0.
        int t = g.Paths.LastOrDefault(p => p.Role is not (PathRole.Travel or PathRole.Custom))?.Tool ?? 0;
        if (s.TowerExtruder > 0) {
          t = s.TowerExtruder - 1;
        }
        List<Path2> sq = Crossing(t);
        if (!s.WipeTowerNoSparse) {
          // Sparse lines use four times the purge spacing.
          sq.AddRange(Blk(w, (int)((depth - 2 * w) / (4 * spH)), t, 4 * spH));
        }
        placed2.Add((g.Paths.Count, sq));
      }
      // Inserting from the highest index down keeps the smaller stored indices valid.
      foreach ((int idx, List<Path2> seq) in placed2.OrderByDescending(b => b.Index)) {
        if (seq.Count == 0) {
          continue;
        }
        int at = Math.Min(idx, g.Paths.Count);
        // The removed connecting move is replaced by retracting hops to and from the tower.
        if (at > 0 && at < g.Paths.Count && g.Paths[at - 1].Role == PathRole.Custom) { // the preceding connecting move gives way to the tower hops
          at--;
          g.Paths.RemoveAt(at);
        }
        List<Path2> ins = new();
        if (at > 0) {
          // Each hop carries the tool of the path it leads into.
          ins.Add(new Path2 { Role = PathRole.Custom, Pts = new() { g.Paths[at - 1].End, seq[0].Start }, Retract = true, Tool = seq[0].Tool, Obj = -1 });
        }
        for (int i = 0; i < seq.Count; i++) {
          if (i > 0) {
            ins.Add(new Path2 { Role = PathRole.Custom, Pts = new() { seq[i - 1].End, seq[i].Start }, Retract = false, Tool = seq[i].Tool, Obj = -1 });
          }
          ins.Add(seq[i]);
        }
        if (at < g.Paths.Count) {
          ins.Add(new Path2 { Role = PathRole.Custom, Pts = new() { seq[^1].End, g.Paths[at].Start }, Retract = true, Tool = g.Paths[at].Tool, Obj = -1 });
        }
        g.Paths.InsertRange(at, ins);
      }
      continue;

      // These local functions capture this layer's L, h, sp2 and speed.
      List<Path2> Crossing(int tool) {
        List<Path2> r = new() { Wal(new List<Vec2> { Place(w / 2, w / 2), Place(W - w / 2, w / 2), Place(W - w / 2, depth - w / 2), Place(w / 2, depth - w / 2) }, tool, true) };
        if (s.TowerWallType == "rib") {
          r.Add(Wal(new List<Vec2> { Place(w, w), Place(W - w, depth - w) }, tool));
          r.Add(Wal(new List<Vec2> { Place(W - w, w), Place(w, depth - w) }, tool));
        }
        if (L.First && s.TowerBrim > 0) {
          // Brim rings step outward by one line spacing until they reach TowerBrim.
          for (double inset = sp2; inset <= s.TowerBrim + 1e-9; inset += sp2) {
            r.Add(Wal(new List<Vec2> { Place(-inset + w / 2, -inset + w / 2), Place(W + inset - w / 2, -inset + w / 2), Place(W + inset - w / 2, depth + inset - w / 2), Place(-inset + w / 2, depth + inset - w / 2) }, tool, true));
          }
        }
        return r;
      }

      Path2 Wal(List<Vec2> pts, int tool, bool closed = false) => new Path2 { Role = PathRole.WipeTower, Pts = pts, Closed = closed, Width = w, Height = h, Speed = speed, Flow = L.First ? S.FirstLayerFlow : 1, Tool = tool, Obj = -1 };

      List<Path2> Blk(double y0, int lines, int tool, double spacing) {
        List<Vec2> pts = new();
        bool fwd = true;
        for (int i = 0; i < lines; i++) {
          double y = y0 + spacing * (i + 0.5);
          // Lines past the inner wall are dropped, so a block never leaves the tower.
          if (y > depth - w) {
            break;
          }
          Vec2 a = Place(1.5 * w, y), b = Place(1.5 * w + innerW, y);
          if (fwd) {
            pts.Add(a);
            pts.Add(b);
          } else {
            pts.Add(b);
            pts.Add(a);
          }
          fwd = !fwd;
        }
        // A single point cannot form a path, so too few lines yield no path at all.
        if (pts.Count < 2) {
          return new();
        }
        return new List<Path2> { Wal(pts, tool) };
      }
    }
    warnings.Add($"info: wipe tower {W:F0} x {depth:F1} mm at x {o.X:F1} y {o.Y:F1}, {lastLayer + 1} layers, {ch.Count(c => c.From >= 0)} tool changes, purge {ch.Sum(c => c.Volume):F0} mm3 (purge lines {purge:F0} mm3)");
    return;

    List<ExPolygon> At(Vec2 origin, double grow) { // the tower rectangle rotated about its corner at origin, grown by grow
      Vec2 Corner(double x, double y) => origin + new Vec2(x * cr - y * sr, x * sr + y * cr);
      return new() { new ExPolygon { Contour = new(new[] { Corner(-grow, -grow), Corner(W + grow, -grow), Corner(W + grow, depth + grow), Corner(-grow, depth + grow) }) } };
    }

    Vec2 Place(double x, double y) => o + new Vec2(x * cr - y * sr, x * sr + y * cr);

    bool Fits(Vec2 origin) {
      // Every grown corner must lie within 125 mm of the origin.
      return PolyOps.Intersection(At(origin, s.TowerBrim), parts).Count == 0
             && At(origin, s.TowerBrim)[0].Contour.Points.All(p => p.Length <= 125); // the bed is 250 mm around the active origin
    }
  }
}
