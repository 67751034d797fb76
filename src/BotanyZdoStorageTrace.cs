/*
 * Builds diagnostic text about where a container's items are stored in the networked object data,
 * reaching engine internals through reflection looked up once into static fields, any of which may
 * be null. State puts the container's own network view and data object next to those of the parent
 * pot, with revision numbers and a length-plus-hash fingerprint of the stored item bytes. LogLoad
 * writes through BotanyDeepTrace only while tracing is enabled, and compares its AFTER call's
 * State against the before string it is given. PayloadDetail, PrefabDetail and RoundtripPayload
 * expose the raw bytes and the in-memory items for other checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace ValheimBotanyPots;

internal static class BotanyZdoStorageTrace
{
    /// <summary>
    /// Static and non-public members are included so private engine fields and the static key field
    /// can be found. A failed lookup leaves its field null, and every reader below checks for that
    /// instead of throwing.
    /// </summary>
    private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo ContainerViewField = typeof(Container).GetField("m_nview", Fields);
    private static readonly FieldInfo ContainerLastRevision = typeof(Container).GetField("m_lastRevision", Fields);
    /// <summary>
    /// The type is looked up by name, so a missing ZDOVars only leaves ItemsKeyField null and
    /// forces the string-key fallback.
    /// </summary>
    private static readonly Type ZdoVarsType = typeof(ZDO).Assembly.GetType("ZDOVars");
    private static readonly FieldInfo ItemsKeyField = ZdoVarsType != null ? ZdoVarsType.GetField("s_items", Fields) : null;
    /// <summary>
    /// Revision prefers this property and falls back to the field; "?" is shown when neither
    /// exists.
    /// </summary>
    private static readonly PropertyInfo RevisionProperty = typeof(ZDO).GetProperty("DataRevision", Fields);
    private static readonly FieldInfo RevisionField = typeof(ZDO).GetField("m_dataRevision", Fields);
    private static readonly MethodInfo ByteGetterInt = FindByteGetter(typeof(int));
    private static readonly MethodInfo ByteGetterString = FindByteGetter(typeof(string));
    /// <summary>
    /// Both maps are keyed by Unity instance ID, and this class never removes entries from them.
    /// </summary>
    private static readonly Dictionary<int, string> LastLoadStates = new Dictionary<int, string>();
    private static readonly Dictionary<int, float> LastUnchangedLoadLog = new Dictionary<int, float>();
    private static bool didLogReflection;

    /// <summary>
    /// Returns the first GetByteArray overload whose key parameter matches keyType and that takes
    /// at most one extra byte[] default argument, or null if none matches.
    /// </summary>
    private static MethodInfo FindByteGetter(Type keyType)
    {
        return typeof(ZDO).GetMethods(Fields).FirstOrDefault(m =>
            m.Name == "GetByteArray" &&
            m.ReturnType == typeof(byte[]) &&
            m.GetParameters() is ParameterInfo[] p &&
            p.Length >= 1 && p.Length <= 2 &&
            p[0].ParameterType == keyType &&
            (p.Length == 1 || p[1].ParameterType == typeof(byte[])));
    }

    private static byte[] ReadItemBytes(ZDO zdo, MethodInfo getter, object key)
    {
        if (getter == null) return null;
        // The two-parameter overload receives null as its default value.
        var args = getter.GetParameters().Length == 1 ? new[] { key } : new[] { key, null };
        return getter.Invoke(zdo, args) as byte[];
    }

    private static string Id(UnityEngine.Object obj) => obj != null ? obj.GetInstanceID().ToString() : "null";
    private static string Revision(ZDO zdo)
    {
        if (zdo == null) return "null";
        try { object value = RevisionProperty != null ? RevisionProperty.GetValue(zdo, null) : RevisionField != null ? RevisionField.GetValue(zdo) : null; return value != null ? value.ToString() : "?"; }
        catch (Exception ex) { return "ERR:" + ex.GetType().Name; }
    }

    /// <summary>
    /// The key is tried in order: int key, string key, then the literal "items" with the string
    /// getter.
    /// </summary>
    private static string Bytes(ZDO zdo)
    {
        if (zdo == null) return "noZDO";
        try
        {
            byte[] bytes = null;
            object key = ItemsKeyField != null ? ItemsKeyField.GetValue(null) : null;
            if (key is int && ByteGetterInt != null) bytes = ReadItemBytes(zdo, ByteGetterInt, key);
            else if (key is string && ByteGetterString != null) bytes = ReadItemBytes(zdo, ByteGetterString, key);
            else if (ByteGetterString != null) bytes = ReadItemBytes(zdo, ByteGetterString, "items");
            else return "unavailable(key=" + (key == null ? "?" : key.ToString()) + ")";
            // "NULL" keeps absent data apart from a zero-length array.
            if (bytes == null) return "NULL";
            // A 32-bit FNV-1a hash lets two payloads be compared in the logs without printing
            // them; uint multiplication wraps instead of overflowing. An empty array gives len=0
            // and the starting value unchanged.
            uint hash = 2166136261u;
            foreach (byte b in bytes) hash = (hash ^ b) * 16777619u;
            return "len=" + bytes.Length + " fnv=" + hash.ToString("X8");
        }
        catch (Exception ex) { return "ERR:" + ex.GetType().Name + ":" + ex.Message; }
    }

    /// <summary>
    /// Uses the same key order as Bytes but returns the array itself and lets exceptions reach the
    /// caller.
    /// </summary>
    private static byte[] ItemPayload(ZDO zdo)
    {
        if (zdo == null) return null;
        object key = ItemsKeyField != null ? ItemsKeyField.GetValue(null) : null;
        if (key is int && ByteGetterInt != null) return ReadItemBytes(zdo, ByteGetterInt, key);
        if (key is string && ByteGetterString != null) return ReadItemBytes(zdo, ByteGetterString, key);
        return ByteGetterString != null ? ReadItemBytes(zdo, ByteGetterString, "items") : null;
    }

    internal static byte[] RoundtripPayload(Container chest)
    {
        if (chest == null) return null;
        ZNetView view = ContainerViewField != null ? ContainerViewField.GetValue(chest) as ZNetView : null;
        byte[] payload = ItemPayload(view != null && view.IsValid() ? view.GetZDO() : null);
        // Returns a separate copy, so callers can keep or change it without sharing the array the
        // getter returned.
        return payload == null ? null : (byte[])payload.Clone();
    }

    internal static string PayloadDetail(Container chest)
    {
        if (chest == null) return "container=NULL";
        try
        {
            ZNetView view = ContainerViewField != null ? ContainerViewField.GetValue(chest) as ZNetView : null;
            byte[] payload = ItemPayload(view != null && view.IsValid() ? view.GetZDO() : null);
            if (payload == null) return "items=NULL";
            var sb = new StringBuilder(Math.Min(payload.Length, 96) * 3);
            // At most 96 bytes are dumped as two hex digits each; a 200-byte payload gives
            // storedLen=200, 192 hex characters and "[truncated]".
            int count = Math.Min(payload.Length, 96);
            for (int i = 0; i < count; i++) sb.Append(payload[i].ToString("X2"));
            return "storedLen=" + payload.Length + " firstBytes=" + sb + (payload.Length > count ? "[truncated]" : "");
        }
        catch (Exception ex) { return "payloadError=" + ex.GetType().Name + ":" + ex.Message; }
    }

    internal static string PrefabDetail(Container chest)
    {
        if (chest == null) return "container=NULL";
        try
        {
            Inventory inventory = chest.GetInventory();
            if (inventory == null) return "inventory=NULL";
            var sb = new StringBuilder(180);
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null) continue;
                // Null items are skipped and not counted. The 13th non-null item appends " ..."
                // and stops, so at most 12 are described, and an inventory holding only nulls
                // reports EMPTY.
                if (count++ >= 12) { sb.Append(" ..."); break; }
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "NULL";
                // db and scene show whether the drop prefab's name resolves in ObjectDB and
                // ZNetScene.
                UnityEngine.GameObject objectDb = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                UnityEngine.GameObject scene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                sb.Append(" [" + prefab + " stack=" + item.m_stack + " pos=" + item.m_gridPos.x + ":" + item.m_gridPos.y + " db=" + (objectDb != null) + " scene=" + (scene != null) + "]");
            }
            return count == 0 ? "memoryItems=EMPTY" : "memoryItems=" + sb;
        }
        catch (Exception ex) { return "prefabError=" + ex.GetType().Name + ":" + ex.Message; }
    }

    /// <summary>
    /// "root" is the pot's view and "native" is the container's m_nview; sameView and sameZdo show
    /// whether both refer to the same objects. RuntimeHelpers.GetHashCode gives an identity hash,
    /// with 0 when the object is missing.
    /// </summary>
    internal static string State(Container chest)
    {
        if (chest == null) return "container=NULL";
        try
        {
            BotanyPotProduction pot = chest.GetComponentInParent<BotanyPotProduction>();
            ZNetView root = pot != null ? pot.GetComponent<ZNetView>() : null;
            ZNetView local = chest.GetComponent<ZNetView>();
            ZNetView view = ContainerViewField != null ? ContainerViewField.GetValue(chest) as ZNetView : null;
            ZDO rootZdo = root != null && root.IsValid() ? root.GetZDO() : null;
            ZDO nativeZdo = view != null && view.IsValid() ? view.GetZDO() : null;
            object lastRevision = ContainerLastRevision != null ? ContainerLastRevision.GetValue(chest) : null;
            return "container=" + Id(chest) + " pot=" + Id(pot) + " rootView=" + Id(root) + " localView=" + Id(local) + " nativeView=" + Id(view) +
                " sameView=" + (root != null && root == view) + " rootValid=" + (root != null && root.IsValid()) + " nativeValid=" + (view != null && view.IsValid()) +
                " sameZdo=" + (rootZdo != null && rootZdo == nativeZdo) + " rootZdoHash=" + (rootZdo != null ? RuntimeHelpers.GetHashCode(rootZdo) : 0) +
                " nativeZdoHash=" + (nativeZdo != null ? RuntimeHelpers.GetHashCode(nativeZdo) : 0) + " rootRev=" + Revision(rootZdo) + " nativeRev=" + Revision(nativeZdo) +
                " containerLastRev=" + (lastRevision != null ? lastRevision.ToString() : "?") + " rootItems={" + Bytes(rootZdo) + "} nativeItems={" + Bytes(nativeZdo) + "} memory={" + BotanyDeepTrace.Snapshot(chest.GetInventory()) + "}";
        }
        catch (Exception ex) { return "STORAGE_TRACE_FAILED " + ex.GetType().Name + ":" + ex.Message; }
    }

    internal static void DescribeReflectionOnce()
    {
        // The flag is set only after the enabled check, so the capability line appears the first
        // time this runs with tracing on.
        if (!BotanyDeepTrace.Enabled || didLogReflection) return;
        didLogReflection = true;
        BotanyDeepTrace.Log("ZDO_TRACE_CAPABILITY", "containerView=" + (ContainerViewField != null) + " lastRevision=" + (ContainerLastRevision != null) +
            " ZDOVars=" + (ZdoVarsType != null) + " itemsKey=" + (ItemsKeyField != null ? ItemsKeyField.FieldType.Name : "unavailable") +
            " getBytesInt=" + (ByteGetterInt != null) + " getBytesString=" + (ByteGetterString != null) + " dataRevProp=" + (RevisionProperty != null) + " dataRevField=" + (RevisionField != null));
    }

    internal static void LogLoad(Container chest, string phase, string before = null)
    {
        if (!BotanyDeepTrace.Enabled || chest == null) return;
        DescribeReflectionOnce();
        string state = State(chest);
        int id = chest.GetInstanceID();
        // AFTER logs the full before and after states when they differ. When they match, it logs
        // at most once every 15 seconds per container: identical loads at 10s, 20s and 26s log at
        // 10s and 26s. The first unchanged load for an ID always logs. A phase other than BEFORE
        // or AFTER only computes the state.
        if (phase == "AFTER")
        {
            if (before != state) BotanyDeepTrace.Log("ZDO_LOAD_CHANGE", "before=" + before + " after=" + state);
            else
            {
                float last;
                if (!LastUnchangedLoadLog.TryGetValue(id, out last) || UnityEngine.Time.realtimeSinceStartup - last > 15f)
                {
                    LastUnchangedLoadLog[id] = UnityEngine.Time.realtimeSinceStartup;
                    BotanyDeepTrace.Log("ZDO_LOAD_UNCHANGED", state);
                }
            }
            LastLoadStates[id] = state;
        }
        else if (phase == "BEFORE") LastLoadStates[id] = state;
    }
}
