// Stand-in for Unity's UnityEngine object model: Object (destroyed == null), GameObject, Component,
// Behaviour, MonoBehaviour (life-cycle messages, Invoke, coroutines), and the inspector attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int nextId = 1;
        private readonly int instanceId;
        internal bool destroyed;
        internal bool destroyPending;
        private string objectName = "";

        public Object()
        {
            instanceId = nextId++;
        }

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public override int GetHashCode() { return instanceId; }
        public override bool Equals(object other) { return other is Object ? Compare(this, (Object)other) : other == null && destroyed; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        private static bool Compare(Object a, Object b)
        {
            if (IsNull(a) && IsNull(b))
            {
                return true;
            }
            return ReferenceEquals(a, b) && !IsNull(a);
        }

        public static bool operator ==(Object a, Object b) { return Compare(a, b); }
        public static bool operator !=(Object a, Object b) { return !Compare(a, b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        internal Object CloneRaw()
        {
            Object copy = (Object)MemberwiseClone();
            copy.SetFreshId();
            return copy;
        }

        private void SetFreshId()
        {
            typeof(Object).GetField("instanceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, nextId++);
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Registry.Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Registry.Clone(original, parent); }
        /// <summary>
        /// instantiateInWorldSpace is ignored, and the clone is always parented with its local
        /// values kept. Unity keeps the world position and rotation when this argument is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object { return (T)Registry.Clone(original, parent); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Registry.Clone(original, parent, true, position, rotation);
            return copy;
        }

        public static Object Instantiate(Object original) { return Registry.Clone(original, null); }

        public static void Destroy(Object obj) { Registry.Destroy(obj, false); }

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f)
            {
                Registry.Destroy(obj, false);
                return;
            }
            float at = Time.time + t;
            PlayerLoop.AddTimer(at, () => Registry.Destroy(obj, false));
        }

        public static void DestroyImmediate(Object obj) { Registry.Destroy(obj, true); }

        public static void DontDestroyOnLoad(Object target)
        {
            // A child object moves its whole root hierarchy here. Unity only takes root objects,
            // or components on them, and warns for any other object.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadScene());
            }
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T FindAnyObjectByType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return (T)FindObjectOfType(typeof(T), includeInactive); }
        public static Object FindObjectOfType(Type type) { return FindObjectOfType(type, false); }
        public static Object FindObjectOfType(Type type, bool includeInactive) { return Registry.Find(type, includeInactive).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Registry.Find(typeof(T), false).Cast<T>().ToArray(); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return Registry.Find(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfType(Type type) { return Registry.Find(type, false).ToArray(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private Transform tr;
        internal SceneManagement.Scene sceneRef;
        internal bool isPrefabAsset; // a template held by an asset bundle: in no scene, never active in the hierarchy

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            PlayerLoop.EnsureInit();
            this.name = name;
            tag = "Untagged";
            sceneRef = SceneManagement.SceneManager.GetActiveScene();
            tr = new Transform();
            tr.go = this;
            this.components.Add(tr);
            Registry.gameObjects.Add(this);
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        // A copy used by Instantiate; components are added by the caller.
        internal GameObject(GameObject original)
        {
            name = original.name;
            tag = original.tag;
            layer = original.layer;
            active = original.active;
            sceneRef = SceneManagement.SceneManager.GetActiveScene();
            Registry.gameObjects.Add(this);
        }

        public Transform transform { get { return tr; } }
        public GameObject gameObject { get { return this; } }
        public string tag { get; set; }
        public int layer { get; set; }
        public SceneManagement.Scene scene { get { return transform.root.gameObject.sceneRef; } }
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed)
                {
                    return false;
                }
                Transform t = tr;
                for (; t.parentRaw != null; t = t.parentRaw)
                {
                    if (!t.go.active)
                    {
                        return false;
                    }
                }
                return t.go.active && !t.go.isPrefabAsset;
            }
        }

        internal void SetTransform(Transform t)
        {
            tr = t;
            t.go = this;
            components.Insert(0, t);
        }

        internal void MoveToScene(SceneManagement.Scene s)
        {
            sceneRef = s;
        }

        public bool CompareTag(string tag) { return this.tag == tag; }

        public void SetActive(bool value)
        {
            // A destroyed object is silently ignored here, unlike Unity, which throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (active == value || destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            active = value;
            bool now = activeInHierarchy;
            if (!was && now)
            {
                Life.Activate(this);
            }
            else if (was && !now)
            {
                Life.Deactivate(this);
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type.IsSubclassOf(typeof(Transform)))
            {
                if (!(tr is RectTransform) && type == typeof(RectTransform))
                {
                    RectTransform rt = new RectTransform();
                    rt.CopyFrom(tr);
                    components[components.IndexOf(tr)] = rt;
                    rt.go = this;
                    tr = rt;
                }
                return tr;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                Life.Awaken(c);
            }
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed); }
        public T[] GetComponents<T>() { return components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray(); }
        public Component[] GetComponents(Type type) { return components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return Children(includeInactive).SelectMany(g => g.GetComponents(type)).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Children(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parentRaw)
            {
                if (includeInactive || t.go.activeInHierarchy)
                {
                    T c = t.go.GetComponent<T>();
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            return default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = tr; t != null; t = t.parentRaw)
            {
                if (includeInactive || t.go.activeInHierarchy)
                {
                    found.AddRange(t.go.GetComponents<T>());
                }
            }
            return found.ToArray();
        }

        // This object and its descendants, depth first; inactive ones only when asked.
        internal IEnumerable<GameObject> Children(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in tr.children.ToArray())
            {
                foreach (GameObject g in child.go.Children(includeInactive))
                {
                    yield return g;
                }
            }
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            // Messages reach the behaviours here even when the object is inactive. Unity does not
            // send messages to inactive objects.
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour && !c.destroyed)
                {
                    received |= Life.CallWithArgument(c, methodName, value);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject g in Children(false).ToArray())
            {
                // The options argument is ignored and no error is logged when nothing receives the
                // message. In Unity, RequireReceiver logs an error when no receiver exists.
                g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            }
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                foreach (GameObject root in Registry.gameObjects.Where(g => !g.destroyed && g.activeInHierarchy && g.tr.parentRaw == null && g.name == first).ToList())
                {
                    Transform found = path.Length > first.Length ? root.tr.Find(path.Substring(first.Length + 1)) : root.tr;
                    if (found != null && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }
                return null;
            }
            return Registry.gameObjects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The mesh is a new, empty mesh that has only a name. Unity's primitives come with
            // built-in geometry and bounds.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                // A Cylinder gets a MeshCollider here, unlike Unity, which gives a cylinder
                // primitive a CapsuleCollider. Plane and Quad get a MeshCollider in both.
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enableCalled, started, inStartQueue;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go != null ? go.transform : null; } }
        public override string name { get { return go != null ? go.name : base.name; } set { if (go != null) { go.name = value; } else { base.name = value; } } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public bool CompareTag(string tag) { return go.tag == tag; }

        // Whether the component counts as enabled for OnEnable/OnDisable (a Behaviour can be switched off).
        internal virtual bool IsEnabled { get { return true; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return go.GetComponents(type); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return go.GetComponentInParent<T>(includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return go.GetComponentsInParent<T>(includeInactive); }
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { go.SendMessage(methodName, value, options); }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { go.BroadcastMessage(methodName, parameter, options); }
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;

        internal override bool IsEnabled { get { return enabledFlag; } }

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value)
                {
                    return;
                }
                enabledFlag = value;
                if (go != null && go.activeInHierarchy && !destroyed)
                {
                    if (value)
                    {
                        Life.Enable(this);
                    }
                    else
                    {
                        Life.Disable(this);
                    }
                }
            }
        }

        public bool isActiveAndEnabled { get { return enabledFlag && go != null && go.activeInHierarchy && !destroyed; } }
    }

    public class MonoBehaviour : Behaviour
    {

        public static void print(object message) { Debug.Log(message); }

        public void Invoke(string methodName, float time) { PlayerLoop.AddInvoke(this, methodName, time, -1f); }
        public void CancelInvoke() { PlayerLoop.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { PlayerLoop.CancelInvoke(this, methodName); }
        public bool IsInvoking() { return PlayerLoop.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return PlayerLoop.IsInvoking(this, methodName); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            MethodInfo m = Life.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator routine = (IEnumerator)m.Invoke(this, value == null ? null : new[] { value });
            return StartCoroutine(routine);
        }

    }

    // Registry of live objects, cloning and destruction.
    internal static class Registry
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (GameObject g in gameObjects.ToArray())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(g))
                {
                    yield return g;
                }
                foreach (Component c in g.components.ToArray())
                {
                    if (type.IsInstanceOfType(c) && !c.destroyed)
                    {
                        yield return c;
                    }
                }
            }
        }

        internal static Object Clone(Object original, Transform parent, bool place = false, Vector3 position = default(Vector3), Quaternion rotation = default(Quaternion))
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Objects other than GameObjects and components are copied field by field here, so
                // a list or array field stays shared with the original. Unity copies the
                // serialized data into the new object.
                Object copy = original.CloneRaw();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            clone.isPrefabAsset = true;
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component)
                {
                    Remap(pair.Value, map);
                }
            }
            clone.transform.SetParent(parent, false);
            if (place)
            {
                clone.transform.position = position;
                clone.transform.rotation = rotation;
            }
            clone.isPrefabAsset = false;
            if (clone.activeInHierarchy)
            {
                Life.Activate(clone);
            }
            return original is GameObject ? clone : map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source);
            map[source] = clone;
            foreach (Component c in source.components)
            {
                if (c.destroyed)
                {
                    continue;
                }
                // Components are copied field by field, so list, array and nested class fields
                // stay shared with the original component. Unity gives each copy its own
                // serialized data.
                Component copy = (Component)c.CloneRaw();
                copy.go = clone;
                copy.awoken = copy.enableCalled = copy.started = copy.inStartQueue = false;
                if (copy is Transform)
                {
                    Transform t = (Transform)copy;
                    t.children = new List<Transform>();
                    t.parentRaw = null;
                    clone.SetTransform(t);
                }
                else
                {
                    clone.components.Add(copy);
                }
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childClone = CopyTree(child.gameObject, map);
                childClone.transform.parentRaw = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            return clone;
        }

        // Points the copied fields that referred into the original hierarchy at the copies.
        private static void Remap(Object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields whose declared type is an Object are remapped, so references
                    // held in lists, arrays or nested classes still point into the original
                    // hierarchy. Unity remaps references in every serialized field.
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        Object v = f.GetValue(target) as Object;
                        Object mapped;
                        if (!ReferenceEquals(v, null) && map.TryGetValue(v, out mapped))
                        {
                            f.SetValue(target, mapped);
                        }
                    }
                }
            }
        }

        internal static void Destroy(Object obj, bool immediate)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed || (obj.destroyPending && !immediate))
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            // While PlayerLoop.IsRunning is false, Destroy takes effect at once here. Unity always
            // delays Destroy until after the current Update loop.
            if (immediate || !PlayerLoop.IsRunning)
            {
                DestroyNow(obj);
                return;
            }
            obj.destroyPending = true;
            pendingDestroy.Add(obj);
        }

        internal static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in list)
                {
                    DestroyNow(o);
                }
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject)
            {
                GameObject g = (GameObject)obj;
                if (g.activeInHierarchy)
                {
                    Life.Deactivate(g);
                }
                DestroyTree(g);
                Transform p = g.transform.parentRaw;
                if (p != null)
                {
                    p.children.RemoveAll(t => ReferenceEquals(t, g.transform));
                    g.transform.parentRaw = null;
                }
            }
            else if (obj is Component)
            {
                Component c = (Component)obj;
                if (c.enableCalled)
                {
                    Life.Disable(c);
                }
                if (c.awoken)
                {
                    Life.Call(c, "OnDestroy");
                }
                c.destroyed = true;
                c.go.components.RemoveAll(x => ReferenceEquals(x, c));
                PlayerLoop.ForgetBehaviour(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyTree(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            foreach (Component c in g.components.ToArray())
            {
                if (c.awoken && !(c is Transform))
                {
                    Life.Call(c, "OnDestroy");
                }
                c.destroyed = true;
                PlayerLoop.ForgetBehaviour(c);
            }
            g.destroyed = true;
            gameObjects.RemoveAll(x => ReferenceEquals(x, g));
        }
    }

    // Calls of the life-cycle messages, in Unity's order, through reflection (cached per type).
    internal static class Life
    {
        private static readonly Dictionary<string, MethodInfo> cache = new Dictionary<string, MethodInfo>();

        internal static int Order(Component c)
        {
            DefaultExecutionOrder a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(c.GetType(), typeof(DefaultExecutionOrder), true);
            return a != null ? a.order : 0;
        }

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            string key = type.FullName + "|" + name + "|" + argCount;
            MethodInfo found;
            if (cache.TryGetValue(key, out found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition);
                if (found != null)
                {
                    break;
                }
            }
            cache[key] = found;
            return found;
        }

        // Calls a parameterless message; a coroutine it returns is started. Exceptions are logged.
        internal static void Call(Component c, string message)
        {
            MethodInfo m = FindMethod(c.GetType(), message, 0);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(c, null);
                IEnumerator routine = result as IEnumerator;
                if (routine != null && c is MonoBehaviour)
                {
                    ((MonoBehaviour)c).StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, c);
            }
        }

        internal static bool CallWithArgument(Component c, string message, object value)
        {
            MethodInfo m = FindMethod(c.GetType(), message, 1);
            object[] args = new[] { value };
            if (m == null || (value != null && !m.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
            {
                m = FindMethod(c.GetType(), message, 0);
                args = null;
            }
            if (m == null)
            {
                return false;
            }
            try
            {
                m.Invoke(c, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, c);
            }
            return true;
        }

        internal static List<Component> Ordered(GameObject g)
        {
            return g.components.Where(c => !(c is Transform)).OrderBy(Order).ToList();
        }

        // g has just become active in the hierarchy: Awake and OnEnable for it and its active descendants.
        internal static void Activate(GameObject g)
        {
            foreach (Component c in Ordered(g))
            {
                if (!g.activeInHierarchy)
                {
                    return;
                }
                if (!c.destroyed && c.go == g)
                {
                    Awaken(c);
                }
            }
            foreach (Transform child in g.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf && g.activeInHierarchy)
                {
                    Activate(child.gameObject);
                }
            }
        }

        internal static void Awaken(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                PlayerLoop.RegisterBehaviour(c);
                Call(c, "Awake");
            }
            if (c.IsEnabled && !c.enableCalled && !c.destroyed && c.go.activeInHierarchy)
            {
                Enable(c);
            }
        }

        internal static void Enable(Component c)
        {
            if (!c.awoken)
            {
                Awaken(c);
                return;
            }
            c.enableCalled = true;
            Call(c, "OnEnable");
            if (!c.started)
            {
                PlayerLoop.QueueStart(c);
            }
        }

        internal static void Disable(Component c)
        {
            if (!c.enableCalled)
            {
                return;
            }
            c.enableCalled = false;
            Call(c, "OnDisable");
        }

        // g has just stopped being active in the hierarchy: OnDisable for it and its descendants; their coroutines stop.
        internal static void Deactivate(GameObject g)
        {
            foreach (Component c in Ordered(g))
            {
                Disable(c);
                if (c is MonoBehaviour)
                {
                    PlayerLoop.StopCoroutines((MonoBehaviour)c, r => true);
                }
            }
            // Every child: one set inactive by an OnDisable above is still enabled until it is deactivated here.
            foreach (Transform child in g.transform.children.ToArray())
            {
                Deactivate(child.gameObject);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType;
    }
}
