using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>Enclosed air in the part: the holes of horizontal cross-sections one step apart, joined where
/// they overlap from one level to the next. A group of holes that never meets the air outside the part on
/// the level above or below is a sealed cavity.</summary>
internal sealed class CavityFinder
{
    private readonly double _z0, _dz;
    private readonly List<ExPolygon>[] _holes;             // per level: each hole as an area of its own
    private readonly int[][] _group;                       // per level and hole: the group it belongs to
    private readonly Dictionary<int, double> _sealed = new();  // sealed groups: their volume in mm³

    public CavityFinder(PlanarSlicer slicer, double zMin, double zMax, double dz)
    {
        _z0 = zMin; _dz = dz;
        int n = Math.Max(1, (int)Math.Ceiling((zMax - zMin) / dz));
        var filled = new List<ExPolygon>[n];
        _holes = new List<ExPolygon>[n];
        Parallel.For(0, n, i =>
        {
            var s = slicer.Slice(zMin + (i + 0.5) * dz);
            filled[i] = s.Select(e => new ExPolygon { Contour = e.Contour }).ToList();
            _holes[i] = s.SelectMany(e => e.Holes)
                .Select(h => new ExPolygon { Contour = new Polygon2(h.Points.AsEnumerable().Reverse()) }).ToList();
        });
        var first = new int[n + 1];
        for (int i = 0; i < n; i++) first[i + 1] = first[i] + _holes[i].Count;
        var parent = Enumerable.Range(0, first[n]).ToArray();
        var open = new bool[first[n]];
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        for (int i = 0; i < n; i++)
            for (int a = 0; a < _holes[i].Count; a++)
            {
                List<ExPolygon> h = [_holes[i][a]];
                open[first[i] + a] = i == 0 || i == n - 1
                    || !Geo2.Empty(PolyOps.Difference(h, filled[i - 1])) || !Geo2.Empty(PolyOps.Difference(h, filled[i + 1]));
                if (i + 1 < n)
                    for (int b = 0; b < _holes[i + 1].Count; b++)
                        if (!Geo2.Empty(PolyOps.Intersection(h, [_holes[i + 1][b]])))
                            parent[Find(first[i] + a)] = Find(first[i + 1] + b);
            }
        var openGroup = new HashSet<int>();
        for (int x = 0; x < open.Length; x++) if (open[x]) openGroup.Add(Find(x));
        _group = new int[n][];
        for (int i = 0; i < n; i++)
        {
            _group[i] = new int[_holes[i].Count];
            for (int a = 0; a < _holes[i].Count; a++)
            {
                int g = _group[i][a] = Find(first[i] + a);
                if (!openGroup.Contains(g)) _sealed[g] = _sealed.GetValueOrDefault(g) + _holes[i][a].Area() * dz;
            }
        }
    }

    /// <summary>The group of the hole that holds p on p's level; -1 when p is not in a hole.</summary>
    private int Group(Vec3 p)
    {
        int i = (int)Math.Floor((p.Z - _z0) / _dz);
        if (i < 0 || i >= _holes.Length) return -1;
        for (int a = 0; a < _holes[i].Count; a++)
            if (Geo2.Inside(_holes[i][a], p.XY)) return _group[i][a];
        return -1;
    }

    /// <summary>True when p lies in a hole of the cross-section on its level (air walled in all round).</summary>
    public bool InHoleOfLayer(Vec3 p) => Group(p) >= 0;

    /// <summary>The volume of the sealed cavity that holds p; negative when p is not in a sealed cavity.</summary>
    public double SealedAt(Vec3 p) => _sealed.TryGetValue(Group(p), out double v) ? v : -1;
}
