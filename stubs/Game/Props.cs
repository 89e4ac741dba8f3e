// Stand-in for the game's plain world objects that the test routines place or look for: ships, carts,
// siege machines, trees and logs, fires and embers, projectiles, containers, plants, saddles, portals.
// They keep what is set and do the plain minimum their callers imply.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class SiegeMachine : MonoBehaviour { }
public class Smelter : MonoBehaviour { public int m_maxFuel = 10; }
public class Container : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class Teleport : MonoBehaviour { }
public class Tracker : MonoBehaviour { }
public class GrapplingBlocker : MonoBehaviour { }
public class GrapplingPoint : MonoBehaviour { }
public class CinderSpawner : MonoBehaviour { }
public class Sadle : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_lox";
}

/// <summary>A tree or a log: takes hits until its health is gone, then goes from the scene.</summary>
public class Destructable : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_dropWhenDestroyed;
    public void Damage(HitData hit)
    {
        var nv = GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        if (m_dropWhenDestroyed != null) Instantiate(m_dropWhenDestroyed, transform.position + Vector3.up, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}
public class TreeBase : Destructable { }
public class TreeLog : Destructable { }

public class Fire : MonoBehaviour
{
    public static readonly List<Fire> s_fires = new List<Fire>();
    private void Awake() => s_fires.Add(this);
    private void OnDestroy() => s_fires.Remove(this);
}

/// <summary>An ember: falls with its velocity and on the ground lights a house fire.</summary>
public class Cinder : MonoBehaviour
{
    public GameObject m_houseFirePrefab;
    Vector3 m_vel;
    public void Setup(Vector3 vel, int spread) { m_vel = vel; }
    private void FixedUpdate()
    {
        m_vel += Vector3.down * 9.81f * Time.fixedDeltaTime;
        transform.position += m_vel * Time.fixedDeltaTime;
        if (ZoneSystem.instance == null || transform.position.y > ZoneSystem.instance.GetGroundHeight(transform.position)) return;
        if (m_houseFirePrefab != null) Instantiate(m_houseFirePrefab, transform.position, Quaternion.identity);
        var nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

/// <summary>A projectile: flies with gravity until its time is up or it reaches the ground, then hits what is there.</summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity = 9.81f;
    public float m_ttl = 4f;
    Vector3 m_vel; HitData m_hit; Character m_owner; float m_age;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_hit = hitData;
        if (m_hit != null && owner != null) m_hit.SetAttacker(owner);
    }
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        m_vel += Vector3.down * m_gravity * dt;
        transform.position += m_vel * dt;
        bool ground = ZoneSystem.instance != null && transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position);
        if (!ground && m_age < m_ttl) return;
        if (m_hit != null)
        {
            m_hit.m_point = transform.position;
            foreach (var w in WearNTear.GetAllInstances().ToArray())
                if (w != null && (w.transform.position - transform.position).sqrMagnitude < 9f) w.Damage(m_hit);
        }
        var nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class Catapult : MonoBehaviour
{
    public Projectile m_projectile;
    public Transform m_shootPoint;
    public ItemDrop m_defaultAmmo;
    public float m_hitNoise = 50f;
}
