/*
 * Harmony patches that give the game camera to Cinema while its own-camera flag is set, pin the
 * audio listener and refuse player and controller input while Cinema.Active is set. With both
 * flags off, every original method runs unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    public static class CinemaPatches
    {
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static bool Cam(GameCamera __instance, float dt)
        {
            if (!Cinema.OwnCam) return true;
            // The original update is skipped even when the custom update throws, so the camera
            // stays put that frame and only a warning is logged.
            try { Cinema.UpdateOwnCamera(__instance, dt); }
            catch (Exception e) { CrowdPlugin.Log.LogWarning("Kinomodus-Kamera: " + e.Message); }
            return false;
        }
        private static readonly AccessTools.FieldRef<GameCamera, AudioListener> s_listener = AccessTools.FieldRefAccess<GameCamera, AudioListener>("m_listner");
        [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
        [HarmonyPrefix]
        private static bool Listener(GameCamera __instance)
        {
            if (!Cinema.Active) return true;
            // Any failure here is swallowed, and the original listener update is still skipped.
            try { s_listener(__instance).transform.localPosition = Vector3.zero; }
            catch { }
            return false;
        }
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        private static void ControllerInput(ref bool __result) { if (Cinema.Active) __result = false; }
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        private static void PlayerInput(ref bool __result) { if (Cinema.Active) __result = false; }
    }
}
