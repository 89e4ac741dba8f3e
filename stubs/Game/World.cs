// Stand-in for the game's world: a plain terrain formula (WorldGenerator), heightmap tiles around the
// player (Heightmap, ZoneSystem), day and night with the sleep rule (EnvMan), the game session
// (Game, FejdStartup, PlayerProfile), building pieces and their wear/structure pass (WearNTear,
// WearNTearUpdater, EffectList) and a few plain world objects the tests place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float WaterLevel = 30f;
    /// <summary>Rolling meadows around the origin; east of x = 400 the land falls into the sea.</summary>
    public float GetHeight(float x, float z) => GetBiomeHeight(Heightmap.Biome.Meadows, x, z, out _, false, false);
    /// <summary>
    /// The biome, preGeneration and shallowLakes arguments are ignored and the mask is always black
    /// here, while the game's generator shapes height per biome.
    /// </summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float x, float z, out Color mask, bool preGeneration = false, bool shallowLakes = false)
    {
        mask = Color.black;
        float h = 34f + 3f * Mathf.Sin(x / 37f) * Mathf.Cos(z / 41f) + 1.5f * Mathf.Sin((x + z) / 13f);
        if (x > 400f) h -= Mathf.Min(20f, (x - 400f) * 0.2f);
        return h;
    }
    /// <summary>
    /// Only Ocean or Meadows can come out of this stub, and oceanLevel and waterAlwaysOcean are
    /// ignored, while the game's generator also returns the other biomes.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
        => GetHeight(x, z) < WaterLevel - 1f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    public Heightmap.Biome GetBiome(Vector3 p) => GetBiome(p.x, p.z);
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    private static List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    private List<float> m_heights = new List<float>();
    public bool IsDistantLod => m_isDistantLod;
    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);
    /// <summary>Samples the world generator on a (width+1)² grid around this tile's centre, relative to its height.</summary>
    public void Generate()
    {
        m_heights.Clear();
        Vector3 c = transform.position; int n = m_width + 1; float half = m_width / 2;
        for (int iz = 0; iz < n; iz++)
            for (int ix = 0; ix < n; ix++)
                m_heights.Add(WorldGenerator.instance.GetHeight(c.x + (ix - half) * m_scale, c.z + (iz - half) * m_scale) - c.y);
    }
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = WorldGenerator.WaterLevel;
    public int m_activeArea = 1;
    readonly Dictionary<Vector2s, Heightmap> m_zones = new Dictionary<Vector2s, Heightmap>();
    private void Awake() { instance = this; }
    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s z) => new Vector3(z.x * 64f, 0f, z.y * 64f);
    public bool IsZoneLoaded(Vector2s z) => m_zones.ContainsKey(z);
    public bool IsZoneLoaded(Vector3 p) => IsZoneLoaded(GetZone(p));
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);
    /// <summary>
    /// This always reports success here and uses the formula's height rather than loaded terrain,
    /// while the game's version can return false where it finds no ground.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float h) { h = GetGroundHeight(p); return true; }
    /// <summary>Loads heightmap tiles in the zones around the reference point and unloads far ones.</summary>
    private void Update()
    {
        if (ZNet.instance == null) return;
        Vector2s c = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++)
            {
                var z = new Vector2s(x, y);
                if (m_zones.ContainsKey(z)) continue;
                var go = new GameObject("Terrain " + z);
                Vector3 p = GetZonePos(z); p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
                go.transform.position = p;
                var hm = go.AddComponent<Heightmap>(); hm.Generate();
                m_zones[z] = hm;
            }
        foreach (var kv in m_zones.ToList())
            if (Math.Abs(kv.Key.x - c.x) > m_activeArea + 1 || Math.Abs(kv.Key.y - c.y) > m_activeArea + 1)
            { Destroy(kv.Value.gameObject); m_zones.Remove(kv.Key); }
    }
}

/// <summary>Day and night (a day lasts m_dayLengthSec), forced environments, and the sleep rule.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    public Light m_dirLight;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string ForcedEnvironment = "";
    double m_totalSeconds;
    bool m_skipping; float m_skipUntil;
    float m_sleepSince = -1f;
    private void Awake()
    {
        instance = this;
        m_totalSeconds = m_dayLengthSec * 1.3f; // day 1, morning
        var sun = new GameObject("Sun"); m_dirLight = sun.AddComponent<Light>(); m_dirLight.type = LightType.Directional;
    }
    public double TotalSeconds { get => m_totalSeconds; set => m_totalSeconds = value; }
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(m_totalSeconds / m_dayLengthSec % 1.0);
    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    public static bool IsNight() { float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public static bool IsDay() => !IsNight();
    public static bool IsAfternoon() { float f = instance.GetDayFraction(); return f > 0.5f && f <= 0.75f; }
    /// <summary>
    /// In this stub, wetness comes only from a forced Rain or ThunderStorm name, not from the
    /// weather the game's environment would be running.
    /// </summary>
    public static bool IsWet() => instance != null && (instance.ForcedEnvironment == "Rain" || instance.ForcedEnvironment == "ThunderStorm");
    public static bool CanSleep() => IsAfternoon() || IsNight();
    public bool IsTimeSkipping() => m_skipping;
    public void SetForceEnvironment(string env) { ForcedEnvironment = env ?? ""; }
    /// <summary>Advances game time; when every player is in bed and sleep is possible, sleeps until morning.</summary>
    private void Update()
    {
        m_totalSeconds += Time.deltaTime;
        if (m_dirLight != null) m_dirLight.transform.rotation = Quaternion.Euler(GetDayFraction() * 360f - 90f, 30f, 0f);
        Player lp = Player.m_localPlayer;
        if (lp == null) return;
        if (m_skipping)
        {
            if (Time.time < m_skipUntil) return;
            m_totalSeconds = (GetDay() + (GetDayFraction() > 0.25f ? 1 : 0)) * (double)m_dayLengthSec + m_dayLengthSec * 0.25;
            m_skipping = false;
            lp.SetSleeping(false);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Good morning");
            return;
        }
        var players = Player.GetAllPlayers();
        int inBed = players.Count(p => p.InBed());
        if (inBed == 0) { m_sleepSince = -1f; return; }
        if (m_sleepSince < 0) m_sleepSince = Time.time;
        if (Time.time - m_sleepSince > 1f && Time.time - m_sleepSince - Time.deltaTime <= 1f)
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, inBed + "/" + players.Count + " vikings in bed");
        if (inBed == players.Count && CanSleep() && Time.time - m_sleepSince > 2f)
        {
            lp.SetSleeping(true);
            m_skipping = true; m_skipUntil = Time.time + 3f; m_sleepSince = -1f;
        }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public float m_difficultyScaleRange = 200f;
    PlayerProfile m_profile;
    public float m_loadTime = 1f;
    float m_spawnAt = -1f;
    private void Awake() { instance = this; }
    public void SetProfile(PlayerProfile p) { m_profile = p; }
    /// <summary>Spawns the local player once the server connection is up and the world has loaded (m_loadTime), and again that long after a death.</summary>
    private void Update()
    {
        if (Player.m_localPlayer != null) { m_spawnAt = -1f; return; }
        var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        if (peer == null || !peer.IsReady()) return;
        if (m_spawnAt < 0f) m_spawnAt = Time.time + m_loadTime;
        else if (Time.time >= m_spawnAt) GameWorld.SpawnPlayer();
    }
    public PlayerProfile GetPlayerProfile() => m_profile;
    /// <summary>Players near a point, for boss difficulty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPlayerDifficulty(Vector3 pos)
    {
        int n = Player.GetAllPlayers().Count(p => Vector3.Distance(p.transform.position, pos) < m_difficultyScaleRange);
        return Math.Max(1, n);
    }
}

public static class FileHelpers { public enum FileSource { Auto, Local, Legacy, Cloud } }

/// <summary>A character profile saved as a file under the profile folder.</summary>
public class PlayerProfile
{
    public static string Folder = Path.Combine(AppContext.BaseDirectory, "characters");
    readonly string m_filename;
    string m_playerName = "Stranger";
    long m_playerID = 1000 + Math.Abs(Environment.TickCount % 100000);
    public bool m_firstSpawn = true;
    /// <summary>
    /// The file source is ignored, and this stub always reads and writes plain text lines under
    /// Folder.
    /// </summary>
    public PlayerProfile(string filename, FileHelpers.FileSource source) { m_filename = filename; }
    static string PathOf(string name) => Path.Combine(Folder, name + ".fch");
    public static bool HaveProfile(string name) => File.Exists(PathOf(name));
    public static PlayerProfile Load(string name)
    {
        var p = new PlayerProfile(name, FileHelpers.FileSource.Local);
        string[] l = File.ReadAllLines(PathOf(name));
        p.m_playerName = l[0]; p.m_playerID = long.Parse(l[1]); p.m_firstSpawn = bool.Parse(l[2]);
        return p;
    }
    public void SetName(string n) { m_playerName = n; }
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) { m_playerID = id; }
    public bool Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllLines(PathOf(m_filename), new[] { m_playerName, m_playerID.ToString(), m_firstSpawn.ToString() });
        return true;
    }
}

/// <summary>The start screen's part: reads the command line when the game starts.</summary>
public class FejdStartup : MonoBehaviour
{
    public static string[] CommandLine = new string[0];
    public static string StartCharacter;
    private void Awake() { ParseArguments(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ParseArguments()
    {
        string[] a = CommandLine;
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i] == "-crowd_char" || a[i] == "-character") StartCharacter = a[i + 1].ToLowerInvariant();
    }
}

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    public static int Created;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (var p in m_effectPrefabs)
        {
            if (p == null) continue;
            var go = UnityEngine.Object.Instantiate(p, basePos, baseRot);
            UnityEngine.Object.Destroy(go, 2f);
            list.Add(go); Created++;
        }
        return list.ToArray();
    }
}

/// <summary>A building piece: health, wear visuals, support from the ground or its neighbours.</summary>
public class WearNTear : MonoBehaviour
{
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly Dictionary<(int, int, int), List<WearNTear>> s_grid = new Dictionary<(int, int, int), List<WearNTear>>();
    public GameObject m_new, m_worn, m_broken;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_fragmentRoot;
    public float m_support = 1f;
    public bool m_needsSupport = true;
    public static int Destroyed, Fragments, CoverUpdates;
    ZNetView m_nview;
    (int, int, int) m_cell;
    bool m_destroying;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        m_cell = Cell(transform.position);
        if (!s_grid.TryGetValue(m_cell, out var l)) s_grid[m_cell] = l = new List<WearNTear>();
        l.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }
    private void OnDestroy()
    {
        s_allInstances.Remove(this);
        if (s_grid.TryGetValue(m_cell, out var l)) l.Remove(this);
    }
    static (int, int, int) Cell(Vector3 p) => (Mathf.FloorToInt(p.x / 2f), Mathf.FloorToInt(p.y / 2f), Mathf.FloorToInt(p.z / 2f));
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    float Health => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(Health / m_health);
    /// <summary>
    /// This only counts calls in this stub, while the game's piece works out how sheltered it is
    /// from the sky.
    /// </summary>
    public void UpdateCover(float dt) { CoverUpdates++; }
    /// <summary>
    /// This has an empty body here, while the game's piece updates its material for Ashlands wear.
    /// </summary>
    public void UpdateAshlandsMaterialValues(float time) { }
    /// <summary>The structural check: support comes from the ground or from a supported neighbour.</summary>
    public void UpdateWear(float time)
    {
        if (m_destroying) return;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
        if (!m_needsSupport || transform.position.y - ground < 0.6f) { m_support = 1f; return; }
        float best = 0f;
        var c = m_cell;
        for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (s_grid.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out var l))
                        foreach (var o in l)
                            if (o != this && o != null && !o.m_destroying && o.transform.position.y <= transform.position.y + 0.1f
                                && (o.transform.position - transform.position).sqrMagnitude < 4.5f)
                                best = Mathf.Max(best, o.m_support - (o.transform.position.y < transform.position.y - 0.1f ? 0.1f : 0.25f));
        m_support = best;
        if (m_support < 0.05f && m_nview != null && m_nview.IsOwner()) Destroy();
    }
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroying || !m_nview.IsOwner()) return;
        float h = Health - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, h);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (h <= 0f) Destroy();
    }
    /// <summary>
    /// blockDrop is ignored and nothing drops at all in this stub, while the game's piece drops its
    /// build resources unless told not to.
    /// </summary>
    public bool Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        Destroy();
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        if (m_destroying) return;
        m_destroying = true; Destroyed++;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        RPC_CreateFragments(ZDOMan.GetSessionID(), transform.position);
        ZNetScene.instance?.Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_CreateFragments(long peer, Vector3 hitPoint)
    {
        Fragments++;
        if (m_fragmentRoot == null) return;
        var f = Instantiate(m_fragmentRoot, transform.position, transform.rotation);
        UnityEngine.Object.Destroy(f, 1f);
    }
}

/// <summary>Runs the cover pass (one round a second) and the structural pass (m_updatesPerFrame pieces a frame).</summary>
public class WearNTearUpdater : MonoBehaviour
{
    public static WearNTearUpdater instance;
    private static int s_ashlandsWearTexture = Shader.PropertyToID("_AshlandsWearTexture");
    public Texture2D m_ashlandsWearTexture;
    private float m_sleepUntil, m_sleepUntilNext;
    private int m_index;
    private int m_updatesPerFrame = 50;
    public int Rounds;
    private void Awake() { instance = this; m_ashlandsWearTexture = new Texture2D(4, 4) { name = "AshlandsWear" }; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTear(float deltaTime, float time)
    {
        var all = WearNTear.GetAllInstances();
        if (m_sleepUntilNext.Equals(m_sleepUntil))
        {
            // a new round: cover and material values of every piece
            m_sleepUntilNext = time + 1f; Rounds++;
            Shader.SetGlobalTexture(s_ashlandsWearTexture, m_ashlandsWearTexture);
            foreach (var w in all.ToList()) { if (w.enabled) w.UpdateCover(deltaTime); w.UpdateAshlandsMaterialValues(time); }
            return;
        }
        if (m_index >= all.Count)
        {
            if (time >= m_sleepUntilNext) { m_index = 0; m_sleepUntil = m_sleepUntilNext; }
            return;
        }
        int end = Math.Min(all.Count, m_index + m_updatesPerFrame);
        var part = all.GetRange(m_index, end - m_index);
        m_index = end;
        foreach (var w in part) if (w != null) w.UpdateWear(time);
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public long m_creator;
    public bool IsCreator() => m_creator == ZDOMan.GetSessionID();
}

/// <summary>A ward or the safe zone: building needs access at a point.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    static readonly List<PrivateArea> s_all = new List<PrivateArea>();
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // Any area in range denies access here, and flash and wardCheck are ignored, while the
        // game's wards let their owner and permitted players build and only apply when they are
        // active.
        foreach (var a in s_all) if (Vector3.Distance(a.transform.position, point) < a.m_radius + radius) return false;
        return true;
    }
}

public class MineRock5 : MonoBehaviour
{
    private MeshFilter m_meshFilter;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_meshFilter = GetComponent<MeshFilter>();
        if (m_meshFilter != null && m_meshFilter.sharedMesh != null) m_meshFilter.sharedMesh = Instantiate(m_meshFilter.sharedMesh);
    }
}
