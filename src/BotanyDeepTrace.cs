/*
 * Writes opt-in diagnostic lines to Unity's log, gated by a plugin config flag and capped per
 * 60-second window of real time. Log keeps shared static state (a running sequence number, the
 * window start, the line count in the window and a one-time warning flag) that every call reads
 * and updates. Snapshot, ShortCallPath and Pot each build a single-line string for callers to pass
 * as a message. They catch their own exceptions and return text describing the failure instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValheimBotanyPots;

/// <summary>
/// Opt-in, rate-limited trace of inventory contents, pot state and short call paths,
/// written through Unity's Debug log.
/// </summary>
internal static class BotanyDeepTrace
{
    /// <summary>
    /// Advances only when a line is actually printed, so suppressed lines leave no gaps in the
    /// numbering.
    /// </summary>
    private static long sequence;
    /// <summary>
    /// Negative means no window has been opened yet, so the first logged call always starts one.
    /// </summary>
    private static float windowStarted = -1f;
    private static int linesInWindow;
    private static bool warnedLimit;
    internal static bool Enabled => BotanyPotsPlugin.DeepTraceEnabled != null
        && BotanyPotsPlugin.DeepTraceEnabled.Value;

    internal static void Log(string category, string message)
    {
        if (!Enabled) return;
        float now = Time.realtimeSinceStartup;
        // A window opened at t=100.0 is replaced by the first call at or after t=160.0, which also
        // clears the count and the warning flag.
        if (windowStarted < 0f || now - windowStarted >= 60f)
        {
            windowStarted = now;
            linesInWindow = 0;
            warnedLimit = false;
        }
        // Falls back to 1200 lines per window when the config entry is not bound.
        int limit = BotanyPotsPlugin.DeepTraceMaxPerMinute != null
            ? BotanyPotsPlugin.DeepTraceMaxPerMinute.Value : 1200;
        // The counter rises even for dropped lines: with a limit of 1200, the 1201st call in a
        // window prints the single warning and every later call returns silently until the window
        // resets.
        if (++linesInWindow > limit)
        {
            if (!warnedLimit)
            {
                warnedLimit = true;
                UnityEngine.Debug.LogWarning($"[BotanyTrace] rate limit reached; detailed messages suppressed until next 60s window");
            }
            return;
        }
        UnityEngine.Debug.Log($"[BotanyTrace] #{++sequence} t={now:F2} frame={Time.frameCount} {category} {message}");
    }

    /// <summary>
    /// Counts every non-null entry and all stacked units, but lists only the first 12 entries as
    /// prefab x stack @ column:row. The identity hash lets two snapshots of the same Inventory
    /// object be matched even if Inventory overrides GetHashCode.
    /// </summary>
    internal static string Snapshot(Inventory inv)
    {
        if (inv == null) return "inventory=NULL";
        int entries = 0, units = 0;
        var first = new StringBuilder(256);
        try
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null) continue;
                entries++;
                units += item.m_stack;
                if (entries <= 12)
                {
                    if (first.Length > 0) first.Append(',');
                    first.Append(item.m_dropPrefab != null ? item.m_dropPrefab.name : "?Prefab");
                    first.Append('x').Append(item.m_stack);
                    first.Append('@').Append(item.m_gridPos.x).Append(':').Append(item.m_gridPos.y);
                }
            }
            return $"invHash={RuntimeHelpers.GetHashCode(inv)} grid={inv.GetWidth()}x{inv.GetHeight()} entries={entries} units={units} first=[{first}]";
        }
        catch (Exception ex) { return $"snapshotFailed={ex.GetType().Name}:{ex.Message}"; }
    }

    internal static string ShortCallPath()
    {
        try
        {
            // Skipping three frames drops this method and the two frames above it, so the path
            // starts further up at the code that triggered the trace.
            var stack = new StackTrace(3, false);
            StackFrame[] frames = stack.GetFrames();
            if (frames == null) return "stack=?";
            var sb = new StringBuilder(180);
            int useful = 0;
            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                if (method == null) continue;
                Type type = method.DeclaringType;
                string name = (type != null ? type.FullName : "?") + "." + method.Name;
                // Tracing helpers, Harmony and reflection frames are filtered out so the path
                // shows only the game and mod methods involved.
                if (name.Contains("BotanyInventoryMutationTrace") || name.Contains("BotanyDeepTrace")) continue;
                if (name.StartsWith("HarmonyLib.") || name.StartsWith("System.Reflection.")) continue;
                // The post-increment puts the separator before every name except the first.
                if (useful++ > 0) sb.Append(" <- ");
                sb.Append(name);
                // The check runs after appending, so the text can run somewhat past 480 characters
                // before the loop stops. It also stops at six names.
                if (useful >= 6 || sb.Length > 480) break;
            }
            return $"path=[{sb}]";
        }
        catch (Exception ex)
        {
            return $"stackUnavailable={ex.GetType().Name}";
        }
    }

    /// <summary>
    /// Owner is reported as false whenever the view is missing or invalid. Without a child
    /// Container, containerId is 0, contSize is NULL and the snapshot reads inventory=NULL.
    /// </summary>
    internal static string Pot(BotanyPotProduction pot)
    {
        if (pot == null) return "pot=NULL";
        ZNetView netView = pot.GetComponent<ZNetView>();
        Container cont = pot.GetComponentInChildren<Container>(true);
        return $"pot={pot.gameObject.name} potId={pot.GetInstanceID()} valid={netView != null && netView.IsValid()} owner={netView != null && netView.IsValid() && netView.IsOwner()} containerId={(cont != null ? cont.GetInstanceID() : 0)} contSize={(cont != null ? cont.m_width+"x"+cont.m_height : "NULL")} {Snapshot(cont != null ? cont.GetInventory() : null)}";
    }
}
