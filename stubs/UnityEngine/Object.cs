// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): the lifecycle (Awake on AddComponent and Instantiate for objects in the world,
// never for bundle assets; OnDestroy; Update, LateUpdate and InvokeRepeating run by Frame.Tick),
// Instantiate copying serialized fields, and the destroyed-equals-null rule.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId = 1;
        private readonly int m_instanceId = s_nextId++;
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_instanceId;
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public override string ToString() => name;

        /// <summary>
        /// The delay t is ignored and the object is destroyed at once. Unity destroys it only after
        /// the current frame's updates, or later when t is above zero. So here the object already
        /// reads as null on the line after the call.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// This does nothing. Unity's version keeps the target alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored, so the clone is always parented keeping its local
        /// position. Unity does that only when the flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.s_world.Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().Where(c => c).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Value is Component c)
                    Serializer.CopyFields(pair.Key, c, map);
            if (parent != null) clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            clone.EnterWorld();
            return original is GameObject ? clone : (Object)map[original];
        }
    }

    /// <summary>Copies the fields Unity serializes, remapping references inside the cloned tree.</summary>
    internal static class Serializer
    {
        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        internal static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || value.GetType().IsValueType)
                return value;
            // A plain object reached twice comes back as one shared copy, so two fields that
            // shared an instance still share one clone. Unity's serializer writes such objects per
            // field, so its clone gets separate copies.
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            if (value is Object)
                return value;
            Type t = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            // A class without [Serializable], such as a Dictionary, is handed to the clone as the
            // same instance. Unity does not serialize such fields, so its clone keeps whatever its
            // own constructor set.
            if (!t.IsDefined(typeof(SerializableAttribute), false))
                return value;
            object clone = Activator.CreateInstance(t, true);
            map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls the new object's Awake and OnEnable here. This stub only runs the
        /// constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_world = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        // Objects made in the world get Awake and Update; bundle assets never do.
        internal bool m_inWorld;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool inWorld)
        {
            this.name = name;
            m_inWorld = inWorld;
            if (inWorld) s_world.Add(this);
            Attach(new Transform());
        }

        internal static GameObject CreateAsset(string name, bool rect)
        {
            var go = new GameObject(name, false);
            if (rect) go.ReplaceTransform(new RectTransform());
            return go;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = m_components[0] as Transform;
            m_components.RemoveAt(0);
            m_components.Insert(0, t);
            t.m_gameObject = this;
            if (old != null)
            {
                foreach (Transform child in old.m_children.ToList()) child.SetParent(t, false);
                if (old.m_parent != null) { int i = old.m_parent.m_children.IndexOf(old); old.m_parent.m_children[i] = t; t.m_parent = old.m_parent; }
            }
        }

        public Transform transform => m_components.Count > 0 ? (Transform)m_components[0] : null;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Only Awake, on first activation in the world, follows from this. Unity also calls
        /// OnEnable or OnDisable on the components whenever the active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (value && m_inWorld && activeInHierarchy) AwakeTree();
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t) { ReplaceTransform(t); return t; }
            Attach(c);
            if (m_inWorld && activeInHierarchy) c.CallAwake();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!m_components.Remove(c)) return;
            c.CallOnDestroy();
            c.m_destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => m_components.Where(c => c is T && c).Cast<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectInChildren(result, includeInactive, true);
            return result.ToArray();
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive, bool root)
        {
            if (!includeInactive && !(root ? activeInHierarchy || !m_inWorld && m_activeSelf : m_activeSelf)) return;
            result.AddRange(GetComponents<T>());
            foreach (Transform child in transform.m_children) child.gameObject.CollectInChildren(result, includeInactive, false);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var clone = new GameObject(name, false) { m_activeSelf = m_activeSelf, layer = layer, tag = tag };
            map[this] = clone;
            foreach (Component c in m_components)
            {
                if (c is Transform t)
                {
                    Transform ct = (Transform)Activator.CreateInstance(t.GetType(), true);
                    clone.ReplaceTransform(ct);
                    ct.localPosition = t.localPosition;
                    ct.localRotation = t.localRotation;
                    ct.localScale = t.localScale;
                    map[t] = ct;
                    continue;
                }
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.m_children)
                child.gameObject.CloneTree(map).transform.SetParent(clone.transform, false);
            return clone;
        }

        internal void EnterWorld()
        {
            foreach (GameObject g in Tree())
            {
                g.m_inWorld = true;
                if (!s_world.Contains(g)) s_world.Add(g);
            }
            if (activeInHierarchy) AwakeTree();
        }

        private void AwakeTree()
        {
            foreach (GameObject g in Tree())
            {
                if (!g.activeInHierarchy) continue;
                foreach (Component c in g.m_components.ToList()) c.CallAwake();
            }
        }

        internal void DestroyTree()
        {
            transform.SetParent(null, false);
            foreach (GameObject g in Tree().ToList())
            {
                foreach (Component c in g.m_components.ToList()) c.CallOnDestroy();
                foreach (Component c in g.m_components) c.m_destroyed = true;
                g.m_destroyed = true;
                s_world.Remove(g);
            }
        }

        public static GameObject Find(string name) => s_world.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        private bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void CallAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            Invoke(this, "Awake");
            if (this is Behaviour b) Frame.Register(b);
        }

        internal void CallOnDestroy()
        {
            if (m_awoken && !m_destroyed) Invoke(this, "OnDestroy");
        }

        internal static void Invoke(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag. Setting it calls no OnEnable or OnDisable, whereas Unity calls
        /// them when the object is active.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Frame.Schedule(this, methodName, time, repeatRate);
        public void Invoke(string methodName, float time) => Frame.Schedule(this, methodName, time, -1f);
        public void CancelInvoke() => Frame.Cancel(this, null);
        public void CancelInvoke(string methodName) => Frame.Cancel(this, methodName);
    }
}
