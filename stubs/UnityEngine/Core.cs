// Stand-in for the engine's object model: Object (with its null rules), GameObject, Component, Transform,
// Behaviour and MonoBehaviour, instantiation and deferred destruction. Written from how the plug-in calls it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_nextId;
        internal int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        internal static bool Alive(Object o) => o is not null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !Alive(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) => Destroy(o, 0);
        public static void Destroy(Object o, float t)
        {
            if (!Alive(o)) return;
            if (t > 0) { Engine.DestroyLater(o, Time.time + t); return; }
            Engine.DeferDestroy(o);
        }
        public static void DestroyImmediate(Object o) { if (Alive(o)) Engine.DestroyNow(o); }
        /// <summary>
        /// Empty in this stub, unlike Unity, which keeps the object from being destroyed when a new
        /// scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void OnDestroyNow() { m_destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, null, null, parent);
        /// <summary>
        /// The bool is ignored in this stub, so the clone is placed as by the two-argument call. In
        /// Unity, true keeps the original's world position and false places the clone relative to
        /// the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, position, rotation, parent);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => Engine.FindAll(t).ToArray();
        internal Object CloneShallow() => (Object)MemberwiseClone();
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; } }
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type t) => m_go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> result) => m_go.GetComponentsInChildren(false, result);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public bool CompareTag(string t) => m_go.tag == t;
        internal override void OnDestroyNow()
        {
            if (m_destroyed) return;
            if (this is Behaviour b) Engine.CallDisable(b);
            Engine.Call(this, "OnDestroy");
            base.OnDestroyNow();
            m_go?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_go != null && m_go.activeInHierarchy && !m_go.m_prefab)
                {
                    if (value) Engine.CallEnable(this); else Engine.CallDisable(this);
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
        internal bool m_awoken, m_started, m_enabledCalled, m_inList;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;
        /// <summary>
        /// This stub does not check whether the object is active. It starts the routine and runs it
        /// to its first yield in every case, whereas Unity logs an error and does not start a
        /// coroutine on an inactive game object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.m_done = true; m_coroutines.Remove(c); } }
        public void StopCoroutine(IEnumerator e) { foreach (var c in m_coroutines.ToArray()) if (c.m_stack.Contains(e)) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }
        public void Invoke(string method, float delay) => Engine.Schedule(this, method, Time.time + delay, -1);
        public void InvokeRepeating(string method, float delay, float rate) => Engine.Schedule(this, method, Time.time + delay, rate);
        public void CancelInvoke() => Engine.Unschedule(this, null);
        public void CancelInvoke(string method) => Engine.Unschedule(this, method);
        public bool IsInvoking(string method) => Engine.IsScheduled(this, method);
        public static void print(object o) => Debug.Log(o);
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_prefab;
        readonly Transform m_transform;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws on setting a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool prefab)
        {
            this.name = name; m_prefab = prefab;
            m_transform = new Transform(); m_transform.m_go = this; m_components.Add(m_transform);
            Engine.Register(this);
        }
        internal GameObject(Transform t) { m_transform = t; }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get { if (m_destroyed) return false; for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_go.m_active) return false; return true; }
        }
        public void SetActive(bool v)
        {
            if (m_active == v) return;
            var before = m_prefab ? null : AllBehaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            m_active = v;
            if (before == null) return;
            if (v) foreach (var b in AllBehaviours(true)) { if (b.isActiveAndEnabled && !before.Contains(b)) Engine.Activate(b); }
            else foreach (var b in before) Engine.CallDisable(b);
        }
        IEnumerable<Behaviour> AllBehaviours(bool inactive) => GetComponentsInChildren<Behaviour>(inactive);
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Neither DisallowMultipleComponent nor RequireComponent is checked here, so a second
        /// component of a type that disallows it is added. Unity refuses it with an error.
        /// </summary>
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_go = this; m_components.Add(c);
            if (c is Behaviour b && !m_prefab && activeInHierarchy) Engine.Activate(b);
            return c;
        }
        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type t) { foreach (var c in m_components) if (t.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponents<T>(List<T> result) { result.Clear(); result.AddRange(GetComponents<T>()); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(m_transform, includeInactive, r);
            return r.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> r)
        {
            if (!inactive && !t.m_go.m_active) return;
            foreach (var c in t.m_go.m_components) if (c is T x && !c.m_destroyed) r.Add(x);
            foreach (var ch in t.m_children) Collect(ch, inactive, r);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent) { var c = t.m_go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        /// <summary>
        /// A name containing slashes is compared as one whole name in this stub, while Unity treats
        /// it as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        internal override void OnDestroyNow()
        {
            if (m_destroyed) return;
            foreach (var ch in m_transform.m_children.ToArray()) ch.m_go.OnDestroyNow();
            foreach (var c in m_components.ToArray()) if (!(c is Transform)) c.OnDestroyNow();
            m_destroyed = true; m_transform.m_destroyed = true;
            m_transform.SetParent(null);
            Engine.Unregister(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        Vector3 m_localPos; Quaternion m_localRot = Quaternion.identity; Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public bool hasChanged { get; set; }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
        /// <summary>
        /// Only direct children are matched, by their whole name, in this stub, while Unity also
        /// accepts a slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in m_children) if (c.name == n) return c;
            return null;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public Vector3 localPosition { get => m_localPos; set { m_localPos = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_localRot; set { m_localRot = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? m_localPos : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPos);
            set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRot : m_parent.rotation * m_localRot;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(m_localPos, m_localRot, m_localScale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void LookAt(Vector3 p) { Vector3 d = p - position; if (d.sqrMagnitude > 1e-8f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform t) => LookAt(t.position);
        public void Rotate(float x, float y, float z) => localRotation = m_localRot * Quaternion.Euler(x, y, z);
        public void Translate(Vector3 d) => position += rotation * d;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator e) { m_owner = owner; m_stack.Push(e); }

        /// <summary>True when the routine waits for what it yielded, by the current time and phase.</summary>
        internal bool Waiting(bool endOfFrame)
        {
            switch (m_wait)
            {
                case null: return endOfFrame;
                case WaitForEndOfFrame: return !endOfFrame;
                case WaitForSeconds w: return Time.time < w.m_until;
                case WaitForSecondsRealtime r: return Time.realtimeSinceStartup < r.m_until;
                case Coroutine c: return !c.m_done;
                case CustomYieldInstruction y: return y.keepWaiting;
                default: return endOfFrame;
            }
        }

        internal void Step()
        {
            while (!m_done && m_stack.Count > 0)
            {
                IEnumerator e = m_stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); m_done = true; break; }
                if (!more) { m_stack.Pop(); m_wait = null; if (m_stack.Count == 0) break; continue; }
                object y = e.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                if (y is WaitForSeconds w) w.m_until = Time.time + w.m_seconds;
                if (y is WaitForSecondsRealtime r) r.m_until = Time.realtimeSinceStartup + r.m_seconds;
                m_wait = y;
                return;
            }
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// WaitForFixedUpdate has no case of its own in Coroutine.Waiting, so it resumes exactly as a
    /// plain yield null does. Unity instead resumes the routine after the next physics step.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds, m_until;
        public WaitForSeconds(float s) { m_seconds = s; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal float m_seconds, m_until;
        public WaitForSecondsRealtime(float s) { m_seconds = s; m_until = Time.realtimeSinceStartup + s; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }
}
