// Stand-in for the Unity engine (UnityEngine), which cannot be had here. It holds the members that
// the plugin, the example and the tests use, and does for real what the plugin relies on: a
// GameObject hierarchy with components, Awake on activation, Instantiate that clones a whole
// hierarchy, deferred Destroy, coroutines and a frame that the host runs with EngineLoop.RunFrame.
// There is no rendering, no world space and no scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unity returns the name followed by the type in parentheses; this returns the name alone.
        /// </summary>
        public override string ToString() => name;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        // Clones the whole hierarchy of the original with its components and their field values;
        // references to objects inside that hierarchy point at their clones in the copy.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = Cloner.CloneTree(source, map);
            foreach (var clone in map.Values.OfType<Component>().ToList())
                Cloner.Remap(clone, map);
            copy.name = source.name + "(Clone)";
            copy.transform._parent = null;
            copy.transform.SetParent(parent, worldPositionStays);
            copy.Awaken();
            return (T)map[original];
        }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
                EngineLoop.MarkForDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform._children.ToArray())
                    DestroyImmediate(child.gameObject);
                foreach (var component in go.components.ToArray())
                    component.Release();
                go.transform._parent?._children.Remove(go.transform);
            }
            else if (obj is Component component)
            {
                // Unity refuses to destroy a Transform on its own; here it is removed like any
                // other component.
                component.gameObject.components.Remove(component);
                component.Release();
            }
            obj.destroyed = true;
        }
    }

    static class Cloner
    {
        public static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)source.transform.MemberwiseCopy();
            var copy = new GameObject(source.name, transform) { tag = source.tag };
            copy.SetActiveQuietly(source.activeSelf);
            map[source] = copy;
            map[source.transform] = transform;
            foreach (var component in source.components.Skip(1))
            {
                // MemberwiseClone copies every field, private and unserialized ones too, and the
                // clone shares lists and other plain objects with the original; Unity's
                // Instantiate copies only serialized fields and gives the clone its own copies of
                // them.
                var clone = (Component)component.MemberwiseCopy();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour)
                    behaviour.awakened = false;
                copy.components.Add(clone);
                map[component] = clone;
            }
            transform._children = new List<Transform>();
            foreach (var child in source.transform._children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform._parent = transform;
                transform._children.Add(childCopy.transform);
            }
            return copy;
        }

        // Points every field of the clone that refers into the cloned hierarchy at the clone. A
        // UnityEvent is copied with its persistent listeners; runtime listeners are not copied.
        public static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            // The hierarchy's own links were made by CloneTree.
            for (var type = clone.GetType(); type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(Transform))
                    continue;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    if (value is Object o)
                        field.SetValue(clone, Lookup(o, map));
                    else if (value is Object[] array)
                    {
                        var copy = (Object[])array.Clone();
                        for (var i = 0; i < copy.Length; i++)
                            copy[i] = Lookup(copy[i], map);
                        field.SetValue(clone, copy);
                    }
                    else if (value is UnityEventBase unityEvent)
                        field.SetValue(clone, unityEvent.CopyPersistent(target => Lookup(target, map)));
                }
            }
        }

        static Object Lookup(Object o, Dictionary<Object, Object> map)
        {
            return !ReferenceEquals(o, null) && map.TryGetValue(o, out var clone) ? clone : o;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { Type = requiredComponent; }
        public Type Type { get; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any string is accepted here; Unity throws when a tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // The first activation runs Awake on every component in the hierarchy that has not had it.
        public void SetActive(bool value)
        {
            _activeSelf = value;
            Awaken();
        }

        internal void SetActiveQuietly(bool value) { _activeSelf = value; }

        internal void Awaken()
        {
            if (!activeInHierarchy)
                return;
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
                if (!behaviour.awakened && !behaviour.destroyed)
                    behaviour.RunAwake();
            foreach (var child in transform._children.ToArray())
                child.gameObject.Awaken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adds the components the type requires first; Awake runs at once on an active object.
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!typeof(Transform).IsAssignableFrom(require.Type) && GetComponent(require.Type) == null)
                    AddComponent(require.Type);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                behaviour.RunAwake();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first from this object; inactive objects only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform._children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal object MemberwiseCopy() => MemberwiseClone();

        internal virtual void Release() { destroyed = true; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        // There is no world space here, so worldPositionStays changes nothing.
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            gameObject.Awaken();
        }

        // A path of child names separated by "/", such as "Items/HideHUD".
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(c => c.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        // True for the transform itself and for any transform below the given one.
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, parent))
                    return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        // The size is sizeDelta plus the part of the parent's size between the anchors.
        public Rect rect
        {
            get
            {
                var size = sizeDelta + Stretch();
                // The rect has only a width and a height here; Unity's rect also has a position
                // relative to the pivot.
                return new Rect(size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var stretch = Stretch();
            sizeDelta = axis == Axis.Horizontal
                ? new Vector2(size - stretch.x, sizeDelta.y)
                : new Vector2(sizeDelta.x, size - stretch.y);
        }

        Vector2 Stretch()
        {
            if (!(parent is RectTransform p))
                return Vector2.zero;
            var outer = p.rect;
            return new Vector2(outer.width * (anchorMax.x - anchorMin.x), outer.height * (anchorMax.y - anchorMin.y));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awakened;

        internal void RunAwake()
        {
            awakened = true;
            // This stub only ever sends Awake and OnDestroy; Unity also sends OnEnable, Start,
            // Update, OnDisable and other messages, which nothing here calls.
            Send("Awake");
        }

        internal override void Release()
        {
            if (awakened && !destroyed)
                Send("OnDestroy");
            base.Release();
        }

        // Runs to the first yield at once; EngineLoop.RunFrame resumes it.
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

        void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                // An exception from Awake or OnDestroy reaches the caller here, so AddComponent,
                // SetActive or RunFrame throws; Unity logs such an exception and carries on.
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal int Frame;
        internal float ResumeAt;
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; }
    }

    // The host's part of the engine: one call runs a frame.
    public static class EngineLoop
    {
        static readonly List<Coroutine> Running = new List<Coroutine>();
        static readonly List<Object> Doomed = new List<Object>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (Step(coroutine))
                Running.Add(coroutine);
            return coroutine;
        }

        internal static void MarkForDestroy(Object obj) { Doomed.Add(obj); }

        // Resumes the coroutines that are due, then carries out the destroys marked. A coroutine
        // ends with its behaviour's destruction or deactivation.
        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (var coroutine in Running.ToArray())
            {
                if (coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy)
                    Running.Remove(coroutine);
                else if (coroutine.Frame < Time.frameCount && Time.realtimeSinceStartup >= coroutine.ResumeAt && !Step(coroutine))
                    Running.Remove(coroutine);
            }
            foreach (var obj in Doomed.ToArray())
                Object.DestroyImmediate(obj);
            Doomed.Clear();
        }

        static bool Step(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
                return false;
            coroutine.Frame = Time.frameCount;
            // Only WaitForSecondsRealtime delays by time. Any other yielded value, a Coroutine or
            // nested IEnumerator included, resumes on the next frame, while Unity waits for a
            // yielded coroutine to finish.
            coroutine.ResumeAt = coroutine.Routine.Current is WaitForSecondsRealtime wait
                ? Time.realtimeSinceStartup + wait.waitTime
                : 0f;
            return true;
        }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Rect
    {
        public Rect(float width, float height) { this.width = width; this.height = height; }
        public float width { get; }
        public float height { get; }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        // Hue, saturation and value in 0..1 to an opaque colour.
        public static Color HSVToRGB(float H, float S, float V)
        {
            var sector = (H - (float)Math.Floor(H)) * 6f;
            var i = (int)Math.Floor(sector) % 6;
            var f = sector - (float)Math.Floor(sector);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (i)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            var max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            var min = Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            var delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
                H = 0f;
            else if (max == rgbColor.r)
                H = (rgbColor.g - rgbColor.b) / delta / 6f;
            else if (max == rgbColor.g)
                H = (2f + (rgbColor.b - rgbColor.r) / delta) / 6f;
            else
                H = (4f + (rgbColor.r - rgbColor.g) / delta) / 6f;
            if (H < 0f)
                H += 1f;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        // Equal within a millionth of the larger magnitude, or a tiny absolute margin near zero.
        public static bool Approximately(float a, float b)
        {
            // Unity's absolute floor is eight times Mathf.Epsilon, so differences between that and
            // this margin count as equal here but not in Unity.
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-37f);
        }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> All = new List<Camera>();

        public Camera() { All.Add(this); }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main => All.FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public enum KeyCode
    {
        /// <summary>
        /// The members here take consecutive values from zero, while Unity's KeyCode gives each key
        /// a fixed code, so casts between ints and KeyCode differ; Unity's enum also has many more
        /// members, such as mouse and joystick buttons.
        /// </summary>
        None, Backspace, Tab, Return, Pause, Escape, Space, Quote, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon, Equals, LeftBracket, Backslash, RightBracket, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete, Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows, Print, Menu
    }
}
