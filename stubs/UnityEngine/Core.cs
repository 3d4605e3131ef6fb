// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour, ScriptableObject) and for the engine's own part, Engine: the frame loop that the
// host program drives, Awake/Start/Update/LateUpdate/OnDestroy called by name, Instantiate and
// Destroy. Not the engine: no scenes, physics or rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in the engine.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object b ? this == b : Dead(this) && o == null;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// This destroys at once, calling OnDestroy and removing components before it returns.
        /// Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) Engine.Destroy(o); }
        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;   // a prefab tree is not live in the world
        bool _active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool live => activeInHierarchy && !transform.root.gameObject.isPrefab && !destroyed;
        /// <summary>
        /// This only sets the flag, with no OnEnable or OnDisable. A MonoBehaviour added while its
        /// object was inactive never gets Awake when the object is activated, unlike in Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (live) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.components.OfType<T>());
            foreach (Transform c in g.transform) Collect(c.gameObject, includeInactive, list);
        }

        /// <summary>
        /// No collider is added here, whereas Unity's primitives come with a matching one, such as
        /// a BoxCollider on a Cube.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake is never called on the new instance in this stub, whereas Unity calls it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public sealed class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform root => parent == null ? this : parent.root;
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        /// <summary>
        /// This matches direct children by exact name only. Unity's Find also accepts a path such
        /// as "a/b".
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? v : parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent != null) p = parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
    }

    // The engine's part: the host program calls Frame once a frame.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();

        // Advances Time, then runs Start once before the first Update, Update and LateUpdate of every
        // enabled MonoBehaviour on a live object, in DefaultExecutionOrder.
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Objects.RemoveAll(o => o.destroyed);
            var all = Objects.Where(o => o.live).SelectMany(o => o.components.OfType<MonoBehaviour>())
                .OrderBy(b => Order(b.GetType())).ToList();
            foreach (var b in all.Where(b => !b.started)) if (Runs(b)) { b.started = true; Call(b, "Start"); }
            foreach (var b in all) if (Runs(b) && b.started) Call(b, "Update");
            foreach (var b in all) if (Runs(b) && b.started) Call(b, "LateUpdate");
        }

        static int Order(Type t)
        {
            if (!Orders.TryGetValue(t, out int order)) Orders[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        static bool Runs(MonoBehaviour b) => b.enabled && !b.destroyed && b.gameObject.live;

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.awoken) { b.awoken = true; Call(b, "Awake"); }
        }

        // Calls a message method by name, private or public, as the engine does.
        static void Call(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            // A Start declared to return IEnumerator never runs its body here, because the
            // returned iterator is dropped. Unity runs such a Start as a coroutine.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }

        internal static void Destroy(Object o)
        {
            // Destroying a Transform does nothing and logs nothing in this stub, whereas Unity
            // logs an error.
            if (o is GameObject g)
            {
                foreach (Transform c in g.transform) Destroy(c.gameObject);
                foreach (var c in g.components.ToList()) Destroy(c);
                g.transform.SetParent(null, false);
                g.destroyed = g.transform.destroyed = true;
            }
            else if (o is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else if (!(o is Component)) o.destroyed = true;
        }

        // Clones a GameObject tree with its components. A field that points inside the source tree
        // points to the same place in the clone; other references are shared. Fields of the game's
        // and engine's types are all copied, a plug-in's public fields only, none marked NonSerialized.
        internal static T Clone<T>(T original) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // ScriptableObjects and other plain Objects throw here, whereas Unity's Instantiate
            // copies them.
            if (src == null) throw new ArgumentException("only GameObjects and Components can be cloned");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(src, null, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            if (copy.live)
                foreach (var c in copy.GetComponentsInChildren<Component>()) Awake(c);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            g.SetActive(src.activeSelf);
            map[src] = g;
            map[src.transform] = g.transform;
            // The root copies the source's local values and has no parent. A source that sits
            // under a parent therefore lands at a different world position, whereas Unity's clone
            // keeps the source's world position.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.components.Where(c => !(c is Transform)))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = g;
                g.components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform) CloneTree(child.gameObject, g.transform, map);
            return g;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Engine).Assembly;
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Private fields of a plug-in's types are skipped even when marked
                    // SerializeField, which Unity copies. Public fields that Unity does not
                    // serialize, such as a Dictionary, are copied here as shared references.
                    if (f.IsNotSerialized || f.IsInitOnly || !f.IsPublic && t.Assembly != engine) continue;
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }
}
