// Stand-in for MelonLoader, the mod loader that runs inside the game: the mod base class and its
// assembly attributes, coroutines, the logger and the game folder, plus the host's side: the frame
// step and the shutdown. Harmony itself is the real Lib.Harmony package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    /// <summary>A mod; creating one registers it for the host's frame step.</summary>
    public abstract class MelonMod
    {
        protected MelonMod()
        {
            HarmonyInstance = new HarmonyLib.Harmony(GetType().FullName);
            MelonHost.Mods.Add(this);
        }

        public HarmonyLib.Harmony HarmonyInstance { get; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt)
        {
            Console.WriteLine(txt);
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<Routine> Routines = new List<Routine>();

        /// <summary>Runs the routine at once up to its first yield, then on later frame steps.</summary>
        public static void Start(IEnumerator routine)
        {
            Routine started = new Routine(routine);
            if (started.Resume())
            {
                Routines.Add(started);
            }
        }

        internal static void StepAll()
        {
            foreach (Routine routine in Routines.ToArray())
            {
                if (routine.Ready && !routine.Resume())
                {
                    Routines.Remove(routine);
                }
            }
        }

        internal static void Clear()
        {
            Routines.Clear();
        }

        private sealed class Routine
        {
            private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            private double wakeTime;

            public Routine(IEnumerator body)
            {
                stack.Push(body);
            }

            public bool Ready => Time.Now >= wakeTime;

            /// <summary>Runs to the next yield that waits; false once the routine has ended.</summary>
            public bool Resume()
            {
                while (stack.Count > 0)
                {
                    IEnumerator current = stack.Peek();
                    if (!current.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }

                    switch (current.Current)
                    {
                        case IEnumerator nested:
                            stack.Push(nested);
                            continue;
                        case WaitForSeconds wait:
                            wakeTime = Time.Now + wait.Seconds;
                            return true;
                        case WaitForSecondsRealtime wait:
                            wakeTime = Time.Now + wait.Seconds;
                            return true;
                        default:
                            wakeTime = Time.Now;
                            return true;
                    }
                }

                return false;
            }
        }
    }

    /// <summary>The loader's side for the host program: the loaded mods, the frame step and the shutdown.</summary>
    public static class MelonHost
    {
        internal static readonly List<MelonMod> Mods = new List<MelonMod>();

        public static IReadOnlyList<MelonMod> LoadedMods => Mods;

        /// <summary>One frame: the clock advances, every mod's OnUpdate runs, then the coroutines step.</summary>
        public static void Step(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            foreach (MelonMod mod in Mods.ToArray())
            {
                mod.OnUpdate();
            }

            MelonCoroutines.StepAll();
        }

        /// <summary>Calls each mod's OnDeinitializeMelon, then drops the mods and their coroutines.</summary>
        public static void Shutdown()
        {
            foreach (MelonMod mod in Mods.ToArray())
            {
                mod.OnDeinitializeMelon();
            }

            Mods.Clear();
            MelonCoroutines.Clear();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The Mods folder of the game folder, which is the working folder.</summary>
        public static string ModsDirectory => Path.Combine(Directory.GetCurrentDirectory(), "Mods");
    }
}
