// Stand-in for Unity's player loop, Time, Debug and Input: the host runs frames one call at a
// time and says which keys are held. Logging goes to standard output.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();

        internal static void Register(Behaviour behaviour) => Behaviours.Add(behaviour);

        /// <summary>
        /// Runs one frame: advances Time by deltaTime, calls Update on live, enabled behaviours, then
        /// advances every playing animator by deltaTime × its speed, sending the events it passes.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Behaviours.RemoveAll(b => b == null);
            Time.frameCount++;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (Behaviour behaviour in Behaviours.ToArray())
                if (behaviour != null && behaviour.enabled && behaviour is MonoBehaviour)
                    Object.SendMessage(behaviour, "Update");
            foreach (Animator animator in Behaviours.OfType<Animator>().ToArray())
                if (animator != null && animator.enabled)
                    animator.Advance(deltaTime * animator.speed);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum KeyCode
    {
        None,
        Space,
        Return,
        Escape,
        Tab,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>For the host: marks a key as held down or released.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }
    }
}
