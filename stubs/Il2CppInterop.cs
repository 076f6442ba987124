// Stand-in for Il2CppInterop, which no registry serves: the type registry that the stand-in
// GameObject.AddComponent checks, and the array wrapper that Texture2D.SetPixels32 takes.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;

        /// <summary>
        /// Copies, as the real wrapper copies into native memory.
        /// </summary>
        public Il2CppStructArray(T[] items)
        {
            Items = (T[])items.Clone();
        }
    }
}
