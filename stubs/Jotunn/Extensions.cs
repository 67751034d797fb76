// Stand-in for Jotunn's Jotunn.Extensions (not the real library): the safe event invocation Jotunn's managers use.
using System;
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class ActionExtensions
    {
        // Each handler runs on its own: one that throws is logged and the others still run.
        public static void SafeInvoke(this Action action)
        {
            if (action == null) return;
            foreach (Action handler in action.GetInvocationList())
            {
                try { handler(); }
                catch (Exception error) { Debug.LogError("[Jotunn] Exception in event handler: " + error); }
            }
        }
    }
}
