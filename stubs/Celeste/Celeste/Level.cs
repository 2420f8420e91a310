// Stand-in for the game's Level: loads a room of the session's map, building each entity named
// there through the mod loader's [CustomEntity] registry, spawns the player, runs the frame with a
// camera that follows the player, and unloads the room again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using HL = On.Celeste.Level;

namespace Celeste
{
    public class Level : Scene
    {
        public Session Session;
        public Camera Camera = new Camera(320, 180);
        public Vector2 CameraOffset;
        public bool Transitioning;
        public ParticleSystem Particles;
        public ParticleSystem ParticlesBG;
        public ParticleSystem ParticlesFG;
        public Vector2 ShakeVector { get; private set; }
        public Color FlashColor { get; private set; }
        public float FlashAlpha { get; private set; }
        private float shakeTimer;

        public Level(Session session)
        {
            Session = session;
            Add(ParticlesBG = new ParticleSystem(8000, 500));
            Add(Particles = new ParticleSystem(-8000, 500));
            Add(ParticlesFG = new ParticleSystem(-50000, 500));
            ParticlesBG.Tag = ParticlesFG.Tag = Particles.Tag = Tags.Global;
        }

        /// <summary>Makes the level of a new session on the map, shows it and loads its first room.</summary>
        public static Level Start(MapData map)
        {
            Level level = new Level(new Session(map));
            Engine.Scene = level;
            level.LoadLevel(Player.IntroTypes.Respawn, true);
            return level;
        }

        public Rectangle Bounds => Session.LevelData?.Bounds ?? Rectangle.Empty;

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
            HookChain<HL.hook_LoadLevel, HL.orig_LoadLevel>.Run(static (self, intro, loader) => self.orig_LoadLevel(intro, loader))(this, playerIntro, isFromLoader);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader)
        {
            LevelData data = Session.LevelData ?? throw new InvalidOperationException("No room named " + Session.Level);
            Add(new SolidTiles(data.Position, data.Solids));
            foreach (EntityData entity in data.Entities)
            {
                EntityID id = new EntityID(data.Name, entity.ID);
                if (Session.DoNotLoad.Contains(id)) continue;
                Entity built = EntityLoader.Create(this, data, data.Position, entity, id);
                if (built != null) Add(built);
                else Logger.Log(LogLevel.Warn, "Level", "No entity is registered as " + entity.Name);
            }
            Player player = Entities.FindFirst<Player>();
            if (player == null || player.Dead)
            {
                Vector2 spawn = Session.RespawnPoint ?? Session.GetSpawnPoint(data.Spawns.FirstOrDefault());
                if (!data.Bounds.Contains(spawn.ToPoint())) spawn = Session.GetSpawnPoint(spawn);
                Session.RespawnPoint = spawn;
                Add(player = new Player(spawn, PlayerSpriteMode.Madeline));
                Camera.Position = GetFullCameraTargetAt(player, spawn);
            }
            Entities.UpdateLists();
        }

        /// <summary>Removes every entity of the room, keeping those tagged Global.</summary>
        public void UnloadLevel()
        {
            foreach (Entity entity in Entities.ToArray())
                if (!entity.TagCheck(Tags.Global) && entity != HelperEntity) Remove(entity);
        }

        /// <summary>Loads the room again after a death, with a new player at the respawn point.</summary>
        public void Reload()
        {
            UnloadLevel();
            Entities.UpdateLists();
            LoadLevel(Player.IntroTypes.Respawn);
        }

        public Vector2 GetFullCameraTargetAt(Player player, Vector2 at)
        {
            Vector2 target = at + CameraOffset - new Vector2(Camera.Width / 2f, Camera.Height / 2f);
            Rectangle bounds = Bounds;
            target.X = Math.Clamp(target.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - Camera.Width));
            target.Y = Math.Clamp(target.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - Camera.Height));
            return target;
        }

        public bool IsInBounds(Vector2 position, float pad) =>
            position.X >= Bounds.Left - pad && position.X <= Bounds.Right + pad && position.Y >= Bounds.Top - pad && position.Y <= Bounds.Bottom + pad;

        public void Shake(float time = 0.3f) => shakeTimer = Math.Max(shakeTimer, time);

        /// <summary>
        /// drawPlayerOver is ignored in this stub. In the game it draws the player above the flash.
        /// </summary>
        public void Flash(Color color, bool drawPlayerOver = false)
        {
            FlashColor = color;
            FlashAlpha = 1f;
        }

        public override void Update()
        {
            base.Update();
            if (shakeTimer > 0f)
            {
                shakeTimer -= Engine.DeltaTime;
                ShakeVector = shakeTimer > 0f ? new Vector2(Calc.Random.Choose(-1, 1), Calc.Random.Choose(-1, 1)) : Vector2.Zero;
            }
            FlashAlpha = Calc.Approach(FlashAlpha, 0f, Engine.DeltaTime * 4f);
            Player player = Tracker.GetEntity<Player>();
            if (player != null && !Transitioning) Camera.Position = Calc.Approach(Camera.Position, GetFullCameraTargetAt(player, player.Position), 600f * Engine.DeltaTime);
        }

        protected override Matrix RenderMatrix => Camera.Matrix * Matrix.CreateTranslation(new Vector3(ShakeVector, 0f));

        public override void Render()
        {
            Draw.Renderer = new EverythingRenderer { Camera = Camera };
            base.Render();
            if (FlashAlpha <= 0f) return;
            Draw.SpriteBatch.Begin();
            Draw.Rect(0, 0, Camera.Width, Camera.Height, FlashColor * FlashAlpha);
            Draw.SpriteBatch.End();
        }
    }

    public static class Tags
    {
        public static readonly BitTag TransitionUpdate = new BitTag("transitionUpdate");
        public static readonly BitTag Persistent = new BitTag("persistent");
        public static readonly BitTag Global = new BitTag("global");
    }
}
