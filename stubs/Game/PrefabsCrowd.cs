// Stand-in for the game's crowd-side prefabs: the riding animal (Lox) that a remote rider sits on, and
// the creatures the benchmark keeps alive with -crowd_mobs (its default types), each a plain monster:
// Character, MonsterAI and ZNetView with a visual.
using UnityEngine;

public static partial class GameWorld
{
    static partial void CrowdPrefabs()
    {
        var lox = Prefab("Lox");
        lox.AddComponent<Rigidbody>();
        lox.AddComponent<ZSyncTransform>();
        Visual(Child(lox, "Visual"), "LoxMaterial");
        foreach (var name in new[] { "Troll", "Greydwarf_Elite", "Draugr" })
        {
            var go = Prefab(name);
            Visual(Child(go, "Visual"), name + "Material");
            go.AddComponent<Character>().m_name = name;
            go.AddComponent<MonsterAI>().m_huntPlayer = true;
        }
    }
}
