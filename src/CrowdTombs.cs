/*
 * Manages the tombstones of other players. A postfix on TombStone.Start records each foreign stone
 * that has a Canvas in s_list, together with its components. Tick must be called repeatedly; it
 * runs at most every half second, prunes destroyed stones, sorts the rest by squared distance and
 * switches labels, particles, shadows and position sync for each stone. With Freeze on,
 * FreezeCheck makes a stone kinematic and stops its sync once its network data has stayed
 * unchanged for a while, and Unfreeze reverses that. The public counters are refreshed on every
 * pass.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelteVan;

// Grabsteine fremder Spieler: Schilder nur an den nächsten zeigen,
// Positionsabgleich nur in der Nähe, ruhende Steine einfrieren.
public static class CrowdTombs
{
    public static bool On = true;
    public static float TextDist = 20f;
    public static int MaxTexts = 12;
    public static float SyncDist = 30f;
    public static int Tracked;
    public static int TextsOn;

    /// <summary>
    /// Shown and SyncOn start as true, and Tick only touches components when the desired state
    /// differs from these flags.
    /// </summary>
    private class Tomb
    {
        public TombStone Ts;
        public Behaviour[] Canvases;     // ihre Schilder
        public ZSyncTransform Sync;      // Positionsabgleich des Steins
        /// <summary>
        /// Squared distance to the local player, so it is compared against squared limits.
        /// </summary>
        public float D;
        public float Born;               // gerade aufgestellt: die Figur einschwingen lassen
        // Einfrieren: haben sich die Daten des Steins eine Zeit nicht mehr
        // geändert, gilt er als ruhend: Physik, Abgleich und Floating aus.
        // Jede Änderung holt den Stein zurück in die Simulation.
        public Rigidbody Body;           // Rigidbody des Steins
        public ZNetView Nv;              // NetView des Steins
        public uint Rev;                 // DataRevision zuletzt gesehen
        public float StillSince;         // unverändert seit
        public bool Frozen;
        public Floating Fl;              // Schwebe-Antrieb
        public Renderer[] Rends;         // alle Renderer des Steins
        public bool ShadowOff;           // Schatten im Ruhestand aus
        public ParticleSystem[] Fx;      // Partikel des Steins
        public bool FxOff;               // ausgeblendet im Ruhestand
        public bool Shown = true;
        public bool SyncOn = true;
    }
    private static readonly List<Tomb> s_list = new List<Tomb>();
    /// <summary>
    /// Sorts in ascending order, nearest stone first.
    /// </summary>
    private static readonly System.Comparison<Tomb> s_byDist =
        (x, y) => x.D.CompareTo(y.D);
    private static float s_next;
    public static int SyncOff;          // so viele ohne Positionsabgleich
    public static int FrozenCount;      // so viele eingefroren
    public static int Unfrozen;         // aufgetaut
    private static MethodInfo s_isOwner;

    public static void Init(Harmony h)
    {
        // For example, "-crowd_tombtext 25,8" gives TextDist 25 m and MaxTexts 8, and a distance
        // of 0 or less turns everything off. Freeze is read before the On check.
        string[] tp = CrowdBench.Arg("-crowd_tombtext", "").Split(new[] { ' ', ',' },
            System.StringSplitOptions.RemoveEmptyEntries);
        if (tp.Length >= 1)
        {
            TextDist = float.Parse(tp[0], CultureInfo.InvariantCulture);
            if (TextDist <= 0f) On = false;
        }
        if (tp.Length >= 2) MaxTexts = int.Parse(tp[1]);
        Freeze = CrowdBench.Arg("-crowd_tombfreeze", "1") != "0";
        if (!On) return;
        try
        {
            h.Patch(AccessTools.Method(typeof(TombStone), "Start"),
                postfix: new HarmonyMethod(typeof(CrowdTombs), nameof(StartPost)));
        }
        catch (System.Exception e)
        {
            On = false;
            CrowdPlugin.Log.LogWarning("Grabstein-Schilder: " + e.Message);
        }
    }

    private static void StartPost(TombStone __instance)
    {
        if (!On || __instance == null) return;
        try
        {
            // Eigene Grabsteine bleiben unberührt, nur fremde werden erfasst.
            if (s_isOwner == null) s_isOwner = AccessTools.Method(typeof(TombStone), "IsOwner");
            // IsOwner is looked up once by reflection and cached. If it is missing, or returns
            // something other than true, the stone counts as foreign.
            if (s_isOwner != null && s_isOwner.Invoke(__instance, null) is bool own && own) return;
            // Nur die Schilder
            Behaviour[] all = __instance.GetComponentsInChildren<Behaviour>(true);
            // Canvases are matched by type name. A stone without one is never tracked, so it is
            // never frozen either.
            Behaviour[] canvases = System.Array.FindAll(all,
                b => b != null && b.GetType().Name == "Canvas");
            if (canvases.Length == 0) return;
            s_list.Add(new Tomb
            {
                Ts = __instance, Canvases = canvases,
                Sync = __instance.GetComponent<ZSyncTransform>(),
                Born = Time.unscaledTime,
                StillSince = Time.unscaledTime,
                Body = __instance.GetComponent<Rigidbody>(),
                Nv = __instance.GetComponent<ZNetView>(),
                Fl = __instance.GetComponent<Floating>(),
                Rends = __instance.GetComponentsInChildren<Renderer>(false),
                Fx = __instance.GetComponentsInChildren<ParticleSystem>(true),
            });
            // Resetting the timer makes the next Tick handle the new stone at once.
            s_next = 0f;
        }
        catch { }
    }

    public static void Tick()
    {
        if (!On || Time.unscaledTime < s_next) return;
        s_next = Time.unscaledTime + 0.5f;   // Grabsteine ändern sich selten
        Player local = Player.m_localPlayer;
        // Destroyed stones compare equal to null and are removed before Tracked is counted.
        for (int i = s_list.Count - 1; i >= 0; i--)
            if (s_list[i].Ts == null) s_list.RemoveAt(i);
        Tracked = s_list.Count;
        if (local == null || s_list.Count == 0) { TextsOn = 0; return; }
        Vector3 lp = local.transform.position;
        foreach (Tomb t in s_list) t.D = (t.Ts.transform.position - lp).sqrMagnitude;
        s_list.Sort(s_byDist);
        int shown = 0;
        float lim = TextDist * TextDist;
        float now = Time.unscaledTime;
        foreach (Tomb t in s_list)
        {
            // Because the list is sorted, only the nearest MaxTexts stones within TextDist get
            // labels. With 12 and 20 m, the 13th stone stays hidden even at 10 m.
            bool show = shown < MaxTexts && t.D <= lim;
            if (show) shown++;
            // Ruhestand prüfen
            if (Freeze && t.Body != null && t.Nv != null) FreezeCheck(t, now);
            // Partikel ruhender, entfernter Steine ausblenden
            {
                // Particles are hidden only on frozen stones beyond 15 m (225 squared). A particle
                // system on the stone's root object is skipped, so the stone itself is never
                // deactivated.
                bool fxOff = Freeze && t.Frozen && t.D > 15f * 15f;
                if (fxOff != t.FxOff && t.Fx != null && t.Fx.Length > 0)
                {
                    t.FxOff = fxOff;
                    foreach (ParticleSystem p in t.Fx)
                    {
                        if (p != null
                            && p.gameObject != t.Ts.gameObject)
                            p.gameObject.SetActive(!fxOff);
                    }
                }
            }
            // Schatten ruhender, entfernter Steine aus
            {
                // Shadows turn off only on frozen stones beyond 25 m, and particle renderers keep
                // their setting.
                bool shadowOff = Freeze && t.Frozen && t.D > 25f * 25f;
                if (shadowOff != t.ShadowOff && t.Rends != null)
                {
                    t.ShadowOff = shadowOff;
                    foreach (Renderer rd in t.Rends)
                    {
                        if (rd != null
                            && !(rd is ParticleSystemRenderer))
                            rd.shadowCastingMode = shadowOff
                                ? UnityEngine.Rendering.ShadowCastingMode.Off
                                : UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }
            }
            // Positionsabgleich nur in der Nähe oder kurz nach dem Aufstellen,
            // im Ruhestand nie.
            bool syncOn = !t.Frozen && (t.D <= SyncDist * SyncDist
                || Time.unscaledTime - t.Born < 10f);
            if (t.Sync != null && syncOn != t.SyncOn)
            {
                t.SyncOn = syncOn;
                t.Sync.enabled = syncOn;
            }
            if (show != t.Shown)
            {
                t.Shown = show;
                foreach (Behaviour b in t.Canvases)
                    if (b != null)
                    {
                        b.enabled = show;
                        // Mit Einfrieren auch das Schild-Objekt selbst schalten
                        if (Freeze && b.gameObject != t.Ts.gameObject)
                            b.gameObject.SetActive(show);
                    }
            }
        }
        TextsOn = shown;
        int off = 0, fz = 0;
        // These counts are taken after the loop, so they show the state after this pass.
        foreach (Tomb t in s_list) { if (!t.SyncOn) off++; if (t.Frozen) fz++; }
        SyncOff = off;
        FrozenCount = fz;
    }

    /// <summary>
    /// Stays false until Init reads the command line, where it defaults to on.
    /// </summary>
    public static bool Freeze; // -crowd_tombfreeze 0 schaltet ab

    // Fremde Steine einfrieren, sobald sich ihre Daten eine Weile nicht mehr
    // geändert haben; jede Änderung taut sie wieder auf.
    private static void FreezeCheck(Tomb t, float now)
    {
        try
        {
            var nv = t.Nv;
            // Besitzer simuliert selbst: nie einfrieren.
            if (nv.IsValid() && nv.IsOwner())
            {
                if (t.Frozen) { Unfreeze(t); }
                t.StillSince = now;
                return;
            }
            // Nicht-Besitzer: einfrieren, wenn die Daten eine Weile unverändert sind.
            ZDO zdo = nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return;
            uint rev = zdo.DataRevision;
            // Any change of DataRevision thaws the stone and restarts the quiet timer. The first
            // check usually lands here too, because Rev starts at 0.
            if (rev != t.Rev)
            {
                t.Rev = rev;
                t.StillSince = now;
                if (t.Frozen) Unfreeze(t);
                return;
            }
            // Both conditions must hold. A stone born at 0 whose last change was seen at 1 freezes
            // at the first pass after 5 s, since stillness only passes 3 s after 4 s.
            if (!t.Frozen && now - t.StillSince > 3f && now - t.Born > 5f)
            {
                t.Frozen = true;
                t.Body.linearVelocity = Vector3.zero;
                t.Body.angularVelocity = Vector3.zero;
                t.Body.isKinematic = true;
                // The stone snaps to its networked position and rotation, so it rests where the
                // data says.
                t.Ts.transform.SetPositionAndRotation(
                    zdo.GetPosition(), zdo.GetRotation());
                if (t.Sync != null) { t.Sync.enabled = false; t.SyncOn = false; }
                if (t.Fl != null) t.Fl.enabled = false;
            }
        }
        catch { }
    }

    /// <summary>
    /// Particles and shadows are not restored here; the next Tick turns them back on, because their
    /// state depends on Frozen.
    /// </summary>
    private static void Unfreeze(Tomb t)
    {
        t.Frozen = false;
        Unfrozen++;
        if (t.Body != null) t.Body.isKinematic = false;
        if (t.Sync != null) { t.Sync.enabled = true; t.SyncOn = true; }
        if (t.Fl != null) t.Fl.enabled = true;
    }
}
