// Stand-in for the game's characters: Character/Humanoid/Player (health, damage flow, PvP, god/ghost/fly,
// teleport, attach and sleep), BaseAI (enemy search), the rig components (VisEquipment, CharacterAnimEvent,
// ZSyncAnimation), hits and drops, and the MonoUpdaters lists that run them. Plain: no physics, no AI
// beyond the enemy search, no animation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public int m_toolTier;
    public float m_pushForce;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public bool m_ignorePVP;
    public HitType m_hitType;
    public void SetAttacker(Character attacker)
    {
        var nv = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = nv != null && nv.GetZDO() != null ? nv.GetZDO().m_uid : ZDOID.None;
    }
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        var go = ZNetScene.instance?.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    public bool m_tamed;
    public bool m_aiSkipTarget;
    public float m_walkSpeed = 1.6f, m_runSpeed = 7f;
    public Heightmap.Biome m_defeatSetGlobalKey;
    protected ZNetView m_nview;
    private Quaternion m_lookYaw = Quaternion.identity;
    protected BaseAI m_baseAI;
    public int ClothResets;
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this); Instances.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, -1f) < 0)
        {
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_health);
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); Instances.Remove(this); }
    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => m_baseAI;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool t) { m_tamed = t; m_nview?.GetZDO()?.Set("tamed".GetStableHashCode(), t ? 1 : 0); }
    public float GetMaxHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float h)
    {
        h = Mathf.Clamp(h, 0, GetMaxHealth());
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, h); else m_health = h;
    }
    public bool IsDead() => GetHealth() <= 0f;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool InGodMode() => false;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public virtual void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(GetHealth() + hp); }

    /// <summary>A hit: goes to the owner of the character, here at once.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        if (InGodMode()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer() && IsPlayer() && !IsPVPEnabled() && !hit.m_ignorePVP) return;
        ApplyDamage(hit, true, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        float dmg = hit.GetTotalDamage();
        if (m_boss && Game.instance != null)
        {
            // bosses get tougher with the players near them
            int n = Game.instance.GetPlayerDifficulty(transform.position);
            LastDifficulty = n;
            dmg /= 1f + 0.3f * (n - 1);
        }
        LastDamage = dmg;
        SetHealth(GetHealth() - dmg);
        if (GetHealth() <= 0f) OnDeath();
    }
    public float LastDamage;
    public int LastDifficulty;
    protected virtual void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsOwner()) ZNetScene.instance?.Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetCloth()
    {
        ClothResets++;
        foreach (var c in GetComponentsInChildren<Cloth>()) c.ClearTransformMotion();
    }
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        // a teleport-sized jump of the synced position resets the cloth
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner())
        {
            Vector3 p = m_nview.GetZDO().GetPosition();
            if ((p - transform.position).sqrMagnitude > 100f) ResetCloth();
            transform.position = Vector3.Lerp(transform.position, p, 0.5f);
            transform.rotation = m_nview.GetZDO().GetRotation();
        }
    }
    public virtual void CustomUpdate(float deltaTime, float time) { }
    public virtual void CustomLateUpdate(float deltaTime) { }
}

public class Humanoid : Character
{
    public int Attacks;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float fixedDeltaTime) => base.CustomFixedUpdate(fixedDeltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead()) return false;
        Attacks++;
        GetComponent<ZSyncAnimation>()?.SetTrigger("attack");
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    private float m_lookPitch;
    private bool m_debugFly;
    private bool m_godMode, m_ghostMode, m_pvp, m_sleeping, m_attached, m_attachedToBed, m_teleporting;
    private Transform m_attachPoint;
    private float m_teleportTimer;
    public float m_teleportCooldown;
    private Vector3 m_teleportTarget; private Quaternion m_teleportRot;
    public GameObject m_visual;
    public bool m_intro;
    public Vector3 m_moveDir;
    public int FixedSteps, InputTaken, InputRefused;
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy(); s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        m_nview.GetZDO().Set(ZDOVars.s_playerName, Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "Player");
    }
    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";
    public long GetPlayerID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetOwner() : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null; float bd = float.MaxValue;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bd && d < maxRange) { bd = d; best = p; }
        }
        return best;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Player GetPlayerNoiseRange(Vector3 point, float maxNoiseRange)
    {
        foreach (var p in s_players)
            if (Vector3.Distance(p.transform.position, point) < Mathf.Min(p.GetNoiseRange(), maxNoiseRange)) return p;
        return null;
    }
    public static int GetPlayersInRangeXZ(Vector3 point, float range) => s_players.Count(p => Utils.DistanceXZ(p.transform.position, point) < range);
    /// <summary>
    /// A fixed 10 here; in the game the noise range changes with how the character moves, so
    /// GetPlayerNoiseRange in this stub depends only on distance and its maxNoiseRange argument.
    /// </summary>
    public float GetNoiseRange() => 10f;
    public GameObject GetVisual() => m_visual;
    public void SetMoveDir(Vector3 d) { m_moveDir = d; }
    public void SetGodMode(bool v) { m_godMode = v; }
    public override bool InGodMode() => m_godMode;
    public void SetGhostMode(bool v) { m_ghostMode = v; }
    public bool InGhostMode() => m_ghostMode;
    public void ToggleDebugFly() { m_debugFly = !m_debugFly; }
    public bool IsDebugFlying() => m_debugFly;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InIntro() => m_intro;
    public bool InCutscene() => false;
    public void SetPVP(bool v)
    {
        m_pvp = v; m_nview?.GetZDO()?.Set(ZDOVars.s_pvp, v);
    }
    public override bool IsPVPEnabled() => m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner() ? m_nview.GetZDO().GetBool(ZDOVars.s_pvp) : m_pvp;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSwitchPVP() => true;
    /// <summary>
    /// distantTeleport is ignored and the jump always lands after a fixed half second in
    /// FixedUpdate, whereas the game waits for the target area to load on a distant teleport.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown > 0f) return false;
        m_teleporting = true; m_teleportTimer = 0; m_teleportTarget = pos; m_teleportRot = rot;
        return true;
    }
    public bool IsTeleporting() => m_teleporting;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attached = true; m_attachedToBed = isBed; m_attachPoint = attachPoint;
        transform.position = attachPoint.position; transform.rotation = attachPoint.rotation;
    }
    public void AttachStop() { m_attached = false; m_attachedToBed = false; m_attachPoint = null; }
    public bool IsAttached() => m_attached;
    public bool InBed() => m_attached && m_attachedToBed;
    public bool IsSleeping() => m_sleeping;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel)
    {
        // standing on a ship or cart: the carrier's id and the place on it
        parent = ZDOID.None; attachJoint = ""; relativePos = Vector3.zero; relativeRot = Quaternion.identity; relativeVel = Vector3.zero;
        if (m_standingOn == null) return false;
        var nv = m_standingOn.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return false;
        parent = nv.GetZDO().m_uid;
        relativePos = m_standingOn.transform.InverseTransformPoint(transform.position);
        relativeRot = Quaternion.Inverse(m_standingOn.transform.rotation) * transform.rotation;
        return true;
    }
    public GameObject m_standingOn;
    /// <summary>
    /// Always true here, so InputRefused never grows; in the game it refuses input while chat, the
    /// console, menus or the inventory are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;

    private void Update()
    {
        if (this != m_localPlayer) return;
        if (TakeInput()) InputTaken++; else { InputRefused++; return; }
        if (ZInput.GetKeyDown(KeyCode.Mouse0) || Input.GetKeyDown(KeyCode.Mouse0)) StartAttack(null, false);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        FixedSteps++;
        if (this != m_localPlayer) return;
        float dt = Time.fixedDeltaTime;
        if (m_teleporting)
        {
            m_teleportTimer += dt;
            if (m_teleportTimer > 0.5f)
            {
                transform.position = m_teleportTarget; transform.rotation = m_teleportRot;
                if (ZoneSystem.instance != null && !m_debugFly) transform.position = new Vector3(m_teleportTarget.x, Mathf.Max(m_teleportTarget.y, ZoneSystem.instance.GetGroundHeight(m_teleportTarget)), m_teleportTarget.z);
                m_teleporting = false;
            }
        }
        if (m_attached && m_attachPoint != null) transform.position = m_attachPoint.position;
        else if (m_moveDir != Vector3.zero) transform.position += m_moveDir * 4f * dt;
        if (m_teleportCooldown > 0) m_teleportCooldown -= dt;
        var z = m_nview?.GetZDO();
        if (z != null) { z.SetPosition(transform.position); z.SetRotation(transform.rotation); }
    }
}

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> Instances = new List<BaseAI>();
    private Character m_character;
    public float m_viewRange = 50f;
    public bool m_huntPlayer;
    public bool m_sleeping;
    public Character Target;
    public int Updates;
    protected virtual void Awake() { m_character = GetComponent<Character>(); Instances.Add(this); }
    protected virtual void OnDestroy() { Instances.Remove(this); }
    public bool IsSleeping() => m_sleeping;
    public bool HuntPlayer() => m_huntPlayer;
    /// <summary>
    /// Enmity here is only player against non-player, whereas the game compares the two characters'
    /// factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != b && a != null && b != null && a.IsPlayer() != b.IsPlayer() && !b.IsTamed();
    public bool CanSenseTarget(Character t) => t != null && Vector3.Distance(t.transform.position, transform.position) < m_viewRange;
    /// <summary>The nearest enemy this creature can sense.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Character FindEnemy()
    {
        Character best = null; float bd = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, c) || c.IsDead() || c.m_aiSkipTarget || !CanSenseTarget(c)) continue;
            float d = (c.transform.position - transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }
    public virtual void UpdateAI(float dt)
    {
        Updates++;
        if (m_sleeping || m_character == null) return;
        Target = FindEnemy();
        // nothing seen: a player heard nearby, or for a hunter the closest player
        if (Target == null) Target = Player.GetPlayerNoiseRange(transform.position, 20f);
        if (Target == null && m_huntPlayer) Target = Player.GetClosestPlayer(transform.position, m_viewRange * 2f);
    }
}
public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }
    public List<Drop> m_drops = new List<Drop>();
    public List<KeyValuePair<GameObject, int>> LastDrops;
    internal void OnDeath()
    {
        LastDrops = GenerateDropList();
        foreach (var kv in LastDrops)
            for (int i = 0; i < kv.Value; i++)
                Instantiate(kv.Key, transform.position + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up, Quaternion.identity);
    }
    /// <summary>The drops of a death; "one per player" drops count the players once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int players = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
        foreach (var d in m_drops)
        {
            // m_levelMultiplier is ignored in this stub, whereas the game raises the amount with
            // the creature's level.
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = d.m_onePerPlayer ? players : UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }
}

public class VisEquipment : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public SkinnedMeshRenderer m_bodyModel;
    int m_model; Vector3 m_skin = Vector3.one, m_hair = Vector3.one;
    public int Updates;
    public readonly Dictionary<string, int> Items = new Dictionary<string, int>();
    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
    public int GetModelIndex() => m_model;
    public void SetModel(int i) { m_model = i; }
    public void SetSkinColor(Vector3 c) { m_skin = c; }
    public void SetHairColor(Vector3 c) { m_hair = c; }
    public void SetBeardItem(int h) => Items["beard"] = h;
    public void SetHairItem(int h) => Items["hair"] = h;
    public void SetHelmetItem(int h) => Items["helmet"] = h;
    public void SetChestItem(int h) => Items["chest"] = h;
    public void SetLegItem(int h) => Items["legs"] = h;
    public void SetUtilityItem(int h) => Items["utility"] = h;
    public void SetShoulderItem(int h, int variant, int quality) => Items["shoulder"] = h;
    public void SetLeftItem(int h, int variant, int quality) => Items["left"] = h;
    public void SetRightItem(int h, int quality) => Items["right"] = h;
    public void SetLeftBackItem(int h, int variant, int quality) => Items["leftback"] = h;
    public void SetRightBackItem(int h, int quality) => Items["rightback"] = h;
    public void CustomFixedUpdate(float deltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time) { Updates++; }
    public void CustomLateUpdate(float deltaTime) { }
}

public class CharacterAnimEvent : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public int IkCalls, Steps;
    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAnimatorIK(int layerIndex)
    {
        IkCalls++;
        var an = GetComponent<Animator>();
        an?.SetLookAtWeight(1f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { Steps++; }
    public void CustomUpdate(float deltaTime, float time) { if (GetComponent<Animator>() is Animator a && a.enabled && a.gameObject.activeInHierarchy) OnAnimatorIK(0); }
    public void CustomLateUpdate(float deltaTime) { }
}

public class ZSyncAnimation : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    ZNetView m_nview; Animator m_animator;
    public int Steps;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_animator = GetComponentInChildren<Animator>(); Instances.Add(this); }
    private void OnDestroy() => Instances.Remove(this);
    public void SetTrigger(string name) { RPC_SetTrigger(ZDOMan.GetSessionID(), name); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    /// <summary>Copies the synced animator values (stored under 438569 + the parameter hash) into the animator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        Steps++;
        if (m_nview == null || m_nview.GetZDO() == null || m_animator == null || m_nview.IsOwner()) return;
        var z = m_nview.GetZDO();
        foreach (var p in m_animator.parameters)
        {
            if (p.type == AnimatorControllerParameterType.Float) m_animator.SetFloat(p.nameHash, z.GetFloat(438569 + p.nameHash, 0f));
            else if (p.type == AnimatorControllerParameterType.Bool) m_animator.SetBool(p.nameHash, z.GetInt(438569 + p.nameHash, 0) != 0);
        }
    }
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime) { }
}

public class ZSyncTransform : MonoBehaviour { public bool m_syncPosition = true; }
public class Tameable : MonoBehaviour { }
public class Talker : MonoBehaviour { public enum Type { Whisper, Normal, Shout, Ping } }
public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Always true here, so Refused never grows; the game's version refuses input while chat, the
    /// console or a menu is open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
    public int Taken, Refused;
    private void FixedUpdate() { if (TakeInput()) Taken++; else Refused++; }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public int Shown;
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c, bool isVisible)
    {
        Player lp = Player.m_localPlayer;
        if (lp == null || c == lp) return false;
        return isVisible && Vector3.Distance(c.transform.position, lp.transform.position) < 30f;
    }
    private void LateUpdate()
    {
        Shown = 0;
        foreach (var c in Character.GetAllCharacters().ToList()) if (TestShow(c, true)) Shown++;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable] public class SharedData { public string m_name = ""; public int m_toolTier; public float m_attackForce = 20f; public HitData.DamageTypes m_damages; }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }
    private static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
}

public class Ragdoll : MonoBehaviour
{
    private ZNetView m_nview;
    private Rigidbody[] m_bodies;
    public float m_ttl = 8f;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_bodies = GetComponentsInChildren<Rigidbody>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { foreach (var b in m_bodies) b.WakeUp(); }
}

public class TombStone : MonoBehaviour
{
    private ZNetView m_nview;
    public Floating m_floater;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_floater = GetComponent<Floating>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    private bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == ZDOMan.GetSessionID();
}
public class Floating : MonoBehaviour { }

public class MeleeWeaponTrail : MonoBehaviour, IMonoUpdater
{
    public class Point { public Vector3 basePosition, tipPosition; public float timeCreated; }
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    private List<Point> m_points = new List<Point>();
    private List<Point> m_smoothedPoints = new List<Point>();
    private Mesh m_trailMesh;
    private Vector3 m_lastPosition;
    private int m_pointsPoolIndex;
    public bool m_emit = true;
    private void Awake() { Instances.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { m_trailMesh = new Mesh { name = "Trail" }; m_lastPosition = transform.position; }
    private void OnDestroy() { Instances.Remove(this); }
    public void CustomFixedUpdate(float deltaTime) { }
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime)
    {
        if (!m_emit) return;
        if ((transform.position - m_lastPosition).sqrMagnitude > 1e-6f)
            m_points.Add(new Point { basePosition = transform.position, tipPosition = transform.position + transform.up, timeCreated = Time.time });
        if (m_points.Count > 20) m_points.RemoveAt(0);
        m_lastPosition = transform.position;
    }
}

/// <summary>Runs the registered updaters in the engine's Update, FixedUpdate and LateUpdate.</summary>
public class MonoUpdaters : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        MonoUpdatersExtra.CustomFixedUpdate(Character.Instances, "MonoUpdaters.FixedUpdate.Character", dt);
        MonoUpdatersExtra.CustomFixedUpdate(ZSyncAnimation.Instances, "MonoUpdaters.FixedUpdate.ZSyncAnimation", dt);
        MonoUpdatersExtra.CustomFixedUpdate(CharacterAnimEvent.Instances, "MonoUpdaters.FixedUpdate.CharacterAnimEvent", dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime, t = Time.time;
        MonoUpdatersExtra.CustomUpdate(VisEquipment.Instances, "MonoUpdaters.Update.VisEquipment", dt, t);
        MonoUpdatersExtra.CustomUpdate(CharacterAnimEvent.Instances, "MonoUpdaters.Update.CharacterAnimEvent", dt, t);
        MonoUpdatersExtra.UpdateAI(BaseAI.Instances, "MonoUpdaters.Update.BaseAI", dt);
        if (WearNTearUpdater.instance != null) WearNTearUpdater.instance.UpdateWearNTear(dt, t);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        MonoUpdatersExtra.CustomLateUpdate(MeleeWeaponTrail.Instances, "MonoUpdaters.LateUpdate.MeleeWeaponTrail", Time.deltaTime);
    }
}

public static class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomFixedUpdate(List<IMonoUpdater> container, string profileScope, float deltaTime)
    {
        foreach (var u in container.ToList()) if (u is Behaviour b && b.isActiveAndEnabled) u.CustomFixedUpdate(deltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomUpdate(List<IMonoUpdater> container, string profileScope, float deltaTime, float time)
    {
        foreach (var u in container.ToList()) if (u is Behaviour b && b.isActiveAndEnabled) u.CustomUpdate(deltaTime, time);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomLateUpdate(List<IMonoUpdater> container, string profileScope, float deltaTime)
    {
        foreach (var u in container.ToList()) if (u is Behaviour b && b.isActiveAndEnabled) u.CustomLateUpdate(deltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(List<BaseAI> container, string profileScope, float deltaTime)
    {
        foreach (var ai in container.ToList()) if (ai.isActiveAndEnabled) ai.UpdateAI(deltaTime);
    }
}
