/*
 * Starts the host through HostRun with a -server list of comma-separated key=value settings and
 * scripted console input, then searches the combined log for server and event settings, boss loot
 * and strength, announcements, map pins, console command replies and the admin gate. Each test
 * builds its own HostRun, so every host starts in an empty temporary folder and only the config
 * file it writes is read back afterwards.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class EventTests
{
    [Fact]
    public void ServerSettingsReachTheClient()
    {
        // The 40 m voice range shows up in the event line although no voice key is passed; the
        // other values echo bossnear, bossmax, spawnprot, saferad, admin and motd.
        var r = new HostRun().Run("-crowd_lowend 0 -server \"admin=1,bossnear=40,bossmax=3,spawnprot=10,saferad=30,motd=Hello\"", "wait 2", "quit");
        r.Contains("Server-Einstellungen: Boss-Beute Spieler im Umkreis 40 m, Boss-Staerke bis 3 Spieler",
            "Event-Einstellungen: Sprach-Chat an (40 m), Spawn-Schutz 10 s, Schutzzone 30 m, Admin, Willkommens-Text da");
    }

    [Fact]
    public void BadNumberWarnsAndForbiddenTestToolsCloseOnlyWithTestArguments()
    {
        // spawnprot=abc is no number, so a warning naming that key is expected, and testtools=0
        // with a test argument present must refuse and end the host before the typed ev is echoed.
        var r = new HostRun().Run("-crowd_lowend 0 -server \"testtools=0,spawnprot=abc\"", "wait 10", "type ev", "quit");
        r.Contains("Event-Einstellung spawnprot: ", "Test tools are not allowed on this server (start parameter -crowd_lowend)", "[host] quit after");
        Assert.False(r.Has("[host] > ev"), r.Output);
        // The same testtools=0 without any test argument loads normally and must not print the
        // refusal.
        var plain = new HostRun().Run("-server testtools=0", "wait 2", "quit");
        plain.Contains("Event-Einstellungen: ");
        Assert.False(plain.Has("Test tools are not allowed"), plain.Output);
    }

    [Fact]
    public void BossLootAndStrengthFollowNearPlayers()
    {
        // Ten bots plus the local player give 11 online; the loot count is captured from the log
        // because it depends on which players stand within 40 m of the boss at (5, 5).
        var r = new HostRun().Run("-crowd_lowend 0 -bots 10 -server \"bossnear=40,bossmax=3\"", "wait 3", "mob Boss 5 5", "strike 1000", "strike 1000", "quit");
        var m = Regex.Match(r.Output, @"Boss-Beute: Boss\(Clone\) zaehlt (\d+) Spieler im Umkreis 40 m \(online 11\)");
        Assert.True(m.Success, r.Output);
        // A count below 11 shows the radius filters out some players.
        Assert.NotEqual("11", m.Groups[1].Value);
        // Trophies must equal the counted players, and strength stays at bossmax 3, where a 1000
        // hit lands as 625.
        r.Contains("[host] Boss drops: BossTrophy x" + m.Groups[1].Value + "\n", "[host] strike Boss: damage 1000 -> 625 (difficulty 3)");
    }

    [Fact]
    public void BossScalingIsVanillaWithoutSettingsAndCountsAtLeastOnePlayer()
    {
        // The first boss runs without settings, then bossnear 40 is set live and a second boss is
        // spawned far away at (300, 300).
        var r = new HostRun().Run("-crowd_lowend 0 -bots 10", "wait 3", "mob Boss 5 5", "strike 5000",
            "server set bossnear 40", "wait 0.5", "mob Boss 300 300", "strike 5000", "quit");
        // Without settings, difficulty and trophies follow all 11 online players; with the radius,
        // the far boss still counts 1 player and drops one trophy.
        r.Contains("(difficulty 11)", "[host] Boss drops: BossTrophy x11\n",
            "Boss-Beute: Boss(Clone) zaehlt 1 Spieler im Umkreis 40 m (online 11)", "[host] Boss drops: BossTrophy x1\n");
        // Only the second boss prints a near-player line, so the first used no radius at all.
        Assert.Single(r.Lines("Boss-Beute: "));
    }

    [Fact]
    public void EventChannelShowsAnnouncementsPinsAndWelcome()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -server \"admin=1,motd=Hello\"", "wait 3", "type announce Hello", "wait 0.5", "screen", "audio",
            "type pin Camp", "wait 0.5", "type unpin all", "server set motd Hello", "type ev", "wait 0.5", "quit");
        r.Contains("Durchsage: ANNOUNCEMENT | Hello", "[screen] label (x:0, y:115, w:1280, h:60) ANNOUNCEMENT", "[audio] one-shot renlevel_chime",
            "Durchsage: NEW MARKER ON THE MAP | Camp", "Event-Markierungen: 1", "Event-Markierungen: 0", "Event: event: 0 marker(s)");
        // The welcome appears once although motd is set again to the same text.
        Assert.Single(r.Lines("Durchsage: WELCOME TO RENLEVEL | Hello"));
    }

    [Fact]
    public void ConsoleCommandsPrintTheirReplies()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -server \"admin=1,motd=Hello\"", "wait 3", "type vgroup", "type vgroup join red", "wait 0.3", "type vgroup",
            "type welcome", "type vmute Ann", "type vmute Bob", "type vunmute Ann", "type ev help", "type countdown 90s Start", "wait 0.5", "quit");
        r.Contains("[console] no voice group.", "Sprach-Gruppe: red (Player)", "[console] voice group red: Player",
            "[console] muted Bob", "[console] unmuted Ann", "Event: ev commands: ", "Durchsage: Start | in 1:30", "Event: countdown 90 s: Start");
        // One welcome comes at start and the second from the typed welcome command.
        Assert.Equal(2, r.Lines("Durchsage: WELCOME TO RENLEVEL | Hello").Length);
        // After muting Ann and Bob and unmuting Ann, the saved mute list holds only Bob.
        Assert.Contains("Muted = Bob\n", r.File("config/rusty.crowd.cfg").Replace("\r", ""));
    }

    [Fact]
    public void NonAdminsAreRefusedAndNothingIsSentWithoutConnection()
    {
        // No admin key is set, so pin and welcome are refused; after disconnect the late pin must
        // not be sent at all.
        var r = new HostRun().Run("-crowd_lowend 0", "wait 3", "type pin Camp", "type welcome", "wait 0.5", "disconnect", "type pin Late", "type ev", "wait 0.5", "quit");
        r.Contains("Event: event commands are for admins only", "[console] no info from this server", "[host] > ev");
        Assert.False(r.Has("Event-Markierungen: 1"), r.Output);
        Assert.False(r.Has("admin command: pin Late"), r.Output);
        // No line of the run may carry a warning tag.
        Assert.Empty(r.Lines("[Warning"));
    }
}
