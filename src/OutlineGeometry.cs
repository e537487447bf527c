using System;
using System.Collections.Generic;

namespace TerroritySmellatory
{
    // One shape's outline as four loops of corners and the centre, in the
    // shape's own unturned frame centred on 0, for UnionOutlineGeometry to
    // cut and merge. From the outside in: loop 0 is the feather's outer
    // edge, where the line has faded to nothing; loop 1 is where it is fully
    // solid, so the true border lies halfway between them; loop 2 ends the
    // solid rim; by loop 3 the line has faded into the fill, which fans from
    // there to the centre.
    internal static class OutlineGeometry
    {
        // A loop's kind; the caller reads 1 as solid, 2 as fill and anything
        // else as neither.
        private const byte Clear = 0;
        private const byte Solid = 1;
        private const byte Fill = 2;

        // How far a round loop's straight edges may fall inside the curve,
        // in the units the sizes come in. A radius of 40 takes 64 corners
        // and one of 600 the maximum, and as the caller passes sizes already
        // scaled, halving its scale lowers the count.
        private const double Tolerance = 0.05;
        private const int MinSegments = 16;
        private const int MaxSegments = 256;

        internal static int Segments(bool round, float halfW, float halfH)
        {
            // A rectangle is its four corners; the caller's corner joins count on it.
            if (!round) { return 4; }
            double radius = Math.Max(Math.Abs((double)halfW), Math.Abs((double)halfH));
            // NaN fails this test too, so a bad size still gets a count.
            if (!(radius > Tolerance)) { return MinSegments; }
            // An edge of an N-gon falls r·(1 - cos(π/N)) inside the circle. An infinite radius
            // gives an infinite count, which MaxSegments caps.
            double n = Math.Min(Math.PI / Math.Acos(1.0 - Tolerance / radius), MaxSegments);
            // A multiple of four puts corners on both axes, where the caller reads the semi axes.
            return Math.Max(MinSegments, (int)Math.Ceiling(n / 4.0) * 4);
        }

        internal static void Build(bool round, float halfW, float halfH, float rim, float feather,
            List<float> xs, List<float> ys, List<byte> kinds, List<int> tris)
        {
            // The caller reuses these lists for every part and checks their count, so they start
            // empty.
            xs.Clear(); ys.Clear(); kinds.Clear(); tris.Clear();
            // A size that is not finite gives no corners, and the caller skips a part whose count
            // is not 4N + 1.
            if (!Finite(halfW) || !Finite(halfH)) { return; }
            halfW = Math.Abs(halfW); halfH = Math.Abs(halfH);
            rim = Width(rim); feather = Width(feather);
            int n = Segments(round, halfW, halfH);

            // The feather straddles the border, so the border is where the line's outer fade is
            // half way; the rim and the fade into the fill lie inside it.
            float half = feather * 0.5f;
            Loop(round, n, halfW, halfH, half, Clear, xs, ys, kinds);
            Loop(round, n, halfW, halfH, -half, Solid, xs, ys, kinds);
            Loop(round, n, halfW, halfH, -half - rim, Solid, xs, ys, kinds);
            Loop(round, n, halfW, halfH, -half - rim - feather, Fill, xs, ys, kinds);
            xs.Add(0f); ys.Add(0f); kinds.Add(Fill);

            // Each band between neighbouring loops is a ring of quads, split in two the way the
            // caller emits its uncut columns, and loop 3 fans to the centre.
            for (int i = 0; i < n; i++)
            {
                int next = i + 1 == n ? 0 : i + 1;
                for (int loop = 0; loop < 3; loop++)
                {
                    int a = loop * n + i, b = loop * n + next, c = b + n, d = a + n;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(d);
                }
                tris.Add(4 * n); tris.Add(3 * n + i); tris.Add(3 * n + next);
            }
        }

        // One loop, its half sizes moved out (or in, when negative) by offset.
        // The caller treats every round loop as an ellipse with its own semi
        // axes, so an ellipse's loops are offset along each axis alike.
        private static void Loop(bool round, int n, float halfW, float halfH, float offset, byte kind,
            List<float> xs, List<float> ys, List<byte> kinds)
        {
            // A shape too small for the band closes up at the centre instead of turning inside out.
            double rx = Math.Max(0.0, halfW + offset), ry = Math.Max(0.0, halfH + offset);
            for (int i = 0; i < n; i++)
            {
                double x, y;
                if (round)
                {
                    // Counter-clockwise from +x, as the caller's rays through the corners assume.
                    double angle = 2.0 * Math.PI * i / n;
                    x = rx * Math.Cos(angle);
                    y = ry * Math.Sin(angle);
                }
                else
                {
                    // (-,-), (-,+), (+,+), (+,-): the caller reads the half sizes off corner 2.
                    x = i >= 2 ? rx : -rx;
                    y = i == 1 || i == 2 ? ry : -ry;
                }
                xs.Add((float)x); ys.Add((float)y); kinds.Add(kind);
            }
        }

        // A width that is negative or not finite counts as none, so it cannot
        // push the loops outward or to NaN.
        private static float Width(float v)
        {
            return v > 0f && !float.IsInfinity(v) ? v : 0f;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
