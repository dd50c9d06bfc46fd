// Stand-in for the Unity engine's object model, clock, keyboard and frame loop (UnityEngine). It holds
// only what src/ calls, plus Frames.Run and Input.Press, with which the host's part (example/, tests)
// runs frames and presses keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        // Every object not yet destroyed, in the order it was made; the frame loop walks it.
        internal static readonly List<Object> s_live = new List<Object>();
        internal bool m_destroyed;
        internal bool m_keepOnLoad;

        public string name { get; set; }

        protected Object() { s_live.Add(this); }

        // As in the engine, a destroyed object compares equal to null and reads as false.
        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Destroys at once here, children and components included, so the object reads as null
        /// straight after the call; Unity delays destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (obj is MonoBehaviour behaviour && behaviour.m_awoken) behaviour.Send("OnDestroy");
            }
            obj.m_destroyed = true;
            s_live.Remove(obj);
        }

        // There is one scene only; leaving a world destroys every root object not marked here.
        public static void DontDestroyOnLoad(Object target) { target.m_keepOnLoad = true; }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return s_live.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
        }

        public bool activeInHierarchy { get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        // Awake runs when a behaviour first becomes active, as in the engine; prefabs stay inactive.
        public void SetActive(bool value)
        {
            // Only Awake is sent here; Unity also sends OnEnable on activation and OnDisable on
            // deactivation, and setting Behaviour.enabled sends neither here.
            m_active = value;
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>()) b.Awaken();
        }

        public T AddComponent<T>() where T : Component
        {
            T c = Activator.CreateInstance<T>();
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour b) b.Awaken();
            return c;
        }

        public T GetComponent<T>() { return m_components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>
        /// Searches inactive children too in this stub, whereas Unity's GetComponentInChildren by
        /// default skips components on inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }

        internal IEnumerable<T> GetComponentsInChildren<T>()
        {
            return m_components.OfType<T>().Concat(transform.m_children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>()));
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            if (parent != null) parent.m_children.Remove(this);
            parent = p;
            if (p != null) p.m_children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal bool m_awoken;

        internal void Awaken()
        {
            if (m_awoken) return;
            m_awoken = true;
            Send("Awake");
        }

        // Calls the engine message (Awake, Update, OnGUI, OnDestroy) when the class declares it.
        internal void Send(string message)
        {
            (Type, string) key = (GetType(), message);
            MethodInfo method;
            if (!s_messages.TryGetValue(key, out method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        // Runs the routine up to its first yield now, as the engine does.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            s_coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines() { s_coroutines.RemoveAll(c => c.m_owner == this); }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        internal float m_resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }

        internal void Step()
        {
            if (!m_routine.MoveNext()) { MonoBehaviour.s_coroutines.Remove(this); return; }
            WaitForSeconds wait = m_routine.Current as WaitForSeconds;
            m_resumeAt = Time.time + (wait == null ? 0f : wait.m_seconds);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return s_pressed.Contains(key); }

        // Host: the key goes down in the next frame that Frames.Run runs.
        public static void Press(KeyCode key) { s_pressed.Add(key); }

        internal static void Clear() { s_pressed.Clear(); }
    }

    // Host: the engine's frame loop, one call a frame.
    public static class Frames
    {
        /// <summary>
        /// Unity also sends Start before a behaviour's first Update and calls OnGUI more than once
        /// a frame; this loop sends no Start and one OnGUI a frame.
        /// </summary>
        public static void Run(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Running()) if (!b.m_destroyed) b.Send("Update");
            foreach (Coroutine c in MonoBehaviour.s_coroutines.ToArray())
            {
                if (MonoBehaviour.s_coroutines.Contains(c) && Time.time >= c.m_resumeAt) c.Step();
            }
            GUILayout.s_labels.Clear();
            foreach (MonoBehaviour b in Running()) if (!b.m_destroyed) b.Send("OnGUI");
            Input.Clear();
        }

        private static MonoBehaviour[] Running()
        {
            return Object.s_live.OfType<MonoBehaviour>().Where(b => b.enabled && b.m_awoken && b.gameObject.activeInHierarchy).ToArray();
        }

        // Host: leaving the world, the engine destroys every root object not kept across loads.
        public static void UnloadScene()
        {
            foreach (GameObject go in Object.s_live.OfType<GameObject>().ToArray())
            {
                if (go.transform.parent == null && !go.m_keepOnLoad) Object.Destroy(go);
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }
}
