// Stand-in for the engine's rendering side, with no renderer behind it: renderers, meshes, materials
// and textures keep their properties; draw calls are counted; camera matrices are real maths; screen
// captures are blank images of Screen size written as real PNG/JPEG (StbImageWriteSharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public bool isPartOfStaticBatch { get; internal set; }
        Material[] m_materials = new Material[0];
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material[] sharedMaterials { get => m_materials; set => m_materials = value ?? new Material[0]; }
        /// <summary>
        /// This returns the same shared material; Unity's material getter makes and assigns a copy
        /// for this renderer on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => m_materials; set => m_materials = value ?? new Material[0]; }
        MaterialPropertyBlock m_block;
        public void SetPropertyBlock(MaterialPropertyBlock b) { m_block = b; }
        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
        public void GetPropertyBlock(MaterialPropertyBlock b) { if (m_block != null) b.CopyFrom(m_block); }
        /// <summary>
        /// A unit cube at the transform's position, whatever the geometry; Unity's bounds enclose
        /// the renderer's actual world-space geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return base.bounds;
                Bounds lb = mf.sharedMesh.bounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, new Vector3(1, 2, 1));
        public override Bounds bounds => new Bounds(transform.position + localBounds.center, localBounds.size);
        /// <summary>Without skinning maths the baked mesh is a copy of the shared mesh.</summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
        public void BakeMesh(Mesh mesh, bool useScale) => BakeMesh(mesh);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public int lodCount { get; set; } = 2;
    }

    public enum MeshTopology { Triangles, Quads, Lines }
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        int[] m_triangles = new int[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int bindposeCount => bindposes.Length;
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        /// <summary>Meshes made and not yet destroyed.</summary>
        public static int Live { get; internal set; }
        public Mesh() { name = ""; Live++; }
        internal override void OnDestroyNow() { if (!m_destroyed) Live--; base.OnDestroyNow(); }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        /// <summary>
        /// The channel is ignored, so every call replaces the one uv array that the uv property
        /// also uses; Unity keeps a separate set per channel.
        /// </summary>
        public void SetUVs(int ch, List<Vector2> v) => uv = v.ToArray();
        /// <summary>
        /// The submesh index is ignored here: the triangles replace the whole index list, and
        /// GetTriangles returns all of them for any index, whereas Unity keeps triangles per
        /// submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int sub) => triangles = t;
        public int[] GetTriangles(int sub) => triangles;
        public void Clear() { m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_triangles = new int[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero); foreach (var v in m_vertices) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// Every normal is set to Vector3.up; Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { m_normals = m_vertices.Select(_ => Vector3.up).ToArray(); }
        public void MarkDynamic() { }
        public void UploadMeshData(bool noLongerReadable) { }
        internal void CopyArrays() { m_vertices = (Vector3[])m_vertices.Clone(); m_triangles = (int[])m_triangles.Clone(); m_normals = (Vector3[])m_normals.Clone(); m_uv = (Vector2[])m_uv.Clone(); }
        internal void CopyFrom(Mesh s) { m_vertices = s.vertices; m_normals = s.normals; m_uv = s.uv; m_triangles = s.triangles; bounds = s.bounds; subMeshCount = s.subMeshCount; }
        /// <summary>
        /// Only vertex positions and triangles are merged, and the mergeSubMeshes and subMeshIndex
        /// values are not used; Unity also combines normals, UVs and the other vertex data and
        /// honours the submesh settings.
        /// </summary>
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            foreach (var p in parts)
            {
                if (p.mesh == null) continue; int b = v.Count;
                v.AddRange(p.mesh.m_vertices.Select(x => useMatrices ? p.transform.MultiplyPoint3x4(x) : x));
                t.AddRange(p.mesh.m_triangles.Select(i => i + b));
            }
            m_vertices = v.ToArray(); m_triangles = t.ToArray(); RecalculateBounds();
        }
    }
    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Texture> s_globalTex = new Dictionary<int, Texture>();
        /// <summary>
        /// A new Shader with the given name is returned for any string; Unity returns null when no
        /// shader by that name exists.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
        public static int PropertyToID(string n) { lock (s_ids) { if (!s_ids.TryGetValue(n, out int id)) s_ids[n] = id = s_ids.Count + 1; return id; } }
        public static void SetGlobalTexture(int id, Texture t) { s_globalTex[id] = t; }
        public static Texture GetGlobalTexture(int id) => s_globalTex.TryGetValue(id, out var t) ? t : null;
        public bool isSupported => true;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_props = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m.m_props) m_props[kv.Key] = kv.Value; enableInstancing = m.enableInstancing; }
        public bool HasProperty(string n) => m_props.ContainsKey(Shader.PropertyToID(n));
        public bool HasProperty(int id) => m_props.ContainsKey(id);
        public void SetColor(string n, Color c) => m_props[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => m_props[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => m_props.TryGetValue(id, out var v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => m_props[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => m_props[id] = f;
        public float GetFloat(string n) => m_props.TryGetValue(Shader.PropertyToID(n), out var v) ? (float)v : 0;
        public void SetTexture(string n, Texture t) => m_props[Shader.PropertyToID(n)] = t;
        public void SetTexture(int id, Texture t) => m_props[id] = t;
        public Texture GetTexture(string n) => m_props.TryGetValue(Shader.PropertyToID(n), out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => m_props.TryGetValue(id, out var v) ? v as Texture : null;
        /// <summary>
        /// Keywords are not stored in this stub, so enabling or disabling one changes nothing;
        /// Unity turns the shader keyword on or off for this material.
        /// </summary>
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_props = new Dictionary<int, object>();
        public bool isEmpty => m_props.Count == 0;
        public void Clear() => m_props.Clear();
        public void SetColor(int id, Color c) => m_props[id] = c;
        public void SetColor(string n, Color c) => m_props[Shader.PropertyToID(n)] = c;
        public Color GetColor(int id) => m_props.TryGetValue(id, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(int id, float f) => m_props[id] = f;
        public void SetFloat(string n, float f) => m_props[Shader.PropertyToID(n)] = f;
        public void SetVector(int id, Vector4 v) => m_props[id] = v;
        public void SetTexture(int id, Texture t) => m_props[id] = t;
        public void SetVectorArray(int id, Vector4[] v) => m_props[id] = v;
        public void SetVectorArray(string n, Vector4[] v) => m_props[Shader.PropertyToID(n)] = v;
        public void SetFloatArray(int id, float[] v) => m_props[id] = v;
        public void SetFloatArray(string n, float[] v) => m_props[Shader.PropertyToID(n)] = v;
        internal void CopyFrom(MaterialPropertyBlock b) { m_props.Clear(); foreach (var kv in b.m_props) m_props[kv.Key] = kv.Value; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] m_pixels;
        public TextureFormat format { get; }
        public static Texture2D whiteTexture { get; } = MakeWhite();
        static Texture2D MakeWhite() { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t.m_pixels[i] = new Color32(255, 255, 255, 255); return t; }
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mip) { width = w; height = h; format = f; m_pixels = new Color32[w * h]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        /// <summary>
        /// Coordinates are always clamped to the edge here; Unity's GetPixel clamps or repeats
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) { for (int i = 0; i < m_pixels.Length && i < c.Length; i++) m_pixels[i] = c[i]; }
        public void SetPixels32(Color32[] c) { Array.Copy(c, m_pixels, Math.Min(c.Length, m_pixels.Length)); }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void Apply() { }
        public void Apply(bool mip, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Nothing is copied, so the texture keeps its earlier pixels; Unity reads the pixels from
        /// the active render target into the texture.
        /// </summary>
        public void ReadPixels(Rect r, int x, int y) { }
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public byte[] EncodeToJPG(int q = 75) => ImageConversion.EncodeToJPG(this, q);
        internal byte[] Rgba() { var b = new byte[m_pixels.Length * 4]; for (int i = 0; i < m_pixels.Length; i++) { b[i * 4] = m_pixels[i].r; b[i * 4 + 1] = m_pixels[i].g; b[i * 4 + 2] = m_pixels[i].b; b[i * 4 + 3] = m_pixels[i].a; } return b; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f) : this(w, h, depth) { format = f; }
        public RenderTextureFormat format { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// A new texture is made on every call and ReleaseTemporary does nothing; Unity hands out
        /// pooled textures and returns them to the pool on release.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int d = 0) => new RenderTexture(w, h, d);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public static class ImageConversion
    {
        static byte[] Write(Action<StbImageWriteSharp.ImageWriter, Stream> w)
        {
            using var ms = new MemoryStream();
            w(new StbImageWriteSharp.ImageWriter(), ms);
            return ms.ToArray();
        }
        public static byte[] EncodeToPNG(Texture2D t) => Write((w, s) => w.WritePng(t.Rgba(), t.width, t.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));
        public static byte[] EncodeToJPG(Texture2D t, int q = 75) => Write((w, s) => w.WriteJpg(t.Rgba(), t.width, t.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s, q));
        /// <summary>
        /// The format and rowBytes arguments are ignored, and the data is always encoded as tightly
        /// packed RGBA bytes; anything that is not a byte array becomes a black image of w by h.
        /// </summary>
        public static byte[] EncodeArrayToJPG(Array data, Experimental.Rendering.GraphicsFormat format, uint w, uint h, uint rowBytes = 0, int quality = 75)
        {
            byte[] raw = data as byte[] ?? new byte[w * h * 4];
            return Write((wr, s) => wr.WriteJpg(raw, (int)w, (int)h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s, quality));
        }
        public static byte[] EncodeArrayToPNG(Array data, Experimental.Rendering.GraphicsFormat format, uint w, uint h, uint rowBytes = 0)
        {
            byte[] raw = data as byte[] ?? new byte[w * h * 4];
            return Write((wr, s) => wr.WritePng(raw, (int)w, (int)h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));
        }
    }

    public static class ScreenCapture
    {
        public static int Captures;
        public static void CaptureScreenshot(string path) => CaptureScreenshot(path, 1);
        public static void CaptureScreenshot(string path, int superSize)
        {
            // Written at the end of the frame, as the engine does: a blank image of Screen size.
            var t = CaptureScreenshotAsTexture();
            // The PNG is written during this call and the superSize value is not used; Unity
            // renders the frame and writes the file later.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, t.EncodeToPNG());
            Captures++;
        }
        public static Texture2D CaptureScreenshotAsTexture() { Captures++; return new Texture2D(Screen.width, Screen.height); }
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture rt) { Captures++; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Always derived from Screen and read-only here; in Unity aspect can be set and otherwise
        /// follows the camera's pixel rect.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // camera looks along -z in view space
                var m = transform.worldToLocalMatrix; var flip = Matrix4x4.identity; flip.m22 = -1;
                return flip * m;
            }
        }
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector3 c = projectionMatrix.MultiplyPoint(v);
            return new Vector3((c.x + 1) * 0.5f * Screen.width, (c.y + 1) * 0.5f * Screen.height, -v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 s = WorldToScreenPoint(p);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
        public Ray ScreenPointToRay(Vector3 p)
        {
            float t = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            float x = (p.x / Screen.width * 2 - 1) * t * aspect, y = (p.y / Screen.height * 2 - 1) * t;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1));
        }
        /// <summary>
        /// Nothing is drawn and targetTexture is left untouched; Unity renders the camera's view on
        /// this call.
        /// </summary>
        public void Render() { }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera cam) => CalculateFrustumPlanes(cam.projectionMatrix * cam.worldToCameraMatrix);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
        {
            Plane P(float a, float b, float c, float d) { var n = new Vector3(a, b, c); float l = n.magnitude; return new Plane(n / l, d / l); }
            return new[]
            {
                P(m.m30 + m.m00, m.m31 + m.m01, m.m32 + m.m02, m.m33 + m.m03),
                P(m.m30 - m.m00, m.m31 - m.m01, m.m32 - m.m02, m.m33 - m.m03),
                P(m.m30 + m.m10, m.m31 + m.m11, m.m32 + m.m12, m.m33 + m.m13),
                P(m.m30 - m.m10, m.m31 - m.m11, m.m32 - m.m12, m.m33 - m.m13),
                P(m.m30 + m.m20, m.m31 + m.m21, m.m32 + m.m22, m.m33 + m.m23),
                P(m.m30 - m.m20, m.m31 - m.m21, m.m32 - m.m22, m.m33 - m.m23),
            };
        }
        public static void CalculateFrustumPlanes(Camera cam, Plane[] planes) { var p = CalculateFrustumPlanes(cam); Array.Copy(p, planes, Math.Min(6, planes.Length)); }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var p in planes)
            {
                Vector3 n = p.normal;
                float r = b.extents.x * MathF.Abs(n.x) + b.extents.y * MathF.Abs(n.y) + b.extents.z * MathF.Abs(n.z);
                if (p.GetDistanceToPoint(b.center) < -r) return false;
            }
            return true;
        }
    }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public class ParticleSystem : Component
    {
        bool m_playing = true;
        public bool isPlaying => m_playing;
        /// <summary>
        /// A paused system reports isStopped true in this stub; Unity reports a paused system as
        /// neither playing nor stopped.
        /// </summary>
        public bool isStopped => !m_playing;
        public void Play() { m_playing = true; }
        public void Stop() { m_playing = false; }
        public void Stop(bool withChildren) { m_playing = false; }
        /// <summary>
        /// Clear does nothing in this stub; Unity removes all live particles.
        /// </summary>
        public void Clear() { }
        public void Pause() { m_playing = false; }
        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        internal bool m_emit = true; internal float m_sim = 1f;
        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_emit; set => m_ps.m_emit = value; }
        }
        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public float simulationSpeed { get => m_ps.m_sim; set => m_ps.m_sim = value; }
        }
    }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { public bool emitting { get; set; } = true; }
    public class LineRenderer : Renderer { }

    public static class StaticBatchingUtility
    {
        /// <summary>What was combined: one entry per call, with the renderers it batched.</summary>
        public static readonly List<int> Batches = new List<int>();
        public static void Combine(GameObject root) => Combine(root.GetComponentsInChildren<MeshRenderer>().Select(r => r.gameObject).Distinct().ToArray(), root);
        public static void Combine(GameObject[] gos, GameObject root)
        {
            int n = 0;
            foreach (var g in gos)
                foreach (var r in g.GetComponents<MeshRenderer>())
                    if (!r.isPartOfStaticBatch && r.GetComponent<MeshFilter>()?.sharedMesh != null) { r.isPartOfStaticBatch = true; n++; }
            if (n > 0) { Batches.Add(n); Graphics.StaticBatches++; }
        }
    }

    /// <summary>Counts of what the frame would have drawn (no renderer here).</summary>
    public static class Graphics
    {
        public static int MeshDraws, Instances, LastMeshDraws, LastInstances, StaticBatches;
        public static long TotalInstanced;
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer) { MeshDraws++; Instances++; }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock b, ShadowCastingMode sc, bool rs) { MeshDraws++; Instances++; }
        public static void DrawMesh(Mesh mesh, Vector3 p, Quaternion q, Material mat, int layer) { MeshDraws++; Instances++; }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, Matrix4x4[] m, int count, MaterialPropertyBlock b, ShadowCastingMode sc, bool rs) { MeshDraws++; Instances += count; TotalInstanced += count; }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, Matrix4x4[] m, int count, MaterialPropertyBlock b) { MeshDraws++; Instances += count; TotalInstanced += count; }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, Matrix4x4[] m, int count) { MeshDraws++; Instances += count; TotalInstanced += count; }
        public static void DrawMeshInstanced(Mesh mesh, int sub, Material mat, List<Matrix4x4> m, MaterialPropertyBlock b, ShadowCastingMode sc, bool rs, int layer) { MeshDraws++; Instances += m.Count; TotalInstanced += m.Count; }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock b, bool castShadows, bool rs) { MeshDraws++; Instances++; }
        /// <summary>End of frame: keeps the frame's mesh draw counts.</summary>
        internal static void EndFrame()
        {
            LastMeshDraws = MeshDraws; LastInstances = Instances; MeshDraws = 0; Instances = 0;
        }
        /// <summary>A one-line summary of the drawing: the renderers the scene draws (static batches as one draw each),
        /// the shadow casters among all of them (batched ones too), the canvases, the last frame's mesh draws, and
        /// the meshes alive.</summary>
        public static string Summary()
        {
            int renderers = 0, casters = 0, batched = 0;
            foreach (var r in Object.FindObjectsOfType<Renderer>())
            {
                if (!r.enabled || r.forceRenderingOff) continue;
                if (r.shadowCastingMode != ShadowCastingMode.Off) casters++;
                if (r.isPartOfStaticBatch) { batched++; continue; }
                renderers++;
            }
            return $"draw: renderers {renderers} (shadow casters {casters}, static batched {batched} in {StaticBatches} batches), mesh draws {LastMeshDraws}, instances {LastInstances}, canvases {Object.FindObjectsOfType<Canvas>().Length}, meshes {Mesh.Live}";
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] m_data; internal bool m_done;
        public bool done => m_done;
        public bool hasError => false;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct => new Unity.Collections.NativeArray<T>(m_data);
    }

    public static class AsyncGPUReadback
    {
        static readonly List<(int frame, AsyncGPUReadbackRequest rq, Action<AsyncGPUReadbackRequest> cb)> s_pending = new List<(int, AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();
        public static AsyncGPUReadbackRequest Request(Texture src, int mip, TextureFormat fmt, Action<AsyncGPUReadbackRequest> callback)
        {
            // The request stores a zero-filled RGBA buffer the size of the source, whatever mip
            // and format are passed; Unity reads the texture's contents from the GPU.
            var rq = new AsyncGPUReadbackRequest { m_data = new byte[src.width * src.height * 4] };
            // The request completes only when Tick runs in a later frame, and the callback gets a
            // copy marked done, so the struct returned here still reports done as false.
            s_pending.Add((Time.frameCount, rq, callback));
            return rq;
        }
        /// <summary>Completes the requests of earlier frames with blank RGBA data.</summary>
        internal static void Tick()
        {
            foreach (var p in s_pending.Where(p => p.frame < Time.frameCount).ToList())
            {
                s_pending.Remove(p);
                var rq = p.rq; rq.m_done = true;
                try { p.cb?.Invoke(rq); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] m_data;
        public NativeArray(byte[] raw) { m_data = raw is T[] t ? t : new T[raw.Length]; }
        public int Length => m_data?.Length ?? 0;
        public T this[int i] { get => m_data[i]; set => m_data[i] = value; }
        public T[] ToArray() => (T[])m_data.Clone();
        public void CopyTo(T[] dst) => Array.Copy(m_data, dst, Math.Min(dst.Length, m_data.Length));
        public bool IsCreated => m_data != null;
        public void Dispose() { }
    }
}
