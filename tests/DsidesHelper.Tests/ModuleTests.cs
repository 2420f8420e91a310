using Celeste;
using Celeste.Mod.DsidesHelper;
using Xunit;

namespace DsidesHelper.Tests;

public class ModuleTests
{
    private const string StaminaZone =
        "{\"name\":\"DsidesHelper/RefillCancelSpace\",\"x\":0,\"y\":100,\"width\":64,\"height\":60,\"attributes\":{\"NoStaminaRefill\":true}}";

    [Fact]
    public void LoadPutsTheHooksInPlaceAndUnloadTakesThemOut()
    {
        Harness game = new Harness().Start(Harness.Room(StaminaZone));
        game.Step();
        Player player = game.Player;
        player.Stamina = 30f;
        player.RefillStamina();
        Assert.Equal(30f, player.Stamina);

        game.Module.Unload();
        player.RefillStamina();
        Assert.Equal(110f, player.Stamina);

        game.Module.Load();
        game.Dispose();
        player.Stamina = 30f;
        player.RefillStamina();
        Assert.Equal(110f, player.Stamina);
    }
}
