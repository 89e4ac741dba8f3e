// Stand-in for the server-side cinema part: RustyCinema(true) starts the RustyCinemaFeed every 2 s
// (its players: the client and the bots, with user ids, names and positions; hotspots: groups of
// players within 40 m with 2+ players or recent attacks), RustyCinema(false) stops it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Server
{
    bool m_cinema;
    float m_nextFeed;
    int m_feeds;
    readonly Dictionary<Bot, byte> m_seenTrig = new Dictionary<Bot, byte>();
    readonly List<(Vector3 pos, float time)> m_attacks = new List<(Vector3, float)>();

    partial void RegisterCinema()
    {
        m_rpc.Register<bool>("RustyCinema", (r, on) =>
        {
            if (on && !m_cinema) { m_feeds = 0; m_nextFeed = 0f; }
            if (!on && m_cinema) System.Console.WriteLine("[server] cinema off after " + m_feeds + " feeds");
            m_cinema = on;
        });
    }

    partial void UpdateCinema()
    {
        // the bots' attacks (new "attack" triggers) of the last 30 s count as hits of their spot
        float now = Time.time;
        foreach (var b in Bots)
        {
            if (m_seenTrig.TryGetValue(b, out byte seq) && seq != b.TrigSeq && s_triggers[b.Trig] == "attack") m_attacks.Add((b.Pos, now));
            m_seenTrig[b] = b.TrigSeq;
        }
        m_attacks.RemoveAll(a => now - a.time > 30f);
        if (!m_cinema || now < m_nextFeed) return;
        m_nextFeed = now + 2f;
        m_feeds++;

        var players = new List<(long uid, string name, Vector3 pos)> { (m_clientUid, m_clientName, ClientPos) };
        players.AddRange(Bots.Select(b => (b.Id.UserID, b.Name, b.Pos)));
        var pp = new ZPackage();
        foreach (var p in players) { pp.Write(p.uid); pp.Write(p.name); pp.Write(p.pos); }

        // each player joins the first spot within 40 m of its first player, else starts one
        var groups = new List<List<Vector3>>();
        foreach (var p in players)
        {
            var g = groups.FirstOrDefault(x => Vector3.Distance(x[0], p.pos) < 40f);
            if (g == null) groups.Add(new List<Vector3> { p.pos }); else g.Add(p.pos);
        }
        var spots = groups.Select(g => (pos: g.Aggregate(Vector3.zero, (s, v) => s + v) / g.Count, players: g.Count, hits: (float)m_attacks.Count(a => Vector3.Distance(a.pos, g[0]) < 40f)))
            .Where(s => s.players >= 2 || s.hits > 0f)
            .OrderByDescending(s => s.hits).ThenByDescending(s => s.players).ToList();
        var sp = new ZPackage();
        foreach (var s in spots) { sp.Write(s.pos); sp.Write(s.players); sp.Write(s.hits); }

        var pkg = new ZPackage();
        pkg.Write(players.Count); pkg.Write(pp);
        pkg.Write(spots.Count); pkg.Write(sp);
        m_rpc.Invoke("RustyCinemaFeed", pkg);
    }

}
