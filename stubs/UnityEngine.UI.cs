// Stand-in for the engine's UI packages (UnityEngine.UI, UnityEngine.Events and TextMesh Pro),
// which cannot be had here: the graphics hold their settings and draw nothing. A UnityEvent keeps
// persistent listeners, which Instantiate copies with the event, apart from runtime listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState
    {
        Off,
        EditorAndRuntime,
        RuntimeOnly
    }

    public abstract class UnityEventBase
    {
        sealed class PersistentCall
        {
            public Object Target;
            public MethodInfo Method;
            public object[] Arguments;
            public UnityEventCallState State;
        }

        List<PersistentCall> _persistent = new List<PersistentCall>();

        public int GetPersistentEventCount() => _persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state) { _persistent[index].State = state; }

        // What the editor would save with the event: a method on an engine object, with fixed
        // arguments or, without them, the event's own.
        public void AddPersistentListener(Delegate call, params object[] arguments)
        {
            // UnityEvent has no such public method at runtime; in Unity, persistent calls come
            // from saved data or from the editor's UnityEventTools.
            _persistent.Add(new PersistentCall
            {
                Target = (Object)call.Target,
                Method = call.Method,
                Arguments = arguments,
                State = UnityEventCallState.RuntimeOnly
            });
        }

        // The calls that are not off and whose target still exists, before the runtime listeners.
        protected void InvokePersistent(params object[] eventArguments)
        {
            foreach (var call in _persistent.ToArray())
            {
                if (call.State == UnityEventCallState.Off || (call.Target is Object target && target == null))
                    continue;
                // Any number of fixed arguments is passed here; a Unity persistent call has none,
                // one fixed argument, or the event's own arguments.
                call.Method.Invoke(call.Target, call.Arguments.Length > 0 ? call.Arguments : eventArguments);
            }
        }

        internal UnityEventBase CopyPersistent(Func<Object, Object> retarget)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy._persistent = _persistent.Select(call => new PersistentCall
            {
                Target = retarget(call.Target),
                Method = call.Method,
                Arguments = call.Arguments,
                State = call.State
            }).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }

        public void Invoke()
        {
            InvokePersistent();
            foreach (var call in _listeners.ToArray())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (var call in _listeners.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
    }
}
