// Stand-in for Unity's Input System (UnityEngine.InputSystem): the keyboard that the toggle key
// is read from, and a key press (Press) that the example and the tests drive.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, F4 = 97 }

    public class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new();

        public static Keyboard current { get; } = new();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();

        /// <summary>Stand-in only: the key counts as pressed in the next frame.</summary>
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}
