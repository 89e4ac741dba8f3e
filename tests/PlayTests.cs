/*
 * Starts the host with the playtest panel enabled, clicks panel buttons through scripted input and
 * checks each test routine by its log lines and screen labels, with the numeric figures pulled out
 * by Number. Click wraps the common sequence of opening the panel with F7, starting one test,
 * waiting, stopping and dumping the screen. Director writes a command file into the run folder
 * before start-up, so the host reads it from there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The playtest panel (-crowd_play) with its test routines, and the director.</summary>
public class PlayTests
{
    /// <summary>
    /// Every test here starts from these arguments; Director adds its folder options.
    /// </summary>
    const string Args = "-crowd_lowend 0 -crowd_play";

    /// <summary>Opens the panel, clicks one test, lets it run, stops it and shows the panel.</summary>
    static HostRun Click(string test, float seconds, params string[] before) =>
        new HostRun().Run(Args, before.Concat(new[] { "wait 2", "key F7", "click " + test, "wait " + seconds.ToString(CultureInfo.InvariantCulture),
            "click Stopp", "wait 1", "screen", "quit" }).ToArray());

    /// <summary>
    /// Returns the first capture of pattern as an int; if the pattern is missing the capture is
    /// empty and int.Parse throws, which fails the test.
    /// </summary>
    static int Number(HostRun r, string pattern) => int.Parse(Regex.Match(r.Output, pattern).Groups[1].Value);

    [Fact]
    public void TestCharacterPanelAndBlockedInput()
    {
        // A click with the panel closed, then F7 opens the panel and a click is made, then F7
        // closes it and a click is made, with an input snapshot after each click.
        var r = new HostRun().Run(Args, "wait 2", "key Mouse0", "wait 0.3", "input", "key F7", "wait 0.3", "screen",
            "key Mouse0", "wait 0.3", "input", "key F7", "wait 0.3", "key Mouse0", "wait 0.3", "input", "quit");
        r.Contains("Spieltest: Testfigur angelegt: spieltest", "[screen] box (x:10, y:10, w:460, h:240) SPIELTEST  (F7 schliessen)",
            "Kein Test gestartet", "Treffer auf mich: 0");
        // Each of the eleven buttons must be drawn exactly once.
        foreach (var b in new[] { "Basis", "Feuer", "Wald", "Farm", "Seeschlacht", "Portale", "Fahrzeuge", "Belagerung", "Magie", "Boss", "Stopp" })
            Assert.Single(r.Lines("[screen] button").Where(l => l.EndsWith(") " + b)));
        var input = r.Lines("[host] input:");
        // open panel: the click goes nowhere and the cursor is free; closed again: input is taken
        Assert.Contains("attacks 1, cursor Locked hidden", input[0]);
        Assert.Contains("attacks 1, cursor None visible", input[1]);
        // A refused count above zero proves the click while the panel was open was swallowed.
        Assert.Matches("refused [1-9]", input[1]);
        Assert.Contains("attacks 2, cursor Locked hidden", input[2]);
        Assert.Empty(r.Lines("[Warning"));
    }

    [Fact]
    public void TestCharacterIsMadeOnceUnderItsName()
    {
        // The file name comes out lower case as tester.fch and starts with the display name Anna.
        var r = new HostRun().Run(Args + " -crowd_char Tester -crowd_charname Anna", "wait 1", "quit");
        r.Contains("Spieltest: Testfigur angelegt: tester");
        Assert.StartsWith("Anna\n", r.File("characters/tester.fch"));
        // Same folder, same name in another case: nothing is created and the file still holds
        // Anna, not Berta.
        r.Run(Args + " -crowd_char TESTER -crowd_charname Berta", "wait 1", "quit");
        Assert.False(r.Has("Testfigur angelegt"), r.Output);
        Assert.StartsWith("Anna\n", r.File("characters/tester.fch"));
    }

    [Fact]
    public void BaseIsBuiltMeasuredAndRaided()
    {
        // The base routine runs 82 s with no Stopp click, long enough to pass its phases and
        // finish the raid.
        var r = new HostRun().Run(Args, "wait 2", "key F7", "click Basis", "wait 82", "screen", "quit");
        r.Contains("Spieltest: Basis startet", "Basis: gebaut 9966 Teile (151 Haeuser, 13x13 Raster, 130 m)",
            "Spieltest: Basis Phase base: ", "Spieltest: Basis Phase s40: ", "Spieltest: Basis Phase inst: ",
            "Basis: Raid startet, 453 von 1812 tragenden Bodenplatten, 20/s", "Basis: Raid fertig, 453 Treffer",
            "Spieltest: Basis fertig nach", "Spieltest: Basis Bauteile geladen");
        // shadows off for the far pieces in the s40 phase, instancing on in the last one
        Assert.Matches("Phase s40: .*Schatten aus bei [1-9]", r.Output);
        Assert.Matches("Phase inst: .*Instancing an fuer [1-9]", r.Output);
        // The single base label must also report 453 torn down, matching the raid hits.
        Assert.Contains("abgerissen 453", r.Lines("[screen] label").Single(l => l.Contains("Basis: 9966 Teile")));
    }

    [Fact]
    public void FireDropsEmbersAndEndsWhenAnotherTestStarts()
    {
        // Farm is clicked while Fire runs, without Stopp in between.
        var r = new HostRun().Run(Args, "wait 2", "key F7", "click Feuer", "wait 3", "click Farm", "wait 1", "quit");
        r.Contains("Feuer: Glut Cinder, Hausfeuer HouseFire");
        var log = r.Output;
        // Fire's end summary must come after Farm starts, showing that a new test ends the running
        // one.
        int farm = log.IndexOf("Spieltest: Farm startet"), end = log.IndexOf("Feuer Ende: Glut abgeworfen");
        Assert.True(farm > 0 && end > farm, log);
        // At least 10 embers must have dropped in the 3 s of fire.
        Assert.True(Number(r, @"Feuer Ende: Glut abgeworfen (\d+)") >= 10, log);
        Assert.True(Number(r, @"Feuer Ende: .*Feuer gerade (\d+)") > 0, log);
    }

    [Fact]
    public void ForestIsPlantedAndFelled()
    {
        var r = Click("Wald", 4);
        r.Contains("Wald: gepflanzt, 100 Baeume (3 Arten)", "Spieltest: Wald gestoppt", "Zuletzt: Wald - gestoppt");
        // Four seconds of felling must bring between 6 and 20 trees down.
        Assert.InRange(Number(r, @"Wald: gefaellt (\d+),"), 6, 20);
    }

    [Fact]
    public void FarmIsBuilt()
    {
        var r = Click("Farm", 2);
        // three herds of six and one of two; only animals that are characters and tameable are tamed
        r.Contains("Pflanzen-Vorlagen 2", "Farm: gebaut, 1000 Pflanzen, 20 Tiere (", "Spieltest: Farm fertig nach", "stehen 1020, Tiere ");
        // Every animal that is tamed must also be counted as standing at the end.
        Assert.Equal(Number(r, @"20 Tiere \((\d+) gezaehmt\)"), Number(r, @"stehen 1020, Tiere (\d+)"));
    }

    [Fact]
    public void NavalBattleOnTheNearestWater()
    {
        // The player is moved to (450, 0) first, so the nearest water is found close by.
        var r = Click("Seeschlacht", 11, "goto 450 0");
        r.Contains("Spieltest: Seeschlacht bei (500, 30, 0), 51 m entfernt", "Seeschlacht: Schiffe: Karve, Raft",
            "Seeschlacht: 20 Schiffe liegen", "schwimmen 19");
    }

    [Fact]
    public void NavalBattleNeedsWaterNearbyAndItsRefusalLeavesTheRunningTest()
    {
        // Far from water at (-2500, 0) the battle is refused, then Fire is started and the battle
        // is clicked again while Fire runs.
        var r = new HostRun().Run(Args, "goto -2500 0", "wait 2", "key F7", "click Seeschlacht", "wait 1", "screen",
            "click Feuer", "wait 1", "click Seeschlacht", "wait 1", "screen", "click Stopp", "wait 1", "quit");
        r.Contains("Spieltest: Seeschlacht: kein Wasser in der Naehe", "Zuletzt: Seeschlacht - kein Wasser in der Naehe",
            "Laeuft: Feuer - laeuft", "Spieltest: Feuer gestoppt");
        // A refused battle neither starts nor stops anything.
        Assert.False(r.Has("Seeschlacht startet") || r.Has("Seeschlacht gestoppt"), r.Output);
    }

    [Fact]
    public void PanelShowsTheNetworkGroundMeshAndScriptReports()
    {
        // Six bots and injected network lag feed the network, prediction and ground figures on the
        // panel.
        var r = new HostRun().Run(Args + " -bots 6 -crowd_probe_methods all -crowd_netlag \"100 20 0 0\"", "wait 6", "key F7", "wait 0.3", "screen", "quit");
        // The labels are joined so one pattern can span several panel lines.
        var panel = string.Join("\n", r.Lines("[screen] label"));
        // Under the injected lag some packets must be delayed while no hang is counted.
        Assert.Matches(@"Netz \(Takt [0-9.]+\): nah n=[1-9].*Netz-Test: 0 Haenger, [1-9]\d* Pakete verzoegert", panel);
        Assert.Matches(@"Vorhersage daneben: nah Ø [0-9.]+ m \(\d+/[1-9]", panel);
        Assert.Matches(@"Netz-Hoehe minus Boden: Ø -?[0-9.]+ m, .*\([1-9]\d*\)", panel);
        Assert.Matches(@"Spur-/Fels-Meshes verfolgt [1-9]", panel);
        Assert.Matches(@"Skript-Messung \(ms je Bild\): mb\.\w+\.\w+=[0-9.]+", panel);
        r.Contains("Spieltest: Netz (Takt", "Spieltest: Vorhersage daneben", "Spieltest: Netz-Hoehe minus Boden", "Spieltest: Spur-/Fels-Meshes",
            "Spieltest: Skript-Messung (ms je Bild): mb.");
    }

    [Fact]
    public void PortalsAreBuilt()
    {
        var r = Click("Portale", 1);
        r.Contains("Portale: 100 gebaut, 10 heissen \"1\"", "Portale: 100 gebaut, verbunden 0");
    }

    [Fact]
    public void VehiclesArePlacedAndPushed()
    {
        var r = Click("Fahrzeuge", 2);
        r.Contains("Fahrzeuge: Karren Cart, Ramme BatteringRam, Katapult Catapult", "Fahrzeuge: 40 stehen", "Spieltest: Fahrzeuge gestoppt");
    }

    [Fact]
    public void SiegeFuelsPushesAndShoots()
    {
        var r = Click("Belagerung", 12);
        r.Contains("Belagerung: Ramme BatteringRam, Katapult Catapult, Karren Cart | 8 Rammen, 8 Katapulte, 10 Karren", "Brennstoff 8x");
        // Within 12 s at least 8 shots and 8 pushes must be logged.
        Assert.True(Number(r, @"Schuesse (\d+), Stoesse") >= 8, r.Output);
        Assert.True(Number(r, @"Stoesse (\d+),") >= 8, r.Output);
    }

    [Fact]
    public void MagicSummonsAndShoots()
    {
        var r = Click("Magie", 2);
        r.Contains("Magie: Geschoss staff_fireball_projectile, Beschwoerung Skeleton_Friendly", ", Beschwoerungen 100, Fehler 0");
        // Two seconds of magic must fire at least 30 shots.
        Assert.True(Number(r, @"Magie: Schuesse (\d+),") >= 30, r.Output);
    }

    [Fact]
    public void BossIsBeatenAndDropsLoot()
    {
        var r = Click("Boss", 6);
        r.Contains("Boss-Test: Boss steht, Lebenspunkte 1000, Beute pro Spieler: BossTrophy", "Boss-Test: Boss tot nach 10 Treffern",
            "Boss-Test: Beute laut Spiel: BossTrophy x1", "Spieltest: Boss fertig nach");
    }

    /// <summary>
    /// Writes the command lines to dir/director.txt inside the run folder before start-up, then
    /// points the host at that folder and at out for results.
    /// </summary>
    static HostRun Director(string[] lines, params string[] input)
    {
        var r = new HostRun();
        Directory.CreateDirectory(Path.Combine(r.Dir, "dir"));
        File.WriteAllLines(Path.Combine(r.Dir, "dir", "director.txt"), lines);
        // Both paths are relative and resolve against the run folder, which is the working
        // directory.
        return r.Run(Args + " -crowd_director dir -crowd_out out", input);
    }

    [Fact]
    public void DirectorRunsItsLinesAndFilmsAShot()
    {
        // A broken shot line and an unknown command sit among valid ones, so errors must be logged
        // without stopping the rest.
        string[] lines = { "hud 0", "goto 100 50", "info", "shot demo 2 orbit 100 50 20 10 0 90", "free", "hud 1",
            "clear 100 50 8", "junk 100 50 15", "shot bad x orbit", "tanz 1" };
        // Objects are placed around (100, 50) for clear and junk to remove, then 64 camera reads
        // with 0.25 s waits sample about 16 s of the camera path.
        var input = new[] { "wait 1", "spawn Beech1 103 50", "spawn Wood 104 52", "spawn woodwall 100 53", "build woodwall 97 50",
                "botspawn portal_wood 110 50", "botspawn woodwall 100 40", "botspawn Cart 105 50", "botspawn woodwall 130 50" }
            .Concat(Enumerable.Repeat(new[] { "camera", "wait 0.25" }, 64).SelectMany(x => x)).Concat(new[] { "quit" }).ToArray();
        var r = Director(lines, input);
        // The command file is removed once the host has read it.
        Assert.False(File.Exists(Path.Combine(r.Dir, "dir", "director.txt")));
        foreach (var l in lines) r.Contains("Regie: > " + l);
        r.Contains("Regie: angekommen bei 100,50 (Ziel 100,50)", "Regie: Info: Figur (100, ", "Geist True",
            "Regie: weggeraeumt 3", "Regie: Bot-Reste weg: 2", "Regie: Fehler bei 'shot bad x orbit': ", "Regie: unbekannt: tanz");
        int frames = Number(r, @"Regie: Aufnahme demo: (\d+) Bilder \(\d+ echte\), 1280x720");
        // The two-second shot must yield between 55 and 65 frames.
        Assert.InRange(frames, 55, 65);
        var show = Path.Combine(r.Dir, "out", "show");
        // The done marker begins with the same frame count.
        Assert.StartsWith(frames + " Bilder", File.ReadAllText(Path.Combine(show, "demo.done")));
        byte[] jpg = File.ReadAllBytes(Path.Combine(show, "demo", "f00000.jpg"));
        // 0xFF 0xD8 is the JPEG start-of-image marker.
        Assert.True(jpg.Length > 100 && jpg[0] == 0xFF && jpg[1] == 0xD8, "not a JPEG");
        // Exactly one JPEG file is written per reported frame.
        Assert.Equal(frames, Directory.GetFiles(Path.Combine(show, "demo"), "f*.jpg").Length);
        // while the shot runs the camera moves on the circle of 20 m around (100, 50)
        var onPath = r.Lines("[host] camera: ").Select(l => Regex.Match(l, @"\(([-\d.]+), [-\d.]+, ([-\d.]+)\)"))
            .Select(m => (x: float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), z: float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)))
            .Where(p => Math.Abs(Math.Sqrt((p.x - 100) * (p.x - 100) + (p.z - 50) * (p.z - 50)) - 20) < 0.2).Distinct().ToList();
        // At least three distinct camera positions lie within 0.2 m of the 20 m circle.
        Assert.True(onPath.Count >= 3, r.Output);
        // An x spread above 5 m shows the camera moved along the circle rather than standing
        // still.
        Assert.True(onPath.Max(p => p.x) - onPath.Min(p => p.x) > 5, r.Output);
    }

    [Fact]
    public void DirectorStopEmptiesTheQueue()
    {
        // stop comes after wait 30 in the file, yet within 3 s it must take effect, drop wait and
        // goto unechoed, and still run info.
        var r = Director(new[] { "wait 30", "goto 50 50", "stop", "info" }, "wait 3", "quit");
        r.Contains("Regie: gestoppt", "Regie: > info");
        Assert.False(r.Has("Regie: > wait") || r.Has("Regie: > goto"), r.Output);
    }
}
