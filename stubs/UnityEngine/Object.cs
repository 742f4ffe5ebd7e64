// Stand-in for UnityEngine's object model (Unity can't be had here): Object, GameObject, Component,
// Behaviour, MonoBehaviour and ScriptableObject, with the lifetime rules Unity applies. Engine.cs
// runs the frames that call their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects are marked destroyed, after which they compare equal to null. GameObjects own their
    /// components and child hierarchy, and activation or destruction sends the lifecycle messages
    /// through reflection. Instantiate deep-copies a hierarchy and remaps the references inside it.
    /// Deferred destroys, invokes and coroutines are handed to Engine.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        NotEditable = 8
    }

    public class Object
    {
        internal bool m_Destroyed;
        string m_Name;

        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get { return this is Component c && c.gameObject != null ? c.gameObject.name : m_Name ?? ""; }
            set
            {
                if (this is Component c && c.gameObject != null)
                    c.gameObject.name = value;
                else
                    m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// The runtime's identity hash can repeat for different live objects, unlike Unity's
        /// instance IDs, which are unique.
        /// </summary>
        public int GetInstanceID() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>A destroyed object compares equal to null and converts to false.</summary>
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object o) { return o is Object obj ? this == obj : o == null && IsNull(this); }
        public override int GetHashCode() { return GetInstanceID(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            // The delay t is ignored here, so Destroy(obj, 2f) still queues the object for this
            // frame; Unity waits t seconds.
            if (!IsNull(obj))
                Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!IsNull(obj))
                obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        /// <summary>
        /// Copies a GameObject (or a component's GameObject) with its whole hierarchy and components,
        /// placed at position and rotation; references inside the copied hierarchy point at the
        /// copies. The copy's name gets "(Clone)".
        /// </summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            // An original that is neither a GameObject nor a Component, such as a
            // ScriptableObject, throws InvalidCastException here; Unity can copy such objects too.
            var root = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = root.CloneHierarchy(null, map);
            foreach (var c in map.Values.OfType<Component>().ToList())
                RemapFields(c, map);
            copy.name = root.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeTree();
            return map[original];
        }

        internal virtual void OnCloned() { }

        internal Object ShallowCopy() { return (Object)MemberwiseClone(); }

        /// <summary>
        /// Only fields that hold an Object or an array of Objects are remapped; a List of Objects
        /// still points at the originals here, whereas Unity also remaps serialized lists.
        /// </summary>
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out var mapped))
                        f.SetValue(c, mapped);
                    else if (value is Array array && !(value is string) && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m))
                                copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        public static Object FindObjectOfType(Type type)
        {
            return Engine.ActiveComponents().FirstOrDefault(type.IsInstanceOfType);
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        public static T[] FindObjectsOfType<T>() where T : Object { return Engine.ActiveComponents().OfType<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;
        internal bool m_IsPrefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_Components.Add(transform);
            Engine.Register(this);
            foreach (var type in components)
                AddComponent(type);
        }

        GameObject(bool clone) { }

        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_IsPrefab || m_Destroyed || !m_ActiveSelf)
                    return false;
                var parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf)
                return;
            var before = Tree().Where(g => g.activeInHierarchy).ToList();
            m_ActiveSelf = value;
            if (value)
                AwakeTree();
            else
                foreach (var g in before)
                    foreach (var b in g.m_Components.OfType<MonoBehaviour>())
                        if (b.enabled) b.SendLifecycle("OnDisable");
        }

        /// <summary>Every GameObject in this hierarchy, this one first.</summary>
        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (var g in child.gameObject.Tree())
                    yield return g;
        }

        /// <summary>Wakes and enables the components that are now active in the hierarchy.</summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy)
                return;
            foreach (var b in Tree().Where(g => g.activeInHierarchy).SelectMany(g => g.m_Components.OfType<MonoBehaviour>().ToList()).ToList())
                b.Activate();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy)
                b.Activate();
            return c;
        }

        internal void RemoveComponent(Component c) { m_Components.Remove(c); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type) { return m_Components.FirstOrDefault(c => c && type.IsInstanceOfType(c)); }

        public T[] GetComponents<T>() { return m_Components.Where(c => c).OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>()
        {
            foreach (var g in Tree())
            {
                var c = g.GetComponent(typeof(T));
                if (c && (g == this || g.activeInHierarchy))
                    return (T)(object)c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        /// <summary>
        /// Walks inactive parents as well here; Unity's GetComponentInParent returns components
        /// only from active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent(typeof(T));
                if (c)
                    return (T)(object)c;
            }
            return default(T);
        }

        internal IEnumerable<Component> Components { get { return m_Components; } }

        /// <summary>Finds an active GameObject by name.</summary>
        public static GameObject Find(string name)
        {
            return Engine.Objects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        /// <summary>Calls every method of that name on this object's MonoBehaviours.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            // Each behaviour that lacks the method logs an error here, even when another component
            // on the object has it; Unity logs only when no component has it.
            foreach (var b in m_Components.OfType<MonoBehaviour>().ToList())
                b.CallMethod(methodName, value == null ? new object[0] : new[] { value });
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
                return;
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.DestroyNow();
            foreach (var c in m_Components.Where(c => !(c is Transform)).ToList())
                c.DestroyNow();
            transform.SetParent(null, false);
            transform.m_Destroyed = true;
            base.DestroyNow();
            Engine.Unregister(this);
        }

        internal GameObject CloneHierarchy(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = name, tag = tag, layer = layer, hideFlags = hideFlags, m_ActiveSelf = m_ActiveSelf };
            map[this] = copy;
            foreach (var c in m_Components)
            {
                // MemberwiseClone copies every field, including private and non-serialized ones;
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // initial values.
                var cc = (Component)c.ShallowCopy();
                cc.gameObject = copy;
                cc.OnCloned();
                copy.m_Components.Add(cc);
                map[c] = cc;
                if (c is Transform t)
                    copy.transform = (Transform)cc;
            }
            copy.transform.ResetHierarchy(parent);
            Engine.Register(copy);
            foreach (Transform child in transform.Children)
                child.gameObject.CloneHierarchy(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public void SendMessage(string methodName, object value = null) { gameObject.SendMessage(methodName, value); }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
                return;
            // Destroying a Transform destroys its GameObject here; Unity refuses and logs an error
            // instead.
            if (this is Transform)
            {
                gameObject.DestroyNow();
                return;
            }
            if (this is MonoBehaviour b && b.m_Awoken)
            {
                if (b.enabled && gameObject.activeInHierarchy)
                    b.SendLifecycle("OnDisable");
                b.SendLifecycle("OnDestroy");
            }
            base.DestroyNow();
            gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (this is MonoBehaviour b && b.m_Awoken && gameObject.activeInHierarchy)
                {
                    if (value)
                        b.Activate();
                    else
                        b.SendLifecycle("OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled { get { return m_Enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        internal override void OnCloned() { m_Awoken = m_Started = false; }

        /// <summary>Logs to the console, as Debug.Log does.</summary>
        public static void print(object message) { Debug.Log(message); }

        /// <summary>Calls the named method, private ones too, after that many seconds of scaled time.</summary>
        public void Invoke(string methodName, float time) { Engine.QueueInvoke(this, methodName, time); }


        /// <summary>Runs the routine up to its first yield now, then one step a frame as its yields ask.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }

        /// <summary>Awake once, then OnEnable while enabled; Start follows before the first Update.</summary>
        internal void Activate()
        {
            if (m_Destroyed)
                return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                SendLifecycle("Awake");
            }
            if (enabled && !m_Destroyed && gameObject.activeInHierarchy)
                SendLifecycle("OnEnable");
        }

        internal void SendLifecycle(string message) { CallMethod(message, new object[0], false); }

        internal void CallMethod(string methodName, object[] args, bool logMissing = true)
        {
            var method = FindMethod(GetType(), methodName, args.Length);
            if (method == null)
            {
                if (logMissing)
                    Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            try
            {
                method.Invoke(this, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (!s_Methods.TryGetValue(key, out var found))
            {
                for (var t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && !m.ContainsGenericParameters && m.GetParameters().Length <= argCount)
                        .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
                s_Methods[key] = found;
            }
            return found;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        /// <summary>Creates the object and runs its Awake, as Unity does.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake runs here; Unity also calls OnEnable on a newly created ScriptableObject.
            MonoBehaviour.FindMethod(type, "Awake", 0)?.Invoke(o, null);
            return o;
        }
    }
}
