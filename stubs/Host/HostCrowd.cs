// The host's crowd lines: "crowd [N]" (the bots as this client has them: distance bands from the camera,
// scene objects; with N one bot's ZDO, ground, animator triggers, mount and carrier), "ghosthit DAMAGE"
// (a hit on the local player from the farthest bot that has no scene object), "monsters N [PREFAB]"
// (creatures of this client around the player) and "monsters" (whom they target).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static partial class Program
{
    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    static ZDO BotZdo(Server.Bot b) => ZDOMan.instance.GetZDO(b.Id);
    static GameObject BotObject(Server.Bot b) => BotZdo(b) is ZDO z ? ZNetScene.instance.FindInstance(z)?.gameObject : null;

    static partial void CrowdCommand(string[] w, ref bool handled)
    {
        switch (w[0])
        {
            case "crowd": handled = true; Crowd(w.Length > 1 ? int.Parse(w[1]) : 0); break;
            case "ghosthit": handled = true; GhostHit(w.Length > 1 ? Server.F(w[1]) : 10f); break;
            case "monsters": handled = true; Monsters(w.Length > 1 ? int.Parse(w[1]) : 0, w.Length > 2 ? w[2] : "Troll"); break;
        }
    }

    static void Crowd(int n)
    {
        Vector3 cam = Camera.main.transform.position;
        var bots = s_server.Bots;
        float D(Server.Bot b) => Vector3.Distance(cam, BotZdo(b)?.GetPosition() ?? b.Pos);
        int objects = bots.Count(b => BotObject(b) != null);
        System.Console.WriteLine("[host] crowd: bots " + bots.Count + " by camera distance: under 22 m " + bots.Count(b => D(b) < 22f) +
            ", 22-55 m " + bots.Count(b => D(b) >= 22f && D(b) < 55f) + ", 55-120 m " + bots.Count(b => D(b) >= 55f && D(b) < 120f) +
            ", 120 m and more " + bots.Count(b => D(b) >= 120f) + "; scene objects " + objects + ", without " + (bots.Count - objects));
        if (n < 1 || n > bots.Count) return;
        var bot = bots[n - 1];
        ZDO z = BotZdo(bot);
        GameObject go = BotObject(bot);
        string line = "[host] " + bot.Name + ": " + D(bot).ToString("0.0", CultureInfo.InvariantCulture) + " m, object " + (go != null ? "yes" : "no");
        if (z != null)
        {
            Vector3 p = z.GetPosition();
            line += ", zdo " + V(p) + ", server " + V(bot.Pos) + ", ground " + WorldGenerator.instance.GetHeight(p.x, p.z).ToString("0.00", CultureInfo.InvariantCulture);
            Vector3 rel = z.GetVec3(ZDOVars.s_relPosHash, Vector3.zero);
            if (rel != Vector3.zero) line += ", relPos " + V(rel) + " on carrier " + V(ZDOMan.instance.GetZDO(bot.Parent)?.GetPosition() ?? Vector3.zero);
            GameObject mount = ZNetScene.instance.FindInstance(new ZDOID(bot.Id.UserID, 2));
            if (mount != null) line += ", mount at " + V(mount.transform.position) + (go != null ? " under " + V(go.transform.position) : "");
        }
        if (go != null)
        {
            var anim = go.GetComponentInChildren<Animator>(true);
            var names = anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).ToDictionary(p => Animator.StringToHash(p.name), p => p.name);
            // Unity's Animator keeps no list of the triggers that were set, but this one does:
            // each distinct hash is named back through the controller's trigger parameters, and a
            // hash that matches none shows as ?.
            line += ", triggers " + anim.Triggers.Count + " (" + string.Join(" ", anim.Triggers.Distinct().Select(t => names.TryGetValue(t, out var s) ? s : "?")) + ")";
        }
        System.Console.WriteLine(line);
    }

    static void GhostHit(float damage)
    {
        Player me = Player.m_localPlayer;
        var from = s_server.Bots.Where(b => BotObject(b) == null).OrderByDescending(b => Vector3.Distance(b.Pos, me.transform.position)).FirstOrDefault();
        if (from == null) { System.Console.WriteLine("[host] ghost hit: no bot without object"); return; }
        var hit = new HitData { m_point = me.transform.position, m_attacker = from.Id };
        hit.m_damage.m_slash = damage;
        float before = me.GetHealth();
        me.Damage(hit);
        System.Console.WriteLine("[host] ghost hit from " + from.Name + ": health " + before.ToString("0") + " -> " +  me.GetHealth().ToString("0") +
            (me.GetHealth() < before ? ", passed" : ", dropped") + ", attacker " + (hit.m_attacker.IsNone() ? "cleared" : "kept"));
    }

    static void Monsters(int n, string prefab)
    {
        Player me = Player.m_localPlayer;
        for (int i = 0; i < n; i++)
        {
            float a = i * 2.4f, r = 8f + i % 30;
            Vector3 p = me.transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p, Quaternion.identity);
        }
        if (n > 0) return;
        // whom each monster targets, and whether that is the nearest enemy it can sense
        var ais = BaseAI.Instances.Where(ai => ai.GetComponent<Character>() is Character c && !c.IsPlayer()).ToList();
        int onMe = 0, onBots = 0, nearest = 0;
        foreach (var ai in ais)
        {
            var self = ai.GetComponent<Character>();
            var best = Character.GetAllCharacters().Where(c => BaseAI.IsEnemy(self, c) && !c.IsDead() && ai.CanSenseTarget(c))
                .OrderBy(c => (c.transform.position - ai.transform.position).sqrMagnitude).FirstOrDefault();
            if (ai.Target == me) onMe++; else if (ai.Target != null) onBots++;
            if (ai.Target == best) nearest++;
        }
        System.Console.WriteLine("[host] monsters " + ais.Count + ", characters " + Character.GetAllCharacters().Count + ": target the local player " + onMe +
            ", another player " + onBots + ", none " + (ais.Count - onMe - onBots) + "; nearest sensed enemy " + nearest);
    }
}
