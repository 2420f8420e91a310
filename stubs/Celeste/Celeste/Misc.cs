// Stand-ins for the game's smaller parts that the mod calls: audio (no sound here; events started,
// stopped and looping are kept for a run or a test to see), keyboard input, the Gameplay atlas,
// triggers, player colliders, the player sprite, followers, the glitch effect and freeze frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace FMOD.Studio
{
    /// <summary>A sound event: here only its path and whether it is playing.</summary>
    public class EventInstance
    {
        public string Path { get; }
        public bool Playing { get; internal set; } = true;
        public bool Looping { get; }

        internal EventInstance(string path, bool looping)
        {
            Path = path;
            Looping = looping;
        }
    }
}

namespace Celeste
{
    public static class Audio
    {
        /// <summary>Every event started, in order.</summary>
        public static readonly List<EventInstance> Started = new List<EventInstance>();
        public static readonly List<string> EndedSnapshots = new List<string>();
        public static string CurrentMusic { get; private set; } = "";

        public static IEnumerable<EventInstance> Playing => Started.Where(e => e.Playing);

        private static EventInstance Start(string path, bool looping)
        {
            if (string.IsNullOrEmpty(path)) return null;
            EventInstance instance = new EventInstance(path, looping);
            Started.Add(instance);
            return instance;
        }

        public static EventInstance Play(string path) => Play(path, Vector2.Zero);

        public static EventInstance Play(string path, Vector2 position)
        {
            EventInstance instance = Start(path, false);
            // A one-shot is recorded in Started but marked finished at once, so it never appears
            // in Playing. The game plays it until the event ends.
            if (instance != null) instance.Playing = false;
            return instance;
        }

        /// <summary>
        /// The parameter is dropped in this stub, whereas the game sets it on the event before
        /// playing.
        /// </summary>
        public static EventInstance Play(string path, Vector2 position, string param, float value) => Play(path, position);

        public static EventInstance Loop(string path) => Start(path, true);
        public static EventInstance Loop(string path, Vector2 position) => Start(path, true);

        public static void Stop(EventInstance instance, bool allowFadeOut = true)
        {
            if (instance != null) instance.Playing = false;
        }

        public static EventInstance CreateSnapshot(string name, bool start = true) => start ? Start(name, true) : new EventInstance(name, true) { Playing = false };

        public static void EndSnapshot(EventInstance snapshot)
        {
            if (snapshot == null) return;
            snapshot.Playing = false;
            EndedSnapshots.Add(snapshot.Path);
        }

        /// <summary>
        /// This stub only stores the path. The game starts the music event as well.
        /// </summary>
        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true)
        {
            CurrentMusic = path ?? "";
            return true;
        }
    }

    public class SoundSource : Component
    {
        public EventInstance Instance { get; private set; }

        public SoundSource() : base(true, false) { }

        public SoundSource Play(string path, string param = null, float value = 0f)
        {
            Stop();
            // Every sound started through a SoundSource is recorded as looping here, whatever the
            // event is, and param and value are dropped.
            Instance = Audio.Loop(path, Entity?.Center ?? Vector2.Zero);
            return this;
        }

        public SoundSource Stop(bool allowFadeout = true)
        {
            Audio.Stop(Instance, allowFadeout);
            return this;
        }

        public override void Removed(Entity entity)
        {
            Stop();
            base.Removed(entity);
        }
    }

    public enum RumbleStrength { Medium, Strong }
    public enum RumbleLength { Short, Medium }

    /// <summary>The game's controls, read from the keyboard: arrows move and aim, C jumps, X dashes, Z grabs.</summary>
    public static class Input
    {
        public static VirtualIntegerAxis MoveX = new VirtualIntegerAxis(Keys.Left, Keys.Right);
        public static VirtualJoystick Aim = new VirtualJoystick(Keys.Up, Keys.Down, Keys.Left, Keys.Right);
        public static VirtualButton Jump = new VirtualButton(0.08f, Keys.C);
        public static VirtualButton Dash = new VirtualButton(0.08f, Keys.X);
        public static VirtualButton Grab = new VirtualButton(0f, Keys.Z);
        public static readonly List<(RumbleStrength, RumbleLength)> Rumbles = new List<(RumbleStrength, RumbleLength)>();

        /// <summary>
        /// Records each request in this stub instead of vibrating a controller as the game does.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length) => Rumbles.Add((strength, length));
    }

    public static class GFX
    {
        /// <summary>The Gameplay atlas: the PNGs below each content root's Graphics/Atlases/Gameplay/.</summary>
        public static Atlas Game = new Atlas();
        public static Autotiler FGAutotiler = new Autotiler();

        public static void LoadGame(params string[] contentRoots)
        {
            foreach (string root in contentRoots) Game.AddFolder(Path.Combine(root, "Graphics", "Atlases", "Gameplay"));
        }
    }

    [Tracked(true)]
    public class Trigger : Entity
    {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) { }
        public virtual void OnStay(Player player) { }
        public virtual void OnLeave(Player player) { }
    }

    [Tracked]
    public class PlayerCollider : Component
    {
        public Action<Player> OnCollide;

        public PlayerCollider(Action<Player> onCollide) : base(false, false) { OnCollide = onCollide; }

        public bool Check(Player player)
        {
            if (Entity == null || !player.CollideCheck(Entity)) return false;
            OnCollide?.Invoke(player);
            return true;
        }
    }

    public enum PlayerSpriteMode { Madeline }

    /// <summary>The player's animations, each one placeholder frame from characters/player/.</summary>
    public class PlayerSprite : Sprite
    {
        private static readonly string[] Ids =
        {
            "idle", "walk", "runFast", "jumpFast", "fallSlow", "dash", "climbUp", "dangling", "duck",
            "dreamDashIn", "dreamDashLoop", "dreamDashOut", "spring", "launch",
        };

        public PlayerSpriteMode Mode { get; private set; }

        public PlayerSprite(PlayerSpriteMode mode) : base(GFX.Game, "characters/player/")
        {
            Mode = mode;
            foreach (string id in Ids) AddLoop(id, "idle", 0.1f);
            Play("idle");
        }
    }

    public class Follower : Component
    {
        public EntityID ParentEntityID;

        public Follower(EntityID entityID) : base(true, false) { ParentEntityID = entityID; }
    }

    public class Leader : Component
    {
        public List<Follower> Followers = new List<Follower>();
        public List<Vector2> PastPoints = new List<Vector2>();
        public Vector2 Position;

        public Leader(Vector2 position = default) : base(true, false) { Position = position; }

        /// <summary>Moves each follower's entity into the leader's current scene.</summary>
        public void TransferFollowers()
        {
            foreach (Follower follower in Followers)
                if (follower.Entity != null && follower.Entity.Scene != Scene && Scene != null) Scene.Add(follower.Entity);
        }

        public override void Update()
        {
            Vector2 at = Entity.Position + Position;
            if (PastPoints.Count == 0 || Vector2.Distance(PastPoints[0], at) > 3f) PastPoints.Insert(0, at);
            if (PastPoints.Count > 350) PastPoints.RemoveAt(PastPoints.Count - 1);
            for (int i = 0; i < Followers.Count; i++)
                if (Followers[i].Entity != null && PastPoints.Count > 0)
                    Followers[i].Entity.Position = Calc.Approach(Followers[i].Entity.Position, PastPoints[Math.Min(PastPoints.Count - 1, (i + 1) * 5)], 120f * Engine.DeltaTime);
        }
    }

    public static class Glitch
    {
        public static float Value;
    }

    /// <summary>The game object; here it holds the freeze frames.</summary>
    public class Celeste : Engine
    {
        public static void Freeze(float time)
        {
            if (FreezeTimer < time) FreezeTimer = time;
        }
    }
}
