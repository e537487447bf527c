// The example's verbs for the territory guards: the guards the scene holds (where each stands, its post, what
// it is after, its body and halberd), the hover text of the nearest character, and the player using or
// hitting the nearest guard. Guards are told by their records' prefab, as the game's scene knows them.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        /// <summary>
        /// Hashes of the two guard prefab names, compared with each record's prefab hash; the
        /// posted guard and the called guard both count.
        /// </summary>
        static readonly int s_postedGuard = "TS_TerritoryGuard".GetStableHashCode();
        static readonly int s_calledGuard = "TS_TerritoryGuardCalled".GetStableHashCode();

        /// <summary>
        /// Null-safe at each step: a character without a network view, or whose view has no record,
        /// is not a guard.
        /// </summary>
        static bool IsGuard(Character c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo != null && (zdo.GetPrefab() == s_postedGuard || zdo.GetPrefab() == s_calledGuard);
        }

        /// <summary>
        /// Among the non-player characters that pass the filter, returns the one nearest the player
        /// by 3D distance, or null when there is none; Me() throws first when there is no player.
        /// </summary>
        static Character Nearest(Func<Character, bool> which)
        {
            Vector3 me = Me().transform.position;
            return Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && which(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault();
        }

        /// <summary>
        /// Turns "no guard" into an ArgumentException, so Line prints the verb's usage with it.
        /// </summary>
        static Character NearestGuard() =>
            Nearest(IsGuard) ?? throw new ArgumentException("there is no guard here");

        [Verb("guards", ":guards")]
        static void Guards(string[] args)
        {
            var guards = Character.GetAllCharacters().Where(IsGuard).ToList();
            Out(guards.Count + " guard(s)");
            foreach (Character g in guards)
            {
                // Every guard is read through its record and its MonsterAI; the body is a direct
                // child, while the halberd is searched among all its descendants, inactive ones
                // included.
                ZDO zdo = g.GetComponent<ZNetView>().GetZDO();
                MonsterAI ai = g.GetComponent<MonsterAI>();
                Transform body = g.transform.Find("TS_GuardBody");
                bool halberd = body != null && body.GetComponentsInChildren<Transform>(true).Any(t => t.name == "TS_GuardHalberd");
                // The stored post index is printed from 1: post 0 prints "post 1", and a record
                // without one (-1) prints "post 0"; the post's place is the AI's spawn point.
                string post = zdo.GetBool("TS_GuardTemp") ? "called, no post"
                    : "post " + (zdo.GetInt("TS_GuardPost", -1) + 1) + " at " + At(ai.m_spawnPoint);
                Character target = ai.m_targetCreature;
                Out("  " + g.GetHoverName() + " (territory #" + zdo.GetInt("TS_GuardTerritory") + ") at " + At(g.transform.position)
                    + ", " + post + ", target " + (target != null ? target.m_name + " at " + At(target.transform.position) : "none")
                    + ", health " + g.GetHealth().ToString("0.#", CultureInfo.InvariantCulture)
                    + ", weapon " + (g is Humanoid h && h.m_rightItem != null ? h.m_rightItem.m_shared.m_name : "none")
                    + ", body " + (body != null ? "attached" : "none") + ", halberd " + (halberd ? "attached" : "none"));
            }
        }

        [Verb("hover", ":hover")]
        static void Hover(string[] args)
        {
            // Any non-player character counts here, guard or not; the hover text's line breaks
            // become " | " so it prints on one line.
            Character c = Nearest(_ => true) ?? throw new ArgumentException("there is nobody near");
            Out("hovering " + c.m_name + ": " + c.GetHoverText().Replace("\n", " | "));
        }

        [Verb("use", ":use")]
        static void Use(string[] args)
        {
            Character g = NearestGuard();
            // Uses the guard's Interactable component directly with the local player as user.
            g.GetComponent<Interactable>().Interact(Me(), false, false);
        }

        [Verb("hitguard", ":hitguard [damage]")]
        static void HitGuard(string[] args)
        {
            Character g = NearestGuard();
            // 50 damage unless a number is given; the HitData carries only that untyped damage and
            // the player as attacker, and health is read before and after for the report.
            float damage = args.Length > 0 ? Num(args, 0, "damage") : 50f;
            float before = g.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(Me());
            g.Damage(hit);
            Out(string.Format(CultureInfo.InvariantCulture, "You hit {0} for {1:0.#}: health {2:0.#} -> {3:0.#}.",
                g.GetHoverName(), damage, before, g.GetHealth()));
        }
    }
}
