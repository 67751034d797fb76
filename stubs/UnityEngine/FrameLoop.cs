// Stand-in for Unity's player loop and Time (not the real engine): FrameLoop (stand-in-only) steps frames: Start, Update, LateUpdate, Invoke calls, end-of-frame destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// unscaledTime and realtimeSinceStartup only repeat time here; in Unity the first ignores
        /// Time.timeScale and the second follows the real clock.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class FrameLoop
    {
        sealed class Call { public MonoBehaviour target; public string method; public float due, repeat; }
        static readonly List<Call> s_calls = new List<Call>();
        static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in Live())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Messages.Send(b, "Start"); }
            foreach (MonoBehaviour b in Live())
                if (b.m_started && b.isActiveAndEnabled) Messages.Send(b, "Update");
            foreach (MonoBehaviour b in Live())
                if (b.m_started && b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
            RunInvokes();
            DestroyDue();
            Input.EndFrame();
        }

        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            int steps = Math.Max(1, (int)Math.Round(seconds / deltaTime));
            for (int i = 0; i < steps; i++) Step(deltaTime);
        }

        public static void Reset()
        {
            foreach (GameObject go in Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                Object.DestroyImmediate(go);
            foreach (Object o in Object.s_live.ToArray()) Object.DestroyImmediate(o);
            foreach (Object o in Object.s_live.ToArray()) o.MarkDestroyed();
            s_calls.Clear(); s_destroys.Clear();
            Time.time = 0; Time.deltaTime = 0; Time.frameCount = 0;
            Input.ResetState();
            PlayerPrefs.DeleteAll();
            UnityEngine.EventSystems.EventSystem.current = null;
        }

        static MonoBehaviour[] Live() => Object.s_live.OfType<MonoBehaviour>().ToArray();

        internal static void ScheduleDestroy(Object obj, float due)
        {
            if (!s_destroys.Any(d => ReferenceEquals(d.obj, obj))) s_destroys.Add((obj, due));
        }
        static void DestroyDue()
        {
            var due = s_destroys.Where(d => d.due <= Time.time + 1e-6f).ToList();
            s_destroys.RemoveAll(d => due.Contains(d));
            foreach (var d in due) if (d.obj) d.obj.DestroyNow();
        }

        /// <summary>
        /// A repeat of zero or less makes a one-shot call here; Unity's InvokeRepeating throws for
        /// a repeat rate that small.
        /// </summary>
        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            if (Messages.Find(target.GetType(), method) == null)
            {
                Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            s_calls.Add(new Call { target = target, method = method, due = Time.time + Math.Max(0f, time), repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_calls.RemoveAll(c => ReferenceEquals(c.target, target) && (method == null || c.method == method));
        internal static void Forget(Component c) => s_calls.RemoveAll(x => ReferenceEquals(x.target, c));

        static void RunInvokes()
        {
            foreach (Call c in s_calls.Where(c => c.due <= Time.time + 1e-6f).OrderBy(c => c.due).ToArray())
            {
                if (!s_calls.Contains(c)) continue;
                if (!c.target) { s_calls.Remove(c); continue; }
                if (!c.target.gameObject.activeInHierarchy) continue;
                if (c.repeat > 0f) c.due += c.repeat; else s_calls.Remove(c);
                Messages.Send(c.target, c.method);
            }
        }
    }

    // Deep clone for Instantiate: hierarchy, components and fields, re-pointing references inside the clone.
    internal static class Cloner
    {
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly object Skip = new object();

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject copy = Build(src, null, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform))
                    CopyFields(sc, pair.Value, map, sc.GetType().Assembly == Engine);
            return copy;
        }

        static GameObject Build(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            Transform t = src.transform is RectTransform ? new RectTransform() : new Transform();
            t.CopyFrom(src.transform);
            var go = new GameObject(src.name, t, src.activeSelf) { layer = src.layer, tag = src.tag };
            map[src] = go; map[src.transform] = t;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AddClonedComponent(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.m_children) Build(child.gameObject, t, map);
            return go;
        }

        static bool IsBookkeeping(FieldInfo f) => f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component) ||
            (f.DeclaringType == typeof(Behaviour) && f.Name == "m_enableSent") || (f.DeclaringType == typeof(MonoBehaviour) && f.Name == "m_started");

        static bool Serialized(FieldInfo f, bool fullState)
        {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly && !fullState) return false;
            if (fullState && f.DeclaringType.Assembly == Engine) return true;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool fullState)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsBookkeeping(f)) continue;
                    bool engineField = f.DeclaringType.Assembly == Engine;
                    if (!Serialized(f, fullState || engineField)) continue;
                    object v = CopyValue(f.GetValue(src), f.FieldType, map, 0, engineField);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }

        static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, bool engine)
        {
            // A null field stays null in the clone; Unity's serializer instead gives null arrays,
            // lists and fields of a [Serializable] class type an empty or default instance.
            if (v == null) return null;
            Type t = v.GetType();
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(t)) return Activator.CreateInstance(t, true);
            if (depth > 10) return Skip;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { object e = CopyValue(a.GetValue(i), t.GetElementType(), map, depth + 1, engine); copy.SetValue(e == Skip ? null : e, i); }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (System.Collections.IList)v;
                var copy = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object e in src) { object c = CopyValue(e, t.GetGenericArguments()[0], map, depth + 1, engine); copy.Add(c == Skip ? null : c); }
                return copy;
            }
            if (t.IsValueType)
            {
                if (t.Namespace == "UnityEngine") return v;
                object boxed = v;
                CopyFields(v, boxed, map, engine);
                return boxed;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object copy = Activator.CreateInstance(t, true);
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Serialized(f, engine))
                        {
                            object fv = CopyValue(f.GetValue(v), f.FieldType, map, depth + 1, engine);
                            if (fv != Skip) f.SetValue(copy, fv);
                        }
                return copy;
            }
            return engine ? v : Skip;
        }
    }
}
