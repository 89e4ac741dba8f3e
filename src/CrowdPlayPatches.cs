/*
 * Harmony patches for the playtest mode, installed by CrowdPlugin only when "-crowd_play" is given
 * and no benchmark runs. Before profiles are parsed, a test character is created once if it is
 * missing. While CrowdPlay.Open or CrowdPlay.Auto is set, the cursor stays free and both input
 * paths report no input. Every damage RPC on the local player raises a hit counter.
 */
using HarmonyLib;
using UnityEngine;

namespace MelteVan;

// Spieltest: Testfigur anlegen, Maus und Eingaben für die Testanzeige freigeben, Treffer zählen.
internal static class CrowdPlayPatches
{
    // Die Testfigur wird angelegt, bevor das Spiel das Profil einliest.
    [HarmonyPatch(typeof(FejdStartup), "ParseArguments"), HarmonyPrefix]
    private static void ParseArgsPrefix()
    {
        try
        {
            // HaveProfile and the new profile both use the lower-cased name, so a second start
            // with the same argument finds the profile and returns early.
            string name = CrowdBench.Arg("-crowd_char", "spieltest").ToLowerInvariant();
            if (PlayerProfile.HaveProfile(name)) return;
            var p = new PlayerProfile(name, FileHelpers.FileSource.Legacy);
            p.SetName(CrowdBench.Arg("-crowd_charname", "Wikinger"));
            p.m_firstSpawn = false;
            p.Save();
            CrowdPlugin.Log.LogInfo("Spieltest: Testfigur angelegt: " + name);
        }
        catch (System.Exception e) { CrowdPlugin.Log.LogWarning("Spieltest: Testfigur: " + e); }
    }

    // Maus bleibt frei, solange ein Spieltest-Bild offen ist.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture"), HarmonyPrefix]
    private static bool MousePrefix()
    {
        if (!CrowdPlay.Open && !CrowdPlay.Auto) return true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Returning false skips the original UpdateMouseCapture, so it cannot change the cursor
        // state set just above.
        return false;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
    private static void CountHitOnMe(Character __instance)
    {
        // The object cast compares references directly instead of using Unity's overloaded ==, and
        // it counts RPC calls, not damage amounts.
        if ((object)__instance == Player.m_localPlayer) CrowdPlay.HitsOnMe++;
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput"), HarmonyPostfix]
    private static void ControllerInput(ref bool __result)
    {
        // As a postfix it overrides whatever the original returned, so movement input is ignored
        // while either flag is set.
        if (CrowdPlay.Open || CrowdPlay.Auto) __result = false;
    }

    [HarmonyPatch(typeof(Player), "TakeInput"), HarmonyPostfix]
    private static void PlayerInput(ref bool __result)
    {
        if (CrowdPlay.Open || CrowdPlay.Auto) __result = false;
    }
}
