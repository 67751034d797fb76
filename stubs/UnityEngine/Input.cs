// Stand-in for Unity's legacy Input, KeyCode, Cursor and IMGUI Event (not the real engine): key/mouse state set by the host through stand-in-only setters.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> s_down = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> s_up = new Dictionary<KeyCode, int>();

        public static Vector3 mousePosition { get; set; }

        // Stand-in-only: press or release a key; Down/Up hold until the end of the next FrameLoop.Step.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down == s_held.Contains(key)) return;
            if (down) { s_held.Add(key); s_down[key] = Time.frameCount; }
            else { s_held.Remove(key); s_up[key] = Time.frameCount; }
        }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        internal static bool RawKey(KeyCode k) => s_held.Contains(k);
        internal static bool RawKeyDown(KeyCode k) => s_down.ContainsKey(k);
        internal static bool RawKeyUp(KeyCode k) => s_up.ContainsKey(k);
        internal static IEnumerable<KeyCode> RawKeysDown => s_down.Keys;

        internal static void EndFrame()
        {
            foreach (var d in new[] { s_down, s_up })
                foreach (KeyCode k in new List<KeyCode>(d.Keys))
                    if (d[k] < Time.frameCount) d.Remove(k);
        }
        internal static void ResetState() { s_held.Clear(); s_down.Clear(); s_up.Clear(); mousePosition = Vector3.zero; }

        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key) => RawKey(key);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key) => RawKeyDown(key);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key) => RawKeyUp(key);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(string name) => RawKey(KeyFromName(name));
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(string name) => RawKeyDown(KeyFromName(name));
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(string name) => RawKeyUp(KeyFromName(name));
        public static bool GetMouseButton(int button) => RawKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => RawKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => RawKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;

        // Unity's key names: "a", "1", "[1]", "left ctrl", "return", "enter" (keypad), "escape", "mouse 0", "f1", ...
        static KeyCode KeyFromName(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && n[1] >= '0' && n[1] <= '9') return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out int b) && b >= 0 && b <= 6) return KeyCode.Mouse0 + b;
            switch (n)
            {
                case "enter": case "[enter]": return KeyCode.KeypadEnter;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "page up": return KeyCode.PageUp;
                case "page down": return KeyCode.PageDown;
            }
            if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k) && !int.TryParse(n, out _)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334,
        JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339,
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public Vector2 mousePosition { get; set; }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public static class GUI
    {
        // IMGUI draws nothing here (no screen); only reachable from OnGUI, which the frame loop does not run.
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }
}
