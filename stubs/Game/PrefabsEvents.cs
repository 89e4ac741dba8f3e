// Stand-in for the game's creatures that the boss and event jobs need: a boss (Character with m_boss, a
// drop given once per player, an AI) and a plain creature, with the items they drop.
using UnityEngine;

public static partial class GameWorld
{
    static partial void EventPrefabs()
    {
        EventCreature("Boss", 1000f, true, new CharacterDrop.Drop { m_prefab = EventItem("BossTrophy"), m_onePerPlayer = true });
        EventCreature("Creature", 40f, false, new CharacterDrop.Drop { m_prefab = EventItem("Hide"), m_amountMin = 1, m_amountMax = 2 });
    }
    static GameObject EventItem(string name)
    {
        var go = Prefab(name);
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        return go;
    }
    static void EventCreature(string name, float health, bool boss, CharacterDrop.Drop drop)
    {
        var go = Prefab(name);
        go.AddComponent<MonsterAI>();
        var c = go.AddComponent<Character>();
        c.m_name = name; c.m_health = health; c.m_boss = boss;
        go.AddComponent<CharacterDrop>().m_drops.Add(drop);
    }
}
