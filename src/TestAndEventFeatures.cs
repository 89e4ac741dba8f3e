/*
 * Adds optional test and event features to the game client, most of them started from a plugin's
 * Init calls and driven by per-frame Update or Tick calls. A sleep test, switched on by a start
 * argument, puts the local player in a bed or chair at regular intervals and logs state changes,
 * while Harmony prefixes count sleep calls and sleep messages. A mesh tracker remembers meshes
 * created by weapon trails and rocks and destroys them once their owners are gone. On connect,
 * server settings arrive through EventCfg.Set followed by Applied, EventNet registers the RPC
 * handlers and console commands, and Announcer draws announcements and plays a chime it builds
 * itself.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MelteVan;

public class CrowdSleepTest : MonoBehaviour
{
  /// <summary>
  /// Empty string means the test is off; Tick only acts on "bed" and "chair", so any other value is
  /// logged but does nothing.
  /// </summary>
  public static string Mode = "";
  /// <summary>
  /// Counters written by the SleepTestPatches prefixes and read by Tick for its log line.
  /// </summary>
  public static int SleepTrue, SleepFalse, GoodMorning, ProgressMsgs;
  public static string LastProgress = "";

  GameObject m_point;
  /// <summary>
  /// Negative values for m_readySince and m_wokeAt mean "not set"; m_nextLog and m_nextTry are
  /// Time.time deadlines.
  /// </summary>
  float m_readySince = -1f, m_nextLog, m_nextTry, m_wokeAt = -1f;
  /// <summary>
  /// m_seenWake holds the last SleepFalse count already turned into a wake time.
  /// </summary>
  int m_seenWake = 0, m_lastDay = -1;
  bool m_lastSleeping, m_lastAttached, m_lastSkip;

  public static void Init(Harmony h)
  {
    // The test runs only when the start argument is present and not empty, so the patches and the
    // component cost nothing otherwise.
    Mode = CrowdBench.Arg("-crowd_sleeptest", "");
    if(Mode == "") return;
    h.PatchAll(typeof(SleepTestPatches));
    var o = new GameObject("RustySleepTest");
    // Keeps the test object alive across scene loads so the counters and timers persist.
    DontDestroyOnLoad(o);
    o.AddComponent<CrowdSleepTest>();
    CrowdPlugin.Log.LogInfo("Schlaftest: Modus "+Mode);
  }
  static void L(string s)=>CrowdPlugin.Log.LogInfo("Schlaftest: "+s);

  void Update()
  {
    // Any exception from Tick is logged with the test prefix, so a failure in one frame doesn't
    // stop the frames that follow.
    try {Tick();} catch(Exception e) {L("Fehler "+e.Message);}
  }
  void Tick()
  {
    var p = Player.m_localPlayer;
    var env = EnvMan.instance;
    // Losing the player or the world resets the readiness timer, so the 10 second wait starts
    // again after reconnecting.
    if(p==null || env==null || ZNet.instance==null) {m_readySince=-1; return;}
    if(p.InIntro()) return;
    if(m_readySince<0)
    {
      m_readySince = Time.time;
      L("Figur da");
    }
    if(Time.time-m_readySince<10) return;   // der Test startet erst 10 Sekunden nach dem Erscheinen der Figur

    bool sleeping = p.IsSleeping(), attached = p.IsAttached(), skip = env.IsTimeSkipping();
    int day = env.GetDay();
    // A line is logged whenever sleeping, attached or day changes, and otherwise every 5 seconds.
    if(sleeping!=m_lastSleeping || attached!=m_lastAttached || day!=m_lastDay || Time.time>=m_nextLog)
    {
      m_nextLog = Time.time+5f;
      L("Tag "+day+" Anteil "+env.GetDayFraction().ToString("0.000")+" schlaeft "+sleeping+" angehaengt "+attached+" imBett "+p.InBed()+" Zwischensequenz "+p.InCutscene()+" Nacht "+(EnvMan.IsNight()||EnvMan.IsAfternoon())+" | SetSleeping an "+SleepTrue+" aus "+SleepFalse+" Morgen "+GoodMorning+" Fortschritt "+ProgressMsgs+" '"+LastProgress+"'");
      m_lastSleeping = sleeping; m_lastAttached = attached; m_lastDay = day; m_lastSkip = skip;
    }
    // A new SleepFalse count means the game just woke the player; its time drives the bed rules
    // below.
    if(!sleeping && SleepFalse!=m_seenWake) {m_seenWake = SleepFalse; m_wokeAt = Time.time;}
    if(Time.time<m_nextTry || sleeping) return;     // ist die Figur schon am Schlafen, haelt der Test sie dort
    // Attempts are limited to one every 2 seconds.
    m_nextTry = Time.time+2f;

    if(Mode=="bed")
    {
      // Example: woke at 100 s; until 108 s the player isn't put back in bed, and from 105 s on an
      // attached player stands up if sleeping isn't possible.
      bool woke = m_wokeAt>=0 && Time.time-m_wokeAt<8;
      // Ist sie aufgewacht, darf sie nicht gleich wieder hingelegt werden. Haengt sie nach dem
      // Aufwachen laenger als 5 Sekunden und ist kein Schlaf moeglich, steht sie auf.
      if(attached && m_wokeAt>=0 && Time.time-m_wokeAt>5 && !EnvMan.CanSleep()) {p.AttachStop(); m_wokeAt = -1; L("aufgestanden"); return;}
      if(!attached && !woke && EnvMan.CanSleep()) {Attach(p, true); L("ins Bett gelegt"); return;}
    }
    else if(Mode=="chair" && !attached)
    {
      Attach(p, false); L("hingesetzt");
    }
  }
  // Figur haelt sich an einem leeren Punkt fest, der Position und Drehung der Figur uebernimmt.
  void Attach(Player p, bool bed)
  {
    // A single point object is created once and moved each time, so repeated attaches don't create
    // new objects.
    if(m_point==null) m_point = new GameObject("RustySleepPoint");
    m_point.transform.position = p.transform.position;
    m_point.transform.rotation = p.transform.rotation;
    p.AttachStart(m_point.transform, null, true, bed, false, bed ? "attach_bed" : "attach_chair", new Vector3(0f, 0.5f, 0f), null);
  }
}
// Zaehlt SetSleeping der eigenen Figur sowie die Schlaf-Meldungen und schreibt sie ins Log.
static class SleepTestPatches
{
  [HarmonyPatch(typeof(Player), "SetSleeping")]
  [HarmonyPrefix]
  static void SetSleeping(Player __instance, bool sleep)
  {
    // Only the local player is counted.
    if(__instance!=Player.m_localPlayer) return;
    // As a prefix this runs before the original method, so the IsSleeping value logged next is the
    // state before the change.
    if(sleep) CrowdSleepTest.SleepTrue++; else CrowdSleepTest.SleepFalse++;
    CrowdPlugin.Log.LogInfo("Schlaftest: SetSleeping("+sleep+") war "+__instance.IsSleeping());
  }
  [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
  [HarmonyPrefix]
  static void Msg(MessageHud.MessageType type, string text)
  {
    if(text==null) return;
    // The bed-count match is case-sensitive while "morning" ignores case; any other message
    // returns before being logged.
    if(text.Contains("vikings in bed")) {CrowdSleepTest.ProgressMsgs++; CrowdSleepTest.LastProgress = text;}
    else if(text.IndexOf("morning", StringComparison.OrdinalIgnoreCase)>=0) CrowdSleepTest.GoodMorning++;
    else return;
    CrowdPlugin.Log.LogInfo("Schlaftest: Meldung "+type+" '"+text+"'");
  }
}
// Spur- und Fels-Meshes: die erzeugten Meshes werden gemerkt und freigegeben, sobald ihr
// Besitzer zerstoert ist.
static class TrailMeshFix
{
  /// <summary>
  /// Tracked counts every mesh recorded and Freed counts every mesh destroyed; both keep rising for
  /// the whole session.
  /// </summary>
  public static long Freed, Tracked;
  static float s_next;
  public static bool On = true;
  static void StartPostfix(MeleeWeaponTrail __instance)
  {
    try
    {
      UnityEngine.Mesh mesh = f_mesh(__instance);
      if(mesh == null) return;
      // s_owner and s_mesh are parallel lists: index i in both refers to the same owner and its
      // mesh.
      s_owner.Add(__instance); s_mesh.Add(mesh);
      Tracked++;
    }
    catch {}
  }
  /// <summary>
  /// Owners are stored as UnityEngine.Object so Unity's null check also reports destroyed objects
  /// as null.
  /// </summary>
  static readonly System.Collections.Generic.List<UnityEngine.Object> s_owner = new System.Collections.Generic.List<UnityEngine.Object>();
  static readonly System.Collections.Generic.List<UnityEngine.Mesh> s_mesh = new System.Collections.Generic.List<UnityEngine.Mesh>();
  public static void Init(Harmony h)
  {
    // Defaults to on; only the value "0" turns it off.
    On = CrowdBench.Arg("-crowd_trailfix", "1") != "0";
    if(!On) return;
    try {h.Patch(AccessTools.Method(typeof(MeleeWeaponTrail), "Start"), postfix: new HarmonyMethod(typeof(TrailMeshFix), "StartPostfix"));}
    catch(Exception e) {On = false; CrowdPlugin.Log.LogWarning("Spur-Meshes: "+e.Message);}
    try {h.Patch(AccessTools.Method(typeof(MineRock5), "Awake"), postfix: new HarmonyMethod(typeof(TrailMeshFix), "RockPostfix"));}
    catch(Exception e) {CrowdPlugin.Log.LogWarning("Fels-Meshes: "+e.Message);}
  }
  // Fels-Meshes: das Mesh am MeshFilter des Felses wird beim Erwachen gemerkt.
  static void RockPostfix(MineRock5 __instance)
  {
    try
    {
      UnityEngine.MeshFilter mf = f_rockMf(__instance);
      // The shared mesh of the rock's MeshFilter is recorded; when there is no filter or no mesh
      // nothing is tracked.
      UnityEngine.Mesh m = mf != null ? mf.sharedMesh : null;
      if(m == null) return;
      s_owner.Add(__instance); s_mesh.Add(m);
      Tracked++;
    }
    catch {}
  }
  /// <summary>
  /// Field accessors built once, reading private fields by name.
  /// </summary>
  static readonly AccessTools.FieldRef<MeleeWeaponTrail, UnityEngine.Mesh> f_mesh = AccessTools.FieldRefAccess<MeleeWeaponTrail, UnityEngine.Mesh>("m_trailMesh");
  static readonly AccessTools.FieldRef<MineRock5, UnityEngine.MeshFilter> f_rockMf = AccessTools.FieldRefAccess<MineRock5, UnityEngine.MeshFilter>("m_meshFilter");
  public static void Tick()
  {
    // Runs at most every 5 seconds of unscaled time, so it keeps running when the game's time
    // scale is zero.
    if(!On || Time.unscaledTime < s_next) return;
    s_next = Time.unscaledTime + 5f;
    // Walking backwards makes the swap-remove safe: the entry moved from the end into slot i has
    // already been checked, since its index was higher.
    for(int i = s_owner.Count-1; i >= 0; i--)
    {
      if(s_owner[i] != null) continue;
      UnityEngine.Mesh m = s_mesh[i];
      if(m != null) {UnityEngine.Object.Destroy(m); Freed++;}
      // Swap-remove keeps both lists aligned and avoids shifting elements; when i is the last
      // index the entry swaps with itself and is then removed.
      int last = s_owner.Count-1; s_owner[i] = s_owner[last]; s_mesh[i] = s_mesh[last];
      s_owner.RemoveAt(last); s_mesh.RemoveAt(last);
    }
  }
  public static string Status()
  {
    if(!On) return "Spur-Meshes: aus";
    // "offen" is the number of pairs whose owner still exists.
    return "Spur-/Fels-Meshes verfolgt "+Tracked+", freigegeben "+Freed+", offen "+s_owner.Count;
  }
}
public static class EventCfg
{
  public static bool Voice;
  public static float SpawnProtect, SafeRadius;
  public static Vector3 SafeCenter;
  public static string Motd = "";
  public static bool Admin, PvpForce;
  /// <summary>
  /// Incremented on each Applied call, including the one that quits the game.
  /// </summary>
  public static int Version;   // zaehlt jeden Applied-Lauf
  public static int TestTools = -1;   // -1: vom Server nicht gesagt

  /// <summary>
  /// Clears only the listed fields; SafeCenter, TestTools, Version and VoiceRange keep their
  /// values.
  /// </summary>
  public static void Begin()
  {
    Voice = false;
    SpawnProtect = 0;
    SafeRadius = 0;
    Motd = "";
    Admin = false;
    PvpForce = false;
  }
  public static float VoiceRange = 40f;   // kommt vom Server (voicerange)
  /// <summary>
  /// Also restores the default voice range of 40 m.
  /// </summary>
  public static void Reset()    // Serverstand zuruecksetzen, bevor ein neuer kommt
  {
    Begin();
    VoiceRange = 40f;
  }
  public static void Set(string k, string v)
  {
    // Invariant culture makes "12.5" parse the same way under any system locale.
    var ci = System.Globalization.CultureInfo.InvariantCulture;
    try
    {
      switch(k)
      {
        case "voice": Voice = v=="1"; break;
        // A value that doesn't parse throws, the warning below is logged and the field keeps its
        // old value; unknown keys are ignored.
        case "voicerange": VoiceRange = float.Parse(v, ci); break;
        case "spawnprot": SpawnProtect = float.Parse(v, ci); break;
        case "saferad": SafeRadius = float.Parse(v, ci); break;
        case "safex": SafeCenter.x = float.Parse(v, ci); break;
        case "safez": SafeCenter.z = float.Parse(v, ci); break;
        case "motd": Motd = v ?? ""; break;
        case "pvpforce": PvpForce = v=="1"; break;
case "testtools": TestTools = v=="1" ? 1 : 0; break;
        // Admin needs the server's "1" and the -crowd_noadmin argument left at its default "0".
        case "admin": Admin = v=="1" && CrowdBench.Arg("-crowd_noadmin", "0")=="0"; break;
      }
    }
    catch(Exception e) {CrowdPlugin.Log.LogWarning("Event-Einstellung "+k+": "+e.Message);}
  }
  public static void Applied()
  {
    Version++;
    // Verbietet der Server Testwerkzeuge und laeuft das Spiel mit Test-Parametern, wird die
    // Verbindung getrennt und das Spiel beendet.
    if(TestTools==0 && CrowdPlugin.TestFlags.Length>0)
    {
      CrowdPlugin.Log.LogWarning("Test tools are not allowed on this server (start parameter "+CrowdPlugin.TestFlags+"). Start the game without -crowd... parameters. Closing.");
      try
      {
        // The disconnect is in its own try so a failure there still reaches Application.Quit.
        if(ZNet.instance!=null) ZNet.instance.Disconnect(ZNet.instance.GetServerPeer());
      }
      catch {}
      Application.Quit();
      return;
    }
    CrowdPlugin.Log.LogInfo("Event-Einstellungen: Sprach-Chat "+(Voice ? "an ("+VoiceRange.ToString("0")+" m)" : "aus")+", Spawn-Schutz "+SpawnProtect.ToString("0")+" s, Schutzzone "+SafeRadius.ToString("0")+" m"+(Admin ? ", Admin" : "")+(Motd.Length>0 ? ", Willkommens-Text da" : ""));
  }
}
public static class EventNet
{
  public const int Proto = 1;
  public static ZRpc Rpc;
  /// <summary>
  /// True between OnConnect and OnDisconnect.
  /// </summary>
  public static bool Connected => Rpc != null;
  public static string LastReply = "";
  public static string GroupName = "", GroupMembers = "";

  public static void OnConnect(ZRpc rpc)
  {
    Rpc = rpc;
    // Each connection raises ConnCount, which lets Announcer show the welcome text once per
    // connection.
    Announcer.ConnCount++;
    try
    {
      // Handlers are registered before the hello calls below, so answers to them find a handler.
      rpc.Register<ZPackage>("RustyVoiceIn", (r, pkg) => VoiceChat.OnPacket(pkg));
      rpc.Register<string,string>("RustyVoiceGroupInfo", (r,g,members) =>
      {
        GroupName = g ?? ""; GroupMembers = members ?? "";
        CrowdPlugin.Log.LogInfo("Sprach-Gruppe: "+(GroupName.Length>0 ? GroupName+" ("+GroupMembers+")" : "keine"));
      });
      rpc.Register<string,string,float,int>("RustyAnnounce", (r, title, text, secs, chime) => Announcer.Show(title, text, secs, chime!=0));
      rpc.Register<string>("RustyAdminReply", (r, text) => {LastReply = text ?? ""; Say(LastReply);});
      rpc.Register<ZPackage>("RustyCinemaFeed", (r, pkg) => Cinema.OnFeed(pkg));
      rpc.Register<ZPackage>("RustyPins", (r, pkg) => EventPins.OnPins(pkg));
      rpc.Invoke("RustyVoiceHello", Proto);
      rpc.Invoke("RustyEventHello", Proto);
    }
    catch(Exception e) {CrowdPlugin.Log.LogWarning("Event-Verbindung: "+e.Message);}
  }
  /// <summary>
  /// Clears all per-server state so the next connection starts empty.
  /// </summary>
  public static void OnDisconnect()
  {
    Rpc = null;
    EventPins.Clear();
    GroupName = ""; GroupMembers = "";
    VoiceChat.ResetAll();
    Cinema.ForceOff();
  }
  public static void Send(string method, params object[] args)
  {
    // Without a connection Rpc is null and nothing is sent; send errors are logged and not thrown.
    try {Rpc?.Invoke(method, args);} catch(Exception e) {CrowdPlugin.Log.LogWarning("Event-Senden "+method+": "+e.Message);}
  }
  public static void Say(string text)
  {
    CrowdPlugin.Log.LogInfo("Event: "+text);
    try {Chat.instance?.AddString("[renlevel] "+text);} catch {}
    try {MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);} catch {}
  }

  public static void RegisterCommands()
  {
    // Guard so the console commands are created only once even if this is called again.
    if(s_cmds) return;
    s_cmds = true;
    new Terminal.ConsoleCommand("vgroup", "[join <name> [password] | leave] voice group: members hear each other anywhere", (Terminal.ConsoleEventArgs args) =>
    {
      // args[0] is the command itself, so a length below 2 means no arguments were given.
      if(args.Length < 2)
      {
        args.Context?.AddString(GroupName.Length>0 ? "voice group "+GroupName+": "+GroupMembers : "no voice group. /vgroup join <name> [password]");
        return;
      }
      Send("RustyVoiceGroup", args.ArgsAll);
    });
    new Terminal.ConsoleCommand("welcome", "show the server's welcome text again", (Terminal.ConsoleEventArgs args) =>
    {
      if(EventCfg.Motd.Length==0) {args.Context?.AddString("no info from this server"); return;}
      // Splits at the first '|' only: "Event|Have fun" gives title "Event" and text "Have fun";
      // without '|' the whole text is the body under the default title.
      var sp = EventCfg.Motd.Split(new char[] {'|'}, 2);
      Announcer.Show(sp.Length>1 ? sp[0].Trim() : "WELCOME TO RENLEVEL", (sp.Length>1 ? sp[1] : sp[0]).Trim(), 12f, false);
    });
    new Terminal.ConsoleCommand("pin", "[admin] <text> event marker on everyone's map at your position (or: pin x z text)", (Terminal.ConsoleEventArgs args) =>
    {
      Send("RustyAdminCmd", "pin "+args.ArgsAll);
    });
    new Terminal.ConsoleCommand("unpin", "[admin] [text|all] remove event markers", (Terminal.ConsoleEventArgs args) =>
    {
      Send("RustyAdminCmd", "unpin "+args.ArgsAll);
    });
    new Terminal.ConsoleCommand("vmute", "<name> mute a player's voice for you", (Terminal.ConsoleEventArgs args) =>
    {
      if(args.Length<2) {args.Context?.AddString("muted: "+VoiceChat.MutedList()); return;}
      VoiceChat.SetMuted(args.ArgsAll, true);
      args.Context?.AddString("muted "+args.ArgsAll);
    });
    new Terminal.ConsoleCommand("vunmute", "<name> unmute a player's voice", (Terminal.ConsoleEventArgs args) =>
    {
      if(args.Length<2) return;
      VoiceChat.SetMuted(args.ArgsAll, false);
      args.Context?.AddString("unmuted "+args.ArgsAll);
    });
    new Terminal.ConsoleCommand("voice", "voice chat status, '/voice test' plays your own mic back to you", (Terminal.ConsoleEventArgs args) =>
    {
      if(args.Length>=2 && args[1]=="bc")
      {
        VoiceChat.TestBroadcast = !VoiceChat.TestBroadcast;
        args.Context?.AddString("test tone as announcement "+VoiceChat.TestBroadcast);
        return;
      }
      if(args.Length>=2 && args[1]=="test")
      {
        VoiceChat.Loopback = !VoiceChat.Loopback;
        args.Context?.AddString("mic test "+(VoiceChat.Loopback ? "on - you hear yourself (push to talk: "+CrowdPlugin.CfgVoiceKey.Value+")" : "off"));
        return;
      }
      args.Context?.AddString(VoiceChat.StatusLine());
    });
    new Terminal.ConsoleCommand("ev", "[admin] event command, '/ev help'", (Terminal.ConsoleEventArgs args) =>
    {
      Send("RustyAdminCmd", args.Length>=2 ? args.ArgsAll : "status");
    });
    new Terminal.ConsoleCommand("announce", "[admin] <text> big announcement for everyone", (Terminal.ConsoleEventArgs args) =>
    {
      Send("RustyAdminCmd", "announce "+args.ArgsAll);
    });
    new Terminal.ConsoleCommand("countdown", "[admin] <5m|90s|off> <text> countdown for everyone", (Terminal.ConsoleEventArgs args) =>
    {
      Send("RustyAdminCmd", "countdown "+args.ArgsAll);
    });
    new Terminal.ConsoleCommand("cinema", "[admin] cinema mode (free camera, follow players, auto director)", (Terminal.ConsoleEventArgs args) =>
    {
      // ArgsAll begins with "follow", so Substring(6) leaves only the player name.
      if(args.Length>=3 && args[1]=="follow") {Cinema.FollowName(args.ArgsAll.Substring(6).Trim()); return;}
      Cinema.Toggle();
    });
  }
  static bool s_cmds;

  public static void Init(Harmony h)
  {
    RegisterCommands();
    UnityEngine.GameObject o = new UnityEngine.GameObject("RustyEvent");
    UnityEngine.Object.DontDestroyOnLoad(o);
    // All event components share one persistent object, so they survive scene changes together.
    o.AddComponent<VoiceChat>();
    o.AddComponent<Announcer>();
    o.AddComponent<SpawnGuard>();
    o.AddComponent<Cinema>();
    try {h.PatchAll(typeof(SpawnGuardPatches));} catch(Exception e) {CrowdPlugin.Log.LogWarning("Spawn-Schutz: "+e.Message);}
    try {h.PatchAll(typeof(CinemaPatches));} catch(Exception e) {CrowdPlugin.Log.LogWarning("Kinomodus: "+e.Message);}
  }
}
// Durchsagen und Stimmen-Gong. Durchsage: grosser Text im oberen Bildteil.
// Gong: ruhiger Glockenton in gebrochenem Akkord, selbst erzeugt.
public class Announcer : MonoBehaviour
{
  static string s_title = "", s_text = "";
  /// <summary>
  /// Times are Time.unscaledTime values; s_until marks the end of the display.
  /// </summary>
  static float s_until, s_start;
  static AudioSource s_src;
  static AudioClip s_chime, s_chimeDown;
  public static int Shown;
  public static int ConnCount;
  GUIStyle m_title, m_text, m_titleShadow, m_textShadow;
  public static void Show(string title, string text, float secs, bool chime)
  {
    s_title = title ?? ""; s_text = text ?? "";
    s_start = Time.unscaledTime;
    // Duration is held between 1 and 60 seconds, so 0 becomes 1 and 120 becomes 60.
    s_until = s_start + Mathf.Clamp(secs, 1f, 60f);
    Shown++;
    CrowdPlugin.Log.LogInfo("Durchsage: "+s_title+" | "+s_text);
    try {Chat.instance?.AddString("<color=#ffcc66>"+s_title+(s_text.Length>0 ? ": "+s_text : "")+"</color>");} catch {}
    if(chime) PlayChime();
  }
  public static void PlayChime(float vol = 0.55f, bool down = false)
  {
    try
    {
      // The audio source is created once on a persistent object; spatialBlend 0 makes the chime
      // play at the same loudness wherever the listener is.
      if(s_src == null)
      {
        var o = new GameObject("RustyChime");
        UnityEngine.Object.DontDestroyOnLoad(o);
        s_src = o.AddComponent<AudioSource>();
        s_src.spatialBlend = 0f;
        s_src.playOnAwake = false;
        s_src.bypassReverbZones = true;
      }
      // Both clips are generated together on first use and then reused.
      if(s_chime == null)
      {
        s_chime = MakeChime(false);
        s_chimeDown = MakeChime(true);
      }
      // Example: default vol 0.55 with a configured volume of 0.8 gives 0.44; settings above 1 are
      // clamped to 1.
      s_src.PlayOneShot(down ? s_chimeDown : s_chime, vol * Mathf.Clamp01(CrowdPlugin.CfgVoiceVolume.Value));
    }
    catch(Exception e) {CrowdPlugin.Log.LogWarning("Gong: "+e.Message);}
  }
  static AudioClip MakeChime(bool down)
  {
    int sr = 44100;
    // 44100 samples per second for 2.6 s gives 114660 mono samples.
    float dur = 2.6f; int n = (int)(sr*dur);
    var s = new float[n];
    // down plays the same three notes in reverse order.
    float[] notes = down ? new float[] {659.25f, 523.25f, 392f} : new float[] {392f, 523.25f, 659.25f};
    // Notes start 0.42 s apart, at samples 0, 18522 and 37044, and each rings until the end of the
    // clip.
    float[] onsets = {0f, 0.42f, 0.84f};
    for(int k = 0; k < 3; k++)
    {
      int start = (int)(onsets[k]*sr);
      for(int i = start; i < n; i++)
      {
        float t = (i-start)/(float)sr;
        // Linear attack over 8 ms, then exponential decay: after 1 s the envelope is about
        // exp(-2.2), roughly 0.11.
        float env = Mathf.Min(1f, t/0.008f) * Mathf.Exp(-t*2.2f);
        float ph = 2*Mathf.PI*notes[k]*t;
        float v = Mathf.Sin(ph)*0.62f + Mathf.Sin(2*ph)*0.22f + Mathf.Sin(3*ph+0.3f)*0.08f
                + Mathf.Sin(4.2f*ph)*0.04f*Mathf.Exp(-t*6f);   // kurzer holziger Anteil
        // The partial weights add up to at most 0.96, times 0.33 gives about 0.32 per note, so
        // three overlapping notes stay below 1.
        s[i] += v*env*0.33f;
      }
    }
    // Linear fade over the last 4000 samples, about 0.09 s, ending at zero.
    for(int i = n-4000; i < n; i++) s[i] *= (n-i)/4000f;
    var c = AudioClip.Create(down ? "renlevel_chime_down" : "renlevel_chime", n, 1, sr, false);
    c.SetData(s, 0);
    return c;
  }
  static int s_motdFor = -1;
  void Update()
  {
    EventPins.Apply();
    var p = Player.m_localPlayer;
    // The welcome text is shown at most once per connection, and only once a player exists and is
    // out of the intro.
    if(p==null || EventCfg.Motd.Length==0 || s_motdFor==ConnCount || p.InIntro()) return;
    s_motdFor = ConnCount;
    var sp = EventCfg.Motd.Split(new char[] {'|'}, 2);
    Show(sp.Length>1 ? sp[0].Trim() : "WELCOME TO RENLEVEL", (sp.Length>1 ? sp[1] : sp[0]).Trim(), 12f, true);
  }
  void OnGUI()
  {
    float now = Time.unscaledTime;
    string holdTitle;
    bool hold = VoiceChat.BroadcastActive(out holdTitle);
    // The announcement also stays on screen after it expires while a voice broadcast is active.
    if(now > s_until && !hold) return;
    // Styles are built lazily inside OnGUI because GUI.skin is only available during GUI calls.
    if(m_title == null)
    {
      m_title = new GUIStyle(GUI.skin.label) {fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter};
      m_title.normal.textColor = new Color(1f, 0.85f, 0.45f);
      m_titleShadow = new GUIStyle(m_title);
      m_titleShadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
      m_text = new GUIStyle(GUI.skin.label) {fontSize = 26, alignment = TextAnchor.UpperCenter, wordWrap = true};
      m_text.normal.textColor = Color.white;
      m_textShadow = new GUIStyle(m_text);
      m_textShadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
    }
    string t = s_title, tx = s_text;
    float a = 1f;
    // Fades in over 0.25 s and out over the last 0.6 s: 0.1 s after the start alpha is 0.4, and
    // 0.3 s before the end it is 0.5.
    if(now <= s_until) a = Mathf.Clamp01((now-s_start)/0.25f) * Mathf.Clamp01((s_until-now)/0.6f);
    else {t = "ANNOUNCEMENT"; tx = holdTitle;}
    var col = GUI.color;
    GUI.color = new Color(1f, 1f, 1f, a);
    float w = Screen.width, y = Screen.height*0.16f;
    // The shadow is drawn first, 3 pixels down and right, so the coloured title lies on top of it.
    GUI.Label(new Rect(3, y+3, w, 60), t, m_titleShadow);
    GUI.Label(new Rect(0, y, w, 60), t, m_title);
    if(!string.IsNullOrEmpty(tx))
    {
      GUI.Label(new Rect(w*0.15f+2, y+64, w*0.7f, 120), tx, m_textShadow);
      GUI.Label(new Rect(w*0.15f, y+62, w*0.7f, 120), tx, m_text);
    }
    // Restores the previous GUI color so other OnGUI drawing isn't faded.
    GUI.color = col;
  }
}
