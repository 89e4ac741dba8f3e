// The host's world lines (spawn, build, attack, hit, goto), the server stand-in's host lines, and the
// bot controller stand-in that obeys the lines the benchmark writes into its -crowd_control file.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static partial class Program
{
    static Vector3 Ground(string x, string z)
    {
        float fx = Server.F(x), fz = Server.F(z);
        return new Vector3(fx, WorldGenerator.instance.GetHeight(fx, fz), fz);
    }

    static bool WorldCommand(string[] w)
    {
        Player me = Player.m_localPlayer;
        switch (w[0])
        {
            case "spawn": // spawn PREFAB X Z: an object of another player, from the server
                s_server.Spawn(w[1], Ground(w[2], w[3]));
                return true;
            case "build": // build PREFAB X Z: the local player places a piece
                {
                    Vector3 p = Ground(w[2], w[3]);
                    if (!PrivateArea.CheckAccess(p, 0f, true, false)) { System.Console.Out.WriteLine("[host] build refused at " + p); return true; }
                    UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(w[1]), p, Quaternion.identity);
                    System.Console.Out.WriteLine("[host] built " + w[1] + " at " + p);
                    return true;
                }
            case "attack":
                System.Console.Out.WriteLine("[host] attack: " + me.StartAttack(null, false));
                return true;
            case "hit": // hit DAMAGE: a hit on the local player from the nearest other player
                {
                    var from = Player.GetAllPlayers().Where(p => p != me).OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position)).FirstOrDefault();
                    var hit = new HitData { m_point = me.transform.position };
                    hit.m_damage.m_slash = w.Length > 1 ? Server.F(w[1]) : 10f;
                    if (from != null) hit.SetAttacker(from); else hit.m_attacker = new ZDOID(Server.ServerUid + 1, 1);
                    float before = me.GetHealth();
                    me.Damage(hit);
                    System.Console.Out.WriteLine("[host] hit: health " + before.ToString("0") + " -> " + me.GetHealth().ToString("0"));
                    return true;
                }
            case "goto": // the ZDO moves with the transform, as a teleport does
                me.transform.position = Ground(w[1], w[2]);
                me.GetComponent<ZNetView>().GetZDO()?.SetPosition(me.transform.position);
                return true;
            default:
                bool handled = false;
                CrowdCommand(w, ref handled); BuildingCommand(w, ref handled); EventCommand(w, ref handled); PlayCommand(w, ref handled);
                CinemaCommand(w, ref handled); VoiceCommand(w, ref handled);
                return handled;
        }
    }
    // Further input lines, each group in its own file.
    static partial void CrowdCommand(string[] w, ref bool handled);
    static partial void BuildingCommand(string[] w, ref bool handled);
    static partial void EventCommand(string[] w, ref bool handled);
    static partial void PlayCommand(string[] w, ref bool handled);
    static partial void CinemaCommand(string[] w, ref bool handled);
    static partial void VoiceCommand(string[] w, ref bool handled);
}

public partial class Server
{
    /// <summary>Host lines for the server: "server bots N", "server set KEY VALUE" (sends the settings again).</summary>
    public bool HostCommand(string[] w)
    {
        switch (w.Length > 0 ? w[0] : "")
        {
            case "bots": SetBots(int.Parse(w[1])); return true;
            case "set": Settings[w[1]] = string.Join(" ", w.Skip(2)); SendCfg(); return true;
            default: return CrowdHostCommand(w);
        }
    }
    /// <summary>An object owned by another user, sent to the client as a new ZDO.</summary>
    public void Spawn(string prefab, Vector3 pos) => SpawnAs(prefab, pos, new ZDOID(ServerUid, m_nextId++));
    /// <summary>The object as a new ZDO whose user is its owner and creator.</summary>
    void SpawnAs(string prefab, Vector3 pos, ZDOID id)
    {
        var pkg = new ZPackage(); pkg.Write(1);
        pkg.Write(id); pkg.Write(prefab.GetStableHashCode()); pkg.Write(id.UserID); pkg.Write(pos); pkg.Write(Quaternion.identity); pkg.Write(false);
        pkg.Write(1); pkg.Write(ZDOVars.s_creator); pkg.Write((byte)2); pkg.Write(id.UserID);
        m_rpc.Invoke("ZDOData", pkg);
    }
}

/// <summary>The bot controller stand-in: reads the control file and obeys new lines (day, formation NAME [yaw], bots N).</summary>
public static class BotController
{
    public static string File;
    static int s_done;
    static float s_next;
    public static void Tick(Server server)
    {
        if (string.IsNullOrEmpty(File) || Time.realtimeSinceStartup < s_next) return;
        s_next = Time.realtimeSinceStartup + 0.5f;
        if (!System.IO.File.Exists(File)) return;
        string[] lines = System.IO.File.ReadAllLines(File);
        for (; s_done < lines.Length; s_done++)
        {
            string[] w = lines[s_done].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            System.Console.Out.WriteLine("[bots] " + lines[s_done].Trim());
            switch (w[0])
            {
                case "day": EnvMan.instance.TotalSeconds = (EnvMan.instance.GetDay() + 1) * (double)EnvMan.instance.m_dayLengthSec + EnvMan.instance.m_dayLengthSec * 0.45; break;
                case "bots": server.SetBots(int.Parse(w[1]), 150f); break;
                case "formation": // NAME [yaw]; without a yaw the player's view direction
                    server.Formation = w[1];
                    server.FormYaw = w.Length > 2 ? Server.F(w[2]) : Player.m_localPlayer != null ? Player.m_localPlayer.transform.eulerAngles.y : 0f;
                    break;
            }
        }
    }
}
