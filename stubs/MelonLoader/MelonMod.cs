// Stand-in for MelonLoader (the mod loader that hosts the mod): the melon base class, its attributes and its logger.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The author argument is dropped and no Author property is kept, unlike MelonLoader's
        /// MelonInfoAttribute, which exposes it.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here; MelonLoader keeps them and compares them with the
        /// running game.
        /// </summary>
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    public abstract class MelonMod
    {
        internal static readonly List<MelonMod> Registered = new List<MelonMod>();

        public static IReadOnlyList<MelonMod> RegisteredMelons => Registered;

        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class Melon<T> where T : MelonMod
    {
        public static MelonLogger.Instance Logger => MelonMod.Registered.OfType<T>().First().LoggerInstance;
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            internal Instance(string name) => _name = name;

            public void Msg(string txt) => Write(_name, txt);
            public void Warning(string txt) => Write(_name, "[Warning] " + txt);
            public void Error(string txt) => Write(_name, "[Error] " + txt);
        }

        // Prefixed with the name of the melon whose assembly calls it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt)
        {
            Assembly caller = Assembly.GetCallingAssembly();
            Write(MelonMod.Registered.FirstOrDefault(m => m.GetType().Assembly == caller)?.Info.Name ?? "MelonLoader", txt);
        }

        private static void Write(string name, string txt) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {txt}");
    }
}
