/*
 * Tests for room-reloading refills and glitch teleport triggers start in room a, which holds a
 * dream block plus one entity under test, next to room b at world x 400. Each test checks the
 * session's current room, whether the dream block was rebuilt, the player instance and position,
 * the glitch sound events started, and the glitch effect's value.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class RoomReloadTests
{
    /// <summary>
    /// The dream block's identity and position show whether room a was rebuilt: a reload gives a
    /// new instance back at (200,100).
    /// </summary>
    private const string Block = "{\"name\":\"dreamBlock\",\"id\":50,\"x\":200,\"y\":100,\"width\":16,\"height\":16}";
    /// <summary>
    /// Room b's spawns at local x 40 and 200 lie at world x 440 and 600, the figures the teleport
    /// tests expect.
    /// </summary>
    private const string RoomB =
        "{\"name\":\"b\",\"x\":400,\"y\":0,\"width\":320,\"height\":184,\"spawns\":[[40,160],[200,160]],\"solids\":[[0,160,320,24]],\"entities\":[]}";

    private static Harness StartA(string entity) => new Harness().Start(Harness.Room(Block + "," + entity), RoomB);

    private static string Refill(string attrs) =>
        "{\"name\":\"DsidesHelper/LevelResetRefill\",\"id\":7,\"x\":60,\"y\":152,\"attributes\":{" + attrs + "}}";

    private static string Teleport(string attrs) =>
        "{\"name\":\"DsidesHelper/GlitchTeleportTrigger\",\"id\":8,\"x\":100,\"y\":100,\"width\":32,\"height\":60,\"attributes\":{\"targetRoom\":\"b\"," + attrs + "}}";

    /// <summary>
    /// Counts the glitch-sound events started, one per reload or teleport.
    /// </summary>
    private static int Glitches() => Audio.Started.Count(e => e.Path == "event:/new_content/game/10_farewell/glitch_short");

    [Fact]
    public void UsedRefillReloadsTheRoomKeepingThePlayer() => GraphicsThread.Run(() =>
    {
        // Captures the refill's tinted texture and moves the block away from its start before the
        // player touches the refill at (60,160).
        Harness game = StartA(Refill("\"roomID\":\"a\",\"twoDash\":true,\"respawnTime\":1"));
        game.Step();
        Texture2D tinted = game.Get<LevelResetRefill>().Get<Sprite>().Texture.Texture.Texture_Safe;
        DreamBlock block = game.Get<DreamBlock>();
        block.Position += new Vector2(30, 20);
        Player player = game.Player;
        player.Facing = Facings.Left;
        player.Position = new Vector2(60, 160);
        game.Step();

        // After one frame the room has been rebuilt. The same player keeps its position and
        // facing, and holds two dashes because of twoDash.
        Assert.NotSame(block, game.Get<DreamBlock>());
        Assert.Equal(new Vector2(200, 100), game.Get<DreamBlock>().Position);
        Assert.Same(player, game.Player);
        Assert.Equal(new Vector2(60, 160), player.Position);
        Assert.Equal((2, Facings.Left), (player.Dashes, player.Facing));
        LevelResetRefill refill = game.Get<LevelResetRefill>();
        Assert.NotNull(refill.Get<Sprite>().Texture);
        // The reload disposes the texture the replaced refill had tinted. The new refill still has
        // a texture, starts in its used state, and is collidable again within 65 frames given
        // respawnTime 1.
        Assert.True(tinted.IsDisposed);
        Assert.False(refill.Collidable);
        game.Step(65);
        Assert.True(refill.Collidable);
        Assert.Equal(1, Glitches());
        game.Dispose();
    });

    /// <summary>
    /// Without a custom spawn the player keeps its offset, so local x 110 becomes 400 + 110 = 510;
    /// the respawn is b's nearest spawn at 440 and the music is unchanged. With customSpawnPoint,
    /// player and respawn both go to 200 + 400 = 600, and silencedTransition leaves the music
    /// empty.
    /// </summary>
    [Theory]
    [InlineData(false, 510f, 440f, "event:/music/a")]
    [InlineData(true, 600f, 600f, "")]
    public void PermanentTeleportMovesThePlayerAndFollowersToTheTargetRoom(bool custom, float x, float respawnX, string music)
    {
        Harness game = StartA(Teleport("\"permanentTeleport\":true,\"spawnX\":200,\"spawnY\":160," +
            "\"customSpawnPoint\":" + (custom ? "true" : "false") + ",\"silencedTransition\":" + (custom ? "true" : "false")));
        Audio.SetMusic("event:/music/a");
        game.Step();
        Player player = game.Player;
        // A follower entity attached to the player's leader must move into room b along with the
        // player.
        Follower follower = new Follower(new EntityID("a", 99));
        Entity berry = new Entity(new Vector2(110, 140)) { follower };
        game.Level.Add(berry);
        player.Leader.Followers.Add(follower);
        player.Position = new Vector2(110, 160);
        game.Step(12);

        Assert.Equal("b", game.Level.Session.Level);
        Assert.Same(player, game.Player);
        Assert.Equal(new Vector2(x, 160), player.Position);
        Assert.Equal(new Vector2(respawnX, 160), game.Level.Session.RespawnPoint);
        Assert.Same(game.Level, berry.Scene);
        Assert.True(berry.X > 300);
        Assert.Equal(music, Audio.CurrentMusic);
        // The glitch effect is active right after the teleport and back to 0 within 20 frames.
        Assert.True(Glitch.Value > 0f);
        game.Step(20);
        Assert.Equal(0f, Glitch.Value);
        game.Dispose();
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public void TemporaryVisitComesBackAndRemoveTriggerFiresOnce(bool removeTrigger, int visits)
    {
        // Without permanentTeleport the visit to b ends with a return to a, at the spot the player
        // left.
        Harness game = StartA(Teleport("\"customSpawnPoint\":true,\"spawnX\":40,\"spawnY\":160,\"removeTrigger\":" + (removeTrigger ? "true" : "false")));
        game.Step();
        Player player = game.Player;
        player.Position = new Vector2(110, 160);
        int frame = 0;
        while (game.Level.Session.Level == "a" && frame++ < 20) game.Step();
        Assert.Equal(new Vector2(440, 160), player.Position);
        frame = 0;
        while (game.Level.Session.Level == "b" && frame++ < 20) game.Step();
        Assert.Equal("a", game.Level.Session.Level);
        Assert.Same(player, game.Player);
        Assert.Equal(new Vector2(110, 160), player.Position);
        game.Step(15);
        // Back in a the player stands inside the trigger again. With removeTrigger it fires only
        // once; otherwise it fires a second time.
        Assert.Equal(visits, Glitches());
        game.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DelayedTeleportWaitsForTheDelayAndTeleportsOnce(bool removeTrigger)
    {
        // With delayDuration 0.5 the player is still in a after 20 frames and in b by frame 50.
        // Exactly one glitch sound plays, whether or not the trigger is removed.
        Harness game = StartA(Teleport("\"permanentTeleport\":true,\"useDelay\":true,\"delayDuration\":0.5,\"removeTrigger\":" + (removeTrigger ? "true" : "false")));
        game.Step();
        game.Player.Position = new Vector2(110, 160);
        game.Step(20);
        Assert.Equal("a", game.Level.Session.Level);
        game.Step(30);
        Assert.Equal("b", game.Level.Session.Level);
        Assert.Equal(1, Glitches());
        game.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EmptyRoomNameDoesNothing(bool refill) => GraphicsThread.Run(() =>
    {
        // An empty room name must not reload, teleport, play the glitch sound or grant the
        // refill's two dashes.
        Harness game = StartA(refill ? Refill("\"roomID\":\"\",\"twoDash\":true") : Teleport("\"targetRoom\":\"\""));
        game.Step();
        DreamBlock block = game.Get<DreamBlock>();
        game.Player.Position = new Vector2(refill ? 60 : 110, 160);
        game.Step(20);
        Assert.Same(block, game.Get<DreamBlock>());
        Assert.Equal((0, 1), (Glitches(), game.Player.Dashes));
        game.Dispose();
    });

    [Fact]
    public void TintKeepsWhiteAndBlackAndMultipliesTheRest() => GraphicsThread.Run(() =>
    {
        // Four texels: white, opaque black, and one colour at full and at half alpha.
        Color[] pixels = [Color.White, new Color(0, 0, 0, 255), new Color(200, 100, 50, 255), new Color(200, 100, 50, 128)];
        VirtualTexture source = VirtualContent.CreateTexture("tint", 2, 2, Color.Transparent);
        source.Texture_Safe.SetData(pixels);
        // Registering the texture as tinttest/idle00 lets the refill's sprite attribute tinttest
        // pick it up.
        GFX.Game["tinttest/idle00"] = new MTexture(source);
        Harness game = StartA(Refill("\"roomID\":\"a\",\"color\":\"FF8000\",\"sprite\":\"tinttest\""));
        Color[] tinted = new Color[4];
        game.Get<LevelResetRefill>().Get<Sprite>().Texture.Texture.Texture_Safe.GetData(tinted);
        // Multiplying by FF8000 scales red by 255/255, green by 128/255 and blue by 0, so
        // (200,100,50) becomes (200,50,0) with alpha kept. White and black pass through unchanged.
        Assert.Equal([Color.White, new Color(0, 0, 0, 255), new Color(200, 50, 0, 255), new Color(200, 50, 0, 128)], tinted);
        game.Dispose();
    });
}
