// The host's lines for the event and boss jobs: a creature of this client appears ("mob PREFAB X Z"), the
// local player strikes the nearest creature ("strike DAMAGE"), the client leaves the server
// ("disconnect").
using System.Linq;
using UnityEngine;

public static partial class Program
{
    static partial void EventCommand(string[] w, ref bool handled)
    {
        if (handled) return;
        Player me = Player.m_localPlayer;
        switch (w[0])
        {
            case "mob":
                {
                    var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(w[1]), Ground(w[2], w[3]), Quaternion.identity);
                    System.Console.Out.WriteLine("[host] mob " + w[1] + " at " + go.transform.position);
                    break;
                }
            case "strike":
                {
                    var c = Character.GetAllCharacters().Where(x => !x.IsPlayer() && x.GetComponent<ZNetView>().IsValid() && !x.IsDead())
                        .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
                    if (c == null) { System.Console.Out.WriteLine("[host] strike: no creature"); break; }
                    var hit = new HitData { m_point = c.GetCenterPoint() };
                    hit.m_damage.m_blunt = w.Length > 1 ? Server.F(w[1]) : 10f;
                    hit.SetAttacker(me);
                    float before = c.GetHealth();
                    var drop = c.GetComponent<CharacterDrop>();
                    c.Damage(hit);
                    bool died = drop != null && drop.LastDrops != null;
                    // Valheim's Character and CharacterDrop record no last damage, difficulty or
                    // drops, but these do, and a LastDrops that is set after the hit is read as
                    // the creature's death.
                    System.Console.Out.WriteLine("[host] strike " + c.m_name + ": damage " + hit.GetTotalDamage().ToString("0.#") + " -> " + c.LastDamage.ToString("0.#")
                        + (c.IsBoss() ? " (difficulty " + c.LastDifficulty + ")" : "") + ", health " + before.ToString("0.#") + " -> " + (died ? "dead" : c.GetHealth().ToString("0.#")));
                    if (died) System.Console.Out.WriteLine("[host] " + c.m_name + " drops: " + string.Join(", ", drop.LastDrops.Select(kv => kv.Key.name + " x" + kv.Value)));
                    break;
                }
            case "disconnect":
                ZNet.instance.Disconnect(ZNet.instance.GetServerPeer());
                System.Console.Out.WriteLine("[host] disconnected from the server");
                break;
            default: return;
        }
        handled = true;
    }
}
