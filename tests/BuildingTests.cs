/*
 * Checks building, ragdoll, tombstone and mesh handling by building or spawning objects through
 * host commands and comparing the numbers from successive "screen" reports. Screens pairs each
 * screen's draw line with its physics line into one int row, and the constants name that row's
 * columns. Most tests subtract an earlier row from a later one, so objects present at start cancel
 * out. Spawn turns coordinate pairs into spawn commands for one prefab. Flags set feature limits
 * or switch features off, and tests check both the printed settings and the counts that follow.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Building pieces, baking, ragdolls, tombstones, trail and rock meshes.</summary>
public class BuildingTests
{
    /// <summary>The numbers of every "screen" summary, in order: renderers, casters, batched, batches, canvases, meshes, bodies, simulated.</summary>
    static int[][] Screens(HostRun r)
    {
        // '.' does not cross a newline, so each match stays within a single screen line.
        var draw = Regex.Matches(r.Output, @"renderers (\d+) \(shadow casters (\d+), static batched (\d+) in (\d+) batches\).*canvases (\d+), meshes (\d+)");
        var phys = Regex.Matches(r.Output, @"physics: bodies (\d+) \(simulated (\d+)\)");
        // Zip silently drops unpaired extras, so the two match counts must agree for each row to
        // pair the same screen's lines.
        Assert.True(draw.Count == phys.Count && draw.Count > 0, r.Output);
        // Skip(1) drops group 0, the whole match, leaving 6 draw numbers plus 2 physics numbers,
        // the 8 columns named below.
        return draw.Zip(phys, (d, p) => d.Groups.Values.Skip(1).Concat(p.Groups.Values.Skip(1)).Select(g => int.Parse(g.Value)).ToArray()).ToArray();
    }
    const int Renderers = 0, Casters = 1, Batched = 2, Batches = 3, Canvases = 4, Meshes = 5, Bodies = 6, Simulated = 7;

    /// <summary>
    /// For example, Spawn("rock", (5, 5)) gives "spawn rock 5 5".
    /// </summary>
    static string[] Spawn(string prefab, params (int x, int z)[] at) => at.Select(p => "spawn " + prefab + " " + p.x + " " + p.z).ToArray();

    [Fact]
    public void RaidedBaseCapsCollapseThrottlesSceneAndCutsFarShadows()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_play -crowd_pieceshadowmin 500 -crowd_pieceshadow 12",
            "wait 2", "key F7", "wait 0.3", "click Basis", "wait 4", "click Stopp", "wait 0.3", "key F7",
            "raid 0 0 8 1000", "wait 5.5", "screen", "quit");
        r.Contains("Bauteile: Einsturz-Begrenzung AN (3 Effekte/Frame, Truemmer 15/s bis 35 m)",
            "Bauteile: ferne Bauteile ohne Schatten ab 12 m, wenn mehr als 500 Teile geladen",
            "Bauteile: Objekt-Abgleich gedrosselt (Aufraeumen jeder 4. Durchgang)",
            "Bauteile: Messung an, Entlastung AN (Durchgang 0.5 ms, Stuetz-Rechnung 1.5 ms pro Frame)",
            "Spieltest: Basis gestoppt");
        // The raid's hit count is the lower bound for the destroyed count checked below.
        var hit = int.Parse(Regex.Match(r.Output, @"raid: (\d+) pieces hit").Groups[1].Value);
        var m = Regex.Match(r.Output.Substring(r.Output.IndexOf("raid:")),
            @"Spieltest: Basis Bauteile geladen (\d+).*zerstoert (\d+) \(Effekte gespart (\d+), Truemmer (\d+) ja / (\d+) nein\) \| Objekt-Abgleich (\d+)x.*Aufraeumen gespart (\d+)");
        Assert.True(m.Success, r.Output);
        // Order: pieces loaded, destroyed, effects saved, debris yes, debris no, scene passes,
        // cleanups saved.
        int[] n = m.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        Assert.True(hit > 50 && n[0] > 500, r.Output);
        // Every destroyed piece is counted as either debris yes or debris no, so those two add up
        // to the destroyed count.
        Assert.True(n[1] >= hit && n[2] > 0 && n[4] > 0 && n[3] + n[4] == n[1], "collapse cap: " + m.Value);
        Assert.True(n[6] > 0, "scene pass throttled: " + m.Value);
        var s = Screens(r).Last();
        // Fewer than half of all renderers, batched ones included, may still cast shadows.
        Assert.True(s[Casters] < (s[Renderers] + s[Batched]) / 2, "far pieces without shadows: " + string.Join(" ", s));
    }

    [Fact]
    public void PiecesNearEachOtherAreBakedPerCell()
    {
        // The pieces fall into three groups: three near (2, 2), two near (-20, -20), and a lone
        // floor at (40, 2).
        var r = new HostRun().Run("-crowd_lowend 0", "wait 1", "screen",
            "build wood_floor 2 2", "build wood_floor 4 2", "build woodwall 2 4", "build wood_floor -20 -20", "build woodwall -22 -20",
            "build wood_floor 40 2", "wait 0.5", "screen", "wait 3", "screen", "quit");
        r.Contains("Gebaeude backen: an (Zellen 16 m, nach 2 s Ruhe)",
            "Gebaeude backen: 3 Teile (3 Renderer) zu einem Stapel gebacken", "Gebaeude backen: 2 Teile (2 Renderer) zu einem Stapel gebacken");
        Assert.Equal(2, r.Lines("zu einem Stapel gebacken").Length);
        var s = Screens(r);
        // After 0.5 s the 2 s rest has not passed, so all six new pieces still count as separate
        // renderers.
        Assert.Equal(6, s[1][Renderers] - s[0][Renderers]);
        // After baking, only the lone floor adds a renderer; the other five appear under Batched
        // in two batches.
        Assert.Equal(1, s[2][Renderers] - s[0][Renderers]);
        Assert.Equal(5, s[2][Batched]);
        Assert.Equal(2, s[2][Batches]);
    }

    [Fact]
    public void ShipsStayOutOfTheBatches()
    {
        // The Karve stands within a few metres of the floors, yet the bake still reports only the
        // two floors.
        var r = new HostRun().Run("-crowd_lowend 0", "wait 1", "build wood_floor 2 2", "build wood_floor 4 2", "build Karve 6 4", "wait 3", "screen", "quit");
        r.Contains("Gebaeude backen: 2 Teile (2 Renderer) zu einem Stapel gebacken");
        // Only the two floors count as static batched.
        Assert.Equal(2, Screens(r)[0][Batched]);
    }

    [Fact]
    public void FarRagdollsAndThoseBeyondTenAreParked()
    {
        // Twelve ragdolls stand 2 to 24 m away along z = 3, plus three far ones at 60 to 70 m: 15
        // in all.
        var r = new HostRun().Run("-crowd_lowend 0", new[] { "wait 1.5", "screen" }
            .Concat(Spawn("Player_ragdoll", Enumerable.Range(1, 12).Select(i => (2 * i, 3)).Concat(new[] { (60, 0), (60, 4), (0, 70) }).ToArray()))
            .Concat(new[] { "wait 2.5", "screen", "quit" }).ToArray());
        r.Contains("Leichen-Begrenzung: an (10 echte Leichen bis 35 m)");
        var s = Screens(r);
        // 45 new bodies for 15 ragdolls means 3 bodies each, parked or not.
        Assert.Equal(45, s[1][Bodies] - s[0][Bodies]);
        // 30 simulated bodies equals the 10 ragdoll cap times 3 bodies; the two near ones beyond
        // the cap and the three far ones are not simulated.
        Assert.Equal(30, s[1][Simulated] - s[0][Simulated]);
        Assert.Equal(30, s[1][Renderers] - s[0][Renderers]);
    }

    [Fact]
    public void TombstoneLabelsOnlyNearAndStonesFreeze()
    {
        // The stones stand at 5, 12, 30 and about 53.9 m (sqrt(50² + 20²)).
        var r = new HostRun().Run("-crowd_lowend 0", new[] { "wait 1.5", "screen" }
            .Concat(Spawn("Player_tombstone", (5, 0), (0, 12), (30, 0), (50, 20)))
            .Concat(new[] { "wait 1.5", "screen", "wait 5.5", "screen", "quit" }).ToArray());
        var s = Screens(r);
        // Only the two nearest stones get a label.
        Assert.Equal(2, s[1][Canvases] - s[0][Canvases]);
        Assert.Equal(4, s[1][Simulated] - s[0][Simulated]);
        Assert.Equal(2, s[2][Canvases] - s[0][Canvases]);
        // After the further 5.5 s every stone has stopped simulating, while its four bodies
        // remain.
        Assert.Equal(0, s[2][Simulated] - s[0][Simulated]);
        Assert.Equal(4, s[2][Bodies] - s[0][Bodies]);
        // the two frozen stones beyond 25 m cast no shadow and hide their particles (beyond 15 m)
        Assert.Equal(4, s[1][Casters] - s[2][Casters]);
        Assert.Equal(2, s[1][Renderers] - s[2][Renderers]);
    }

    [Fact]
    public void MeshesOfDestroyedTrailsAndRocksAreFreed()
    {
        var r = new HostRun().Run("-crowd_lowend 0", new[] { "wait 1.5", "screen" }
            .Concat(Spawn("rock", (5, 5), (8, 5), (5, 9)))
            // A trail made off before its first Start (a tier pass in the bot's first frame) starts
            // when the bot comes near from mid range after the 2 s hold, so both bots come in from 40 m.
            .Concat(new[] { "server bots 2", "server bot 1 40", "server bot 2 40", "wait 3", "server bot 1 8", "server bot 2 8", "wait 1",
                "screen", "server bots 0", "goto 400 0", "wait 7", "screen", "quit" }).ToArray());
        var s = Screens(r);
        // The three rocks and one trail per bot add five meshes.
        Assert.Equal(5, s[1][Meshes] - s[0][Meshes]);
        // After the bots leave and the host moves 400 m away, the mesh count returns to its
        // starting value.
        Assert.Equal(s[0][Meshes], s[2][Meshes]);
    }

    [Fact]
    public void SwitchedOffPartsLeaveTheGameAlone()
    {
        // Every tool flag is 0, so each feature should behave as the game does without the tools.
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_destroycap 0 -crowd_znsthrottle 0 -crowd_wntslice 0 -crowd_pieceshadow 0 -crowd_piecebatch 0 -crowd_ragdoll 0 -crowd_tombtext 0 -crowd_trailfix 0",
            new[] { "wait 1.5", "screen", "build wood_floor 2 2", "build wood_floor 4 2" }
            .Concat(Spawn("Player_ragdoll", Enumerable.Range(1, 12).Select(i => (2 * i, 3)).ToArray()))
            .Concat(Spawn("Player_tombstone", (40, 0)))
            .Concat(Spawn("rock", (5, 5), (8, 5)))
            .Concat(new[] { "wait 3", "screen", "goto 400 0", "wait 6", "screen", "quit" }).ToArray());
        r.Contains("Bauteile: Einsturz-Begrenzung aus", "Bauteile: ferne Bauteile ohne Schatten aus",
            "Bauteile: Objekt-Abgleich wie Vanilla (nur gemessen)", "Bauteile: Messung an, Entlastung aus",
            "Leichen-Begrenzung: aus", "Gebaeude backen: aus");
        Assert.False(r.Has("zu einem Stapel gebacken"), r.Output);
        var s = Screens(r);
        // 37 = 12 ragdolls × 3 bodies plus the one tombstone, all simulated because no cap
        // applies.
        Assert.Equal(37, s[1][Simulated] - s[0][Simulated]);
        // The tombstone 40 m away still shows its label.
        Assert.Equal(1, s[1][Canvases] - s[0][Canvases]);
        Assert.Equal(0, s[1][Batched]);
        // Without the trail fix, the two rock meshes stay after the host moves away.
        Assert.Equal(2, s[2][Meshes] - s[0][Meshes]);
    }

    [Fact]
    public void LowEndClampsRagdollLimitsAndTombLabelCap()
    {
        // Low-end mode turns the requested ragdoll limits of 40 and 20 into the printed 5 ragdolls
        // up to 25 m; tombtext 25,1 allows one label.
        var r = new HostRun().Run("-crowd_lowend 1 -crowd_ragdoll 40,20 -crowd_tombtext 25,1 -crowd_tombfreeze 0", new[] { "wait 1.5", "screen" }
            .Concat(Spawn("Player_ragdoll", (10, 0), (0, 10), (-10, 0), (0, -10), (7, 7), (-7, 7), (7, -7), (30, 0)))
            .Concat(Spawn("Player_tombstone", (5, 0), (0, 8)))
            .Concat(new[] { "wait 6.5", "screen", "quit" }).ToArray());
        r.Contains("Leichen-Begrenzung: an (5 echte Leichen bis 25 m)");
        var s = Screens(r);
        // Both stones are within 8 m, but the cap of one lets only one label show.
        Assert.Equal(1, s[1][Canvases] - s[0][Canvases]);
        // 5 capped ragdolls × 3 bodies plus 2 stones, which keep simulating because tombfreeze is
        // 0.
        Assert.Equal(5 * 3 + 2, s[1][Simulated] - s[0][Simulated]);
    }
}
