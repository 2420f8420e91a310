// Stand-in for the game engine's (Monocle) Engine: a MonoGame Game that steps the current scene at
// 60 frames a second and draws it to a 320x180 buffer scaled to the window.
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    public class Engine : Game
    {
        public static Engine Instance { get; private set; }
        public static GraphicsDeviceManager Graphics { get; private set; }
        public static Pooler Pooler { get; } = new Pooler();
        public static float DeltaTime { get; private set; } = 1f / 60f;
        public static float RawDeltaTime { get; private set; } = 1f / 60f;
        public static float TimeRate = 1f;
        public static float FreezeTimer;
        public static int Width { get; } = 320;
        public static int Height { get; } = 180;
        public static Matrix ScreenMatrix = Matrix.Identity;
        /// <summary>Runs on each frame that a freeze holds the scene still.</summary>
        public static event Action OnFrozenUpdate;
        private static int deviceThread = -1;

        /// <summary>True on the thread that made the graphics device: MonoGame takes GL work only there.</summary>
        public static bool OnDeviceThread => Graphics?.GraphicsDevice != null && Environment.CurrentManagedThreadId == deviceThread;
        private static Scene scene;
        private RenderTarget2D buffer;
        private readonly float windowScale;

        public static Scene Scene
        {
            get => scene;
            set
            {
                if (scene == value) return;
                scene?.End();
                scene = value;
                scene?.Begin();
            }
        }

        public Engine(int windowWidth = 960, int windowHeight = 540)
        {
            Instance = this;
            Graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = windowWidth,
                PreferredBackBufferHeight = windowHeight,
                SynchronizeWithVerticalRetrace = false,
            };
            IsFixedTimeStep = true;
            TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
            windowScale = windowWidth / (float)Width;
        }

        /// <summary>Makes the graphics device now, on the calling thread, without running the game loop.</summary>
        public void CreateDevice()
        {
            ((IGraphicsDeviceManager)Graphics).CreateDevice();
            deviceThread = Environment.CurrentManagedThreadId;
            Monocle.Draw.Initialize(GraphicsDevice);
        }

        protected override void Initialize()
        {
            base.Initialize();
            deviceThread = Environment.CurrentManagedThreadId;
            Monocle.Draw.Initialize(GraphicsDevice);
        }

        /// <summary>One frame of the game: input, then the scene, or a frozen frame.</summary>
        public static void Step()
        {
            RawDeltaTime = 1f / 60f;
            DeltaTime = RawDeltaTime * TimeRate;
            MInput.Update();
            if (FreezeTimer > 0f)
            {
                FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0f);
                OnFrozenUpdate?.Invoke();
                return;
            }
            if (scene == null) return;
            scene.BeforeUpdate();
            scene.Update();
            scene.AfterUpdate();
        }

        protected override void Update(GameTime gameTime)
        {
            Step();
            base.Update(gameTime);
        }

        /// <summary>Renders the scene into the 320x180 buffer and returns it.</summary>
        public RenderTarget2D RenderScene()
        {
            buffer ??= new RenderTarget2D(GraphicsDevice, Width, Height);
            GraphicsDevice.SetRenderTarget(buffer);
            GraphicsDevice.Clear(Color.Black);
            if (scene != null)
            {
                scene.BeforeRender();
                scene.Render();
                scene.AfterRender();
            }
            GraphicsDevice.SetRenderTarget(null);
            return buffer;
        }

        protected override void Draw(GameTime gameTime)
        {
            RenderTarget2D target = RenderScene();
            GraphicsDevice.Clear(Color.Black);
            Monocle.Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, Matrix.CreateScale(windowScale));
            Monocle.Draw.SpriteBatch.Draw(target, Vector2.Zero, Color.White);
            Monocle.Draw.SpriteBatch.End();
            base.Draw(gameTime);
        }

        public void SaveFrame(string path)
        {
            RenderTarget2D target = RenderScene();
            using FileStream stream = File.Create(path);
            target.SaveAsPng(stream, target.Width, target.Height);
        }
    }
}
