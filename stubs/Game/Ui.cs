// Stand-in for the game's interface and camera: Terminal with its console commands (Chat and Console),
// MessageHud, Hud, Minimap (pins, other players), GameCamera (free fly, listener, mouse capture), ZInput
// (the same key state as the engine's Input). Shown text is printed to standard output for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line; Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public string ArgsAll => Args.Length > 1 ? FullLine.Substring(FullLine.IndexOf(' ') + 1).Trim() : "";
    }
    public class ConsoleCommand
    {
        public string Command, Description;
        readonly ConsoleEvent m_action;
        /// <summary>
        /// isCheat is ignored here, so every command runs whether or not cheats are on, unlike the
        /// game's terminal, which refuses cheat commands while cheats are off.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant(); Description = description; m_action = action;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }
    /// <summary>Commands are registered here when made, before any terminal exists.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> Lines = new List<string>();
    public static event Action<string> Printed;
    public virtual void AddString(string text)
    {
        Lines.Add(text);
        if (Lines.Count > 200) Lines.RemoveAt(0);
        Printed?.Invoke(text);
    }
    /// <summary>Splits a typed line into words and runs the registered command of the first word.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = text.Trim().TrimStart('/');
        if (text.Length == 0) return;
        var args = new ConsoleEventArgs(text, this);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var c))
        {
            try { c.RunAction(args); }
            catch (Exception e) { AddString("error: " + e.Message); }
        }
        else if (!silentFail) AddString("unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public override void AddString(string text) { base.AddString(text); System.Console.Out.WriteLine("[console] " + text); }
}

public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_name = "", m_text = "";
        public float m_timer;
    }
    public static Chat instance;
    public float m_hideDelay = 10f;
    public bool m_focus;
    private List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    public List<WorldTextInstance> WorldTexts => m_worldTexts;
    private void Awake() { instance = this; }
    public bool HasFocus() => m_focus;
    public override void AddString(string text) { base.AddString(text); System.Console.Out.WriteLine("[chat] " + text); }
    /// <summary>A speech bubble over a talker; a new text of the same talker replaces the old one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, string user, string text)
    {
        var w = m_worldTexts.FirstOrDefault(x => x.m_talkerID == senderID);
        if (w == null) { w = new WorldTextInstance { m_talkerID = senderID }; m_worldTexts.Add(w); }
        w.m_go = go; w.m_position = position; w.m_type = type; w.m_name = user; w.m_text = text; w.m_timer = 0;
    }
    /// <summary>A chat message from another player: a line in the chat and, for a shout, a bubble over the talker.</summary>
    public void OnNewChatMessage(long senderID, Vector3 position, Talker.Type type, string user, string text)
    {
        AddString(user + ": " + text);
        if (type == Talker.Type.Shout || type == Talker.Type.Ping) AddInworldText(null, senderID, position, type, user, text);
    }
    /// <summary>The bubbles over the talkers.</summary>
    private void OnGUI()
    {
        foreach (var w in m_worldTexts) GUI.Label(new Rect(0, 0, 200, 20), "bubble " + w.m_name + ": " + w.m_text);
    }
    private void Update()
    {
        foreach (var w in m_worldTexts) w.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(w => w.m_timer > 6f);
    }
}

/// <summary>
/// These three always answer false in this stub, while the game's own classes report whether the
/// menu, a text input box or a cinematic is actually showing.
/// </summary>
public static class Menu { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class CinematicsManager { public static bool IsPlaying() => false; }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> Shown = new List<string>();
    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        Shown.Add(text);
        System.Console.Out.WriteLine("[message " + type + "] " + text);
    }
}
/// <summary>
/// This is an empty class here, unlike Unity's Sprite, which carries a texture, a rect and a pivot.
/// </summary>
public class Sprite : UnityEngine.Object { }

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    private void Awake() { instance = this; }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; public long m_ownerID; }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    public int PlayerPins;
    private void Awake() { instance = this; }
    /// <summary>
    /// This always answers false in this stub, while the game's map reports whether a pin name is
    /// being typed.
    /// </summary>
    public static bool InTextInput() => false;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var p = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(p); return p;
    }
    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
    /// <summary>The players shown on the map.</summary>
    private void Update()
    {
        m_tempPlayerInfo.Clear();
        ZNet.instance?.GetOtherPublicPlayers(m_tempPlayerInfo);
        PlayerPins = m_tempPlayerInfo.Count;
    }
}

/// <summary>Keys from the engine's input state (the host sets it).</summary>
public class ZInput
{
    public static ZInput instance;
    public static void Initialize() { instance = new ZInput(); }
    public static bool GetKeyDown(KeyCode k, bool logWarning = true) => Input.GetKeyDown(k);
    public static bool GetKey(KeyCode k, bool logWarning = true) => Input.GetKey(k);
    /// <summary>
    /// This is always zero in this stub, so no mouse movement is ever seen, while the game's input
    /// reports how far the mouse moved.
    /// </summary>
    public static Vector2 GetMouseDelta() => Vector2.zero;
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private Camera m_camera;
    private Camera m_skyCamera;
    private AudioListener m_listner;
    private float m_distance = 4f;
    public float m_fov = 65f;
    bool m_freeFly; float m_freeFlySmooth;
    public bool MouseCaptured;
    public int ListenerUpdates;
    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        var sky = new GameObject("SkyCamera"); sky.transform.SetParent(transform, false); m_skyCamera = sky.AddComponent<Camera>();
        var l = new GameObject("Listener"); l.transform.SetParent(transform, false); m_listner = l.AddComponent<AudioListener>();
    }
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
    public void ToggleFreeFly() { m_freeFly = !m_freeFly; }
    public void SetFreeFlySmoothness(float s) { m_freeFlySmooth = s; }
    private void LateUpdate()
    {
        float dt = Time.unscaledDeltaTime;
        UpdateCamera(dt);
        UpdateMouseCapture();
        UpdateListner();
    }
    /// <summary>Follows the local player from behind at m_distance (free fly leaves the camera where it is).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (m_camera != null) m_camera.fieldOfView = m_fov;
        Player p = Player.m_localPlayer;
        if (p == null || m_freeFly) return;
        Vector3 eye = p.transform.position + Vector3.up * 1.7f;
        transform.position = eye - p.transform.forward * m_distance + Vector3.up * 0.5f;
        transform.rotation = Quaternion.LookRotation(eye - transform.position);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        MouseCaptured = Player.m_localPlayer != null;
        Cursor.lockState = MouseCaptured ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !MouseCaptured;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateListner()
    {
        ListenerUpdates++;
        if (m_listner != null && Player.m_localPlayer != null) m_listner.transform.position = Player.m_localPlayer.transform.position + Vector3.up * 1.7f;
    }
}
