/*
 * Checks that loading the module installs its changes and that Unload removes them. A
 * NoStaminaRefill zone blocks refills until Unload, two chained cassette controllers then both
 * drive the beat, and a charge-dash controller placed in another room is not built.
 */
using Celeste;
using Celeste.Mod.DsidesHelper;
using Celeste.Mod.QuantumMechanics;
using Xunit;

namespace DsidesHelper.Tests;

public class ModuleTests
{
    private const string StaminaZone =
        "{\"name\":\"DsidesHelper/RefillCancelSpace\",\"x\":0,\"y\":100,\"width\":64,\"height\":60,\"attributes\":{\"NoStaminaRefill\":true}}";

    [Fact]
    public void LoadPutsTheHooksInPlaceAndUnloadTakesThemOut()
    {
        Harness game = new Harness().Start(Harness.Room(StaminaZone + "," + CassetteTests.Chain(2)));
        game.Step();
        Player player = game.Player;
        player.Stamina = 30f;
        player.RefillStamina();
        // Inside the zone, RefillStamina leaves 30 stamina; after Unload it refills to 110.
        Assert.Equal(30f, player.Stamina);

        game.Module.Unload();
        player.RefillStamina();
        Assert.Equal(110f, player.Stamina);
        // Both chained cassette controllers drive the beat again: two beats in 20 frames, not one.
        game.Step(20);
        Assert.Equal(2, QuantumMechanicsModule.Session.CassetteWonkyBeatIndex);

        // No charge-dash controller is built from another room.
        game.Start(Harness.Room(""), Harness.Room(GlobalCDashTests.Controller, name: "b"));
        game.Step();
        Assert.Empty(game.Level.Entities.FindAll<GlobalCDashEnableController>());
        game.Dispose();
    }
}
