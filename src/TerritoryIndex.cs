using System;
using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory;

/// <summary>
/// Client-side view of every territory, for local UI and gameplay.
/// </summary>
internal static class TerritoryIndex
{
    /// <summary>
    /// Replaced, never mutated in place: Set builds a new list and assigns it, so a loop already
    /// holding the old list finishes on it.
    /// </summary>
    private static List<Territory> _all = new();
    private static Dictionary<int, Territory> _byId = new();

    /// <summary>All territories, ordered most-specific-first: the first that covers a point is the
    /// one that answers for it.</summary>
    public static IReadOnlyList<Territory> All => _all;

    public static bool Any => _all.Count > 0;

    public static event Action Changed;

    /// <summary>Increments whenever the local cache is replaced.</summary>
    public static int LocalRevision { get; private set; }

    public static void Set(IEnumerable<Territory> territories)
    {
        // A null sequence is taken as no territories.
        var list = new List<Territory>(territories ?? Array.Empty<Territory>());

        // Covered area, measured once per territory, breaks ties between equal priorities.
        var areas = new Dictionary<Territory, float>(list.Count);
        foreach (var t in list)
        {
            // Measured before sorting so the comparer never remeasures; a compound ground's area
            // is a sweep, not a formula.
            areas[t] = t.Ground.MeasureArea();
        }

        list.Sort((a, b) => Precedence(a, b, areas));
        _all = Inheritance.ChildrenFirst(list);
        var byId = new Dictionary<int, Territory>(_all.Count);
        foreach (var t in _all)
        {
            // Where two territories share an id, Find returns the one earlier in precedence order.
            if (!byId.ContainsKey(t.Id))
            {
                byId[t.Id] = t;
            }
        }
        // Assigned only once it is filled, so Find sees the old map or the complete new one.
        _byId = byId;
        LocalRevision++;

        // Listeners are read-only mirrors, so a throwing one is only logged; one UI refresh must
        // not be able to break the caller that replaced the cache, nor the listeners after it.
        foreach (Action listener in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { listener(); }
            catch (Exception e) { Plugin.Log.LogError($"A territory-change listener threw (non-fatal): {e}"); }
        }
    }

    public static void Clear()
    {
        // Clearing an already empty cache bumps no revision and raises no Changed.
        if (_all.Count == 0)
        {
            return;
        }

        Set(Array.Empty<Territory>());
    }

    /// <summary>The order of two claims.</summary>
    /// <remarks>
    /// Higher <c>Priority</c> comes first, then the smaller covered area, then the id, so the order
    /// never depends on input order.
    /// </remarks>
    private static int Precedence(Territory a, Territory b, Dictionary<Territory, float> areas)
    {
        // b is compared to a, so the higher Priority sorts first.
        var byPriority = b.Priority.CompareTo(a.Priority);
        if (byPriority != 0)
        {
            return byPriority;
        }

        // Smaller area first, so within equal priority a small claim lying in a bigger one answers
        // for the shared ground.
        var byArea = areas[a].CompareTo(areas[b]);
        if (byArea != 0)
        {
            return byArea;
        }

        return a.Id.CompareTo(b.Id);
    }

    /// <summary>Look up a cached territory by id, or null.</summary>
    public static Territory Find(int id)
    {
        _byId.TryGetValue(id, out var t);
        return t;
    }

    /// <summary>True if <paramref name="id"/> lies strictly inside the territory
    /// with <paramref name="ancestorId"/> anywhere up its chain. Equal ids and id 0
    /// ("no territory") are always outside. Walks <c>ParentId</c> a bounded number of steps,
    /// and stops on a self-parent or a broken link rather than loop.</summary>
    public static bool IsInside(int id, int ancestorId)
    {
        if (ancestorId <= 0 || id == ancestorId)
        {
            return false;
        }

        // Depth runs 0 to 9, so the walk takes at most ten parent steps and a deeper chain counts
        // as outside.
        for (var depth = 0; depth <= 9; depth++)
        {
            // A missing id, a parent of 0 or below, or a self-parent ends the walk as outside.
            if (!_byId.TryGetValue(id, out var t) || t.ParentId <= 0 || t.ParentId == id)
            {
                return false;
            }

            if (t.ParentId == ancestorId)
            {
                return true;
            }

            id = t.ParentId;
        }

        return false;
    }

    /// <summary>The claim that answers for a point: the first in <see cref="All"/> covering it.</summary>
    public static Territory GoverningAt(Vector3 p)
    {
        // Held locally, so a Set during the loop leaves this walk on the list it started with.
        var all = _all;
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].Ground.Contains(p))
            {
                return all[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The claim that refuses an action needing <paramref name="protection"/> in a disc of
    /// <paramref name="radius"/> around <paramref name="p"/>: the first overlapping claim that has the
    /// protection and does not count the player as a member. A claim that wholly contains the disc
    /// and does not refuse ends the search. Returns null when nothing refuses or when
    /// <paramref name="bypass"/> is set.
    /// </summary>
    public static Territory Denying(Vector3 p, float radius, TerritoryFlags protection, long playerId,
        bool bypass)
    {
        if (bypass)
        {
            return null;
        }

        var all = _all;
        for (var i = 0; i < all.Count; i++)
        {
            var t = all[i];
            var g = t.Ground;
            // A claim the disc misses neither refuses nor stops the search.
            if (!g.Overlaps(p, radius))
            {
                continue;
            }

            if (t.Has(protection) && !t.IsMember(playerId))
            {
                return t;
            }

            // Tested after the refusal check: a containing claim that allows the action covers the
            // whole disc, so less specific claims later in the list are not consulted.
            if (g.ContainsCircle(p, radius))
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>The claim nearest to a point, with <paramref name="distance"/> set to how far outside
    /// its ground the point is (zero inside). With no claims, returns null and
    /// <c>float.MaxValue</c>.</summary>
    public static Territory Nearest(Vector3 p, out float distance)
    {
        Territory best = null;
        distance = float.MaxValue;

        foreach (var t in _all)
        {
            var d = t.Ground.DistanceOutside(p);
            // Strict < keeps the earlier claim on a tie, so equal distances follow precedence
            // order. A claim whose parts are all empty sits at float.MaxValue and is never chosen.
            if (d < distance)
            {
                distance = d;
                best = t;
            }
        }

        return best;
    }
}
