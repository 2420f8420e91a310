/*
 * Tests for refill-cancel zones build a room from JSON entity strings and drive the player frame
 * by frame through a harness, holding and releasing keys. They assert on dashes, stamina, player
 * state, the session's NoRefills flag and rendered pixels. Each zone carries one flag attribute.
 * The tests check that each effect lasts only while the player overlaps a zone, and that the
 * level's own settings survive the player leaving it.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class RefillCancelTests
{
    /// <summary>
    /// Builds one zone entity with the named flag set to true. The doubled braces are literal
    /// braces in the interpolated string, so Zone("NoDash", 0, 100, 64, 60) gives a 64 by 60 box
    /// whose top-left corner is (0,100).
    /// </summary>
    private static string Zone(string flag, int x, int y, int w, int h) =>
        $"{{\"name\":\"DsidesHelper/RefillCancelSpace\",\"x\":{x},\"y\":{y},\"width\":{w},\"height\":{h},\"attributes\":{{\"{flag}\":true}}}}";

    /// <summary>Zones overlapping the spawn at (24,160).</summary>
    private static Harness Start(params string[] zones) => new Harness().Start(Harness.Room(string.Join(",", zones)));

    /// <summary>
    /// Both zones cover the spawn. The marker and NoRefills must appear while the player is inside,
    /// and both must vanish once the player walks right past x 64, the far edge of the wider zone.
    /// </summary>
    [Fact]
    public void OverlappingZonesAddUpOnlyWhileThePlayerIsInside()
    {
        using Harness game = Start(Zone("NoDash", 0, 100, 64, 60), Zone("NoDashRefill", 0, 130, 48, 30));
        Player player = game.Player;
        game.Step(2);
        RefillCancelIndicator marker = Assert.Single(game.Level.Entities.FindAll<RefillCancelIndicator>());
        // The indicator sits 6 px above the player's top centre.
        Assert.Equal(player.TopCenter - new Vector2(0, 6), marker.Position);
        Assert.True(game.Level.Session.Inventory.NoRefills);
        // Holding dash and up for 30 frames must leave the player in the normal state with its
        // single dash unspent.
        game.Hold(Keys.X, Keys.Up);
        game.Step(30);
        Assert.Equal(Player.StNormal, player.State);
        Assert.Equal(1, player.Dashes);

        game.Release(Keys.X, Keys.Up);
        // Sixty frames of walking right carry the player out of both zones, and after that a dash
        // works on the very next frame.
        game.Hold(Keys.Right);
        game.Step(60);
        Assert.Empty(game.Level.Entities.FindAll<RefillCancelIndicator>());
        Assert.False(game.Level.Session.Inventory.NoRefills);
        game.Hold(Keys.X);
        game.Step();
        Assert.Equal(Player.StDash, player.State);

        // The level's own no-refill setting is not the zones' to undo.
        game.Level.Session.Inventory.NoRefills = true;
        game.Step();
        Assert.True(game.Level.Session.Inventory.NoRefills);
    }

    /// <summary>
    /// The spawn at x 100 lies just right of the zone, which spans x 48 to 96, and an up-left dash
    /// carries the player into it.
    /// </summary>
    [Fact]
    public void LandingInANoDashZoneGivesTheDashBackWhileDashingStaysRefused()
    {
        using Harness game = new Harness().Start(Harness.Room(Zone("NoDash", 48, 100, 48, 60), spawnX: 100));
        Player player = game.Player;
        game.Step();
        game.Hold(Keys.X, Keys.Left, Keys.Up);
        game.Step(2);
        game.Release(Keys.X, Keys.Left, Keys.Up);
        game.Step(60);
        // Landing inside the zone still refills the dash to 1, yet pressing dash leaves the player
        // in the normal state.
        Assert.True(player.OnGround() && player.X < 96);
        Assert.Equal(1, player.Dashes);
        game.Hold(Keys.X);
        game.Step();
        Assert.Equal(Player.StNormal, player.State);
    }

    /// <summary>
    /// With 0 dashes and the starting stamina the refill is refused. It is taken only once stamina
    /// drops below 20, and then it restores stamina to 110 while dashes stay at 0.
    /// </summary>
    [Theory]
    [InlineData("NoDashRefill", true)]
    [InlineData("NoCDashRefill", false)]
    public void RefillsInADashRefillZoneGiveOnlyStaminaUnder20(string flag, bool noLandingRefill)
    {
        using Harness game = Start(Zone(flag, 0, 100, 64, 60));
        Player player = game.Player;
        game.Step(2);
        player.Dashes = 0;
        Assert.False(player.UseRefill(false));
        player.Stamina = 10f;
        Assert.True(player.UseRefill(false));
        Assert.Equal((0, 110f), (player.Dashes, player.Stamina));
        game.Step(2);
        // Two frames on the ground refill the dash in a NoCDashRefill zone but not in a
        // NoDashRefill zone. Walking out of the zone refills it in both cases.
        Assert.Equal(noLandingRefill ? 0 : 1, player.Dashes);

        game.Hold(Keys.Right);
        game.Step(60);
        Assert.Equal(1, player.Dashes);
    }

    /// <summary>
    /// The room is a floor plus a wall at x 312. The zone covers x 272 to 312 above the floor, so
    /// both the spawn and the wall face are inside it.
    /// </summary>
    [Fact]
    public void InAStaminaZoneClimbingDrainsAndNothingRaisesStamina()
    {
        using Harness game = new Harness().Start("{\"name\":\"a\",\"width\":320,\"height\":184,\"spawns\":[[290,160]]," +
            "\"solids\":[[0,160,320,24],[312,0,8,160]],\"entities\":[" + Zone("NoStaminaRefill", 272, 16, 40, 144) + "]}");
        Player player = game.Player;
        game.Step();
        player.Dashes = 0;
        player.Stamina = 10f;
        // The refill is refused even with 0 dashes and stamina 10, and it changes neither value.
        Assert.False(player.UseRefill(false));
        Assert.Equal((0, 10f), (player.Dashes, player.Stamina));

        player.Stamina = 80f;
        game.Step();
        // Placing the player at x 308 against the wall and holding grab and up starts a climb.
        // Thirty frames take stamina from 80 down to between 55 and 60.
        player.Position = new Vector2(308, 120);
        game.Hold(Keys.Z, Keys.Up);
        game.Step(30);
        Assert.Equal(Player.StClimb, player.State);
        Assert.InRange(player.Stamina, 55f, 60f);
        float floor = player.Stamina;
        // Writing 100 does not stick: one frame later stamina is back at or below its earlier
        // value, so inside the zone stamina can only fall.
        player.Stamina = 100f;
        game.Step();
        Assert.True(player.Stamina <= floor);

        game.Release(Keys.Z, Keys.Up);
        // Falling to the floor, where landing normally restores stamina, leaves it no higher
        // either.
        game.Step(90);
        Assert.True(player.OnGround());
        Assert.True(player.Stamina <= floor);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InAStaminaZoneWallJumpsCost27AndAHalfAndNeedStamina(bool super)
    {
        using Harness game = Start(Zone("NoStaminaRefill", 0, 100, 64, 60));
        Player player = game.Player;
        game.Step();
        // Direction −1 pushes the player left. From 50 stamina each jump costs 27.5, leaving 22.5.
        // With 0 stamina the call leaves speed at zero, so no jump happens.
        void Jump() { if (super) player.SuperWallJump(-1); else player.WallJump(-1); }
        player.Stamina = 50f;
        Jump();
        Assert.Equal(22.5f, player.Stamina);
        Assert.True(player.Speed.X < 0);

        player.Speed = Vector2.Zero;
        player.Stamina = 0f;
        Jump();
        Assert.Equal(Vector2.Zero, player.Speed);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheFieldIsDrawnInItsBorderColourWithShapesClippedToAMask(bool masked)
    {
        // The zone spans x 96 to 159 and y 40 to 103. The optional mask covers only its left half,
        // x 96 to 127.
        GraphicsThread.Run(() =>
        {
            using Harness game = Start(Zone("NoDash", 96, 40, 64, 64) + (masked ? ",{\"name\":\"StyleMaskHelper/Mask\",\"x\":96,\"y\":40,\"width\":32,\"height\":64}" : ""));
            // The indicator's chevron texture is swapped for an 8 by 8 white square so the frame
            // can be drawn. The finally block clears it again whatever the outcome.
            MTexture chevron = GFX.Game["VivHelper/PlayerIndicator/chevron"];
            using Texture2D solid = new Texture2D(Engine.Graphics.GraphicsDevice, 8, 8);
            solid.SetData(Enumerable.Repeat(Color.White, 64).ToArray());
            chevron.Texture.Texture = solid;
            try
            {
                game.Step(2);
                Point cam = game.Level.Camera.Position.ToPoint();
                Color[] pixels = new Color[320 * 180];
                // Maps world coordinates into the 320 by 180 frame using the camera offset. Red
                // counts pure red pixels in columns from to to-1 across the zone's 64 rows.
                Color At(int x, int y) => pixels[(y - cam.Y) * 320 + x - cam.X];
                int Red(int from, int to) => Enumerable.Range(from, to - from).Sum(x => Enumerable.Range(40, 64).Count(y => At(x, y) == Color.Red));

                Engine.Instance.RenderScene().GetData(pixels);
                // The pixels one step outside the zone on each side, x 95 and x 160, carry the red
                // border.
                Assert.Equal(Color.Red, At(95, 70));
                Assert.Equal(Color.Red, At(160, 70));
                Assert.True(Red(96, 128) > 0);
                // Shapes appear in the left half. The right half is free of red only when the mask
                // clips the shapes away.
                Assert.Equal(masked, Red(128, 160) == 0);

                // Remove is queued, so UpdateLists applies it before the second render. The border
                // is still drawn with no player present.
                game.Level.Remove(game.Player);
                game.Level.Entities.UpdateLists();
                Engine.Instance.RenderScene().GetData(pixels);
                Assert.Equal(Color.Red, At(95, 70));
            }
            finally
            {
                chevron.Texture.Texture = null;
            }
        });
    }
}
