/*
 * Holds an Nx×Ny grid of control values spaced Cell apart from (X0, Y0) and evaluates a uniform
 * cubic B-spline surface over it. Value and Gradient both call Locate to find the cell and local
 * coordinates, then Basis to weight the 4×4 surrounding controls, and Ctl clamps indices so edge
 * controls repeat past the border. MaxSlope scans the gradient on a quarter-cell lattice.
 * FromFunction and DistanceTo build grids by sampling a function at the nodes, and LowerLipschitz
 * lowers a raw value array in place so neighbouring nodes differ only by a bounded step.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Geometry;

/// Control grid of a C² cubic B-spline height field, with analytic gradient, a sampled slope bound
/// and a Lipschitz lowering of control values.
public sealed class HeightField
{
    public double X0 { get; }
    public double Y0 { get; }
    public double Cell { get; }
    public int Nx { get; }
    public int Ny { get; }
    public double[] C { get; }
    public HeightField(double x0, double y0, double cell, int nx, int ny, double[] control)
    {
        // Two nodes per axis are the least that gives Locate a cell from i to i+1. The control
        // array is stored as given, not copied, so later writes by the caller change the field.
        if (nx < 2 || ny < 2 || control.Length != nx * ny) throw new ArgumentException("bad height field grid");
        (X0, Y0, Cell, Nx, Ny, C) = (x0, y0, cell, nx, ny, control);
    }
    /// <summary>
    /// Spans the first to the last node. Example: X0 = 0, Cell = 2, Nx = 6 gives x from 0 to 10.
    /// </summary>
    public Box2 Box => new(new(X0, Y0), new(X0 + (Nx - 1) * Cell, Y0 + (Ny - 1) * Cell));
    /// Uniform cubic B-spline basis and first derivative at local coordinate t∈[0,1).
    private static void Basis(double t, Span<double> b, Span<double> d)
    {
        // The four weights sum to 1, and d holds their derivatives with respect to t. Example: at
        // t = 0, b = (1/6, 4/6, 1/6, 0) and d = (−1/2, 0, 1/2, 0), so the surface at a node blends
        // its neighbours rather than passing through the node's own control value.
        double tt = 1 - t, t2 = t * t, t3 = t2 * t;
        b[0] = tt * tt * tt / 6;
        b[1] = (3 * t3 - 6 * t2 + 4) / 6;
        b[2] = (-3 * t3 + 3 * t2 + 3 * t + 1) / 6;
        b[3] = t3 / 6;
        d[0] = -tt * tt / 2;
        d[1] = (3 * t2 - 4 * t) / 2;
        d[2] = (-3 * t2 + 2 * t + 1) / 2;
        d[3] = t2 / 2;
    }
    private void Locate(double x, double y, out int i, out int j, out double tx, out double ty,
        out bool outX, out bool outY)
    {
        // Works in cell units. The out flags are set before clamping, so Gradient can tell when a
        // point moved onto the border.
        double fx = (x - X0) / Cell, fy = (y - Y0) / Cell;
        outX = fx < 0 || fx > Nx - 1;
        outY = fy < 0 || fy > Ny - 1;
        fx = Math.Clamp(fx, 0, Nx - 1);
        fy = Math.Clamp(fy, 0, Ny - 1);
        // Capping at Nx−2 keeps a point exactly on the last node in the last cell with t = 1, not
        // one cell past the grid. Example: Nx = 5, fx = 4 gives i = 3 and tx = 1.
        i = Math.Min((int)fx, Nx - 2);
        j = Math.Min((int)fy, Ny - 2);
        tx = fx - i;
        ty = fy - j;
    }
    /// <summary>
    /// Clamping lets the stencil i−1 to i+2 reach one node past either edge and reuse the edge
    /// value there.
    /// </summary>
    private double Ctl(int i, int j) => C[Math.Clamp(j, 0, Ny - 1) * Nx + Math.Clamp(i, 0, Nx - 1)];
    /// The field value; outside the grid the nearest edge value.
    public double Value(double x, double y)
    {
        // Clamped coordinates make any outside point take the value of the nearest point on the
        // box border.
        Locate(x, y, out int i, out int j, out double tx, out double ty, out _, out _);
        Span<double> bx = stackalloc double[4], dx = stackalloc double[4], by = stackalloc double[4], dy = stackalloc double[4];
        Basis(tx, bx, dx);
        Basis(ty, by, dy);
        double v = 0;
        // Tensor product of the x and y weights over the 4×4 controls from (i−1, j−1) to (i+2,
        // j+2).
        for (int q = 0; q < 4; q++)
        for (int p = 0; p < 4; p++)
            v += bx[p] * by[q] * Ctl(i - 1 + p, j - 1 + q);
        return v;
    }
    /// Analytic gradient in mm; each component is zero where the point lies outside the grid along that axis.
    public Vec2 Gradient(double x, double y)
    {
        Locate(x, y, out int i, out int j, out double tx, out double ty, out bool outX, out bool outY);
        Span<double> bx = stackalloc double[4], dx = stackalloc double[4], by = stackalloc double[4], dy = stackalloc double[4];
        Basis(tx, bx, dx);
        Basis(ty, by, dy);
        double fx = 0, fy = 0;
        for (int q = 0; q < 4; q++)
        for (int p = 0; p < 4; p++)
        {
            double c = Ctl(i - 1 + p, j - 1 + q);
            fx += dx[p] * by[q] * c;
            fy += bx[p] * dy[q] * c;
        }
        // Derivatives with respect to t are per cell, so dividing by Cell gives units per mm. An
        // axis that was clamped in Locate does not move with the point there, so its component is
        // set to zero.
        return new((outX ? 0 : fx / Cell), (outY ? 0 : fy / Cell));
    }
    /// <summary>
    /// Takes the largest gradient length over a lattice of four steps per cell, nodes included.
    /// Example: Nx = 3 gives 9 samples per row. Points between samples are not checked. Each row
    /// writes only its own slot, so the parallel loop shares nothing.
    /// </summary>
    public double MaxSlope()
    {
        int sx = (Nx - 1) * 4 + 1, sy = (Ny - 1) * 4 + 1;
        double[] rows = new double[sy];
        Parallel.For(0, sy, j =>
        {
            double m = 0, v = Y0 + j * Cell / 4;
            for (int i = 0; i < sx; i++) m = Math.Max(m, Gradient(X0 + i * Cell / 4, v).Length);
            rows[j] = m;
        });
        return rows.Max();
    }
    /// <summary>
    /// The spline is linear in its controls, so value and gradient both scale by k.
    /// </summary>
    public HeightField Scaled(double k) => new(X0, Y0, Cell, Nx, Ny, C.Select(v => v * k).ToArray());
    /// Control grid sampled from a function over the box.
    public static HeightField FromFunction(Box2 box, double cell, Func<double, double, double> f)
    {
        // Nodes sit exactly cell apart from box.Min, so the last node can lie beyond box.Max.
        // Example: width 10, cell 3 gives ceil(3.33) + 1 = 5 nodes at 0, 3, 6, 9 and 12.
        int nx = Math.Max(2, (int)Math.Ceiling(box.Width / cell) + 1), ny = Math.Max(2, (int)Math.Ceiling(box.Height / cell) + 1);
        double[] c = new double[nx * ny];
        Parallel.For(0, ny, j =>
        {
            // f runs concurrently across rows, so it must tolerate parallel calls.
            for (int i = 0; i < nx; i++) c[j * nx + i] = f(box.Min.X + i * cell, box.Min.Y + j * cell);
        });
        return new HeightField(box.Min.X, box.Min.Y, cell, nx, ny, c);
    }
    /// Unsigned distance to a region sampled at grid resolution, 0 inside.
    public static HeightField DistanceTo(IReadOnlyList<ExPolygon> region, Box2 box, double cell)
    {
        // Every ring, both the contour and its holes, contributes all its edges, and the modulo
        // adds the closing edge from the last point back to the first.
        List<(Vec2 A, Vec2 B)> segs = [];
        foreach (ExPolygon e in region)
            foreach (Polygon2 ring in e.Holes.Prepend(e.Contour))
            {
                for (int i = 0, n = ring.Points.Count; i < n; i++)
                    segs.Add((ring.Points[i], ring.Points[(i + 1) % n]));
            }
        return FromFunction(box, cell, (x, y) =>
        {
            Vec2 p = new(x, y);
            // A point outside every polygon gets its distance to the nearest boundary edge. With
            // an empty region there are no segments, so the value stays double.MaxValue.
            if (Poly2.Contains(region, p)) return 0;
            double m = double.MaxValue;
            foreach ((Vec2 a, Vec2 b) in segs)
                m = Math.Min(m, Poly2.SegDist(p, a, b));
            return m;
        });
    }
    /// Pointwise lowering so neighbours differ by at most a on grid axes and a√2 on grid diagonals (four forward/backward sweeps).
    public static void LowerLipschitz(double[] v, int nx, int ny, double cell, double k)
    {
        // a bounds the step between axis neighbours and b = a√2 the step between diagonal ones.
        // Each forward sweep pulls a node down from its left, up-left, up and up-right neighbours,
        // which have already been visited, and each backward sweep uses the mirrored neighbours.
        // Taking the min means values only ever fall. Example in one row with a = 1: [5, 0, 5]
        // becomes [1, 0, 1].
        double a = k * cell / 1.0824, b = a * Math.Sqrt(2);
        for (int pass = 0; pass < 4; pass++)
        {
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    int q = j * nx + i;
                    double m = v[q];
                    if (i > 0) m = Math.Min(m, v[q - 1] + a);
                    if (j > 0)
                    {
                        m = Math.Min(m, v[q - nx] + a);
                        if (i > 0) m = Math.Min(m, v[q - nx - 1] + b);
                        if (i < nx - 1) m = Math.Min(m, v[q - nx + 1] + b);
                    }
                    v[q] = m;
                }
            for (int j = ny - 1; j >= 0; j--)
                for (int i = nx - 1; i >= 0; i--)
                {
                    int q = j * nx + i;
                    double m = v[q];
                    if (i < nx - 1) m = Math.Min(m, v[q + 1] + a);
                    if (j < ny - 1)
                    {
                        m = Math.Min(m, v[q + nx] + a);
                        if (i < nx - 1) m = Math.Min(m, v[q + nx + 1] + b);
                        if (i > 0) m = Math.Min(m, v[q + nx - 1] + b);
                    }
                    v[q] = m;
                }
        }
    }
}
