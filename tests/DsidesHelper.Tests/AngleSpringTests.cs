/*
 * Each test starts a Harness on a one-room map holding a DsidesHelper AngleSpring at (60, 100),
 * steps it frame by frame and checks what the spring did to whatever touched it. The player, a
 * local holdable Thing, a CustomFallingBlock, a puffer, a seeker and a floor of solid tiles are
 * the things tested. A launch is checked against Launch, which scales a unit direction by 380 on Y
 * and 456 on X. A bounce is checked by the spring sound having started.
 */
using System;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class AngleSpringTests
{
    /// <summary>
    /// Bounced looks for this event path among the started sounds, so a test sees a bounce even
    /// when the thing's speed is not read.
    /// </summary>
    private const string SpringSound = "event:/game/general/spring";

    /// <summary>A spring in the air at (60, 100).</summary>
    private static string Spring(string attributes, string nodes = "[]") =>
        "{\"name\":\"DsidesHelper/AngleSpring\",\"x\":60,\"y\":100,\"nodes\":" + nodes + ",\"attributes\":{" + attributes + "}}";

    /// <summary>
    /// Monocle's angles have Y pointing down. For example, 300 degrees gives (0.5, -0.866), which
    /// is up and right, and Launch turns that into about (228, -329.1).
    /// </summary>
    private static Vector2 Launch(float degrees) => Launch(Calc.AngleToVector(MathHelper.ToRadians(degrees), 1f));
    /// <summary>
    /// X is scaled 1.2 times more than Y. So a sideways launch (1, 0) gives 456 while a straight
    /// one gives 380.
    /// </summary>
    private static Vector2 Launch(Vector2 dir) => new Vector2(dir.X * 380f * 1.2f, dir.Y * 380f);

    private static void Near(Vector2 expected, Vector2 actual)
    {
        // Rounded to two decimal places, so small float error in the launch math still passes.
        Assert.Equal(expected.X, actual.X, 2);
        Assert.Equal(expected.Y, actual.Y, 2);
    }

    private static bool Bounced() => Audio.Started.Any(e => e.Path == SpringSound);

    /// <summary>A holdable thing that checks the holdable colliders each frame, as the game's holdables do.</summary>
    private class Thing : Actor
    {
        public Vector2 Speed;

        public Thing(Vector2 at) : base(at)
        {
            // The 8x8 box runs from -4 to 4 across and from -8 to 0 down, so the thing's position
            // is its bottom middle, like the player's.
            Collider = new Hitbox(8f, 8f, -4f, -8f);
            // The spring's push reaches the thing only through this setter, which is what the
            // tests read back as Speed.
            Add(new Holdable { SpeedSetter = s => Speed = s });
        }

        public override void Update()
        {
            base.Update();
            // The holdable checks the colliders only after the actor's own update, once per frame.
            // Without this call the spring would never see the thing.
            Get<Holdable>().CheckAgainstColliders();
        }
    }

    /// <summary>
    /// Dashes 0 and stamina 10 are set so that a refill shows up as 1 dash and 110 stamina after
    /// one touch.
    /// </summary>
    private static Player Touch(Harness game)
    {
        Player player = game.Player;
        player.Position = new Vector2(60, 100);
        player.Speed = Vector2.Zero;
        player.Dashes = 0;
        player.Stamina = 10f;
        return player;
    }

    [Fact]
    public void PlayerTouchingAForcedAngleSpringIsLaunchedWithItsDashBack()
    {
        using Harness game = new Harness().Start(Harness.Room(Spring("\"forcedAngle\":\"300\"")));
        Player player = Touch(game);
        game.Step();
        Near(Launch(300f), player.Speed);
        Assert.Equal(1, player.Dashes);
        Assert.Equal(110f, player.Stamina);
        Assert.True(Bounced());
        game.Step(5);
        // Speed (228, -329) carries the player right and upward away from (60, 100) within five
        // frames.
        Assert.True(player.X > 75f && player.Y < 80f, "flies up and right");
    }

    /// <summary>
    /// Row one's node (90, 60) lies (30, -40) from the spring, which normalizes to (0.6, -0.8). A
    /// forced angle of 180 overrides the node with (-1, 0). Turning the node off leaves the
    /// downward (0, 1).
    /// </summary>
    [Theory]
    [InlineData("", "[[90,60]]", 0.6f, -0.8f)]
    [InlineData("\"forcedAngle\":\"180\"", "[[90,60]]", -1f, 0f)]
    [InlineData("\"useNodeDirection\":false", "[[90,60]]", 0f, 1f)]
    public void DirectionIsForcedAngleElseNodeElseDown(string attributes, string nodes, float x, float y)
    {
        using Harness game = new Harness().Start(Harness.Room(Spring(attributes, nodes)));
        Player player = Touch(game);
        // The player's middle on the middle of the spring as drawn, 8 pixels along its direction.
        player.Position += new Vector2(x, y) * 8f + new Vector2(0f, 5.5f);
        game.Step();
        Near(Launch(new Vector2(x, y)), player.Speed);
        // The sprite is private, so it is read by reflection to check that the drawn direction
        // matches the launch.
        Sprite sprite = (Sprite)typeof(AngleSpring).GetField("sprite", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Get<AngleSpring>());
        // Subtracting a quarter turn means rotation 0 draws the spring pointing up, (0, -1). For
        // the downward case the rotation must therefore be pi.
        Vector2 pointing = Calc.AngleToVector(sprite.Rotation - MathHelper.PiOver2, 1f);
        Assert.Equal(x, pointing.X, 3);
        Assert.Equal(y, pointing.Y, 3);
    }

    [Fact]
    public void WithoutPlayerCanUsePlayersAreNotLaunchedButHoldablesAre()
    {
        using Harness game = new Harness().Start(Harness.Room(Spring("\"forcedAngle\":\"300\",\"playerCanUse\":false")));
        Player player = Touch(game);
        Thing thing = new Thing(new Vector2(62, 100));
        game.Level.Add(thing);
        game.Step();
        // (0, 15) is one frame of falling from rest, so the spring left the player alone and gave
        // no dash.
        Near(new Vector2(0f, 15f), player.Speed);
        Assert.Equal(0, player.Dashes);
        Near(Launch(300f), thing.Speed);
        Assert.True(Bounced());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AHoldableGetsTheLaunchSpeed(bool fallingBlock)
    {
        // The block sits 16 pixels wide above the spring and reacts to springs. Its operations
        // string is passed as given, and its Speed is read by reflection.
        string block = ",{\"name\":\"DsidesHelper/CustomFallingBlock\",\"x\":52,\"y\":70,\"width\":16,\"height\":16," +
            "\"attributes\":{\"affectedBySpring\":true,\"firstTrigger\":false,\"operations\":\"270,120,0,false\"}}";
        using Harness game = new Harness().Start(Harness.Room(Spring("\"forcedAngle\":\"300\"") + (fallingBlock ? block : "")));
        Func<Vector2> speed;
        if (fallingBlock)
        {
            CustomFallingBlock b = game.Get<CustomFallingBlock>();
            PropertyInfo p = typeof(CustomFallingBlock).GetProperty("Speed", BindingFlags.Instance | BindingFlags.NonPublic);
            speed = () => (Vector2)p.GetValue(b);
        }
        else
        {
            Thing thing = new Thing(new Vector2(60, 100));
            game.Level.Add(thing);
            speed = () => thing.Speed;
        }
        // Steps until the spring sounds, at most 30 frames, so the block has time to fall onto it.
        for (int i = 0; i < 30 && !Bounced(); i++) game.Step();
        Near(Launch(300f), speed());
    }

    [Fact]
    public void APufferBouncesAsOffAFloorSpring()
    {
        using Harness game = new Harness().Start(Harness.Room(Spring("\"forcedAngle\":\"0\"") + ",{\"name\":\"eyebomb\",\"x\":60,\"y\":97}"));
        game.Step();
        // The spring points right (forced angle 0), yet the puffer is expected to get the
        // straight-up speed -224.
        Assert.Equal(-224f, game.Get<Puffer>().Speed.Y);
        Assert.True(Bounced());
    }

    [Theory]
    [InlineData(-120f, true)]
    [InlineData(-130f, false)]
    public void ASeekerBouncesUnlessRisingFasterThan120(float speedY, bool bounces)
    {
        using Harness game = new Harness().Start(Harness.Room(Spring("") + ",{\"name\":\"seeker\",\"x\":60,\"y\":103}"));
        Seeker seeker = game.Get<Seeker>();
        seeker.Speed = new Vector2(0f, speedY);
        game.Step();
        // At -120 the seeker bounces to -150 and the sound plays. At -130 its speed stays as set
        // and no sound is heard.
        Assert.Equal(bounces ? -150f : speedY, seeker.Speed.Y);
        Assert.Equal(bounces, Bounced());
    }

    [Fact]
    public void OnASolidItIsDrawnBehindItAndGoesWhenTheSolidDisablesIt()
    {
        using Harness game = new Harness().Start(Harness.Room(Spring("\"forcedAngle\":\"270\"").Replace("\"y\":100", "\"y\":160")));
        AngleSpring spring = game.Get<AngleSpring>();
        SolidTiles floor = game.Get<SolidTiles>();
        // A higher depth is drawn earlier, so one more than the floor's depth draws the spring
        // just behind it.
        Assert.Equal(floor.Depth + 1, spring.Depth);
        floor.DisableStaticMovers();
        Assert.False(spring.Visible || spring.Collidable);
        Player player = Touch(game);
        player.Y = 160;
        game.Step();
        // While the floor has its static movers disabled, the player at the spring's spot is not
        // bounced. After they are enabled again, one step is enough to bounce.
        Assert.False(Bounced());
        floor.EnableStaticMovers();
        game.Step();
        Assert.True(spring.Visible && Bounced());
    }
}
