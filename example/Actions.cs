// The player's actions in the example: a stdin line beginning with ':' names a verb. Verbs are the static
// methods of Actions (in any file of example/) marked [Verb]; each takes the words after the verb. A verb
// that lasts several frames sets Busy; no further line is taken until it is done. Methods marked
// [ScreenPart] add their part to what :screen prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TerroritySmellatory.Example
{
    /// <summary>
    /// Marks a static method taking the words after the verb as a string array; Line lowercases the
    /// typed word before the lookup, so only a lowercase Name can be reached.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class VerbAttribute : Attribute
    {
        public readonly string Name;
        public readonly string Usage;
        public VerbAttribute(string name, string usage) { Name = name; Usage = usage; }
    }

    // A static void method without parameters that prints its part of the screen.
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ScreenPartAttribute : Attribute { }

    static partial class Actions
    {
        /// <summary>
        /// Kept sorted by ordinal comparison, so :help lists the usages in verb-name order; two
        /// methods with one Name leave only the one reflection returned last.
        /// </summary>
        static readonly SortedDictionary<string, (MethodInfo Method, string Usage)> s_verbs =
            new SortedDictionary<string, (MethodInfo, string)>(StringComparer.Ordinal);
        /// <summary>
        /// Invoked by :screen in the order reflection returned them.
        /// </summary>
        static readonly List<MethodInfo> s_screenParts = new List<MethodInfo>();
        // Called after every frame while an action lasts; true when it is done.
        static Func<bool> s_busy;
        /// <summary>
        /// How many HUD messages :screen has printed already; the next look starts there.
        /// </summary>
        static int s_shownUpTo;

        /// <summary>
        /// Set by :quit and never cleared here.
        /// </summary>
        internal static bool Quit;
        internal static bool IsBusy => s_busy != null;

        internal static void Collect()
        {
            // Must run before the first Line, or every ':' line is unknown; a second call
            // overwrites the verbs but adds every screen part again.
            foreach (MethodInfo m in typeof(Actions).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                VerbAttribute verb = m.GetCustomAttribute<VerbAttribute>();
                if (verb != null) s_verbs[verb.Name] = (m, verb.Usage);
                if (m.GetCustomAttribute<ScreenPartAttribute>() != null) s_screenParts.Add(m);
            }
        }

        // One line of input: a console command, or a verb after ':'.
        internal static void Line(string line, bool echo)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            if (echo) Out("> " + line);
            // A line without ':' goes to the game's console as a command.
            if (!line.StartsWith(":"))
            {
                if (Console.instance == null) { Out("(no console)"); return; }
                Console.instance.TryRunCommand(line);
                return;
            }
            // Split on single spaces with empty entries dropped, so "  :walk  3  4" gives walk, 3
            // and 4 after the trim.
            string[] words = line.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !s_verbs.TryGetValue(words[0].ToLowerInvariant(), out var verb))
            {
                Out("Unknown action '" + line + "' - :help lists them.");
                return;
            }
            // Invoke wraps whatever the verb throws in a TargetInvocationException, so the filters
            // test the inner exception: bad arguments print the message and the usage, missing
            // pieces of the world only the message, anything else the whole exception.
            try { verb.Method.Invoke(null, new object[] { words.Skip(1).ToArray() }); }
            catch (TargetInvocationException e) when (e.InnerException is ArgumentException || e.InnerException is FormatException)
            {
                Out(e.InnerException.Message + " - usage: " + verb.Usage);
            }
            catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException) { Out(e.InnerException.Message); }
            catch (TargetInvocationException e) { Out("The action failed: " + e.InnerException); }
        }

        internal static void AfterFrame()
        {
            // Polls the pending action once per frame and clears it once it reports done, which
            // frees input for the next line.
            if (s_busy != null && s_busy()) s_busy = null;
        }

        /// <summary>
        /// Written through System.Console, since Console alone names the game's console class here.
        /// </summary>
        internal static void Out(string text) => System.Console.Out.WriteLine(text);

        internal static float Num(string[] args, int i, string what)
        {
            if (args.Length <= i) throw new ArgumentException("needs " + what);
            // Parsed in the invariant culture: "2.5" and "1e3" pass, "2,5", NaN and infinities
            // throw a FormatException, which Line answers with the usage.
            if (!float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v) || float.IsInfinity(v))
                throw new FormatException("'" + args[i] + "' is not a number");
            return v;
        }

        internal static Player Me()
        {
            Player p = Player.m_localPlayer;
            if (p == null) throw new InvalidOperationException("There is no player in this world (a dedicated server).");
            return p;
        }

        // Where the ground is under (x, z).
        internal static Vector3 Ground(float x, float z)
        {
            var at = new Vector3(x, 0f, z);
            // Without a ZoneSystem the height falls back to Physics.GroundHeight.
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : Physics.GroundHeight;
            return at;
        }

        /// <summary>
        /// One decimal in the invariant culture: 3.14 prints "3.1".
        /// </summary>
        static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // ---- the core verbs ----

        [Verb("help", ":help")]
        static void Help(string[] args)
        {
            // s_verbs is sorted, so the usages come in verb-name order.
            foreach (var v in s_verbs.Values) Out("  " + v.Usage);
            Out("  any other line is a console command (help lists them)");
        }

        [Verb("walk", ":walk x z")]
        static void Walk(string[] args)
        {
            Player p = Me();
            Vector3 to = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            // The walk lasts several frames: the closure in s_busy runs after each frame until it
            // returns true.
            p.SetWalk(true);
            // Starts at float.MaxValue so the first frame always counts as getting nearer.
            float left = float.MaxValue;
            s_busy = () =>
            {
                if (p == null) return true;
                Vector3 d = to - p.transform.position;
                d.y = 0f;
                // The horizontal distance allowed this frame: with m_walkSpeed 2 and a Step of
                // 0.05 the player moves 0.1 m per frame, so 1 m takes ten frames.
                float step = p.m_walkSpeed * Program.Step;
                // Put back during the frame (a barrier, say): no nearer than a frame ago, so the walk ends there.
                if (d.magnitude >= left)
                {
                    p.StandInVelocity = Vector3.zero;
                    p.SetWalk(false);
                    Out("You are held at (" + F(p.transform.position.x) + ", " + F(p.transform.position.z) + ").");
                    return true;
                }
                left = d.magnitude;
                // Farther than one step: move a step and set the ground height under the new
                // position; within one step the player is put exactly on the target and the walk
                // ends.
                if (d.magnitude > step)
                {
                    p.SetLookDir(d);
                    p.StandInVelocity = d.normalized * p.m_walkSpeed;
                    Vector3 next = p.transform.position + d.normalized * step;
                    p.transform.position = Ground(next.x, next.z);
                    return false;
                }
                p.transform.position = to;
                p.StandInVelocity = Vector3.zero;
                p.SetWalk(false);
                Out("You are at (" + F(to.x) + ", " + F(to.z) + ").");
                return true;
            };
        }

        [Verb("goto", ":goto x z")]
        static void Goto(string[] args)
        {
            Player p = Me();
            p.transform.position = Ground(Num(args, 0, "x"), Num(args, 1, "z"));
            Out("You are at (" + F(p.transform.position.x) + ", " + F(p.transform.position.z) + ").");
        }

        [Verb("wait", ":wait seconds")]
        static void Wait(string[] args)
        {
            // The frame count is rounded up and at least one: 1 s with a Step of 0.02 waits 50
            // frames, and 0 s waits one.
            int frames = Mathf.Max(1, Mathf.CeilToInt(Num(args, 0, "seconds") / Program.Step));
            s_busy = () => --frames <= 0;
        }

        [Verb("key", ":key KeyName (Home, Escape, ...)")]
        static void Key(string[] args)
        {
            // The key name is parsed ignoring case, and None is refused; the error lists every key
            // name but the first.
            if (args.Length < 1 || !Enum.TryParse(args[0], true, out KeyCode key) || key == KeyCode.None)
                throw new ArgumentException("needs a key: " + string.Join(", ", Enum.GetNames(typeof(KeyCode)).Skip(1)));
            ZInput.StandInPress(key);
        }

        [Verb("where", ":where")]
        static void Where(string[] args)
        {
            ZNet net = ZNet.instance;
            // A world is reported as dedicated server, host or client, in that order of checks.
            string world = net != null ? "world '" + net.GetWorldName() + "', " + (net.IsDedicated() ? "dedicated server" : net.IsServer() ? "host" : "client") : "no world";
            Player p = Player.m_localPlayer;
            Out(p == null ? world + ", no player"
                : string.Format(CultureInfo.InvariantCulture, "{0}: {1} at ({2}, {3}, {4}), time {5:0.0} s", world, p.GetPlayerName(),
                    F(p.transform.position.x), F(p.transform.position.y), F(p.transform.position.z), Time.time));
        }

        [Verb("chat", ":chat text")]
        static void Say(string[] args)
        {
            if (Chat.instance == null) throw new InvalidOperationException("There is no chat here (a dedicated server).");
            // The words are joined with single spaces, so runs of spaces in the typed line
            // collapse to one.
            Chat.instance.SendText(Talker.Type.Normal, string.Join(" ", args));
        }

        [Verb("screen", ":screen")]
        static void Screen(string[] args)
        {
            List<string> shown = MessageHud.instance != null ? MessageHud.instance.StandInShown : new List<string>();
            // A message list shorter than what was already printed starts the count again from its
            // beginning.
            if (s_shownUpTo > shown.Count) s_shownUpTo = 0;
            Out("---- screen: " + (shown.Count - s_shownUpTo) + " HUD message(s) since the last look");
            for (; s_shownUpTo < shown.Count; s_shownUpTo++) Out("  " + shown[s_shownUpTo]);
            Out("  GUI: " + GUIStandIn.Controls.Count + " control(s) drawn in the last frame");
            // Each screen part runs without arguments after the HUD messages and the GUI count.
            foreach (MethodInfo part in s_screenParts) part.Invoke(null, null);
            Out("----");
        }

        [Verb("quit", ":quit")]
        static void Leave(string[] args) => Quit = true;
    }
}
