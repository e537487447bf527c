using System;

namespace TerroritySmellatory
{
    /// <summary>
    /// The rectangle of cells changed since the last upload.  Take hands out
    /// the rectangle clamped onto the map, and an empty rectangle is reported
    /// as such.
    /// </summary>
    internal sealed class ExploredBox
    {
        /// <summary>
        /// Empty state: _x1 = -1 means nothing is marked. The mins start at int.MaxValue so the
        /// first Mark sets them.
        /// </summary>
        private int _x0 = int.MaxValue, _y0 = int.MaxValue, _x1 = -1, _y1 = -1;

        /// <summary>
        /// Starts true, so the first Take covers the whole map.
        /// </summary>
        internal bool All { get; private set; } = true;
        internal bool Dirty => All || _x1 >= 0;

        internal void MarkAll() { All = true; }

        internal void Mark(int x, int y)
        {
            if (All) return; // already the whole map
            if (x < _x0) _x0 = x;
            if (x > _x1) _x1 = x;
            if (y < _y0) _y0 = y;
            if (y > _y1) _y1 = y;
        }

        /// <summary>Everything <em>radius</em> cells around (<em>cx</em>, <em>cy</em>).</summary>
        internal void MarkAround(int cx, int cy, int radius)
        {
            if (All) return;
            // Two opposite corners are enough, because the box keeps only mins and maxes.
            Mark(cx - radius, cy - radius);
            Mark(cx + radius, cy + radius);
        }

        /// <summary>Hands out the changed rectangle clamped onto a map of
        /// <paramref name="size"/> x <paramref name="size"/> cells and forgets it.
        /// A rectangle that never overlapped the map at all answers false, as does
        /// one with nothing marked: either way there is nothing to upload.</summary>
        internal bool Take(int size, out int x0, out int y0, out int x1, out int y1)
        {
            if (All)
            {
                // With size 0 this gives x1 = -1, yet All still answers true; Fill returns early
                // on a size of 0 or less.
                x0 = 0; y0 = 0; x1 = size - 1; y1 = size - 1;
            }
            else
            {
                x0 = Math.Max(0, _x0); y0 = Math.Max(0, _y0);
                x1 = Math.Min(size - 1, _x1); y1 = Math.Min(size - 1, _y1);
            }
            // Marks only off the map clamp to an empty box. On a 64-cell map, a mark at (70, 3)
            // gives x0 = 70 and x1 = 63, so the answer is false.
            bool any = All || (_x1 >= 0 && x0 <= x1 && y0 <= y1);
            // The box is forgotten whatever the answer, so a rectangle that is handed out is never
            // handed out twice.
            All = false;
            _x0 = _y0 = int.MaxValue;
            _x1 = _y1 = -1;
            return any;
        }
    }
}
