/*
 * Exercises the custom refill on the graphics thread, through whole frames. Each test builds a
 * one-room map from JSON and has the player dash up through the refill placed over the spawn at x
 * 24. It then checks the player's dashes, the refill's own state and the falling blocks under the
 * refill's nodes. Every test here uses DashUp and Frames, so each one depends on the refill
 * sitting straight above the spawn.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class CustomRefillTests
{
    private const string Block = "{\"name\":\"DsidesHelper/CustomFallingBlock\",\"x\":200,\"y\":96,\"width\":32,\"height\":16}";

    /// <summary>
    /// By default the refill sits at (24,132), above the room's spawn at x 24. Its one node,
    /// (216,104), lies inside Block, which spans x 200 to 232 and y 96 to 112. The attributes text
    /// is pasted raw into a JSON object, so it must be comma-separated members or empty.
    /// </summary>
    private static string Refill(string attributes, float x = 24, float y = 132) =>
        "{\"name\":\"DsidesHelper/CustomRefill\",\"x\":" + x + ",\"y\":" + y + ",\"nodes\":[[216,104]],\"attributes\":{" + attributes + "}}";

    /// <summary>Steps frames with a render pass after each, as the game does.</summary>
    internal static void Frames(Harness game, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            game.Step();
            // Harness.Step only calls Engine.Step, so the render pass is added here after every
            // frame.
            Engine.Instance.RenderScene();
        }
    }

    /// <summary>The player dashes up from the floor, through the refill above the spawn.</summary>
    internal static void DashUp(Harness game)
    {
        // Up is held one frame before X is pressed, so the direction is already set when the dash
        // key arrives. Both keys are released after only two frames.
        game.Hold(Keys.Up);
        Frames(game, 1);
        game.Hold(Keys.X);
        Frames(game, 1);
        game.Release(Keys.Up, Keys.X);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CollectingTheRefillStartsTheBlockAtItsNode(bool attachToSolid) => GraphicsThread.Run(() =>
    {
        // attachToSolid is written as a literal true or false. With true, the block under the node
        // is expected below its starting Y after 60 frames; with false it stays put.
        Harness game = new Harness().Start(Harness.Room(Block + "," + Refill("\"attachToSolid\":" + (attachToSolid ? "true" : "false"))));
        try
        {
            // Y is read before the dash, so the later comparison measures movement from the
            // block's loaded position.
            float top = game.Get<CustomFallingBlock>().Y;
            DashUp(game);
            Frames(game, 20);
            // One dash left after 20 frames shows the refill was collected.
            Assert.Equal(1, game.Player.Dashes);
            Frames(game, 40);
            Assert.Equal(attachToSolid, game.Get<CustomFallingBlock>().Y > top);
        }
        finally { game.Dispose(); }
    });

    [Fact]
    public void ANodeStartsOnlyThePlatformItOverlaps() => GraphicsThread.Run(() =>
    {
        // A node on the right end of a long block beside a short one, and a node over empty air.
        string blocks = "{\"name\":\"DsidesHelper/CustomFallingBlock\",\"x\":200,\"y\":96,\"width\":64,\"height\":16}," +
            "{\"name\":\"DsidesHelper/CustomFallingBlock\",\"x\":264,\"y\":96,\"width\":16,\"height\":16}," +
            "{\"name\":\"DsidesHelper/CustomFallingBlock\",\"x\":40,\"y\":40,\"width\":16,\"height\":16}";
        // Node (260,104) lies in the first block (x 200 to 264) and not in the second (x 264 to
        // 280). Node (100,40) is over empty air, since the third block spans only x 40 to 56.
        string refill = "{\"name\":\"DsidesHelper/CustomRefill\",\"x\":24,\"y\":132,\"nodes\":[[260,104],[100,40]]}";
        Harness game = new Harness().Start(Harness.Room(blocks + "," + refill));
        try
        {
            DashUp(game);
            Frames(game, 60);
            // The indexing below assumes the blocks come in the room's listed order: ys[0] is the
            // long block, ys[1] the short one and ys[2] the far one.
            float[] ys = game.Level.Entities.FindAll<CustomFallingBlock>().Select(b => b.Y).ToArray();
            Assert.True(ys[0] > 96);
            Assert.Equal([96f, 40f], ys[1..]);
        }
        finally { game.Dispose(); }
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheRefillRespawnsAfterItsTimeUnlessItIsOneUse(bool oneUse) => GraphicsThread.Run(() =>
    {
        // With respawnTime 1, the 80 frames after the dash are expected to bring a reusable refill
        // back, collidable and with its return sound. A one-use refill is instead gone from the
        // scene.
        Harness game = new Harness().Start(Harness.Room(Refill($"\"oneUse\":{(oneUse ? "true" : "false")},\"respawnTime\":1")));
        try
        {
            CustomRefill refill = game.Get<CustomRefill>();
            DashUp(game);
            Frames(game, 20);
            Assert.Equal(1, game.Player.Dashes);
            // Right after collection the refill stops colliding, whether it is one-use or not.
            Assert.False(refill.Collidable);
            Frames(game, 60);
            Assert.Equal(!oneUse, refill.Scene != null);
            Assert.Equal(!oneUse, refill.Collidable);
            Assert.Equal(!oneUse, Audio.Started.Any(e => e.Path == "event:/game/general/diamond_return"));
        }
        finally { game.Dispose(); }
    });

    [Fact]
    public void AnInvertedRefillKeepsItsBlockFromCountingARiderWhileUsed() => GraphicsThread.Run(() =>
    {
        // The block spans x 40 to 72 and y 100 to 116. The refill's node (56,108) is at its
        // center, so the inverted refill acts on this block.
        string block = "{\"name\":\"DsidesHelper/CustomFallingBlock\",\"x\":40,\"y\":100,\"width\":32,\"height\":16}";
        string refill = "{\"name\":\"DsidesHelper/CustomRefill\",\"x\":24,\"y\":132,\"nodes\":[[56,108]],\"attributes\":{\"invert\":true,\"respawnTime\":1}}";
        Harness game = new Harness().Start(Harness.Room(block + "," + refill));
        try
        {
            CustomFallingBlock fallingBlock = game.Get<CustomFallingBlock>();
            DashUp(game);
            Frames(game, 20);
            // The player is set on the block's top at its center x, with speed cleared, so it
            // stands there as a rider.
            game.Player.Position = new Vector2(56, 100);
            game.Player.Speed = Vector2.Zero;
            Frames(game, 30);
            // While the inverted refill is used, the rider does not start the block: after 30
            // frames it is still at y 100.
            Assert.Equal(100, fallingBlock.Y);
            Frames(game, 60);
            // After 60 more frames the refill's used time has passed, and the same rider now makes
            // the block fall.
            Assert.True(fallingBlock.Y > 100);
        }
        finally { game.Dispose(); }
    });
}
