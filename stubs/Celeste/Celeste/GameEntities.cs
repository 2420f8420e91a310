// Stand-ins for the game's own entities and effects that the mod builds on or reaches: springs,
// puffers, seekers, holdables and their colliders, dream blocks, refill and spinner particle types,
// tile grids, debris, cassette block manager, no-crystal fields, lights. Plain working forms,
// written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    [Tracked]
    public class Holdable : Component
    {
        public Func<Spring, bool> OnHitSpring;
        public Action<Vector2> SpeedSetter;

        public Holdable() : base(true, false) { }

        public bool HitSpring(Spring spring) => OnHitSpring != null && OnHitSpring(spring);

        public void SetSpeed(Vector2 speed) => SpeedSetter?.Invoke(speed);

        /// <summary>Runs every holdable collider in the scene that overlaps this holdable's entity.</summary>
        public void CheckAgainstColliders()
        {
            if (Scene == null) return;
            foreach (HoldableCollider hc in Scene.Tracker.GetComponents<HoldableCollider>().Cast<HoldableCollider>().ToList())
                if (hc.Check(this)) hc.OnCollide(this);
        }
    }

    [Tracked]
    public class HoldableCollider : Component
    {
        public Action<Holdable> OnCollide;

        public HoldableCollider(Action<Holdable> onCollide) : base(false, false) { OnCollide = onCollide; }

        public bool Check(Holdable holdable) => Entity != null && holdable.Entity?.CollideCheck(Entity) == true;
    }

    [Tracked]
    public class PufferCollider : Component
    {
        public Action<Puffer> OnCollide;
        public PufferCollider(Action<Puffer> onCollide) : base(false, false) { OnCollide = onCollide; }
        public void Check(Puffer puffer) { if (Entity != null && Entity.Collidable && puffer.CollideCheck(Entity)) OnCollide?.Invoke(puffer); }
    }

    [Tracked]
    public class SeekerCollider : Component
    {
        public Action<Seeker> OnCollide;
        public SeekerCollider(Action<Seeker> onCollide) : base(false, false) { OnCollide = onCollide; }
        public void Check(Seeker seeker) { if (Entity != null && Entity.Collidable && seeker.CollideCheck(Entity)) OnCollide?.Invoke(seeker); }
    }

    [CustomEntity("spring", "wallSpringLeft", "wallSpringRight")]
    public class Spring : Entity
    {
        public enum Orientations { Floor, WallLeft, WallRight }

        public Orientations Orientation;
        private readonly bool playerCanUse;

        public Spring(Vector2 position, Orientations orientation, bool playerCanUse) : base(position)
        {
            Orientation = orientation;
            this.playerCanUse = playerCanUse;
            Collider = orientation switch
            {
                Orientations.Floor => new Hitbox(16f, 6f, -8f, -6f),
                Orientations.WallLeft => new Hitbox(6f, 16f, 0f, -8f),
                _ => new Hitbox(6f, 16f, -6f, -8f),
            };
            Add(new PlayerCollider(OnCollide));
            Add(new HoldableCollider(OnHoldable));
            Add(new PufferCollider(OnPuffer));
            Add(new StaticMover());
        }

        public Spring(EntityData data, Vector2 offset)
            : this(data.Position + offset, data.Name == "wallSpringLeft" ? Orientations.WallLeft : data.Name == "wallSpringRight" ? Orientations.WallRight : Orientations.Floor, data.Bool("playerCanUse", true)) { }

        private void OnCollide(Player player)
        {
            if (!playerCanUse) return;
            Audio.Play("event:/game/general/spring", BottomCenter);
            if (Orientation == Orientations.Floor) player.Speed = new Vector2(player.Speed.X, -185f);
            else player.Speed = new Vector2(Orientation == Orientations.WallLeft ? 240f : -240f, -140f);
            player.RefillDash();
            player.RefillStamina();
        }

        private void OnHoldable(Holdable holdable)
        {
            if (holdable.HitSpring(this)) Audio.Play("event:/game/general/spring", BottomCenter);
        }

        private void OnPuffer(Puffer puffer)
        {
            if (puffer.HitSpring(this)) Audio.Play("event:/game/general/spring", BottomCenter);
        }

        public override void Render() => Draw.Rect(Left, Top, Width, Height, Color.Orange);
    }

    [Tracked]
    [CustomEntity("eyebomb")]
    public class Puffer : Actor
    {
        public Vector2 Speed;

        public Puffer(Vector2 position) : base(position) { Collider = new Hitbox(12f, 10f, -6f, -5f); }
        public Puffer(EntityData data, Vector2 offset) : this(data.Position + offset) { }

        /// <summary>A floor spring sends it up; a wall spring sends it away from the wall.</summary>
        public bool HitSpring(Spring spring)
        {
            switch (spring.Orientation)
            {
                case Spring.Orientations.Floor:
                    if (Speed.Y < 0f) return false;
                    Speed = new Vector2(Speed.X, -224f);
                    return true;
                case Spring.Orientations.WallLeft:
                    if (Speed.X > 60f) return false;
                    Speed = new Vector2(280f, -80f);
                    return true;
                default:
                    if (Speed.X < -60f) return false;
                    Speed = new Vector2(-280f, -80f);
                    return true;
            }
        }

        public override void Update()
        {
            base.Update();
            Speed.Y = Calc.Approach(Speed.Y, 0f, 200f * Engine.DeltaTime);
            Speed.X = Calc.Approach(Speed.X, 0f, 150f * Engine.DeltaTime);
            MoveH(Speed.X * Engine.DeltaTime);
            MoveV(Speed.Y * Engine.DeltaTime);
            foreach (PufferCollider pc in Scene.Tracker.GetComponents<PufferCollider>().Cast<PufferCollider>().ToList()) pc.Check(this);
        }

        public override void Render() => Draw.Rect(Left, Top, Width, Height, Color.Pink);
    }

    [Tracked]
    [CustomEntity("seeker")]
    public class Seeker : Actor
    {
        public Vector2 Speed;

        public Seeker(Vector2 position) : base(position) { Collider = new Hitbox(6f, 6f, -3f, -3f); }
        public Seeker(EntityData data, Vector2 offset) : this(data.Position + offset) { }

        /// <summary>Bounced off a spring: sent up.</summary>
        public void HitSpring()
        {
            Speed.Y = -150f;
        }

        public override void Update()
        {
            base.Update();
            MoveH(Speed.X * Engine.DeltaTime);
            MoveV(Speed.Y * Engine.DeltaTime);
            foreach (SeekerCollider sc in Scene.Tracker.GetComponents<SeekerCollider>().Cast<SeekerCollider>().ToList()) sc.Check(this);
        }

        public override void Render() => Draw.Rect(Left, Top, Width, Height, Color.Purple);
    }

    [Tracked(true)]
    [CustomEntity("dreamBlock")]
    public class DreamBlock : Solid
    {
        private bool playerHasDreamDash = true;

        /// <summary>
        /// The node, fastMoving and oneUse arguments are ignored in this stub, so the block never
        /// moves. The game's dream block travels to its node when it is given one.
        /// </summary>
        public DreamBlock(Vector2 position, float width, float height, Vector2? node, bool fastMoving, bool oneUse, bool below) : base(position, width, height, true)
        {
            Depth = below ? 5000 : -11000;
            SurfaceSoundIndex = 11;
        }

        public DreamBlock(EntityData data, Vector2 offset)
            : this(data.Position + offset, data.Width, data.Height, data.FirstNodeNullable(offset), data.Bool("fastMoving"), data.Bool("oneUse"), data.Bool("below")) { }

        public void OnPlayerExit(Player player)
        {
            Audio.Play("event:/game/general/assist_dreamblockbounce", player.Position);
        }

        public override void Render()
        {
            Draw.Rect(X, Y, Width, Height, playerHasDreamDash ? Color.Black : new Color(30, 30, 30));
            Draw.HollowRect(X, Y, Width, Height, Color.White);
        }
    }

    [Tracked]
    [CustomEntity("noRefillField")]
    public class NoCrystalField : Entity
    {
        public NoCrystalField(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(data.Width, data.Height);
        }
    }

    public static class Refill
    {
        public static ParticleType P_Shatter = new ParticleType { Color = Calc.HexToColor("d3ffd4"), Color2 = Calc.HexToColor("85fc87"), ColorMode = ParticleType.ColorModes.Blink, FadeMode = ParticleType.FadeModes.Late, SpeedMin = 60f, SpeedMax = 80f, LifeMin = 0.6f, LifeMax = 1f, Size = 1f, DirectionRange = 0.7f };
        public static ParticleType P_Regen = new ParticleType { Color = Calc.HexToColor("a5fff7"), Color2 = Calc.HexToColor("6de081"), ColorMode = ParticleType.ColorModes.Blink, FadeMode = ParticleType.FadeModes.InAndOut, SpeedMin = 30f, SpeedMax = 40f, LifeMin = 0.6f, LifeMax = 1f, Size = 1f, DirectionRange = MathHelper.TwoPi };
        public static ParticleType P_Glow = new ParticleType { Color = Calc.HexToColor("e0f9c1"), Color2 = Calc.HexToColor("9fe26e"), ColorMode = ParticleType.ColorModes.Blink, FadeMode = ParticleType.FadeModes.InAndOut, LifeMin = 0.4f, LifeMax = 0.6f, Size = 1f, DirectionRange = MathHelper.TwoPi };
        public static ParticleType P_ShatterTwo = new ParticleType(P_Shatter) { Color = Calc.HexToColor("ffd3f9"), Color2 = Calc.HexToColor("fc85e3") };
        public static ParticleType P_RegenTwo = new ParticleType(P_Regen) { Color = Calc.HexToColor("ffa5aa"), Color2 = Calc.HexToColor("e0626d") };
        public static ParticleType P_GlowTwo = new ParticleType(P_Glow) { Color = Calc.HexToColor("fbc1f9"), Color2 = Calc.HexToColor("e26eaa") };
    }

    public static class FallingBlock
    {
        public static ParticleType P_FallDustB = new ParticleType { Color = Calc.HexToColor("9b9082"), FadeMode = ParticleType.FadeModes.Late, SpeedMin = 10f, SpeedMax = 20f, LifeMin = 0.6f, LifeMax = 1f, Size = 1f, Direction = MathHelper.PiOver2, DirectionRange = 0.5f, Acceleration = new Vector2(0f, 30f) };
    }

    public static class DustStaticSpinner
    {
        public static ParticleType P_Move = new ParticleType { Color = Color.Black, Color2 = new Color(60, 60, 60), ColorMode = ParticleType.ColorModes.Choose, FadeMode = ParticleType.FadeModes.Late, SpeedMin = 4f, SpeedMax = 8f, LifeMin = 0.4f, LifeMax = 0.8f, Size = 1f, DirectionRange = MathHelper.TwoPi };
    }

    public static class StarTrackSpinner
    {
        public static ParticleType[] P_Trail =
        {
            new ParticleType { Color = Calc.HexToColor("ff7777"), Color2 = Calc.HexToColor("ffffff"), ColorMode = ParticleType.ColorModes.Blink, FadeMode = ParticleType.FadeModes.Late, SpeedMin = 3f, SpeedMax = 6f, LifeMin = 0.3f, LifeMax = 0.6f, Size = 1f, DirectionRange = MathHelper.TwoPi },
        };
    }

    /// <summary>A grid of tiles drawn as filled 8-pixel cells.</summary>
    public class TileGrid : Component
    {
        public Vector2 Position;
        public float Alpha = 1f;
        public int TileWidth = 8, TileHeight = 8;
        public VirtualMap<char> Tiles;
        private readonly Color fill;

        public TileGrid(int columns, int rows, char tile) : base(false, true)
        {
            Tiles = new VirtualMap<char>(columns, rows, tile);
            fill = tile == '0' ? Color.Transparent : new Color(90 + tile % 5 * 25, 80 + tile % 3 * 30, 110);
        }

        public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;

        public override void Render()
        {
            Vector2 at = RenderPosition;
            Draw.Rect(at.X, at.Y, Tiles.Columns * TileWidth, Tiles.Rows * TileHeight, fill * Alpha);
        }
    }

    public class VirtualMap<T>
    {
        public int Columns { get; }
        public int Rows { get; }

        /// <summary>
        /// The fill argument is ignored and no cells are stored in this stub. Monocle's VirtualMap
        /// keeps a value for every cell and can be indexed.
        /// </summary>
        public VirtualMap(int columns, int rows, T fill = default)
        {
            Columns = columns;
            Rows = rows;
        }
    }

    public class Autotiler
    {
        public class Generated
        {
            public TileGrid TileGrid;
        }

        public Generated GenerateBox(char id, int tilesX, int tilesY) => new Generated { TileGrid = new TileGrid(tilesX, tilesY, id) };
    }

    public static class SurfaceIndex
    {
        public static readonly Dictionary<char, int> TileToIndex = Enumerable.Range('0', 'z' - '0' + 1).ToDictionary(c => (char)c, c => c % 20);
    }

    /// <summary>A piece of a broken block: flies from the blast point, falls and fades.</summary>
    public class Debris : Actor
    {
        private Vector2 speed;
        private float life;

        public Debris() : base(Vector2.Zero) { Collider = new Hitbox(4f, 4f, -2f, -2f); }

        public Debris Init(Vector2 pos, char tileset, bool playSound = true)
        {
            Position = pos;
            life = Calc.Random.Range(0.6f, 1.6f);
            speed = Vector2.Zero;
            if (playSound) Audio.Play("event:/game/general/debris_stone", pos);
            return this;
        }

        public Debris BlastFrom(Vector2 from)
        {
            speed = (Position - from).SafeNormalize() * Calc.Random.Range(30f, 40f);
            return this;
        }

        public override void Update()
        {
            base.Update();
            speed.Y = Calc.Approach(speed.Y, 200f, 400f * Engine.DeltaTime);
            NaiveMove(speed * Engine.DeltaTime);
            life -= Engine.DeltaTime;
            if (life <= 0f) RemoveSelf();
        }

        public override void Removed(Scene scene)
        {
            base.Removed(scene);
            Engine.Pooler.EntityRemoved(this);
        }

        public override void Render() => Draw.Rect(X - 2f, Y - 2f, 4f, 4f, new Color(120, 110, 100) * Math.Min(1f, life));
    }

    /// <summary>The slash left by a used refill: a short line along the direction that fades.</summary>
    public class SlashFx : Entity
    {
        private float timer = 0.2f;
        private float direction;

        public static SlashFx Burst(Vector2 position, float direction)
        {
            SlashFx fx = new SlashFx { Position = position, direction = direction, Depth = -1 };
            Engine.Scene?.Add(fx);
            return fx;
        }

        public override void Update()
        {
            timer -= Engine.DeltaTime;
            if (timer <= 0f) RemoveSelf();
        }

        public override void Render()
        {
            Vector2 dir = Calc.AngleToVector(direction, 12f);
            Draw.Line(Position - dir, Position + dir, Color.White * (timer / 0.2f));
        }
    }

    /// <summary>Marks an entity as blocking light; the stand-in has no lighting, so it only marks.</summary>
    public class LightOcclude : Component
    {
        public LightOcclude(float alpha = 1f) : base(false, false) { }
    }

    /// <summary>Marks an entity as drawn in mirrors; the stand-in has no mirrors, so it only marks.</summary>
    public class MirrorReflection : Component
    {
        public MirrorReflection() : base(false, false) { }
    }

    /// <summary>Lets a tile grid be hidden by tile-swapping effects; none exist here, so it only marks.</summary>
    public class TileInterceptor : Component
    {
        public TileInterceptor(TileGrid grid, bool highPriority) : base(false, false) { }
    }

    public class BloomPoint : Component
    {
        public Vector2 Position;
        public float Alpha;

        /// <summary>
        /// The radius is dropped in this stub, while the game's BloomPoint keeps it as its Radius.
        /// </summary>
        public BloomPoint(float alpha, float radius) : base(false, true)
        {
            Alpha = alpha;
        }

        public float Y { set => Position.Y = value; }
    }

    public class VertexLight : Component
    {
        public float Alpha;

        /// <summary>
        /// The color and the two fade distances are dropped in this stub, while the game's
        /// VertexLight keeps them and lights with them.
        /// </summary>
        public VertexLight(Color color, float alpha, int startFade, int endFade) : base(false, true)
        {
            Alpha = alpha;
        }
    }

    /// <summary>The manager of cassette blocks: plays the area's cassette music and a snapshot unless the level's music is used.</summary>
    [Tracked]
    [CustomEntity("cassetteBlockManager")]
    public class CassetteBlockManager : Entity
    {
        private EventInstance sfx;
        private EventInstance snapshot;
        private bool isLevelMusic;

        public CassetteBlockManager() { Tag = Tags.Global; }
        public CassetteBlockManager(EntityData data, Vector2 offset) : this() { }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            if (isLevelMusic) return;
            // This stub always loops this one event, while the game picks the cassette song of the
            // current area.
            sfx = Audio.Loop("event:/music/cassette/01_forsaken_city");
            snapshot = Audio.CreateSnapshot("snapshot:/music_mains_mute");
        }
    }
}
