// Stand-in for the game server with this project's server-side part: the client's server peer. It
// answers the hellos, sends MelteVanCfg from its settings, keeps bots (remote players moving simply)
// and sends them in MelteVan packets about every 0.13 s, reads MelteVanUp. The event, voice and cinema
// answers are in the other Server*.cs files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class Server
{
    public readonly Dictionary<string, string> Settings = new Dictionary<string, string>
    {
        ["testtools"] = "1", ["admin"] = "0", ["voice"] = "1", ["voicerange"] = "40", ["spawnprot"] = "0",
        ["saferad"] = "0", ["safex"] = "0", ["safez"] = "0", ["motd"] = "", ["pvpforce"] = "0", ["bossnear"] = "0", ["bossmax"] = "0",
    };
    /// <summary>
    /// This user id is fixed, whereas the game's server generates a new one for each run. Bots take
    /// this id plus m_nextId as their own user ids.
    /// </summary>
    public const long ServerUid = 900000001L;
    readonly ZRpc m_rpc;
    readonly ZSteamSocket m_socket;
    long m_clientUid;
    string m_clientName = "";
    public Vector3 ClientPos;
    bool m_ready, m_crowd;
    public int Uploads;
    public Vector3 LastUpPos;
    float m_nextCrowd, m_nextList;
    uint m_nextId = 1;

    public class Bot
    {
        public int Slot; public ZDOID Id; public string Name;
        public float Radius, Angle, Speed, Y;
        public Vector3 Pos; public float Yaw; public byte TrigSeq; public int Trig; public float NextTrig;
        public bool Sent; public float Hp = 1f;
        public ZDOID Parent; public Vector3 RelPos;
    }
    public readonly List<Bot> Bots = new List<Bot>();
    readonly List<Bot> m_freed = new List<Bot>();
    static readonly string[] s_triggers = { "", "attack", "jump", "emote_wave" };

    public Server(ZSteamSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_rpc.Register<long, string>("PeerInfo", RPC_PeerInfo);
        m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        m_rpc.Register<int>("MelteVanHello", (r, v) => { m_crowd = true; foreach (var b in Bots) b.Sent = false; SendCfg(); System.Console.WriteLine("[server] crowd hello v" + v); });
        m_rpc.Register<ZPackage>("MelteVanUp", RPC_Up);
        RegisterEvents(); RegisterVoice(); RegisterCinema();
    }
    // The other parts of the server stand-in, each in its own file.
    partial void RegisterVoice();
    partial void RegisterCinema();
    partial void UpdateVoice();
    partial void UpdateCinema();
    public ZRpc Rpc => m_rpc;
    public bool IsAdmin => Settings.TryGetValue("admin", out var a) && a == "1";

    void RPC_PeerInfo(ZRpc rpc, long uid, string name)
    {
        m_clientUid = uid; m_clientName = name; m_ready = true;
        rpc.Invoke("ServerReady", uid);
        SendBotZDOs(Bots);
    }
    public void SendCfg()
    {
        var pkg = new ZPackage();
        pkg.Write(Settings.Count);
        foreach (var kv in Settings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_rpc.Invoke("MelteVanCfg", pkg);
    }
    /// <summary>The client's own ZDOs: its player's position.</summary>
    void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            pkg.ReadZDOID(); int prefab = pkg.ReadInt(); pkg.ReadLong(); Vector3 pos = pkg.ReadVector3(); pkg.ReadQuaternion(); pkg.ReadBool();
            int nv = pkg.ReadInt();
            for (int k = 0; k < nv; k++) { pkg.ReadInt(); switch (pkg.ReadByte()) { case 0: pkg.ReadInt(); break; case 1: pkg.ReadSingle(); break; case 2: pkg.ReadLong(); break; case 3: pkg.ReadString(); break; default: pkg.ReadVector3(); break; } }
            if (prefab == "Player".GetStableHashCode()) ClientPos = pos;
        }
    }
    void RPC_Up(ZRpc rpc, ZPackage pkg)
    {
        pkg.ReadZDOID(); LastUpPos = pkg.ReadVector3();
        Uploads++;
        ReadUpRest(pkg);
    }

    // ---- bots ----
    /// <summary>Sets the number of bots: new ones at varied distances around the client (some within 20 m, some beyond 120 m).</summary>
    public void SetBots(int n, float maxRadius = 170f)
    {
        while (Bots.Count > n) RemoveBot(Bots[Bots.Count - 1]);
        while (Bots.Count < n)
        {
            int i = Bots.Count;
            var b = new Bot
            {
                Slot = NextSlot(), Id = new ZDOID(ServerUid + m_nextId++, 1), Name = "Bot" + (i + 1),
                Radius = 6f + (i * 37 % 100) / 100f * (maxRadius - 6f), Angle = i * 2.4f, Speed = 1.2f + (i % 3),
            };
            b.NextTrig = Time.time + 1f + i % 5;
            Bots.Add(b); Move(b, 0f);
            if (m_ready) SendBotZDOs(new List<Bot> { b });
        }
    }
    int NextSlot() { int s = 1; while (Bots.Any(b => b.Slot == s)) s++; return s; }
    void RemoveBot(Bot b)
    {
        Bots.Remove(b); m_freed.Add(b);
        var pkg = new ZPackage(); pkg.Write(1); pkg.Write(b.Id);
        m_rpc.Invoke("DestroyZDO", pkg);
    }
    void SendBotZDOs(List<Bot> bots)
    {
        if (bots.Count == 0) return;
        var pkg = new ZPackage(); pkg.Write(bots.Count);
        foreach (var b in bots)
        {
            pkg.Write(b.Id); pkg.Write("Player".GetStableHashCode()); pkg.Write(b.Id.UserID); pkg.Write(b.Pos); pkg.Write(Quaternion.Euler(0, b.Yaw, 0)); pkg.Write(false);
            pkg.Write(4);
            pkg.Write(ZDOVars.s_playerName); pkg.Write((byte)3); pkg.Write(b.Name);
            pkg.Write(ZDOVars.s_maxHealth); pkg.Write((byte)1); pkg.Write(100f);
            pkg.Write(ZDOVars.s_health); pkg.Write((byte)1); pkg.Write(100f);
            pkg.Write(ZDOVars.s_rightItem); pkg.Write((byte)0); pkg.Write("sword".GetStableHashCode());
        }
        m_rpc.Invoke("ZDOData", pkg);
    }
    /// <summary>The bot controller's formation: "ring" (circles around the player, the default), "front" (a
    /// block 8 wide standing 10 m ahead in the direction FormYaw) or "march" (that block walking in from 60 m).</summary>
    public string Formation = "ring";
    public float FormYaw;
    void Move(Bot b, float dt)
    {
        Vector3 c = new Vector3(ClientPos.x, 0, ClientPos.z), p;
        if (Formation == "front" || Formation == "march")
        {
            int i = Bots.IndexOf(b);
            float ahead = Formation == "march" ? 60f - Time.time * 1.5f % 50f : 10f;
            p = c + Quaternion.Euler(0, FormYaw, 0) * new Vector3((i % 8 - 3.5f) * 2f, 0, ahead + i / 8 * 2f);
            b.Yaw = (FormYaw + 180f) % 360f;
        }
        else
        {
            b.Angle += b.Speed / Math.Max(3f, b.Radius) * dt;
            p = c + new Vector3(Mathf.Cos(b.Angle), 0, Mathf.Sin(b.Angle)) * b.Radius;
            b.Yaw = (Mathf.Atan2(-Mathf.Sin(b.Angle), Mathf.Cos(b.Angle)) * Mathf.Rad2Deg + 360f) % 360f;
        }
        p.y = WorldGenerator.instance.GetHeight(p.x, p.z) + b.Y;
        b.Pos = p;
        if (!b.Parent.IsNone()) SendCarrier(b);
    }

    /// <summary>Runs each frame: reads the socket until empty, moves the bots, sends crowd packets and the player list.</summary>
    public void Update()
    {
        m_rpc.Update();
        if (!m_ready) return;
        float now = Time.time;
        if (now >= m_nextList)
        {
            m_nextList = now + 1f;
            var pl = new ZPackage(); pl.Write(Bots.Count + 1);
            pl.Write(m_clientName); pl.Write(m_clientUid); pl.Write(ZDOID.None); pl.Write(true); pl.Write(ClientPos);
            foreach (var b in Bots) { pl.Write(b.Name); pl.Write(b.Id.UserID); pl.Write(b.Id); pl.Write(true); pl.Write(b.Pos); }
            m_rpc.Invoke("PlayerList", pl);
        }
        UpdateEvents(); UpdateVoice(); UpdateCinema();
        if (!m_crowd || now < m_nextCrowd) return;
        float dt = 0.13f;
        m_nextCrowd = now + dt;
        foreach (var b in Bots) Move(b, dt);
        SendCrowd(now);
    }

    void SendCrowd(float now)
    {
        var pkg = new ZPackage();
        pkg.Write(5);
        var ids = Bots.Where(b => !b.Sent).ToList();
        pkg.Write(ids.Count + m_freed.Count);
        foreach (var b in ids) { pkg.Write(b.Slot); pkg.Write(b.Id); b.Sent = true; }
        foreach (var b in m_freed) { pkg.Write(b.Slot); pkg.Write(ZDOID.None); }
        m_freed.Clear();
        pkg.Write(s_triggers.Length - 1);
        for (int i = 1; i < s_triggers.Length; i++) { pkg.Write(i); pkg.Write(s_triggers[i]); }
        var rec = new List<byte>();
        foreach (var b in Bots)
        {
            if (now >= b.NextTrig) { b.NextTrig = now + 3f; b.Trig = 1 + (b.Slot % (s_triggers.Length - 1)); b.TrigSeq++; }
            Vector3 p = b.Pos;
            // the first bot is sent under the ground: the client lifts it to the heightmap
            if (b.Slot == 1) p.y -= 2f;
            rec.Add((byte)b.Slot); rec.Add((byte)(b.Slot >> 8));
            I24(rec, Mathf.RoundToInt(p.x * 100f)); I24(rec, Mathf.RoundToInt(p.z * 100f));
            short y = (short)Mathf.Clamp(Mathf.RoundToInt(p.y * 50f), short.MinValue, short.MaxValue);
            rec.Add((byte)y); rec.Add((byte)(y >> 8));
            rec.Add((byte)(b.Yaw / 360f * 256f));
            // walking speed and velocity: standing in the front block, walking in on the march, else circling
            float speed = Formation == "front" ? 0f : Formation == "march" ? 1.5f : b.Speed;
            Vector3 v = Formation == "front" || Formation == "march" ? Quaternion.Euler(0, b.Yaw, 0) * Vector3.forward * speed : new Vector3(-Mathf.Sin(b.Angle), 0, Mathf.Cos(b.Angle)) * speed;
            rec.Add((byte)(sbyte)Mathf.Clamp(speed * 10f, -127, 127)); rec.Add(0);
            rec.Add(1); // on ground
            rec.Add((byte)Mathf.Clamp(b.Hp * 255f, 0, 255));
            rec.Add((byte)b.Trig); rec.Add(b.TrigSeq);
            rec.Add((byte)(sbyte)Mathf.Clamp(v.x * 10f, -127, 127)); rec.Add((byte)(sbyte)Mathf.Clamp(v.z * 10f, -127, 127));
        }
        pkg.Write(rec.ToArray());
        var riders = Bots.Where(b => !b.Parent.IsNone()).ToList();
        pkg.Write(riders.Count);
        foreach (var b in riders)
        {
            pkg.Write((ushort)b.Slot); pkg.Write(b.Parent);
            pkg.Write((short)(b.RelPos.x * 100)); pkg.Write((short)(b.RelPos.y * 100)); pkg.Write((short)(b.RelPos.z * 100)); pkg.Write((byte)0);
        }
        m_rpc.Invoke("MelteVan", pkg);
    }
    static void I24(List<byte> l, int v) { l.Add((byte)v); l.Add((byte)(v >> 8)); l.Add((byte)(v >> 16)); }

    public static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
