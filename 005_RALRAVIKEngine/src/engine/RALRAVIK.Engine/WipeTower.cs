using System.Globalization;
using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine;

/// <summary>
/// The multi-color wipe tower's footprint, for the viewer: where it stands on the bed and how
/// much material it holds.
/// </summary>
/// <param name="MinX">Footprint's left edge, XY model mm; width runs to the right.</param>
/// <param name="MinY">Footprint's front edge; depth runs back.</param>
/// <param name="Width">X extent.</param>
/// <param name="Depth">Y extent.</param>
/// <param name="MinZ">Lowest tower point.</param>
/// <param name="MaxZ">Highest tower point.</param>
/// <param name="Layers">Tower layers actually printed; 0 for an estimate.</param>
/// <param name="VolumeMm3">Total extruded volume, mm3.</param>
public sealed record WipeTowerInfo(
        double MinX, double MinY, double Width, double Depth,
        double MinZ, double MaxZ, int Layers, double VolumeMm3)
{
    public double CenterX => MinX + Width / 2;
    public double CenterY => MinY + Depth / 2;

    public override string ToString() =>
            FormattableString.Invariant(
            $"wipe tower: {Width:0.0} x {Depth:0.0} mm at x {MinX:0.0} .. {MinX + Width:0.0}, y {MinY:0.0} .. {MinY + Depth:0.0}, z {MinZ:0.00} .. {MaxZ:0.00} ({Layers} layers, {VolumeMm3:0} mm3)");

    /// <summary>
    /// Where the tower will stand, before it is sliced: its width from the profile, its depth
    /// from the prime and purge volumes the tool changes need (flush volume matrix, multiplier,
    /// default and minimal purge), grown by the brim and turned by the tower's rotation angle
    /// about wipe_tower_x/wipe_tower_y. Needs at least two tools for any purge depth.
    /// </summary>
    /// <param name="effective">The effective profile.</param>
    /// <param name="tools">Project tools; with extruder_count it sets the matrix size.</param>
    public static WipeTowerInfo Estimate(ConfigSet effective, int tools)
    {
        //   a line's effective depth, never less than a quarter of its width
        double Span(double width, double height) =>
                Math.Max(width - height * (1 - Math.PI / 4), width * 0.25);

        ConfigSet c = effective;
        double nozzle = Cfg.F(c, "nozzle_diameter", 0.4);
        if (nozzle <= 0) nozzle = 0.4;
        double lineElsewhere = Cfg.Width(c, "line_width", nozzle, 1.125 * nozzle);
        double line = Cfg.Width(c, "solid_infill_line_width", nozzle, lineElsewhere);
        double layer = Cfg.F(c, "layer_height", 0.2);
        double firstLayer = Cfg.Abs(c, "first_layer_height", layer, layer);
        if (firstLayer <= 0) firstLayer = layer;

        double width = Math.Max(5, Cfg.F(c, "wipe_tower_width", 50));
        double ribWidth = Math.Max(width - 3 * line, line);
        // The spacing percent is held to 50..300, then made a factor, so 100 gives 1.
        double spacing = Math.Clamp(Cfg.F(c, "wipe_tower_extra_spacing", 100), 50, 300) / 100;
        double brim = Math.Max(0, Cfg.F(c, "wipe_tower_brim_width", 2));

        // For example, a 0.45 mm line on a 0.2 mm first layer spans 0.45 - 0.2 * 0.2146, about
        // 0.407 mm.
        double wallPitch = Span(line, firstLayer) * spacing;
        double firstColumn = Span(line, firstLayer);
        double wipeLine = Span(line, layer);

        int toolCount = Math.Max(1, tools);
        // The matrix is at least as wide as the tools in use, so extruder_count can only widen it.
        int matrixSize = Math.Max((int) Math.Round(Cfg.F(c, "extruder_count", 1)), toolCount);
        double prime = Math.Max(0, Cfg.F(c, "prime_volume", 45));
        double mult = Math.Max(0, Cfg.F(c, "flush_multiplier", 1));
        double def = Math.Max(0, Cfg.F(c, "flush_volume_default", 140));
        double min = Math.Max(0, Cfg.F(c, "filament_minimal_purge_on_wipe_tower", 15));
        string[] text = (c.Raw("flush_volumes_matrix") ?? "")
                .Split(new[] { ',', ';', ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        double[] matrix = text
                .Select(t => double.TryParse(t.Trim().Trim('"'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN)
                .Where(v => !double.IsNaN(v))
                .ToArray();
        double Purge(int from, int to)
        {
            double volume = def;
            int cell = from * matrixSize + to;
            // The matrix is used only when it holds a full matrixSize by matrixSize grid, read
            // with one row per source tool. Otherwise every tool change gets the default volume.
            if (from >= 0 && matrix.Length >= matrixSize * matrixSize && cell < matrix.Length) volume = matrix[cell];
            // The multiplier is applied before the floor, so a zero cell still purges the minimal
            // volume.
            return Math.Max(volume * mult, min);
        }

        // This is the single-tool depth, and the purge depths below never go under it.
        double depth = 4 * line + 2;
        if (toolCount > 1)
        {
            double prime0 = prime;
            // The first layer primes every tool and purges each change from tool 0 upward in
            // order. With two tools and the defaults this is 45 + 140 + 45 = 230 mm3.
            for (int to = 1; to < toolCount; to++) prime0 += Purge(to - 1, to) + prime;
            // The depth is the rows needed for that volume plus one wall per tool, each at the
            // wall pitch, plus three lines of edge.
            depth = Math.Max(depth, (Math.Ceiling(prime0 / (ribWidth * firstColumn * firstLayer))
                    + toolCount) * wallPitch + 3 * line);
            var flushes = new List<double>();
            for (int from = 0; from < toolCount; from++)
                for (int to = 0; to < toolCount; to++)
                    if (from != to) flushes.Add(Purge(from, to));
            // This sums the largest toolCount - 1 flushes over all ordered tool pairs, the
            // heaviest purge any order of tool changes could ask for.
            double wipe = flushes.OrderByDescending(x => x).Take(toolCount - 1).Sum();
            depth = Math.Max(depth, (Math.Ceiling(wipe / (ribWidth * wipeLine * layer))
                    + (toolCount - 1)) * wallPitch + 3 * line);
        }

        // The brim is cut down to whole first-layer lines. The epsilon keeps an exact multiple
        // from flooring one line short.
        double footprint = brim > 0 ? Math.Floor(brim / firstColumn + 1e-9) * firstColumn : 0;
        double angle = Cfg.F(c, "wipe_tower_rotation_angle", 0) * Math.PI / 180;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double x = Cfg.F(c, "wipe_tower_x", 60), y = Cfg.F(c, "wipe_tower_y", 60);

        //     the origin is the footprint's bottom-left corner until the rotation turns it
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        // The four corners are rotated about (x, y) and boxed to give the axis-aligned footprint.
        foreach (var (dx, dy) in new[] { (-footprint, -footprint), (width + footprint, -footprint),
                (width + footprint, depth + footprint), (-footprint, depth + footprint) })
        {
            double px = x + dx * cos - dy * sin, py = y + dx * sin + dy * cos;
            minX = Math.Min(minX, px);
            maxX = Math.Max(maxX, px);
            minY = Math.Min(minY, py);
            maxY = Math.Max(maxY, py);
        }
        // An estimate carries no Z, layer count or volume.
        return new WipeTowerInfo(minX, minY, maxX - minX, maxY - minY, 0, 0, 0, 0);
    }

    /// <summary>
    /// The tower in the model being viewed, from its extrusions; null when the model has none.
    /// </summary>
    public static WipeTowerInfo? Of(SlicedModel m)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue;
        double x1 = double.MinValue, y1 = double.MinValue;
        double z0 = double.MaxValue, z1 = double.MinValue;
        double volume = 0;
        int layers = 0;
        foreach (LayerToolpaths layer in m.Layers)
        {
            bool seen = false;
            foreach (ExtrusionPath p in layer.Paths)
            {
                if (p.Role != PathRole.WipeTower || p.Points.Count == 0) continue;
                seen = true;
                double r = p.Width / 2;
                for (int i = 0; i < p.Points.Count; i++)
                {
                    var v = p.Points[i].P;
                    // Each point is widened by half the path width, while Z comes from the points
                    // alone.
                    x0 = Math.Min(x0, v.X - r);
                    x1 = Math.Max(x1, v.X + r);
                    y0 = Math.Min(y0, v.Y - r);
                    y1 = Math.Max(y1, v.Y + r);
                    z0 = Math.Min(z0, v.Z);
                    z1 = Math.Max(z1, v.Z);
                }
                volume += p.Length() * p.Width * p.Height * p.FlowFactor;
            }

            // Only layers with at least one non-empty tower path are counted.
            if (seen) layers++;
        }

        return layers == 0 ? null : new WipeTowerInfo(x0, y0, x1 - x0, y1 - y0, z0, z1, layers, volume);
    }
}
