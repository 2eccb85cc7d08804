// Stand-in for the engine's input package (UnityEngine.InputSystem), which cannot be had here. A
// keyboard holds a key control for each Key, paths such as "<Keyboard>/space" resolve on it, and an
// action asset holds maps, actions and bindings with the player's overrides. No device is read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();

        public InputControl(string name, string layout) { this.name = name; this.layout = layout; }

        public string name { get; }
        public string layout { get; }
    }

    public sealed class Keyboard : InputControl
    {
        // The machine's keyboard; null models a machine without one.
        public static Keyboard current { get; set; } = new Keyboard();

        // A key control named after each key, such as "leftCtrl" for Key.LeftCtrl.
        public Keyboard() : base("Keyboard", "Keyboard")
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None)
                    children.Add(new KeyControl(key));
        }
    }

    public static class InputControlPath
    {
        // Resolves "<Layout>/child" on a control of that layout, ignoring case; null when the
        // path names another layout or no such child.
        public static InputControl TryFindControl(InputControl control, string path)
        {
            var prefix = "<" + control.layout + ">/";
            if (path == null || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            var child = path.Substring(prefix.Length);
            return control.children.FirstOrDefault(c => string.Equals(c.name, child, StringComparison.OrdinalIgnoreCase));
        }
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }

        // The player's override when there is one, else the path.
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputActionAsset
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => _maps;

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;

        public InputAction AddAction(string name, string binding = null)
        {
            var action = new InputAction(name);
            if (binding != null)
                action.AddBinding(binding);
            _actions.Add(action);
            return action;
        }
    }

    public sealed class InputAction
    {
        readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public void AddBinding(string path) { _bindings.Add(new InputBinding { path = path }); }

        // A composite's header binding, followed by one binding per part added with With.
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            _bindings.Add(new InputBinding { path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var binding = _bindings[bindingIndex];
            binding.overridePath = path;
            _bindings[bindingIndex] = binding;
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction _action;

            internal CompositeSyntax(InputAction action) { _action = action; }

            public CompositeSyntax With(string name, string path)
            {
                _action._bindings.Add(new InputBinding { name = name, path = path });
                return this;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl : InputControl
    {
        public KeyControl(Key key) : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), "Key")
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }
}
