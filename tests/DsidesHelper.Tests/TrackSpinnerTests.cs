/*
 * Tests for a reskinnable track spinner place one spinner, at (100,60) unless told otherwise, with
 * its nodes and attributes given as JSON. They step frames and compare the render positions of its
 * sprites or dust graphics with the positions the track's timing, easing and smoothing should
 * give. Further tests check player deaths, the collider, animations, the spin sound and the trail
 * drawn in rendered frames.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class TrackSpinnerTests
{
    /// <summary>
    /// Custom speed with moveTime 1 and waitTime 1. The expected positions match a 60-frame leg
    /// followed by a 60-frame stop, so legs begin at frames 0, 120 and 240.
    /// </summary>
    private const string Custom = "\"speed\":\"Custom\",\"moveTime\":1,\"waitTime\":1";
    private const string Slow = Custom + ",\"easing\":\"Linear\"";
    private const string Spin = "event:/game/05_mirror_temple/bladespinner_spin";

    private static Harness Start(string attributes, string nodes, float x = 100, float y = 60) =>
        new Harness().Start(Harness.Room("{\"name\":\"DsidesHelper/ReskinnableTrackSpinner\",\"x\":" + x + ",\"y\":" + y +
            ",\"nodes\":" + nodes + ",\"attributes\":{" + attributes + "}}"));

    /// <summary>
    /// Sprite positions come first and dust graphics after them, so index 0 is the first spinner in
    /// either style.
    /// </summary>
    private static Vector2[] Spinners(Harness game)
    {
        ReskinnableTrackSpinner spinner = game.Get<ReskinnableTrackSpinner>();
        return spinner.Components.GetAll<Sprite>().Select(s => s.RenderPosition)
            .Concat(spinner.Components.GetAll<ModDustGraphic>().Select(d => d.RenderPosition)).ToArray();
    }

    /// <summary>
    /// Allows 0.2 px for rounding.
    /// </summary>
    private static void Near(Vector2 expected, Vector2 actual) =>
        Assert.True(Vector2.Distance(expected, actual) < 0.2f, $"expected {expected}, got {actual}");

    [Fact]
    public void SpinnerMovesAlongItsTrackAndKillsThePlayerItReaches()
    {
        // The track runs straight down from (24,110) to (24,150), toward the player spawned at
        // (24,160). The spinner is halfway after 30 frames, and one frame after it reaches the end
        // the player is dead.
        Harness game = Start(Slow, "[[24,150]]", 24, 110);
        try
        {
            game.Step(30);
            Near(new Vector2(24, 130), Spinners(game)[0]);
            Assert.NotNull(game.Player);
            game.Step(31);
            Assert.Null(game.Player);
            Assert.NotNull(game.Get<PlayerDeadBody>());
        }
        finally { game.Dispose(); }
    }

    /// <summary>
    /// QuadIn at t = 0.5 gives 0.25, so x = 125. QuartInOut at t = 0.25 gives 8·0.25⁴ = 0.03125, so
    /// x = 103.125. An unknown easing name gives 114.645, the sine in-out value (1 − cos(π/4))/2 ≈
    /// 0.146. CatmullRom bends the first leg of a three-node track off the straight line, to
    /// (156.25,53.75), but leaves a two-point track straight.
    /// </summary>
    [Theory]
    [InlineData(Custom + ",\"easing\":\"QuadIn\"", "[[200,60]]", 30, 125, 60)]
    [InlineData(Custom + ",\"easing\":\"QuartInOut\"", "[[200,60]]", 15, 103.125, 60)]
    [InlineData(Custom + ",\"easing\":\"NoSuchEase\"", "[[200,60]]", 15, 114.645, 60)]
    [InlineData(Slow + ",\"smoothing\":\"CatmullRom\"", "[[200,60],[200,160],[100,160]]", 30, 156.25, 53.75)]
    [InlineData(Slow + ",\"smoothing\":\"CatmullRom\"", "[[200,60],[200,160],[100,160]]", 375, 127.344, 162.344)]
    [InlineData(Slow + ",\"smoothing\":\"CatmullRom\"", "[[200,60],[200,160]]", 30, 150, 60)]
    [InlineData(Slow, "[[160,60],[160,120]]", 270, 160, 90)]
    [InlineData(Slow + ",\"returnType\":\"Teleport\"", "[[160,60],[160,120]]", 270, 130, 60)]
    [InlineData(Slow, "[[160,60]]", 135, 115, 60)]
    [InlineData(Slow + ",\"startCenter\":true", "[[160,60]]", 15, 145, 60)]
    [InlineData("\"speed\":\"Custom\",\"moveTime\":1,\"waitTime\":0,\"easing\":\"Linear\"", "[[200,60]]", 90, 150, 60)]
    [InlineData("\"speed\":\"Custom\",\"moveTime\":0,\"waitTime\":0", "[[200,60]]", 5, 200, 60)]
    [InlineData("\"speed\":\"Slow\",\"easing\":\"Linear\"", "[[190,60]]", 27, 145, 60)]
    [InlineData("\"easing\":\"Linear\"", "[[190,60]]", 12, 145, 60)]
    public void SpinnerIsWhereItsTrackPutsItAtThatTime(string attributes, string nodes, int frames, float x, float y)
    {
        // With the default return, the third leg heads back along the track and is halfway at
        // (160,90). Teleport instead restarts the first leg, which is halfway at (130,60). With
        // waitTime 0 the return leg starts at frame 60 and is halfway by frame 90. With moveTime 0
        // the spinner is already at the node. The Slow preset and the default speed reach the
        // midpoint of 90 px in 27 and 12 frames.
        Harness game = Start(attributes, nodes);
        try
        {
            game.Step(frames);
            Near(new Vector2(x, y), Spinners(game)[0]);
        }
        finally { game.Dispose(); }
    }

    [Theory]
    [InlineData("\"amount\":3", "116.67 183.33 200")]
    [InlineData("\"amount\":3,\"spacing\":0.25", "116.67 133.33 150")]
    [InlineData("\"amount\":0", "116.67")]
    public void AmountSpinnersFollowEachOtherBySpacing(string attributes, string positions)
    {
        // Positions are parsed with the invariant culture so the decimal point reads the same on
        // any locale.
        float[] xs = positions.Split(' ').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Each further spinner runs ahead on the track by spacing seconds. With 0.25, the three
        // sit at 0.25, 0.5 and 0.75 s into a 1.5 s leg, giving x 116.67, 133.33 and 150. The
        // default spacing puts the second at 1.25 s (183.33) and the third at the node. Amount 0
        // still gives one spinner.
        Harness game = Start("\"speed\":\"Custom\",\"moveTime\":1.5,\"waitTime\":1.5,\"easing\":\"Linear\"," + attributes, "[[200,60]]");
        try
        {
            game.Step(15);
            Vector2[] spinners = Spinners(game);
            Assert.Equal(xs.Length, spinners.Length);
            for (int i = 0; i < xs.Length; i++)
            {
                Near(new Vector2(xs[i], 60), spinners[i]);
                // The spinner's collider must cover every one of these positions.
                Assert.True(game.Get<ReskinnableTrackSpinner>().Collider.Collide(spinners[i]));
            }
        }
        finally { game.Dispose(); }
    }

    /// <summary>Renders a frame; counts the lit pixels in the band of the spinner's track, where only its trail draws.</summary>
    private static int TrailPixels()
    {
        // Rows 50 to 69 of the 320 by 180 frame hold the track at y 60.
        Color[] pixels = new Color[320 * 180];
        Engine.Instance.RenderScene().GetData(pixels);
        return pixels.Skip(50 * 320).Take(20 * 320).Count(c => c != Color.Black);
    }

    [Fact]
    public void StartingAMoveSpinsToTheNextColourAndTrailsUntilTheStop() => GraphicsThread.Run(() =>
    {
        Harness game = Start(Slow + ",\"particleColors\":\"ff0000|ffffff,0000ff|ffffff\"", "[[200,60]]");
        try
        {
            Sprite sprite = game.Get<ReskinnableTrackSpinner>().Get<Sprite>();
            // Frame 118 falls inside the first stop: no trail, and idle0. By frame 122 the second
            // leg has begun showing spin1, with no spin sound yet. Mid-leg a trail is drawn; it is
            // gone by frame 218 in the next stop. By frame 242 the third leg shows spin0, and
            // exactly one spin sound has played.
            game.Step(118);
            Assert.Equal(0, TrailPixels());
            Assert.Equal("idle0", sprite.CurrentAnimationID);
            game.Step(4);
            Assert.Equal("spin1", sprite.CurrentAnimationID);
            Assert.DoesNotContain(Audio.Started, e => e.Path == Spin);
            game.Step(20);
            Assert.True(TrailPixels() > 0);
            game.Step(76);
            Assert.Equal(0, TrailPixels());
            game.Step(24);
            Assert.Equal("spin0", sprite.CurrentAnimationID);
            Assert.Single(Audio.Started, e => e.Path == Spin);
        }
        finally { game.Dispose(); }
    });

    [Fact]
    public void DustSpinnerMovesItsDustBodyEyesOnThePlayerAndKills()
    {
        // With dust enabled there is no Sprite component. The dust graphic follows the same track,
        // and its eyes point straight down at the player below.
        Harness game = Start(Slow + ",\"dust\":true", "[[24,150]]", 24, 110);
        try
        {
            ReskinnableTrackSpinner spinner = game.Get<ReskinnableTrackSpinner>();
            game.Step(30);
            Assert.Empty(spinner.Components.GetAll<Sprite>());
            Near(new Vector2(24, 130), Spinners(game)[0]);
            Near(Vector2.UnitY, spinner.Get<ModDustGraphic>().EyeDirection);
            game.Step(31);
            Assert.Null(game.Player);
        }
        finally { game.Dispose(); }
    }
}
