/*
 * Tests for template entities pair a templated zip mover carrying a refill with a chain entity and
 * step the game through the shared refill test helpers. They check where the refill, its
 * static-mover node and the templates end up, and read the chain's rope and dashes from rendered
 * frames.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.DsidesHelper;
using Celeste.Mod.auspicioushelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;

namespace DsidesHelper.Tests;

public class TemplateTests
{
    // A zip-mover template over the spawn, going 100 px right, holding a templateOnly refill.
    private const string ZipMover =
        "{\"name\":\"auspicioushelper/TemplateZipmover\",\"x\":24,\"y\":132,\"nodes\":[[124,132]],\"attributes\":{\"children\":[" +
        "{\"name\":\"DsidesHelper/CustomRefill\",\"x\":24,\"y\":132,\"nodes\":[[60,100]],\"attributes\":{\"templateOnly\":true}}]}}";

    /// <summary>
    /// The chain runs from (200,40) to (300,40); alwaysRotate is the only attribute that varies.
    /// </summary>
    private static string Chain(bool alwaysRotate) =>
        "{\"name\":\"DsidesHelper/AuspiciousChain\",\"x\":200,\"y\":40,\"nodes\":[[300,40]],\"attributes\":{\"alwaysRotate\":" + (alwaysRotate ? "true" : "false") + "}}";

    /// <summary>Renders a frame; gives the x span of the chain's rope and the x of each light dash from the rope's start.</summary>
    private static (int Left, int Right, List<int> Dashes) DrawnChain()
    {
        // Scans every pixel of the rendered frame, taking x as the index modulo the frame width.
        // Dash x values are offsets from the leftmost rope pixel, so comparing two calls shows
        // whether the dash pattern has shifted.
        RenderTarget2D frame = Engine.Instance.RenderScene();
        Color[] data = new Color[frame.Width * frame.Height];
        frame.GetData(data);
        List<int> Xs(string hex) => Enumerable.Range(0, data.Length).Where(i => data[i] == Calc.HexToColor(hex)).Select(i => i % frame.Width).ToList();
        List<int> rope = Xs("663931");
        return (rope.Min(), rope.Max(), Xs("9b6157").Select(x => x - rope.Min()).ToList());
    }

    [Fact]
    public void ATemplateBuildsItsRefillWhichSetsItsOwnZipMoverGoingAndRidesAlong() => GraphicsThread.Run(() =>
    {
        // Another template nearer the refill's node than the refill's own.
        Harness game = new Harness().Start(Harness.Room(ZipMover + ",{\"name\":\"auspicioushelper/TemplateZipmover\",\"x\":60,\"y\":90,\"nodes\":[[60,10]]}"));
        try
        {
            CustomRefillTests.Frames(game, 1);
            CustomRefill refill = game.Get<CustomRefill>();
            // The refill is built at its template's position. Dashing up into it sets the zip
            // mover running, and 40 frames later the refill has ridden the 100 px to (124,132).
            Assert.Equal(new Vector2(24, 132), refill.Position);
            CustomRefillTests.DashUp(game);
            CustomRefillTests.Frames(game, 40);
            Assert.Equal(1, game.Player.Dashes);
            Assert.Equal(new Vector2(124, 132), refill.Position);
            Entity node = game.Level.Entities.First(e => e.GetType().Name == "StaticMoverNode");
            // The node moves by the same amount, from (60,100) to (160,100), while the other
            // template stays at (60,90).
            Assert.Equal(new Vector2(160, 100), node.Position);
            Assert.Equal(new Vector2(60, 90), game.Level.Entities.FindAll<Template>().Last().Position);
        }
        finally { game.Dispose(); }
    });

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    public void TheChainIsDrawnAlongItsNodesAndTurns(bool alwaysRotate, bool setZipMoverGoing, bool turns) => GraphicsThread.Run(() =>
    {
        Harness game = new Harness().Start(Harness.Room(ZipMover + "," + Chain(alwaysRotate)));
        try
        {
            CustomRefillTests.Frames(game, 2);
            (int left, int right, List<int> dashes) = DrawnChain();
            // The rope must span at least screen x 201 to 299.
            Assert.True(left <= 201 && right >= 299);
            if (setZipMoverGoing) CustomRefillTests.DashUp(game);
            CustomRefillTests.Frames(game, 12);
            // The dashes shift after 12 frames when alwaysRotate is set or the zip mover was set
            // going. They stay in place when neither holds.
            Assert.Equal(turns, !dashes.SequenceEqual(DrawnChain().Dashes));
        }
        finally { game.Dispose(); }
    });
}
