using System;

namespace TerroritySmellatory
{
    /// <summary>
    /// Hex-cell barrier pattern, flash field and rune timing shared by the
    /// barrier renderers.
    /// </summary>
    internal static class BarrierPattern
    {
        // ---- hex cells ----------------------------------------------------

        // pointy hexes, circumradius .42
        internal const float CellR = 0.42f;
        private const float Sqrt3 = 1.7320508f;

        /// <summary>
        /// These derived values are written as literals, so changing CellR means recomputing
        /// ColStep, RowStep, Apothem, TileW and TileH together.
        /// </summary>
        internal const float ColStep = 0.7274613f;   // CellR * sqrt(3)
        internal const float RowStep = 0.63f;       // 1.5 * CellR
        internal const float Apothem = 0.36373064f;   // CellR * sqrt(3) / 2

        // ---- tile ----------------------------------------------------------

        internal const int TileCols = 4;
        /// <summary>
        /// Must stay even. Cell centres shift half a column per row, so four rows move two whole
        /// columns and the tile wraps without a seam; TileSlot relies on this.
        /// </summary>
        internal const int TileRows = 4;
        internal const float TileW = 2.909845f;  // ColStep * TileCols
        internal const float TileH = 2.52f;      // RowStep * TileRows
        internal const int TexSize = 256;                    // pixels per tile
        /// <summary>
        /// Must equal the number of entries in Glyphs, because RuneCoverage uses it as its range
        /// check.
        /// </summary>
        internal const int GlyphCount = 12;

        // ---- glyphs --------------------------------------------------------

        internal const float GlyphSide = 0.62f;   // inscribed in one cell

        // ---- flash ---------------------------------------------------------

        internal const float Lifetime = 1.2f;
        internal const float RingTime = 0.4f;

        internal const int ModeAdditiveAlpha = 0;
        internal const int ModeAdditiveOne = 1;
        internal const int ModeBlend = 2;
        internal const int MaxNx = 40;
        internal const int MaxNy = 50;
        /// <summary>
        /// (MaxNx + 1) * (MaxNy + 1) = 41 * 51, and MaxIndices is 12 per quad * 40 * 50.
        /// </summary>
        internal const int MaxVertices = 2091;
        internal const int MaxIndices = 24000;

        // ---- geometry and animation -----------------------------------------

        internal const float RuneLifetime = 1.5f;

        // ---- hex cells ----------------------------------------------------

        // Round fractional axial coords to the nearest hex cell and report the
        // cell centre and the distance to the nearest cell edge.
        internal static void Cell(float x, float y,
                                        out int q, out int r, out float cx, out float cy, out float edge)
        {
            // pixel -> axial fraction (pointy-top orientation)
            float qf = (0.57735026f * x - y / 3f) / CellR;
            float rf = 2f / 3f * y / CellR;
            float sf = -qf - rf;

            // Cube rounding: round all three components, then rebuild the one with the largest
            // rounding error from the other two so q + r + s stays 0. The s case is left out
            // because s is never returned.
            float rq = (float)Math.Floor(qf + 0.5f);
            float rr = (float)Math.Floor(rf + 0.5f);
            float rs = (float)Math.Floor(sf + 0.5f);
            float dq = Math.Abs(rq - qf), dr = Math.Abs(rr - rf), ds = Math.Abs(rs - sf);
            if (dq > dr && dq > ds) rq = -rr - rs; else if (dr > ds) rr = -rq - rs;

            q = (int)rq; r = (int)rr;
            cx = ColStep * (q + r * 0.5f);
            cy = RowStep * r;

            float lx = x - cx, ly = y - cy;
            // Hexagonal norm over the edge normals at 0, 60 and 120 degrees. edge is Apothem
            // (about 0.364) at the centre and 0 on a side.
            float ax = Math.Abs(lx);
            float ay = Math.Abs(0.5f * lx + 0.8660254f * ly);
            float az = Math.Abs(-0.5f * lx + 0.8660254f * ly);
            edge = Apothem - Math.Max(ax, Math.Max(ay, az));
        }

        // Slot of a hex cell within the repeating tile.
        internal static int TileSlot(int q, int r)
        {
            // This is floor(r / 2) for negative rows too: r = -1 gives -1 and r = 3 gives 1. Plain
            // r / 2 would truncate toward zero and break the repeat below row 0.
            int br = (r - (r & 1)) / 2;
            // Adding br turns axial q into an offset column, so tile columns stay vertical; slots
            // run 0 .. 15.
            return Mod(r, TileRows) * TileCols + Mod(q + br, TileCols);
        }

        private static int Mod(int a, int n) { int m = a % n; return m < 0 ? m + n : m; }

        internal static int GlyphAt(int slot) { return TileGlyph[slot]; }

        // A glyph is a set of line segments in 128-unit space.
        private static readonly int[][] Glyphs = new int[][]
        {
            new int[]{20,20,108,108, 108,20,20,108},
            new int[]{64,16,64,112, 64,64,32,96, 64,64,96,96},
            new int[]{40,20,40,108, 40,96,96,112, 40,72,96,88},
            new int[]{40,20,40,112, 40,96,88,112, 88,112,88,80, 88,80,40,96},
            new int[]{64,16,64,112},
            new int[]{64,16,64,112, 64,40,32,72, 64,40,96,72},
            new int[]{36,16,36,112, 92,16,92,112, 36,36,92,92},
            new int[]{80,20,40,20, 80,20,40,64, 40,64,80,108, 80,108,40,108},
            new int[]{64,16,64,112, 96,96,32,32},
            new int[]{32,48,32,112, 96,48,96,112, 32,48,64,16, 64,16,96,48},
            new int[]{48,16,48,112, 48,80,96,48},
            new int[]{64,16,108,64, 108,64,64,112, 64,112,20,64, 20,64,64,16},
        };

        /// <summary>
        /// One entry per tile slot, indexed by TileSlot; -1 leaves that cell without a rune.
        /// </summary>
        private static readonly sbyte[] TileGlyph = new sbyte[]
        {
            -1, 3,-1, 8,
             5,-1,10,-1,
            -1, 0,-1,-1,
            -1,-1, 6,-1,
        };

        // Coverage of a glyph at a point relative to the cell centre.
        internal static float RuneCoverage(int glyph, float lx, float ly)
        {
            if (glyph < 0 || glyph >= GlyphCount) return 0f;
            int[] segs = Glyphs[glyph];
            float d = float.MaxValue;
            for (int i = 0; i + 3 < segs.Length; i += 4)
            {
                // Maps 0..128 to about -0.31..0.31 around the cell centre; 20 gives (0.15625 -
                // 0.5) * 0.62 = -0.213.
                float ax = (segs[i] / 128f - 0.5f) * GlyphSide;
                float ay = (segs[i + 1] / 128f - 0.5f) * GlyphSide;
                float bx = (segs[i + 2] / 128f - 0.5f) * GlyphSide;
                float by = (segs[i + 3] / 128f - 0.5f) * GlyphSide;
                float dd = SegmentDistance(lx, ly, ax, ay, bx, by);
                if (dd < d) d = dd;
            }
            // The stroke is full within 0.012 of a segment and gone by 0.03; a 0.3 halo reaches
            // out to 0.075.
            float core = 1f - Smooth(0.012f, 0.03f, d);
            float soft = 0.3f * (1f - Smooth(0.03f, 0.075f, d));
            return Math.Max(core, soft);
        }

        // Largest distance from a glyph's centre (origin) to any of its
        // endpoints, hexagonal norm.
        internal static float GlyphReach(int glyph)
        {
            float reach = 0f;
            // There is no range check here, so glyph must be 0 .. GlyphCount - 1. Uses the same
            // norm as Cell, so it compares with Apothem: glyph 0's corner (20, 20) gives 0.291
            // against 0.364.
            int[] segs = Glyphs[glyph];
            for (int i = 0; i + 1 < segs.Length; i += 2)
            {
                float x = (segs[i] / 128f - 0.5f) * GlyphSide;
                float y = (segs[i + 1] / 128f - 0.5f) * GlyphSide;
                float ax = Math.Abs(x);
                float ay = Math.Abs(0.5f * x + 0.8660254f * y);
                float az = Math.Abs(-0.5f * x + 0.8660254f * y);
                reach = Math.Max(reach, Math.Max(ax, Math.Max(ay, az)));
            }
            return reach;
        }

        private static float SegmentDistance(float px, float py,
                                                   float ax, float ay, float bx, float by)
        {
            float bax = bx - ax, bay = by - ay;
            float h = bax * bax + bay * bay;
            float t = h <= 1e-9f ? 0f : ((px - ax) * bax + (py - ay) * bay) / h;
            if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
            float dx = px - (ax + bax * t), dy = py - (ay + bay * t);
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The pixel. Inputs are tile-local pixel coordinates 0..TexSize.
        /// Output is opaque RGBA.
        /// </summary>
        internal static void Pixel(int px, int py,
                                         out byte r, out byte g, out byte b, out byte a)
        {
            // Pixel -> position on the repeating plane.
            float x = (px + 0.5f) / TexSize * TileW;
            // The +0.5 samples pixel centres, and 256 pixels cover exactly one tile period, so the
            // texture repeats without a seam.
            float y = (py + 0.5f) / TexSize * TileH;

            int q, row;
            float cx, cy, edge;
            Cell(x, y, out q, out row, out cx, out cy, out edge);

            int slot = TileSlot(q, row);

            // Sharp rim
            float rim = 1f - Smooth(0.008f, 0.024f, edge);

            // Softer band inside the rim, a thin tick line and an inner wash.
            float ring = 0.4f * (1f - Smooth(0.02f, 0.09f, edge));
            float tick = 0.26f * Bump(Math.Abs(edge - 0.085f) / 0.012f);
            float wash = 0.24f * (1f - Smooth(0.0f, 0.17f, edge));
            // Seeded by slot, so each cell gets a base of 0.16 to 0.21 that is the same in every
            // tile.
            float stamp = 0.16f + 0.05f * Hash(slot, 17);
            float glow = Math.Max(rim,ring) + tick + wash + stamp;

            float glyph = RuneCoverage(TileGlyph[slot], x - cx, y - cy);
            glow = Math.Max(glow,glyph);
            if (glow > 1f) glow = 1f;

            // Rim and glyph strokes are whiter than the cell body.
            float lit = Math.Max(rim, glyph);
            float rg = Lerp(0.55f, 0.92f, lit);
            float gg = Lerp(0.82f, 0.98f, lit);

            r = ToByte(rg * glow);
            g = ToByte(gg * glow);
            b = ToByte(glow);
            a = 255;
        }

        internal static byte[] TextureBytes()
        {
            byte[] data = new byte[TexSize * TexSize * 4];
            int i = 0;
            for (int py = 0; py < TexSize; py++)
                for (int px = 0; px < TexSize; px++)
                {
                    byte r, g, b, a;
                    Pixel(px, py, out r, out g, out b, out a);
                    data[i++] = r; data[i++] = g; data[i++] = b; data[i++] = a;
                }
            return data;
        }

        // ---- animation envelope ---------------------------------------------

        // Quick rise from 0.45 to full, then a fade over the rest of Lifetime.
        internal static float Envelope(float t)
        {
            // The negated test also returns 0 for NaN. Worked: 0.45 at t = 0, 1.0 from t = 0.04,
            // 0.5 at t = 0.825 and 0 at Lifetime.
            if (!(t >= 0f) || t >= Lifetime) return 0f;
            float fade = 1f - Smooth(0.45f, Lifetime, t);
            float tx = 0.45f + 0.55f * Smooth(0f, 0.04f, t);
            return tx * fade;
        }

        // The ring reaches 1.6 units, 3.2 at full strength.
        internal static float RingReach(float strength)
        {
            return 1.6f + 1.6f * Clamp01(strength);
        }

        // Eased expansion of the ring front over RingTime.
        internal static float RingRadius(float t, float strength)
        {
            float u = Clamp01(t / RingTime);
            // Reaches 1 at u = 1 and eases out: speed falls from 1.3 to 0.7, and at u = 0.5 the
            // front is at 0.575 of reach.
            return RingReach(strength) * u * (1.3f - 0.3f * u);
        }

        // Ring strength, fading to zero at RingTime.
        internal static float RingAmplitude(float t)
        {
            if (!(t >= 0f) || t >= RingTime) return 0f;
            float u = t / RingTime;
            return 1f - u * u;
        }

        // ---- Shared shape and surface model ---------------------------------
        internal struct Look
        {
            public float Width;
            public float Height;
            public float V0;      // bottom edge
            public float ImpactV;    // centre of the contact circle ("height")
            public float EllipseA, EllipseB, EllipseV;
            public float Strength;
            public float Gain;   // brightness normalisation, applied once
            public float OffX, OffY; // per-instance phase offset on the repeating plane
            public int Nx, Ny;  // grid resolution actually produced
        }

        /// <summary>
        /// Flash intensity and shock temperature at a distance from the impact.
        /// The flash is an expanding ring, a delayed skirt inside the ring's
        /// reach, a short hot burst at the origin and a faint core.
        /// Intensity feeds either the blend alpha or the brightness of an
        /// additive pass.
        /// </summary>
        internal static void Field(in Look k, float d, float t,
                                         out float intensity, out float heat)
        {
            intensity = 0f;
            heat = 0f;

            float env = Envelope(t);
            if (env <= 0f) return;

            float reach = RingReach(k.Strength);
            float radius = RingRadius(t, k.Strength);

            float gw = CellR + 0.16f * k.Strength;
            float onda = RingAmplitude(t) * Bump(Math.Abs(d - radius) / gw);

            // The skirt: a nearer point releases later, spreading the onset
            // over time; then it decays over 0.75.
            float delayF = 0f, onset = 0f;
            if (d < reach)
            {
                float k01 = d / reach;
                // This inverts RingRadius. Solving k01 = u(1.3 - 0.3u) gives u = (1.3 - sqrt(1.69
                // - 1.2 k01)) / 0.6, so delayF is when the ring front reaches d: 0 at the impact
                // and 0.4 at reach.
                delayF = RingTime * (1.3f - (float)Math.Sqrt(1.69f - 1.2f * Clamp01(k01))) / 0.6f;
                float te = t - delayF;
                // Peaks at 0.34 on release, is halved toward reach, and is gone 0.75 s later.
                if (te > 0f) onset = 0.34f * (1f - Smooth(0f, 0.75f, te)) * (1f - 0.5f * d / reach);
            }

            // The skirt only shows behind the ring front.
            float front = Smooth(0f, 0.3f, radius - d);
            // front is 0 where the ring has not yet arrived and 1 once the front is 0.3 past d.
            onset *= front;

            // Short, hot burst at the origin.
            float rF = 0.4f * k.Strength + 0.55f;
            float burst = 1.4f * Bump(d / rF) * (1f - Smooth(0f, 0.3f, t));

            // Faint core around the impact point.
            float core = 0.1f * Bump(d / (reach * 1.35f));


            // heat is not scaled by env or Gain.
            intensity = Clamp01((core + 1.5f * onda + onset + burst) * env * k.Gain);
            heat = Clamp01(0.85f * burst + 0.6f * onda + 0.15f * onset);
        }

        // ---- Shared shape -------------------------------------------------

        /// <summary>
        /// Decide the shape and surface parameters from the live numbers.
        /// An unusable height falls back to 1.8; others are clamped to 0.5..14.
        /// </summary>
        internal static Look MakeLook(float height, float strength, int seed)
        {
            float stre = Clamp01(strength);

            // Math.Max and Math.Min pass NaN through, so it is tested first; +infinity also takes
            // 1.8 rather than 14.
            float hA = (float.IsNaN(height) || float.IsInfinity(height))
                ? 1.8f
                : Math.Max(0.5f, Math.Min(height, 14f));


            Look d = new Look();
            d.Strength = stre;
            d.Gain = 0.75f + 0.5f * stre;
            d.Width = 6f * (0.8f + 0.4f * stre);
            // Worked: height 1.8 gives 2.88, raised to 3, then 3.75 at full strength; the result
            // is capped at 11.
            d.Height = Math.Min(11f, Math.Max(3f, hA * 1.6f) * (1f + 0.25f * stre));
            d.V0 = -0.6f;
            d.EllipseA = d.Width * 0.5f;
            d.EllipseB = d.Height * 0.5f;
            d.EllipseV = d.V0 + d.EllipseB;
            // Half the height, kept at least 0.5 below the top and never under 0.5; height 1.8
            // gives 0.9.
            d.ImpactV = Math.Max(0.5f, Math.Min(hA * 0.5f, d.V0 + d.Height - 0.5f));
            // A seeded offset of up to one tile, so separate flashes show different parts of the
            // pattern.
            d.OffX = Hash(seed, 1) * TileW;
            d.OffY = Hash(seed, 2) * TileH;
            // About 0.2 units per column and 0.22 per row. Width gives Nx 24..36, height 11
            // reaches MaxNy, and so VertexCount stays within MaxVertices.
            d.Nx = Math.Max(4, Math.Min(MaxNx, (int)Math.Ceiling(d.Width / 0.2f)));
            d.Ny = Math.Max(4, Math.Min(MaxNy, (int)Math.Ceiling(d.Height / 0.22f)));
            return d;
        }

        internal static int VertexCount(in Look k) { return (k.Nx + 1) * (k.Ny + 1); }

        // Lattice position of grid vertex (i, j): u across the width, v up
        // from the bottom edge.
        internal static void VertexPos(in Look k, int i, int j, out float u, out float v)
        {
            u = -k.Width * 0.5f + k.Width * i / k.Nx;
            v = k.V0 + k.Height * j / k.Ny;
        }

        // The repeating plane: one tile spans UV 0-1.
        internal static void VertexUv(in Look k, float u, float v,
                                            out float tu, out float tv)
        {
            // UVs run past 0..1, so the pattern repeats only with a repeating texture wrap.
            tu = (u + k.OffX) / TileW;
            tv = (v + k.OffY) / TileH;
        }

        /// <summary>Per-vertex values that do not depend on time.</summary>
        internal static void Precompute(in Look k, float u, float v,
                                              out float distance, out float maskGain, out int cellSeed)
        {
            float dv = v - k.ImpactV;
            distance = (float)Math.Sqrt(u * u + dv * dv);   // dome-local distance
            float en = u / k.EllipseA;
            float ev = (v - k.EllipseV) / k.EllipseB;
            float e = (float)Math.Sqrt(en * en + ev * ev);
            // e is 1 on the ellipse boundary; the mask is full inside e = 0.68 and 0 from the
            // boundary outward.
            maskGain = 1f - Smooth(0.68f, 1f, e);       // feathered ellipse mask

            // The same hex cell grid the tile page uses, so the flicker's
            // spatial unit is one hex cell.
            int q;
            float cx, cy, cedge;
            int r;
            Cell(u + k.OffX, v + k.OffY, out q, out r, out cx, out cy, out cedge);
            cellSeed = q * 7919 + r * 104729;
        }

        /// <summary>
        /// One vertex, any mode. ModeAdditiveOne scales the colour by intensity
        /// and writes full alpha. The other modes keep the colour and write the
        /// intensity into alpha, ModeBlend at 0.85 of it.
        /// </summary>
        internal static void Shade(in Look k,
                                         float distance, float maskGain, int cellSeed, float t,
                                         int mode,
                                         out byte r, out byte g, out byte b, out byte a)
        {
            r = g = b = a = 0;
            // Masked or dark vertices write all zeros, alpha included, in every mode.
            if (maskGain <= 0f) return;

            float intensity, heat;
            Field(in k, distance, t, out intensity, out heat);
            if (intensity <= 0f) return;

            // One nudge per cell per twentieth of a second
            float flicker = 1f + 0.36f * (Hash(cellSeed,
                (int)(t * 20f)) - 0.5f);
            float lit = Clamp01(intensity * maskGain * flicker);

            // Blue, warmed toward near-white as the shock heats.
            const float RBase = 0.247f;
            const float GBase = 0.663f;
            // heat 0 gives (0.247, 0.663, 1) and heat 1 gives (0.93, 0.97, 1).
            float rr = BarrierPattern.Lerp(RBase, 0.93f, heat);
            float gg = BarrierPattern.Lerp(GBase, 0.97f, heat);
            float bb = 1.0f;


            switch (mode)
            {
                case BarrierPattern.ModeAdditiveOne:
                    r = ToByte(rr * lit);
                    g = ToByte(gg * lit);
                    b = ToByte(bb * lit);
                    a = 255;
                    return;
                case BarrierPattern.ModeBlend:
                    r = ToByte(rr);
                    g = ToByte(gg);
                    b = ToByte(bb);
                    a = ToByte(lit * 0.85f);
                    return;
                default:
                    r = ToByte(rr);
                    g = ToByte(gg);
                    b = ToByte(bb);
                    a = ToByte(lit);
                    return;
            }
        }

        // ---- Mesh topology ---------------------------------------------------

        /// <summary>
        /// Fill triangle indices and return how many were written.
        /// </summary>
        internal static int Triangles(int nx, int ny, int[] dst)
        {
            // dst needs 12 * nx * ny ints, which is MaxIndices at 40 * 50; vertex rows hold nx +
            // 1, matching VertexCount.
            int n = 0, rs = nx + 1;
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    int v0 = j * rs + i, v1 = v0 + 1, v2 = v0 + rs, v3 = v2 + 1;
                    // both windings, so both sides are drawn
                    dst[n++] = v0; dst[n++] = v2; dst[n++] = v1;
                    dst[n++] = v1; dst[n++] = v2; dst[n++] = v3;
                    dst[n++] = v0; dst[n++] = v1; dst[n++] = v2;
                    dst[n++] = v1; dst[n++] = v3; dst[n++] = v2;
                }
            return n;
        }

        /// <summary>
        /// Gives 3 .. 6 runes; the 3.999 keeps strength 1 at 6, and strength 0.5 gives 4.
        /// </summary>
        internal static int RuneCount(float strength) { return 3 + (int)(Clamp01(strength) * 3.999f); }
        internal static float RuneSize(float strength) { return 0.45f + 0.25f * Clamp01(strength); }

        internal static float RuneFade(float life01)
        {
            // Full for the first 30% of life, then 1 - u * u down to 0; NaN counts as the start.
            if (!(life01 > 0.3f)) return 1f;
            if (life01 >= 1f) return 0f;
            float u = (life01 - 0.3f) / 0.7f; return 1f - u * u;
        }

        internal static float RuneShimmer(float ageSeconds, float life01)
        { return life01 <= 0.3f ? 1f : 1f + 0.28f * (float)Math.Sin(ageSeconds * 18f); }

        internal static float RuneScale(float life01)
        {
            if (!(life01 > 0.3f)) return 1f;
            if (life01 >= 1f) return 0f;
            return 1f - (life01 - 0.3f) / 0.7f;
        }

        internal static void RuneTint(float brightness, int mode, out float r, out float g, out float b, out float a)
        {
            float x = Clamp01(brightness);


            // The Shade blue moved 34% toward white, about (0.503, 0.778, 1).
            float base_r = Lerp(0.247f, 1f, 0.34f);
            float base_g = Lerp(0.663f, 1f, 0.34f);
            float base_b = 1f;
            if (mode == BarrierPattern.ModeAdditiveOne)
            {
                r = base_r * x; g = base_g * x; b = base_b* x; a = 1f;
                return;
            }
            r = base_r; g = base_g; b = base_b; a = x;
        }

        // ---- small helpers ---------------------------------------------------

        internal static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : (float.IsNaN(v) ? 0f : v); }

        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        internal static float Smooth(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// (1 - x^2)^2: 1 at 0, 0.5625 at 0.5, and 0 from 1 outward and for NaN.
        /// </summary>
        internal static float Bump(float x) { x = Math.Abs(x); if (!(x < 1f)) return 0f; float u = 1f - x * x; return u * u; }

        private static byte ToByte(float v) { return (byte)(Clamp01(v) * 255f + 0.5f); }

        /// <summary>Integer hash of two ints to [0, 1), with 32-bit wrap.</summary>
        internal static float Hash(int a, int b)
        {
            int h = unchecked(a * (int)0x9E3779B1 ^ b * (int)0x85EBCA6B);
            h = unchecked((h ^ (int)((uint)h >> 15)) * (int)0x2C1B3C6D);
            h = unchecked((h ^ (int)((uint)h >> 12)) * (int)0x297A2D39);
            // Keeping 24 bits fits a float's mantissa exactly, so the result is always below 1.
            h = (h ^ (int)((uint)h >> 15)) & 0xFFFFFF;
            return h / 16777216f;
        }
    }
}
