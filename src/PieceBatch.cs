/*
 * Bakes building pieces that stand near each other into static batches. A postfix on WearNTear.Awake
 * collects each new piece into its 16 m cell, except pieces with a Rigidbody on or above them (ships,
 * carts), which move; a postfix on WearNTearUpdater.UpdateWearNTear, which runs every frame, bakes a
 * cell once no piece has joined it for two seconds: the mesh renderers of its pieces go through the
 * engine's static batching, so the cell is drawn in far fewer calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MelteVan;

// Gebaeude backen: nahe Bauteile zu statischen Stapeln zusammenfassen.
public static class PieceBatch
{
    public static bool On = true;
    public const float CellSize = 16f;
    public const float QuietSecs = 2f;
    /// <summary>Running totals: pieces baked and batches made.</summary>
    public static int Baked, Batches;

    private class Cell
    {
        public readonly List<WearNTear> Pieces = new List<WearNTear>();
        public float LastAdd;
    }
    private static readonly Dictionary<long, Cell> s_pending = new Dictionary<long, Cell>();

    public static void Init(Harmony h)
    {
        // Defaults to on; only the value "0" turns it off.
        On = CrowdBench.Arg("-crowd_piecebatch", "1") != "0";
        if (!On) { CrowdPlugin.Log.LogInfo("Gebaeude backen: aus"); return; }
        try
        {
            h.Patch(AccessTools.Method(typeof(WearNTear), "Awake"), postfix: new HarmonyMethod(typeof(PieceBatch), nameof(AwakePost)));
            h.Patch(AccessTools.Method(typeof(WearNTearUpdater), "UpdateWearNTear"), postfix: new HarmonyMethod(typeof(PieceBatch), nameof(UpdatePost)));
            CrowdPlugin.Log.LogInfo("Gebaeude backen: an (Zellen " + CellSize + " m, nach " + QuietSecs + " s Ruhe)");
        }
        catch (System.Exception e)
        {
            On = false;
            CrowdPlugin.Log.LogWarning("Gebaeude backen: " + e.Message);
        }
    }

    private static void AwakePost(WearNTear __instance)
    {
        // A batched renderer must not move.
        if (__instance.GetComponentInParent<Rigidbody>() != null) return;
        Vector3 p = __instance.transform.position;
        long key = ((long)Mathf.FloorToInt(p.x / CellSize) << 32) ^ (uint)Mathf.FloorToInt(p.z / CellSize);
        if (!s_pending.TryGetValue(key, out Cell c)) { c = new Cell(); s_pending[key] = c; }
        c.Pieces.Add(__instance);
        c.LastAdd = Time.time;
    }

    private static void UpdatePost()
    {
        if (s_pending.Count == 0) return;
        List<long> done = null;
        foreach (KeyValuePair<long, Cell> kv in s_pending)
        {
            if (Time.time - kv.Value.LastAdd < QuietSecs) continue;
            (done ??= new List<long>()).Add(kv.Key);
            Bake(kv.Value);
        }
        if (done != null) foreach (long k in done) s_pending.Remove(k);
    }

    private static void Bake(Cell c)
    {
        List<GameObject> gos = new List<GameObject>();
        int pieces = 0;
        foreach (WearNTear w in c.Pieces)
        {
            // Pieces already gone are skipped; the renderers come from the piece and its children.
            if (w == null) continue;
            int before = gos.Count;
            foreach (MeshRenderer r in w.GetComponentsInChildren<MeshRenderer>())
                if (!r.isPartOfStaticBatch) gos.Add(r.gameObject);
            if (gos.Count > before) pieces++;
        }
        if (gos.Count < 2) return;
        GameObject root = new GameObject("PieceBatch");
        StaticBatchingUtility.Combine(gos.ToArray(), root);
        Baked += pieces;
        Batches++;
        CrowdPlugin.Log.LogInfo("Gebaeude backen: " + pieces + " Teile (" + gos.Count + " Renderer) zu einem Stapel gebacken (gesamt " + Baked + " in " + Batches + ")");
    }
}
