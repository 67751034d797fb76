// Stand-in for Jotunn's Jotunn.Extensions (not the real library): the safe event invocation Jotunn's managers use.
using System;

namespace Jotunn.Extensions
{
    public static class ActionExtensions
    {
        // Each handler runs on its own; one that throws is logged and the rest still run.
        public static void SafeInvoke(this Action action)
        {
            if (action == null) return;
            foreach (Action handler in action.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Main.Log.LogError($"Exception in event handler {handler.Method.DeclaringType?.FullName}.{handler.Method.Name}: {e}"); }
            }
        }
    }
}
