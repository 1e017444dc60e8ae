// Stand-in for the engine's Input and KeyCode: keys and mouse buttons set by StandIn for each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        A = 97,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Delete = 127,
        Keypad0 = 256,
        Keypad1,
        Keypad2,
        Keypad3,
        Keypad4,
        Keypad5,
        Keypad6,
        Keypad7,
        Keypad8,
        Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow,
        RightArrow,
        LeftArrow,
        Insert,
        Home,
        End,
        PageUp,
        PageDown,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        RightShift = 303,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt,
        Mouse0 = 323,
        Mouse1,
        Mouse2,
        Mouse3,
        Mouse4
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> queuedPresses = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        internal static void QueuePress(KeyCode key)
        {
            queuedPresses.Add(key);
        }

        // Keys pressed once are down (and held) in the coming frame only.
        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(queuedPresses);
            queuedPresses.Clear();
        }

        internal static void EndFrame()
        {
        }

        public static bool GetKey(KeyCode key)
        {
            return down.Contains(key);
        }

        /// <summary>
        /// Same test as GetKey, since a queued press stays down for exactly one frame. In Unity,
        /// GetKeyDown is true only in the frame a key goes down, while GetKey stays true as long as
        /// it is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        // No axis (mouse movement, scroll wheel) is ever driven here.
        public static float GetAxis(string axisName)
        {
            return 0f;
        }
    }
}
