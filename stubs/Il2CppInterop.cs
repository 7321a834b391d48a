// Stand-in for the Il2CppInterop layer and the Il2Cpp system list: type registration, the base of
// every engine object with its Cast, and the list that the engine's list overloads fill.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class { registered.Add(typeof(T)); }

        internal static bool IsRegistered(Type type) { return registered.Contains(type); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        protected Il2CppObjectBase(IntPtr pointer) { }

        public T Cast<T>() where T : Il2CppObjectBase
        {
            return this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } }

        public void Add(T item) { items.Add(item); }
        public void Clear() { items.Clear(); }
    }
}
