// Stand-in for Unity's UI: events with persistent and runtime listeners, selectables with
// navigation, buttons, toggles, graphics, layout components, canvases and the event system's
// selection. Layout is plain: sizes stay as set; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off = 0, RuntimeOnly = 2 }

    /// <summary>A listener wrapper that converts from a plain delegate, as interop delegates do.</summary>
    public class UnityAction : Il2CppSystem.Object
    {
        readonly Action run;
        public UnityAction(Action run) { this.run = run; }
        public void Invoke() => run();
        public static implicit operator UnityAction(Action a) => a == null ? null : new UnityAction(a);
    }

    public class UnityAction<T0> : Il2CppSystem.Object
    {
        readonly Action<T0> run;
        public UnityAction(Action<T0> run) { this.run = run; }
        public void Invoke(T0 arg) => run(arg);
        public static implicit operator UnityAction<T0>(Action<T0> a) => a == null ? null : new UnityAction<T0>(a);
    }

    /// <summary>
    /// Persistent listeners are the ones set up with the object (a target and a method name); a
    /// copy of the object gets them pointed at its own parts. Runtime listeners stay with the event.
    /// </summary>
    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        internal sealed class Persistent { public Object target; public string method; public UnityEventCallState state = UnityEventCallState.RuntimeOnly; }
        internal List<Persistent> persistent = new();

        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index].state = state;

        /// <summary>The stand-in game's way of wiring a listener into the object it builds.</summary>
        public void AddPersistentListener(Object target, string method) => persistent.Add(new Persistent { target = target, method = method });

        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.Pointer = NewPointer();
            copy.persistent = persistent.Select(p => new Persistent { target = (Object)Cloner.Copy(p.target, map), method = p.method, state = p.state }).ToList();
            copy.ClearRuntime();
            return copy;
        }

        protected abstract void ClearRuntime();

        protected void InvokePersistent(object[] args)
        {
            foreach (var p in persistent.ToArray())
            {
                if (p.state == UnityEventCallState.Off || p.target == null) continue;
                var methods = p.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == p.method);
                var m = methods.FirstOrDefault(x => x.GetParameters().Length == args.Length) ?? methods.FirstOrDefault(x => x.GetParameters().Length == 0);
                m?.Invoke(p.target, m.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void AddListener(Action call) => calls.Add(call);
        protected override void ClearRuntime() => calls = new();
        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            foreach (var c in calls.ToArray()) c.Invoke();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        protected override void ClearRuntime() => calls = new();
        public void Invoke(T0 arg)
        {
            InvokePersistent(new object[] { arg });
            foreach (var c in calls.ToArray()) c.Invoke(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentValue;
        /// <summary>The first live one is current, as the engine enables it.</summary>
        public EventSystem() { if (currentValue == null) currentValue = this; }
        public static EventSystem current { get => currentValue; set => currentValue = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object; Unity's EventSystem also sends deselect to the old selection and
        /// select to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var c = this;
                for (var t = transform.parent; t != null; t = t.parent) { var up = t.GetComponent<Canvas>(); if (up != null) c = up; }
                return c;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
        float alphaValue = 1f;
        public bool cull { get; set; }
        public float GetAlpha() => alphaValue;
        public void SetAlpha(float a) => alphaValue = a;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        /// <summary>
        /// No CanvasGroup above it is consulted; Unity's Selectable also counts as not interactable
        /// when a parent CanvasGroup has interactable off.
        /// </summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;

        public Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : Nearest(0, 1);
        public Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : Nearest(0, -1);
        public Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : Nearest(-1, 0);
        public Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : Nearest(1, 0);

        /// <summary>Automatic navigation: the closest active selectable lying in that direction.</summary>
        Selectable Nearest(float dx, float dy)
        {
            if (navigation.mode == Navigation.Mode.None) return null;
            var here = transform.position;
            Selectable best = null; float bestScore = float.MaxValue;
            foreach (var s in FindObjectsOfType<Selectable>())
            {
                if (s == this || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                var d = s.transform.position - here;
                float along = d.x * dx + d.y * dy;
                if (along <= 0) continue;
                // Lower score wins: distance along the direction plus twice the sideways offset
                // between transform positions. With (dx, dy) = (0, 1), one 100 up and 30 right
                // scores 160 and loses to one 120 straight up at 120. Unity's automatic navigation
                // instead picks the highest dot product over squared distance.
                float score = along + 2f * Math.Abs(d.x * dy - d.y * dx);
                if (score < bestScore) { bestScore = score; best = s; }
            }
            return best;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public ToggleEvent onValueChanged { get; set; } = new();
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic { }

    public class RectMask2D : UIBehaviour { }
    public class Mask : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public Vector2 cellSize { get; set; } = new(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Axis startAxis { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty here, so nothing is laid out; Unity recalculates the layout of the root and all
        /// its children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
