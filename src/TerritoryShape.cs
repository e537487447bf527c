using System;
using UnityEngine;

namespace TerroritySmellatory;

public enum TerritoryShapeKind : int
{
    Circle = 0,
    Square = 1,
    Rectangle = 2
}

/// <summary>
/// The footprint of one zone on the ground.
/// </summary>
/// <remarks>
/// <para>
/// A <b>circle</b> is a centre and a radius and nothing else: <see cref="HalfX"/> is the radius.
/// </para>
/// <para>
/// A <b>square</b> has <c>HalfX == HalfZ</c> and a <b>rectangle</b> need not: <see cref="HalfX"/> is
/// then the half-width along its own local x, and both are rotated by <see cref="Yaw"/>.
/// </para>
/// <para>
/// All containment, distance and overlap answers are in the XZ plane: a footprint is a column over
/// the ground, not a ball.
/// </para>
/// </remarks>
public readonly struct TerritoryShape
{
    public readonly TerritoryShapeKind Kind;

    /// <summary>World x of the footprint's centre.</summary>
    public readonly float CenterX;

    /// <summary>World z of the footprint's centre.</summary>
    public readonly float CenterZ;

    /// <summary>
    /// Radius (circle), or half-width along the footprint's own local x (square and rectangle).
    /// Always non-negative; the constructor clamps.
    /// </summary>
    public readonly float HalfX;

    /// <summary>
    /// Half-depth along the footprint's own local z. Equal to <see cref="HalfX"/> for a circle and
    /// for a square.
    /// </summary>
    public readonly float HalfZ;

    /// <summary>Degrees, rotating the footprint about its vertical axis; <c>0</c> is north-aligned and <c>Circle</c> ignores it.</summary>
    public readonly float Yaw;

    public TerritoryShape(TerritoryShapeKind kind, float centerX, float centerZ, float halfX, float halfZ, float yaw)
    {
        Kind = kind;
        CenterX = centerX;
        CenterZ = centerZ;
        // Negative sizes clamp to 0, which IsEmpty then treats as a shape containing nothing.
        HalfX = Mathf.Max(0f, halfX);

        // Only a rectangle keeps its own HalfZ. A square or circle takes HalfX, whatever halfZ was
        // passed.
        HalfZ = kind == TerritoryShapeKind.Rectangle ? Mathf.Max(0f, halfZ) : HalfX;
        // Yaw is wrapped into [0, 360), so -90 becomes 270. A circle's is forced to 0 whatever was
        // given.
        Yaw = kind == TerritoryShapeKind.Circle ? 0f : Mathf.Repeat(yaw, 360f);
    }

    /// <summary>The footprint's centre on the ground, with y zero.</summary>
    public Vector3 Center => new(CenterX, 0f, CenterZ);

    /// <summary>True for a degenerate footprint that contains nothing. A zero half-extent must not
    /// reach the distance and containment math as if it were a real shape.</summary>
    public bool IsEmpty => HalfX <= 0f || HalfZ <= 0f;

    /// <summary>The circumradius - the radius of the smallest circle about the centre that contains the whole footprint.</summary>
    /// <remarks>
    /// For a circle this is <see cref="HalfX"/>; for a square or rectangle it is
    /// <c>√(HalfX² + HalfZ²)</c>, the distance to a corner.
    /// </remarks>
    public float OuterRadius
    {
        get
        {
            // Halves 3 and 4 give a circumradius of 5.
            return Kind == TerritoryShapeKind.Circle ? HalfX : Mathf.Sqrt(HalfX * HalfX + HalfZ * HalfZ);
        }
    }

    /// <summary>The footprint's area in square metres.</summary>
    public float Area
    {
        get
        {
            // A box is 2·HalfX by 2·HalfZ, so halves of 3 and 2 give 24.
            return Kind == TerritoryShapeKind.Circle ? Mathf.PI * HalfX * HalfX : 4f * HalfX * HalfZ;
        }
    }

    /// <summary>The length of the footprint's outline, in metres.</summary>
    public float Perimeter
    {
        get
        {
            return Kind == TerritoryShapeKind.Circle ? 2f * Mathf.PI * HalfX : 4f * (HalfX + HalfZ);
        }
    }

    /// <summary>The point relative to the centre, rotated so the footprint reads as axis-aligned.</summary>
    private Vector3 ToLocal(Vector3 p)
    {
        var d = new Vector3(p.x - CenterX, 0f, p.z - CenterZ);
        // y is dropped first, making every test planar. Rotating by -Yaw undoes the +Yaw that
        // Corner and PerimeterPoint apply; a circle needs no rotation.
        return Kind == TerritoryShapeKind.Circle ? d : Quaternion.Euler(0f, -Yaw, 0f) * d;
    }

    public bool Contains(Vector3 p)
    {
        if (IsEmpty)
        {
            return false;
        }

        var local = ToLocal(p);
        if (Kind == TerritoryShapeKind.Circle)
        {
            // Compared squared, with no root. A point on the edge counts as inside, as it does for
            // boxes below.
            return local.x * local.x + local.z * local.z <= HalfX * HalfX;
        }

        return Mathf.Abs(local.x) <= HalfX && Mathf.Abs(local.z) <= HalfZ;
    }

    /// <summary>How far the point is from this footprint - zero when it is inside, the plan distance
    /// to the nearest part of the edge otherwise, and <c>float.MaxValue</c> for an empty footprint.
    /// For a square or rectangle this measures to the nearest side or corner, not from the centre
    /// less the half-extent.</summary>
    public float DistanceOutside(Vector3 p)
    {
        if (IsEmpty)
        {
            return float.MaxValue;
        }

        var local = ToLocal(p);
        if (Kind == TerritoryShapeKind.Circle)
        {
            return Mathf.Max(0f, Mathf.Sqrt(local.x * local.x + local.z * local.z) - HalfX);
        }

        // Overshoot per axis, 0 on an axis within range. Local (5, 3) against halves 2 and 1 gives
        // 3 and 2, so √13 ≈ 3.61 to the corner; with one overshoot at 0 this is the distance to a
        // side.
        var dx = Mathf.Max(0f, Mathf.Abs(local.x) - HalfX);
        var dz = Mathf.Max(0f, Mathf.Abs(local.z) - HalfZ);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>True when a disc of <paramref name="radius"/> around the point meets this footprint;
    /// a non-positive radius tests the point alone.</summary>
    public bool Overlaps(Vector3 p, float radius)
    {
        // DistanceOutside is never negative, so the < test below could never pass with a radius of
        // 0 or less; containment stands in.
        if (radius <= 0f)
        {
            return Contains(p);
        }

        // Strict: a disc that only touches the edge does not overlap.
        return DistanceOutside(p) < radius;
    }

    /// <summary>True when this footprint wholly contains the disc.</summary>
    public bool ContainsCircle(Vector3 p, float radius)
    {
        if (radius <= 0f)
        {
            return Contains(p);
        }

        if (IsEmpty)
        {
            return false;
        }

        var local = ToLocal(p);
        if (Kind == TerritoryShapeKind.Circle)
        {
            return Mathf.Sqrt(local.x * local.x + local.z * local.z) + radius <= HalfX;
        }

        // The disc must fit within each half-extent separately: halves 5 and 3 with radius 2 allow
        // |x| up to 3 and |z| up to 1.
        return Mathf.Abs(local.x) + radius <= HalfX && Mathf.Abs(local.z) + radius <= HalfZ;
    }

    /// <summary>
    /// A point on the footprint's edge in world space, for t in 0..1, clockwise from local +z (north).
    /// A circle is one full turn; a square or rectangle walks its four sides at equal distance along
    /// the outline per step of t.
    /// </summary>
    public Vector3 PerimeterPoint(float t)
    {
        t = Mathf.Repeat(t, 1f);
        if (Kind == TerritoryShapeKind.Circle)
        {
            // Sin on x and cos on z start at +z and turn toward +x, clockwise seen from above.
            var a = t * Mathf.PI * 2f;
            return new Vector3(CenterX + Mathf.Sin(a) * HalfX, 0f, CenterZ + Mathf.Cos(a) * HalfX);
        }

        // Built in local space, then rotated; one walk serves both square and rectangle.
        var w2 = HalfX * 2f;
        var d2 = HalfZ * 2f;
        // s is the distance walked along the outline, 0 up to the full perimeter 2·(w2 + d2).
        // Halves 2 and 1 give a perimeter of 12; t 0.5 gives s 6, which falls on the south edge at
        // local (2, -1).
        var s = t * (w2 + d2) * 2f;
        Vector3 local;
        if (s < w2)
        {
            // north edge, sweeping the rotated x from -HalfX to +HalfX
            local = new Vector3(-HalfX + s, 0f, HalfZ);
        }
        else if (s < w2 + d2)
        {
            // east edge, sweeping the rotated z from +HalfZ to -HalfZ
            local = new Vector3(HalfX, 0f, HalfZ - (s - w2));
        }
        else if (s < w2 + w2 + d2)
        {
            // south edge, sweeping the rotated x from +HalfX to -HalfX
            local = new Vector3(HalfX - (s - w2 - d2), 0f, -HalfZ);
        }
        else
        {
            // west edge, sweeping the rotated z from -HalfZ to +HalfZ
            local = new Vector3(-HalfX, 0f, -HalfZ + (s - w2 - w2 - d2));
        }

        return Center + Quaternion.Euler(0f, Yaw, 0f) * local;
    }

    public bool SameAs(TerritoryShape o)
    {
        // Compares the stored values, already clamped and wrapped, so shapes built with yaw 370
        // and yaw 10 match.
        return Kind == o.Kind
            && CenterX == o.CenterX && CenterZ == o.CenterZ
            && HalfX == o.HalfX && HalfZ == o.HalfZ && Yaw == o.Yaw;
    }

    /// <summary>One of the four corners of the footprint in world space, in order around the outline
    /// so consecutive corners are its edges, rotated as <see cref="PerimeterPoint"/> rotates.</summary>
    public Vector3 Corner(int i)
    {
        // Corners run (-HalfX,-HalfZ), (-HalfX,+HalfZ), (+HalfX,+HalfZ), (+HalfX,-HalfZ); each
        // neighbouring pair, and 3 back to 0, is one edge.
        var x = (i == 0 || i == 1) ? -HalfX : HalfX;
        var z = (i == 0 || i == 3) ? -HalfZ : HalfZ;
        return Center + Quaternion.Euler(0f, Yaw, 0f) * new Vector3(x, 0f, z);
    }

    /// <summary>The footprint's axis-aligned horizontal bounds - exact for a circle, the rotated box's
    /// extent for a square or rectangle.</summary>
    public void Bounds(out float minX, out float minZ, out float maxX, out float maxZ)
    {
        if (Kind == TerritoryShapeKind.Circle)
        {
            minX = CenterX - HalfX;
            maxX = CenterX + HalfX;
            minZ = CenterZ - HalfX;
            maxZ = CenterZ + HalfX;
            return;
        }

        // Seeded with the extremes, so the first corner sets all four bounds.
        minX = minZ = float.MaxValue;
        maxX = maxZ = float.MinValue;
        for (var i = 0; i < 4; i++)
        {
            var c = Corner(i);
            minX = Mathf.Min(minX, c.x);
            maxX = Mathf.Max(maxX, c.x);
            minZ = Mathf.Min(minZ, c.z);
            maxZ = Mathf.Max(maxZ, c.z);
        }
    }

    /// <summary>A short human form of the footprint.</summary>
    public string Describe()
    {
        switch (Kind)
        {
            case TerritoryShapeKind.Square:
                // "0.#" prints at most one decimal and no trailing zero, so a HalfX of 2.5 reads
                // "5 m square".
                return $"{HalfX * 2f:0.#} m square";
            case TerritoryShapeKind.Rectangle:
                return $"{HalfX * 2f:0.#} x {HalfZ * 2f:0.#} m";
            default:
                return $"{HalfX * 2f:0.#} m circle";
        }
    }
}
