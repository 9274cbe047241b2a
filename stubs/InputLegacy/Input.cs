/*
 * Stand-in for Unity's legacy input (UnityEngine.Input), not Unity's: the host presses, holds and
 * lets go of keys and turns the mouse wheel, each counted from the next frame of UnityEngine.Frames.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> downAt = new Dictionary<KeyCode, int>();
        static int wheelAt;
        static float wheel;

        /// <summary>Pressed in the next frame, and held from then until Release.</summary>
        public static void Press(KeyCode k) { held.Add(k); downAt[k] = Time.frameCount + 1; }
        public static void Hold(KeyCode k) => held.Add(k);
        public static void Release(KeyCode k) => held.Remove(k);
        /// <summary>Wheel notches in the next frame: positive is up.</summary>
        public static void Scroll(float notches) { wheel = notches; wheelAt = Time.frameCount + 1; }

        public static bool GetKeyDown(KeyCode k) => downAt.TryGetValue(k, out var f) && f == Time.frameCount;
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static Vector2 mouseScrollDelta => new Vector2(0, wheelAt == Time.frameCount ? wheel : 0);
    }
}
