// Stand-in for the IL2CPP interop layer (Il2CppInterop and the generated Il2CppSystem), which needs the game's native
// runtime: here the game's objects are plain managed ones, so these types only carry managed values.
namespace Il2CppInterop.Runtime
{
    public class Il2CppException : System.Exception
    {
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Core imports this namespace and uses nothing of it.
    internal static class ClassInjector
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;

        private Il2CppStructArray(T[] items) => Items = items;

        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
