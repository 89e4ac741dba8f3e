/*
 * Holds the game camera at the view stored in CrowdDirector. While CamActive is set, a Harmony
 * prefix writes the stored position, rotation and field of view on every camera update.
 */
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class DirectorCamPatch
    {
        static readonly AccessTools.FieldRef<GameCamera, Camera> s_cam =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
        static readonly AccessTools.FieldRef<GameCamera, Camera> s_sky =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_skyCamera");

        static bool Prefix(GameCamera __instance)
        {
            if (!CrowdDirector.CamActive) return true;
            __instance.transform.position = CrowdDirector.CamPos;
            __instance.transform.rotation = CrowdDirector.CamRot;
            try
            {
                s_cam.Invoke(__instance).fieldOfView = CrowdDirector.CamFov;
                s_sky.Invoke(__instance).fieldOfView = CrowdDirector.CamFov;
            }
            catch { }
            // Returning false skips the game's own UpdateCamera, so it cannot overwrite the held
            // view in the same frame.
            return false;
        }
    }
}
