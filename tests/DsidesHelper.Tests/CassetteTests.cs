/*
 * Each test builds a room with two wonky cassette controllers and a DsidesHelper
 * ShatteringCassetteController, whose nodes pick the order in which the controllers drive the
 * beat. Each test steps frames and reads the shared cassette beat index from the Quantum Mechanics
 * session. Other tests cover frozen frames, a glitch teleport into another room, a SpeedrunTool
 * save and load, and the BackgroundCassetteController's handling of the cassette music.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.QuantumMechanics;
using Celeste.Mod.QuantumMechanics.Entities;
using Celeste.Mod.SpeedrunTool;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class CassetteTests
{
    // B (120 bpm: 30 frames a beat, 2 beats) comes first in the level; A (240 bpm: 15 frames, 4 beats)
    // is nearest the first node, so A drives first and B after A's wrap.
    internal static string Chain(int nodes) =>
        "{\"name\":\"QuantumMechanics/WonkyCassetteBlockController\",\"x\":200,\"y\":0,\"attributes\":{\"bpm\":120,\"maxBeats\":2}}," +
        "{\"name\":\"QuantumMechanics/WonkyCassetteBlockController\",\"x\":40,\"y\":0,\"attributes\":{\"bpm\":240,\"maxBeats\":4}}," +
        "{\"name\":\"DsidesHelper/ShatteringCassetteController\",\"x\":0,\"y\":0,\"nodes\":[" +
        string.Join(",", new[] { "[44,0]", "[196,0]", "[300,0]" }.Take(nodes)) + "]}";

    private static int Beat => QuantumMechanicsModule.Session.CassetteWonkyBeatIndex;

    [Fact]
    public void ChainedControllersTakeTurnsAtTheWrap()
    {
        using Harness game = new Harness().Start(Harness.Room(Chain(2)));
        int listened = 0, frozen = 0;
        game.Level.Add(new Entity { new WonkyCassetteListener { FreezeUpdate = () => listened++ } });
        game.Step();
        Celeste.Celeste.Freeze(0.2f);
        // Frozen frames still count as steps, and each one runs every listener's FreezeUpdate
        // once, so both counts must match.
        while (Engine.FreezeTimer > 0f) { game.Step(); frozen++; }
        Assert.Equal(frozen, listened);
        // This brings the total to 40 frames, and at 15 frames a beat A is on beat 2. Frozen
        // frames count because the controllers advance during the freeze.
        game.Step(39 - frozen);
        Assert.Equal(2, Beat);
        game.Step(30);
        // After 70 frames A has wrapped after its 4 beats (60 frames) and handed over to B, which
        // restarts at 0. B's 30-frame beat then reaches 1 by frame 100.
        Assert.Equal(0, Beat);
        game.Step(15);
        Assert.Equal(0, Beat);
        game.Step(15);
        Assert.Equal(1, Beat);
    }

    [Fact]
    public void AWrapOnTheLastBeatsOwnFrameStillHandsOver()
    {
        // A at 3600 bpm steps one beat a frame, so its beat wraps on the frame the switch is set.
        using Harness game = new Harness().Start(Harness.Room(Chain(2).Replace("\"bpm\":240", "\"bpm\":3600")));
        game.Step(10);
        // If A had kept driving, 10 and 11 frames would give beats 2 and 3 (10 and 11 modulo 4).
        // Zero at both shows B took over.
        Assert.Equal(0, Beat);
        game.Step();
        Assert.Equal(0, Beat);
    }

    [Fact]
    public void TheRoomTeleportedToRunsItsOwnChain()
    {
        string teleport = "{\"name\":\"DsidesHelper/GlitchTeleportTrigger\",\"id\":8,\"x\":0,\"y\":100,\"width\":64,\"height\":60," +
            "\"attributes\":{\"targetRoom\":\"b\",\"permanentTeleport\":true}}";
        using Harness game = new Harness().Start(Harness.Room(Chain(2) + "," + teleport),
            Harness.Room(Chain(2), name: "b").Replace("\"x\":0,\"y\":0,\"width\"", "\"x\":400,\"y\":0,\"width\""));
        // Steps until the teleport trigger moves the player to room b, at most 30 frames.
        for (int i = 0; i < 30 && game.Level.Session.Level == "a"; i++) game.Step();
        Assert.Equal("b", game.Level.Session.Level);
        game.Step(20);
        // 20 frames at A's 15 frames a beat gives beat 1, so room b's chain started over with A.
        Assert.Equal(1, Beat);
    }

    [Fact]
    public void WithFewerControllersThanNodesEveryControllerRuns()
    {
        using Harness game = new Harness().Start(Harness.Room(Chain(3)));
        game.Step(20);
        // A alone would be on beat 1 after 20 frames and B alone on beat 0, so beat 2 shows both
        // controllers stepping the shared session.
        Assert.Equal(2, Beat);
    }

    [Fact]
    public void LoadingASaveStatePutsTheActiveControllerBack()
    {
        using Harness game = new Harness().Start(Harness.Room(Chain(2)));
        game.Step(20);
        StateManager.SaveState(game.Level);
        // By 60 frames A would have wrapped and handed over to B, so the load has to put A back as
        // the driver.
        game.Step(40);
        StateManager.LoadState(game.Level);
        game.Step(25);
        // B, at 30 frames a beat, would still be on beat 0 after 25 frames. Beat 1 shows A's
        // 15-frame beat driving again.
        Assert.Equal(1, Beat);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BackgroundControllerKeepsTheLevelMusic(bool disable)
    {
        // The list of ended snapshots is static and outlives each test, so it is cleared before
        // this test counts it.
        Audio.EndedSnapshots.Clear();
        using Harness game = new Harness().Start(Harness.Room(
            "{\"name\":\"cassetteBlockManager\"},{\"name\":\"DsidesHelper/BackgroundCassetteController\",\"attributes\":{\"disableCassetteMusic\":" + (disable ? "true" : "false") + "}}"));
        game.Step(2);
        // With disableCassetteMusic set, no cassette music event plays and a snapshot is ended.
        // Without it, the cassette music plays and no snapshot ends.
        Assert.Equal(!disable, Audio.Playing.Any(e => e.Path.StartsWith("event:/music/cassette/")));
        Assert.Equal(disable, Audio.EndedSnapshots.Count > 0);
    }
}
