// Stand-in for Unity's UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject and Resources (not the real engine): a managed object model with Unity null semantics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0 }
    /// <summary>
    /// Unity's PrimitiveType also has Capsule, Plane and Quad, which this stub leaves out; the
    /// three values it has keep Unity's numbers.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Object
    {
        static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object() { m_id = --s_nextId * 2; s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;

        static bool Same(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other is null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            FrameLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed() { m_destroyed = true; s_live.Remove(this); }

        // ---- find ----
        static bool InActiveScene(Object o) => o is GameObject go ? go.activeInHierarchy : !(o is Component c) || c.gameObject.activeInHierarchy;
        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().Where(o => InActiveScene(o)).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

        // ---- instantiate ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject srcGo = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject copy = Cloner.CloneHierarchy(srcGo, map);
                copy.name = srcGo.name + "(Clone)";
                Transform t = copy.transform;
                if (pos.HasValue)
                {
                    if (parent != null) t.SetParentNoActivation(parent, false);
                    t.position = pos.Value; t.rotation = rot.Value;
                }
                else if (parent != null)
                {
                    if (worldStays)
                    {
                        Vector3 p = srcGo.transform.position; Quaternion r = srcGo.transform.rotation; Vector3 s = srcGo.transform.lossyScale;
                        t.SetParentNoActivation(parent, false);
                        t.position = p; t.rotation = r; t.SetWorldScale(s);
                    }
                    else t.SetParentNoActivation(parent, false);
                }
                else if (srcGo.transform.parent != null)
                {
                    t.localPosition = srcGo.transform.position; t.localRotation = srcGo.transform.rotation; t.localScale = srcGo.transform.lossyScale;
                }
                copy.m_building = false;
                foreach (GameObject go in map.Values.OfType<GameObject>()) go.m_building = false;
                copy.RefreshActivation();
                return map[original];
            }
            Object clone = original.CloneObject();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        internal virtual Object CloneObject()
        {
            var clone = (Object)MemberwiseClone();
            clone.m_id = --s_nextId * 2; clone.m_destroyed = false; s_live.Add(clone);
            Cloner.CopyFields(this, clone, new Dictionary<Object, Object>(), GetType().Assembly == typeof(Object).Assembly);
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
        internal override void DestroyNow() { Messages.Send(this, "OnDisable"); Messages.Send(this, "OnDestroy"); MarkDestroyed(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_building;
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here, whereas Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            AttachTransform(rect ? new RectTransform() : new Transform());
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(string name, Transform transform, bool activeSelf)
        {
            this.name = name; m_activeSelf = activeSelf; m_building = true;
            AttachTransform(transform);
        }
        void AttachTransform(Transform t) { t.m_gameObject = this; m_transform = t; m_components.Add(t); }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || m_building) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivation();
        }

        // Runs Awake/OnEnable/OnDisable for this subtree according to the current active state.
        internal void RefreshActivation()
        {
            if (m_destroyed || m_building) return;
            foreach (Component c in m_components.ToArray()) c.RefreshState();
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.RefreshActivation();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_transform;
            if (type == typeof(RectTransform))
            {
                if (m_transform is RectTransform rt) return rt;
                var r = new RectTransform();
                m_transform.ReplaceWith(r);
                return r;
            }
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("Cannot add component of type " + type);
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAttached();
            c.RefreshState();
            return c;
        }
        internal void AddClonedComponent(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Walk(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => WalkUp(includeInactive).OfType<T>().FirstOrDefault();

        IEnumerable<Component> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in m_components.ToArray()) if (!c.m_destroyed) yield return c;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (Component c in child.m_gameObject.Walk(includeInactive)) yield return c;
        }
        IEnumerable<Component> WalkUp(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray()) if (!c.m_destroyed) yield return c;
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyNow();
            for (int i = m_components.Count - 1; i >= 0; i--)
                if (!(m_components[i] is Transform)) m_components[i].DestroyNow();
            m_transform.DetachFromParent();
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

        internal virtual void OnAttached() { }

        // Awake when first active in hierarchy; Behaviours also get OnEnable/OnDisable.
        internal virtual void RefreshState()
        {
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy || m_awoken) return;
            m_awoken = true;
            if (this is MonoBehaviour) Messages.Send(this, "Awake");
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (this is Behaviour b) b.DisableForDestroy();
            if (m_awoken && this is MonoBehaviour) Messages.Send(this, "OnDestroy");
            m_gameObject?.m_components.Remove(this);
            FrameLoop.Forget(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_enableSent;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; RefreshState(); }
        }
        public bool isActiveAndEnabled => m_enabled && m_awoken && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal override void RefreshState()
        {
            base.RefreshState();
            if (m_destroyed || m_gameObject == null) return;
            bool on = m_awoken && m_enabled && m_gameObject.activeInHierarchy;
            if (on == m_enableSent) return;
            m_enableSent = on;
            Messages.Send(this, on ? "OnEnable" : "OnDisable");
        }
        internal void DisableForDestroy()
        {
            if (!m_enableSent) return;
            m_enableSent = false;
            Messages.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        public void Invoke(string methodName, float time) => FrameLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => FrameLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => FrameLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => FrameLoop.CancelInvoke(this, methodName);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_builtin.TryGetValue(typeof(T).Name + "/" + path, out Object o) && o) return (T)o;
            // Only the LegacyRuntime.ttf font can be made in this stub, and any other type or path
            // logs an error and gives null. Unity ships more builtin resources than this.
            Object made = typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf" ? new Font("LegacyRuntime") : null;
            if (made == null) { Debug.LogError("The resource " + path + " could not be loaded from the resource file!"); return null; }
            s_builtin[typeof(T).Name + "/" + path] = made;
            return (T)made;
        }
    }

    // Finds and calls Unity messages (Awake, Start, Update, ...) by name, any visibility, no parameters.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsAbstract);
            s_cache[(type, name)] = m;
            return m;
        }
        internal static void Send(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
