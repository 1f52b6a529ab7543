// Stand-in for UnityEngine (core): objects, game objects, components, transforms, the MonoBehaviour
// lifecycle and coroutines, run by the frame loop in Bootstrap/Frames.cs. No renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string _name = "";
        /// <summary>A component's name is its game object's, as in Unity.</summary>
        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : _name;
            set { if (this is Component c && c.go != null) c.go.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }

        public Object() { lock (Live) Live.Add(this); }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destroy takes effect at once here, with OnDisable and OnDestroy run inside the call,
        /// unlike Unity, which waits until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            else obj.MarkDestroyed();
        }
        /// <summary>
        /// DestroyImmediate is the same as Destroy in this stub; in Unity only this variant
        /// destroys at once.
        /// </summary>
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object to a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal void MarkDestroyed() { destroyed = true; lock (Live) Live.Remove(this); }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// worldPositionStays is ignored here: the clone is always parented as if it were false,
        /// unlike Unity. Objects that are neither game objects nor components are copied field by
        /// field with MemberwiseClone.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject g) return (T)(Object)Cloner.CloneTree(g, parent);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                Cloner.CloneTree(c.gameObject, parent, map);
                return (T)map[c];
            }
            var copy = (Object)Cloner.Shallow(original);
            lock (Live) Live.Add(copy);
            return (T)copy;
        }
    }

    /// <summary>Copies a game object tree and its components, pointing references inside the tree at the copies.</summary>
    internal static class Cloner
    {
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object Shallow(object o) => Memberwise.Invoke(o, null);

        internal static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map = null)
        {
            map ??= new Dictionary<Object, Object>();
            var root = CopyObjects(original, map);
            root.name = original.name + "(Clone)";
            foreach (var copy in map.Values.ToList()) Remap(copy, map);
            root.transform.SetParent(parent, false);
            foreach (var go in map.Values.OfType<GameObject>().ToList()) go.Awaken();
            return root;
        }

        private static GameObject CopyObjects(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { activeSelf = src.activeSelf };
            map[src] = go;
            foreach (var comp in src.components)
            {
                Component copy;
                if (comp is Transform t)
                {
                    copy = go.transform;
                    ((Transform)copy).CopyFrom(t);
                }
                else
                {
                    copy = (Component)Shallow(comp);
                    copy.awoken = false; copy.started = false;
                    copy.coroutines = new List<Coroutine>();
                    lock (Object.Live) Object.Live.Add(copy);
                    go.components.Add(copy);
                }
                copy.go = go;
                map[comp] = copy;
            }
            foreach (var child in src.transform.children.ToList())
            {
                var cgo = CopyObjects(child.gameObject, map);
                cgo.transform.parentT = go.transform;
                go.transform.children.Add(cgo.transform);
            }
            return go;
        }

        private static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            if (copy is Transform || copy is GameObject) return;
            for (var t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "go") continue;
                    var v = f.GetValue(copy);
                    if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(copy, m);
                    else if (v is Array a && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out var me)) na.SetValue(me, i);
                        f.SetValue(copy, na);
                    }
                    else if (v is Delegate || v is IList && !(v is Array))
                    {
                        // events and lists are not shared between an original and its copy
                        if (v is IList l && f.FieldType.IsGenericType && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                        {
                            var nl = (IList)Activator.CreateInstance(f.FieldType);
                            foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                            f.SetValue(copy, nl);
                        }
                        else if (v is Delegate) f.SetValue(copy, null);
                    }
                    else if (v != null && !f.FieldType.IsValueType && f.FieldType != typeof(string) && f.FieldType.Namespace != null
                             && (f.FieldType.Namespace.StartsWith("UnityEngine") || f.FieldType.Namespace.StartsWith("HMUI"))
                             && !(v is Object) && v.GetType().GetConstructor(Type.EmptyTypes) != null)
                    {
                        f.SetValue(copy, Activator.CreateInstance(v.GetType()));
                    }
                }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        private RectTransform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool awaken)
        {
            this.name = name;
            // Every game object gets a RectTransform in this stub, unlike Unity, which gives a
            // plain Transform to objects that are not UI.
            _transform = new RectTransform();
            _transform.go = this;
            components.Add(_transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf { get => activeSelf_; set => activeSelf_ = value; }
        public bool activeInHierarchy => !destroyed && activeSelf_ && (_transform.parentT == null || _transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            bool now = activeInHierarchy;
            if (was != now) ActivationChanged(now);
        }

        internal void ActivationChanged(bool now)
        {
            if (now) Awaken();
            foreach (var c in components.OfType<Behaviour>().ToList())
                if (c.enabled) { if (now) Lifecycle.Call(c, "OnEnable"); else Lifecycle.Call(c, "OnDisable"); }
            foreach (var ch in _transform.children.ToList())
                if (ch.gameObject.activeSelf_) ch.gameObject.ActivationChanged(now);
        }

        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToList())
                if (!c.awoken && !c.destroyed)
                {
                    c.awoken = true;
                    Lifecycle.Call(c, "Awake");
                    if (c is Behaviour b && b.enabled && activeInHierarchy) Lifecycle.Call(c, "OnEnable");
                }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return _transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.awoken = true;
                Lifecycle.Call(c, "Awake");
                if (c is Behaviour b && b.enabled && !c.destroyed) Lifecycle.Call(c, "OnEnable");
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c.awoken) { if (c is Behaviour b && b.enabled && activeInHierarchy) Lifecycle.Call(c, "OnDisable"); Lifecycle.Call(c, "OnDestroy"); }
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var ch in _transform.children.ToList()) ch.gameObject.DestroyTree();
            foreach (var c in components.Where(x => !(x is Transform)).ToList()) RemoveComponent(c);
            _transform.parentT?.children.Remove(_transform);
            _transform.MarkDestroyed();
            MarkDestroyed();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>The object and its descendants; without includeInactive, children switched off themselves are skipped.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            yield return this;
            foreach (var ch in _transform.children.ToList())
                if (includeInactive || ch.gameObject.activeSelf_)
                    foreach (var g in ch.gameObject.Walk(includeInactive)) yield return g;
        }

    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponents<T>() => go.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && go != null && go.activeInHierarchy) Lifecycle.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Lifecycle.RequireMainThread(nameof(StartCoroutine));
            var c = new Coroutine(this, routine);
            lock (Lifecycle.Coroutines) { coroutines.Add(c); Lifecycle.Coroutines.Add(c); }
            c.Step();
            return c;
        }
        public void StopCoroutine(IEnumerator routine)
        {
            Lifecycle.RequireMainThread(nameof(StopCoroutine));
            lock (Lifecycle.Coroutines) foreach (var c in coroutines.Where(c => c.root == routine).ToList()) c.Stop();
        }
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private double _wakeAt;
        private Coroutine _waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; _stack.Push(routine); }

        internal void Stop() { done = true; lock (Lifecycle.Coroutines) owner.coroutines.Remove(this); }

        internal void Step()
        {
            if (done) return;
            // A coroutine stops here only when its owner or game object is destroyed. Unity also
            // stops all of an object's coroutines when the game object is deactivated, and this
            // stub does not.
            if (!owner || !owner.gameObject) { Stop(); return; }
            if (Time.realtimeSinceStartup < _wakeAt) return;
            if (_waitFor != null && !_waitFor.done) return;
            _waitFor = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Stop(); Debug.LogException(e); return; }
                if (done) return;
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    // The wait uses real time from Time.realtimeSinceStartup, unlike Unity's
                    // WaitForSeconds, which uses scaled game time.
                    case WaitForSeconds w: _wakeAt = Time.realtimeSinceStartup + w.seconds; return;
                    case Coroutine c: _waitFor = c; return;
                    case IEnumerator e: _stack.Push(e); continue;
                    // Any other yielded value, including WaitForFixedUpdate, just waits for the
                    // next Frame call; there is no fixed-step loop in this stub.
                    default: return;
                }
            }
            Stop();
        }
    }

    /// <summary>Calls Unity's message methods (Awake, Start, Update, ...) by name, as the engine does.</summary>
    public static class Lifecycle
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        /// <summary>The thread the frames run on; 0 before a game starts.</summary>
        public static int MainThreadId;
        /// <summary>Unity refuses these calls from any other thread than the main one.</summary>
        internal static void RequireMainThread(string call)
        {
            if (MainThreadId != 0 && System.Threading.Thread.CurrentThread.ManagedThreadId != MainThreadId)
                throw new InvalidOperationException(call + " can only be called from the main thread.");
        }
        public static void Reset() { lock (Coroutines) Coroutines.Clear(); }
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        public static void Call(Component c, string message)
        {
            MethodInfo m;
            lock (Cache)
            {
                var key = (c.GetType(), message);
                if (!Cache.TryGetValue(key, out m))
                {
                    for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Cache[key] = m;
                }
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>One frame: Start for new behaviours, Update, then the coroutines.</summary>
        public static void Frame()
        {
            Behaviour[] live;
            lock (Object.Live) live = Object.Live.OfType<Behaviour>().ToArray();
            foreach (var b in live)
            {
                if (b.destroyed || !b.awoken || !b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; Call(b, "Start"); }
            }
            foreach (var b in live)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Call(b, "Update");
            List<Coroutine> running;
            lock (Coroutines) { Coroutines.RemoveAll(c => c.done); running = Coroutines.ToList(); }
            foreach (var c in running) c.Step();
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) return Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine("[error] " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("[exception] " + e);
    }

    public class Logger { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// position and localPosition are independent stored values here. Setting one never updates
        /// the other, and neither depends on the parent, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public Quaternion rotation { get; set; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored: no local value is adjusted when the parent changes,
        /// unlike Unity, which recomputes local values to keep the world pose when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            bool was = go != null && go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            bool now = go != null && go.activeInHierarchy;
            if (was != now) go.ActivationChanged(now);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal virtual void CopyFrom(Transform t)
        {
            position = t.position; localPosition = t.localPosition; eulerAngles = t.eulerAngles; localScale = t.localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition;
                sizeDelta = r.sizeDelta; pivot = r.pivot; offsetMin = r.offsetMin; offsetMax = r.offsetMax;
            }
        }
    }
}
