// Stand-in for Il2CppInterop and the Il2CppSystem corlib wrappers: plain managed classes with the
// members the plug-in uses. Every wrapped object gets a unique, stable, non-zero Pointer; lists and
// dictionaries keep insertion order.
using System;
using System.Collections;
using System.Collections.Generic;
using SysType = System.Type;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next = 0x1000;
        public IntPtr Pointer { get; internal set; }
        /// <summary>
        /// This stub always reports false, unlike Il2CppInterop, where it turns true once the
        /// IL2CPP garbage collector has freed the native object.
        /// </summary>
        public bool WasCollected => false;

        public Il2CppObjectBase() { Pointer = NewPointer(); }

        internal static IntPtr NewPointer() => (IntPtr)System.Threading.Interlocked.Add(ref next, 0x10);

        /// <summary>
        /// This stub uses a plain managed as-cast, unlike Il2CppInterop, which checks the native
        /// object's IL2CPP class and gives null when it does not match.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        /// <summary>Class pointers handed out by IL2CPP.GetIl2CppClass are the managed type handles.</summary>
        public static Il2CppSystem.Type TypeFromPointer(IntPtr klass) =>
            klass == IntPtr.Zero ? null : new Il2CppSystem.Type(SysType.GetTypeFromHandle(RuntimeTypeHandle.FromIntPtr(klass)));
    }

    public static class IL2CPP
    {
        /// <summary>Finds a stand-in class by namespace and name (the assembly name is not checked).</summary>
        public static IntPtr GetIl2CppClass(string assembly, string ns, string klass)
        {
            var t = typeof(IL2CPP).Assembly.GetType(string.IsNullOrEmpty(ns) ? klass : ns + "." + klass);
            return t == null ? IntPtr.Zero : t.TypeHandle.Value;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>The plug-in imports this namespace but calls nothing in it.</summary>
    public static class ClassInjector { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type : Object
    {
        internal readonly SysType Managed;
        public Type(SysType managed) { Managed = managed; }
        public string Name => Managed.Name;
        public override string ToString() => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public struct KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class List<T> : Il2CppSystem.Object, IEnumerable<T>, UnityEngine.ICloneableData
    {
        object UnityEngine.ICloneableData.CloneData(System.Collections.Generic.Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            var copy = new List<T>();
            foreach (var x in items) copy.Add((T)UnityEngine.Cloner.Copy(x, map));
            return copy;
        }
        internal readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T item) => items.Add(item);
        public void Insert(int i, T item) => items.Insert(i, item);
        public void RemoveAt(int i) => items.RemoveAt(i);
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public T[] ToArray() => items.ToArray();
        public Enumerator GetEnumerator() => new(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public class Enumerator : Il2CppSystem.Object
        {
            readonly List<T> list; int i = -1;
            internal Enumerator(List<T> list) { this.list = list; }
            /// <summary>
            /// MoveNext does not check whether the list changed while it is being enumerated,
            /// unlike the corlib enumerator, which throws InvalidOperationException when it has.
            /// </summary>
            public bool MoveNext() => ++i < list.Count;
            public T Current => list[i];
        }
    }

    /// <summary>Keeps its entries in insertion order, as the game's city tile map does.</summary>
    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly System.Collections.Generic.OrderedDictionary<TKey, TValue> items = new();
        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public void Clear() => items.Clear();
        public System.Collections.Generic.IEnumerable<TKey> Keys => items.Keys;
        public System.Collections.Generic.IEnumerable<TValue> Values => items.Values;
        public Enumerator GetEnumerator() => new(this);
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            foreach (var kv in items) yield return new KeyValuePair<TKey, TValue>(kv.Key, kv.Value);
        }
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<KeyValuePair<TKey, TValue>>)this).GetEnumerator();

        public class Enumerator : Il2CppSystem.Object
        {
            readonly Dictionary<TKey, TValue> dict; int i = -1;
            internal Enumerator(Dictionary<TKey, TValue> dict) { this.dict = dict; }
            /// <summary>
            /// MoveNext does not check whether the dictionary changed while it is being enumerated,
            /// unlike the corlib enumerator, which throws InvalidOperationException when it has.
            /// </summary>
            public bool MoveNext() => ++i < dict.Count;
            public KeyValuePair<TKey, TValue> Current
            {
                get { var kv = dict.items.GetAt(i); return new KeyValuePair<TKey, TValue>(kv.Key, kv.Value); }
            }
        }
    }
}
