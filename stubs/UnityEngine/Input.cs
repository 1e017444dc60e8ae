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
        private static readonly Dictionary<KeyCode, bool> queuedHolds = new Dictionary<KeyCode, bool>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        internal static void QueuePress(KeyCode key)
        {
            queuedPresses.Add(key);
        }

        internal static void QueueHold(KeyCode key, bool value)
        {
            queuedHolds[key] = value;
        }

        // Keys pressed once are down and held in the coming frame and released (GetKeyUp) in the one after.
        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode key in releaseNext)
            {
                held.Remove(key);
                up.Add(key);
            }
            releaseNext.Clear();
            foreach (KeyCode key in queuedPresses)
            {
                down.Add(key);
                held.Add(key);
                if (!queuedHolds.TryGetValue(key, out bool h) || !h)
                {
                    releaseNext.Add(key);
                }
            }
            queuedPresses.Clear();
            foreach (var pair in queuedHolds)
            {
                if (pair.Value && held.Add(pair.Key))
                {
                    down.Add(pair.Key);
                }
                else if (!pair.Value && held.Remove(pair.Key))
                {
                    up.Add(pair.Key);
                }
            }
            queuedHolds.Clear();
        }

        internal static void EndFrame()
        {
        }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return up.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return GetKey(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return GetKeyUp(KeyCode.Mouse0 + button);
        }

        public static float GetAxis(string axisName)
        {
            return Axes.TryGetValue(axisName, out float v) ? v : 0f;
        }
    }
}
