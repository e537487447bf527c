using System;
using System.Collections.Generic;
using UnityEngine;

namespace TerroritySmellatory;

// A point on the guard's ring: where to stand (X, Z) and which way to face to look
// out over the territory.
internal readonly struct GuardPost
{
    public readonly int Index;
    public readonly int Part;
    public readonly float X;
    public readonly float Z;
    public readonly float Yaw;

    public GuardPost(int index, int part, float x, float z, float yaw)
    {
        Index = index;
        Part = part;
        X = x;
        Z = z;
        Yaw = yaw;
    }
}

// The pure maths of the guard, so it can be tested without a game. Everything in
// here is plain float and Vector3 work: no Valheim object is touched.
internal static class GuardMath
{
    // Where the guards stand: on a ring at this share of the territory, so they
    // sit over the patch they hold rather than at its centre, and never beyond its
    // edge.
    internal const float RingShare = 0.4f;
    internal const float RingMax = 12f;
    internal const float RingMin = 1.5f;
    internal const float RingInside = 0.8f;

    // A ring post that is not dry is moved to the nearest dry ground. It may move
    // out to this share of the part's size from its centre...
    internal const float DryReach = 0.9f;

    // ...searched on this many rings of this many spokes each, fifteen degrees
    // apart. A spot closer than DrySpacing to a taken post is crowded.
    internal const int DryRings = 18;
    internal const int DrySpokes = 24;
    internal const float DrySpacing = 2f;

    // The title shows on every guard, so a territory name someone typed can run to
    // anything.
    internal const int MaxTitleTerritory = 32;

    // A guard within this of its post on both axes counts as standing on it.
    internal const float MovedSlack = 0.5f;

    // The ring of posts for a territory: each part gets a share of the requested
    // guards, spaced evenly round its centre, so posts stay in the patches people
    // actually build in.
    internal static List<GuardPost> Posts(Territory t, int perPart, int max)
    {
        var posts = new List<GuardPost>();
        // No territory, no guards per part or no cap gives an empty list.
        if (t == null || perPart <= 0 || max <= 0) return posts;
        // The cap counts across all parts, so earlier parts fill first and later ones may get
        // fewer posts or none.
        for (var p = 0; p < t.PartCount && posts.Count < max; p++)
        {
            var part = t.GetPart(p);
            // Empty parts use none of the cap, and Index is the list position, so indices run
            // without gaps across parts.
            if (part.IsEmpty) continue;
            var rx = Ring(part.HalfX);
            var rz = Ring(part.HalfZ);
            for (var k = 0; k < perPart && posts.Count < max; k++)
            {
                // The first post sits on the part's diagonal, turned with the
                // part's yaw.
                var angle = (45f + 360f * k / perPart) * Mathf.Deg2Rad;
                var offset = new Vector3(rx * Mathf.Sin(angle), 0f, rz * Mathf.Cos(angle));
                var local = Quaternion.Euler(0f, part.Yaw, 0f) * offset;
                // Yaw points from the part's centre to the post, so the guard faces outward.
                var looking = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                posts.Add(new GuardPost(posts.Count, p, part.CenterX + local.x, part.CenterZ + local.z, looking));
            }
        }
        return posts;
    }

    /// <summary>
    /// Half 10 gives 4, and half 40 is capped at 12. Half 1 would clamp up to 1.5, but the 0.8
    /// inside share of 0.8 wins, so small parts can go below RingMin.
    /// </summary>
    static float Ring(float half) =>
        Mathf.Min(Mathf.Clamp(half * RingShare, RingMin, RingMax), half * RingInside);

    // Keeps the post if it is dry. Otherwise moves it to the dry spot nearest to
    // it, searched on rings out from the part's centre, that no post in `taken`
    // crowds, and reports true; a post with no such spot is given up.
    internal static bool TryDry(TerritoryShape s, GuardPost p,
        Func<float, float, bool> isDry, IList<GuardPost> taken, out GuardPost dry)
    {
        dry = p;
        // Without a dryness test every post counts as dry.
        if (isDry == null || isDry(p.X, p.Z)) return true;
        // An empty shape has nothing to search, and `dry` is left as the original post, as on
        // every false return.
        if (s.IsEmpty) return false;
        var axis = Quaternion.Euler(0f, s.Yaw, 0f);
        var cands = new List<(float d2, int ord, float x, float z, float yaw)>(DryRings * DrySpokes);
        var ord = 0;
        for (var r = 1; r <= DryRings; r++)
        {
            // Ring 1 is at 0.05 of the half sizes and ring 18 at 0.9, so the centre itself is
            // never tried.
            var scale = DryReach * r / DryRings;
            for (var k = 0; k < DrySpokes; k++)
            {
                var angle = 360f * k / DrySpokes * Mathf.Deg2Rad;
                var local = axis * new Vector3(s.HalfX * scale * Mathf.Sin(angle), 0f, s.HalfZ * scale * Mathf.Cos(angle));
                var cx = s.CenterX + local.x;
                var cz = s.CenterZ + local.z;
                var dx = cx - p.X;
                var dz = cz - p.Z;
                cands.Add((dx * dx + dz * dz, ord, cx, cz, Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg));
                ord++;
            }
        }
        // Nearest means nearest to the wet post, not to the centre. Equal distances keep
        // ring-then-spoke order, since List.Sort is not stable.
        cands.Sort((a, b) => a.d2 != b.d2 ? a.d2.CompareTo(b.d2) : a.ord.CompareTo(b.ord));
        foreach (var c in cands)
        {
            // Dryness is tested in that order, stopping at the first dry, uncrowded spot, so up to
            // 432 tests.
            if (!isDry(c.x, c.z)) continue;
            if (Crowded(c.x, c.z, taken)) continue;
            dry = new GuardPost(p.Index, p.Part, c.x, c.z, c.yaw);
            return true;
        }
        return false;
    }

    // Whether a spot is closer than DrySpacing to any post in `taken`.
    static bool Crowded(float x, float z, IList<GuardPost> taken)
    {
        if (taken == null) return false;
        foreach (var q in taken)
        {
            var dx = q.X - x;
            var dz = q.Z - z;
            // Strictly closer, so a spot exactly 2 from a post is allowed.
            if (dx * dx + dz * dz < DrySpacing * DrySpacing) return true;
        }
        return false;
    }

    static readonly char[] WordSeparators = { ',', ';', ' ' };

    // Whether a line of chat holds one of the words: whole words only, any case.
    internal static bool ContainsCall(string text, string words)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(words)) return false;
        var wanted = words.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (wanted.Length == 0) return false;
        // Chat is split on more punctuation than the word list, so "help!" still matches the word
        // help.
        var heard = text.Split(TextSeparators, StringSplitOptions.RemoveEmptyEntries);
        foreach (var w in heard)
        foreach (var want in wanted)
            if (string.Equals(w, want, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // The first of the words, or empty when there is none.
    internal static string FirstWord(string words)
    {
        if (string.IsNullOrEmpty(words)) return "";
        var wanted = words.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        return wanted.Length == 0 ? "" : wanted[0];
    }

    static readonly char[] TextSeparators =
        { ' ', ',', '.', '!', '?', ';', ':', '\n', '\t', '"', '\'', '(', ')' };

    static readonly string[] MaleNames =
        { "Arnbjorn", "Bersi", "Eyvind", "Geirmund", "Ingolf", "Ketil", "Leif", "Njal", "Sigtrygg", "Ulfar", "Yngvar", "Hrafn" };
    static readonly string[] FemaleNames =
        { "Dagny", "Freydis", "Hallbera", "Jorunn", "Oddny", "Ragna", "Thorgerd", "Vigdis", "Astrid", "Gudrun", "Sigrid", "Ylva" };

    // The gender and name of a guard, from its territory and post, so the same
    // post always gives the same guard. Not UnityEngine.Random, which the game
    // seeds and reseeds.
    internal static void LookFor(int territoryId, int post, out bool female, out string name)
    {
        var h = Mix((uint)territoryId, (uint)(post + 1));
        // About one guard in three is female.
        female = h % 3 == 0;
        var names = female ? FemaleNames : MaleNames;
        name = names[(h >> 8) % names.Length];
    }

    // The same, from a single seed.
    internal static void LookFor(uint seed, out bool female, out string name) =>
        LookFor(unchecked((int)seed), -7, out female, out name);

    // Mixes two numbers into one hash.
    static uint Mix(uint a, uint b)
    {
        // This relies on uint products wrapping modulo 2^32, and `*` binds tighter than `^`.
        var h = a * 2654435761u ^ b * 40503u;
        h = (h ^ (h >> 15)) * 2246822519u;
        return h ^ (h >> 13);
    }

    // The name a guard answers to: the territory's own name, so a guard looks
    // after its territory rather than a person.
    internal static string Title(string territoryName)
    {
        var what = (territoryName ?? "").Trim();
        if (what.Length == 0) return "guard";
        // A 40-character name keeps its first 29 characters, loses trailing spaces and gains
        // "...", so it never runs past 32.
        if (what.Length > MaxTitleTerritory) what = what.Substring(0, MaxTitleTerritory - 3).TrimEnd() + "...";
        return "guard of " + what;
    }

    /// <summary>
    /// The check is inclusive and per axis, so being off by 0.5 on both axes (about 0.71 away)
    /// still counts as on the post.
    /// </summary>
    internal static bool SamePost(GuardPost want, float x, float z) =>
        Mathf.Abs(want.X - x) <= MovedSlack && Mathf.Abs(want.Z - z) <= MovedSlack;
}
