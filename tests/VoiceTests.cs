/*
 * Runs voice chat through held keys and typed commands, with B to talk, H to announce and voice
 * test for the mic loop, then checks screen markers, chime sounds and the counters in the voice
 * status line. The tests cover that announcing needs admin, that the mic stream plays after a
 * reconnect and that a muted name is silent and saved while announcements still get through.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class VoiceTests
{
    /// <summary>
    /// Reads the number after a label; if the label is missing int.Parse throws.
    /// </summary>
    static int Count(string status, string what) => int.Parse(Regex.Match(status, what + @" (\d+)").Groups[1].Value);

    [Fact]
    public void TalkHearAnnounceAndTestTone()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -server admin=1",
            "wait 2.5", "hold B 1.5", "wait 0.6", "screen", "wait 0.4", "screen", "wait 1", "type voice",
            "type voice test", "hold B 1", "wait 0.5", "screen", "wait 0.3", "screen", "wait 1",
            "hold H 1.5", "wait 0.7", "screen", "wait 3.5", "audio", "type voice", "quit");
        r.Contains("● talking", "● Player", "● you (mic test)", "● ANNOUNCING TO EVERYONE", "ANNOUNCEMENT",
            "Sprach-Durchsage: Start-Ton", "Sprach-Durchsage: Abschluss-Ton",
            "[audio] one-shot renlevel_chime 0.55", "[audio] one-shot renlevel_chime_down 0.50");
        // One status line comes before the mic test and one at the end.
        var status = r.Lines("[console] voice on");
        Assert.Equal(2, status.Length);
        Assert.All(status, s => Assert.Contains("steam ok", s));
        Assert.All(status, s => Assert.Equal(0, Count(s, "decode errors")));
        Assert.True(Count(status[0], "sent") > 0 && Count(status[0], "received") > 0, status[0]);
        // Both sent and received must grow between the two status lines.
        Assert.True(Count(status[1], "sent") > Count(status[0], "sent") && Count(status[1], "received") > Count(status[0], "received"), status[1]);
        Assert.Empty(r.Lines("[Warning"));

        // A second host runs the built-in voice test without any held keys.
        var t = new HostRun().Run("-crowd_lowend 0 -crowd_voicetest 1,1", "wait 4", "type voice", "quit");
        t.Contains("Sprach-Test: spreche (2)", "Sprach-Chat: voice on (40 m)");
        var tone = t.Lines("[console] voice on").Single();
        Assert.True(Count(tone, "received") > 0 && Count(tone, "decode errors") == 0, tone);
    }

    /// <summary>The mic test's own stream must still play (and stop) after a reconnect has reset all streams; the announce key is for admins only.</summary>
    [Fact]
    public void LoopbackAfterReconnectAndAnnounceNeedsAdmin()
    {
        var r = new HostRun().Run("-crowd_lowend 0",
            "wait 2.5", "hold H 1", "wait 1.2", "type voice test", "hold B 1", "wait 1.5", "reconnect", "wait 1.5",
            "hold B 1.5", "wait 1", "screen", "wait 2.5", "audio", "quit");
        // Without admin the H key must not start an announcement.
        Assert.False(r.Has("Sprach-Durchsage") || r.Has("ANNOUNCING"), r.Output);
        var screen = r.Lines("[screen]");
        Assert.Contains(screen, l => l.Contains("● you (mic test)"));
        // No playing stream may be left with id -1 at the end.
        Assert.DoesNotContain(r.Lines("[audio] playing"), l => l.Contains("RustyVoice_-1"));
    }

    /// <summary>A muted name (any case) is silent and kept in the config; announcements still get through.</summary>
    [Fact]
    public void MuteSilencesSpeakerButNotAnnouncements()
    {
        // The mute is typed in lower case while the speaker shows as Player.
        var r = new HostRun().Run("-crowd_lowend 0 -server admin=1",
            "wait 2.5", "type vmute player", "hold B 1.5", "wait 1", "screen", "audio",
            "wait 1.5", "hold H 1.5", "wait 0.6", "screen", "wait 0.4", "screen", "quit");
        // Everything before the first announcement line is the muted part; if no announcement is
        // logged, IndexOf returns -1 and Substring throws.
        var mutedPart = r.Output.Substring(0, r.Output.IndexOf("Sprach-Durchsage"));
        Assert.Contains("● talking", mutedPart);
        Assert.DoesNotContain("● Player", mutedPart);
        Assert.DoesNotContain("[audio] playing", mutedPart);
        Assert.True(r.Output.Substring(mutedPart.Length).Contains("● Player"), r.Output);
        // The mute is saved exactly as typed, in lower case.
        Assert.Contains(r.File("config/rusty.crowd.cfg").Split('\n'), l => l.Trim() == "Muted = player");
    }
}
