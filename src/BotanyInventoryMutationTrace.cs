/*
 * Harmony patches that trace changes to Botany-managed inventories and can restore a pot container
 * that native loading left empty. Mutation patches take a text snapshot before and after each call
 * and log only when the inventory is tracked and deep tracing is on. The Container.Load prefix
 * always saves the pot's stored payload in a thread-static map keyed by instance ID. The postfix
 * removes that payload and passes it to TryRecoverEmptyNativeLoad, which parses it into a scratch
 * inventory, checks it, copies it in and rolls back on a signature mismatch. The GetAllItems and
 * Changed postfix handlers pass the caller and change events to the owning BotanyPotProduction.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimBotanyPots
{
    // One prefix/postfix digest per mutating method dispatch. This identifies
    // which overload changed a managed display, audit or seed inventory.
    [HarmonyPatch]
    internal static class BotanyInventoryMutationTrace
    {
        /// <summary>
        /// Names match exactly and case-sensitively, and every overload that has one of these names
        /// is patched.
        /// </summary>
        private static readonly HashSet<string> Operations = new HashSet<string>(StringComparer.Ordinal)
        { "AddItem", "RemoveItem", "MoveItemToThis", "Changed", "Load", "Save", "RemoveAll", "RemoveOneItem" };

        /// <summary>
        /// DeclaredOnly drops inherited methods, and abstract or open generic methods are skipped
        /// because they have no body to patch.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (Operations.Contains(m.Name) && !m.IsAbstract && !m.ContainsGenericParameters)
                    yield return m;
            }
        }

        /// <summary>
        /// Both the prefix and the postfix call this, so if tracing is switched off or the
        /// inventory stops being managed during the call, nothing is logged.
        /// </summary>
        static bool IsTracked(Inventory inv)
        {
            // Valheim's many vanilla inventories are intentionally skipped; this
            // instrumentation exists only to identify Botany-managed slot/seed
            // transactions without global IL tracing cost during normal play.
            return inv != null && BotanyDeepTrace.Enabled && BotanyPotProduction.ManagedOutputInventories.Contains(inv);
        }

        static void Prefix(Inventory __instance, MethodBase __originalMethod, out string __state)
        {
            // A null state tells the postfix to do nothing, so snapshots are only taken for
            // tracked inventories.
            __state = IsTracked(__instance) ? BotanyDeepTrace.Snapshot(__instance) : null;
        }

        static void Postfix(Inventory __instance, MethodBase __originalMethod, string __state)
        {
            if (__state == null || !IsTracked(__instance)) return;
            var after = BotanyDeepTrace.Snapshot(__instance);
            bool changed = !string.Equals(__state, after, StringComparison.Ordinal);
            // A call that leaves the snapshots equal is silent unless the method is Changed, which
            // is still logged as an event.
            if (!changed && __originalMethod.Name != "Changed") return;
            BotanyDeepTrace.Log(changed ? "INVENTORY_MUTATION" : "INVENTORY_CHANGED_EVENT",
                "method=" + __originalMethod.Name + " changed=" + changed + " before=" + __state + " after=" + after + " " + BotanyDeepTrace.ShortCallPath());
        }
    }

    [HarmonyPatch]
    internal static class BotanyNativeContainerLoadTrace
    {
        /// <summary>
        /// Maps a Unity instance ID to the payload read in the prefix. It is thread-static so a
        /// prefix and its postfix on the same thread share it, and each thread creates its own map
        /// lazily.
        /// </summary>
        [ThreadStatic] private static Dictionary<int, byte[]> preLoadPayloads;

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.Name == "Load" && !m.IsAbstract && !m.ContainsGenericParameters) yield return m;
        }

        static void Prefix(Container __instance, MethodBase __originalMethod, out string __state)
        {
            __state = null;
            // Only containers under a BotanyPotProduction are handled. The payload is captured
            // even with tracing off because recovery in the postfix needs it.
            if (__instance == null || __instance.GetComponentInParent<BotanyPotProduction>() == null) return;
            if (preLoadPayloads == null) preLoadPayloads = new Dictionary<int, byte[]>();
            // Captured before native Load runs, without opening, stacking, moving or editing it.
            preLoadPayloads[__instance.GetInstanceID()] = BotanyZdoStorageTrace.RoundtripPayload(__instance);
            // Everything after this point is diagnostics. Leaving __state null when tracing is off
            // makes the postfix skip its logging.
            if (!BotanyDeepTrace.Enabled) return;
            __state = BotanyZdoStorageTrace.State(__instance);
            if (__instance.GetInventory() != null && __instance.GetInventory().GetAllItems().Count > 0)
                BotanyDeepTrace.Log("LOAD_RECON_BEFORE", "state=" + __state + " " + BotanyZdoStorageTrace.PayloadDetail(__instance) + " " + BotanyZdoStorageTrace.PrefabDetail(__instance));
            if (__instance.GetInventory() != null && __instance.GetInventory().GetAllItems().Count > 0)
                BotanyInventoryRoundtripTrace.Probe(__instance, "BEFORE_NATIVE_LOAD");
            BotanyZdoStorageTrace.LogLoad(__instance, "BEFORE", null);
            if (!string.IsNullOrEmpty(__state) && __instance.GetInventory() != null && __instance.GetInventory().GetAllItems().Count > 0)
                BotanyDeepTrace.Log("CONTAINER_LOAD_NONEMPTY", __state + " " + BotanyDeepTrace.ShortCallPath());
        }

        static void Postfix(Container __instance, string __state)
        {
            if (__instance == null) return;
            byte[] payload = null;
            // The entry is removed once read, so a later Load of the same instance never reuses an
            // old payload. The payload stays null if the prefix skipped this container.
            if (preLoadPayloads != null) { preLoadPayloads.TryGetValue(__instance.GetInstanceID(), out payload); preLoadPayloads.Remove(__instance.GetInstanceID()); }
            // Recovery runs before the tracing check, so it also works when deep tracing is
            // disabled.
            BotanyInventoryRoundtripTrace.TryRecoverEmptyNativeLoad(__instance, payload);
            if (__state == null || !BotanyDeepTrace.Enabled) return;
            var after = BotanyZdoStorageTrace.State(__instance);
            // A plain substring test on the state text. For example, a before state holding
            // "entries=3" and a different after state is logged.
            if (after != __state && (__state.Contains("entries=1") || __state.Contains("entries=2") || __state.Contains("entries=3") || __state.Contains("entries=4") || after.Contains("entries=1") || after.Contains("entries=2")))
                BotanyDeepTrace.Log("LOAD_RECON_AFTER", "before=" + __state + " after=" + after + " " + BotanyZdoStorageTrace.PayloadDetail(__instance) + " " + BotanyZdoStorageTrace.PrefabDetail(__instance));
            BotanyZdoStorageTrace.LogLoad(__instance, "AFTER", __state);
        }
    }

    // Rehydrates a Botany resource pot from its pre-load ZDO payload when native
    // Container.Load leaves the owner display model empty. Every candidate is
    // byte-validated and parsed in a disposable native inventory; rollback leaves
    // no dirty display or persistence state on mismatch or parse error.
    internal static class BotanyInventoryRoundtripTrace
    {
        /// <summary>
        /// There is no DeclaredOnly here, so inherited members are found too.
        /// </summary>
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The reflection lookups are resolved once and are null when no matching signature exists.
        /// Callers check for null and report it as unavailable.
        /// </summary>
        private static readonly MethodInfo InvLoad = typeof(Inventory).GetMethods(Flags).FirstOrDefault(m => m.Name == "Load" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(ZPackage));
        private static readonly MethodInfo InvSave = typeof(Inventory).GetMethods(Flags).FirstOrDefault(m => m.Name == "Save" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(ZPackage));
        private static readonly MethodInfo GetPackageArray = typeof(ZPackage).GetMethods(Flags).FirstOrDefault(m => m.Name == "GetArray" && m.GetParameters().Length == 0 && m.ReturnType == typeof(byte[]));
        /// <summary>
        /// Checked removes duplicate Probe runs, LoggedRecoveries limits the console success line
        /// to once per instance and signature, and attempted caps Probe work.
        /// </summary>
        private static readonly HashSet<string> Checked = new HashSet<string>();
        private static readonly Dictionary<int, string> LoggedRecoveries = new Dictionary<int, string>();
        private static int attempted;
        /// <summary>
        /// Stops the same thread from entering a second recovery while one is running. It is
        /// cleared in finally on every exit path.
        /// </summary>
        [ThreadStatic] private static bool recoveryInProgress;

        /// <summary>
        /// Builds a detached inventory sized to the chest's grid by finding a (string, Sprite, int,
        /// int) constructor and passing a null sprite. Returns null when no constructor matches.
        /// </summary>
        private static object NewInventory(Container chest)
        {
            foreach (var c in typeof(Inventory).GetConstructors(Flags))
            {
                var p = c.GetParameters();
                if (p.Length == 4 && p[0].ParameterType == typeof(string) && typeof(Sprite).IsAssignableFrom(p[1].ParameterType) && p[2].ParameterType == typeof(int) && p[3].ParameterType == typeof(int))
                    return c.Invoke(new object[]{ "Botany isolated scratch", null, chest.m_width, chest.m_height });
            }
            return null;
        }

        private static string Detail(Inventory inv)
        {
            if (inv == null) return "NULL";
            // Null items are dropped and entries are sorted ordinally, so list order does not
            // affect comparisons. Each entry looks like "Xx3@1:0". The count covers every entry,
            // but only the first 15 sorted entries are listed.
            var entries = inv.GetAllItems().Where(x => x != null).Select(x => (x.m_dropPrefab != null ? x.m_dropPrefab.name : "NULL") + "x" + x.m_stack + "@" + x.m_gridPos.x + ":" + x.m_gridPos.y).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            return "entries=" + entries.Length + " [" + string.Join(",", entries.Take(15).ToArray()) + "]";
        }

        // Deterministic digest input: immune to ToString property changes in
        // Valheim builds. Runtime names, stacks and integer slots are enough to
        // make a native and rehydrated inventory comparable for a local A/B test.
        private static string Signature(Inventory inv)
        {
            return Detail(inv);
        }

        private static byte[] Blob(Container chest)
        {
            return BotanyZdoStorageTrace.RoundtripPayload(chest);
        }

        /// <summary>
        /// Parses a copy of the bytes into a scratch inventory and returns a readable result. The
        /// out signature stays "unavailable" on every early exit.
        /// </summary>
        private static string AttemptLoad(Container chest, byte[] bytes, out string signature)
        {
            signature = "unavailable";
            if (bytes == null) return "payload=NULL";
            var unowned = NewInventory(chest) as Inventory;
            if (unowned == null) return "scratchCtorUnavailable";
            if (InvLoad == null) return "Inventory.Load(ZPackage) unavailable";
            var package = new ZPackage((byte[])bytes.Clone());
            InvLoad.Invoke(unowned, new object[] { package });
            signature = Signature(unowned);
            return "len=" + bytes.Length + " " + signature;
        }

        /// <summary>
        /// Saves the chest's live inventory into a new package and reloads those bytes into
        /// scratch, to see whether a save and load roundtrip reproduces the contents.
        /// </summary>
        private static string AttemptMemoryRoundtrip(Container chest, out string signature)
        {
            signature = "unavailable";
            if (InvSave == null || GetPackageArray == null) return "Inventory.Save/GetArray unavailable";
            var package = new ZPackage();
            InvSave.Invoke(chest.GetInventory(), new object[] { package });
            return AttemptLoad(chest, GetPackageArray.Invoke(package, null) as byte[], out signature);
        }

        /// <summary>
        /// Preconditions: the container belongs to a pot, its inventory exists and is empty,
        /// Inventory.Load was found, and the payload is longer than six bytes.
        /// </summary>
        internal static void TryRecoverEmptyNativeLoad(Container chest, byte[] preLoadBytes)
        {
            if (recoveryInProgress || chest == null || chest.GetComponentInParent<BotanyPotProduction>() == null) return;
            var destination = chest.GetInventory();
            if (destination == null || destination.GetAllItems().Count != 0 || InvLoad == null) return;
            if (preLoadBytes == null || preLoadBytes.Length <= 6) return;

            try
            {
                recoveryInProgress = true;
                var disposable = NewInventory(chest) as Inventory;
                if (disposable == null) return;
                // Validation parse only. It never becomes chest.GetInventory() and
                // cannot publish state if native Valheim code throws midway.
                InvLoad.Invoke(disposable, new object[] { new ZPackage((byte[])preLoadBytes.Clone()) });
                // An empty parse result means there is nothing to restore, and the destination is
                // left untouched.
                var candidate = disposable.GetAllItems();
                if (candidate == null || candidate.Count == 0) return;
                var expected = Signature(disposable);
                // Checked again after the native parse, so items that appeared in the meantime are
                // never overwritten or duplicated.
                if (destination.GetAllItems().Count != 0) return;
                // The code writes into the list returned by GetAllItems and then reads the
                // destination back, relying on that list being the inventory's own.
                var list = destination.GetAllItems();
                // Every item is checked before any copy, so either all items are copied or none
                // are. An item needs a prefab and a grid position inside the chest's width and
                // height.
                foreach (var item in candidate)
                {
                    // Malformed byte payloads must fail parse or shape validation;
                    // do not copy partial state just to improve observability.
                    if (item == null || item.m_dropPrefab == null || item.m_gridPos.x < 0 || item.m_gridPos.x >= chest.m_width || item.m_gridPos.y < 0 || item.m_gridPos.y >= chest.m_height)
                    {
                        BotanyDeepTrace.Log("LOAD_RECOVERY_SKIPPED", "reason=invalidItem pot=" + chest.name);
                        return;
                    }
                }
                // Clones are added so the destination does not share ItemData objects with the
                // scratch inventory.
                foreach (var item in candidate) list.Add(item.Clone());
                var actual = Signature(destination);
                // If the copied contents do not match what was parsed, Clear puts the destination
                // back to the empty state it had before.
                if (expected != actual)
                {
                    list.Clear();
                    BotanyDeepTrace.Log("LOAD_RECOVERY_MISMATCH", "pot=" + chest.name + " expected=" + expected + " actual=" + actual + " rolledBack=True");
                    return;
                }
                var view = chest.GetComponent<ZNetView>();
                // Only the owner of the network view persists the result through the parameterless
                // Container.Save. Other clients only log, so their restored contents stay local.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    var containerSave = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
                    if (containerSave != null) containerSave.Invoke(chest, null);
                    else BotanyDeepTrace.Log("LOAD_RECOVERY_SAVE_MISSING", "pot=" + chest.name);
                }
                else BotanyDeepTrace.Log("LOAD_RECOVERY_NOT_OWNER", "pot=" + chest.name);

                int id = chest.GetInstanceID();
                string loggedSignature;
                // The console line is printed once per instance and signature, while the deep
                // trace logs every success.
                if (!LoggedRecoveries.TryGetValue(id, out loggedSignature) || loggedSignature != expected)
                {
                    LoggedRecoveries[id] = expected;
                    Debug.Log("[Botany Pots/Recovery] LOAD_RECOVERY_SUCCESS pot=" + chest.name + " restored=" + actual + " sourceBytes=" + preLoadBytes.Length);
                }
                BotanyDeepTrace.Log("LOAD_RECOVERY_SUCCESS", "pot=" + chest.name + " restored=" + actual + " sourceBytes=" + preLoadBytes.Length + " zdoAfter=" + BotanyZdoStorageTrace.State(chest));
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions in TargetInvocationException, so the inner exception
                // is unwrapped to report the real error. Errors are logged and never rethrown.
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Debug.LogWarning("[Botany Pots/Recovery] LOAD_RECOVERY_ERROR " + chest.name + " " + inner.GetType().Name + ": " + inner.Message);
            }
            finally { recoveryInProgress = false; }
        }

        /// <summary>
        /// Diagnostic only. It compares the live contents with both the stored payload and an
        /// in-memory roundtrip.
        /// </summary>
        internal static void Probe(Container chest, string phase)
        {
            if (!BotanyDeepTrace.Enabled || chest == null || chest.GetInventory() == null) return;
            var bytes = Blob(chest); var original = Signature(chest.GetInventory());
            // A 32-bit FNV-1a hash of the payload. Null bytes leave the hash at the offset basis.
            uint hash = 2166136261u; if (bytes != null) foreach (var b in bytes) hash = (hash ^ b) * 16777619u;
            string key = chest.GetInstanceID() + ":" + hash.ToString("X8") + ":" + original;
            // A key already seen returns early. attempted only grows for new keys, and because it
            // is read before incrementing, values 0 to 99 pass, allowing 100 probes in total.
            if (!Checked.Add(key) || attempted++ >= 100) return;
            try
            {
                // Both attempts run inside one try, so an exception in either one is logged as
                // ROUNDTRIP_ERROR.
                string storedSig; string stored = AttemptLoad(chest, bytes, out storedSig);
                string memSig; string memory = AttemptMemoryRoundtrip(chest, out memSig);
                BotanyDeepTrace.Log("ROUNDTRIP_COMPARE", "phase=" + phase + " pot=" + chest.name + " original=" + original + " stored={" + stored + "} memoryRoundtrip={" + memory + "} storedEqualsOriginal=" + (storedSig == original) + " memoryEqualsOriginal=" + (memSig == original));
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                BotanyDeepTrace.Log("ROUNDTRIP_ERROR", "phase=" + phase + " pot=" + chest.name + " error=" + inner.GetType().Name + ":" + inner.Message);
            }
        }
    }

    internal static class BotanyListAccessOriginTrace
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Inventory), "GetAllItems", Type.EmptyTypes);
        }

        /// <summary>
        /// Reports the first game-side caller of GetAllItems on a managed inventory to the
        /// production that owns it.
        /// </summary>
        static void Postfix(Inventory __instance)
        {
            if (!BotanyDeepTrace.Enabled || __instance == null || !BotanyPotProduction.ManagedOutputInventories.Contains(__instance))
                return;
            // Runs on every seventh frame to limit the cost of stack walks. For example, frame 14
            // passes and frame 15 returns.
            if (Time.frameCount % 7 != 0) return;
            // Skips one frame, this postfix, and collects no file information.
            var frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
            if (frames == null) return;
            string caller = null;
            foreach (var frame in frames)
            {
                var method = frame.GetMethod();
                if (method == null || method.DeclaringType == null) continue;
                string declaring = method.DeclaringType.FullName ?? "";
                // Frames from this mod, Harmony and System are skipped, so caller is the first
                // frame outside them.
                if (declaring.StartsWith("ValheimBotanyPots.", StringComparison.Ordinal)
                    || declaring.StartsWith("HarmonyLib.", StringComparison.Ordinal)
                    || declaring.StartsWith("System.", StringComparison.Ordinal))
                    continue;
                caller = declaring + "." + method.Name;
                break;
            }
            if (caller == null) return;
            // A linear scan of every BotanyPotProduction in the scene. Only the first one whose
            // OutputInventory matches is told.
            foreach (var production in UnityEngine.Object.FindObjectsOfType<BotanyPotProduction>())
            {
                if (production != null && production.OutputInventory == __instance)
                {
                    production.TrackInventoryAccess(caller);
                    break;
                }
            }
        }
    }

    internal static class BotanyOutputChangedOriginAudit
    {
        static MethodBase TargetMethod() { return AccessTools.Method(typeof(Inventory), "Changed", Type.EmptyTypes); }
        static void Postfix(Inventory __instance)
        {
            if (__instance == null) return;
            BotanyPotProduction owner;
            // Looks up the owner directly through OwnersByInventory instead of scanning the scene.
            // Inventories with no owner are ignored.
            if (BotanyPotProduction.OwnersByInventory.TryGetValue(__instance, out owner) && owner != null)
                owner.AuditAtInventoryChanged(__instance);
        }
    }
}
