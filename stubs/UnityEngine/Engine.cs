// Stand-in for the engine's runtime: the object registry, instantiation, the frame (player loop with the
// engine's phase names, message order, coroutines, invokes, deferred destroys), time, input, screen and
// application. The host drives it through Engine.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Object> s_pendingDestroy = new List<Object>();
        static readonly List<(Object o, float at)> s_timedDestroy = new List<(Object, float)>();
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<(MonoBehaviour mb, string m, float at, float rate)> s_invokes = new List<(MonoBehaviour, string, float, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        public static bool QuitRequested;
        /// <summary>Called once per frame after the engine's own phases; the host hooks its input here.</summary>
        public static event Action OnFrameStart;

        internal static void Register(GameObject g) { s_objects.Add(g); }
        internal static void Unregister(GameObject g) { s_objects.Remove(g); }
        internal static IEnumerable<GameObject> AllObjects() => s_objects.Where(g => !g.m_prefab && !g.m_destroyed).ToList();
        internal static IEnumerable<Object> FindAll(Type t)
        {
            foreach (var g in s_objects.ToList())
            {
                if (g.m_prefab || g.m_destroyed || !g.activeInHierarchy) continue;
                if (t.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.m_components.ToList())
                    if (t.IsInstanceOfType(c) && !c.m_destroyed && (!(c is Behaviour b) || b.enabled)) yield return c;
            }
        }
        /// <summary>Makes a GameObject that is a prefab: not in the scene, no messages until instantiated.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name, true);

        static MethodInfo Method(Type t, string name)
        {
            if (s_methods.TryGetValue((t, name), out var m)) return m;
            for (Type x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(Behaviour); x = x.BaseType)
            {
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_methods[(t, name)] = m;
            return m;
        }
        public static bool Has(Type t, string name) => Method(t, name) != null;
        internal static object Call(Object o, string name)
        {
            var m = Method(o.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o))
                s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Activate(Behaviour b)
        {
            if (!b.m_awoken) { b.m_awoken = true; Call(b, "Awake"); }
            if (b.isActiveAndEnabled && !b.m_destroyed) CallEnable(b);
        }
        internal static void CallEnable(Behaviour b)
        {
            if (!b.m_awoken) { Activate(b); return; }
            if (b.m_enabledCalled) return;
            b.m_enabledCalled = true;
            if (!b.m_inList) { b.m_inList = true; s_behaviours.Add(b); }
            if (!b.m_started) s_toStart.Add(b);
            Call(b, "OnEnable");
        }
        internal static void CallDisable(Behaviour b)
        {
            if (!b.m_enabledCalled) return;
            b.m_enabledCalled = false;
            Call(b, "OnDisable");
        }

        internal static void DeferDestroy(Object o) { if (!s_pendingDestroy.Contains(o)) s_pendingDestroy.Add(o); }
        internal static void DestroyLater(Object o, float at) => s_timedDestroy.Add((o, at));
        internal static void DestroyNow(Object o)
        {
            o.OnDestroyNow();
            if (s_behaviours.RemoveAll(b => b.m_destroyed) > 0) s_toStart.RemoveAll(b => b.m_destroyed);
            s_invokes.RemoveAll(i => i.mb.m_destroyed);
        }

        internal static void Schedule(MonoBehaviour mb, string m, float at, float rate) => s_invokes.Add((mb, m, at, rate));
        internal static void Unschedule(MonoBehaviour mb, string m) => s_invokes.RemoveAll(i => i.mb == (object)mb && (m == null || i.m == m));
        internal static bool IsScheduled(MonoBehaviour mb, string m) => s_invokes.Any(i => i.mb == (object)mb && i.m == m);

        // ---- instantiation ----
        internal static Object Clone(Object orig, Vector3? pos, Quaternion? rot, Transform parent)
        {
            if (orig == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = orig as GameObject ?? (orig as Component)?.gameObject;
            if (src == null)
            {
                Object a = orig.CloneShallow(); a.m_id = new Object().m_id; a.name = orig.name + "(Clone)";
                if (a is Mesh mesh) { mesh.CopyArrays(); Mesh.Live++; }
                return a;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copies = new List<(Component src, Component dst)>();
            GameObject copy = CloneTree(src, map, copies);
            copy.name = src.name + "(Clone)";
            foreach (var (s, d) in copies) CopyFields(s, d, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            foreach (var (s, d) in copies)
                if (d is Behaviour b && d.gameObject.activeInHierarchy && !d.m_destroyed) Activate(b);
            return orig is GameObject ? copy : map[orig];
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> copies)
        {
            var g = new GameObject(src.name, false) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            g.m_active = src.m_active;
            map[src] = g; map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition; g.transform.localRotation = src.transform.localRotation; g.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_go = g; g.m_components.Add(n); map[c] = n; copies.Add((c, n));
            }
            foreach (var ch in src.transform.m_children)
            {
                var cg = CloneTree(ch.gameObject, map, copies);
                cg.transform.SetParent(g.transform, false);
            }
            return g;
        }
        static readonly HashSet<string> s_skip = new HashSet<string> { "m_go", "m_id", "m_destroyed", "m_coroutines", "m_awoken", "m_started", "m_enabledCalled", "m_inList" };
        static void CopyFields(Component s, Component d, Dictionary<Object, Object> map)
        {
            for (Type t = s.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Engine).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (s_skip.Contains(f.Name) || f.IsInitOnly && !engine) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(d, CopyValue(f.GetValue(s), map, engine));
                }
            }
        }
        static object CopyValue(object v, Dictionary<Object, Object> map, bool engine)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Delegate _: return engine ? v : null;
                case Array a:
                    {
                        var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, engine), i);
                        return r;
                    }
                case IList l when v.GetType().IsGenericType:
                    {
                        var r = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var x in l) r.Add(CopyValue(x, map, engine));
                        return r;
                    }
            }
            Type t = v.GetType();
            if (t.IsValueType || engine || !t.IsSerializable || t.Assembly == typeof(object).Assembly) return v;
            object n = Activator.CreateInstance(t, true);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(n, CopyValue(f.GetValue(v), map, engine));
            return n;
        }

        // ---- the frame ----
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static float RealNow => (float)s_clock.Elapsed.TotalSeconds;

        /// <summary>Runs one frame: every system of the current player loop, in tree order.</summary>
        public static void RunFrame()
        {
            Run(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
        }
        /// <summary>
        /// Run invokes only updateDelegate and then walks the sub-systems depth first;
        /// updateFunction and loopConditionFunction are never called, whereas Unity calls a
        /// system's native update function.
        /// </summary>
        static void Run(PlayerLoopSystem s)
        {
            s.updateDelegate?.Invoke();
            if (s.subSystemList != null) foreach (var c in s.subSystemList) Run(c);
        }

        internal static void StepTime()
        {
            float now = RealNow;
            float udt = Math.Max(0, now - Time.s_realtime);
            if (Time.s_frame == 0) udt = 0.02f;
            Time.s_realtime = now;
            Time.s_unscaledDeltaTime = udt;
            Time.s_unscaledTime += udt;
            float dt = Math.Min(udt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_deltaTime = dt;
            Time.s_time += dt;
            Time.s_smooth = Time.s_smooth * 0.8f + dt * 0.2f;
            Time.s_frame++;
            Time.s_inFixed = false;
            Input.NextFrame();
            OnFrameStart?.Invoke();
        }

        static readonly List<Behaviour> s_toStart = new List<Behaviour>();
        /// <summary>The enabled behaviours that have this message, in execution order (stable).</summary>
        static List<Behaviour> Live(string message)
        {
            var l = new List<Behaviour>();
            foreach (var b in s_behaviours)
                if (!b.m_destroyed && b.m_enabledCalled && Method(b.GetType(), message) != null && b.isActiveAndEnabled) l.Add(b);
            return l.OrderBy(b => Order(b.GetType())).ToList();
        }
        static void Each(string message)
        {
            foreach (var b in Live(message))
            {
                if (b.m_destroyed || !b.isActiveAndEnabled || !b.m_started) continue;
                Call(b, message);
            }
        }
        internal static void RunStarts()
        {
            if (s_toStart.Count == 0) return;
            var l = s_toStart.OrderBy(b => Order(b.GetType())).ToList(); s_toStart.Clear();
            foreach (var b in l)
            {
                if (b.m_started || b.m_destroyed) continue;
                if (!b.isActiveAndEnabled) { s_toStart.Add(b); continue; }
                b.m_started = true;
                if (Call(b, "Start") is IEnumerator co && b is MonoBehaviour mb) mb.StartCoroutine(co);
            }
        }
        internal static void RunFixed()
        {
            RunStarts();
            float dt = Time.fixedDeltaTime;
            int steps = 0;
            // At most five FixedUpdate steps run per frame, and any backlog left is dropped by
            // snapping fixed time to game time; Unity has no such fixed count and bounds catch-up
            // through maximumDeltaTime.
            while (Time.s_fixedTime + dt <= Time.s_time && steps < 5)
            {
                Time.s_fixedTime += dt; Time.s_inFixed = true; steps++;
                Each("FixedUpdate");
                Time.s_inFixed = false;
            }
            if (Time.s_fixedTime + dt <= Time.s_time) Time.s_fixedTime = Time.s_time;
        }
        internal static void RunUpdate()
        {
            RunStarts();
            Each("Update");
            foreach (var inv in s_invokes.ToList())
            {
                if (inv.at > Time.time) continue;
                s_invokes.Remove(inv);
                if (inv.rate >= 0) s_invokes.Add((inv.mb, inv.m, Time.time + Math.Max(inv.rate, 0.0001f), inv.rate));
                if (!inv.mb.m_destroyed) Call(inv.mb, inv.m);
            }
            Coroutines(false);
        }
        internal static void RunLate() => Each("LateUpdate");
        internal static void RunGui()
        {
            GUI.BeginFrame();
            Each("OnGUI");
        }
        internal static void RunEndOfFrame()
        {
            Coroutines(true);
            foreach (var t in s_timedDestroy.Where(t => t.at <= Time.time).ToList()) { s_timedDestroy.Remove(t); DeferDestroy(t.o); }
            var pend = s_pendingDestroy.ToList(); s_pendingDestroy.Clear();
            foreach (var o in pend) if (Object.Alive(o)) DestroyNow(o);
            Rendering.AsyncGPUReadback.Tick();
        }
        static void Coroutines(bool endOfFrame)
        {
            foreach (var b in s_behaviours.OfType<MonoBehaviour>().Where(m => m.m_coroutines.Count > 0).ToList())
            {
                // Coroutines on an inactive GameObject are skipped but kept, so they resume on
                // reactivation; Unity stops all of a MonoBehaviour's coroutines when its
                // GameObject is deactivated.
                if (b.m_destroyed || !b.gameObject.activeInHierarchy) continue;
                foreach (var c in b.m_coroutines.ToList())
                    if (!c.m_done && !c.Waiting(endOfFrame)) c.Step();
            }
        }
    }

    public static class Time
    {
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_realtime, s_fixedTime, s_smooth = 0.02f;
        internal static int s_frame;
        internal static bool s_inFixed;
        public static float time => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float smoothDeltaTime => s_smooth;
        public static float fixedTime => s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => Engine.RealNow;
        public static int frameCount => s_frame;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_pressed = new HashSet<KeyCode>(), s_held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, float> s_holdUntil = new Dictionary<KeyCode, float>();
        static float s_wheel, s_nextWheel;
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta => new Vector2(0, s_wheel);
        /// <summary>Host: press a key once (down in the next frame).</summary>
        public static void Press(KeyCode k) { lock (s_pressed) s_pressed.Add(k); }
        /// <summary>Host: hold a key for the given real seconds.</summary>
        public static void Hold(KeyCode k, float seconds) { lock (s_pressed) { s_pressed.Add(k); s_holdUntil[k] = Engine.RealNow + seconds; } }
        /// <summary>Host: turn the mouse wheel by this amount in the next frame.</summary>
        public static void Scroll(float d) { lock (s_pressed) s_nextWheel += d; }
        internal static void NextFrame()
        {
            lock (s_pressed)
            {
                s_down.Clear();
                foreach (var k in s_pressed) if (!s_held.Contains(k)) s_down.Add(k);
                var now = new HashSet<KeyCode>(s_pressed);
                foreach (var kv in s_holdUntil) if (kv.Value > Engine.RealNow) now.Add(kv.Key);
                s_held.Clear(); s_held.UnionWith(now);
                s_pressed.Clear();
                s_wheel = s_nextWheel; s_nextWheel = 0;
            }
        }
        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        /// <summary>
        /// Always false here, while Unity reports true in the frame a key is released.
        /// </summary>
        public static bool GetKeyUp(KeyCode k) => false;
        /// <summary>
        /// Both mouse-button queries ignore the button index and always return false, unlike Unity,
        /// which reports the real button state.
        /// </summary>
        public static bool GetMouseButton(int b) => false;
        public static bool GetMouseButtonDown(int b) => false;
        /// <summary>
        /// Only "Mouse ScrollWheel" gives a value (this frame's Scroll amount); any other name
        /// gives 0, where Unity reads the axes set up in its Input Manager.
        /// </summary>
        public static float GetAxis(string name) => name == "Mouse ScrollWheel" ? s_wheel : 0;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Application
    {
        /// <summary>
        /// Stored only: nothing here limits the frame rate, since the host decides when RunFrame is
        /// called.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// isPlaying and isFocused are fixed true, and version is a fixed string rather than the
        /// project's version as in Unity.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string version => "1.0";
        /// <summary>
        /// Both paths default to the program's base directory and can be set here; in Unity they
        /// are read-only and point at the game's data folder and a per-user folder.
        /// </summary>
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static void Quit() { Engine.QuitRequested = true; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable and tied to no window, defaulting to 1280 by 720; in Unity these are read-only
        /// and report the actual screen or window size.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        /// <summary>
        /// Stored only; setting these affects no real cursor, unlike Unity.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Reports memory available to the .NET garbage collector in megabytes, which can differ
        /// from the physical memory Unity reports; graphicsMemorySize is fixed at 0.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "stand-in (no renderer)";
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static string operatingSystem => Environment.OSVersion.ToString();
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public static class QualitySettings
    {
        /// <summary>
        /// Stored only; no renderer reads these values.
        /// </summary>
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int shadowCascades { get; set; } = 4;
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; }
        public static int pixelLightCount { get; set; } = 4;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        public static event Action<string, LogType> Logged;
        /// <summary>
        /// Messages go to the Logged event or, with no handler, to the console; there is no
        /// context-object overload.
        /// </summary>
        static void Write(string s, LogType t) { if (Logged != null) Logged(s, t); else Console.WriteLine(s); }
        public static void Log(object o) => Write(o?.ToString(), LogType.Log);
        public static void LogWarning(object o) => Write(o?.ToString(), LogType.Warning);
        public static void LogError(object o) => Write(o?.ToString(), LogType.Error);
        public static void LogException(Exception e) => Write(e.ToString(), LogType.Exception);
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public override string ToString() => type?.Name ?? "?";
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem s_current = GetDefaultPlayerLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_current = loop; }
        static PlayerLoopSystem Sys(Type t, PlayerLoopSystem.UpdateFunction f = null) => new PlayerLoopSystem { type = t, updateDelegate = f };
        static PlayerLoopSystem Group(Type t, params PlayerLoopSystem[] sub) => new PlayerLoopSystem { type = t, subSystemList = sub };
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            return Group(null,
                Group(typeof(UnityEngine.PlayerLoop.TimeUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime), Engine.StepTime)),
                Group(typeof(UnityEngine.PlayerLoop.Initialization),
                    Sys(typeof(UnityEngine.PlayerLoop.Initialization.PlayerUpdateTime))),
                Group(typeof(UnityEngine.PlayerLoop.EarlyUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager))),
                Group(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), Engine.RunFixed)),
                Group(typeof(UnityEngine.PlayerLoop.PreUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.PreUpdate.CheckTexFieldInput))),
                Group(typeof(UnityEngine.PlayerLoop.Update),
                    Sys(typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), Engine.RunUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate))),
                Group(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), Engine.RunLate)),
                Group(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                    Sys(typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), Engine.RunGui),
                    Sys(typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Graphics.EndFrame),
                    Sys(typeof(UnityEngine.PlayerLoop.PostLateUpdate.PresentAfterDraw), Engine.RunEndOfFrame)));
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization { public struct PlayerUpdateTime { } }
    public struct EarlyUpdate { public struct UpdateInputManager { } }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct PreUpdate { public struct CheckTexFieldInput { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct PlayerUpdateCanvases { } public struct FinishFrameRendering { } public struct PresentAfterDraw { } }
}
