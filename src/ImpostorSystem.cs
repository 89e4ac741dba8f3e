/*
 * Renders distant players as impostors. TryInit clones one player's rig into a hidden, stripped
 * puppet and records walking loops at fixed speeds as per-frame bone poses; ride and action loops
 * are recorded later on demand. GetPart maps each skinned clothing mesh to a shared Part and
 * queues one bake job per loop. Tick works off those jobs within a time budget, baking one mesh
 * per frame. Build turns a player's renderers into PartInst entries with shared Looks and material
 * copies. Each frame, BeginFrame resets the batches, Compute picks loop and frame per player, and
 * Submit fills and draws the batches; Draw does all of this in one pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace MelteVan {
    // Clip-Impostor: Statt des ganzen Animationsgraphen wird EINE Haltung aus
    // EINMAL aufgenommenen Animationsschleifen dargestellt. Aus jedem Bild entsteht
    // für jede Teilfigur ein Gitter; alle Spieler mit derselben Haltung zeichnet EIN Aufruf.
    public class ImpostorSystem
    {
        /// <summary>
        /// Single shared instance; all state below lives in it, so there is exactly one puppet and
        /// one bake queue.
        /// </summary>
        public static ImpostorSystem I = new ImpostorSystem();
        /// <summary>
        /// Set only at the very end of a successful TryInit; most public entry points return early
        /// while it is false.
        /// </summary>
        public bool Ready;
        /// <summary>
        /// Holds the reason TryInit gave up, either a short message or the exception text; it stays
        /// null on success.
        /// </summary>
        public string Failed;

        // Eigene Animationsschleifen, je Geschwindigkeit aufgenommen
        public class Clip
        {
            public string Name = "";
            /// <summary>
            /// For walking loops this is the recorded value from s_speeds. Ride loops use -2 and
            /// action loops -1; Phase never compares those, because it only scans the first Loco
            /// entries.
            /// </summary>
            public float Speed;
            /// <summary>
            /// Seconds for one cycle; Phase advances a player's phase by dt divided by this.
            /// </summary>
            public float Length;
            /// <summary>
            /// Number of sampled frames: Frames (16) for walking and action loops, 8 for the ride
            /// loop.
            /// </summary>
            public int N;
            /// <summary>
            /// Indexed [frame][bone] with bone indices from m_bones; ApplyPose writes these local
            /// values back before each bake.
            /// </summary>
            public Vector3[][] Pos;
            public Quaternion[][] Rot;
            /// <summary>
            /// Indexed [frame][bone]: each bone's matrix in puppet space, used by Compute and Draw
            /// to hang rigid parts on a bone.
            /// </summary>
            public Matrix4x4[][] Mat;
        }
        /// <summary>
        /// Walking loops come first (indices 0 to Loco-1), followed by ride and action loops in
        /// recording order. These indices are stored in Part.Frames, Look.ByClip and st.ActionClip,
        /// so entries are never removed or reordered.
        /// </summary>
        public readonly List<Clip> Clips = new List<Clip>();
        /// <summary>
        /// Walking speeds to record. A player moving at 3 m/s gets the 4 m/s loop, since the
        /// distances are 3, 1.4, 1 and 4.
        /// </summary>
        static readonly float[] s_speeds = new float[] { 0f, 1.6f, 4f, 7f };
        /// <summary>
        /// Maps a trigger name to its clip index; a stored -1 caches a failed recording so it is
        /// not attempted again.
        /// </summary>
        readonly Dictionary<string, int> m_actions = new Dictionary<string, int>();
        /// <summary>
        /// Lets TryInit run its body at most once, even when that run fails.
        /// </summary>
        bool m_initTried;
        GameObject m_holder;
        Transform m_man;
        Animator m_manAnim;
        /// <summary>
        /// Every transform under the puppet, its root included, in GetComponentsInChildren order.
        /// An index into this array is the bone index used by Clip.Pos/Rot/Mat and PartInst.Bone.
        /// </summary>
        Transform[] m_bones;
        readonly Dictionary<string, Transform> m_byName = new Dictionary<string, Transform>();
        /// <summary>
        /// Maps a puppet transform to its index in m_bones, for BoneIndexFor.
        /// </summary>
        readonly Dictionary<Transform, int> m_index = new Dictionary<Transform, int>();
        /// <summary>
        /// The single renderer used for all baking; BeginBake swaps its mesh, bones and root bone
        /// for each part.
        /// </summary>
        SkinnedMeshRenderer m_bakeSmr;
        // Anzahl der Laufschleifen (die ersten Einträge in Clips)
        public int Loco;
        // Teile gleicher Kleidung benutzen dieselbe Figur
        public static long PartKeyShared;
        /// <summary>
        /// Parts keyed by StableKey, so equal clothing meshes on different players are baked only
        /// once.
        /// </summary>
        readonly Dictionary<string, Part> m_parts = new Dictionary<string, Part>();
        /// <summary>
        /// Cache from mesh instance ID to Part, consulted before the costlier StableKey lookup.
        /// </summary>
        readonly Dictionary<int, Part> m_partById = new Dictionary<int, Part>();
        /// <summary>
        /// Pending (part, clip index) bake jobs, processed in order by Tick.
        /// </summary>
        readonly Queue<KeyValuePair<Part, int>> m_queue = new Queue<KeyValuePair<Part, int>>();
        /// <summary>
        /// The job Tick is in the middle of. It is kept across calls, so one loop can be baked over
        /// several frames.
        /// </summary>
        int m_bakeClip;
        int m_bakeFrame;
        Part m_baking;
        /// <summary>
        /// Number of parts whose walking loops are all baked.
        /// </summary>
        int m_ready;
        /// <summary>
        /// Limits the BeginBake diagnostics to the first eight parts.
        /// </summary>
        int m_debugParts;

        public int PartCount { get { return m_parts.Count; } }
        public int PartsReady { get { return m_ready; } }

        /// <summary>
        /// One shared clothing mesh and its baked frames. The Src* fields hold the first renderer's
        /// bone setup until BeginBake maps it onto the puppet and clears them. Frames[clip][frame]
        /// holds the baked meshes, and Done[clip] tells whether that loop is complete.
        /// </summary>
        public class Part
        {
            public Mesh Src;
            public SkinnedMeshRenderer SrcSmr;
            public Transform[] SrcBones;
            public Transform SrcRoot;
            public Transform[] ManBones;
            public Transform ManRoot;
            public readonly List<Mesh[]> Frames = new List<Mesh[]>();
            public readonly List<bool> Done = new List<bool>();
            /// <summary>
            /// True only once every walking loop is baked; ride and action loops are tracked
            /// through Done alone.
            /// </summary>
            public bool Ready;
            public bool Failed;
            /// <summary>
            /// Set when GetPart enqueues the part's loops and cleared when a bake fails. It stays
            /// true after success, so EnsureRideClip and ActionClip still enqueue new loops for the
            /// part.
            /// </summary>
            public bool Queued;
            public int SubCount;
        }


        /// <summary>
        /// Builds the puppet from the first player passed in. The order matters: the holder stays
        /// inactive while the copy is stripped and the bake renderer is added, the bones are
        /// indexed, and only then is the holder activated and the Animator reset. Record depends on
        /// both the indexed bones and the rebound Animator.
        /// </summary>
        public void TryInit(Player src)
        {
            if (m_initTried || src == null) return;
            // Set before the try block, so a failed attempt is never repeated.
            m_initTried = true;
            try
            {
                Animator srcAnim = src.GetComponentInChildren<Animator>();
                if (srcAnim == null || srcAnim.runtimeAnimatorController == null)
                {
                    // A player without an Animator or controller cannot be recorded, so Ready
                    // stays false.
                    Failed = "kein Animator"; return;
                }
                m_holder = new GameObject("MelteVan_Puppe");
                UnityEngine.Object.DontDestroyOnLoad(m_holder);
                // The holder is created inactive so the copied components do not start up before
                // Strip removes them.
                m_holder.SetActive(false);
                // Places the puppet at a fixed point far below the origin.
                m_holder.transform.position = new Vector3(0f, -5000f, 0f);
                GameObject man = UnityEngine.Object.Instantiate(srcAnim.gameObject, m_holder.transform, false);
                man.name = "Puppe";
                m_man = man.transform;
                // The puppet root sits at the holder's origin with no rotation, so puppet space
                // and holder space coincide.
                m_man.localPosition = Vector3.zero;
                m_man.localRotation = Quaternion.identity;
                Strip(man);
                m_manAnim = man.GetComponent<Animator>();
                // Every copied renderer is forced off; the puppet is only sampled and never drawn.
                foreach (Renderer r in man.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;

                var backform = new GameObject("Backform");
                backform.transform.SetParent(m_man, false);
                m_bakeSmr = backform.AddComponent<SkinnedMeshRenderer>();
                m_bakeSmr.forceRenderingOff = true;
                m_bakeSmr.updateWhenOffscreen = true;

                // Bones are indexed after Strip and after the Backform child is added, so m_bones
                // also contains the Backform transform.
                IndexBones();
                m_holder.SetActive(true);

                // With no root motion, the root does not drift while loops are sampled. Rebind
                // plus a zero-length Update settles the default pose. Disabling the Animator
                // afterwards means it advances only through the manual Update calls in Record,
                // EnsureRideClip and ActionClip.
                m_manAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                m_manAnim.updateMode = AnimatorUpdateMode.Normal;
                m_manAnim.applyRootMotion = false;
                m_manAnim.keepAnimatorStateOnDisable = true;
                m_manAnim.Rebind();
                m_manAnim.Update(0f);
                m_manAnim.enabled = false;

                // Logs every parameter name and type for diagnosis.
                var pars = new System.Text.StringBuilder("Impostor: Animator-Parameter: ");
                foreach (AnimatorControllerParameter p in m_manAnim.parameters)
                    pars.Append(p.name).Append('(').Append(p.type).Append(") ");
                CrowdPlugin.Log.LogInfo(pars.ToString());
                // Each speed yields one Clip, so Loco equals s_speeds.Length (4) once this loop
                // finishes.
                foreach (float sp in s_speeds) Clips.Add(Record(sp));
                Loco = Clips.Count;
                var trig = new System.Text.StringBuilder("Impostor: Trigger: ");
                foreach (AnimatorControllerParameter p in m_manAnim.parameters)
                    if (p.type == AnimatorControllerParameterType.Trigger)
                        trig.Append(p.name).Append(' ');
                CrowdPlugin.Log.LogInfo(trig.ToString());
                // Ready is set last, so a throw anywhere above leaves it false and stores the
                // message in Failed.
                Ready = true;
                CrowdPlugin.Log.LogInfo("Impostor: Puppe fertig, " + m_bones.Length + " Knochen, Zyklen "
                    + string.Join(", ", Clips.ConvertAll(c => c.Speed + "m/s " + c.Length.ToString("0.00") + "s").ToArray()));
            }
            catch (Exception e)
            {
                Failed = e.Message;
                CrowdPlugin.Log.LogWarning("Impostor: Puppe fehlgeschlagen: " + e);
            }
        }

        /// <summary>
        /// Removes every component except transforms, renderers, mesh filters and the root
        /// Animator. Three passes are used because DestroyImmediate refuses a component that
        /// another component still requires; once the dependent is gone, a later pass can remove
        /// it. Particle renderers are then removed by type name.
        /// </summary>
        static void Strip(GameObject go)
        {
            for (int pass = 0; pass < 3; pass++)
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    // Missing-script entries come back as null and are skipped.
                    if (c == null || c is Transform || c is Renderer || c is MeshFilter) continue;
                    if (c is Animator && c.gameObject == go) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.GetType().Name == "ParticleSystemRenderer")
                    try { UnityEngine.Object.DestroyImmediate(r); } catch { }
        }

        void IndexBones()
        {
            Transform[] all = m_man.GetComponentsInChildren<Transform>(true);
            m_bones = all;
            m_byName.Clear(); m_index.Clear();
            for (int i = 0; i < all.Length; i++)
            {
                // With duplicate names the first transform in hierarchy order wins, so every name
                // lookup resolves to that transform.
                if (!m_byName.ContainsKey(all[i].name)) m_byName[all[i].name] = all[i];
                m_index[all[i]] = i;
            }
        }

        /// <summary>
        /// Hash of the speed parameter that drives the walking loops.
        /// </summary>
        static readonly int s_fwd = Animator.StringToHash("forward_speed");

        /// <summary>
        /// Resets every float and int to 0 and every bool to false, except onGround, which is set
        /// true, so each recording starts from the same inputs. Triggers are left untouched.
        /// Afterwards forward_speed is set to the requested speed and animation_speed to 1.
        /// </summary>
        void SetParams(float speed)
        {
            foreach (AnimatorControllerParameter p in m_manAnim.parameters)
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: m_manAnim.SetFloat(p.nameHash, 0f); break;
                    case AnimatorControllerParameterType.Int: m_manAnim.SetInteger(p.nameHash, 0); break;
                    case AnimatorControllerParameterType.Bool: m_manAnim.SetBool(p.nameHash, p.name == "onGround"); break;
                }
            m_manAnim.SetFloat(s_fwd, speed);
            m_manAnim.SetFloat("animation_speed", 1f);
        }

        // Eine Schleife aufnehmen: Frames Bilder über die Länge des Zustands,
        // den die Puppe nach dem Einspielen erreicht (höchstens 3 s).
        Clip Record(float speed)
        {
            SetParams(speed);
            var c = new Clip { Speed = speed };
            // Thirty 0.1 s steps (3 s in total) let the state machine settle into the state for
            // this speed before its length is read.
            for (int i = 0; i < 30; i++)                 // einspielen
            {
                m_manAnim.Update(0.1f);
            }
            // The length of the current state on layer 0 becomes the loop length, so the samples
            // span one cycle.
            float len = m_manAnim.GetCurrentAnimatorStateInfo(0).length;
            // NaN or anything under 0.3 s falls back to 1 s. Anything over 3 s is capped, so a 5 s
            // state becomes 3 s and only part of its cycle is sampled.
            if (float.IsNaN(len) || len < 0.3f) len = 1f;
            if (len > 3f) len = 3f;
            c.Length = len;
            c.N = Frames;
            c.Pos = new Vector3[Frames][]; c.Rot = new Quaternion[Frames][]; c.Mat = new Matrix4x4[Frames][];
            // Read once; with root motion off, the puppet root stays put while sampling.
            var toMan = m_man.worldToLocalMatrix;
            for (int f = 0; f < Frames; f++)
            {
                // For a 1.2 s state and 16 frames, each step is 0.075 s. The first sample is taken
                // after the first step, not at time zero.
                m_manAnim.Update(len / Frames);
                var p = new Vector3[m_bones.Length]; var q = new Quaternion[m_bones.Length]; var m = new Matrix4x4[m_bones.Length];
                for (int b = 0; b < m_bones.Length; b++)
                {
                    p[b] = m_bones[b].localPosition; q[b] = m_bones[b].localRotation;
                    // Bone-to-puppet matrix, independent of where the holder sits in the world.
                    m[b] = toMan * m_bones[b].localToWorldMatrix;
                }
                c.Pos[f] = p; c.Rot[f] = q; c.Mat[f] = m;
            }
            return c;
        }

        /// <summary>
        /// Writes one recorded frame back into the puppet so m_bakeSmr can bake it. The loop is
        /// bounded by both array lengths.
        /// </summary>
        void ApplyPose(Clip c, int f)
        {
            Vector3[] fp = c.Pos[f]; Quaternion[] fq = c.Rot[f];
            for (int b = 0; b < fp.Length && b < m_bones.Length; b++)
            {
                // The puppet root is skipped so it stays at the holder origin, and null
                // (destroyed) transforms are skipped too.
                if (m_bones[b] == null || m_bones[b] == m_man) continue;
                m_bones[b].localPosition = fp[b];
                m_bones[b].localRotation = fq[b];
            }
        }

        // Knochen, die es in der Puppe nicht gibt, werden unter dem nächsten
        // gleichnamigen Vorfahren mit derselben relativen Lage nachgebildet.
        Transform MapBone(Transform b)
        {
            if (b == null) return null;
            Transform hit;
            // A bone whose name exists in the puppet is used directly; matching goes by name only.
            if (m_byName.TryGetValue(b.name, out hit)) return hit;
            Transform p = b.parent;
            while (p != null && !m_byName.ContainsKey(p.name)) p = p.parent;
            if (p == null) return null;
            Transform pm = m_byName[p.name];
            var go = new GameObject(b.name);
            go.transform.SetParent(pm, false);
            // Takes the bone's pose relative to that ancestor in the source rig and rebuilds it
            // under the matching puppet bone, so it follows that bone; scale is not copied.
            Matrix4x4 rel = p.worldToLocalMatrix * b.localToWorldMatrix;
            go.transform.localPosition = rel.GetColumn(3);
            go.transform.localRotation = rel.rotation;
            // Registering the new bone by name lets later parts reuse it instead of creating
            // another.
            m_byName[b.name] = go.transform;
            return go.transform;
        }

        // Schlüssel für gleiche Geometrie aus verschiedenen Instanzen
        // (name + vertexCount + subMeshCount + bindposeCount + bounds).
        static string StableKey(Mesh m)
        {
            // Strips the "(Clone)" and " Instance" suffixes, so copies of one mesh get the same
            // name field.
            string n = m.name ?? ""; n = n.Replace("(Clone)", "").Replace(" Instance", "").Trim();
            Vector3 b = m.bounds.size;
            // If reading bindposeCount throws, 0 is used instead.
            int bp = 0; try { bp = m.bindposeCount; } catch { }
            // Bounds are rounded to thousandths. For example, "Shirt (Clone)" with 800 vertices, 2
            // submeshes, 30 bindposes and size 0.5123 x 1 x 0.2 gives
            // "Shirt|800|2|30|512,1000,200".
            return n + "|" + m.vertexCount + "|" + m.subMeshCount + "|" + bp
                + "|" + Mathf.RoundToInt(b.x * 1000f) + "," + Mathf.RoundToInt(b.y * 1000f) + "," + Mathf.RoundToInt(b.z * 1000f);
        }

        static readonly Dictionary<int, string> s_meshNames = new Dictionary<int, string>();
        /// <summary>
        /// Builds a diagnostics line: the top 12 parts by number of Looks, and the top 12 material
        /// names by number of cached copies.
        /// </summary>
        public string LookStats()
        {
            var lm = new Dictionary<string, int>(); // Teil -> wie viele Kleidungs-Looks
            var mat = new Dictionary<string, int>(); // Materialname -> wie viele davon
            foreach (string k in m_looks.Keys)
            {
                // The first key field is the mesh instance ID, negated for rigid meshes; where a
                // name was recorded for it, the name replaces the number.
                string part = k.Split('|')[0];
                int id;
                string nm;
                if (int.TryParse(part, out id) && s_meshNames.TryGetValue(id, out nm)) part = nm;
                int v; lm.TryGetValue(part, out v); lm[part] = v + 1;
            }
            foreach (string k in m_matCache.Keys)
            {
                string[] pe = k.Split('|');
                // Material cache keys carry the material name as their second field (see Sig).
                string name = pe.Length > 1 ? pe[1] : k;
                int v; mat.TryGetValue(name, out v); mat[name] = v + 1;
            }
            var byPart = new List<KeyValuePair<string, int>>(lm); byPart.Sort((a, b) => b.Value.CompareTo(a.Value));
            var byMatName = new List<KeyValuePair<string, int>>(mat); byMatName.Sort((a, b) => b.Value.CompareTo(a.Value));
            var s = new System.Text.StringBuilder("Looks je Teil: ");
            for (int i = 0; i < Math.Min(12, byPart.Count); i++) s.Append(byPart[i].Key).Append('=').Append(byPart[i].Value).Append(' ');
            s.Append("| Materialien je Name: ");
            for (int i = 0; i < Math.Min(12, byMatName.Count); i++) s.Append(byMatName[i].Key).Append('=').Append(byMatName[i].Value).Append(' ');
            return s.ToString();
        }
        // Ein Look ist das gebackene Kleidungsteil mit seinen Materialien; gleicher Look = gleiches Kleidungsteil UND Materialien
        Look LookFor(PartInst pi)
        {
            // Der Name dient nur der Statistik.
            try { var idm = pi.P != null ? pi.P.Src.GetInstanceID() : -pi.Rigid.GetInstanceID();
                // Records a name once per ID; any exception is ignored, since the name only feeds
                // LookStats.
                if (!s_meshNames.ContainsKey(idm)) s_meshNames[idm] = (pi.P != null ? "S:" : "R:") + (pi.P != null ? pi.P.Src.name : pi.Rigid.name); } catch { }
            var sb = new System.Text.StringBuilder();
            // The key is the mesh instance ID (negated for rigid parts), the layer and each
            // material's instance ID (0 for null). Players wearing the same part with the same
            // material copies get the same Look and therefore share its batches.
            sb.Append(pi.P != null ? pi.P.Src.GetInstanceID() : -pi.Rigid.GetInstanceID()).Append('|').Append(pi.Layer);
            foreach (Material m in pi.Mats) sb.Append('|').Append(m != null ? m.GetInstanceID() : 0);
            string key = sb.ToString();
            // Looks are created on demand and never removed.
            Look l; if (!m_looks.TryGetValue(key, out l)) { l = new Look(); m_looks[key] = l; }
            return l;
        }
        readonly Dictionary<string, Look> m_looks = new Dictionary<string, Look>();
        public int StatLooks { get { return m_looks.Count; } }
        public int StatMats { get { return m_matCache.Count; } }
        /// <summary>
        /// Accumulate bake and draw time across all calls; nothing here resets them.
        /// </summary>
        public readonly Stopwatch SwBake = new Stopwatch();
        public readonly Stopwatch SwDraw = new Stopwatch();
        /// <summary>
        /// Material names already warned about, so each warning is logged once.
        /// </summary>
        readonly HashSet<string> m_loggedErr = new HashSet<string>();

        // Normalen nach oben neigen (-crowd_impnormal, 0 = aus).
        public static float NormalUp = ParseUp();
        /// <summary>
        /// Reads -crowd_impnormal through CrowdBench.Arg, with "0.7" as the default text; an
        /// unparsable value also yields 0.7. Invariant culture keeps "0.5" parsing the same in
        /// every locale.
        /// </summary>
        static float ParseUp()
        {
            try { return float.Parse(CrowdBench.Arg("-crowd_impnormal", "0.7"), CultureInfo.InvariantCulture); }
            catch { return 0.7f; }
        }
        /// <summary>
        /// Blends each normal toward straight up and renormalizes. With NormalUp 0.7, k is 0.3, so
        /// (1,0,0) becomes (0.3,0.7,0), normalized to about (0.394,0.919,0).
        /// </summary>
        public static void FlattenNormals(Mesh m)
        {
            if (NormalUp <= 0f || m == null) return;
            Vector3[] n = m.normals;
            // Meshes without normals are left unchanged.
            if (n == null || n.Length == 0) return;
            float k = 1f - NormalUp;
            for (int i = 0; i < n.Length; i++)
            {
                Vector3 v = n[i];
                n[i] = new Vector3(v.x * k, v.y * k + NormalUp, v.z * k).normalized;
            }
            m.normals = n;
        }

        // Starrteile: lesbare Gitter werden kopiert und mit geneigten Normalen versehen;
        // unlesbare bleiben und werden später aufgehellt gezeichnet.
        readonly Dictionary<Mesh, Mesh> m_flatRigid = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Unreadable rigid meshes; batches using them get Bright and are drawn with BrightMpb.
        /// </summary>
        public static readonly HashSet<Mesh> Unflat = new HashSet<Mesh>();
        /// <summary>
        /// Returns a readable mesh's copy with flattened normals, or the source itself when it is
        /// unreadable, when flattening is off or when the copy fails.
        /// </summary>
        Mesh Flat(Mesh src)
        {
            if (src == null || NormalUp <= 0f) return src;
            Mesh f;
            if (m_flatRigid.TryGetValue(src, out f)) return f;
            f = src;
            try
            {
                if (!src.isReadable)
                {
                    RigidNotReadable++;
                    Unflat.Add(src);
                    CrowdPlugin.Log.LogInfo("Impostor: Starrteil nicht lesbar: " + src.name);
                }
                if (src.isReadable)
                {
                    RigidFlat++;
                    // Instantiate copies the mesh, so the shared original keeps its own normals.
                    f = UnityEngine.Object.Instantiate(src);
                    FlattenNormals(f);
                    // Passing true uploads the copy and drops its CPU-side data.
                    f.UploadMeshData(true);
                }
            }
            catch { f = src; }
            m_flatRigid[src] = f;
            return f;
        }
        public static int RigidFlat, RigidNotReadable;

        // Reit-Haltung: bei Bedarf aufgenommen.
        public int RideClip = -1;
        bool m_rideTried;
        /// <summary>
        /// Records the ride loop at most once (m_rideTried), only when Ready and fewer than 40
        /// clips exist. attach_lox is set, the pose settles for 1.5 s, and 8 frames are taken 0.25
        /// s apart to cover the 2 s Length.
        /// </summary>
        public int EnsureRideClip()
        {
            if (RideClip >= 0 || m_rideTried || !Ready || Clips.Count >= 40) return RideClip;
            m_rideTried = true;
            try
            {
                SetParams(0f);
                m_manAnim.SetBool("attach_lox", true);
                for (int i = 0; i < 15; i++) m_manAnim.Update(0.1f);
                var c = new Clip { Name = "ride", Speed = -2f, Length = 2f, N = 8 };
                c.Pos = new Vector3[8][]; c.Rot = new Quaternion[8][]; c.Mat = new Matrix4x4[8][];
                var toMan = m_man.worldToLocalMatrix;
                for (int f = 0; f < 8; f++)
                {
                    m_manAnim.Update(0.25f);
                    var p = new Vector3[m_bones.Length]; var q = new Quaternion[m_bones.Length]; var m = new Matrix4x4[m_bones.Length];
                    for (int b = 0; b < m_bones.Length; b++)
                    {
                        p[b] = m_bones[b].localPosition; q[b] = m_bones[b].localRotation;
                        m[b] = toMan * m_bones[b].localToWorldMatrix;
                    }
                    c.Pos[f] = p; c.Rot[f] = q; c.Mat[f] = m;
                }
                // Clearing the bool and running 1 s more takes the puppet out of the ride state
                // before any later recording.
                m_manAnim.SetBool("attach_lox", false);
                for (int i = 0; i < 10; i++) m_manAnim.Update(0.1f);
                int addedAt = Clips.Count;
                Clips.Add(c);
                // Ready or queued parts get a job for the new clip. Parts queued later pick it up
                // from GetPart's loop over Clips.Count, and failed parts are skipped.
                foreach (Part part in m_parts.Values)
                {
                    if (part.Failed) continue;
                    if (part.Ready || part.Queued)
                        m_queue.Enqueue(new KeyValuePair<Part, int>(part, addedAt));
                }
                // Set only after the clip and its jobs exist; after a throw it stays -1, and
                // m_rideTried prevents another attempt.
                RideClip = addedAt;
                CrowdPlugin.Log.LogInfo("Impostor: Reit-Haltung aufgenommen");
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Impostor: Reit-Haltung: " + e.Message);
            }
            return RideClip;
        }

        // Eigene Bewegungen: für jeden bisher nicht genutzten Trigger wird eine
        // eigene Schleife aufgenommen und für alle Teile nachgebacken.
        public int ActionClip(string name)
        {
            if (!Ready || String.IsNullOrEmpty(name)) return -1;
            int c;
            // Cached results include -1 for failures, so a failing trigger is tried only once.
            if (m_actions.TryGetValue(name, out c)) return c;
            // At most 40 clips. Past that, -1 is returned without caching, so a later call checks
            // again.
            if (Clips.Count >= 40) return -1;
            try
            {
                SetParams(0f);
                // One second at speed 0 makes every action start from standing.
                for (int i = 0; i < 10; i++) m_manAnim.Update(0.1f);
                m_manAnim.SetTrigger(name);
                // A 0.02 s step lets the trigger take effect before sampling. Then 16 frames are
                // taken across 1.1 s, about 0.069 s apart.
                m_manAnim.Update(0.02f);
                var clip = new Clip { Name = name, Speed = -1f, Length = 1.1f, N = Frames };
                clip.Pos = new Vector3[Frames][]; clip.Rot = new Quaternion[Frames][]; clip.Mat = new Matrix4x4[Frames][];
                var toMan = m_man.worldToLocalMatrix;
                for (int f = 0; f < Frames; f++)
                {
                    m_manAnim.Update(1.1f / Frames);
                    var p = new Vector3[m_bones.Length]; var q = new Quaternion[m_bones.Length]; var m = new Matrix4x4[m_bones.Length];
                    for (int b = 0; b < m_bones.Length; b++)
                    {
                        p[b] = m_bones[b].localPosition; q[b] = m_bones[b].localRotation;
                        m[b] = toMan * m_bones[b].localToWorldMatrix;
                    }
                    clip.Pos[f] = p; clip.Rot[f] = q; clip.Mat[f] = m;
                }
                // Resetting the trigger keeps an unconsumed one from leaking into the next
                // recording.
                m_manAnim.ResetTrigger(name);
                int ci = Clips.Count;
                Clips.Add(clip);
                m_actions[name] = ci;
                foreach (Part part in m_parts.Values)
                {
                    if (part.Failed) continue;
                    if (part.Ready || part.Queued)
                        m_queue.Enqueue(new KeyValuePair<Part, int>(part, ci));
                }
                CrowdPlugin.Log.LogInfo("Impostor: neue Bewegung aufgenommen: " + name);
                return ci;
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Impostor: Bewegung " + name + ": " + e.Message);
                // Caches the failure so the trigger is not recorded again.
                m_actions[name] = -1;
                return -1;
            }
        }
        // Eine Bewegung darf erst gezeigt werden, wenn alle gehäuteten Teile für sie gebacken sind.
        public bool ClipReady(List<PartInst> parts, int clip)
        {
            if (clip < 0) return false;
            foreach (PartInst pi in parts)
                if (pi.P != null && (pi.P.Done.Count <= clip || !pi.P.Done[clip])) return false;
            return true;
        }

        // Backt im Zeitbudget ausstehende (Teil, Schleife)-Paare Bild für Bild.
        public void Tick(float budgetMs)
        {
            if (!Ready) return;
            SwBake.Start();
            var sw = Stopwatch.StartNew();
            try
            {
                while (sw.Elapsed.TotalMilliseconds < budgetMs)
                {
                    if (m_baking == null)
                    {
                        if (m_queue.Count == 0) break;
                        KeyValuePair<Part, int> w = m_queue.Dequeue();
                        m_baking = w.Key; m_bakeClip = w.Value; m_bakeFrame = 0;
                        // Failed parts, and parts whose bones cannot be set up, are dropped with
                        // Queued cleared. Their remaining jobs are discarded one by one by this
                        // same check. A Ready part only loses this job and keeps its walking loops.
                        if (m_baking.Failed || !BeginBake(m_baking)) { m_baking.Failed = !m_baking.Ready; m_baking.Queued = false; m_baking = null; continue; }
                        // Pads Frames and Done up to this clip index so it can be addressed.
                        while (m_baking.Frames.Count <= m_bakeClip) { m_baking.Frames.Add(null); m_baking.Done.Add(false); }
                        m_baking.Frames[m_bakeClip] = new Mesh[Clips[m_bakeClip].N];
                    }
                    Clip c = Clips[m_bakeClip];
                    // Poses the puppet with this frame, then bakes m_bakeSmr, which BeginBake has
                    // loaded with this part's mesh and mapped bones.
                    ApplyPose(c, m_bakeFrame);
                    var mesh = new Mesh();
                    m_bakeSmr.BakeMesh(mesh, true);
                    // Normals are edited while the fresh mesh is still readable;
                    // UploadMeshData(true) below drops the CPU copy.
                    FlattenNormals(mesh);
                    mesh.RecalculateBounds();
                    mesh.UploadMeshData(true);
                    m_baking.Frames[m_bakeClip][m_bakeFrame] = mesh;
                    m_bakeFrame++;
                    if (m_bakeFrame >= c.N)
                    {
                        m_baking.Done[m_bakeClip] = true;
                        bool walkDone = true;
                        // Ready requires every walking clip to be Done. For example, finishing
                        // clip 3 while clips 0 to 2 are done makes the part Ready and counts it in
                        // m_ready exactly once.
                        for (int cj = 0; cj < Loco; cj++) if (cj >= m_baking.Done.Count || !m_baking.Done[cj]) walkDone = false;
                        if (walkDone && !m_baking.Ready) { m_baking.Ready = true; m_ready++; }
                        m_baking = null;
                    }
                }
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Impostor: Backen fehlgeschlagen: " + e.Message);
                // An exception marks the current part failed, unless it is Ready, and abandons its
                // job; the loop does not resume in this call.
                if (m_baking != null) { m_baking.Failed = !m_baking.Ready; m_baking.Queued = false; m_baking = null; }
            }
            SwBake.Stop();
        }

        // Knochen des Teils einmalig auf die Puppe abbilden und die Backform damit bestücken.
        bool BeginBake(Part p)
        {
            if (p.ManBones == null)
            {
                if (p.SrcSmr == null || p.SrcBones == null) return false;
                var bones = new Transform[p.SrcBones.Length];
                int direct = 0, added = 0, missing = 0;
                for (int i = 0; i < bones.Length; i++)
                {
                    bool known = p.SrcBones[i] != null && m_byName.ContainsKey(p.SrcBones[i].name);
                    bones[i] = MapBone(p.SrcBones[i]);
                    // Bones that cannot be placed are bound to the puppet root, so their vertices
                    // follow the root.
                    if (bones[i] == null) { bones[i] = m_man; missing++; }
                    else if (known) direct++;
                    else added++;
                }
                if (m_debugParts++ < 8)
                    CrowdPlugin.Log.LogInfo("Impostor: backe " + p.Src.name + " verts=" + p.Src.vertexCount + " subs=" + p.Src.subMeshCount
                        + " Knochen direkt/neu/fehlt " + direct + "/" + added + "/" + missing
                        + " root=" + (p.SrcRoot != null ? p.SrcRoot.name : "-") + " bindposes=" + p.Src.bindposes.Length);
                p.ManBones = bones;
                p.ManRoot = MapBone(p.SrcRoot) ?? m_man;
                // Once mapped, the source references are dropped, so the part no longer holds on
                // to the first player's renderer and bones.
                p.SrcSmr = null;
                p.SrcBones = null;
                p.SrcRoot = null;
            }
            // Src is null when its mesh was destroyed; GetPart attaches a replacement.
            if (p.Src == null) return false;
            m_bakeSmr.sharedMesh = p.Src;
            m_bakeSmr.bones = p.ManBones;
            m_bakeSmr.rootBone = p.ManRoot;
            return true;
        }

        public int BoneIndexFor(Transform t)
        {
            for (Transform a = t; a != null; a = a.parent)
            {
                Transform hit;
                int idx;
                if (m_byName.TryGetValue(a.name, out hit) && m_index.TryGetValue(hit, out idx)) return idx;
            }
            return -1;
        }

        /// <summary>
        /// Looks up the shared Part for a renderer's mesh, first by instance ID and then by
        /// StableKey. A new Part captures that renderer's bones for the later bake.
        /// </summary>
        public Part GetPart(SkinnedMeshRenderer smr)
        {
            Mesh m = smr.sharedMesh;
            if (m == null) return null;
            int id = m.GetInstanceID();
            Part p;
            if (!m_partById.TryGetValue(id, out p))
            {
                string key = StableKey(m);
                if (!m_parts.TryGetValue(key, out p))
                {
                    p = new Part { Src = m, SrcSmr = smr, SrcBones = smr.bones, SrcRoot = smr.rootBone, SubCount = m.subMeshCount };
                    m_parts[key] = p;
                }
                else { PartKeyShared++; }
                // Once the ID cache passes 50000 entries it is cleared entirely; the Parts remain
                // in m_parts and are found again through StableKey.
                if (m_partById.Count > 50000) m_partById.Clear();
                m_partById[id] = p;
            }
            // If the shared source mesh was destroyed, this mesh takes its place, and a failed
            // part that never became Ready gets another try.
            if (p.Src == null)
            {
                p.Src = m;
                if (p.Failed && !p.Ready) p.Failed = false;
            }
            // The first request for an unready part queues one job per existing clip; Queued
            // prevents queuing twice.
            if (!p.Ready && !p.Failed && !p.Queued)
            {
                // SrcSmr is null after BeginBake has mapped the bones, or when it was never set;
                // in that case it is refilled from this renderer.
                if (p.SrcSmr == null) { p.SrcSmr = smr; p.SrcBones = smr.bones; p.SrcRoot = smr.rootBone; }
                p.Queued = true;
                for (int clip = 0; clip < Clips.Count; clip++) m_queue.Enqueue(new KeyValuePair<Part, int>(p, clip));
            }
            return p;
        }

        /// <summary>
        /// One drawable piece of one player. It is either a skinned Part (P set, Bone -1) or a
        /// rigid mesh in Rigid, attached to puppet bone Bone with Offset as its placement in that
        /// bone's space.
        /// </summary>
        public class PartInst
        {
            public Part P;
            public Mesh Rigid;
            public int Bone;
            public Matrix4x4 Offset;
            public Material[] Mats;
            public int Layer;
            public Look L;
            /// <summary>
            /// Number of submeshes drawn: the smaller of the mesh's submesh count and its material
            /// count.
            /// </summary>
            public int SubCount;
        }

        /// <summary>
        /// Rebuilds outParts from a player's renderers. It returns true only when every skinned
        /// part is baked and at least one part exists; otherwise it returns false, possibly with a
        /// partial list.
        /// </summary>
        public bool Build(CrowdLod.PState st, List<PartInst> outParts)
        {
            outParts.Clear();
            if (!Ready || st.P == null || st.Anim == null) return false;
            Transform root = st.Anim.transform;
            bool allDone = true;
            foreach (Renderer r in st.Rends)
            {
                if (r == null || !r.enabled) continue;
                // Renderers under an inactive object are skipped (see ActiveBelow).
                if (!ActiveBelow(r.transform, st.P.transform)) continue;
                var sk = r as SkinnedMeshRenderer;
                // Skinned renderers with no bindposes or at most one bone are drawn as rigid
                // meshes instead of being baked.
                if (sk != null && (sk.sharedMesh == null || sk.sharedMesh.bindposes.Length == 0 || sk.bones.Length <= 1))
                {
                    // Starrteil (Tasche, Wimpel): am nächsten bekannten Knochen angehängt
                    if (sk.sharedMesh == null) continue;
                    // The anchor is the nearest ancestor whose name the puppet knows.
                    int bi = BoneIndexFor(r.transform);
                    if (bi < 0) continue;
                    Transform anchor = r.transform;
                    while (anchor != null && anchor.name != m_bones[bi].name) anchor = anchor.parent;
                    if (anchor == null) continue;
                    outParts.Add(new PartInst
                    {
                        Rigid = Flat(sk.sharedMesh),
                        Bone = bi,
                        Offset = anchor.worldToLocalMatrix * r.transform.localToWorldMatrix,
                        Mats = MapMats(r), Layer = r.gameObject.layer
                    });
                    continue;
                }
                if (sk != null)
                {
                    Part p = GetPart(sk);
                    if (p == null || p.Failed) continue;
                    // An unready part is left out and marks the whole result as incomplete.
                    if (!p.Ready) { allDone = false; continue; }
                    outParts.Add(new PartInst { P = p, Bone = -1, Mats = MapMats(r), Layer = r.gameObject.layer });
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    int bi = BoneIndexFor(r.transform);
                    if (bi < 0) continue;
                    Transform anchor = r.transform;
                    while (anchor != null && anchor.name != m_bones[bi].name) anchor = anchor.parent;
                    if (anchor == null) continue;
                    outParts.Add(new PartInst
                    {
                        Rigid = Flat(mf.sharedMesh),
                        Bone = bi,
                        Offset = anchor.worldToLocalMatrix * r.transform.localToWorldMatrix,
                        Mats = MapMats(r), Layer = r.gameObject.layer
                    });
                }
            }
            foreach (PartInst pi in outParts)
            {
                pi.L = LookFor(pi);
                Mesh sm = pi.P != null ? pi.P.Src : pi.Rigid;
                // For example, a mesh with 3 submeshes and 2 materials gets SubCount 2.
                pi.SubCount = Mathf.Min(sm != null ? sm.subMeshCount : 0, pi.Mats.Length);
            }
            return allDone && outParts.Count > 0;
        }

        /// <summary>
        /// Checks that every object from t up to root (root excluded) is active. An inactive object
        /// is tolerated only if it has an Animator and is a direct child of root.
        /// </summary>
        static bool ActiveBelow(Transform t, Transform root)
        {
            while (t != null && t != root)
            {
                if (!t.gameObject.activeSelf)
                {
                    if (t.GetComponent<Animator>() == null || t.parent != root) return false;
                }
                t = t.parent;
            }
            return true;
        }

        readonly Dictionary<string, Material> m_matCache = new Dictionary<string, Material>();
        readonly MaterialPropertyBlock m_mpb = new MaterialPropertyBlock();
        static readonly int s_skinColor = Shader.PropertyToID("_SkinColor");

        /// <summary>
        /// Replaces each material with a cached, instancing-enabled copy keyed by Sig. Null slots
        /// stay null, and Compute then skips their submesh.
        /// </summary>
        Material[] MapMats(Renderer r)
        {
            Material[] src = r.sharedMaterials;
            var dst = new Material[src.Length];
            Color? drape = null;
            // A non-default _SkinColor in the renderer's property block is taken as drape; it is
            // baked into the copy and becomes part of its key.
            if (r.HasPropertyBlock())
            {
                r.GetPropertyBlock(m_mpb);
                Color skin = m_mpb.GetColor(s_skinColor);
                if (skin != default(Color)) drape = skin;
            }
            for (int i = 0; i < src.Length; i++)
            {
                Material mat = src[i];
                if (mat == null) continue;
                string sig = Sig(mat, drape);
                Material shared;
                if (!m_matCache.TryGetValue(sig, out shared))
                {
                    // Works on a copy, so the game's own material is left unchanged.
                    shared = new Material(mat);
                    shared.name = mat.name + "_imp";
                    if (drape.HasValue && shared.HasProperty(s_skinColor))
                        shared.SetColor(s_skinColor, drape.Value);
                    shared.enableInstancing = true;
                    m_matCache[sig] = shared;
                    // Logs only the first 12 copies.
                    if (m_matCache.Count <= 12)
                        CrowdPlugin.Log.LogInfo("Impostor: Material " + mat.name + " shader=" + (mat.shader != null ? mat.shader.name : "-")
                            + " instancing=" + shared.enableInstancing);
                }
                dst[i] = shared;
            }
            return dst;
        }

        // Spielermaterial grob nach Helligkeit, alles andere feiner nach Farbe runden.
        public static bool CoarseSkin = true;
        /// <summary>
        /// The key combines the shader ID, the name without " (Instance)", the texture IDs of
        /// _MainTex, _ChestTex and _LegsTex where present, and the skin and drape colours.
        /// Materials whose colours round to the same value share one copy, which keeps the colour
        /// of the first one seen.
        /// </summary>
        static string Sig(Material m, Color? drape)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(m.shader != null ? m.shader.GetInstanceID() : 0).Append('|').Append(m.name.Replace(" (Instance)", ""));
            foreach (string pn in new[] { "_MainTex", "_ChestTex", "_LegsTex" })
                if (m.HasProperty(pn))
                {
                    Texture t = m.GetTexture(pn);
                    sb.Append('|').Append(t != null ? t.GetInstanceID() : 0);
                }
            bool pl = m.name.StartsWith("PlayerMaterial");
            if (m.HasProperty(s_skinColor)) sb.Append('|').Append(pl && CoarseSkin ? L3(m.GetColor(s_skinColor)) : Q(m.GetColor(s_skinColor)));
            if (drape.HasValue) sb.Append("|h").Append(pl && CoarseSkin ? L3(drape.Value) : Q(drape.Value));
            return sb.ToString();
        }
        // hell / mittel / dunkel
        static string L3(Color c) { float l = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b; return "L" + Mathf.Clamp((int)(l * 3f), 0, 2); }
        /// <summary>
        /// Truncates each channel into steps of 0.2: (0.45, 0.8, 1) gives "2,4,5".
        /// </summary>
        static string Q(Color c) { return ((int)(c.r * 5)) + "," + ((int)(c.g * 5)) + "," + ((int)(c.b * 5)); }

        readonly Dictionary<long, Batch> m_batches = new Dictionary<long, Batch>();
        /// <summary>
        /// Batches holding at least one matrix this frame; BeginFrame and Draw clear them together
        /// with their matrices.
        /// </summary>
        readonly List<Batch> m_active = new List<Batch>();
        public class Look
        {
            /// <summary>
            /// ByClip[clip] is an array of Batches indexed by frame times submesh count plus
            /// submesh; rigid parts use only clip 0, frame 0.
            /// </summary>
            public readonly List<Batch[]> ByClip = new List<Batch[]>();
        }
        /// <summary>
        /// One mesh, submesh, material and layer combination, collecting world matrices over a
        /// frame so they can be drawn together.
        /// </summary>
        public class Batch
        {
            public Mesh Mesh;
            public int Sub;
            public Material Mat;
            public int Layer;
            /// <summary>
            /// Set for unreadable rigid meshes whose normals could not be flattened.
            /// </summary>
            public bool Bright;
            public bool Skinned;
            public readonly List<Matrix4x4> M = new List<Matrix4x4>();
        }
        readonly Plane[] m_planes = new Plane[6];

        MaterialPropertyBlock m_brightMpb;
        /// <summary>
        /// Created on first use with a fixed emission colour and shared by all Bright batches in
        /// instanced draws.
        /// </summary>
        MaterialPropertyBlock BrightMpb
        {
            get
            {
                if (m_brightMpb == null)
                {
                    m_brightMpb = new MaterialPropertyBlock();
                    m_brightMpb.SetColor("_EmissionColor", new Color(0.22f, 0.19f, 0.15f));
                }
                return m_brightMpb;
            }
        }
        public int StatSkinCalls, StatRigidCalls, StatSkinInst, StatRigidInst;
        /// <summary>
        /// Must run before the frame's Compute calls. It captures the frustum planes, dt and sync
        /// time once, and empties the previous frame's batches.
        /// </summary>
        public void BeginFrame(Camera cam)
        {
            GeometryUtility.CalculateFrustumPlanes(cam, m_planes);
            m_frameDt = Time.deltaTime;
            m_syncTime = Time.time;
            foreach (Batch b in m_active) b.M.Clear();
            m_active.Clear();
            DrawnPlayers = 0; DrawCalls = 0; Instances = 0;
        }

        float m_frameDt;
        float m_syncTime;
        /// <summary>
        /// Sphere test against all six planes: the sphere counts as outside only when its centre
        /// lies more than r behind some plane.
        /// </summary>
        bool InFrustum(Vector3 c, float r)
        {
            for (int i = 0; i < 6; i++) if (m_planes[i].GetDistanceToPoint(c) < -r) return false;
            return true;
        }

        // Wählt Schleife und Bild: Reiten, dann laufende Bewegung, sonst die Laufschleife
        // mit der nächstliegenden Geschwindigkeit.
        public float Phase(CrowdLod.PState st, float dt, out int clip, out int frame)
        {
            int ride = RideClip;
            // Riding wins, but only while mounted and once every skinned part is baked for the
            // ride loop.
            if (ride >= 0 && st.Crowd != null && st.Crowd.Mounted && ClipReady(st.Imp, ride))
            {
                Clip rc = Clips[ride];
                st.ImpPhase = (st.ImpPhase + dt / rc.Length) % 1f;
                clip = ride;
                frame = Mathf.Clamp((int)(st.ImpPhase * rc.N), 0, rc.N - 1);
                return 0f;
            }
            // An action plays while st.ActionT is below the clip length; after that the action is
            // cleared and walking takes over.
            if (st.ActionClip >= Loco && st.ActionClip < Clips.Count && ClipReady(st.Imp, st.ActionClip))
            {
                Clip ac = Clips[st.ActionClip];
                if (st.ActionT < ac.Length)
                {
                    clip = st.ActionClip;
                    frame = Mathf.Clamp((int)(st.ActionT / ac.Length * ac.N), 0, ac.N - 1);
                    return 0f;
                }
                st.ActionClip = -1;
            }
            float speed = st.ImpSpeed;
            // Chooses the walking loop whose speed is nearest; on ties the earlier loop wins
            // because the comparison is strict.
            clip = 0; float best = float.MaxValue;
            for (int c = 0; c < Loco; c++)
            {
                float d = Mathf.Abs(Clips[c].Speed - speed);
                if (d < best) { best = d; clip = c; }
            }
            Clip cl = Clips[clip];
            // For example, phase 0.9 plus 0.05 s over a 1 s loop gives 0.95, and 0.95 times 16 is
            // frame 15. The clamp protects the upper end from rounding.
            st.ImpPhase = (st.ImpPhase + dt / cl.Length) % 1f;
            frame = Mathf.Clamp((int)(st.ImpPhase * cl.N), 0, cl.N - 1);
            return speed;
        }

        // Quantisierung: ferne Spieler nur jedes 2./4. Bild.
        public static float QuantNear = 35f, QuantFar = 1e9f;
        // Jenseits von SyncDist laufen alle Spieler einer Laufschleife auf einem
        // gemeinsamen Zeitgeber (zwei Phasen), damit sie dieselben Batches teilen.
        public static float SyncDist = 50f;
        public int DrawnPlayers, DrawCalls, Instances;
        /// <summary>
        /// Frames per walking and action loop, and also the frame capacity of each Look's batch
        /// array.
        /// </summary>
        const int Frames = 16;

        public static bool NoInstancing;
        /// <summary>
        /// Materials whose instanced draw once threw; these are always drawn per instance from then
        /// on.
        /// </summary>
        readonly HashSet<int> m_noInstancing = new HashSet<int>();
        readonly object m_lock = new object();

        /// <summary>
        /// Prepares one player for Submit. It clears the buffers, picks the clip and frame, applies
        /// sync or quantization, culls, and pairs each submesh's world matrix with its shared Batch
        /// in MatBuf and BatchBuf.
        /// </summary>
        public void Compute(CrowdLod.PState st)
        {
            st.ImpVisible = false;
            st.MatBuf.Clear();
            st.BatchBuf.Clear();
            if (st.Imp.Count == 0) return;
            int clip; int frame;
            Phase(st, m_frameDt, out clip, out frame);
            // Applies only to walking loops with at least 4 frames. With sync time 10.3, length 1
            // and 16 frames, (int)164.8 = 164; an odd ID adds 8, giving 172 % 16 = frame 12.
            if (SyncDist > 0f && st.Dist > SyncDist && clip < Loco && Clips[clip].N >= 4)
            {
                Clip cl = Clips[clip];
                int stagger = ((int)st.Id.ID) & 1;
                frame = ((int)(m_syncTime / cl.Length * cl.N) + stagger * (cl.N / 2)) % cl.N;
            }
            else if (QuantNear > 0f && st.Dist > QuantNear && Clips[clip].N >= 8)
            {
                // With QuantFar at its default of 1e9 the step is 2, so frame 7 becomes 6.
                int step = st.Dist > QuantFar ? 4 : 2;
                frame = (frame / step) * step;
            }
            Vector3 fc = st.ImpRoot.GetColumn(3);
            // Culls with a sphere of radius 1.6 centred 1 m above the player root.
            if (!InFrustum(fc + Vector3.up, 1.6f)) return;
            st.ImpVisible = true;
            Matrix4x4 player = st.ImpRoot;
            // Puppet-space bone matrices of the chosen frame, needed for the rigid parts.
            Matrix4x4[] man = Clips[clip].Mat[frame];
            foreach (PartInst pi in st.Imp)
            {
                Mesh mesh; Matrix4x4 m;
                int pc0 = 0, pf0 = 0;
                if (pi.P != null)
                {
                    if (pi.P.Frames.Count <= clip || pi.P.Frames[clip] == null) continue;
                    mesh = pi.P.Frames[clip][frame];
                    // Baked meshes are already posed, so the player matrix alone places them.
                    m = player;
                    pc0 = clip; pf0 = frame;
                }
                else
                {
                    mesh = pi.Rigid;
                    // A rigid part goes through the player, then its bone's puppet pose, then its
                    // offset from that bone.
                    m = player * man[pi.Bone] * pi.Offset;
                }
                if (mesh == null) continue;
                int nsub = pi.SubCount;
                if (nsub <= 0) continue;
                Look lk = pi.L;
                Batch[] arr;
                // The look's lock covers growing ByClip and creating its array when several
                // Compute calls touch the same look.
                lock (lk)
                {
                    while (lk.ByClip.Count <= pc0) lk.ByClip.Add(null);
                    arr = lk.ByClip[pc0];
                    // Sized Frames times nsub, so it also holds the 8-frame ride loop.
                    if (arr == null) { arr = new Batch[Frames * nsub]; lk.ByClip[pc0] = arr; }
                }
                for (int s = 0; s < nsub; s++)
                {
                    // For example, frame 5 with 3 submeshes puts submesh 1 at slot 16 of 48.
                    int idx = pf0 * nsub + s;
                    if (idx >= arr.Length) break;
                    Batch b = arr[idx];
                    if (b == null)
                    {
                        // Checked again under the lock, so each slot gets exactly one Batch.
                        lock (lk)
                        {
                            b = arr[idx];
                            if (b == null)
                            {
                                // Later players with the same Look and slot reuse this Batch. The
                                // Look key fixes the mesh and materials, and the slot fixes clip,
                                // frame and submesh.
                                b = new Batch { Mesh = mesh, Sub = s, Mat = pi.Mats[s], Layer = pi.Layer, Bright = Unflat.Contains(mesh), Skinned = (pi.P != null) };
                                arr[idx] = b;
                            }
                        }
                    }
                    // Submeshes whose material slot was null are not drawn.
                    if (b.Mat == null) continue;
                    st.MatBuf.Add(m);
                    st.BatchBuf.Add(b);
                }
            }
        }

        // Vorbereitete Einträge der sichtbaren Spieler in die Batches einreihen und zeichnen.
        public void Submit(List<CrowdLod.PState> list)
        {
            SwDraw.Start();
            foreach (CrowdLod.PState st in list)
            {
                if (!st.ImpVisible) continue;
                DrawnPlayers++;
                var matrices = st.MatBuf;
                var batches = st.BatchBuf;
                for (int i = 0; i < batches.Count; i++)
                {
                    Batch b = batches[i];
                    // A batch's first matrix this frame registers it in m_active.
                    if (b.M.Count == 0) m_active.Add(b);
                    b.M.Add(matrices[i]);
                }
                Instances += batches.Count;
            }
            DrawBatches();
            SwDraw.Stop();
        }

        // Ein Material ohne Instancing wird je Instanz gezeichnet.
        void DrawBatches()
        {
            // The per-call statistics cover only this call.
            StatSkinCalls = StatRigidCalls = StatSkinInst = StatRigidInst = 0;
            foreach (Batch b in m_active)
            {
                if (b.Skinned) { StatSkinCalls++; StatSkinInst += b.M.Count; }
                else { StatRigidCalls++; StatRigidInst += b.M.Count; }
                // Instancing is used only when it is not switched off globally, has not failed for
                // this material, and the material copy allows it.
                bool inst = !NoInstancing && !m_noInstancing.Contains(b.Mat.GetInstanceID()) && b.Mat.enableInstancing;
                if (inst)
                {
                    try
                    {
                        // Sends at most 1023 matrices per call: 2500 matrices go out as 1023, 1023
                        // and 454 in three calls.
                        for (int i = 0; i < b.M.Count; i += 1023)
                        {
                            int n = Mathf.Min(1023, b.M.Count - i);
                            // When a single chunk covers everything, the list is passed as is
                            // rather than copied.
                            if (i == 0 && n == b.M.Count)
                                Graphics.DrawMeshInstanced(b.Mesh, b.Sub, b.Mat, b.M, b.Bright ? BrightMpb : null,
                                    ShadowCastingMode.Off, true, b.Layer);
                            else
                                Graphics.DrawMeshInstanced(b.Mesh, b.Sub, b.Mat, b.M.GetRange(i, n), b.Bright ? BrightMpb : null,
                                    ShadowCastingMode.Off, true, b.Layer);
                            DrawCalls++;
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        // The material is remembered, so this batch and later ones with it use the
                        // per-instance path below.
                        m_noInstancing.Add(b.Mat.GetInstanceID());
                        if (m_loggedErr.Add(b.Mat.name))
                            CrowdPlugin.Log.LogWarning("Impostor: kein Instancing fuer " + b.Mat.name + ": " + e.Message);
                    }
                }
                foreach (Matrix4x4 m in b.M)
                {
                    // One call per matrix, casting no shadows but receiving them.
                    Graphics.DrawMesh(b.Mesh, m, b.Mat, b.Layer, null, b.Sub, null, false, true);
                    DrawCalls++;
                }
            }
        }

        /// <summary>
        /// Single-pass variant. It resets state, picks frames, culls, batches and draws in one
        /// loop, without the sync or quantization that Compute applies.
        /// </summary>
        public void Draw(List<CrowdLod.PState> list, Camera cam)
        {
            if (!Ready || cam == null) return;
            SwDraw.Start();
            DrawnPlayers = 0; DrawCalls = 0; Instances = 0;
            GeometryUtility.CalculateFrustumPlanes(cam, m_planes);
            float dt = Time.deltaTime;
            foreach (Batch b in m_active) b.M.Clear();
            m_active.Clear();
            for (int si = 0; si < list.Count; si++)
            {
                CrowdLod.PState st = list[si];
                // Players with impostors switched off, with no parts, or with no player are
                // skipped.
                if (!st.ImpOn || st.Imp.Count == 0 || st.P == null) continue;
                int clip; int frame;
                Phase(st, dt, out clip, out frame);
                Vector3 c = st.ImpRoot.GetColumn(3);
                // Culls with a 2.5 m box centred 1 m above the player root.
                if (!GeometryUtility.TestPlanesAABB(m_planes, new Bounds(c + Vector3.up, new Vector3(2.5f, 2.5f, 2.5f)))) continue;

                DrawnPlayers++;
                Matrix4x4 player = st.ImpRoot;
                Matrix4x4[] man = Clips[clip].Mat[frame];
                foreach (PartInst pi in st.Imp)
                {
                    Mesh mesh; Matrix4x4 m;
                    int pc = 0, pf = 0;
                    if (pi.P != null)
                    {
                        if (pi.P.Frames.Count <= clip || pi.P.Frames[clip] == null) continue;
                        mesh = pi.P.Frames[clip][frame];
                        m = player;
                        pc = clip; pf = frame;
                    }
                    else
                    {
                        mesh = pi.Rigid;
                        m = player * man[pi.Bone] * pi.Offset;
                    }
                    if (mesh == null) continue;
                    Look lk = pi.L;
                    while (lk.ByClip.Count <= pc) lk.ByClip.Add(null);
                    Batch[] arr = lk.ByClip[pc];
                    // Here the number of submeshes comes from the material count alone.
                    int nsub = pi.Mats.Length;
                    // Max keeps the array non-empty when a part has no materials.
                    if (arr == null) { arr = new Batch[Frames * Mathf.Max(1, nsub)]; lk.ByClip[pc] = arr; }
                    for (int s = 0; s < nsub; s++)
                    {
                        int idx = pf * nsub + s;
                        if (idx >= arr.Length) break;
                        Batch b = arr[idx];
                        if (b == null)
                        {
                            Material mat = pi.Mats[s];
                            // Null materials and materials beyond the mesh's submesh count are
                            // skipped; since no Batch is stored for them, they are checked again
                            // on every call.
                            if (mat == null || s >= mesh.subMeshCount) continue;
                            b = new Batch { Mesh = mesh, Sub = s, Mat = mat, Layer = pi.Layer, Bright = Unflat.Contains(mesh) };
                            arr[idx] = b;
                        }
                        // A batch's first matrix this call registers it in m_active for drawing
                        // below.
                        if (b.M.Count == 0) m_active.Add(b);
                        b.M.Add(m);
                        Instances++;
                    }
                }
            }
            foreach (Batch b in m_active)
            {
                bool inst = !NoInstancing && !m_noInstancing.Contains(b.Mat.GetInstanceID()) && b.Mat.enableInstancing;
                if (inst)
                {
                    try
                    {
                        for (int i = 0; i < b.M.Count; i += 1023)
                        {
                            int n = Mathf.Min(1023, b.M.Count - i);
                            if (i == 0 && n == b.M.Count)
                                Graphics.DrawMeshInstanced(b.Mesh, b.Sub, b.Mat, b.M, b.Bright ? BrightMpb : null,
                                    ShadowCastingMode.Off, true, b.Layer);
                            else
                                Graphics.DrawMeshInstanced(b.Mesh, b.Sub, b.Mat, b.M.GetRange(i, n), b.Bright ? BrightMpb : null,
                                    ShadowCastingMode.Off, true, b.Layer);
                            DrawCalls++;
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        m_noInstancing.Add(b.Mat.GetInstanceID());
                        if (m_loggedErr.Add(b.Mat.name))
                            CrowdPlugin.Log.LogWarning("Impostor: kein Instancing fuer " + b.Mat.name + " (" + b.Mat.shader.name + "): " + e.Message);
                    }
                }
                foreach (Matrix4x4 m in b.M)
                {
                    Graphics.DrawMesh(b.Mesh, m, b.Mat, b.Layer, null, b.Sub, null, false, true);
                    DrawCalls++;
                }
            }
            SwDraw.Stop();
        }
    }
}
