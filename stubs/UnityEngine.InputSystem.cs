// Stand-in for UnityEngine.InputSystem: a keyboard whose keys the host presses. A pressed key
// reports wasPressedThisFrame during the next frame only.
namespace UnityEngine.InputSystem
{
    public enum Key { None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class Keyboard
    {
        private readonly System.Collections.Generic.Dictionary<Key, KeyControl> keys = new System.Collections.Generic.Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl k)) keys[key] = k = new KeyControl();
                return k;
            }
        }

        public KeyControl escapeKey => this[Key.Escape];

        /// <summary>The host presses a key; it counts as pressed in the next frame.</summary>
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}
