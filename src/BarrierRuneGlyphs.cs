/*
 * Rasterises a fixed alphabet of rune glyphs into 128x128 RGBA sprite buffers. Each glyph is a
 * list of thick line segments. Draw stamps every segment twice: first with its wider glow radius
 * in half-bright grey, then with its narrower core radius in full white. The core pass overwrites
 * the glow wherever they overlap. Lines are walked with an integer Bresenham step, and each
 * visited point is stamped with a filled disc clipped to the buffer.
 */
using System;

namespace TerroritySmellatory
{
    /// <summary>
    /// Rune alphabet drawn into sprite pixels.
    ///
    /// Each segment is:
    ///   a.x, a.y, b.x, b.y, glowRadius, coreRadius
    /// Coordinates use the 128x128 sprite space.
    /// </summary>
    internal static class BarrierRuneGlyphs
    {
        /// <summary>
        /// Side of the square sprite in pixels; Draw accepts only a buffer of exactly Size * Size *
        /// 4 bytes.
        /// </summary>
        internal const int Size = 128;
        internal const int Count = 16;
        private const byte Glow = 153;
        private const byte Full = 255;

        /// <summary>
        /// Six ints per segment. The loops step by six and stop while a full group remains, so any
        /// trailing partial group would be ignored.
        /// </summary>
        private static readonly int[][] Lines = new int[][]
        {
            new int[]{20,20,108,108,6,3,  108,20,20,108,6,3},
            new int[]{64,16,64,112,6,3,   64,64,32,96,5,2,      64,64,96,96,5,2},
            new int[]{40,20,40,108,6,3,   40,96,96,112,5,2,     40,72,96,88,5,2},
            new int[]{40,20,40,112,6,3,   40,96,88,112,5,2,     88,112,88,80,5,2,      88,80,40,96,5,2},
            new int[]{64,16,64,112,8,4},
            new int[]{64,16,64,112,6,3,   64,40,32,72,5,2,      64,40,96,72,5,2},
            new int[]{36,16,36,112,6,3,   92,16,92,112,6,3,     36,36,92,92,5,2},
            new int[]{80,20,40,20,5,2,    80,20,40,64,5,2,      40,64,80,108,5,2,      80,108,40,108,5,2},
            new int[]{64,16,64,112,6,3,   96,96,32,32,5,2},
            new int[]{32,48,32,112,6,3,   96,48,96,112,6,3,    32,48,64,16,5,2,        64,16,96,48,5,2},
            new int[]{48,16,48,112,6,3,   48,80,96,48,5,2},
            new int[]{64,112,96,72,5,2,   96,72,64,32,5,2,     64,32,32,72,5,2,      32,72,64,112,5,2,       32,72,16,16,5,2,  96,72,112,16,5,2},
            new int[]{20,20,64,64,5,2,   20,108,64,64,5,2,     108,20,64,64,5,2,     108,108,64,64,5,2},
            new int[]{36,16,36,112,6,3,   36,96,80,80,5,2,    80,80,36,64,5,2,        36,64,80,48,5,2,       80,48,36,32,5,2},   
            new int[]{32,16,32,112,6,3,   96,16,96,112,6,3,   32,112,96,64,5,2,     96,112,32,64,5,2},   
            new int[]{64,16,108,64,6,3,   108,64,64,112,6,3,   64,112,20,64,6,3,      20,64,64,16,6,3},
        };

        /// <summary>
        /// Segments and Extent index Lines directly, so glyph must lie in 0..Count-1; only Draw
        /// remaps bad indices.
        /// </summary>
        internal static int Segments(int glyph) { return Lines[glyph].Length / 6; }

        /// <summary>
        /// Bounding range of a glyph including its glow radius, with x and y pooled into one min
        /// and one max. For glyph 4, segment 64,16 to 64,112 with glow 8: min is 16 - 8 = 8 and max
        /// is 112 + 8 = 120.
        /// </summary>
        internal static void Extent(int glyph, out int min, out int max)
        {
            int[] s = Lines[glyph]; min = int.MaxValue; max = int.MinValue;
            for (int i = 0; i + 5 < s.Length; i += 6)
            {
                int r = s[i + 4];
                min = Math.Min(min, Math.Min(Math.Min(s[i], s[i + 2]), Math.Min(s[i + 1], s[i + 3])) - r);
                max = Math.Max(max, Math.Max(Math.Max(s[i], s[i + 2]), Math.Max(s[i + 1], s[i + 3])) + r);
            }
        }

        /// <summary>Fill a Size x Size RGBA buffer. Returns visible pixels.</summary>
        internal static int Draw(int glyph, byte[] rgba)
        {
            if (rgba == null || rgba.Length != Size * Size * 4)
                throw new ArgumentException("rgba must be Size * Size * 4 bytes", "rgba");
            // An out-of-range glyph draws the last glyph instead of throwing.
            if (glyph < 0 || glyph >= Count) glyph = Count - 1;
            // The buffer may be reused between calls, as Ensure in the rune pool does, so old
            // pixels must go before drawing and counting.
            Array.Clear(rgba, 0, rgba.Length);
            int[] s = Lines[glyph];
            for (int i = 0; i + 5 < s.Length; i += 6)
                Line(rgba, s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 4], Glow, Glow);
            // The core pass must come second: both passes overwrite rather than blend, so the
            // reverse order would paint grey glow over the white core.
            for (int i = 0; i + 5 < s.Length; i += 6)
                Line(rgba, s[i], s[i + 1], s[i + 2], s[i + 3], s[i + 5], Full, Full);
            // Counts pixels with nonzero alpha, which after clearing are exactly the ones touched
            // by some disc.
            int visible = 0;
            for (int i = 3; i < rgba.Length; i += 4)
                if (rgba[i] != 0) visible++;
            return visible;
        }

        private static void Line(byte[] px, int x0, int y0, int x1, int y1,
                                 int r, byte rgb, byte alpha)
        {
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            // Bresenham error term. Both branches can fire in one step, giving a diagonal move.
            // The loop ends only on reaching the exact end point, so every call draws both
            // endpoints.
            int err = dx - dy;
            for (;;)
            {
                Disc(px, x0, y0, r, rgb, alpha);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x0 += sx; }
                if (e2 < dx)  { err += dx; y0 += sy; }
            }
        }

        private static void Disc(byte[] px, int cx, int cy, int r, byte rgb, byte alpha)
        {
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // Round disc test: for r = 3 the offset (2,2) is kept (4 + 4 ≤ 9) but (3,1) is
                    // skipped (9 + 1 > 9).
                    if (dx * dx + dy * dy > r * r) continue;
                    int x = cx + dx, y = cy + dy;
                    // Pixels outside the sprite are clipped, so glow near the border is cut off
                    // rather than wrapped.
                    if (x < 0 || x >= Size || y < 0 || y >= Size) continue;
                    int o = (y * Size + x) * 4;
                    px[o + 0] = rgb;
                    px[o + 1] = rgb;
                    px[o + 2] = rgb;
                    px[o + 3] = alpha;
                }
        }
    }
}
