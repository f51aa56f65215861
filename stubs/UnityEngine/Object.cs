// Stand-in for Unity's engine core (Object, GameObject, Component, Behaviour, MonoBehaviour and the frame loop),
// not Unity itself: a plain single-threaded engine with the members NorriDor and the other stand-ins call.
// Objects live in a registry until destroyed; a destroyed object compares equal to null. The host runs frames
// through Host.Frame (Host.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal int id;
        internal bool destroyed;
        internal bool queued;
        internal bool keep;
        string objName = "";

        public Object() { Engine.Register(this); }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;

        // A destroyed object reads as null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            if (da || db) return da && db;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is null ? destroyed : other is Object o && this == o;
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Takes effect at the end of the frame (or once `t` seconds of game time have passed).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj) || obj.queued) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.queued = true;
            Engine.Doomed.Add((obj, Time.time + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Engine.Kill(obj);
        }

        // There are no scene loads here; the mark is kept only.
        public static void DontDestroyOnLoad(Object target) { if (!Dead(target)) target.keep = true; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        /// <summary>Under the parent the copy keeps the original's local placement, or with instantiateInWorldSpace its world place.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Engine.Clone(original, parent, instantiateInWorldSpace);

        /// <summary>Live objects on active GameObjects (or live GameObjects that are active); assets are not scene objects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = Engine.Alive().OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy : o is Component c && c.go != null && c.go.activeInHierarchy);
            return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.id) : found).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, where Unity's CreateInstance also sends Awake and
        /// OnEnable to the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool self = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.Attach(this, new Transform());
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => tr;
        public bool activeSelf => self;
        public bool activeInHierarchy => self && (tr.parentT == null || tr.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object ignores SetActive here, where Unity throws
            // MissingReferenceException.
            if (self == value || destroyed) return;
            Engine.ChangeActive(this, () => self = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Engine.Add(this, componentType);

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in comps) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();

        // Depth first, this object first; without includeInactive only active objects are searched.
        internal IEnumerable<Component> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in comps.ToArray()) if (!c.destroyed) yield return c;
            foreach (var ch in tr.children.ToArray())
                foreach (var c in ch.go.Below(includeInactive)) yield return c;
        }
        internal IEnumerable<Component> Above(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (var c in t.go.comps.ToArray()) if (!c.destroyed) yield return c;
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive)
            => Below(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => Below(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;

        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (!destroyed && awoken && go.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    /// <summary>The engine's bookkeeping: the object registry, messages, destroys, copies and the frame.</summary>
    internal static class Engine
    {
        static readonly Dictionary<int, Object> live = new Dictionary<int, Object>();
        static int lastId;
        /// <summary>Behaviours with Start, Update or LateUpdate, in execution order, then creation order.</summary>
        static readonly List<(int order, Behaviour b)> running = new List<(int, Behaviour)>();
        internal static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static int building;

        internal static void Register(Object o)
        {
            o.id = ++lastId;
            live[o.id] = o;
        }

        internal static IEnumerable<Object> Alive() => live.Values.Where(o => !o.destroyed).ToArray();

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            // Instance methods only, private ones included, from the type up to the engine's own classes.
            for (var t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        /// <summary>Calls a message if the component has it; an exception is logged, as Unity does, and not passed on.</summary>
        internal static void Send(Component c, string name)
        {
            var m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, c); }
            catch (Exception e) { Debug.LogException(e, c); }
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.go = go;
            if (c is Transform t)
            {
                if (go.tr != null) go.comps.Remove(go.tr);
                go.tr = t;
                go.comps.Insert(0, t);
                return;
            }
            go.comps.Add(c);
            if (c is Behaviour b && (Message(c.GetType(), "Start") != null || Message(c.GetType(), "Update") != null || Message(c.GetType(), "LateUpdate") != null))
            {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(c.GetType(), typeof(DefaultExecutionOrder));
                int order = attr?.order ?? 0;
                int at = running.Count;
                while (at > 0 && running[at - 1].order > order) at--;
                running.Insert(at, (order, b));
            }
        }

        internal static Component Add(GameObject go, Type type)
        {
            if (go.destroyed) throw new MissingReferenceException("The GameObject has been destroyed but you are still trying to access it.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: " + type + " is not a component that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.tr is RectTransform)) go.tr.Become(new RectTransform());
                return go.tr;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (go.GetComponent(rc.m_Type0) == null) Add(go, rc.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(go, c);
            if (building == 0 && go.activeInHierarchy) Wake(c);
            return c;
        }

        static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (!c.destroyed && c is Behaviour b && b.enabled && c.go.activeInHierarchy) Send(c, "OnEnable");
        }

        /// <summary>Runs a change of activity (SetActive, a new parent) and sends Awake/OnEnable/OnDisable where it flips.</summary>
        internal static void ChangeActive(GameObject g, Action change)
        {
            bool was = g.activeInHierarchy;
            change();
            if (was != g.activeInHierarchy) Flip(g, !was);
        }

        static void Flip(GameObject g, bool now)
        {
            if (g.destroyed) return;
            foreach (var c in g.comps.ToArray())
            {
                if (now) Wake(c);
                else if (c.awoken && !c.destroyed && c is Behaviour b && b.enabled) Send(c, "OnDisable");
            }
            foreach (var ch in g.tr.children.ToArray()) if (ch.go.self) Flip(ch.go, now);
        }

        internal static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                var all = new List<GameObject>();
                void Collect(GameObject x) { all.Add(x); foreach (var ch in x.tr.children) Collect(ch.go); }
                Collect(g);
                foreach (var x in all)
                    if (x.activeInHierarchy)
                        foreach (var c in x.comps.ToArray())
                            if (c.awoken && !c.destroyed && c is Behaviour b && b.enabled) Send(c, "OnDisable");
                foreach (var x in all)
                    foreach (var c in x.comps.ToArray())
                        if (c.awoken && !c.destroyed) Send(c, "OnDestroy");
                g.tr.parentT?.children.Remove(g.tr);
                foreach (var x in all)
                {
                    foreach (var c in x.comps) Gone(c);
                    Gone(x);
                }
                return;
            }
            if (o is Component comp)
            {
                if (comp.awoken && comp is Behaviour b && b.enabled && comp.go.activeInHierarchy) Send(comp, "OnDisable");
                if (comp.awoken) Send(comp, "OnDestroy");
                comp.go.comps.Remove(comp);
            }
            // Objects that are not components, ScriptableObjects among them, get no OnDisable or
            // OnDestroy here, unlike Unity.
            Gone(o);
        }

        internal static void Gone(Object o)
        {
            o.destroyed = true;
            live.Remove(o.id);
        }

        // ---- Instantiate

        internal static Object Clone(Object original, Transform parent, bool inWorldSpace)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var srcGo = original as GameObject ?? (original as Component)?.go;
            if (srcGo == null)
            {
                // An asset: a new object of the same type with its fields copied.
                var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                Register(copy);
                CopyFields(original, copy, map, typeof(Object), 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject root;
            building++;
            try
            {
                root = CopyTree(srcGo, map);
                foreach (var kv in map)
                {
                    if (kv.Key is Transform st) ((Transform)kv.Value).CopyPlacement(st);
                    else if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map, typeof(Component), 0);
                }
            }
            finally { building--; }
            root.name = srcGo.name + "(Clone)";
            if (parent != null)
            {
                root.tr.Link(parent, -1);
                // Only the world position and scale carry over here, where Unity also keeps the
                // world rotation.
                if (inWorldSpace) root.tr.Place(srcGo.tr.position, srcGo.tr.lossyScale);
            }
            if (root.activeInHierarchy) Flip(root, true);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name);
            g.self = src.self;
            if (src.tr is RectTransform) g.tr.Become(new RectTransform());
            map[src] = g;
            map[src.tr] = g.tr;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(g, n);
                map[c] = n;
            }
            foreach (var ch in src.tr.children)
            {
                var cg = CopyTree(ch.go, map);
                cg.tr.parentT = g.tr;
                g.tr.children.Add(cg.tr);
            }
            return g;
        }

        static FieldInfo[] Fields(Type t)
        {
            // Every instance field not marked [NonSerialized] is copied, including private fields
            // without [SerializeField], where Unity's Instantiate copies only serialized fields.
            if (!fields.TryGetValue(t, out var f))
                fields[t] = f = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.IsNotSerialized).ToArray();
            return f;
        }

        /// <summary>Copies every field (public and private) declared below `stop`; references into the copied tree point at the copies.</summary>
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type stop, int depth)
        {
            for (var t = from.GetType(); t != null && t != stop; t = t.BaseType)
                foreach (var f in Fields(t)) f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Delegate _: return v;
                // A copy gets the event's persistent (inspector) listeners but none added at run time, as in Unity.
                case UnityEventBase e: return e.Copy();
            }
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Array a)
            {
                if (t.GetElementType().IsValueType) return a.Clone();
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (var x in (System.Collections.IList)v) l.Add(CopyValue(x, map, depth));
                return l;
            }
            // Plain [Serializable] data classes of the game or the mods are copied; anything else is shared.
            if (depth < 8 && t.IsSerializable && t.Assembly != typeof(object).Assembly && !t.Assembly.GetName().Name.StartsWith("System"))
            {
                var n = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, n, map, typeof(object), depth + 1);
                return n;
            }
            // Dictionaries, sets and other such references end up shared between the original and
            // the copy, where Unity does not serialize them, so its copies never share them.
            return v;
        }

        // ---- the frame

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.NextFrame();
            UnityEngine.InputSystem.InputDevice.NextFrame();

            // Behaviours enter this list only if they have Start, Update or LateUpdate, so
            // FixedUpdate is never called here, unlike Unity.
            running.RemoveAll(r => r.b.destroyed);
            var now = running.Select(r => r.b).ToArray();
            foreach (var b in now)
                if (!b.started && b.awoken && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (var b in now) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in now) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");

            // Destroys queued this frame (and any their OnDestroy queues), then timed ones that are due.
            for (int guard = 0; guard < 100; guard++)
            {
                var due = Doomed.Where(d => d.at <= Time.time).ToList();
                if (due.Count == 0) break;
                Doomed.RemoveAll(d => d.at <= Time.time);
                foreach (var (obj, _) in due) if (!obj.destroyed) Kill(obj);
            }

            UnityEngine.UI.LayoutRebuilder.RunAll();
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
