// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, MonoBehaviour
// ticking and coroutines, plain maths types. Only what src/ calls; no rendering or physics engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_ids;
        internal bool m_destroyed;
        readonly int m_id = ++s_ids;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => m_id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed, bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        /// <summary>
        /// Destroy takes effect at once in this stub, whereas Unity delays the actual destruction
        /// until the end of the current frame. Destroying a single MonoBehaviour here also skips
        /// its OnDestroy, which Unity would call.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) { go.DestroyTree(); return; }
            if (o is Component c) { c.m_destroyed = true; c.gameObject?.m_components.Remove(c); if (c is MonoBehaviour mb) UnityHost.Remove(mb); return; }
            o.m_destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            return (T)Clone(original, null, t => { t.position = pos; t.rotation = rot; });
        }
        // The clone is placed before its Awake runs, as the engine does.
        static Object Clone(Object original, Transform parent, Action<Transform> place = null)
        {
            if (original is GameObject go) { var c = go.CloneTree(parent); place?.Invoke(c.transform); c.WakeTree(); return c; }
            if (original is Component comp) { var c = comp.gameObject.CloneTree(parent); place?.Invoke(c.transform); c.WakeTree(); return c.m_components[comp.gameObject.m_components.IndexOf(comp)]; }
            if (original is Material m) return new Material(m);
            // Any other kind of object is returned as itself, not copied, unlike Unity, which
            // clones any Object passed to Instantiate.
            return original;
        }
        /// <summary>
        /// The sort mode is ignored in this stub; Unity sorts by instance ID when InstanceID is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.s_all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_active = true;
        public int layer;
        public string tag = "";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(t);
            foreach (var c in components) if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }
        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on)
        {
            bool was = activeInHierarchy; m_active = on;
            if (!was && activeInHierarchy) WakeTree();
        }

        internal void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => m_components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool inactive = false) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool inactive = false) => Tree().Where(g => inactive || g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool inactive = false)
        {
            for (var t = transform; t != null; t = t.parent) { var c = inactive || t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default; if (c != null) return c; }
            return default;
        }
        internal IEnumerable<GameObject> Tree() { yield return this; foreach (var c in transform.m_children.ToList()) foreach (var g in c.gameObject.Tree()) yield return g; }

        internal GameObject CloneTree(Transform parent)
        {
            // Unity appends "(Clone)" to the root of every instantiated object, even when a parent
            // is given; this stub keeps the plain name in that case.
            var go = new GameObject(parent == null ? name + "(Clone)" : name);
            go.m_components.Clear();
            go.m_active = m_active; go.layer = layer; go.tag = tag;
            foreach (var c in m_components)
            {
                var k = c.CloneShallow();
                if (k is Transform kt) { kt.m_children = new List<Transform>(); kt.m_parent = null; }
                go.Attach(k);
            }
            go.transform.SetParent(parent, false);
            foreach (var ch in transform.m_children.ToList()) ch.gameObject.CloneTree(go.transform);
            return go;
        }
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var g in Tree().ToList()) if (g.activeInHierarchy) foreach (var mb in g.m_components.OfType<MonoBehaviour>().ToList()) mb.Wake();
        }
        internal void DestroyTree()
        {
            foreach (var g in Tree().ToList())
            {
                foreach (var c in g.m_components.ToList()) { if (c is MonoBehaviour mb) { mb.CallHook("OnDestroy"); UnityHost.Remove(mb); } c.m_destroyed = true; }
                g.m_destroyed = true; s_all.Remove(g);
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag => m_gameObject?.tag;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => m_gameObject.GetComponent(t);
        public T GetComponentInParent<T>(bool inactive = false) => m_gameObject.GetComponentInParent<T>(inactive);
        public T GetComponentInChildren<T>(bool inactive = false) => m_gameObject.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) => m_gameObject.GetComponentsInChildren<T>(inactive);
        internal Component CloneShallow() { var c = (Component)MemberwiseClone(); c.m_destroyed = false; c.Rebind(); return c; }
        internal virtual void Rebind() { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;
        internal readonly List<IEnumerator> m_routines = new List<IEnumerator>();
        internal override void Rebind() { m_awake = m_started = false; }
        /// <summary>
        /// Only Awake runs here: OnEnable and OnDisable are never called by this stub, unlike
        /// Unity.
        /// </summary>
        internal void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            UnityHost.Add(this);
            CallHook("Awake");
        }
        internal void CallHook(string hook)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            UnityHost.Start(this, c);
            return c;
        }
        public void StopAllCoroutines() => UnityHost.StopAll(this);
        /// <summary>
        /// Because the delay runs as a coroutine here, StopAllCoroutines also cancels it; in Unity,
        /// Invoke is separate from coroutines and only CancelInvoke stops it.
        /// </summary>
        public void Invoke(string method, float delay) => StartCoroutine(Delayed(method, delay));
        IEnumerator Delayed(string method, float delay) { yield return new WaitForSeconds(delay); CallHook(method); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntil; internal bool Done;
        internal Coroutine(IEnumerator e) { Stack.Push(e); }
    }

    /// <summary>The host's frame loop: what the engine's player loop does, reduced to Update and coroutines.</summary>
    public static class UnityHost
    {
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static readonly List<(MonoBehaviour owner, Coroutine c)> s_co = new List<(MonoBehaviour, Coroutine)>();
        internal static void Add(MonoBehaviour m) { if (!s_live.Contains(m)) s_live.Add(m); }
        internal static void Remove(MonoBehaviour m) { s_live.Remove(m); s_co.RemoveAll(x => x.owner == (object)m); }
        public static int RunningCoroutines => s_co.Count;
        internal static void StopAll(MonoBehaviour m) => s_co.RemoveAll(x => ReferenceEquals(x.owner, m));
        internal static void Start(MonoBehaviour owner, Coroutine c) { s_co.Add((owner, c)); Step(c); }

        /// <summary>One frame: Start, Update and LateUpdate of live behaviours, then coroutines.</summary>
        public static void Tick(float dt)
        {
            Time.Advance(dt);
            foreach (var m in s_live.ToList())
            {
                if (!m || !m.isActiveAndEnabled) continue;
                if (!m.m_started) { m.m_started = true; m.CallHook("Start"); }
                m.CallHook("Update");
            }
            // FixedUpdate runs exactly once per Tick, after every Update and at the frame's dt.
            // Unity runs it zero or more times per frame at fixedDeltaTime, before Update.
            foreach (var m in s_live.ToList()) if (m && m.isActiveAndEnabled) { m.CallHook("FixedUpdate"); m.CallHook("LateUpdate"); }
            // Coroutines keep running while their owner is deactivated or disabled, unlike Unity,
            // which stops them when the GameObject is deactivated.
            foreach (var (owner, c) in s_co.ToList())
                if (!c.Done && owner && Time.time >= c.WaitUntil) Step(c);
            s_co.RemoveAll(x => x.c.Done || !x.owner);
        }

        /// <summary>Ticks frames until the predicate holds or the frame budget runs out.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames, float dt = 0.05f)
        {
            for (int i = 0; i < maxFrames; i++) { if (done()) return true; Tick(dt); }
            return done();
        }

        static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                var e = c.Stack.Peek();
                if (!e.MoveNext()) { c.Stack.Pop(); continue; }
                switch (e.Current)
                {
                    case WaitForSeconds w: c.WaitUntil = Time.time + w.Seconds; return;
                    case IEnumerator inner: c.Stack.Push(inner); continue;
                    case Coroutine other: c.Stack.Push(Wait(other)); continue;
                    default: c.WaitUntil = Time.time + 1e-6f; return;
                }
            }
            c.Done = true;
        }
        static IEnumerator Wait(Coroutine o) { while (!o.Done) yield return null; }
    }

    public static class Time
    {
        public static float time, deltaTime = 0.02f, unscaledDeltaTime = 0.02f, fixedDeltaTime = 0.02f, realtimeSinceStartup, timeScale = 1f;
        public static int frameCount;
        /// <summary>
        /// timeScale is ignored here, so deltaTime equals the unscaled dt, and realtimeSinceStartup
        /// follows simulated time rather than the wall clock, unlike Unity.
        /// </summary>
        internal static void Advance(float dt) { deltaTime = unscaledDeltaTime = dt; time += dt; realtimeSinceStartup += dt; frameCount++; }
    }
}
