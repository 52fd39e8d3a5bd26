// Stand-in for Unity's Input System, the input devices: a keyboard and a mouse whose state the
// host sets once a frame through InputSystem.Update.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Escape, Backspace,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>Null when no keyboard is attached.</summary>
        public static Keyboard current { get; set; }

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var control) ? control : _keys[key] = new KeyControl();

        internal void Update(ICollection<Key> held)
        {
            foreach (Key key in held) this[key].wasPressedThisFrame = !this[key].isPressed;
            foreach (var pair in _keys)
            {
                pair.Value.isPressed = held.Contains(pair.Key);
                if (!pair.Value.isPressed) pair.Value.wasPressedThisFrame = false;
            }
        }
    }

    public class Vector2Control
    {
        private Vector2 _value;

        public Vector2 ReadValue() => _value;

        internal void Set(Vector2 value) => _value = value;
    }

    public class Mouse
    {
        /// <summary>Null when no mouse is attached.</summary>
        public static Mouse current { get; set; }

        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public static class InputSystem
    {
        /// <summary>The host's one call a frame: the keys held and the wheel's scroll this frame.</summary>
        public static void Update(ICollection<Key> held, float scrollY)
        {
            Keyboard.current?.Update(held);
            Mouse.current?.scroll.Set(new Vector2(0f, scrollY));
        }
    }
}
