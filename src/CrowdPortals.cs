/*
 * Builds a field of wooden portals on a spiral around a center and writes a tag into each portal's
 * network data. The first sameName portals share one tag and the rest get their own. Connected
 * later counts how many of the portals have a portal connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelteVan
{
    // Portalversuch: ein Feld Holzportale, teils mit gleicher Markierung.
    internal static class CrowdPortals
    {
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        public static int Made;

        public static IEnumerator Build(Vector3 center, int count, int sameName, Action<string> status)
        {
            Made = 0;
            var s = ZNetScene.instance;
            var portal = s != null ? s.GetPrefab("portal_wood") : null;
            // Status is called directly here and below, so it must not be null.
            if (portal == null) { status("Portal-Vorlage fehlt"); yield break; }

            // Ein Feld Portale vor der Siedlung, gleichmaessig verteilt
            int tagHash = ("tag").GetStableHashCode();

            for (int k = 0; k < count; k++)
            {
                // The radius grows from 10 to 55 m with the square root of the index while the
                // angle steps by a fixed amount, spreading portals evenly.
                float ang = k * 2.3999631f, rad = 10f + 45f * Mathf.Sqrt((k + 0.5f) / count);
                var p = center + new Vector3(Mathf.Cos(ang) * rad, 0, Mathf.Sin(ang) * rad);
                p.y = WorldGenerator.instance.GetHeight(p.x, p.z);

                try
                {
                    var go = UnityEngine.Object.Instantiate(portal, p, Quaternion.Euler(0, (k * 37) % 360, 0));

                    // Die ersten sameName Portale tragen die Markierung "1",
                    // die uebrigen je eine eigene.
                    var zn = go.GetComponent<ZNetView>();
                    if (zn != null && zn.GetZDO() != null)
                        zn.GetZDO().Set(tagHash, k < sameName ? "1" : "p" + k);
                    Spawned.Add(go);
                    Made++;
                }
                catch (Exception e) { CrowdPlugin.Log.LogWarning("Portale: " + e.Message); }

                // After every 20 portals the coroutine reports progress and yields one frame.
                if (k % 20 == 19)
                {
                    status("Portale " + Made + "/" + count);
                    yield return null;
                }
            }

            CrowdPlugin.Log.LogInfo("Portale: " + Made + " gebaut, " + Mathf.Min(sameName, Made) + " heissen \"1\"");
        }

        // Wie viele der Portale verbunden sind
        public static int Connected()
        {
            int n = 0;
            foreach (var g in Spawned)
            {
                if (g == null) continue;
                var zn = g.GetComponent<ZNetView>();
                // A portal counts as connected when its network data holds a portal connection ID
                // other than ZDOID.None. Destroyed entries are skipped.
                if (zn != null && zn.GetZDO() != null &&
                    zn.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
                    n++;
            }
            return n;
        }
    }
}
