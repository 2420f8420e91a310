/*
 * Checks the charge dash, which works only when a controller entity and a session flag are both
 * present. Holding G charges, turning the hair to the controller's charge color and playing a
 * charge sound. Releasing G launches the player at speed 400 along the held direction. After a
 * launch, landing outside a blocking zone or taking a refill lets the player charge again. Start
 * builds room a with walls and a ceiling, puts the controller there or in room b, and sets the
 * GlobalCDashEnabled flag. ChargeAndRelease holds G for the given frames, then steps one more
 * frame, the frame of the launch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DsidesHelper;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace DsidesHelper.Tests;

public class GlobalCDashTests
{
    /// <summary>
    /// Typed Color? so it compares directly with OverrideHairColor, which the tests also expect to
    /// be null when not charging.
    /// </summary>
    private static readonly Color? Purple = GlobalCDashEnableController.ChargeHairColor;

    /// <summary>
    /// Internal so ModuleTests can put the controller in another room.
    /// </summary>
    internal const string Controller = "{\"name\":\"DsidesHelper/GlobalCDashEnableController\",\"x\":0,\"y\":0}";

    /// <summary>A walled room with a ceiling, the player at (40,160), the flag set; the controller in that room, or else in room b.</summary>
    private static Harness Start(string entities = "", bool controllerInRoomB = false)
    {
        // Room a's solids are the floor, left wall, right wall and ceiling, each 8 pixels thick,
        // so the player stays inside x 8 to 312 and y 8 to 160.
        Harness game = new Harness().Start("{\"name\":\"a\",\"width\":320,\"height\":184,\"spawns\":[[40,160]]," +
            "\"solids\":[[0,160,320,24],[0,0,8,160],[312,0,8,160],[0,0,320,8]],\"entities\":[" +
            (controllerInRoomB ? "" : Controller) + entities + "]}", Harness.Room(controllerInRoomB ? Controller : "", name: "b"));
        game.Level.Session.SetFlag("GlobalCDashEnabled");
        return game;
    }

    private static List<EventInstance> Sounds(string path) => Audio.Started.Where(e => e.Path == path).ToList();

    private static void ChargeAndRelease(Harness game, int frames = 60)
    {
        game.Hold(Keys.G);
        game.Step(frames);
        game.Release(Keys.G);
        game.Step();
    }

    [Fact]
    public void HoldingTheKeyChargesAndReleasingLaunchesAlongTheAim()
    {
        using Harness game = Start(controllerInRoomB: true);
        Player player = game.Player;
        // Holding G with Right keeps the player at the spawn and reads MoveX as 0 while charging.
        game.Hold(Keys.G, Keys.Right);
        game.Step(60);
        Assert.Equal(new Vector2(40, 160), player.Position);
        Assert.Equal(0, Input.MoveX.Value);
        Assert.Equal(Purple, player.OverrideHairColor);
        Assert.Single(Sounds("event:/Cdashchargeup"));

        // Up is added only at release, so the aim at launch is up and right, a diagonal.
        game.Hold(Keys.Up);
        game.Release(Keys.G);
        game.Step();
        // The launch speed is 400 to one decimal, in the direction (1,-1) divided by the square
        // root of 2.
        Assert.Equal(400f, player.Speed.Length(), 1);
        Assert.Equal(new Vector2(1, -1) / MathF.Sqrt(2), Vector2.Normalize(player.Speed));
        Assert.Single(Sounds("event:/Cdashtakeoff"));
        EventInstance loop = Assert.Single(Sounds("event:/Cdashairloop"));
        Assert.True(loop.Playing);

        game.Step(10);
        Vector2 moved = player.Position - new Vector2(40, 160);
        // Ten frames at 400 would cover about 66.7 pixels, so the player moves 60 to 70 pixels
        // while speed decays to between 370 and 395.
        Assert.InRange(moved.Length(), 60f, 70f);
        Assert.InRange(player.Speed.Length(), 370f, 395f);

        game.Step(30);
        // Thirty frames later the launch has ended: the player stays below the ceiling at y 8, the
        // air loop has stopped and the hair override is gone.
        Assert.True(player.Top >= 8f);
        Assert.False(loop.Playing);
        Assert.Null(player.OverrideHairColor);
    }

    [Theory]
    [InlineData("early")]
    [InlineData("jump")]
    [InlineData("field")]
    public void ACancelledChargeDoesNotLaunch(string how)
    {
        using Harness game = Start(how == "field" ? ",{\"name\":\"noRefillField\",\"x\":20,\"y\":120,\"width\":40,\"height\":40}" : "");
        game.Hold(Keys.G);
        // "early" releases after 20 frames instead of 60, and "jump" presses C during the charge.
        // "field" starts the player inside a noRefillField spanning x 20 to 60 and y 120 to 160.
        game.Step(how == "early" ? 20 : 60);
        if (how == "jump")
        {
            game.Hold(Keys.C);
            game.Step();
            game.Release(Keys.C);
        }
        game.Release(Keys.G);
        game.Step(5);
        Assert.Empty(Sounds("event:/Cdashtakeoff"));
        Assert.Null(game.Player.OverrideHairColor);
    }

    [Theory]
    [InlineData("ground")]
    [InlineData("refill")]
    [InlineData("zone")]
    public void ALaunchLocksTheChargeUntilLandingOutsideNoCDashRefillOrARefill(string how)
    {
        using Harness game = Start(how == "zone" ? ",{\"name\":\"DsidesHelper/RefillCancelSpace\",\"x\":20,\"y\":100,\"width\":40,\"height\":60,\"attributes\":{\"NoCDashRefill\":true}}" : "");
        Player player = game.Player;
        // Before any launch, a refill is not taken.
        Assert.False(player.UseRefill(false));
        game.Hold(Keys.Up);
        // Launch straight up, then try to charge again 30 frames later while still in the air; no
        // charge color appears.
        ChargeAndRelease(game);
        game.Step(30);
        game.Release(Keys.Up);
        game.Hold(Keys.G);
        game.Step(5);
        Assert.False(player.OnGround());
        Assert.Null(player.OverrideHairColor);
        if (how == "refill")
        {
            // A refill taken in the air unlocks charging within two frames.
            Assert.True(player.UseRefill(false));
            game.Step(2);
            Assert.Equal(Purple, player.OverrideHairColor);
            return;
        }
        // After landing, charging works again, except inside a RefillCancelSpace with
        // NoCDashRefill that covers the spawn (x 20 to 60, y 100 to 160).
        game.Step(120);
        Assert.True(player.OnGround());
        Assert.Equal(how == "zone" ? null : Purple, player.OverrideHairColor);
    }

    [Fact]
    public void AReboundKeyCharges()
    {
        using Harness game = Start();
        // Rebinding GlobalCDashKey moves charging from G to H.
        DsideshelperModule.Settings.GlobalCDashKey = new ButtonBinding(0, Keys.H);
        game.Hold(Keys.G);
        game.Step(5);
        Assert.Null(game.Player.OverrideHairColor);
        game.Hold(Keys.H);
        game.Step(5);
        Assert.Equal(Purple, game.Player.OverrideHairColor);
    }

    [Fact]
    public void WithTheFlagUnsetThePlayersOwnHairAndGravityStay()
    {
        using Harness game = Start();
        // With the flag cleared and red hair set, pressing G must keep the red hair and
        // DummyGravity and play no charge sound.
        game.Level.Session.SetFlag("GlobalCDashEnabled", false);
        game.Player.OverrideHairColor = Color.Red;
        game.Hold(Keys.G);
        game.Step(5);
        Assert.Equal(Color.Red, game.Player.OverrideHairColor);
        Assert.True(game.Player.DummyGravity);
        Assert.Empty(Sounds("event:/Cdashchargeup"));
    }

    [Fact]
    public void DeathEndsTheLaunchAndTheRoomKeepsOneController()
    {
        using Harness game = Start();
        ChargeAndRelease(game);
        EventInstance loop = Assert.Single(Sounds("event:/Cdashairloop"));
        // Death stops the air loop within two frames.
        game.Player.Die(Vector2.Zero);
        game.Step(2);
        Assert.False(loop.Playing);

        // After 70 frames the player is back, the room still has exactly one controller, and a
        // second launch moves 60 to 70 pixels right in 10 frames.
        game.Step(70);
        Assert.Single(game.Level.Entities.FindAll<GlobalCDashEnableController>());
        ChargeAndRelease(game);
        Assert.Equal(2, Sounds("event:/Cdashtakeoff").Count);
        game.Step(10);
        Assert.InRange(game.Player.X - 40, 60f, 70f);
    }
}
