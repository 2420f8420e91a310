/*
 * Drives custom falling blocks, dash switches, portals and springs through rooms built from JSON,
 * then checks where the blocks end up and which sounds play. A block's operations string is a list
 * of entries split by '|'. Each entry starts with an angle and ends with true or false for needing
 * a trigger. As these tests show, angle 270 moves the block down, 0 right, 90 up and 180 left.
 * Data builds any entity, Block a 16 by 16 block, Start adds solids after the floor, and Ride sets
 * the player on a block's top so it triggers it.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace DsidesHelper.Tests;

public class FallingBlockTests
{
    /// <summary>
    /// size sets both width and height. nodes and attrs are pasted raw, so nodes must be JSON pairs
    /// and attrs comma-separated JSON members.
    /// </summary>
    private static string Data(string name, int id, int x, int y, string attrs = "", string nodes = "", int size = 16) =>
        $"{{\"name\":\"{name}\",\"id\":{id},\"x\":{x},\"y\":{y},\"width\":{size},\"height\":{size},\"nodes\":[{nodes}],\"attributes\":{{{attrs}}}}}";

    private static string Block(int x, int y, string attrs = "", int id = 1) => Data("DsidesHelper/CustomFallingBlock", id, x, y, attrs);

    /// <summary>
    /// Extra solids must start with a comma because they go after the floor inside the solids
    /// array. The Replace only matches while Harness.Room writes the floor exactly as
    /// [[0,160,320,24]].
    /// </summary>
    private static Harness Start(string entities, string solids = "") =>
        new Harness().Start(Harness.Room(entities).Replace("[[0,160,320,24]]", "[[0,160,320,24]" + solids + "]"));

    /// <summary>
    /// The player is put at the block's top center, so its bottom rests on the block and it counts
    /// as a rider.
    /// </summary>
    private static void Ride(Harness game, CustomFallingBlock block) => game.Player.Position = new Vector2(block.CenterX, block.Top);

    private static bool Played(string sound) => Audio.Started.Any(e => e.Path == sound);

    [Fact]
    public void ARiderStartsTheDefaultBlockAndItLands()
    {
        Harness game = Start(Block(100, 64));
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        // Without a rider, the default block stays at y 64 for 30 frames.
        game.Step(30);
        Assert.Equal(64f, block.Y);

        Ride(game, block);
        game.Step(20);
        // For 20 frames after the rider arrives, the block only shakes in place.
        Assert.Equal(64f, block.Y);
        Assert.True(Played("event:/game/general/fallblock_shake"));
        game.Step(60);
        // It then lands with its bottom on the floor at 160, and the player is still on top.
        Assert.Equal(160f, block.Bottom);
        Assert.Equal(block.Top, game.Player.Bottom);
        Assert.True(Played("event:/game/general/fallblock_impact"));
        game.Dispose();
    }

    [Theory]
    [InlineData("\"side\":\"Right\"", true)]
    [InlineData("\"leftSide\":true", false)]
    public void ADashIntoTheSwitchAlongItsPressDirectionStartsTheBlockUnderItsNode(string side, bool pressed)
    {
        // Block 1 spans x 92 to 108 and holds the switch's node (100,72); block 2 at x 240 has no
        // node over it. The switch sits at (200,152) on the floor, and the player at (184,160)
        // dashes right into it.
        Harness game = Start(Block(92, 64) + "," + Block(240, 64, id: 2) + "," +
            Data("DsidesHelper/CustomDashSwitch", 3, 200, 152, side + ",\"persistent\":true", "[100,72]"));
        CustomFallingBlock[] blocks = game.Level.Entities.FindAll<CustomFallingBlock>().ToArray();
        game.Step();
        game.Player.Position = new Vector2(184f, 160f);
        game.Hold(Keys.X);
        // X is held for two frames to dash right. Side Right is pressed by that dash; leftSide
        // true is not.
        game.Step(2);
        game.Release(Keys.X);
        game.Step(90);

        // The flag name includes the switch's id, 3.
        Assert.Equal(pressed, game.Level.Session.GetFlag("dashSwitch_a:3"));
        Assert.Equal(pressed, Played("event:/game/general/dash_switch_activate"));
        Assert.Equal(pressed ? 160f : 80f, blocks[0].Bottom);
        Assert.Equal(80f, blocks[1].Bottom);
        // A pressed switch is expected to sit 8 pixels further right, moving from x 200 to 208.
        Assert.Equal(pressed ? 208f : 200f, game.Get<CustomDashSwitch>().X);

        // The room loads again: a persistent switch comes back pressed and starts its block again.
        game.Level.Reload();
        game.Step(90);
        Assert.Equal(pressed ? 208f : 200f, game.Get<CustomDashSwitch>().X);
        Assert.Equal(pressed ? 160f : 80f, game.Get<CustomFallingBlock>().Bottom);
        game.Dispose();
    }

    /// <summary>
    /// The block at (100,16) falls without a trigger onto the portal at (100,80), whose node
    /// (200,40) is its exit. The loop steps up to 120 frames until the block sits exactly at the
    /// exit, and the assert fails if it never gets there.
    /// </summary>
    private static Harness Portal(string attrs, out CustomFallingBlock block)
    {
        Harness game = Start(Block(100, 16, "\"operations\":\"270,180,0,false\"") + "," +
            Data("DsidesHelper/FallingBlockPortal", 2, 100, 80, "\"exitDirection\":\"Right\",\"waitTime\":0.1," + attrs, "[200,40]"));
        block = game.Get<CustomFallingBlock>();
        for (int i = 0; i < 120 && block.Position != new Vector2(200f, 40f); i++) game.Step();
        Assert.Equal(new Vector2(200f, 40f), block.Position);
        return game;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ABlockFallingIntoThePortalComesOutOfTheExitMovingTheExitsWay(bool changeDirection)
    {
        Harness game = Portal("\"changeDirection\":" + changeDirection.ToString().ToLowerInvariant(), out CustomFallingBlock block);
        game.Step(30);
        // The block must pass x 220 either way. With changeDirection it moves only right, staying
        // at y 40; without it, it also leaves y 40.
        Assert.True(block.X > 220f);
        Assert.Equal(changeDirection, block.Y == 40f);
        game.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AOneUsePortalBurstsAtBothEndsAndGoesAfterItsFirstTeleport(bool oneUse)
    {
        Harness game = Portal("\"oneUse\":" + oneUse.ToString().ToLowerInvariant(), out _);
        // A one-use portal is gone after the teleport and plays the burst sound twice, once at
        // each end. Otherwise neither happens.
        Assert.Equal(!oneUse, game.Get<FallingBlockPortal>() != null);
        Assert.Equal(oneUse ? 2 : 0, Audio.Started.Count(e => e.Path == "event:/game/05_mirror_temple/seeker_death"));
        game.Dispose();
    }

    /// <summary>
    /// In the first case, "junk" logs one bad entry and the good entry moves the block right. In
    /// the second, neither entry is accepted, two lines are logged and the default fall runs. A
    /// blank string logs nothing and also falls by default.
    /// </summary>
    [Theory]
    [InlineData("junk|0,120,0,false", 1, true)]
    [InlineData("1,2,3|4,5,6,maybe", 2, false)]
    [InlineData(" ", 0, false)]
    public void InvalidEntriesAreSkippedAndWithNoneValidTheDefaultRuns(string operations, int invalid, bool movesRight)
    {
        Harness game = Start(Block(100, 64, "\"operations\":\"" + operations + "\""));
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        Ride(game, block);
        game.Step(60);
        // Invalid entries are counted from the log by their message text.
        Assert.Equal(invalid, Logger.Lines.Count(l => l.Contains("invalid `operations` entry")));
        Assert.Equal(movesRight, block.X > 100f);
        Assert.Equal(!movesRight, block.Y > 64f);
        game.Dispose();
    }

    [Theory]
    [InlineData("true", "false", true)]
    [InlineData("false", "true", false)]
    public void FirstTriggerOverridesTheFirstOperationsNeed(string needsTrigger, string firstTrigger, bool falls)
    {
        // needsTrigger true with firstTrigger false makes the block fall at once with no rider.
        // False with true keeps it waiting despite its operation.
        Harness game = Start(Block(100, 64, $"\"operations\":\"270,120,0,{needsTrigger}\",\"firstTrigger\":\"{firstTrigger}\""));
        game.Step(60);
        Assert.Equal(falls, game.Get<CustomFallingBlock>().Y > 64f);
        game.Dispose();
    }

    [Fact]
    public void TheNextOperationRunsAfterAnImpactAndWaitsForItsOwnTrigger()
    {
        // The first operation falls without a trigger and lands at y 144, bottom 160. The second
        // moves right but needs a rider.
        Harness game = Start(Block(100, 64, "\"operations\":\"270,180,0,false|0,120,0.1,true\""));
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        game.Step(90);
        Assert.Equal(new Vector2(100f, 144f), block.Position);

        Ride(game, block);
        game.Step(30);
        // Only after the rider arrives does the block move right, keeping y 144 on the floor.
        Assert.True(block.X > 110f);
        Assert.Equal(144f, block.Y);
        game.Dispose();
    }

    [Theory]
    [InlineData("Loop", true, false, true)]
    [InlineData("RepeatLast", false, false, true)]
    [InlineData("Stop", false, false, false)]
    [InlineData("Shatter", false, true, false)]
    public void AfterTheLastOperationTheFinalBehaviorRuns(string final, bool fallsAgain, bool shatters, bool runsOn)
    {
        // The ceiling solid [0,0,320,8] lets the block fall to the floor, then rise to the ceiling
        // at top 8, before the final behavior decides what follows.
        Harness game = Start(Block(100, 64, $"\"operations\":\"270,240,0,false|90,240,0,false\",\"finalBehavior\":\"{final}\""), ",[0,0,320,8]");
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        bool ceiling = false, floorAgain = false;
        int debris = 0;
        // The loop ends early once the block leaves the scene, as a shattering block does.
        for (int i = 0; i < 240 && block.Scene != null; i++)
        {
            game.Step();
            ceiling |= block.Top == 8f;
            // floorAgain counts only a floor landing after the ceiling was reached, meaning the
            // fall ran again.
            floorAgain |= ceiling && block.Bottom == 160f;
            // debris is recounted every frame, so it holds the count from the last frame stepped;
            // a shattered 16 by 16 block is expected to leave 4.
            debris = game.Level.Entities.Count(e => e is Debris);
        }
        Assert.True(ceiling);
        Assert.Equal(fallsAgain, floorAgain);
        Assert.Equal(shatters, block.Scene == null);
        Assert.Equal(shatters ? 4 : 0, debris);
        Assert.Equal(shatters, Played("event:/game/general/wall_break_ice"));
        // Past the floor and the ceiling, only a block that runs on hits anything again.
        Assert.Equal(runsOn, Audio.Started.Count(e => e.Path == "event:/game/general/fallblock_impact") > 2);
        game.Dispose();
    }

    [Fact]
    public void ASwitchPressedWhileTheBlockWaitsToShatterLeavesItToShatter()
    {
        // The switch's node (108,152) falls inside the block (x 100 to 116) once the block lies on
        // the floor at y 144 to 160.
        Harness game = Start(Block(100, 64, "\"operations\":\"270,240,0,false\",\"finalBehavior\":\"Shatter\"") + "," +
            Data("DsidesHelper/CustomDashSwitch", 3, 200, 152, "\"side\":\"Right\"", "[108,152]"));
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        game.Player.Position = new Vector2(184f, 160f);
        // Steps until the block's bottom reaches 160, for up to 120 frames, so the switch is
        // pressed while the block waits to shatter.
        for (int i = 0; i < 120 && block.Bottom < 160f; i++) game.Step();
        game.Hold(Keys.X);
        game.Step(2);
        game.Release(Keys.X);
        game.Step(20);
        Assert.True(Played("event:/game/general/dash_switch_activate"));
        Assert.Null(block.Scene);
        Assert.True(Played("event:/game/general/wall_break_ice"));
        game.Dispose();
    }

    [Theory]
    [InlineData("None", false)]
    [InlineData("Horizontal", true)]
    public void OutOfTheRoomTheBlockGoesOrWrapsAround(string wraparound, bool wraps)
    {
        // The block at (100,100) moves right with no trigger toward the room's right edge at x
        // 320.
        Harness game = Start(Block(100, 100, $"\"operations\":\"0,240,0,false\",\"wraparound\":\"{wraparound}\""));
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        // Rumbles are cleared so only rumbles from leaving the room are counted.
        Input.Rumbles.Clear();
        bool cameBack = false;
        for (int i = 0; i < 150; i++)
        {
            game.Step();
            // X dropping below its start of 100 means the block came back from the left side after
            // wrapping.
            cameBack |= block.X < 100f;
        }
        Assert.Equal(wraps, cameBack);
        Assert.Equal(wraps, block.Scene != null);
        // A block that leaves instead of wrapping gives a strong, medium rumble and drops out of
        // the scene.
        Assert.Equal(!wraps, Input.Rumbles.Contains((RumbleStrength.Strong, RumbleLength.Medium)));
        game.Dispose();
    }

    [Theory]
    [InlineData("spring", 108, 160, 270, true)]
    [InlineData("spring", 108, 160, 270, false)]
    [InlineData("wallSpringLeft", 16, 100, 180, true)]
    public void AnAffectedBlockBouncesOffSprings(string spring, int x, int y, int angle, bool affected)
    {
        // Springs are built with size 0. A floor spring at (108,160) sits under the falling block;
        // a left wall spring at (16,100) is in the path of a block moving at 180.
        Harness game = Start(Block(100, 92, $"\"operations\":\"{angle},180,0,false\",\"affectedBySpring\":{affected.ToString().ToLowerInvariant()},\"springLaunchMultiplier\":2") +
            "," + Data(spring, 2, x, y, size: 0));
        CustomFallingBlock block = game.Get<CustomFallingBlock>();
        // dir is the direction the operation moves the block: down for 270, left for 180.
        Vector2 dir = angle == 270 ? Vector2.UnitY : -Vector2.UnitX;
        float furthest = float.MinValue, back = 0f;
        for (int i = 0; i < 90; i++)
        {
            game.Step();
            // along is the progress in that direction, and back keeps the largest retreat from the
            // furthest point reached. A bounced block must come back more than 60 pixels.
            float along = Vector2.Dot(block.Position, dir);
            furthest = Math.Max(furthest, along);
            back = Math.Max(back, furthest - along);
        }
        Assert.Equal(affected, back > 60f);
        Assert.Equal(affected, Played("event:/game/general/spring"));
        game.Dispose();
    }
}
