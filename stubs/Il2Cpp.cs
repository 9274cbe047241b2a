/*
 * Stand-in for the IL2CPP interop layer (Il2CppInterop and the Il2CppSystem types), not the real
 * one: every object gets a made-up native pointer, a wrapper made from a pointer finds the object
 * behind it, and the Il2CppSystem collections are the .NET ones.
 */
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long last;
        static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> native = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();

        public IntPtr Pointer { get; }

        public Il2CppObjectBase()
        {
            Pointer = NewPointer();
            native[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        /// <summary>A wrapper of the object behind ptr, or of a new object when nothing is there.</summary>
        public Il2CppObjectBase(IntPtr ptr)
        {
            Pointer = ptr;
            if (!native.ContainsKey(ptr)) native[ptr] = new WeakReference<Il2CppObjectBase>(this);
        }

        public static IntPtr NewPointer() => new IntPtr(0x10000 + 16 * ++last);

        /// <summary>The first object made for ptr, the one whose state all wrappers share.</summary>
        protected static Il2CppObjectBase Native(IntPtr ptr)
            => native.TryGetValue(ptr, out var w) && w.TryGetTarget(out var o) ? o : null;

        public T TryCast<T>() where T : Il2CppObjectBase => (Native(Pointer) ?? this) as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }
        /// <summary>The native class, named as the managed class is.</summary>
        public Type GetIl2CppType() => new Type(GetType().Name);
    }

    public class Type
    {
        public Type(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
