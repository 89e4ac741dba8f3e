// Stand-in for the server-side crowd part beyond the bot packets: reads the rest of MelteVanUp, and the
// host lines "server status" (uploads), "server bot N R" (bot N walks a circle of R m), "server mount N"
// (bot N rides an animal of its own) and "server carry N" (bot N stands on a carrier that goes with it;
// the crowd packets then carry the rider's relative part).
using System;
using System.Linq;
using UnityEngine;

public partial class Server
{
    public int UpFlags, UpFps;
    public float UpYaw, UpHp;
    public ZDOID UpParent = ZDOID.None;
    public Vector3 UpRel;
    static readonly int s_attachLox = 438569 + Animator.StringToHash("attach_lox");
    static readonly Vector3 s_carrierRel = new Vector3(0f, 0.4f, 1.5f);

    /// <summary>The part of MelteVanUp after the position: yaw, walk values, flags, velocity, health, fps, [carrier part].</summary>
    void ReadUpRest(ZPackage pkg)
    {
        UpYaw = pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle();
        UpFlags = pkg.ReadInt();
        pkg.ReadSingle(); pkg.ReadSingle();
        UpHp = pkg.ReadSingle();
        UpFps = pkg.ReadByte();
        UpParent = ZDOID.None;
        if ((UpFlags & 32) != 0) { UpParent = pkg.ReadZDOID(); UpRel = pkg.ReadVector3(); pkg.ReadSingle(); }
    }

    bool CrowdHostCommand(string[] w)
    {
        Bot b = w.Length > 1 && int.TryParse(w[1], out int n) && n >= 1 && n <= Bots.Count ? Bots[n - 1] : null;
        switch (w.Length > 0 ? w[0] : "status")
        {
            case "status":
                System.Console.WriteLine("[server] bots " + Bots.Count + ", uploads " + Uploads + ", last upload at " + LastUpPos + " yaw " + UpYaw.ToString("0") +
                    " flags " + UpFlags + " hp " + UpHp.ToString("0") + " fps " + UpFps + (UpParent.IsNone() ? "" : ", on " + UpParent + " at " + UpRel));
                return true;
            case "bot" when b != null: // bot N R
                b.Radius = F(w[2]);
                return true;
            case "mount" when b != null: // the rider's own animal (id 2), the rider marked and seated on it
                b.Y = 3.44f; Move(b, 0f);
                SendZDO(b.Id, "Player", b.Id.UserID, b.Pos, s_attachLox, 1);
                SendZDO(new ZDOID(b.Id.UserID, 2), "Lox", b.Id.UserID, b.Pos - Vector3.up * b.Y, 0, 0);
                return true;
            case "shout": // the first N bots shout
                foreach (var s in Bots.Take(int.Parse(w[1])))
                    m_rpc.Invoke("ChatMessage", s.Id.UserID, s.Pos + Vector3.up * 1.8f, (int)Talker.Type.Shout, s.Name, "hey!");
                return true;
            case "carry" when b != null: // a carrier (id 3) under the bot, moved with it
                b.Parent = new ZDOID(b.Id.UserID, 3); b.RelPos = s_carrierRel;
                Move(b, 0f);
                return true;
            default: return false;
        }
    }

    /// <summary>The carrier goes with its rider; the client has no prefab for it and knows it by its ZDO alone.</summary>
    void SendCarrier(Bot b) => SendZDO(b.Parent, "Carrier", b.Id.UserID, b.Pos - b.RelPos, 0, 0);

    /// <summary>One ZDO of another user, with at most one int value.</summary>
    void SendZDO(ZDOID id, string prefab, long owner, Vector3 pos, int key, int value)
    {
        var pkg = new ZPackage(); pkg.Write(1);
        pkg.Write(id); pkg.Write(prefab.GetStableHashCode()); pkg.Write(owner); pkg.Write(pos); pkg.Write(Quaternion.identity); pkg.Write(false);
        pkg.Write(key != 0 ? 1 : 0);
        if (key != 0) { pkg.Write(key); pkg.Write((byte)0); pkg.Write(value); }
        m_rpc.Invoke("ZDOData", pkg);
    }
}
