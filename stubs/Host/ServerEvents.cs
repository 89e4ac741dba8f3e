// Stand-in for the server-side event part: hellos of the voice and event channels, the admin commands
// (pin, unpin, announce, countdown, status, help; refused for non-admins), the map markers (RustyPins,
// the whole list each time), the announcements and the voice groups.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class Server
{
    /// <summary>The event markers on everyone's map.</summary>
    public readonly List<(Vector3 pos, string label)> Pins = new List<(Vector3, string)>();
    /// <summary>The client's voice group ("" for none).</summary>
    public string VoiceGroup = "";
    float m_countEnd = -1f;
    string m_countText = "";

    void RegisterEvents()
    {
        m_rpc.Register<int>("RustyVoiceHello", (r, v) => { });
        m_rpc.Register<int>("RustyEventHello", (r, v) => SendPins());
        m_rpc.Register<string>("RustyAdminCmd", RPC_AdminCmd);
        m_rpc.Register<string>("RustyVoiceGroup", RPC_VoiceGroup);
    }

    void UpdateEvents()
    {
        if (m_countEnd < 0f || Time.time < m_countEnd) return;
        m_countEnd = -1f;
        Announce(m_countText, "now!", 10f, true);
    }

    void SendPins()
    {
        var pkg = new ZPackage();
        pkg.Write(Pins.Count);
        foreach (var p in Pins) { pkg.Write(p.pos); pkg.Write(p.label); }
        m_rpc.Invoke("RustyPins", pkg);
    }
    void Announce(string title, string text, float secs, bool chime) => m_rpc.Invoke("RustyAnnounce", title, text, secs, chime ? 1 : 0);
    void Reply(string text) => m_rpc.Invoke("RustyAdminReply", text);

    void RPC_AdminCmd(ZRpc rpc, string line)
    {
        System.Console.WriteLine("[server] admin command: " + line);
        if (!IsAdmin) { Reply("event commands are for admins only"); return; }
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = w.Length > 0 ? w[0].ToLowerInvariant() : "";
        string rest = w.Length > 1 ? string.Join(" ", w.Skip(1)) : "";
        switch (cmd)
        {
            case "pin":
                {
                    Vector3 pos = ClientPos;
                    if (w.Length > 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    {
                        pos = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
                        rest = string.Join(" ", w.Skip(3));
                    }
                    if (rest.Length == 0) { Reply("pin <text> or pin <x> <z> <text>"); return; }
                    Pins.Add((pos, rest));
                    SendPins();
                    Reply("marker '" + rest + "' at " + pos.x.ToString("0") + " " + pos.z.ToString("0"));
                    return;
                }
            case "unpin":
                {
                    int removed = rest.Length == 0 || rest.Equals("all", StringComparison.OrdinalIgnoreCase)
                        ? Pins.RemoveAll(p => true)
                        : Pins.RemoveAll(p => p.label.Equals(rest, StringComparison.OrdinalIgnoreCase));
                    SendPins();
                    Reply("removed " + removed + " marker(s), " + Pins.Count + " left");
                    return;
                }
            case "announce":
                if (rest.Length == 0) { Reply("announce <text>"); return; }
                Announce("ANNOUNCEMENT", rest, 10f, true);
                return;
            case "countdown":
                {
                    string t = w.Length > 1 ? w[1].ToLowerInvariant() : "";
                    if (t == "off") { m_countEnd = -1f; Reply("countdown off"); return; }
                    float mul = t.EndsWith("m") ? 60f : 1f;
                    if (!float.TryParse(t.TrimEnd('m', 's'), NumberStyles.Float, CultureInfo.InvariantCulture, out float secs) || secs <= 0f)
                    {
                        Reply("countdown <5m|90s|off> <text>");
                        return;
                    }
                    secs *= mul;
                    m_countText = w.Length > 2 ? string.Join(" ", w.Skip(2)) : "COUNTDOWN";
                    m_countEnd = Time.time + secs;
                    Announce(m_countText, "in " + ((int)secs / 60) + ":" + ((int)secs % 60).ToString("00"), 8f, true);
                    Reply("countdown " + secs.ToString("0") + " s: " + m_countText);
                    return;
                }
            case "status":
                Reply("event: " + Pins.Count + " marker(s), countdown "
                    + (m_countEnd >= 0f ? m_countText + " in " + (m_countEnd - Time.time).ToString("0") + " s" : "off")
                    + ", players " + (Bots.Count + 1));
                return;
            case "help":
                Reply("ev commands: pin <text> | pin <x> <z> <text> | unpin [text|all] | announce <text> | countdown <5m|90s|off> <text> | status | help");
                return;
            default:
                Reply("unknown event command '" + cmd + "' - ev help");
                return;
        }
    }

    void RPC_VoiceGroup(ZRpc rpc, string line)
    {
        System.Console.WriteLine("[server] voice group: " + line);
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = w.Length > 0 ? w[0].ToLowerInvariant() : "";
        if (cmd == "join" && w.Length > 1) VoiceGroup = w[1];
        else if (cmd == "leave") VoiceGroup = "";
        else { Reply("vgroup join <name> [password] | vgroup leave"); return; }
        rpc.Invoke("RustyVoiceGroupInfo", VoiceGroup, VoiceGroup.Length > 0 ? m_clientName : "");
    }
}
