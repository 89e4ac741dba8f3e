// The host's lines for the playtest and director jobs: what became of the player's input and the
// cursor ("input"), where the game camera is ("camera"), and an object a bot built, sent by the
// server ("botspawn PREFAB X Z").
using UnityEngine;

public static partial class Program
{
    static partial void PlayCommand(string[] w, ref bool handled)
    {
        if (handled) return;
        Player me = Player.m_localPlayer;
        switch (w[0])
        {
            case "input":
                {
                    var pc = Object.FindObjectOfType<PlayerController>();
                    System.Console.Out.WriteLine("[host] input: player taken " + me.InputTaken + " refused " + me.InputRefused
                        + ", controller taken " + (pc != null ? pc.Taken : 0) + " refused " + (pc != null ? pc.Refused : 0)
                        + ", attacks " + me.Attacks + ", cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden"));
                    break;
                }
            case "camera":
                {
                    var cam = GameCamera.instance.transform;
                    System.Console.Out.WriteLine("[host] camera: " + cam.position.ToString("F1") + " yaw " + cam.rotation.eulerAngles.y.ToString("0")
                        + " fov " + Camera.main.fieldOfView.ToString("0"));
                    break;
                }
            case "botspawn":
                s_server.BotSpawn(w[1], Ground(w[2], w[3]));
                break;
            default: return;
        }
        handled = true;
    }
}
