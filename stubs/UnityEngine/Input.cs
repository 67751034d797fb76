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
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(string name) => RawKey(KeyFromName(name));
        public static bool GetMouseButton(int button) => RawKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => RawKeyUp(KeyCode.Mouse0 + button);

        // Unity's key names for letters ("a" ... "z"), the only names asked for here.
        static KeyCode KeyFromName(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    // Unity's numbers; only the keys named in this solution.
    public enum KeyCode
    {
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha9 = 57, A = 97, E = 101, Z = 122,
        Keypad0 = 256, Keypad9 = 265, KeypadEnter = 271, F1 = 282, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, Mouse0 = 323,
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Event
    {
        // IMGUI events come only with OnGUI, which the frame loop does not run: there is never a current event.
        public static Event current => null;
        public Vector2 mousePosition { get; }
        public void Use() { }
    }

    public static class GUI
    {
        // IMGUI draws nothing here (no screen); only reachable from OnGUI, which the frame loop does not run.
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }
}
