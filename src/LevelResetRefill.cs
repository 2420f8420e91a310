/*
 * A Celeste map entity that acts like a dash refill crystal but, when used, reloads the room named
 * by roomID around the player, carrying over dashes, stamina, facing, camera offset and followers.
 * The constructor builds tinted copies of the sprite frames and checks a static set of used keys,
 * so the refill that triggered a reload appears already spent in the reloaded room. OnPlayer
 * consumes the refill, starts the shatter coroutine and queues the reload in ResetLevel for the
 * end of the frame. Update runs the respawn countdown and drives the glow, bob and flash. Each
 * instance owns its tinted textures and disposes them when removed or when the scene ends.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;

namespace Celeste.Mod.DsidesHelper;

[CustomEntity("DsidesHelper/LevelResetRefill")]
public class LevelResetRefill : Entity {
    private const string DefaultSpritePath = "Graphics/Atlases/Gameplay/moreDasheline/refill";
    /// <summary>
    /// Static, so it outlives the room unload. Each key is removed by the first matching entity
    /// constructed afterwards, so the spent state carries over into one reload only.
    /// </summary>
    private static readonly HashSet<string> RefillsUsedBeforeReset = new();

    private readonly string roomID;
    /// <summary>
    /// Joins the room ID and the entity ID, so roomID "a" with ID 7 gives "a:7".
    /// </summary>
    private readonly string refillKey;
    private readonly int spawnX;
    private readonly int spawnY;
    private readonly float respawnTime;
    private readonly bool twoDashes;
    private readonly Color tint;
    private readonly Sprite sprite;
    private readonly Sprite flash;
    private readonly Image outline;
    private readonly Wiggler wiggler;
    private readonly BloomPoint bloom;
    private readonly VertexLight light;
    private readonly SineWave sine;
    private readonly ParticleType pShatter;
    private readonly ParticleType pRegen;
    private readonly Dictionary<MTexture, MTexture> tintedFrames = new();
    private readonly float flashDuration;

    private float respawnTimer;
    private float flashTimer;
    /// <summary>
    /// This flag gates OnPlayer. Collidable only switches the player collision on and off.
    /// </summary>
    private bool collidable = true;
    private Level level;

    public LevelResetRefill(EntityData data, Vector2 offset) : base(data.Position + offset) {
        roomID = data.Attr("roomID", "");
        refillKey = roomID + ":" + data.ID;
        spawnX = data.Int("spawnX", 0);
        spawnY = data.Int("spawnY", 0);
        respawnTime = data.Float("respawnTime", 2.5f);
        twoDashes = data.Bool("twoDash");
        // Reads the "color" attribute first, then "Color", then the built-in default.
        tint = data.HexColor("color", data.HexColor("Color", new Color(0xBE, 0xB8, 0x55)));
        string spritePath = NormalizeSpritePath(data.Attr("sprite", DefaultSpritePath));

        Collider = new Hitbox(16, 16, -8, -8);
        Add(new PlayerCollider(OnPlayer));
        pShatter = twoDashes ? Refill.P_ShatterTwo : Refill.P_Shatter;
        pRegen = twoDashes ? Refill.P_RegenTwo : Refill.P_Regen;

        Add(outline = new Image(GFX.Game[spritePath + "outline"]));
        outline.CenterOrigin();
        outline.Visible = false;

        Add(sprite = new Sprite(GFX.Game, spritePath + "idle"));
        sprite.AddLoop("idle", 0.1f, PrebakeFrames(spritePath + "idle"));
        sprite.Play("idle");
        sprite.CenterOrigin();

        Add(flash = new Sprite(GFX.Game, spritePath + "flash"));
        MTexture[] flashFrames = PrebakeFrames(spritePath + "flash");
        flash.Add("flash", 0.05f, "flash", flashFrames);
        // Because the "flash" animation loops into itself, Update hides the sprite after this time
        // instead. Six frames give 0.3 seconds.
        flashDuration = flashFrames.Length * 0.05f;
        flash.CenterOrigin();

        Add(wiggler = Wiggler.Create(1f, 4f, delegate(float value) {
            sprite.Scale = flash.Scale = Vector2.One * (1f + value * 0.2f);
        }));
        Add(new MirrorReflection());
        Add(bloom = new BloomPoint(0.8f, 16f));
        Add(light = new VertexLight(tint, 1f, 16, 48));
        Add(sine = new SineWave(0.6f));
        sine.Randomize();
        Depth = -100;

        // The refill that caused this reload starts spent, showing only its outline, with a full
        // respawn countdown.
        if (RefillsUsedBeforeReset.Remove(refillKey)) {
            collidable = false;
            Collidable = false;
            respawnTimer = respawnTime;
            sprite.Visible = false;
            outline.Visible = true;
            Depth = 8999;
        }
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        level = SceneAs<Level>();
    }

    public override void Removed(Scene scene) {
        base.Removed(scene);
        DisposeTintedFrames();
    }

    public override void SceneEnd(Scene scene) {
        base.SceneEnd(scene);
        DisposeTintedFrames();
    }

    private void DisposeTintedFrames() {
        foreach (MTexture tinted in tintedFrames.Values) {
            tinted.Texture.Dispose();
        }
        tintedFrames.Clear();
    }

    public override void Update() {
        base.Update();

        // A positive timer means the refill is spent. Glow particles are only emitted while it is
        // available.
        if (respawnTimer > 0f) {
            respawnTimer -= Engine.DeltaTime;
            if (respawnTimer <= 0f) {
                Respawn();
            }
        } else if (Scene.OnInterval(0.1f)) {
            level.ParticlesFG.Emit(twoDashes ? Refill.P_GlowTwo : Refill.P_Glow, 1, Position, Vector2.One * 5f);
        }

        flash.Y = sprite.Y = bloom.Y = sine.Value * 2f;
        // The light moves 4 units per second, so it fades fully in a quarter second after the
        // sprite hides.
        light.Alpha = Calc.Approach(light.Alpha, sprite.Visible ? 1f : 0f, 4f * Engine.DeltaTime);
        bloom.Alpha = light.Alpha * 0.8f;

        // Replays the flash every two seconds, but only while the crystal is visible.
        if (Scene.OnInterval(2f) && sprite.Visible) {
            flash.Play("flash", restart: true);
            flash.Visible = true;
            flashTimer = flashDuration;
        }

        if (flash.Visible) {
            flashTimer -= Engine.DeltaTime;
            if (flashTimer <= 0f) {
                flash.Visible = false;
            }
        }
    }

    private void OnPlayer(Player player) {
        // A refill with no roomID never fires. When UseRefill returns false, nothing is consumed
        // and no reset happens.
        if (!collidable || string.IsNullOrEmpty(roomID) || !player.UseRefill(twoDashes)) {
            return;
        }

        Audio.Play(twoDashes ? "event:/new_content/game/10_farewell/pinkdiamond_touch" : "event:/game/general/diamond_touch", Position);
        Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
        collidable = false;
        Collidable = false;
        respawnTimer = respawnTime;
        // The key must be recorded before the reload, so that the instance built while the room
        // loads finds it.
        RefillsUsedBeforeReset.Add(refillKey);
        Add(new Coroutine(RefillRoutine(player)));
        ResetLevel(player);
    }

    private System.Collections.IEnumerator RefillRoutine(Player player) {
        Celeste.Freeze(0.05f);
        yield return null;

        level.Shake();
        sprite.Visible = flash.Visible = false;
        outline.Visible = true;
        Depth = 8999;
        yield return 0.05f;

        // The two shatter bursts fly perpendicular to the player's direction of motion.
        float angle = Calc.Angle(player.Speed);
        level.ParticlesFG.Emit(pShatter, 5, Position, Vector2.One * 4f, angle - (float)Math.PI / 2f);
        level.ParticlesFG.Emit(pShatter, 5, Position, Vector2.One * 4f, angle + (float)Math.PI / 2f);

        SlashFx.Burst(Position, angle);
    }

    private void Respawn() {
        collidable = true;
        sprite.Visible = true;
        outline.Visible = false;
        Depth = -100;
        wiggler.Start();
        Audio.Play(twoDashes ? "event:/new_content/game/10_farewell/pinkdiamond_return" : "event:/game/general/diamond_return", Position);
        level.ParticlesFG.Emit(pRegen, 16, Position, Vector2.One * 2f);
        Collidable = true;
    }

    private void ApplyTint(Sprite target) {
        if (target.Texture == null) return;
        foreach (MTexture tintedFrameTexture in tintedFrames.Values) {
            if (target.Texture == tintedFrameTexture) return;
        }
        if (!tintedFrames.TryGetValue(target.Texture, out MTexture result)) {
            result = CreateTintedTexture(target.Texture);
            tintedFrames[target.Texture] = result;
        }
        target.Texture = result;
        target.Color = Color.White;
    }

    /// <summary>
    /// Maps each atlas subtexture under the path to a tinted copy, cached in tintedFrames so that a
    /// frame shared between animations is tinted only once.
    /// </summary>
    private MTexture[] PrebakeFrames(string path) {
        List<MTexture> frames = new(GFX.Game.GetAtlasSubtextures(path));
        MTexture[] tinted = new MTexture[frames.Count];
        for (int i = 0; i < frames.Count; i++) {
            MTexture source = frames[i];
            if (!tintedFrames.TryGetValue(source, out MTexture t)) {
                t = CreateTintedTexture(source);
                tintedFrames[source] = t;
            }
            tinted[i] = t;
        }
        return tinted;
    }

    private static string NormalizeSpritePath(string path) {
        // For example, "\Graphics\Atlases\Gameplay\x\refill\" becomes "x/refill/": the separators
        // are unified, the atlas prefix is dropped and one trailing slash is added.
        path = path.Replace('\\', '/').Trim('/');
        if (path.StartsWith("Graphics/Atlases/Gameplay/", StringComparison.OrdinalIgnoreCase)) {
            path = path.Substring("Graphics/Atlases/Gameplay/".Length);
        }
        return path + "/";
    }

    private MTexture CreateTintedTexture(MTexture source) {
        Texture2D sourceTexture = source.Texture.Texture_Safe;
        Texture2D texture = new(sourceTexture.GraphicsDevice, source.Width, source.Height);
        Color[] data = new Color[source.Width * source.Height];
        Color[] tintedData = new Color[data.Length];
        // Only the frame's clip rectangle is read from the shared atlas texture.
        sourceTexture.GetData(0, source.ClipRect, data, 0, data.Length);

        for (int i = 0; i < data.Length; i++) {
            Color pixel = data[i];
            // Pure white and pure black pixels keep their colour. Every other pixel is multiplied
            // by the tint per channel with integer division. With the default tint (190,184,85), a
            // pixel (200,100,50) becomes (149,72,16), and its alpha is kept.
            bool moreDashelineBaseWhite = pixel.R == 255 && pixel.G == 255 && pixel.B == 255;
            bool directionalAccentBlack = pixel.R == 0 && pixel.G == 0 && pixel.B == 0;
            if (moreDashelineBaseWhite || directionalAccentBlack) {
                tintedData[i] = pixel;
            } else {
                tintedData[i] = new Color(pixel.R * tint.R / 255, pixel.G * tint.G / 255, pixel.B * tint.B / 255, pixel.A);
            }
        }

        texture.SetData(tintedData);
        // A placeholder virtual texture is created and then replaced by the new texture, so the
        // MTexture covers the whole tinted image from the origin.
        VirtualTexture virtualTexture = VirtualContent.CreateTexture("DsidesHelper/LevelResetRefillTint", source.Width, source.Height, Color.Transparent);
        virtualTexture.Texture_Safe = texture;
        return new MTexture(virtualTexture, Vector2.Zero, source.Width, source.Height);
    }

    /// <summary>
    /// Saves the player and camera state now, because the reload below replaces the room and resets
    /// these values.
    /// </summary>
    private void ResetLevel(Player player) {
        LevelData oldLevelData = level.Session.LevelData;
        Vector2 oldPosition = player.Position;
        Vector2 cameraOffset = level.CameraOffset;
        int dashes = player.Dashes;
        float stamina = player.Stamina;
        Facings facing = player.Facing;
        Leader leader = player.Get<Leader>();

        Audio.Play("event:/new_content/game/10_farewell/glitch_short", player.Position);
        level.Flash(Color.White * 0.2f, drawPlayerOver: false);
        // The reload is deferred to the end of the frame, so the room is not unloaded in the
        // middle of the current update.
        level.OnEndOfFrame += delegate {
            // Followers are made global so the unload keeps them. Their parent IDs go into
            // DoNotLoad so the reloaded room does not spawn them a second time.
            foreach (Follower follower in leader.Followers) {
                if (follower.Entity != null) {
                    follower.Entity.AddTag(Tags.Global);
                    level.Session.DoNotLoad.Add(follower.ParentEntityID);
                }
            }

            // Converts the player and camera to room-relative coordinates. Lines further down add
            // back the new room's position, so the player keeps the same offset inside whichever
            // room loads.
            player.Position -= oldLevelData.Position;
            level.Camera.Position -= oldLevelData.Position;
            level.Session.Level = roomID;

            // The player is taken out before the unload and added back, so the player survives
            // while the room's other entities are replaced.
            level.Remove(player);
            level.UnloadLevel();
            level.Add(player);

            level.LoadLevel(Player.IntroTypes.Transition);
            player.Position += level.Session.LevelData.Position;
            player.Dashes = dashes;
            player.Stamina = stamina;
            player.Facing = facing;
            level.Camera.Position += level.Session.LevelData.Position;
            level.CameraOffset = cameraOffset;

            // The spawn override applies only when both coordinates are nonzero, so spawnX 0 with
            // spawnY 40 leaves the player where they are. Otherwise the new room's spawn closest
            // to that point becomes the respawn point and the player's position.
            if (spawnX != 0 && spawnY != 0) {
                level.Session.RespawnPoint = Calc.ClosestTo(level.Session.LevelData.Spawns, new Vector2(spawnX, spawnY));
                player.Position = level.Session.RespawnPoint.Value;
            }

            // Followers are moved by the player's total displacement across the reload, then made
            // non-global again and allowed to load normally.
            Vector2 followerOffset = player.Position - oldPosition;
            foreach (Follower follower in leader.Followers) {
                if (follower.Entity != null) {
                    follower.Entity.Position += followerOffset;
                    follower.Entity.RemoveTag(Tags.Global);
                    level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                }
            }

            // Re-attaches the carried followers to the leader after the reload.
            leader.TransferFollowers();
        };
    }
}
