// The host's voice lines: `audio` prints what the player hears (the one-shot clips played since the
// last `audio`, and each playing audio source with the level of its next 0.1 s), `reconnect` drops
// the connection and connects again to a fresh server stand-in with the same settings.
using System.Globalization;
using System.Linq;
using UnityEngine;

public static partial class Program
{
    static int s_oneShotsShown;

    static partial void VoiceCommand(string[] w, ref bool handled)
    {
        switch (w[0])
        {
            case "audio":
                lock (AudioSource.OneShots)
                {
                    foreach (var (clip, vol) in AudioSource.OneShots.Skip(s_oneShotsShown))
                        System.Console.Out.WriteLine("[audio] one-shot " + clip + " " + vol.ToString("0.00", CultureInfo.InvariantCulture));
                    s_oneShotsShown = AudioSource.OneShots.Count;
                }
                foreach (var s in Object.FindObjectsOfType<AudioSource>().Where(s => s.enabled && s.isPlaying))
                {
                    var next = new float[s.clip.frequency / 10];
                    s.clip.GetData(next, s.timeSamples);
                    float level = Mathf.Sqrt(next.Sum(x => x * x) / next.Length);
                    System.Console.Out.WriteLine("[audio] playing " + s.gameObject.name + " (" + s.clip.name + ") level " + level.ToString("0.00", CultureInfo.InvariantCulture));
                }
                handled = true;
                break;
            case "reconnect":
                {
                    var old = s_server;
                    ZNet.instance.Disconnect(ZNet.instance.GetServerPeer());
                    var (client, server) = ZSteamSocket.Pair();
                    s_server = new Server(server) { ClientPos = old.ClientPos };
                    foreach (var kv in old.Settings) s_server.Settings[kv.Key] = kv.Value;
                    s_server.SetBots(old.Bots.Count);
                    ZNet.instance.Connect(client, Game.instance.GetPlayerProfile().GetName());
                    handled = true;
                    break;
                }
        }
    }
}
