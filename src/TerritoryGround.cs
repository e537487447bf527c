using System;
using System.Text;
using UnityEngine;
using System.Collections.Generic;

namespace TerroritySmellatory;

/// <summary>
/// The ground a territory covers: every footprint ever drawn on it, as one set ("compound ground").
/// </summary>
/// <remarks>
/// <para>
/// The first is always present and is named, so the common single-shape territory needs no list and
/// no allocation; the collection is there for territories with more footprints and nothing else pays.
/// </para>
/// <para>
/// A territory with nothing in the list is its one shape.
/// </para>
/// </remarks>
public readonly struct TerritoryGround
{
    private readonly TerritoryShape _first;
    /// <summary>
    /// Null and empty both mean the ground is the first shape alone, and every reader checks for
    /// null before touching the list.
    /// </summary>
    private readonly List<TerritoryShape> _more;

    /// <summary>A territory's ground: its own shape plus any extra footprints.</summary>
    public TerritoryGround(TerritoryShape first, List<TerritoryShape> more)
    {
        _first = first;
        _more = more;
    }

    /// <summary>How many footprints cover this ground.</summary>
    public int Count => 1 + (_more?.Count ?? 0);

    /// <summary>True when the ground is more than the territory's own one shape.</summary>
    public bool IsCompound => _more != null && _more.Count > 0;

    /// <summary>
    /// The footprint at <paramref name="i"/>, <c>0..Count-1</c>, the first being the territory's own.
    /// </summary>
    public TerritoryShape this[int i] => i == 0 ? _first : _more[i - 1];

    /// <summary>True when the point is inside any part of the ground.</summary>
    public bool Contains(Vector3 p)
    {
        return PartAt(p) >= 0;
    }

    /// <summary>
    /// The index of the first footprint a point is inside, or <c>-1</c>.
    /// </summary>
    public int PartAt(Vector3 p)
    {
        // Parts are tried in index order, so where footprints overlap the lower index wins, the
        // territory's own shape first.
        if (_first.Contains(p))
        {
            return 0;
        }

        if (_more != null)
        {
            for (var i = 0; i < _more.Count; i++)
            {
                if (_more[i].Contains(p))
                {
                    return i + 1;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// How far the point is from this ground: <c>0</c> inside it, otherwise the distance to the
    /// nearest of its parts.
    /// </summary>
    public float DistanceOutside(Vector3 p)
    {
        var best = _first.DistanceOutside(p);
        if (_more != null)
        {
            // The loop stops once best reaches 0, since no part can be nearer than inside. If
            // every part is empty the result stays float.MaxValue.
            for (var i = 0; i < _more.Count && best > 0f; i++)
            {
                best = Mathf.Min(best, _more[i].DistanceOutside(p));
            }
        }

        return best;
    }

    /// <summary>True when any part of the ground overlaps a disc of <paramref name="radius"/> around the point.</summary>
    public bool Overlaps(Vector3 p, float radius)
    {
        if (_first.Overlaps(p, radius))
        {
            return true;
        }

        if (_more != null)
        {
            for (var i = 0; i < _more.Count; i++)
            {
                if (_more[i].Overlaps(p, radius))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>True when any part of the ground wholly contains a disc of <paramref name="radius"/> around the point.</summary>
    public bool ContainsCircle(Vector3 p, float radius)
    {
        if (_first.ContainsCircle(p, radius))
        {
            return true;
        }

        if (_more != null)
        {
            for (var i = 0; i < _more.Count; i++)
            {
                if (_more[i].ContainsCircle(p, radius))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when the point is covered by no footprint besides <paramref name="part"/> itself.
    /// </summary>
    /// <remarks>
    /// The caller says which footprint resolved the point, so that footprint is left out of the test.
    /// </remarks>
    public bool OnOuterEdge(int part, Vector3 p)
    {
        // Part 0 is skipped only when it is the one named. With part -1 nothing is skipped, so the
        // result is true only where no footprint covers the point.
        if (part != 0 && _first.Contains(p))
        {
            return false;
        }

        if (_more != null)
        {
            for (var i = 0; i < _more.Count; i++)
            {
                if (i + 1 != part && _more[i].Contains(p))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>The largest half-extent of any part.</summary>
    public float MaxHalfExtent
    {
        get
        {
            var max = Mathf.Max(_first.HalfX, _first.HalfZ);
            if (_more != null)
            {
                for (var i = 0; i < _more.Count; i++)
                {
                    max = Mathf.Max(max, Mathf.Max(_more[i].HalfX, _more[i].HalfZ));
                }
            }

            return max;
        }
    }

    /// <summary>
    /// The ground's horizontal axis-aligned bounds - the union of every part's box.
    /// </summary>
    public void Bounds(out float minX, out float minZ, out float maxX, out float maxZ)
    {
        // Starts from the first part's box, so a ground with no extra parts returns it unchanged.
        _first.Bounds(out minX, out minZ, out maxX, out maxZ);
        if (_more == null)
        {
            return;
        }

        for (var i = 0; i < _more.Count; i++)
        {
            _more[i].Bounds(out var x0, out var z0, out var x1, out var z1);
            minX = Mathf.Min(minX, x0);
            minZ = Mathf.Min(minZ, z0);
            maxX = Mathf.Max(maxX, x1);
            maxZ = Mathf.Max(maxZ, z1);
        }
    }

    /// <summary>
    /// The area the ground covers - each square point counted once, wherever parts overlap.
    /// </summary>
    /// <remarks>
    /// A ground of one part returns that part's exact area; a compound ground is measured by
    /// sampling cross-sections along z and merging the parts' spans in each.
    /// </remarks>
    public float MeasureArea()
    {
        if (!IsCompound)
        {
            // An empty footprint measures 0 rather than reaching its Area.
            return _first.IsEmpty ? 0f : _first.Area;
        }

        var n = Count;
        var active = 0;

        // Corners once per part and not per row.
        var corners = new Vector3[n * 4];
        var lo = new float[n];
        var hi = new float[n];
        var order = new int[n];
        for (var i = 0; i < n; i++)
        {
            var part = this[i];
            // Empty parts take no slot: they never open a band or add a span, and active ends as
            // the number of non-empty parts.
            if (part.IsEmpty)
            {
                continue;
            }

            // lo is written by sorted slot so Array.Sort can carry order with it; hi is written by
            // part index and is always read as hi[order[slot]].
            part.Bounds(out _, out lo[active], out _, out hi[i]);
            order[active++] = i;
            // A circle's row span is its chord from centre and radius, so only boxes need corners;
            // a circle's four slots stay unset and unread.
            if (part.Kind != TerritoryShapeKind.Circle)
            {
                for (var k = 0; k < 4; k++)
                {
                    corners[i * 4 + k] = part.Corner(k);
                }
            }
        }

        // Sorts the first active starts ascending and reorders order alongside, so order[k] is the
        // part whose z range begins k-th.
        Array.Sort(lo, order, 0, active);

        // The parts open in the z band being measured.
        var open = new int[n];
        var x0s = new float[n];
        var x1s = new float[n];

        // Summed in double so many small rows don't lose precision.
        double area = 0;
        var next = 0;
        while (next < active)
        {
            var bottom = lo[next];
            var top = hi[order[next]];
            var live = 0;

            // Gather every part whose z range overlaps the band, growing the band as parts join.
            while (next < active && (live == 0 || lo[next] <= top))
            {
                open[live++] = order[next];
                top = Mathf.Max(top, hi[order[next]]);
                next++;
            }

            var height = top - bottom;
            if (height > 0f)
            {
                // Centre-sampled rows.
                var dz = height / AreaRows;
                for (var r = 0; r < AreaRows; r++)
                {
                    // Each row stands for a strip dz tall and samples its middle. For a band from
                    // z 0 to 10, dz is 10/1024 and the first row is at about 0.0049.
                    var z = bottom + (r + 0.5f) * dz;

                    // Spans kept sorted by start as they are inserted, then merged in one pass.
                    var spans = 0;
                    for (var p = 0; p < live; p++)
                    {
                        var id = open[p];
                        // A part can miss a row inside its band, such as a circle above or below
                        // it or a part at the band's other end; such a part adds no span.
                        if (!RowSpan(this[id], corners, id * 4, z, out var from, out var to))
                        {
                            continue;
                        }

                        var at = spans++;
                        // Insertion step: earlier spans with a larger start move up one slot, so
                        // x0s stays sorted ascending for the merge.
                        while (at > 0 && x0s[at - 1] > from)
                        {
                            x0s[at] = x0s[at - 1];
                            x1s[at] = x1s[at - 1];
                            at--;
                        }

                        x0s[at] = from;
                        x1s[at] = to;
                    }

                    if (spans == 0)
                    {
                        continue;
                    }

                    var from0 = x0s[0];
                    var to0 = x1s[0];
                    double covered = 0;
                    for (var p = 1; p < spans; p++)
                    {
                        // A span starting at or before the current run's end extends it, so
                        // touching spans merge. A gap closes the run, and its width is added once.
                        if (x0s[p] <= to0)
                        {
                            if (x1s[p] > to0)
                            {
                                to0 = x1s[p];
                            }
                        }
                        else
                        {
                            covered += to0 - from0;
                            from0 = x0s[p];
                            to0 = x1s[p];
                        }
                    }

                    covered += to0 - from0;

                    // Spans were merged first, so ground under several parts is counted once per
                    // row.
                    area += covered * dz;
                }
            }
        }

        return (float)area;
    }

    /// <summary>
    /// The extent of a footprint along x, at a row of world z.
    /// </summary>
    /// <remarks>
    /// A circle is an analytic chord; a square or rectangle is the span between where the row
    /// crosses its rotated edges.
    /// </remarks>
    private static bool RowSpan(TerritoryShape s, Vector3[] corners, int c0, float z, out float fromX, out float toX)
    {
        fromX = toX = 0f;
        if (s.IsEmpty)
        {
            return false;
        }

        if (s.Kind == TerritoryShapeKind.Circle)
        {
            // The chord half-width is √(r² − dz²); radius 5 at 3 from the centre gives a span of
            // ±4 about CenterX. A negative value under the root means the row misses the circle.
            var dz = z - s.CenterZ;
            var under = s.HalfX * s.HalfX - dz * dz;
            if (under < 0f)
            {
                return false;
            }

            var half = Mathf.Sqrt(under);
            fromX = s.CenterX - half;
            toX = s.CenterX + half;
            return true;
        }

        // An edge counts if z falls anywhere along it, endpoints included; consecutive corners
        // are the four edges.
        var any = false;
        var low = float.MaxValue;
        var high = float.MinValue;
        // a starts at the last corner, so the first edge tested runs from corner 3 to corner 0 and
        // the outline is closed.
        var a = corners[c0 + 3];
        for (var k = 0; k < 4; k++)
        {
            var b = corners[c0 + k];
            if ((a.z <= z && z <= b.z) || (b.z <= z && z <= a.z))
            {
                // An edge lying along the row has no single crossing and would divide by zero, so
                // both its ends count instead.
                if (a.z == b.z)
                {
                    low = Mathf.Min(low, Mathf.Min(a.x, b.x));
                    high = Mathf.Max(high, Mathf.Max(a.x, b.x));
                }
                else
                {
                    // Linear interpolation along the edge: from (0,0) to (4,2), the row at z 1
                    // crosses at x 2.
                    var x = a.x + (z - a.z) / (b.z - a.z) * (b.x - a.x);
                    low = Mathf.Min(low, x);
                    high = Mathf.Max(high, x);
                }

                any = true;
            }

            a = b;
        }

        if (!any)
        {
            return false;
        }

        fromX = low;
        toX = high;
        return true;
    }

    /// <summary>How many cross-sections the area sweep takes through each band of the ground.</summary>
    internal const int AreaRows = 1024;

    /// <summary>
    /// With more than three parts the tail is counted: five parts read as "5 parts: A + B + C + 2
    /// more".
    /// </summary>
    public string Describe()
    {
        // A single-part ground reads exactly as its one shape, with no part count.
        if (!IsCompound)
        {
            return _first.Describe();
        }

        // At most three parts are described; the count says how many more there are.
        var drawn = Math.Min(Count, 3);
        var sb = new StringBuilder();
        sb.Append(Count).Append(" parts: ");
        for (var i = 0; i < drawn; i++)
        {
            if (i > 0)
            {
                sb.Append(" + ");
            }

            sb.Append(this[i].Describe());
        }

        if (Count > drawn)
        {
            sb.Append(" + ").Append(Count - drawn).Append(" more");
        }

        return sb.ToString();
    }
}
