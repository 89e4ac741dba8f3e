// Stand-in for the game's scene set-up: the prefabs the plug-in names or looks for (built in code, plain
// objects with the components the plug-in reads), the client world objects, and the local player's spawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class GameWorld
{
    public static readonly Vector3 SpawnPoint = new Vector3(0f, 0f, 0f);
    static Mesh s_box;
    static Material s_mat;

    static Mesh Box()
    {
        if (s_box != null) return s_box;
        s_box = new Mesh { name = "box" };
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
        s_box.vertices = v.ToArray();
        s_box.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return s_box;
    }
    static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

    static GameObject Prefab(string name, bool net = true)
    {
        var go = Engine.NewPrefab(name);
        if (net) go.AddComponent<ZNetView>();
        ZNetScene.instance.AddPrefab(go);
        return go;
    }
    static GameObject Child(GameObject parent, string name)
    {
        var c = Engine.NewPrefab(name); c.transform.SetParent(parent.transform, false);
        return c;
    }
    static MeshRenderer Visual(GameObject go, string mat)
    {
        go.AddComponent<MeshFilter>().sharedMesh = Box();
        var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = Mat(mat);
        return r;
    }

    /// <summary>A player: the rig the plug-in's crowd code works on.</summary>
    static void PlayerPrefab()
    {
        var go = Prefab("Player");
        go.layer = 9;
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        var visual = Child(go, "Visual");
        var anim = visual.AddComponent<Animator>();
        var ctl = new RuntimeAnimatorController { name = "PlayerController" };
        var pars = new List<AnimatorControllerParameter>();
        foreach (var f in new[] { "forward_speed", "sideway_speed", "turn_speed" }) pars.Add(new AnimatorControllerParameter { name = f, type = AnimatorControllerParameterType.Float });
        foreach (var b in new[] { "onGround", "blocking", "crouching", "inWater", "encumbered", "equipping" }) pars.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
        foreach (var t in new[] { "jump", "attack", "emote_wave", "knockdown", "stagger", "interact" }) pars.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
        ctl.parameters = pars.ToArray();
        anim.runtimeAnimatorController = ctl;
        visual.AddComponent<CharacterAnimEvent>();
        var armature = Child(visual, "Armature");
        var bones = new List<Transform>();
        Transform parent = armature.transform;
        foreach (var b in new[] { "Hips", "Spine", "Spine1", "Neck", "Head" })
        {
            var bone = Child(parent.gameObject, b); bone.transform.localPosition = new Vector3(0, b == "Hips" ? 1f : 0.2f, 0);
            bones.Add(bone.transform); parent = bone.transform;
        }
        var hand = Child(bones[2].gameObject, "RightHand"); bones.Add(hand.transform);
        var body = Child(visual, "body");
        var smr = body.AddComponent<SkinnedMeshRenderer>();
        var mesh = UnityEngine.Object.Instantiate(Box()); mesh.name = "body";
        mesh.bindposes = bones.Select(t => t.worldToLocalMatrix).ToArray();
        smr.sharedMesh = mesh; smr.bones = bones.ToArray(); smr.rootBone = bones[0];
        smr.sharedMaterials = new[] { Mat("PlayerMaterial") };
        var cape = Child(visual, "cape");
        var capeSmr = cape.AddComponent<SkinnedMeshRenderer>(); capeSmr.sharedMesh = mesh; capeSmr.bones = bones.ToArray(); capeSmr.sharedMaterial = Mat("CapeMaterial");
        cape.AddComponent<Cloth>();
        var weapon = Child(hand, "weapon");
        Visual(weapon, "IronMaterial");
        weapon.AddComponent<MeleeWeaponTrail>();
        var torch = Child(hand, "light");
        torch.AddComponent<Light>().shadows = LightShadows.Soft;
        var fx = Child(go, "fx");
        fx.AddComponent<ParticleSystem>(); fx.AddComponent<ParticleSystemRenderer>();
        go.AddComponent<VisEquipment>().m_bodyModel = smr;
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Talker>();
        var p = go.AddComponent<Player>();
        p.m_visual = visual; p.m_name = "Human";
    }

    static void PiecePrefab(string name, Vector3 size, float health)
    {
        var go = Prefab(name);
        go.AddComponent<Piece>().m_name = name;
        foreach (var state in new[] { "new", "worn", "broken" })
        {
            var v = Child(go, state); v.transform.localScale = size;
            Visual(v, "wood");
            v.SetActive(state == "new");
        }
        go.AddComponent<BoxCollider>().size = size;
        var w = go.AddComponent<WearNTear>();
        w.m_health = health;
        w.m_new = go.transform.Find("new").gameObject; w.m_worn = go.transform.Find("worn").gameObject; w.m_broken = go.transform.Find("broken").gameObject;
        var fx = Engine.NewPrefab(name + "_destroyed_fx"); fx.AddComponent<ParticleSystem>(); fx.AddComponent<ParticleSystemRenderer>();
        w.m_destroyedEffect.m_effectPrefabs = new[] { fx };
        w.m_hitEffect.m_effectPrefabs = new[] { fx };
        var frag = Engine.NewPrefab(name + "_fragments"); Visual(frag, "wood");
        w.m_fragmentRoot = frag;
    }

    /// <summary>The prefabs of the scene, registered by name and stable hash.</summary>
    public static void RegisterPrefabs()
    {
        PlayerPrefab();
        PiecePrefab("wood_floor", new Vector3(2f, 0.2f, 2f), 200f);
        PiecePrefab("woodwall", new Vector3(2f, 2f, 0.2f), 200f);
        PiecePrefab("piece_chest_wood", new Vector3(1f, 0.8f, 0.6f), 100f);
        ZNetScene.instance.GetPrefab("piece_chest_wood").AddComponent<Container>();
        PiecePrefab("piece_groundtorch_wood", new Vector3(0.2f, 1.5f, 0.2f), 50f);
        ZNetScene.instance.GetPrefab("piece_groundtorch_wood").AddComponent<Fire>();
        CrowdPrefabs(); BuildingPrefabs(); EventPrefabs(); PlayPrefabs();
    }
    // Further prefabs, each group in its own file.
    static partial void CrowdPrefabs();
    static partial void BuildingPrefabs();
    static partial void EventPrefabs();
    static partial void PlayPrefabs();

    /// <summary>Makes the client world: session, scene, terrain, time, interface, camera.</summary>
    public static void Create(PlayerProfile profile)
    {
        WorldGenerator.instance = new WorldGenerator();
        new ZDOMan(profile.GetPlayerID());
        ZInput.Initialize();
        var main = new GameObject("_GameMain");
        main.AddComponent<Game>().SetProfile(profile);
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MonoUpdaters>();
        main.AddComponent<WearNTearUpdater>();
        var ui = new GameObject("GUI");
        ui.AddComponent<Chat>(); ui.AddComponent<Console>(); ui.AddComponent<MessageHud>(); ui.AddComponent<Hud>(); ui.AddComponent<EnemyHud>();
        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.AddComponent<Camera>();
        camGo.AddComponent<GameCamera>();
        main.AddComponent<PlayerController>();
        RegisterPrefabs();
    }

    /// <summary>Spawns the local player at the start point on the ground.</summary>
    public static Player SpawnPlayer()
    {
        Vector3 p = SpawnPoint; p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), p, Quaternion.identity);
        var pl = go.GetComponent<Player>();
        pl.SetLocalPlayer();
        return pl;
    }

    /// <summary>The minimap comes a moment after the world, as in the game.</summary>
    public static void CreateMinimap() { new GameObject("Minimap").AddComponent<Minimap>(); }
}
