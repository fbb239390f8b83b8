// Stand-in for the Unity engine core: objects, the GameObject tree with its components, cloning,
// destroying, finding, time, input and the value types. No renderer, no physics: Engine.RunFrame is
// the one call a host uses to advance time and run every active behaviour's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Every object joins the shared Live list when constructed, and the finders, Destroy and the
    /// frame loop all read that list. Destroy only queues an object; FlushDestroyed marks it and
    /// drops it from Live at the end of each RunFrame. From then on == treats it as null. A
    /// GameObject keeps its Transform at components[0]. Instantiate copies the whole tree into a
    /// map of original to copy, then points references held by the copies at their counterparts.
    /// </summary>
    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every object that is alive, in creation order; FindObjectsOfTypeAll reads it.</summary>
        internal static readonly List<Object> Live = new();
        static readonly List<Object> pendingDestroy = new();
        internal bool destroyed;
        string objectName = "";

        public Object() { Live.Add(this); }
        public Object(IntPtr pointer) : this() { }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => (int)(long)Pointer;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Deferred to the end of the frame, as in the engine.</summary>
        public static void Destroy(Object o) { if (!Dead(o) && !pendingDestroy.Contains(o)) pendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.Kill(); }

        internal virtual void Kill() { destroyed = true; Live.Remove(this); }
        internal static void FlushDestroyed()
        {
            var list = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var o in list) if (!Dead(o)) o.Kill();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.OfType<T>().Where(InScene).ToArray());
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            new(Live.Where(o => type.Managed.IsInstanceOfType(o) && InScene(o)).ToArray());
        /// <summary>Live objects in the scene: active components and game objects, and no assets.</summary>
        static bool InScene(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled),
            _ => false,
        };

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) { var copy = (T)original.MemberwiseClone(); copy.Pointer = NewPointer(); Live.Add(copy); return copy; }
            var map = new Dictionary<Object, Object>();
            var clone = go.CloneTree(map);
            foreach (var pair in map.ToArray())
                if (pair.Value is Component c) Cloner.Remap(c, map);
            clone.name = go.name + "(Clone)";
            clone.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }
    }

    /// <summary>Points references inside a cloned tree at the copies, as the engine's serializer does.</summary>
    internal static class Cloner
    {
        static readonly Dictionary<System.Type, FieldInfo[]> fieldCache = new();

        static FieldInfo[] Fields(System.Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(Object); x = x.BaseType)
                list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[t] = list.ToArray();
        }

        internal static void Remap(object target, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (f.Name == "gameObjectRef") continue;
                var v = f.GetValue(target);
                var nv = Copy(v, map);
                if (!ReferenceEquals(v, nv) || f.FieldType.IsValueType && nv != null) f.SetValue(target, nv);
            }
        }

        internal static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case UnityEngine.Events.UnityEventBase e: return e.CloneFor(map);
                case UnityEngine.UI.Navigation n:
                    return new UnityEngine.UI.Navigation
                    {
                        mode = n.mode,
                        selectOnUp = (UnityEngine.UI.Selectable)Copy(n.selectOnUp, map),
                        selectOnDown = (UnityEngine.UI.Selectable)Copy(n.selectOnDown, map),
                        selectOnLeft = (UnityEngine.UI.Selectable)Copy(n.selectOnLeft, map),
                        selectOnRight = (UnityEngine.UI.Selectable)Copy(n.selectOnRight, map),
                    };
                case ICloneableData d: return d.CloneData(map);
                default: return v;
            }
        }
    }

    /// <summary>Serialized data held by a component (option lists and the like) that a clone gets its own copy of.</summary>
    internal interface ICloneableData { object CloneData(Dictionary<Object, Object> map); }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform)) { }
        internal GameObject(string name, System.Type transformType)
        {
            this.name = name;
            AddComponent(transformType);
        }
        public GameObject(string name, params System.Type[] components) : this(name)
        {
            foreach (var t in components)
                if (t == typeof(RectTransform)) AddComponent<RectTransform>(); else AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, unlike Unity, which also runs OnEnable or OnDisable on the
        /// object's behaviours when its active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelfValue = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Only the constructor runs here. In Unity, AddComponent also calls Awake, and OnEnable on
        /// an active object, before it returns.
        /// </summary>
        public Component AddComponent(System.Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t) && components.Count > 0)
            {
                // A RectTransform replaces the plain Transform and keeps its place in the tree.
                var old = (Transform)components[0];
                if (t.IsInstanceOfType(old)) return old;
                var rt = (Transform)Create(t);
                rt.gameObjectRef = this;
                rt.TakeOver(old);
                components[0] = rt;
                old.destroyed = true; Live.Remove(old);
                return rt;
            }
            var c = (Component)Create(t);
            c.gameObjectRef = this;
            components.Add(c);
            return c;
        }

        static object Create(System.Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            return Activator.CreateInstance(t, IntPtr.Zero);
        }

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
        public Component GetComponent(System.Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => new Il2CppReferenceArray<T>(components.OfType<T>().ToArray());
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (var child in g.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>Finds an active object by name, or by a path of names from a root.</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            foreach (var o in Live.OfType<GameObject>().ToArray())
            {
                if (!o.activeInHierarchy || o.name != parts[^1]) continue;
                var t = o.transform; bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--) { t = t.parent; ok = t != null && t.name == parts[i]; }
                if (ok && (parts.Length == 1 || name.StartsWith("/") == false || t.parent == null)) return o;
            }
            return null;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform.GetType());
            map[this] = copy;
            copy.activeSelfValue = activeSelfValue;
            copy.layer = layer;
            Live.Remove(copy.transform);
            copy.components.Clear();
            foreach (var c in components)
            {
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.gameObjectRef = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            var ct = copy.transform;
            ct.children = new List<Transform>();
            ct.parentRef = null;
            foreach (var child in transform.children)
            {
                var cg = child.gameObject.CloneTree(map);
                cg.transform.parentRef = ct;
                ct.children.Add(cg.transform);
            }
            return copy;
        }

        /// <summary>
        /// Nothing like OnDestroy or OnDisable is called on the components as they die, unlike
        /// Unity, which sends both to destroyed behaviours.
        /// </summary>
        internal override void Kill()
        {
            base.Kill();
            foreach (var c in components.ToArray()) c.Kill();
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            transform.parent?.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef.transform;
        public override string name { get => gameObjectRef?.name ?? base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }

        internal object MemberwiseCloneComponent()
        {
            var c = (Component)MemberwiseClone();
            c.Pointer = NewPointer();
            Live.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// A plain property here: setting it calls nothing, unlike Unity, where enabling or
        /// disabling a behaviour runs its OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        internal Transform parentRef;
        internal List<Transform> children = new();

        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            // The parent's position is added with no scale, unlike Unity, which maps localPosition
            // through the parent's full scale and rotation. For a local position of (10, 0, 0)
            // under a parent at the origin with scale 2, this gives x 10 and Unity gives 20.
            get => parentRef == null ? localPosition : parentRef.position + localPosition;
            set => localPosition = parentRef == null ? value : value - parentRef.position;
        }
        public Transform parent { get => parentRef; set => SetParent(value, true); }
        /// <summary>Translation and scale only: nothing here rotates.</summary>
        public Matrix4x4 localToWorldMatrix =>
            (parentRef?.localToWorldMatrix ?? Matrix4x4.identity) * Matrix4x4.TS(localPosition, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.InverseTS();
        public Transform root => parentRef == null ? this : parentRef.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRef) if (t == p) return true; return false; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        /// <summary>
        /// A root gives 0 and ignores a new index here. Unity orders root objects within their
        /// scene and reports and moves them there too.
        /// </summary>
        public int GetSiblingIndex() => parentRef == null ? 0 : parentRef.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentRef == null) return;
            var list = parentRef.children;
            list.Remove(this);
            list.Insert(Math.Clamp(i, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual void TakeOver(Transform old)
        {
            parentRef = old.parentRef;
            if (parentRef != null) parentRef.children[parentRef.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentRef = this;
            old.children.Clear();
            localPosition = old.localPosition; localScale = old.localScale;
        }

    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        /// <summary>Kept as set; the local position follows it from the anchors' point in the parent.</summary>
        public Vector2 anchoredPosition { get; set; }
        public override Vector3 localPosition
        {
            get { var a = AnchorPoint(); return new(a.x + anchoredPosition.x, a.y + anchoredPosition.y, base.localPosition.z); }
            set { var a = AnchorPoint(); anchoredPosition = new(value.x - a.x, value.y - a.y); base.localPosition = value; }
        }
        /// <summary>
        /// Plain layout: the rect follows sizeDelta, and, where the anchors are apart, that share of
        /// the parent's rect.
        /// </summary>
        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect().size);
                return new(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Rect ParentRect() => parentRef is RectTransform p ? p.rect : new(0, 0, 0, 0);
        /// <summary>The point between the anchors at the pivot's fractions, in the parent's rect.</summary>
        Vector2 AnchorPoint()
        {
            var p = ParentRect();
            return new(p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                       p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            // The corners are position plus rect, with no scale or rotation. Unity passes them
            // through the full world transform, so the two differ under any scaled parent.
            var p = position; var r = rect;
            corners[0] = new Vector3(p.x + r.x, p.y + r.y, p.z);
            corners[1] = new Vector3(p.x + r.x, p.y + r.y + r.height, p.z);
            corners[2] = new Vector3(p.x + r.x + r.width, p.y + r.y + r.height, p.z);
            corners[3] = new Vector3(p.x + r.x + r.width, p.y + r.y, p.z);
        }
    }

    /// <summary>The host's handle on the engine: runs frames.</summary>
    public static class Engine
    {
        /// <summary>
        /// One frame: time moves on, every enabled behaviour on an active object gets its Update,
        /// then the objects destroyed during the frame go.
        /// </summary>
        public static void RunFrame(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            Time.time += seconds;
            // This clock moves by the frame's step, like the others, unlike Unity, where
            // realtimeSinceStartup follows the wall clock whatever the frame does.
            Time.realtimeSinceStartup += seconds;
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                var m = UpdateMethod(b.GetType());
                // Only Update runs, and only for behaviours that exist when the frame starts.
                // Unlike Unity, nothing here calls Awake, Start, LateUpdate or coroutines.
                m?.Invoke(b, null);
            }
            Object.FlushDestroyed();
            Input.EndFrame();
        }

        /// <summary>Runs frames until the given number of seconds of unscaled time have passed.</summary>
        public static void RunFor(float seconds, float step = 0.1f)
        {
            for (float t = 0; t < seconds; t += step) RunFrame(step);
        }

        static readonly Dictionary<System.Type, MethodInfo> updates = new();
        static MethodInfo UpdateMethod(System.Type t)
        {
            if (updates.TryGetValue(t, out var m)) return m;
            for (var x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            return updates[t] = m;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode
    {
        E = 101, Q = 113,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7,
    }

    /// <summary>Key state that a host sets for the next frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new(), held = new();
        public static void Press(KeyCode key) { down.Add(key); held.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        internal static void EndFrame() => down.Clear();
    }

    public static class Application
    {
        /// <summary>
        /// Both paths fall under the system temp folder and can be set by a host. Unity fixes them
        /// per platform and makes them read-only.
        /// </summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "persistent");
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "streaming");
    }

    public static class Screen
    {
        /// <summary>
        /// These sizes are fixed until a host sets them. In Unity they are read-only and report the
        /// actual window or display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        /// <summary>Every live object, presets and inactive objects included.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.Live.Where(o => type.Managed.IsInstanceOfType(o)).ToArray());
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.Live.OfType<T>().ToArray());
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run. Unity seeds its generator
        /// differently at each start unless a script sets the state.
        /// </summary>
        static System.Random rng = new(1);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized { get { var m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        /// <summary>
        /// Exact comparison, unlike Unity, whose Vector2 == also counts vectors whose difference is
        /// tiny as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Exact comparison, unlike Unity, whose Vector3 == treats vectors as equal when their
        /// difference has a squared length under about 1e-10.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static float Distance(Vector2Int a, Vector2Int b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public bool Equals(Vector2Int o) => this == o;
        public override bool Equals(object o) => o is Vector2Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static bool operator ==(Vector3Int a, Vector3Int b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3Int a, Vector3Int b) => !(a == b);
        public bool Equals(Vector3Int o) => this == o;
        public override bool Equals(object o) => o is Vector3Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    /// <summary>Affine matrices of translation and scale.</summary>
    public struct Matrix4x4
    {
        public Vector3 t, s;
        public static Matrix4x4 identity => new() { s = Vector3.one };
        public static Matrix4x4 TS(Vector3 t, Vector3 s) => new() { t = t, s = s };
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(p.x * s.x + t.x, p.y * s.y + t.y, p.z * s.z + t.z);
        internal Matrix4x4 InverseTS()
        {
            var inv = new Vector3(1 / s.x, 1 / s.y, 1 / s.z);
            return new() { s = inv, t = new Vector3(-t.x * inv.x, -t.y * inv.y, -t.z * inv.z) };
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) =>
            new() { s = new Vector3(a.s.x * b.s.x, a.s.y * b.s.y, a.s.z * b.s.z), t = a.MultiplyPoint3x4(b.t) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public Vector2 size => new(width, height);
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
    }

    public class RectOffset : Il2CppSystem.Object
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }
}

namespace UnityEngine
{
    public class Sprite : Object { }
    public class Material : Object { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The plug-in imports this namespace but calls nothing in it.</summary>
    public static class SceneManager { }
}
