// Stand-in for the game's ZInput (not the real game): key queries and the named buttons, read from UnityEngine.Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}
