// Stand-in for the game's ZInput (not the real game): key queries and the named buttons, read from UnityEngine.Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab }, { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift }, { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Hide", KeyCode.R }, { "Map", KeyCode.M }, { "AutoRun", KeyCode.Q }, { "Sit", KeyCode.X }, { "GP", KeyCode.F },
        { "Chat", KeyCode.Return }, { "Menu", KeyCode.Escape }, { "AltPlace", KeyCode.LeftShift }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);
}
