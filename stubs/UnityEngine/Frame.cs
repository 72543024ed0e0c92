// Stand-in for Unity's player loop (Time, Update, LateUpdate, Invoke/InvokeRepeating) and its
// Debug log. Frame.Tick(dt) is the host's frame: it advances Time.time, runs the due invokes, the
// systems a host or stand-in registered (input, main-thread queue), then Start (once, before a
// behaviour's first Update), Update and LateUpdate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Frame
    {
        private sealed class Scheduled
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        private static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        private static readonly List<Scheduled> s_scheduled = new List<Scheduled>();
        private static readonly List<Action> s_systems = new List<Action>();
        private static readonly List<Behaviour> s_toStart = new List<Behaviour>();

        /// <summary>Registers a per-frame step that runs before Update, such as input or a main-thread queue.</summary>
        public static void AddSystem(Action system)
        {
            if (!s_systems.Contains(system)) s_systems.Add(system);
        }

        internal static void Register(Behaviour b)
        {
            s_behaviours.Add(b);
            s_toStart.Add(b);
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay, float repeat) =>
            s_scheduled.Add(new Scheduled { Target = target, Method = method, Due = Time.time + delay, Repeat = repeat });

        internal static void Cancel(MonoBehaviour target, string method) =>
            s_scheduled.RemoveAll(s => ReferenceEquals(s.Target, target) && (method == null || s.Method == method));


        /// <summary>One frame of dt seconds.</summary>
        public static void Tick(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;

            foreach (Scheduled s in s_scheduled.ToList())
            {
                if (!s.Target) { s_scheduled.Remove(s); continue; }
                if (s.Due > Time.time || !s.Target.isActiveAndEnabled) continue;
                if (s.Repeat < 0) s_scheduled.Remove(s);
                else s.Due += Math.Max(s.Repeat, dt);
                Component.Invoke(s.Target, s.Method);
            }

            foreach (Action system in s_systems.ToList()) system();

            s_behaviours.RemoveAll(b => !b);
            s_toStart.RemoveAll(b => !b);
            foreach (Behaviour b in s_toStart.ToList())
                if (b.isActiveAndEnabled && s_toStart.Remove(b)) Component.Invoke(b, "Start");
            foreach (Behaviour b in s_behaviours.ToList())
                if (b && b.isActiveAndEnabled) Component.Invoke(b, "Update");
            foreach (Behaviour b in s_behaviours.ToList())
                if (b && b.isActiveAndEnabled) Component.Invoke(b, "LateUpdate");
        }

        /// <summary>Runs frames of dt seconds until the given game time has passed.</summary>
        public static void Run(float seconds, float dt = 0.1f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Tick(dt);
        }

        /// <summary>Clears the world: every live object is destroyed and the clock restarts, for a new host run.</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.s_world.ToList())
                if (g && g.transform.parent == null) Object.DestroyImmediate(g);
            GameObject.s_world.Clear();
            s_behaviours.Clear();
            s_scheduled.Clear();
            s_toStart.Clear();
            Time.time = 0;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }
}
