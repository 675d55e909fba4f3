// Stand-in for MelonLoader's loader and for the Unity player loop that drives it: loads a mod's assembly as MelonLoader
// does, tells its melons of scene loads and frames, and steps MelonCoroutines once a frame.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public static class MelonHost
    {
        private static readonly Dictionary<MelonMod, Harmony> Patches = new Dictionary<MelonMod, Harmony>();

        // Where MelonPreferences.cfg is kept.
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");

        // Each load gets a context of its own, so a mod loaded again starts afresh, as in a new game session.
        public static MelonMod LoadMod(string assemblyPath)
        {
            string fullPath = Path.GetFullPath(assemblyPath);
            Assembly assembly = new AssemblyLoadContext(fullPath).LoadFromAssemblyPath(fullPath);
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var melon = (MelonMod)System.Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonMod.Registered.Add(melon);
            Patches[melon] = new Harmony(info.Name);
            Patches[melon].PatchAll(assembly);
            melon.OnInitializeMelon();
            return melon;
        }

        public static void UnloadMod(MelonMod melon)
        {
            melon.OnDeinitializeMelon();
            Patches[melon].UnpatchAll(Patches[melon].Id);
            Patches.Remove(melon);
            MelonCoroutines.StopAll(melon.GetType().Assembly);
            MelonMod.Registered.Remove(melon);
        }

        public static void LoadScene(Scene scene)
        {
            SceneManager.SetActiveScene(scene);
            foreach (MelonMod melon in MelonMod.Registered.ToList()) melon.OnSceneWasInitialized(scene.buildIndex, scene.name);
        }

        // Frames of 1/60 s of game time each.
        public static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
                foreach (MelonMod melon in MelonMod.Registered.ToList()) melon.OnUpdate();
                MelonCoroutines.Step(Time.deltaTime);
            }
        }
    }

    public static class MelonCoroutines
    {
        private class Routine
        {
            public IEnumerator Steps;
            public Assembly Owner;
            public float Wait;
        }

        private static readonly List<Routine> Running = new List<Routine>();

        // Runs the routine to its first yield now, then a step a frame; a WaitForSeconds holds it for that game time.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object Start(IEnumerator routine)
        {
            var running = new Routine { Steps = routine, Owner = Assembly.GetCallingAssembly() };
            Running.Add(running);
            Advance(running);
            return running;
        }

        public static void Stop(object routine) => Running.Remove((Routine)routine);

        internal static void StopAll(Assembly owner) => Running.RemoveAll(routine => routine.Owner == owner);

        internal static void Step(float deltaTime)
        {
            foreach (Routine routine in Running.ToList())
            {
                routine.Wait -= deltaTime;
                if (routine.Wait <= 0f && Running.Contains(routine)) Advance(routine);
            }
        }

        private static void Advance(Routine routine)
        {
            if (routine.Steps.MoveNext())
                routine.Wait = (routine.Steps.Current as WaitForSeconds)?.Seconds ?? 0f;
            else
                Running.Remove(routine);
        }
    }
}
