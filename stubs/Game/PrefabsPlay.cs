// Stand-in for the game's prefabs that the playtest routines (-crowd_play) name or look for by their
// components: embers and house fires, trees, logs and wood, farm animals and crops, ships, portals,
// carts, rams, catapults and their shots, fireballs and summoned skeletons. Plain objects with a
// ZNetView (so a placed copy gets an owned ZDO) and the components the routines read.
using UnityEngine;

public static partial class GameWorld
{
    static partial void PlayPrefabs()
    {
        // fire: an ember that lights a house fire where it lands
        Prefab("HouseFire").AddComponent<Fire>();
        Prefab("Cinder").AddComponent<Cinder>().m_houseFirePrefab = ZNetScene.instance.GetPrefab("HouseFire");

        // forest: a felled tree leaves a log, a broken log leaves wood
        Prefab("Wood").AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Wood";
        var log = Prefab("TreeLog").AddComponent<TreeLog>();
        log.m_health = 80f; log.m_dropWhenDestroyed = ZNetScene.instance.GetPrefab("Wood");
        foreach (var name in new[] { "Beech1", "Birch1", "FirTree" })
        {
            var tree = Prefab(name);
            Visual(Child(tree, "trunk"), "bark");
            var tb = tree.AddComponent<TreeBase>();
            tb.m_health = 100f; tb.m_dropWhenDestroyed = log.gameObject;
        }

        // farm: tameable animals and crop saplings
        foreach (var name in new[] { "Boar", "Hen" })
        {
            var a = Prefab(name);
            a.AddComponent<Character>().m_name = name;
            a.AddComponent<Tameable>();
        }
        foreach (var name in new[] { "sapling_barley", "sapling_carrot" }) Prefab(name).AddComponent<Plant>();

        // ships: floating, so they need no support from below
        foreach (var name in new[] { "Karve", "Raft" })
        {
            var s = Prefab(name);
            s.AddComponent<Ship>();
            s.AddComponent<Rigidbody>().mass = name == "Raft" ? 300f : 1000f;
            Visual(Child(s, "hull"), "wood");
            var w = s.AddComponent<WearNTear>();
            w.m_health = 1000f; w.m_needsSupport = false;
        }

        Prefab("portal_wood").AddComponent<Teleport>();

        // vehicles and siege: a cart, a fuelled ram (also a cart), a catapult with its shot and ammo
        var cart = Prefab("Cart");
        cart.AddComponent<Vagon>(); cart.AddComponent<Rigidbody>().mass = 100f;
        var ram = Prefab("BatteringRam");
        ram.AddComponent<Vagon>(); ram.AddComponent<SiegeMachine>(); ram.AddComponent<Smelter>().m_maxFuel = 10;
        ram.AddComponent<Rigidbody>().mass = 800f;
        var shot = Prefab("catapult_projectile").AddComponent<Projectile>();
        shot.m_ttl = 12f;
        var ammo = Prefab("catapult_ammo").AddComponent<ItemDrop>();
        ammo.m_itemData.m_shared.m_name = "catapult_ammo";
        ammo.m_itemData.m_shared.m_damages.m_blunt = 150f; ammo.m_itemData.m_shared.m_damages.m_chop = 150f;
        ammo.m_itemData.m_shared.m_toolTier = 4;
        var catGo = Prefab("Catapult");
        var cat = catGo.AddComponent<Catapult>();
        cat.m_projectile = shot; cat.m_defaultAmmo = ammo;
        var sp = Child(catGo, "shoot_point"); sp.transform.localPosition = new Vector3(0f, 4f, 0f);
        cat.m_shootPoint = sp.transform;
        catGo.AddComponent<Rigidbody>().mass = 1500f;

        // magic: a fireball and a summoned skeleton
        Prefab("staff_fireball_projectile").AddComponent<Projectile>().m_ttl = 4f;
        var sk = Prefab("Skeleton_Friendly");
        sk.AddComponent<Character>().m_name = "Skeleton";
        sk.AddComponent<Tameable>();
    }
}
