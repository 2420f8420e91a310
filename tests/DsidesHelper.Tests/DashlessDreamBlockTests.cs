/*
 * Checks the dashless dream block by placing the player inside or against it with a chosen speed
 * and stepping frames. The player must keep that speed through the block, come out refilled,
 * bounce off solids inside when boing is set, and be restored when the module unloads. Place steps
 * once before moving the player, and Sound looks up started audio events by path and by whether
 * they still play.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace DsidesHelper.Tests;

public class DashlessDreamBlockTests
{
    /// <summary>
    /// Block always writes the boing attribute, false unless it is asked for, so every block here
    /// states it explicitly.
    /// </summary>
    private static string Block(int x, int y, int w, int h, bool boing = false) =>
        "{\"name\":\"DsidesHelper/DashlessDreamBlock\",\"x\":" + x + ",\"y\":" + y + ",\"width\":" + w + ",\"height\":" + h +
        ",\"attributes\":{\"boing\":" + (boing ? "true" : "false") + "}}";

    private static Player Place(Harness game, Vector2 at, Vector2 speed)
    {
        // One frame is stepped first so the player exists in the level before its position and
        // speed are overwritten.
        game.Step();
        Player player = game.Player;
        player.Position = at;
        player.Speed = speed;
        return player;
    }

    private static bool Sound(string path, bool playing) => Audio.Started.Any(e => e.Path == path && e.Playing == playing);

    [Fact]
    public void PlayerCrossesAtItsEntrySpeedAndLeavesRefilled()
    {
        using Harness game = new Harness().Start(Harness.Room(Block(100, 40, 64, 80)));
        // The player starts at (100,100), on the left edge of the block (x 100 to 164, y 40 to
        // 120), moving right and up.
        Player player = Place(game, new Vector2(100, 100), new Vector2(150, -60));
        // Dashes and stamina are lowered so the exit can be seen to refill both, to 1 dash and 110
        // stamina.
        player.Dashes = 0;
        player.Stamina = 10f;
        game.Step();
        DashlessDreamBlock block = game.Get<DashlessDreamBlock>();
        Assert.False(block.Collidable);
        // Entering is expected to set depth to -12000, point DashDir along the entry speed and add
        // a second PlayerSprite.
        Assert.Equal(-12000, player.Depth);
        Assert.Equal(Vector2.Normalize(new Vector2(150, -60)), player.DashDir);
        Assert.Equal(2, player.Components.GetAll<PlayerSprite>().Count());
        Assert.True(Sound("event:/char/madeline/dreamblock_travel", true));

        Vector2 start = player.Position, frameSpeed = player.Speed;
        for (int i = 0; i < 20; i++)
        {
            game.Step();
            // Inside the block, speed must equal the entry speed on every frame, with no gravity
            // or friction applied.
            Assert.Equal(frameSpeed, player.Speed);
        }
        Assert.True(player.Y < start.Y - 10f, "the player rises in a straight line instead of falling");
        // Twenty steps of 1/60 s move X by speed.X / 3, give or take 1. For example, with speed.X
        // 150 that is about 50 pixels.
        Assert.InRange(player.X - start.X, frameSpeed.X / 3f - 1f, frameSpeed.X / 3f + 1f);
        Assert.Equal(0, player.Dashes);

        // Steps until depth returns to 0, for at most 30 frames; that marks the player as out of
        // the block.
        for (int i = 0; i < 30 && player.Depth != 0; i++) game.Step();
        Assert.True(player.Left >= block.Right);
        Assert.Equal(1, player.Dashes);
        Assert.Equal(110f, player.Stamina);
        Assert.Single(player.Components.GetAll<PlayerSprite>());
        // Exactly one bounce sound plays on exit. The travel sound stops, and the exit sound has
        // played and ended.
        Assert.Single(Audio.Started, e => e.Path == "event:/game/general/assist_dreamblockbounce");
        Assert.False(Sound("event:/char/madeline/dreamblock_travel", true));
        Assert.True(Sound("event:/char/madeline/dreamblock_exit", false));
        Assert.True(player.AutoJump);

        // AutoJump is set on exit, so pressing C on the next frame gives the dream jump sound.
        game.Hold(Keys.C);
        game.Step();
        Assert.True(Sound("event:/char/madeline/jump_dreamblock", false), "left sideways: a dream jump in the grace time");
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void BoingReversesTheSpeedOnTheAxisOfASolidHitInside(bool vertical, bool boing)
    {
        // A wall at x 200 inside the second block; the first block reaches down to the floor.
        string room = Harness.Room(vertical ? Block(120, 100, 64, 60, boing) : Block(120, 40, 100, 100, boing))
            .Replace("\"solids\":[[0,160,320,24]]", "\"solids\":[[0,160,320,24],[200,0,8,160]]");
        using Harness game = new Harness().Start(room);
        // Vertically, the player at (150,120) moves down at 120 into the floor at y 160, the
        // block's bottom. Sideways, it runs right at 150 into the wall at x 200, short of the
        // block's right edge at 220.
        Vector2 entry = vertical ? new Vector2(0, 120) : new Vector2(150, 0);
        Player player = Place(game, new Vector2(150, vertical ? 120 : 100), entry);
        game.Step(30);
        float along = vertical ? player.Speed.Y : player.Speed.X;
        // With boing, the speed along the hit axis flips sign and the player is pulled back from
        // the solid (bottom above 150, or right side left of 190). Without boing, that component
        // is zero.
        if (boing)
        {
            Assert.True(along < 0f, "sent back the way it came");
            Assert.True(vertical ? player.Bottom < 150f : player.Right < 190f);
        }
        else Assert.Equal(0f, along);
    }

    [Fact]
    public void UnloadPutsBackAPlayerStillInside()
    {
        using Harness game = new Harness().Start(Harness.Room(Block(100, 40, 64, 80)));
        // The player is placed inside the block at (120,100), so it is still inside when Unload
        // runs three frames later.
        Player player = Place(game, new Vector2(120, 100), new Vector2(30, 0));
        game.Step(3);
        Assert.False(player.DummyGravity);

        // Unload is expected to give back gravity and friction, keep the speed and drop the extra
        // sprite, all without stepping a frame.
        game.Module.Unload();
        Assert.True(player.DummyGravity);
        Assert.True(player.DummyFriction);
        Assert.Equal(new Vector2(30, 0), player.Speed);
        Assert.Single(player.Components.GetAll<PlayerSprite>());
        game.Step(10);
        Assert.True(player.Speed.Y > 100f, "falls again once the hooks are gone");
    }
}
