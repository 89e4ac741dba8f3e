// Stand-in for the game's prefabs that the building, corpse and mesh parts of the plug-in handle: a
// player's ragdoll (jointed bodies), a player's tombstone (floating stone with a name canvas and
// particles) and a mineable rock whose mesh is copied when it wakes.
using UnityEngine;

public static partial class GameWorld
{
    static partial void BuildingPrefabs()
    {
        var rag = Prefab("Player_ragdoll");
        rag.AddComponent<ZSyncTransform>();
        Rigidbody parent = null;
        foreach (var b in new[] { "Hips", "Spine", "Head" })
        {
            var bone = Child(parent != null ? parent.gameObject : rag, b);
            bone.transform.localPosition = new Vector3(0f, b == "Hips" ? 1f : 0.4f, 0f);
            var rb = bone.AddComponent<Rigidbody>();
            bone.AddComponent<CapsuleCollider>();
            if (parent != null) bone.AddComponent<CharacterJoint>().connectedBody = parent;
            Visual(bone, "PlayerMaterial");
            parent = rb;
        }
        rag.AddComponent<Ragdoll>();

        var tomb = Prefab("Player_tombstone");
        tomb.AddComponent<Rigidbody>();
        tomb.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 0.3f);
        tomb.AddComponent<ZSyncTransform>();
        tomb.AddComponent<Floating>();
        Visual(Child(tomb, "model"), "stone");
        Child(tomb, "Canvas").AddComponent<Canvas>();
        var fx = Child(tomb, "fx"); fx.AddComponent<ParticleSystem>(); fx.AddComponent<ParticleSystemRenderer>();
        tomb.AddComponent<TombStone>();

        var rock = Prefab("rock");
        Visual(rock, "stone");
        rock.AddComponent<MineRock5>();
    }
}
