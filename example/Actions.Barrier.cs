// The example's verbs for the runic barrier and the borders on the ground: a creature put straight into the
// world and walked by its brain, and what the scene holds of the flare and of the border pieces.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        /// <summary>
        /// The one creature the last :creature made, the only one :creaturewalk can steer; a later
        /// :creature replaces this reference, and the creature made before stays in the world but
        /// can no longer be walked.
        /// </summary>
        static Character s_creature;

        /// <summary>
        /// Prints a position with at most two decimals per axis in the invariant culture, so
        /// (1.234, 0, -5.5) prints "(1.23, 0, -5.5)" whatever the machine's locale.
        /// </summary>
        static string At(Vector3 p) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", p.x, p.y, p.z);

        /// <summary>
        /// Takes the prefab from the scene's registry, requires x and z through Num, and puts the
        /// creature on the ground there with no spawner involved.
        /// </summary>
        [Verb("creature", ":creature PREFAB x z")]
        static void Creature(string[] args)
        {
            if (args.Length < 1) throw new ArgumentException("needs a prefab");
            // With no ZNetScene the prefab stays null and the same "no creature" error is raised.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0]) : null;
            // A prefab must carry a Character and no Player, so players and plain objects are
            // refused; the ArgumentException makes Line print the usage.
            if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null)
                throw new ArgumentException("'" + args[0] + "' is no creature here");
            Vector3 at = Ground(Num(args, 1, "x"), Num(args, 2, "z"));
            // Instantiated directly, so no spawn rule of the world is consulted; the Character is
            // kept for :creaturewalk.
            s_creature = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            Out(prefab.name + " at " + At(at) + ".");
        }

        /// <summary>
        /// Only sets the brain's StandInWalkTo target and returns; Busy is not set, so the walk
        /// goes on over later frames while further lines are taken at once.
        /// </summary>
        [Verb("creaturewalk", ":creaturewalk x z")]
        static void CreatureWalk(string[] args)
        {
            BaseAI ai = s_creature != null ? s_creature.GetBaseAI() : null;
            // Also thrown once the creature is destroyed, since a destroyed Unity object compares
            // equal to null.
            if (ai == null) throw new ArgumentException("no creature to walk: :creature makes one");
            ai.StandInWalkTo = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            Out(s_creature.m_name + " walks to " + At(ai.StandInWalkTo.Value) + ".");
        }

        [Verb("creatures", ":creatures")]
        static void Creatures(string[] args)
        {
            // Every non-player Character counts, guards and dead ones included; tamed and dead are
            // appended as flags.
            var creatures = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()).ToList();
            Out(creatures.Count + " creature(s)");
            foreach (Character c in creatures)
                Out("  " + c.m_name + " at " + At(c.transform.position) + (c.IsTamed() ? ", tamed" : "") + (c.IsDead() ? ", dead" : ""));
        }

        [Verb("flare", ":flare")]
        static void Flare(string[] args)
        {
            // Named returns every pooled patch, active or not, so "made" counts the pool and
            // "showing" only the active ones.
            GameObject[] patches = Named("TS_BarrierFlares");
            int active = patches.Count(p => p.activeInHierarchy);
            Out("flare patches: " + patches.Length + " made, " + active + " showing");
            foreach (GameObject p in patches.Where(p => p.activeInHierarchy))
            {
                // Each active patch is read through its MeshRenderer and MeshFilter; a material
                // without a main texture prints "none".
                Texture texture = p.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                Out("  " + p.name + " at " + At(p.transform.position) + ", " + p.GetComponent<MeshFilter>().sharedMesh.vertexCount
                    + " vertices, texture " + (texture != null ? texture.name + " " + texture.width + "x" + texture.height : "none"));
            }
            GameObject[] runes = Named("TS_BarrierRunes").Where(r => r.activeInHierarchy).ToArray();
            // Distinct sprite names are listed, so ten runes sharing one sprite print that name
            // once.
            Out("runes showing: " + runes.Length + (runes.Length > 0
                ? " (" + string.Join(", ", runes.Select(r => r.GetComponent<SpriteRenderer>().sprite.name).Distinct()) + ")" : ""));
            Out("hit sounds played: " + ZSFX.StandInPlayed);
        }

        [Verb("borders", ":borders")]
        static void Borders(string[] args)
        {
            Vector3 me = Me().transform.position;
            // FindObjectsOfTypeAll also returns inactive objects, so an outline that is hidden
            // still counts as drawn; its pieces are filtered to active children below.
            var outlines = Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name.StartsWith("TS_Border_")).ToList();
            Out(outlines.Count + " border(s) drawn; you are at " + At(me));
            foreach (GameObject outline in outlines)
            {
                var pieces = Enumerable.Range(0, outline.transform.childCount).Select(i => outline.transform.GetChild(i).gameObject)
                    .Where(g => g.activeSelf).ToList();
                Out("  " + outline.name + ": " + pieces.Count + " piece(s)");
                foreach (GameObject g in pieces)
                    Out("    " + g.name + " at " + At(g.transform.position) + string.Format(CultureInfo.InvariantCulture,
                        ", {0:0.#} m from you, facing {1:0}°", Vector3.Distance(g.transform.position, me), g.transform.rotation.eulerAngles.y));
            }
        }

        // The children of the live object of that name (the flare's pools hang under one each).
        static GameObject[] Named(string root)
        {
            // The first object whose name matches exactly is taken; when none exists an empty
            // array comes back, so :flare prints zero counts instead of failing.
            GameObject go = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == root && o != null);
            return go == null ? new GameObject[0]
                : Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).gameObject).ToArray();
        }
    }
}
