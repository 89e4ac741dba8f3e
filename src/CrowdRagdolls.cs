/*
 * Limits the simulated corpses of other players. A postfix on Ragdoll.Start decides for each new
 * ragdoll: a ragdoll within NearDist of the local player stays live while fewer than MaxActive are
 * tracked. Any other ragdoll is handed to Park, which freezes its physics, hides it and stops its
 * position sync. Destroyed entries leave s_active only when a later ragdoll starts, so a slot
 * frees up only then.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MelteVan;

// Tote Figuren anderer: nur wenige in der Nähe simuliert, der Rest wird stillgelegt und ausgeblendet.
public static class CrowdRagdolls
{
    public static bool On = true;
    public static float NearDist = 35f;
    public static int MaxActive = 10;
    /// <summary>
    /// Both counters only ever grow; they are running totals for display.
    /// </summary>
    public static int Parked;
    public static int Simulated;

    private static readonly List<Ragdoll> s_active = new List<Ragdoll>();
    private static AccessTools.FieldRef<Ragdoll, ZNetView> f_nview;
    private static AccessTools.FieldRef<Ragdoll, Rigidbody[]> f_bodies;

    public static void Init(Harmony h)
    {
        // For example, "-crowd_ragdoll 40,6" sets NearDist to 40 m and MaxActive to 6, while a
        // distance of 0 or less turns the limit off.
        string[] rp = CrowdBench.Arg("-crowd_ragdoll", "").Split(new[] { ' ', ',' },
            System.StringSplitOptions.RemoveEmptyEntries);
        if (rp.Length >= 1)
        {
            NearDist = float.Parse(rp[0], CultureInfo.InvariantCulture);
            if (NearDist <= 0f) On = false;
        }
        if (rp.Length >= 2) MaxActive = int.Parse(rp[1]);
        // The clamp runs after the command-line values, so "40,20" becomes 25 m and 5 slots.
        if (CrowdPlugin.LowEnd)
        {
            NearDist = System.Math.Min(NearDist, 25f);
            MaxActive = System.Math.Min(MaxActive, 5);
        }
        if (!On) { CrowdPlugin.Log.LogInfo("Leichen-Begrenzung: aus"); return; }
        try
        {
            f_nview = AccessTools.FieldRefAccess<Ragdoll, ZNetView>("m_nview");
            f_bodies = AccessTools.FieldRefAccess<Ragdoll, Rigidbody[]>("m_bodies");
            h.Patch(AccessTools.Method(typeof(Ragdoll), "Start"),
                postfix: new HarmonyMethod(typeof(CrowdRagdolls), nameof(StartPost)));
            CrowdPlugin.Log.LogInfo("Leichen-Begrenzung: an (" + MaxActive
                + " echte Leichen bis " + NearDist + " m)");
        }
        catch (System.Exception e)
        {
            On = false;
            CrowdPlugin.Log.LogWarning("Leichen-Begrenzung: " + e.Message);
        }
    }

    private static void StartPost(Ragdoll __instance)
    {
        if (!On || __instance == null) return;
        try
        {
            // Nur fremde Leichen begrenzen; die eigene bleibt unberührt
            ZNetView nv = f_nview(__instance);
            // A ragdoll this client owns is never counted or parked.
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            Player local = Player.m_localPlayer;
            for (int i = s_active.Count - 1; i >= 0; i--)
                if (s_active[i] == null) s_active.RemoveAt(i);
            // Without a local player the distance counts as 0, so the corpse is simulated while
            // slots remain.
            float d = local != null
                ? Vector3.Distance(local.transform.position, __instance.transform.position) : 0f;
            // Bis MaxActive Leichen in der Nähe bleiben echt, der Rest parkt.
            if (d <= NearDist && s_active.Count < MaxActive)
            {
                s_active.Add(__instance);
                Simulated++;
            }
            else Park(__instance);
        }
        catch { }
    }

    // Stilllegen: Teile starr und ohne Kollision, Anzeige und Abgleich aus
    private static void Park(Ragdoll r)
    {
        Rigidbody[] rbs = f_bodies(r);
        if (rbs != null)
            foreach (Rigidbody rb in rbs)
            {
                if (rb == null) continue;
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }
        // This covers every child rigidbody, inactive ones included, not only those listed in
        // m_bodies.
        foreach (Rigidbody rb in r.GetComponentsInChildren<Rigidbody>(true))
        {
            rb.isKinematic = true;   // starre Teile simulieren nichts mehr
            rb.detectCollisions = false;
        }
        foreach (Joint j in r.GetComponentsInChildren<Joint>(true)) j.enableCollision = false;
        foreach (Renderer rd in r.GetComponentsInChildren<Renderer>(true))
            rd.enabled = false;
        // Disabling the Ragdoll component stops its own updates, and the disabled ZSyncTransforms
        // stop applying network positions.
        r.enabled = false;
        foreach (ZSyncTransform z in r.GetComponentsInChildren<ZSyncTransform>(true)) z.enabled = false;
        Parked++;
    }
}
