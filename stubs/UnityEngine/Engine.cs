// Stand-in for Unity's player loop and runtime statics (Time, Screen, Debug, SystemInfo, Random, KeyCode,
// Rendering.GraphicsDeviceType): only the members this plug-in calls. Engine is the stand-in's own frame
// loop, which a host (the example, a test) drives: Engine.Frame(dt) runs one frame, Engine.Reset() empties
// the world.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        // Set by the IMGUI stand-in: called just before and just after the OnGUI pass of each frame.
        public static Action BeforeGUI;
        public static Action AfterGUI;

        // Every exception a script message (or a GUI hook) threw, in order; they are also logged.
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static void Report(Exception e)
        {
            lock (Exceptions) Exceptions.Add(e);
            Debug.LogException(e);
        }

        // One frame: advances Time, sends Start (once, before a script's first Update), FixedUpdate, Update, LateUpdate and
        // OnGUI to every live enabled script whose object is active in the hierarchy, then carries out the
        // destroys asked for during the frame (and the delayed ones now due).
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;

            MonoBehaviour[] scripts = Lifecycle.s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in scripts)
            {
                if (mb.lifeStarted || !mb.isActiveAndEnabled || mb.m_Destroyed) continue;
                mb.lifeStarted = true;
                Lifecycle.Send(mb, Messages.For(mb.GetType()).Start);
            }
            // One fixed step a frame, before Update as in Unity: bodies moved there are where Update finds them.
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) Lifecycle.Send(mb, Messages.For(mb.GetType()).FixedUpdate);
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) Lifecycle.Send(mb, Messages.For(mb.GetType()).Update);
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) Lifecycle.Send(mb, Messages.For(mb.GetType()).LateUpdate);
            Hook(BeforeGUI);
            foreach (MonoBehaviour mb in scripts) if (Runs(mb)) Lifecycle.Send(mb, Messages.For(mb.GetType()).OnGUI);
            Hook(AfterGUI);

            EndOfFrameDestroys();
            Lifecycle.s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
        }

        static bool Runs(MonoBehaviour mb) => mb.lifeStarted && !mb.m_Destroyed && mb.isActiveAndEnabled;

        static void Hook(Action hook)
        {
            if (hook == null) return;
            try { hook(); } catch (Exception e) { Report(e); }
        }

        static void EndOfFrameDestroys()
        {
            List<KeyValuePair<Object, float>> delayed = Object.s_DelayedDestroy;
            for (int i = delayed.Count - 1; i >= 0; i--)
            {
                if (delayed[i].Value > Time.time) continue;
                if (!Object.s_PendingDestroy.Contains(delayed[i].Key)) Object.s_PendingDestroy.Add(delayed[i].Key);
                delayed.RemoveAt(i);
            }
            // OnDestroy may ask for more destroys; they are carried out in the same pass.
            for (int round = 0; round < 100 && Object.s_PendingDestroy.Count > 0; round++)
            {
                Object[] batch = Object.s_PendingDestroy.ToArray();
                Object.s_PendingDestroy.Clear();
                foreach (Object o in batch) Lifecycle.DestroyNow(o);
            }
        }

        // Destroys every object at once (sending OnDisable and OnDestroy), empties the registry and the pending
        // destroys, and sets Random to its first seed. Time and the frame count go on from where they were, as they
        // do in one run of the game (the plug-in's statics remember times and frames). Host settings
        // (SystemInfo.StandInDevice, Physics.GroundHeight) and the GUI hooks are kept.
        public static void Reset()
        {
            for (int round = 0; round < 10; round++)
            {
                List<Object> live = Object.LiveSnapshot();
                if (live.Count == 0) break;
                foreach (Object o in live)
                    if (o is GameObject go && !go.m_Destroyed && (object)go.m_Transform.m_Parent == null) Lifecycle.DestroyNow(go);
                foreach (Object o in Object.LiveSnapshot())
                {
                    if (o is Component c && (object)c.m_GameObject != null && !c.m_GameObject.m_Destroyed) continue;
                    if (o is Transform || o is GameObject) Object.Kill(o);
                    else Lifecycle.DestroyNow(o);
                }
            }
            foreach (Object o in Object.LiveSnapshot()) Object.Kill(o);
            Object.s_PendingDestroy.Clear();
            Object.s_DelayedDestroy.Clear();
            Lifecycle.s_Behaviours.Clear();
            lock (Exceptions) Exceptions.Clear();
            Time.deltaTime = 0f;
            Random.InitState(0);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }

    public static class SystemInfo
    {
        // The host's choice: Null (nothing is drawn: a dedicated server, or tests) or a real device.
        public static GraphicsDeviceType StandInDevice = GraphicsDeviceType.Null;

        public static GraphicsDeviceType graphicsDeviceType => StandInDevice;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class Random
    {
        static System.Random s_Random = new System.Random(0);

        public static void InitState(int seed) => s_Random = new System.Random(seed);

        public static float value => (float)s_Random.NextDouble();

        // Both ends may come out.
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);

        // The upper end never comes out; an empty range gives its lower end.
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? s_Random.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
