// Stand-in for the game engine's (Monocle) graphics: textures and atlases read from PNG folders,
// Image, Sprite, Draw, Camera and particles, all drawing through a real MonoGame SpriteBatch.
// Textures reach the GPU only when first drawn or asked for, so scenes run without a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    public class VirtualTexture
    {
        public string Path { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        private Texture2D texture;
        private readonly Color fill;

        internal VirtualTexture(string path, int width, int height, Color fill)
        {
            Path = path;
            Width = width;
            Height = height;
            this.fill = fill;
        }

        /// <summary>The GPU texture, made on first use from the file or the fill colour.</summary>
        public Texture2D Texture
        {
            get
            {
                if (texture == null && Engine.OnDeviceThread)
                {
                    // A texture made by VirtualContent.CreateTexture also looks here for a file
                    // named after it, so a file with that name replaces the fill colour. Monocle
                    // always fills such a texture with the colour.
                    if (File.Exists(Path))
                    {
                        using FileStream stream = File.OpenRead(Path);
                        texture = Texture2D.FromStream(Engine.Graphics.GraphicsDevice, stream);
                    }
                    else
                    {
                        texture = new Texture2D(Engine.Graphics.GraphicsDevice, Math.Max(1, Width), Math.Max(1, Height));
                        texture.SetData(Enumerable.Repeat(fill, Math.Max(1, Width) * Math.Max(1, Height)).ToArray());
                    }
                }
                return texture;
            }
            set => texture = value;
        }

        public Texture2D Texture_Safe { get => Texture; set => texture = value; }

        public void Dispose()
        {
            texture?.Dispose();
            texture = null;
        }
    }

    public static class VirtualContent
    {
        public static VirtualTexture CreateTexture(string name, int width, int height, Color color) =>
            new VirtualTexture(name, width, height, color);

        internal static VirtualTexture FromFile(string path)
        {
            // A PNG gives its size in the IHDR chunk: big-endian width and height at bytes 16 and 20.
            byte[] header = new byte[24];
            using (FileStream stream = File.OpenRead(path)) stream.ReadExactly(header, 0, 24);
            int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            int height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            return new VirtualTexture(path, width, height, Color.Transparent);
        }
    }

    public class MTexture
    {
        public VirtualTexture Texture { get; private set; }
        public Rectangle ClipRect { get; private set; }
        public Vector2 DrawOffset { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public Vector2 Center => new Vector2(Width / 2f, Height / 2f);

        public MTexture(VirtualTexture texture)
        {
            Texture = texture;
            ClipRect = new Rectangle(0, 0, texture.Width, texture.Height);
            Width = texture.Width;
            Height = texture.Height;
        }

        public MTexture(VirtualTexture texture, Vector2 drawOffset, int frameWidth, int frameHeight) : this(texture)
        {
            DrawOffset = drawOffset;
            Width = frameWidth;
            Height = frameHeight;
        }

        public void Draw(Vector2 position, Vector2 origin, Color color) => Draw(position, origin, color, Vector2.One, 0f);
        public void Draw(Vector2 position, Vector2 origin, Color color, float scale, float rotation) => Draw(position, origin, color, new Vector2(scale), rotation);
        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation, SpriteEffects flip = SpriteEffects.None)
        {
            Texture2D tex = Texture.Texture;
            if (tex == null || Monocle.Draw.SpriteBatch == null) return;
            Monocle.Draw.SpriteBatch.Draw(tex, position, ClipRect, color, rotation, origin - DrawOffset, scale, flip, 0f);
        }

        public void DrawCentered(Vector2 position, Color color) => Draw(position, Center, color);
        public void DrawCentered(Vector2 position, Color color, float scale, float rotation) => Draw(position, Center, color, scale, rotation);
    }

    /// <summary>An atlas: PNG files below one or more folders, keyed by their path without extension.</summary>
    public class Atlas
    {
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<MTexture>> orderedTexturesCache = new Dictionary<string, List<MTexture>>(StringComparer.OrdinalIgnoreCase);

        public void AddFolder(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories))
            {
                string key = System.IO.Path.GetRelativePath(folder, file).Replace('\\', '/');
                key = key.Substring(0, key.Length - 4);
                textures[key] = new MTexture(VirtualContent.FromFile(file));
            }
            orderedTexturesCache.Clear();
        }

        public MTexture this[string id]
        {
            get => textures.TryGetValue(id, out MTexture texture) ? texture : null;
            set => textures[id] = value;
        }

        /// <summary>The frames of an animation: the keys that are the key plus a number, in number order.</summary>
        public List<MTexture> GetAtlasSubtextures(string key)
        {
            if (orderedTexturesCache.TryGetValue(key, out List<MTexture> list)) return list;
            // Every key with a numeric suffix counts here, in numeric order, so frames numbered 0,
            // 1 and 3 give three frames. Monocle counts up from index 0 and stops at the first
            // missing index, which would give two.
            list = textures
                .Where(kv => kv.Key.Length > key.Length && kv.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase) && kv.Key.Substring(key.Length).All(char.IsDigit))
                .OrderBy(kv => int.Parse(kv.Key.Substring(key.Length)))
                .Select(kv => kv.Value)
                .ToList();
            if (list.Count == 0 && textures.TryGetValue(key, out MTexture single)) list.Add(single);
            orderedTexturesCache[key] = list;
            return list;
        }
    }

    public abstract class GraphicsComponent : Component
    {
        public Vector2 Position;
        public Vector2 Origin;
        public Vector2 Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;

        protected GraphicsComponent(bool active) : base(active, true) { }

        public float Y { set => Position.Y = value; }
        public Vector2 RenderPosition
        {
            get => (Entity == null ? Vector2.Zero : Entity.Position) + Position;
        }

        public void DrawOutline(int offset = 1) => DrawOutline(Color.Black, offset);

        public void DrawOutline(Color color, int offset = 1)
        {
            Vector2 pos = Position;
            Color was = Color;
            Color = color;
            for (int i = -1; i < 2; i++)
                for (int j = -1; j < 2; j++)
                    if (i != 0 || j != 0)
                    {
                        Position = pos + new Vector2(i * offset, j * offset);
                        Render();
                    }
            Position = pos;
            Color = was;
        }
    }

    public class Image : GraphicsComponent
    {
        public MTexture Texture;

        public Image(MTexture texture) : base(false) { Texture = texture; }
        public Image(MTexture texture, bool active) : base(active) { Texture = texture; }

        public virtual float Width => Texture?.Width ?? 0;
        public virtual float Height => Texture?.Height ?? 0;

        public Image CenterOrigin()
        {
            Origin = new Vector2(Width / 2f, Height / 2f);
            return this;
        }

        public override void Render() => Texture?.Draw(RenderPosition, Origin, Color, Scale, Rotation);
    }

    public class Sprite : Image
    {
        public class Animation
        {
            public float Delay;
            public MTexture[] Frames;
            public string Goto;
        }

        public float Rate = 1f;
        public Action<string> OnFinish;
        public Dictionary<string, Animation> Animations { get; } = new Dictionary<string, Animation>(StringComparer.Ordinal);
        public bool Animating { get; private set; }
        public string CurrentAnimationID { get; private set; } = "";
        public int CurrentAnimationFrame { get; private set; }
        private readonly Atlas atlas;
        private readonly string path;
        private Animation currentAnimation;
        private float animationTimer;

        public Sprite(Atlas atlas, string path) : base(null, true)
        {
            this.atlas = atlas;
            this.path = path;
        }

        private MTexture[] GetFrames(string key, int[] frames)
        {
            List<MTexture> all = atlas?.GetAtlasSubtextures(path + key) ?? new List<MTexture>();
            if (frames == null || frames.Length == 0) return all.ToArray();
            return frames.Where(i => i < all.Count).Select(i => all[i]).ToArray();
        }

        public void Add(string id, string path, float delay, params int[] frames) =>
            Animations[id] = new Animation { Delay = delay, Frames = GetFrames(path, frames) };

        public void Add(string id, string path, float delay, string into, params int[] frames) =>
            Animations[id] = new Animation { Delay = delay, Frames = GetFrames(path, frames), Goto = into };

        public void Add(string id, float delay, string into, params MTexture[] frames) =>
            Animations[id] = new Animation { Delay = delay, Frames = frames, Goto = into };

        public void AddLoop(string id, float delay, params MTexture[] frames) =>
            Animations[id] = new Animation { Delay = delay, Frames = frames, Goto = id };

        public void AddLoop(string id, string path, float delay, params int[] frames) =>
            Animations[id] = new Animation { Delay = delay, Frames = GetFrames(path, frames), Goto = id };

        public void Play(string id, bool restart = false, bool randomizeFrame = false)
        {
            if (CurrentAnimationID == id && !restart) return;
            if (!Animations.TryGetValue(id, out Animation animation)) throw new Exception("No Animation defined for ID: " + id);
            CurrentAnimationID = id;
            currentAnimation = animation;
            animationTimer = 0f;
            CurrentAnimationFrame = randomizeFrame && animation.Frames.Length > 0 ? Calc.Random.Next(animation.Frames.Length) : 0;
            // Monocle animates whenever the delay is above zero. Here a single frame with no other
            // Goto also leaves Animating false, so Update returns early, never passes the last
            // frame and never calls OnFinish.
            Animating = animation.Delay > 0f && animation.Frames.Length > 1 || animation.Goto != null && animation.Goto != id;
            SetFrame();
        }

        private void SetFrame()
        {
            if (currentAnimation != null && CurrentAnimationFrame < currentAnimation.Frames.Length)
                Texture = currentAnimation.Frames[CurrentAnimationFrame];
        }

        public override void Update()
        {
            if (!Animating || currentAnimation == null) return;
            animationTimer += Engine.DeltaTime * Rate;
            if (currentAnimation.Delay <= 0f || animationTimer < currentAnimation.Delay) return;
            animationTimer -= currentAnimation.Delay;
            CurrentAnimationFrame++;
            if (CurrentAnimationFrame < currentAnimation.Frames.Length)
            {
                SetFrame();
                return;
            }
            string finished = CurrentAnimationID;
            if (currentAnimation.Goto == finished)
            {
                CurrentAnimationFrame = 0;
                SetFrame();
            }
            else if (currentAnimation.Goto != null && Animations.ContainsKey(currentAnimation.Goto))
            {
                OnFinish?.Invoke(finished);
                Play(currentAnimation.Goto, true);
            }
            else
            {
                CurrentAnimationFrame = currentAnimation.Frames.Length - 1;
                Animating = false;
                OnFinish?.Invoke(finished);
            }
        }

        public override float Width => Texture?.Width ?? (currentAnimation?.Frames.FirstOrDefault()?.Width ?? FirstFrameSize().X);
        public override float Height => Texture?.Height ?? (currentAnimation?.Frames.FirstOrDefault()?.Height ?? FirstFrameSize().Y);

        private Vector2 FirstFrameSize()
        {
            MTexture first = Animations.Values.SelectMany(a => a.Frames).FirstOrDefault();
            return first == null ? Vector2.Zero : new Vector2(first.Width, first.Height);
        }

        public new Sprite CenterOrigin()
        {
            Origin = new Vector2(Width / 2f, Height / 2f);
            return this;
        }
    }

    public class Camera
    {
        public Vector2 Position;
        public float Zoom = 1f;
        public int Width = 320;
        public int Height = 180;

        public Camera() { }
        public Camera(int width, int height) { Width = width; Height = height; }

        public Matrix Matrix =>
            Matrix.CreateTranslation(new Vector3(-new Vector2((int)Math.Floor(Position.X), (int)Math.Floor(Position.Y)), 0f)) *
            Matrix.CreateScale(Zoom);
    }

    public static class Draw
    {
        public static SpriteBatch SpriteBatch { get; private set; }
        public static MTexture Pixel { get; private set; }
        public static Renderer Renderer;

        /// <summary>Makes the sprite batch and the one white pixel; needs the graphics device.</summary>
        public static void Initialize(GraphicsDevice device)
        {
            SpriteBatch = new SpriteBatch(device);
            VirtualTexture white = VirtualContent.CreateTexture("pixel", 1, 1, Color.White);
            Pixel = new MTexture(white);
        }

        private static bool Ready => SpriteBatch != null && Pixel != null;

        public static void Line(Vector2 start, Vector2 end, Color color) => LineAngle(start, Calc.Angle(start, end), Vector2.Distance(start, end), color);
        public static void Line(Vector2 start, Vector2 end, Color color, float thickness) => LineAngle(start, Calc.Angle(start, end), Vector2.Distance(start, end), color, thickness);

        public static void LineAngle(Vector2 start, float angle, float length, Color color, float thickness = 1f)
        {
            if (Ready) SpriteBatch.Draw(Pixel.Texture.Texture, start, Pixel.ClipRect, color, angle, new Vector2(0f, 0.5f), new Vector2(length, thickness), SpriteEffects.None, 0f);
        }

        /// <summary>
        /// The corner is floored and the size rounded up, so x of -0.5 with width 2.5 draws from -1
        /// and is 3 wide. Monocle casts each value to int, which gives 0 and 2.
        /// </summary>
        public static void Rect(float x, float y, float width, float height, Color color) =>
            Rect(new Rectangle((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Ceiling(width), (int)Math.Ceiling(height)), color);

        public static void Rect(Rectangle rect, Color color)
        {
            if (Ready) SpriteBatch.Draw(Pixel.Texture.Texture, rect, Pixel.ClipRect, color);
        }

        public static void HollowRect(float x, float y, float width, float height, Color color)
        {
            Rect(x, y, width, 1f, color);
            Rect(x, y + height - 1f, width, 1f, color);
            Rect(x, y, 1f, height, color);
            Rect(x + width - 1f, y, 1f, height, color);
        }

        public static void Circle(Vector2 position, float radius, Color color, int resolution) => Circle(position, radius, color, 1f, resolution);

        /// <summary>
        /// Here resolution is the segment count for the whole circle, so 4 draws a square. Monocle
        /// spreads resolution over a quarter circle and mirrors it four ways, which draws four
        /// times as many segments.
        /// </summary>
        public static void Circle(Vector2 position, float radius, Color color, float thickness, int resolution)
        {
            Vector2 last = position + Vector2.UnitX * radius;
            for (int i = 1; i <= resolution; i++)
            {
                Vector2 at = position + Calc.AngleToVector(i * MathHelper.TwoPi / resolution, radius);
                Line(last, at, color, thickness);
                last = at;
            }
        }
    }

    public class ParticleType
    {
        public enum ColorModes { Static, Choose, Blink }
        public enum FadeModes { None, Late, InAndOut }

        public Color Color = Color.White;
        public Color Color2 = Color.White;
        public ColorModes ColorMode;
        public FadeModes FadeMode;
        public float SpeedMin;
        public float SpeedMax;
        public Vector2 Acceleration;
        public float Direction;
        public float DirectionRange;
        public float LifeMin = 1f;
        public float LifeMax = 1f;
        public float Size = 2f;
        public float SizeRange;

        public ParticleType() { }

        public ParticleType(ParticleType copy)
        {
            foreach (System.Reflection.FieldInfo field in typeof(ParticleType).GetFields()) field.SetValue(this, field.GetValue(copy));
        }
    }

    public struct Particle
    {
        public ParticleType Type;
        public bool Active;
        public Color Color;
        public Vector2 Position;
        public Vector2 Speed;
        public float Size;
        public float Life;
        public float StartLife;
    }

    /// <summary>Particles that move and fade with their type's rules and draw as small squares.</summary>
    public class ParticleSystem : Entity
    {
        private readonly Particle[] particles;
        private int slot;

        public ParticleSystem(int depth, int maxParticles)
        {
            particles = new Particle[maxParticles];
            Depth = depth;
        }

        public void Emit(ParticleType type, Vector2 position) => Emit(type, position, type.Direction);

        public void Emit(ParticleType type, Vector2 position, float direction)
        {
            float speed = Calc.Random.Range(type.SpeedMin, type.SpeedMax);
            float angle = direction - type.DirectionRange / 2f + Calc.Random.NextFloat() * type.DirectionRange;
            float life = Calc.Random.Range(type.LifeMin, type.LifeMax);
            // Blink mode takes the first colour here and keeps it for the particle's whole life.
            // Monocle switches between the two colours while the particle lives.
            particles[slot] = new Particle
            {
                Type = type,
                Active = true,
                Color = type.ColorMode == ParticleType.ColorModes.Choose && Calc.Random.Next(2) == 0 ? type.Color2 : type.Color,
                Position = position,
                Speed = Calc.AngleToVector(angle, speed),
                Size = type.Size + Calc.Random.NextFloat() * type.SizeRange,
                Life = life,
                StartLife = life,
            };
            slot = (slot + 1) % particles.Length;
        }

        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange)
        {
            for (int i = 0; i < amount; i++) Emit(type, position + Calc.Random.Range(-positionRange, positionRange));
        }

        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction)
        {
            for (int i = 0; i < amount; i++) Emit(type, position + Calc.Random.Range(-positionRange, positionRange), direction);
        }

        public override void Update()
        {
            float dt = Engine.DeltaTime;
            for (int i = 0; i < particles.Length; i++)
            {
                if (!particles[i].Active) continue;
                ref Particle p = ref particles[i];
                p.Life -= dt;
                if (p.Life <= 0f) { p.Active = false; continue; }
                p.Position += p.Speed * dt;
                p.Speed += p.Type.Acceleration * dt;
            }
        }

        public override void Render()
        {
            foreach (Particle p in particles)
            {
                if (!p.Active) continue;
                // Late and InAndOut both fade linearly over the whole life here. Monocle's Late
                // fade holds full alpha until the last quarter of the life, and InAndOut also
                // fades in at the start.
                float alpha = p.Type.FadeMode == ParticleType.FadeModes.None ? 1f : p.Life / p.StartLife;
                Draw.Rect(p.Position.X - p.Size / 2f, p.Position.Y - p.Size / 2f, p.Size, p.Size, p.Color * alpha);
            }
        }
    }
}

namespace Monocle
{
    /// <summary>
    /// This class is empty here. Monocle's Renderer carries a Visible flag and the update and
    /// render methods that a scene calls on it.
    /// </summary>
    public abstract class Renderer
    {
    }

    /// <summary>The renderer that draws a scene's entities through its camera.</summary>
    public class EverythingRenderer : Renderer
    {
        /// <summary>
        /// This stub keeps only the settings and has no render method of its own. Monocle's
        /// EverythingRenderer draws the scene's entities through this camera.
        /// </summary>
        public Camera Camera = new Camera();
        public BlendState BlendState = BlendState.AlphaBlend;
        public SamplerState SamplerState = SamplerState.PointClamp;
        public Effect Effect;
    }
}
