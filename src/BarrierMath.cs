using System;
using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>What the barrier does with a body: leave it, put it back, or move it out.</summary>
    internal enum HoldKind { Free, Hold, Evict }

    /// <summary>
    /// Pure geometry and pacing for the barrier - no game objects are created. A barrier is
    /// recomputed from the territories' footprints rather than stored as objects.
    /// </summary>
    internal static class BarrierMath
    {
        /// <summary>How far outside the edge an evicted body is placed, rather than exactly on it.</summary>
        internal const float ExitMargin = 0.75f;

        /// <summary>A held position older than this is discarded, so a brief spike cannot be
        /// replayed seconds later.</summary>
        internal const float MaxHoldAge = 1.5f;

        /// <summary>A step that would carry more than this is a teleport rather than an approach and
        /// is never held back to its last position.</summary>
        internal const float MaxHoldStep = 12f;

        /// <summary>How far outside a territory positions are still tracked.</summary>
        internal const float TrackMargin = 14f;

        /// <summary>Distance outside the edge at which a body counts as pressing on it.</summary>
        internal const float PressReach = 1.5f;

        /// <summary>
        /// Upper bound for ReachFor. A radius of 0.5 gives 2.0, and any radius of 2 or more gives
        /// 3.5.
        /// </summary>
        private const float PressReachMax = 3.5f;

        /// <summary>Roughly the pace of walking toward the edge - below this a body is free to stand
        /// against the barrier or drift along it.</summary>
        internal const float MinPressSpeed = 0.6f;

        /// <summary>Inward speed at which a press reads as its strongest.</summary>
        internal const float FullPressSpeed = 8f;

        /// <summary>Once a press effect has fired, the next one waits at least this long.</summary>
        internal const float FlareInterval = 0.5f;

        /// <summary>How long a remote player has to be pressing before the press is marked.</summary>
        internal const float RemotePlayerDwell = 0.35f;

        /// <summary>
        /// Both flags must be set. Either one alone leaves the barrier off for monsters and
        /// visitors alike.
        /// </summary>
        internal static bool Active(TerritoryFlags flags)
        {
            return (flags & (TerritoryFlags.NoMonsterSpawns | TerritoryFlags.RunicBarrier))
                == (TerritoryFlags.NoMonsterSpawns | TerritoryFlags.RunicBarrier);
        }

        /// <summary>True when this territory stops players without membership rather than only
        /// monsters.</summary>
        internal static bool KeepsOutVisitors(TerritoryFlags flags)
        {
            return Active(flags) && (flags & TerritoryFlags.BarrierKeepsOutVisitors) != 0;
        }

        /// <summary>
        /// One rule for what the barrier does to a body. A player is held only where a barrier keeps
        /// visitors out, and then only a member or an admin with the bypass flag are let through.
        /// Anything else is a monster, and only a hostile one of them: tamed and neutral creatures
        /// pass.
        /// </summary>
        internal static bool Stops(TerritoryFlags flags, bool isPlayer, bool isTamed, bool hostile,
            bool isMember, bool isAdmin, bool bypass)
        {
            if (isPlayer)
            {
                // For players, tameness and hostility are ignored. An admin without the bypass
                // flag is held like any other non-member.
                return KeepsOutVisitors(flags) && !isMember && !(isAdmin && bypass);
            }

            // Membership and admin status never matter for a non-player. Only a hostile creature
            // that is not tamed is stopped.
            return Active(flags) && hostile && !isTamed;
        }

        /// <summary>
        /// Ground an earlier territory holds near this one, with its bounding box as a cheap first
        /// test before the footprint itself.
        /// </summary>
        internal struct Pocket
        {
            public TerritoryGround Ground;
            public float MinX, MinZ, MaxX, MaxZ;

            /// <summary>Boxes are only a cheap first test - the footprint that decides is the real one.</summary>
            public bool Contains(Vector3 p)
            {
                return p.x >= MinX && p.x <= MaxX && p.z >= MinZ && p.z <= MaxZ && Ground.Contains(p);
            }
        }

        /// <summary>
        /// The ground a territory has lost to the ones built before it - every earlier territory
        /// whose bounding box meets the given one. Territories are numbered in building order, so
        /// this is what keeps every position owned by exactly one of them.
        /// </summary>
        internal static Pocket[] PocketsFor(
            IReadOnlyList<Territory> all, int index, float minX, float minZ, float maxX, float maxZ)
        {
            var pockets = new List<Pocket>();
            // Only territories with a lower index count, so territory 0 always gets an empty array
            // and keeps all of its ground.
            for (int n = 0; n < index; n++)
            {
                Territory other = all[n];
                TerritoryGround g = other.Ground;
                g.Bounds(out float gx0, out float gz0, out float gx1, out float gz1);
                // Boxes that only touch at an edge still count as meeting, because the comparisons
                // are strict.
                if (gx1 < minX || gx0 > maxX || gz1 < minZ || gz0 > maxZ)
                {
                    continue;
                }

                pockets.Add(new Pocket { Ground = g, MinX = gx0, MinZ = gz0, MaxX = gx1, MaxZ = gz1 });
            }

            return pockets.ToArray();
        }

        /// <summary>Whether this territory is what governs a position - inside its footprint and not
        /// inside ground an earlier territory occupies.</summary>
        internal static bool Governs(TerritoryGround ground, Pocket[] pockets, Vector3 p)
        {
            // Pockets only take ground away, so a point outside this footprint is never governed,
            // whatever the pockets say.
            if (!ground.Contains(p))
            {
                return false;
            }

            // Null means no earlier territory is considered. The short Decide overload passes
            // null.
            if (pockets != null)
            {
                for (int i = 0; i < pockets.Length; i++)
                {
                    if (pockets[i].Contains(p))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Whether a position is close enough to a territory's footprint for any of its barrier
        /// arithmetic to matter.
        /// </summary>
        internal static bool WithinReach(TerritoryGround ground, Vector3 p, float pad)
        {
            // Every shape kind is tested against a circle of OuterRadius plus the pad. Empty
            // shapes never count, so a ground with only empty shapes is never within reach.
            for (int i = 0; i < ground.Count; i++)
            {
                TerritoryShape s = ground[i];
                if (!s.IsEmpty)
                {
                    float dx = p.x - s.CenterX;
                    float dz = p.z - s.CenterZ;
                    float reach = s.OuterRadius + pad;
                    if (dx * dx + dz * dz <= reach * reach)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static Vector3 ToLocal(TerritoryShape s, Vector3 p)
        {
            var c = new Vector3(p.x - s.CenterX, 0f, p.z - s.CenterZ);
            // A circle looks the same at any yaw, so the rotation is skipped. The negative yaw
            // undoes the shape's turn.
            return s.Kind == TerritoryShapeKind.Circle ? c : Quaternion.Euler(0f, -s.Yaw, 0f) * c;
        }

        private static Vector3 ToWorld(TerritoryShape s, Vector3 local, float y)
        {
            Vector3 w = s.Kind == TerritoryShapeKind.Circle ? local : Quaternion.Euler(0f, s.Yaw, 0f) * local;
            return new Vector3(s.CenterX + w.x, y, s.CenterZ + w.z);
        }

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Scratch arrays shared by every RayExit call. They grow to the largest shape count seen
        /// and are never shrunk.
        /// </summary>
        private static float[] _from = new float[16];
        private static float[] _to = new float[16];

        /// <summary>
        /// The union's depth along a ray - the latest point that is still inside at least one shape,
        /// walking through overlaps. Rectangles intersect slab by slab. The distance from that exit
        /// to the next shape further along the ray is reported through <paramref name="gap"/>.
        /// </summary>
        private static float RayExit(TerritoryGround ground, Vector3 p, float dx, float dz,
            out float gap)
        {
            int c = ground.Count;
            if (_from.Length < c)
            {
                _from = new float[c];
                _to = new float[c];
            }

            int n = 0;
            for (int i = 0; i < c; i++)
            {
                TerritoryShape s = ground[i];
                if (s.IsEmpty)
                {
                    continue;
                }

                Vector3 local = ToLocal(s, p);
                float t0, t1;

                if (s.Kind == TerritoryShapeKind.Circle)
                {
                    // This quadratic assumes (dx, dz) has unit length. Every caller passes a
                    // cos/sin pair or a normalised vector.
                    float b = local.x * dx + local.z * dz;
                    float c2 = local.x * local.x + local.z * local.z - s.HalfX * s.HalfX;
                    float d = b * b - c2;
                    if (d < 0f)
                    {
                        continue;
                    }

                    float sq = Mathf.Sqrt(d);
                    t0 = -b - sq;
                    t1 = -b + sq;
                }
                else
                {
                    // The ray direction is turned into the rectangle's own frame, so the slabs can
                    // be axis-aligned.
                    Vector3 ld = Quaternion.Euler(0f, -s.Yaw, 0f) * new Vector3(dx, 0f, dz);
                    t0 = float.MinValue;
                    t1 = float.MaxValue;
                    if (!Span(local.x, ld.x, s.HalfX, ref t0, ref t1) ||
                        !Span(local.z, ld.z, s.HalfZ, ref t0, ref t1) || t0 > t1)
                    {
                        continue;
                    }
                }

                // A shape lying wholly behind the start is dropped. One that begins behind but
                // reaches ahead is kept with a negative t0.
                if (t1 <= 0f)
                {
                    continue;
                }

                _from[n] = t0;
                _to[n] = t1;
                n++;
            }

            // Starting at 0, t jumps to the far end of any interval that begins at or before it,
            // with 1e-4 of slack so touching shapes chain. The loop repeats until nothing extends,
            // so the order of shapes does not matter. Example: [-2, 3] and [2.9, 7] give t = 3,
            // then 7.
            float t = 0f;
            bool extended = true;
            while (extended)
            {
                extended = false;
                for (int i = 0; i < n; i++)
                {
                    if (_from[i] <= t + 1e-4f && _to[i] > t)
                    {
                        t = _to[i];
                        extended = true;
                    }
                }
            }

            // Stays infinite when no further shape lies ahead. NearestOutside uses it to keep its
            // margin short of the next shape.
            gap = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                if (_from[i] > t + 1e-4f && _from[i] - t < gap)
                {
                    gap = _from[i] - t;
                }
            }

            return t;
        }

        private static bool Span(float start, float delta, float half, ref float a, ref float b)
        {
            // A ray parallel to the slab is either inside it all the way or never. The bounds are
            // left as they are.
            if (Mathf.Abs(delta) < 1e-9f)
            {
                return Mathf.Abs(start) <= half;
            }

            // A negative delta swaps which side is entered first, hence the Min and Max below.
            float ta = (-half - start) / delta;
            float tb = (half - start) / delta;
            a = Mathf.Max(a, Mathf.Min(ta, tb));
            b = Mathf.Min(b, Mathf.Max(ta, tb));
            return true;
        }

        /// <summary>Horizontal, with an initial survey to bracket the exit and a golden-section search
        /// inside the bracket.</summary>
        internal static Vector3 NearestOutside(TerritoryGround ground, Vector3 p, float margin)
        {
            // A position already outside is returned unchanged.
            if (!ground.Contains(p))
            {
                return p;
            }

            // Written negated so that NaN is also raised to the 0.05 minimum.
            if (!(margin >= 0.05f))
            {
                margin = 0.05f;
            }

            float best = float.MaxValue;
            float bestGap = 0f;
            float dx = 1f, dz = 0f;

            // Sixty-four evenly spaced rays bracket the exit for the refinement below.
            const int Rays = 64;
            for (int i = 0; i < Rays; i++)
            {
                // The rays are 2π/64 apart, about 5.6 degrees.
                float a = i * (2f * Mathf.PI / Rays);
                Consider(ground, p, Mathf.Cos(a), Mathf.Sin(a), ref best, ref bestGap, ref dx, ref dz);
            }

            // And the exits along each containing shape's own directions: straight out from a
            // circle's centre, and along both axes of a rectangle.
            for (int i = 0; i < ground.Count; i++)
            {
                TerritoryShape s = ground[i];
                if (!s.Contains(p))
                {
                    continue;
                }

                if (s.Kind == TerritoryShapeKind.Circle)
                {
                    float ux = p.x - s.CenterX;
                    float uz = p.z - s.CenterZ;
                    // At the exact centre there is no outward direction, so the survey rays alone
                    // must cover it.
                    float m = Mathf.Sqrt(ux * ux + uz * uz);
                    if (m > 1e-4f)
                    {
                        Consider(ground, p, ux / m, uz / m, ref best, ref bestGap, ref dx, ref dz);
                    }

                    continue;
                }

                Quaternion r = Quaternion.Euler(0f, s.Yaw, 0f);
                // Both axes, each in both directions: a point in a corner can be nearer either side.
                Vector3 ax = r * new Vector3(1f, 0f, 0f);
                Vector3 az = r * new Vector3(0f, 0f, 1f);
                Consider(ground, p, ax.x, ax.z, ref best, ref bestGap, ref dx, ref dz);
                Consider(ground, p, -ax.x, -ax.z, ref best, ref bestGap, ref dx, ref dz);
                Consider(ground, p, az.x, az.z, ref best, ref bestGap, ref dx, ref dz);
                Consider(ground, p, -az.x, -az.z, ref best, ref bestGap, ref dx, ref dz);
            }

            if (best < float.MaxValue)
            {
                // Refine within one survey spacing either side of the best direction found so far.
                float normal = (float)Math.Atan2(dz, dx);
                // The bracket is one survey spacing either side of the best direction, about
                // ±0.098 rad.
                float lo = normal - (2f * Mathf.PI / Rays), hi = normal + (2f * Mathf.PI / Rays);

                // Golden-section search over the angle; any better exit a probe finds is kept.
                const float InvPhi = 0.618034f;
                // This assumes the exit distance has a single minimum inside the bracket. Probe
                // also records any better exit it meets, so the result is never worse than the
                // survey's.
                float c = hi - InvPhi * (hi - lo);
                float d = lo + InvPhi * (hi - lo);
                float cT = Probe(ground, p, c, ref best, ref bestGap, ref dx, ref dz);
                float dT = Probe(ground, p, d, ref best, ref bestGap, ref dx, ref dz);
                // Twenty-four steps shrink the bracket by 0.618^24, about 1e-5, leaving roughly
                // 2e-6 rad of the 0.196 rad width.
                for (int iter = 0; iter < 24; iter++)
                {
                    // The lower probe's side is kept, because the search is for the shortest exit.
                    if (cT < dT) { hi = d; d = c; dT = cT; c = hi - InvPhi * (hi - lo); cT = Probe(ground, p, c, ref best, ref bestGap, ref dx, ref dz); }
                    else { lo = c; c = d; cT = dT; d = lo + InvPhi * (hi - lo); dT = Probe(ground, p, d, ref best, ref bestGap, ref dx, ref dz); }
                }
            }

            if (best < float.MaxValue)
            {
                // The first offset is capped at half the gap, so it lands between this exit and
                // the next shape. Example: margin 0.75 and gap 1.0 give 0.5.
                float m = Mathf.Min(margin, bestGap * 0.5f);
                // Each candidate is checked against the real footprint. With margin 0.75 and an
                // infinite gap, the offsets tried are 0.75, 0.75, 1.125, 1.5, 1.875, 2.25.
                for (int i = 0; i < 6; i++)
                {
                    var cand = new Vector3(p.x + dx * (best + m), p.y, p.z + dz * (best + m));
                    if (!ground.Contains(cand))
                    {
                        return cand;
                    }

                    m = i == 0 ? margin : m + margin * 0.5f;
                }
            }

            // Fallback: rings of 32 directions, with the radius growing ×1.5 from twice the margin
            // up to the bounds' longer side plus two margins. For margin 0.75 the radii go 1.5,
            // 2.25, 3.375, and so on.
            ground.Bounds(out float x0, out float z0, out float x1, out float z1);
            float range = Mathf.Max(x1 - x0, z1 - z0) + 2f * margin;
            for (float r = margin * 2f; r <= range; r *= 1.5f)
            {
                for (int i = 0; i < 32; i++)
                {
                    float a = i * (2f * Mathf.PI / 32f);
                    var cand = new Vector3(p.x + Mathf.Cos(a) * r, p.y, p.z + Mathf.Sin(a) * r);
                    if (!ground.Contains(cand))
                    {
                        return cand;
                    }
                }
            }

            // Last resort: just beyond the bounding box's largest x, keeping the body's own z and
            // y.
            return new Vector3(x1 + margin, p.y, p.z);
        }

        private static void Consider(TerritoryGround ground, Vector3 p, float dx, float dz,
            ref float bestT, ref float bestGap, ref float bestDx, ref float bestDz)
        {
            float t = RayExit(ground, p, dx, dz, out float gap);
            // Written negated so that a NaN exit is never taken. On a tie, the direction
            // considered first stays.
            if (!(t < bestT))
            {
                return;
            }

            bestT = t;
            bestGap = gap;
            bestDx = dx;
            bestDz = dz;
        }

        private static float Probe(TerritoryGround ground, Vector3 p, float angle,
            ref float bestT, ref float bestGap, ref float bestDx, ref float bestDz)
        {
            float dx = Mathf.Cos(angle), dz = Mathf.Sin(angle);
            float t = RayExit(ground, p, dx, dz, out float gap);
            if (t < bestT)
            {
                bestT = t;
                bestGap = gap;
                bestDx = dx;
                bestDz = dz;
            }

            return t;
        }

        /// <summary>
        /// The hold decision. A position this territory does not govern is left free. One it does
        /// govern is put back to <paramref name="last"/> when that earlier position was recent, near
        /// and outside; otherwise it is evicted to the nearest point outside.
        /// </summary>
        internal static HoldKind Decide(TerritoryGround ground, bool haveLast, Vector3 last, float lastAge,
            Vector3 now, float margin, out Vector3 to)
        {
            return Decide(ground, null, haveLast, last, lastAge, now, margin, out to);
        }

        internal static HoldKind Decide(TerritoryGround ground, Pocket[] pockets, bool haveLast,
            Vector3 last, float lastAge, Vector3 now, float margin, out Vector3 to)
        {
            if (!Governs(ground, pockets, now))
            {
                to = now;
                return HoldKind.Free;
            }

            // Hold only when there is a last position aged 0 to 1.5 s, it lies within 12 m
            // horizontally, and this territory did not govern it. A negative age never holds.
            if (haveLast && lastAge >= 0f && lastAge <= MaxHoldAge && FlatSqr(last, now) <= MaxHoldStep * MaxHoldStep &&
                !Governs(ground, pockets, last))
            {
                to = last;
                return HoldKind.Hold;
            }

            // Eviction works from this territory's whole footprint, pockets aside. The point
            // returned is outside all of this territory's shapes.
            to = NearestOutside(ground, now, margin);
            return HoldKind.Evict;
        }

        /// <summary>
        /// Where a movement from outside ground to inside it first crossed the union's boundary.
        /// <paramref name="outward"/> is the boundary's outward normal at that point. Overlapping
        /// shapes yield the earliest crossing of any of them and the normal at it.
        /// </summary>
        internal static bool EdgeCrossing(TerritoryGround ground, Vector3 from, Vector3 to,
            out Vector3 point, out Vector3 outward)
        {
            float enter = float.MaxValue;
            float nx = 0f, nz = 0f;
            // The loop runs only while the source is outside the ground. A source already inside
            // therefore finds no crossing and returns false.
            for (int i = 0; i < ground.Count && !ground.Contains(from); i++)
            {
                TerritoryShape s = ground[i];
                // Only a strictly earlier entry replaces the one kept, so a tie keeps the shape
                // listed first.
                if (s.IsEmpty || !SegmentEntry(s, from, to, out float t, out float ox, out float oz) || !(t < enter))
                {
                    continue;
                }

                enter = t;
                nx = ox;
                nz = oz;
            }

            if (enter == float.MaxValue)
            {
                point = from;
                // No crossing found - point away from the target and report none.
                float fx = from.x - to.x, fz = from.z - to.z;
                float m = Mathf.Sqrt(fx * fx + fz * fz);
                // When from and to coincide there is no direction to reverse, so +x stands in.
                outward = m > 1e-5f ? new Vector3(fx / m, 0f, fz / m) : new Vector3(1f, 0f, 0f);
                return false;
            }

            // Height is interpolated too. Only the normal is kept flat.
            point = new Vector3(
                from.x + (to.x - from.x) * enter,
                from.y + (to.y - from.y) * enter,
                from.z + (to.z - from.z) * enter);
            outward = new Vector3(nx, 0f, nz);
            return true;
        }

        /// <summary>Parameter along the segment and the boundary's outward normal where it first passes
        /// from outside this piece's footprint to inside. <paramref name="t"/> is zero when the source
        /// was already inside.</summary>
        private static bool SegmentEntry(TerritoryShape s, Vector3 from, Vector3 to,
            out float t, out float nx, out float nz)
        {
            t = 0f;
            nx = nz = 0f;
            Vector3 a = ToLocal(s, from);
            Vector3 b = ToLocal(s, to);
            float vx = b.x - a.x, vz = b.z - a.z;

            if (s.Kind == TerritoryShapeKind.Circle)
            {
                // |a + t*v| = r, earliest t in [0,1]; the source is outside, so the smaller root is it.
                // A source already inside takes t = 0 and the normal is taken at the source instead.
                float c = a.x * a.x + a.z * a.z - s.HalfX * s.HalfX;
                // c ≤ 0 means the source is on or inside this circle.
                if (c <= 0f)
                {
                    t = 0f;
                }
                else
                {
                    float qa = vx * vx + vz * vz;
                    // A movement of zero length cannot enter the circle.
                    if (qa < 1e-12f)
                    {
                        return false;
                    }

                    float qb = 2f * (a.x * vx + a.z * vz);
                    float disc = qb * qb - 4f * qa * c;
                    if (disc < 0f)
                    {
                        return false;
                    }

                    // The smaller root is the first contact. A root outside [0, 1] falls before or
                    // after this step, so the step does not enter.
                    t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    if (t < 0f || t > 1f)
                    {
                        return false;
                    }
                }

                float rx = a.x + vx * t, rz = a.z + vz * t;
                float rm = Mathf.Sqrt(rx * rx + rz * rz);
                // A crossing at the exact centre has no radial direction, so +x stands in.
                if (rm < 1e-5f)
                {
                    rx = 1f;
                    rz = 0f;
                    rm = 1f;
                }

                nx = rx / rm;
                nz = rz / rm;
                return true;
            }

            float t0 = float.MinValue, t1 = float.MaxValue;
            bool xFace = true;

            if (!Slab(a.x, vx, s.HalfX, ref t0, ref t1, ref xFace, true) ||
                !Slab(a.z, vz, s.HalfZ, ref t0, ref t1, ref xFace, false))
            {
                return false;
            }

            // t0 > t1 means the line misses the box. t1 < 0 means the box lies wholly behind the
            // start.
            if (t0 > t1 || t1 < 0f)
            {
                return false;
            }

            // A start already inside the box clamps to t = 0. A first contact beyond t = 1 is not
            // reached this step.
            t = Mathf.Max(t0, 0f);
            if (t > 1f)
            {
                return false;
            }

            // Outward normal at the crossing point, rotated to world. A source already inside takes
            // the nearer face, so the nudge still moves it out.
            float rxp = a.x + vx * t, rzp = a.z + vz * t;
            Vector3 lo = xFace
                ? new Vector3(rxp >= 0f ? 1f : -1f, 0f, 0f)
                : new Vector3(0f, 0f, rzp >= 0f ? 1f : -1f);
            if (t0 < 0f)
            {
                // The face with the smaller remaining half-extent is chosen. Half-extents 5 × 3
                // with a = (4, 0) leave 1 on x and 3 on z, so the +x face wins.
                lo = (s.HalfX - Mathf.Abs(a.x)) <= (s.HalfZ - Mathf.Abs(a.z))
                    ? new Vector3(a.x >= 0f ? 1f : -1f, 0f, 0f)
                    : new Vector3(0f, 0f, a.z >= 0f ? 1f : -1f);
            }

            Vector3 wn = Quaternion.Euler(0f, s.Yaw, 0f) * lo;
            nx = wn.x;
            nz = wn.z;
            return true;
        }

        /// <summary>Half-extent slab clip. <paramref name="xFace"/> records which axis last raised
        /// <paramref name="tMin"/>, so the crossing's outward normal comes from the face actually
        /// entered. Returns false only when the line runs parallel to the slab and outside it.</summary>
        private static bool Slab(float start, float delta, float half, ref float tMin, ref float tMax,
            ref bool xFace, bool isX)
        {
            if (Mathf.Abs(delta) < 1e-9f)
            {
                return Mathf.Abs(start) <= half;
            }

            float ta = (-half - start) / delta;
            float tb = (half - start) / delta;
            float lo = Mathf.Min(ta, tb);
            float hi = Mathf.Max(ta, tb);
            // The comparison is strict, so on equal entry times the axis that set tMin first keeps
            // the face.
            if (lo > tMin)
            {
                tMin = lo;
                xFace = isX;
            }

            if (hi < tMax)
            {
                tMax = hi;
            }

            return true;
        }

        /// <summary>
        /// Nearest point on any shape's boundary and the outward normal there, for a position outside
        /// every shape. Returns false when the position is inside one of them.
        /// </summary>
        internal static bool ClosestEdge(TerritoryGround ground, Vector3 p,
            out Vector3 edge, out Vector3 outward, out float distance)
        {
            edge = p;
            outward = new Vector3(1f, 0f, 0f);
            distance = 0f;
            float best = float.MaxValue;

            for (int i = 0; i < ground.Count; i++)
            {
                TerritoryShape s = ground[i];
                if (s.IsEmpty)
                {
                    continue;
                }

                Vector3 l = ToLocal(s, p);
                float d;
                Vector3 e, n;

                if (s.Kind == TerritoryShapeKind.Circle)
                {
                    float lm = Mathf.Sqrt(l.x * l.x + l.z * l.z);
                    d = lm - s.HalfX;
                    // Any shape that contains the position ends the search with false.
                    if (d <= 0f)
                    {
                        // Inside this shape - there is no outside edge to report.
                        return false;
                    }

                    n = lm > 1e-5f ? new Vector3(l.x / lm, 0f, l.z / lm) : new Vector3(1f, 0f, 0f);
                    e = n * s.HalfX;
                }
                else
                {
                    // Clamping into the half-extents gives the rectangle's nearest point. A
                    // distance of 0 means the position is on or inside the rectangle.
                    float cx = Mathf.Clamp(l.x, -s.HalfX, s.HalfX);
                    float cz = Mathf.Clamp(l.z, -s.HalfZ, s.HalfZ);
                    float dx = l.x - cx, dz = l.z - cz;
                    d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d <= 0f)
                    {
                        return false;
                    }

                    n = new Vector3(dx / d, 0f, dz / d);
                    e = new Vector3(cx, 0f, cz);
                }

                // Only a strictly nearer edge replaces the one kept, so ties keep the earlier
                // shape.
                if (!(d >= best))
                {
                    best = d;
                    Vector3 we = ToWorld(s, e, p.y);
                    Vector3 wn = s.Kind == TerritoryShapeKind.Circle ? n : Quaternion.Euler(0f, s.Yaw, 0f) * n;
                    edge = we;
                    outward = new Vector3(wn.x, 0f, wn.z);
                    distance = d;
                }
            }

            // False as well when the ground has no non-empty shape.
            return best != float.MaxValue;
        }

        /// <summary>How fast the body is moving inward - negative means heading away. Horizontal only;
        /// height belongs to the ground, not to the approach.</summary>
        internal static float InwardSpeed(Vector3 velocity, Vector3 outward)
        {
            // The outward normal points away from the ground, so a negative dot product is inward.
            // Velocity (0, 0, -3) against outward (0, 0, 1) gives 3.
            return -(velocity.x * outward.x + velocity.z * outward.z);
        }

        /// <summary>
        /// An inelastic stop against the edge: zeroes the into-the-edge component of a velocity and
        /// keeps the along-the-edge and vertical components.
        /// </summary>
        internal static Vector3 CancelInward(Vector3 velocity, Vector3 outward)
        {
            float speed = InwardSpeed(velocity, outward);
            // A body not moving inward is returned untouched, and so is a NaN speed. Example: (2,
            // 1, -3) against outward (0, 0, 1) becomes (2, 1, 0).
            if (!(speed > 0f))
            {
                return velocity;
            }

            return new Vector3(
                velocity.x + outward.x * speed,
                velocity.y,
                velocity.z + outward.z * speed);
        }

        /// <summary>How far outside the edge a body may be and still count as pressing, widened with
        /// its own radius so a wolf and a bull are not held to the same distance.</summary>
        internal static float ReachFor(float radius)
        {
            // The floor is PressReach, so a radius of zero or below still gets 1.5. A radius of 1
            // gives 2.5.
            return Mathf.Clamp(PressReach + radius, PressReach, PressReachMax);
        }

        /// <summary>Pressing means walking the way in while actually at the barrier - the reach exists
        /// because the edge is a line on the ground and a body's feet never reach it exactly.</summary>
        internal static bool Pressing(float distanceOutside, float reach, float inwardSpeed)
        {
            // Both limits are inclusive: exactly at the reach and exactly at 0.6 m/s still counts
            // as pressing.
            return distanceOutside <= reach && inwardSpeed >= MinPressSpeed;
        }

        /// <summary>Press strength from 0.2 to 1 for a press, or 0 below the pressing speed, so a hard
        /// slam reads stronger than a slow lean.</summary>
        internal static float Strength(float inwardSpeed)
        {
            if (!(inwardSpeed >= MinPressSpeed))
            {
                return 0f;
            }

            // 0.6 m/s gives 0.26, 4 m/s gives 0.6, and 8 m/s or more gives 1. A real press
            // therefore never reaches the 0.2 floor.
            return Mathf.Clamp(0.2f + 0.8f * (inwardSpeed / FullPressSpeed), 0.2f, 1f);
        }

        /// <summary>
        /// Whether another press effect is due - held to one per <see cref="FlareInterval"/> so a body
        /// pressing in place does not stack effects. A schedule further ahead than one interval is
        /// pulled back to now.
        /// </summary>
        internal static bool FlareDue(ref float next, float now)
        {
            // This covers a clock that went back. With next = 100 and now = 10, next becomes 10
            // and the effect fires at once.
            if (next - now > FlareInterval)
            {
                next = now;
            }

            if (now < next)
            {
                return false;
            }

            next = now + FlareInterval;
            return true;
        }

        /// <summary>
        /// Clock for how long a body has stood against the edge. A release resets rather than
        /// decaying, so a body must dwell again before it counts.
        /// </summary>
        internal static float AdvanceDwell(float dwell, bool pressing, float dt)
        {
            if (!pressing)
            {
                // Any tick without a press drops the dwell to zero.
                return 0f;
            }

            return dwell + dt;
        }
    }
}
