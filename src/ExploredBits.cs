namespace TerroritySmellatory
{
    /// <summary>
    /// Turns the minimap's two explored bitarrays into the bytes of the
    /// explored mask.  Kept free of the game's types so it is testable on
    /// its own.
    /// </summary>
    internal static class ExploredBits
    {
        /// <summary>Alpha for an explored texel, and for one not explored.</summary>
        internal const byte Covered = 255, Fogged = 0;

        internal static int Words(int cells)
        {
            // Rounds up: 32 cells need 1 word, 33 need 2.
            return (cells + 31) / 32;
        }

        /// <summary>Writes, for texels [x0..x1] x [y0..y1] of a square map of
        /// <paramref name="size"/> x <paramref name="size"/> cells, <see cref="Covered"/>
        /// where <paramref name="self"/> or <paramref name="others"/> has the bit set and
        /// <see cref="Fogged"/> where neither does.  Cell (x, y) is bit index
        /// <c>y * size + x</c>, the same index the texture's data uses.</summary>
        internal static void Fill(int[] self, int[] others, int size,
            int x0, int y0, int x1, int y1, byte[] dest)
        {
            if (size <= 0) return;
            // Clamped onto the map; a rectangle left empty by clamping runs no iterations.
            if (x0 < 0) x0 = 0;
            if (y0 < 0) y0 = 0;
            if (x1 > size - 1) x1 = size - 1;
            if (y1 > size - 1) y1 = size - 1;
            for (int y = y0; y <= y1; y++)
            {
                int row = y * size;
                for (int x = x0; x <= x1; x++)
                {
                    int bit = row + x;
                    // bit >> 5 picks the word and bit & 31 the bit within it, lowest bit first.
                    // For example, bit 37 is word 1, bit 5.
                    int seen = (self[bit >> 5] | others[bit >> 5]) >> (bit & 31);
                    // dest is indexed like the bits, so it must hold size * size bytes.
                    dest[bit] = (seen & 1) != 0 ? Covered : Fogged;
                }
            }
        }
    }
}
