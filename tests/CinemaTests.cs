/*
 * Exercises cinema mode, spawn protection with its safe zone, the event self-check and the sleep
 * test through host runs with -server settings. The cinema tests toggle the mode with F6, switch
 * camera modes with number keys, and compare player lines taken before, during and after. The
 * spawn tests hit and build inside and outside the zone and read the health changes. The event and
 * sleep tests run built-in checks chosen by flags and match the lines those checks print; the
 * first sleep test also checks the order of two of them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Cinema, spawn guard, event self-check, sleep test, and the rules they rest on.</summary>
public class CinemaTests
{
    [Fact]
    public void CinemaAsAdmin()
    {
        // admin=1 permits cinema; the four bots plus the host give the five players reported.
        var r = new HostRun().Run("-crowd_lowend 0 -server admin=1 -bots 4",
            "wait 2", "player", "key F6", "wait 2.5", "screen", "player",
            "key 2", "wait 0.5", "screen", "key 3", "wait 0.5", "screen",
            "type cinema follow Bot2", "wait 1", "screen", "key F6", "wait 0.5", "player", "quit");
        r.Contains("Kinomodus an", "Kinomodus: 5 Spieler, ", "CINEMA  free camera", "players 5", "hotspot 1: ",
            "CINEMA  follow Bot", "CINEMA  auto director", "CINEMA  follow Bot2", "Kinomodus aus", "[server] cinema off after ");
        var p = r.Lines("[host] player:");
        // During cinema the player line shows god, ghost and fly all on.
        Assert.Contains("god True ghost True fly True", p[1]);
        // The player line after F6 switches cinema off equals the one before, so the state is
        // restored.
        Assert.Equal(p[0], p[2]);
    }

    [Fact]
    public void AutoDirectorWithoutHotspotsDoesNotFollowTheOwnParkedBody()
    {
        // alone on the server: no hotspots, and the feed lists only the own body, parked above the camera
        var r = new HostRun().Run("-crowd_lowend 0 -server admin=1", "wait 2", "key F6", "wait 1", "key 3", "wait 2", "camera", "wait 4", "camera", "quit");
        // Reads the second component, y, of the camera position from each camera line.
        var y = r.Lines("[host] camera:").Select(l => float.Parse(Regex.Match(l, @"\([-\d.]+, ([-\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        // Both samples must be taken, and y may change by less than 5 between them.
        Assert.True(y.Length == 2 && Math.Abs(y[1] - y[0]) < 5, r.Output);
    }

    [Fact]
    public void CinemaRefusedForNonAdmins()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -bots 1", "wait 1", "key F6", "type cinema follow Bot1", "wait 0.5", "quit");
        r.Contains("cinema mode is only for admins", "no player 'Bot1'");
        // The refused F6 never turns cinema on.
        Assert.False(r.Has("Kinomodus an"), r.Output);
    }

    [Fact]
    public void SpawnGuard()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -server spawnprot=10,saferad=30,pvpforce=1 -bots 1",
            "wait 1", "screen", "hit 10", "build wood_floor 5 5", "pvp 0",
            "attack", "goto 100 0", "wait 1", "hit 10", "quit");
        // The remaining time may read 10 or 11 s, depending on rounding when the label is drawn.
        Assert.True(Regex.IsMatch(r.Output, @"\[screen\] label .* spawn protection 1[01] s"), r.Output);
        // In order: the protected host takes no damage, building in the zone is refused, pvpforce
        // keeps PvP on after "pvp 0", attacking ends protection, and a hit at 100 m then costs 10.
        r.Contains("Spawn-Schutz: 10 s", "[host] hit: health 100 -> 100",
            "[message Center] not in the spawn zone", "[host] build refused", "[host] pvp: True",
            "spawn protection ended (you attacked)", "[host] hit: health 100 -> 90");
    }

    [Fact]
    public void ProtectionRunsOutSafeZoneDropsPvpHitsAdminsBuild()
    {
        // The 2 s protection has run out by the first hit, so that hit staying at 100 comes from
        // the safe zone; at 100 m it costs 10, and the 200 hit kills.
        var r = new HostRun().Run("-crowd_lowend 0 -server admin=1,spawnprot=2,saferad=30 -bots 1",
            "build wood_floor 5 5", "pvp 1", "wait 3.5", "hit 10", "goto 100 0", "wait 1", "hit 10", "hit 200", "wait 2", "player", "quit");
        r.Contains("[host] built wood_floor", "[host] hit: health 100 -> 100", "[host] hit: health 100 -> 90", "[host] player: ");
        // death and respawn: a new player, protected again
        Assert.Equal(2, r.Lines("Spawn-Schutz: 2 s").Length);
        // The player line is taken after the respawn, so health is full again.
        Assert.Contains("health 100", r.Lines("[host] player:")[0]);
    }

    [Fact]
    public void EventSelfCheck()
    {
        // safex=100 moves the zone centre to (100, 0), which the settings line repeats as "safe 30
        // bei 100,0".
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_eventtest 1 -server spawnprot=13,saferad=30,safex=100,pvpforce=1 -bots 1",
            "wait 20", "type evtest_hit", "wait 2", "quit");
        r.Contains("Event-Test: Einstellungen: Version 1, voice True 40 m, spawnprot 13, safe 30 bei 100,0, admin False",
            "Schutzzone: bauen in der Mitte False, am Rand innen False, 300 m draussen True",
            "Angreifer fuer den Test: anderer Spieler", "Treffer (7 stumpf, Angreifer = Spieler): Leben 100.0 -> 100.0, Schutz True",
            "PvP-Treffer nach dem Schutz: Leben 100.0 -> 93.0", "PvP-Zwang: Schalter frei False, nach Abschalten-Versuch PvP an True",
            "Event-Test: fertig", "Treffer jetzt: Leben 100.0 -> 93.0, Angreifer anderer Spieler");
    }

    [Fact]
    public void SleepTestInBed()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_sleeptest bed", "tod 0.491", "wait 18", "quit");
        r.Contains("Schlaftest: Figur da", "Meldung Center '1/1 vikings in bed'", "SetSleeping(True) war False",
            "SetSleeping(False) war True", "Meldung Center 'Good morning'", "SetSleeping an 1 aus 1 Morgen 1");
        // the day turns into the evening before the bed
        int evening = Array.FindIndex(r.Output.Split('\n'), l => l.Contains("Schlaftest: Tag 1") && l.Contains("Nacht False"));
        // FindIndex returns -1 when no line matches, so the assert requires both lines to exist
        // and the bed line to come later.
        int bed = Array.FindIndex(r.Output.Split('\n'), l => l.Contains("Schlaftest: ins Bett gelegt"));
        Assert.True(evening >= 0 && bed > evening, r.Output);
    }

    [Fact]
    public void SleepTestChairDoesNotSleep()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_sleeptest chair", "tod 0.7", "wait 13", "quit");
        r.Contains("Schlaftest: hingesetzt", "angehaengt True imBett False");
        // Sitting on a chair must never call SetSleeping(True).
        Assert.False(r.Has("SetSleeping(True)"), r.Output);
    }
}
