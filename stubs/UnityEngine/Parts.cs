// Stand-in for the engine's physics, audio, animation, GUI and profiler parts: plain components that keep
// what is set. No physics simulation, no skeletal animation; audio keeps samples and advances the play
// position with real time; the GUI records what is drawn in a frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // ---------- physics ----------
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Every collider here reports a one-unit box centred on its transform position, whatever
        /// its shape or size, unlike Unity, which gives the world bounds of the actual collider
        /// shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>The world box around the collider's corners.</summary>
        public override Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

    public class Joint : Component { public bool enableCollision { get; set; } public Rigidbody connectedBody { get; set; } }
    public class CharacterJoint : Joint { }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        bool m_sleeping;
        public bool IsSleeping() => m_sleeping;
        public void Sleep() { m_sleeping = true; velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { m_sleeping = false; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        /// <summary>Impulses and velocity changes change the velocity at once (no simulation step).</summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            m_sleeping = false;
            // Force and Acceleration are also added to the velocity at once, scaled by
            // Time.fixedDeltaTime, unlike Unity, which accumulates forces and applies them in the
            // next physics step.
            velocity += mode switch { ForceMode.Impulse => f / Math.Max(mass, 1e-4f), ForceMode.VelocityChange => f, ForceMode.Acceleration => f * Time.fixedDeltaTime, _ => f * Time.fixedDeltaTime / Math.Max(mass, 1e-4f) };
        }
        /// <summary>
        /// The mode and the body's inertia are ignored: the torque is added straight to
        /// angularVelocity, unlike Unity, which applies it through the inertia tensor during the
        /// physics step.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { m_sleeping = false; angularVelocity += t; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public float damping { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3 externalAcceleration { get; set; }
        public int Resets;
        public void ClearTransformMotion() { Resets++; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider?.transform;
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics
    {
        public static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        public static bool autoSyncTransforms { get; set; }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var k = (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));
            if (ignore) Ignored.Add(k); else Ignored.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID())));
        public static void SyncTransforms() { }
        /// <summary>A one-line count of the bodies on active objects, and how many of them are simulated (not kinematic).</summary>
        public static string Summary()
        {
            var all = Object.FindObjectsOfType<Rigidbody>();
            return "physics: bodies " + all.Length + " (simulated " + all.Count(r => !r.isKinematic) + ")";
        }
    }
    public struct LayerMask
    {
        public int value;
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | (1 << (NameToLayer(n) & 31)));
        /// <summary>
        /// Any name maps to a layer from its string hash, so unknown names still get a layer in
        /// this stub, unlike Unity, which looks the name up in the project's layers and gives -1
        /// when it is not defined.
        /// </summary>
        public static int NameToLayer(string n) => Math.Abs(n.GetHashCode()) % 32;
        public static implicit operator int(LayerMask m) => m.value;
    }

    // ---------- audio ----------
    public sealed class AudioClip : Object
    {
        float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset)
        {
            if (data == null || m_data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) m_data[(offset * channels + i) % m_data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offset)
        {
            if (m_data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(offset * channels + i) % m_data.Length];
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool bypassEffects { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        /// <summary>Every clip started with PlayOneShot, with its volume scale (for the host and tests).</summary>
        public static readonly List<(string clip, float volume)> OneShots = new List<(string, float)>();
        bool m_playing; double m_startReal; int m_startSample;
        public bool isPlaying
        {
            get
            {
                if (!m_playing || clip == null) return false;
                if (!loop && Position() >= clip.samples) m_playing = false;
                return m_playing;
            }
        }
        long Position() => m_startSample + (long)((Time.realtimeSinceStartup - m_startReal) * (clip?.frequency ?? 0) * pitch);
        public int timeSamples
        {
            get
            {
                if (clip == null || clip.samples == 0) return 0;
                if (!m_playing) return m_startSample;
                long p = Position();
                return loop ? (int)(p % clip.samples) : (int)Math.Min(p, clip.samples - 1);
            }
            set { m_startSample = value; m_startReal = Time.realtimeSinceStartup; }
        }
        public float time { get => clip != null && clip.frequency > 0 ? (float)timeSamples / clip.frequency : 0; set => timeSamples = clip != null ? (int)(value * clip.frequency) : 0; }
        public void Play() { m_playing = true; m_startReal = Time.realtimeSinceStartup; }
        public void Stop() { m_startSample = 0; m_playing = false; }
        public void Pause() { m_startSample = timeSamples; m_playing = false; }
        public void UnPause() => Play();
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) lock (OneShots) OneShots.Add((c.name, volumeScale)); }
        void Awake() { if (playOnAwake && clip != null) Play(); }
    }
    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float highpassResonanceQ { get; set; } = 1f; }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float lowpassResonanceQ { get; set; } = 1f; }
    public class AudioDistortionFilter : Behaviour { public float distortionLevel { get; set; } = 0.5f; }
    public class AudioEchoFilter : Behaviour { public float delay { get; set; } = 500f; public float decayRatio { get; set; } = 0.5f; public float wetMix { get; set; } = 1f; public float dryMix { get; set; } = 1f; }
    public enum AudioReverbPreset { Off, Generic, Room, Arena = 9, Hangar = 10, User = 27 }
    public class AudioReverbFilter : Behaviour { public AudioReverbPreset reverbPreset { get; set; } }

    // ---------- animation ----------
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name; public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }
    public struct AnimatorStateInfo { public int fullPathHash, shortNameHash; public float normalizedTime, length; public bool IsName(string n) => Animator.StringToHash(n) == shortNameHash; }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        public readonly List<int> Triggers = new List<int>();
        public int Updates;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool logWarnings { get; set; } = true;
        public bool fireEvents { get; set; } = true;
        public bool isInitialized => runtimeAnimatorController != null;
        public int layerCount => 1;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;
        static readonly Dictionary<string, int> s_names = new Dictionary<string, int>();
        public static int StringToHash(string n)
        {
            // a stable 32-bit FNV-1a hash of the name
            uint h = 2166136261; foreach (char c in n) { h ^= c; h *= 16777619; }
            return (int)h;
        }
        public void SetFloat(int id, float v) => m_floats[id] = v;
        public void SetFloat(string n, float v) => m_floats[StringToHash(n)] = v;
        /// <summary>
        /// The damping arguments are ignored and the value is set at once, unlike Unity, which
        /// moves the parameter toward the value over the damping time.
        /// </summary>
        public void SetFloat(int id, float v, float damp, float dt) => m_floats[id] = v;
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public void SetBool(int id, bool v) => m_bools[id] = v;
        public void SetBool(string n, bool v) => m_bools[StringToHash(n)] = v;
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public void SetInteger(int id, int v) => m_ints[id] = v;
        public void SetInteger(string n, int v) => m_ints[StringToHash(n)] = v;
        public int GetInteger(int id) => m_ints.TryGetValue(id, out var v) ? v : 0;
        public void SetTrigger(int id) => Triggers.Add(id);
        public void SetTrigger(string n) => Triggers.Add(StringToHash(n));
        public void ResetTrigger(int id) => Triggers.Remove(id);
        public void ResetTrigger(string n) => Triggers.Remove(StringToHash(n));
        /// <summary>
        /// Only the call is counted; no state is evaluated and no transforms move, unlike Unity,
        /// which advances the animation by dt.
        /// </summary>
        public void Update(float dt) { Updates++; }
        public void Rebind() { }
        /// <summary>
        /// This always gives a zeroed state info, unlike Unity, which describes the current state
        /// of the layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => default;
        /// <summary>
        /// Every bone resolves to the animator's own transform, unlike Unity, which gives the
        /// bone's transform, or null when the bone or humanoid avatar is absent.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones b) => transform;
        public void SetLayerWeight(int layer, float w) { }
        public void SetLookAtWeight(float w) { }
        public void SetIKPositionWeight(AvatarIKGoal g, float w) { }
        public void SetIKRotationWeight(AvatarIKGoal g, float w) { }
        /// <summary>
        /// Layer weights are not stored: SetLayerWeight does nothing and every layer reads 1,
        /// unlike Unity, which keeps per-layer weights.
        /// </summary>
        public float GetLayerWeight(int layer) => 1f;
    }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public enum HumanBodyBones { Hips = 0, Head = 10, LeftHand = 17, RightHand = 18 }

    // ---------- GUI ----------
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o) { fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText; normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background }; }
        /// <summary>
        /// The size is an estimate from the character count and font size, taking 12 when the size
        /// is smaller; no glyphs are measured, unlike Unity. With fontSize 0, "Hello" gives 5 * 12
        /// * 0.55 = 33 wide and 15.6 tall.
        /// </summary>
        public Vector2 CalcSize(GUIContent c) => new Vector2((c.text?.Length ?? 0) * Math.Max(fontSize, 12) * 0.55f, Math.Max(fontSize, 12) * 1.3f);
        public float CalcHeight(GUIContent c, float w) => CalcSize(c).y * Math.Max(1, (int)Math.Ceiling(CalcSize(c).x / Math.Max(1, w)));
    }
    public class GUIContent { public string text; public GUIContent(string t) { text = t; } }
    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: records what is drawn in the current frame; a button the host clicked
    /// returns true once, in the next frame that draws it.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static List<string> LastFrame { get; private set; } = new List<string>();
        static readonly HashSet<string> s_clicks = new HashSet<string>();
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        /// <summary>Host: click the button with this text.</summary>
        public static void Click(string text) { lock (s_clicks) s_clicks.Add(text); }
        internal static void BeginFrame()
        {
            lock (Drawn) { LastFrame = new List<string>(Drawn); Drawn.Clear(); }
        }
        static void Record(string kind, Rect r, string text) { lock (Drawn) Drawn.Add(kind + " " + r + " " + text); }
        public static void Label(Rect r, string text) => Record("label", r, text);
        public static void Label(Rect r, string text, GUIStyle s) => Record("label", r, text);
        public static void Label(Rect r, GUIContent c, GUIStyle s) => Record("label", r, c.text);
        public static void Box(Rect r, string text) => Record("box", r, text);
        public static void Box(Rect r, string text, GUIStyle s) => Record("box", r, text);
        public static void DrawTexture(Rect r, Texture t) => Record("texture", r, t?.name ?? "");
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => Record("texture", r, t?.name ?? "");
        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        public static bool Button(Rect r, string text, GUIStyle s)
        {
            Record("button", r, text);
            lock (s_clicks) return s_clicks.Remove(text);
        }
        public static bool Toggle(Rect r, bool v, string text) { Record("toggle", r, text); lock (s_clicks) return s_clicks.Remove(text) ? !v : v; }
    }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        /// <summary>
        /// Managed heap size (from the .NET GC) and the process working set stand in for Unity's
        /// own allocator figures, so the numbers are not comparable with a player's.
        /// </summary>
        public static long GetTotalReservedMemoryLong() => Environment.WorkingSet;
        public static void BeginSample(string n) { }
        public static void EndSample() { }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        public string Name;
        public static ProfilerCategory Render => new ProfilerCategory { Name = "Render" };
        public static ProfilerCategory Internal => new ProfilerCategory { Name = "Internal" };
        public static ProfilerCategory Memory => new ProfilerCategory { Name = "Memory" };
    }
    [Flags] public enum ProfilerRecorderOptions { None = 0, Default = 24 }
    /// <summary>There is no native profiler here: every recorder reports that it is not valid.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory cat, string name, int capacity = 1, ProfilerRecorderOptions o = ProfilerRecorderOptions.Default) => new ProfilerRecorder();
        public bool Valid => false;
        public long LastValue => 0;
        public double LastValueAsDouble => 0;
        public long CurrentValue => 0;
        public void Dispose() { }
    }
}
