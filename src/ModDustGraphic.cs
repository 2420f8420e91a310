using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DsidesHelper;

/// <summary>
/// The body of a dust spinner: the game's dust textures drawn at an offset from the entity.
/// </summary>
public class ModDustGraphic : Component
{
    public Vector2 Position;
    public bool AutoControlEyes;
    public Vector2 EyeDirection;
    public Color EyeColor = Color.Red;

    private readonly List<MTexture> baseTextures;
    private readonly MTexture eyeTexture;

    // ignoreSolids: this body has no spikes that could reach into solids, so it has nothing to do.
    public ModDustGraphic(bool ignoreSolids, bool autoControlEyes = false) : base(true, true)
    {
        AutoControlEyes = autoControlEyes;
        baseTextures = GFX.Game.GetAtlasSubtextures("danger/dustcreature/base");
        eyeTexture = GFX.Game["danger/dustcreature/eyes"];
    }

    public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;

    public override void Update()
    {
        Player player = AutoControlEyes ? Scene?.Tracker.GetEntity<Player>() : null;
        if (player != null)
        {
            EyeDirection = (player.Center - RenderPosition).SafeNormalize();
        }
    }

    public override void Render()
    {
        if (baseTextures.Count > 0)
        {
            baseTextures[0].DrawCentered(RenderPosition, Color.White);
        }
        eyeTexture?.DrawCentered(RenderPosition + EyeDirection * 2f, EyeColor);
    }
}
