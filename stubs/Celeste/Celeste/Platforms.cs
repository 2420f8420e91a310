// Stand-in for the game's movers: Actor, Platform, Solid, JumpThru and StaticMover. Actors move a
// pixel at a time and stop at solids; solids carry their riders and push actors; static movers
// attach to the platform they sit on and follow it. Written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public delegate void Collision(CollisionData data);
    public delegate DashCollisionResults DashCollision(Player player, Vector2 direction);

    public enum DashCollisionResults { NormalCollision, NormalOverride, Rebound, Ignore }

    public struct CollisionData
    {
        public Vector2 Direction;
        public Platform Hit;
    }

    [Tracked(true)]
    public class Actor : Entity
    {
        public Collision SquishCallback;
        public bool TreatNaive;
        public bool AllowPushing = true;
        protected Vector2 movementCounter;

        public Actor(Vector2 position) : base(position) { SquishCallback = OnSquish; }

        protected virtual void OnSquish(CollisionData data) { }

        public virtual bool IsRiding(Solid solid) => CollideCheck(solid, Position + Vector2.UnitY);

        public virtual bool IsRiding(JumpThru jumpThru) =>
            !CollideCheck(jumpThru) && CollideCheck(jumpThru, Position + Vector2.UnitY);

        public bool OnGround(int downCheck = 1) =>
            CollideCheck<Solid>(Position + Vector2.UnitY * downCheck) ||
            CollideCheckOutside<JumpThru>(Position + Vector2.UnitY * downCheck);

        /// <summary>
        /// The pusher argument of these four is dropped, so a squish callback never learns which
        /// solid pushed; the game's Actor passes the pusher on in the collision data.
        /// </summary>
        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null) => Move(moveH, Vector2.UnitX, onCollide);

        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null) => Move(moveV, Vector2.UnitY, onCollide);

        public bool MoveHExact(int moveH, Collision onCollide = null, Solid pusher = null) => MoveExact(moveH, Vector2.UnitX, onCollide);

        public bool MoveVExact(int moveV, Collision onCollide = null, Solid pusher = null) => MoveExact(moveV, Vector2.UnitY, onCollide);

        /// <summary>Adds a move along one axis to the remainder, then moves the whole pixels of it.</summary>
        private bool Move(float amount, Vector2 axis, Collision onCollide)
        {
            movementCounter += axis * amount;
            int move = (int)Math.Round(Vector2.Dot(movementCounter, axis), MidpointRounding.ToEven);
            if (move == 0) return false;
            movementCounter -= axis * move;
            return MoveExact(move, axis, onCollide);
        }

        /// <summary>Moves a pixel at a time until a solid (or, moving down, a jump-through) is in the way; says whether one was.</summary>
        private bool MoveExact(int move, Vector2 axis, Collision onCollide)
        {
            int sign = Math.Sign(move);
            while (move != 0)
            {
                Platform hit = CollideFirst<Solid>(Position + axis * sign);
                if (hit == null && axis.Y > 0f && sign > 0) hit = CollideFirstOutside<JumpThru>(Position + Vector2.UnitY);
                if (hit != null)
                {
                    movementCounter *= Vector2.One - axis;
                    onCollide?.Invoke(new CollisionData { Direction = axis * sign, Hit = hit });
                    return true;
                }
                move -= sign;
                Position += axis * sign;
            }
            return false;
        }

        private T CollideFirstOutside<T>(Vector2 at) where T : Entity
        {
            foreach (Entity e in Scene?.Tracker.GetEntities<T>() ?? new List<Entity>())
                if (!CollideCheck(e) && CollideCheck(e, at)) return (T)e;
            return null;
        }

        public void NaiveMove(Vector2 amount)
        {
            movementCounter += amount;
            int x = (int)Math.Round(movementCounter.X), y = (int)Math.Round(movementCounter.Y);
            Position += new Vector2(x, y);
            movementCounter -= new Vector2(x, y);
        }
    }

    public abstract class Platform : Entity
    {
        public Vector2 LiftSpeed;
        public int SurfaceSoundIndex = 8;
        public DashCollision OnDashCollide;
        public Vector2 Shake { get; private set; }
        internal readonly List<StaticMover> staticMovers = new List<StaticMover>();
        protected Vector2 movementCounter;
        private float shakeTimer;
        private bool shaking;

        /// <summary>
        /// The safe argument is ignored here, while the game's Platform keeps it in its Safe field.
        /// </summary>
        protected Platform(Vector2 position, bool safe) : base(position) { }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            foreach (StaticMover mover in scene.Tracker.GetComponents<StaticMover>().Cast<StaticMover>().ToList())
                if (mover.Platform == null && mover.IsRiding(this))
                {
                    staticMovers.Add(mover);
                    mover.Platform = this;
                    mover.OnAttach?.Invoke(this);
                }
        }

        public override void Update()
        {
            base.Update();
            LiftSpeed = Vector2.Zero;
            if (shaking)
            {
                if (shakeTimer > 0f)
                {
                    shakeTimer -= Engine.DeltaTime;
                    if (shakeTimer <= 0f) { shaking = false; SetShake(Vector2.Zero); }
                }
                if (shaking && Scene.OnInterval(0.04f)) SetShake(new Vector2(Calc.Random.Choose(-1, 1), Calc.Random.Choose(-1, 1)));
            }
        }

        private void SetShake(Vector2 shake)
        {
            Vector2 amount = shake - Shake;
            Shake = shake;
            OnShake(amount);
        }

        public virtual void OnShake(Vector2 amount)
        {
            foreach (StaticMover mover in staticMovers) mover.Shake(amount);
        }

        public void StartShaking(float time = 0f)
        {
            shaking = true;
            shakeTimer = time;
        }

        public void StopShaking()
        {
            shaking = false;
            shakeTimer = 0f;
            if (Shake != Vector2.Zero) SetShake(Vector2.Zero);
        }

        public virtual void OnStaticMoverTrigger(StaticMover sm) { }

        public void DestroyStaticMovers()
        {
            foreach (StaticMover mover in staticMovers.ToArray()) mover.Destroy();
            staticMovers.Clear();
        }

        public void DisableStaticMovers() { foreach (StaticMover mover in staticMovers) mover.Disable(); }
        public void EnableStaticMovers() { foreach (StaticMover mover in staticMovers) mover.Enable(); }

        protected void MoveStaticMovers(Vector2 amount) { foreach (StaticMover mover in staticMovers) mover.Move(amount); }

        public abstract void MoveHExact(int move);
        public abstract void MoveVExact(int move);

        public void MoveH(float moveH) => MoveHExact(TakeMove(moveH, Vector2.UnitX));

        public void MoveV(float moveV) => MoveVExact(TakeMove(moveV, Vector2.UnitY));

        /// <summary>Adds a move along one axis to the remainder and sets that axis's lift speed; returns the whole pixels to move now.</summary>
        private int TakeMove(float amount, Vector2 axis)
        {
            LiftSpeed = LiftSpeed * (Vector2.One - axis) + axis * (Engine.DeltaTime == 0f ? 0f : amount / Engine.DeltaTime);
            movementCounter += axis * amount;
            int move = (int)Math.Round(Vector2.Dot(movementCounter, axis));
            movementCounter -= axis * move;
            return move;
        }

        public void MoveTo(Vector2 position)
        {
            MoveH(position.X - ExactPosition.X);
            MoveV(position.Y - ExactPosition.Y);
        }

        public void MoveTo(Vector2 position, Vector2 liftSpeed)
        {
            MoveTo(position);
            LiftSpeed = liftSpeed;
        }

        public Vector2 ExactPosition => Position + movementCounter;

        /// <summary>
        /// thruDashBlocks is ignored here, so a dash block stops the move like any other solid; in
        /// the game, when it is true, dash blocks in the way are broken and the move carries on.
        /// </summary>
        public bool MoveHCollideSolids(float moveH, bool thruDashBlocks, Action<Vector2, Vector2, Platform> onCollide = null) =>
            MoveCollideSolids(moveH, Vector2.UnitX, onCollide);

        public bool MoveVCollideSolids(float moveV, bool thruDashBlocks, Action<Vector2, Vector2, Platform> onCollide = null) =>
            MoveCollideSolids(moveV, Vector2.UnitY, onCollide);

        /// <summary>Moves a pixel at a time until a solid (or, moving down, a jump-through) is hit; says whether one was.</summary>
        private bool MoveCollideSolids(float amount, Vector2 axis, Action<Vector2, Vector2, Platform> onCollide)
        {
            int move = TakeMove(amount, axis);
            int sign = Math.Sign(move), moved = 0;
            while (move != 0)
            {
                Platform hit = CollideFirst<Solid>(Position + axis * sign);
                if (hit == null && axis.Y > 0f && sign > 0) hit = CollideFirstOutsideJumpThru(Position + Vector2.UnitY);
                if (hit != null)
                {
                    movementCounter *= Vector2.One - axis;
                    onCollide?.Invoke(axis * sign, axis * moved, hit);
                    return true;
                }
                if (axis.X > 0f) MoveHExact(sign);
                else MoveVExact(sign);
                moved += sign;
                move -= sign;
            }
            return false;
        }

        private JumpThru CollideFirstOutsideJumpThru(Vector2 at)
        {
            foreach (Entity e in Scene?.Tracker.GetEntities<JumpThru>() ?? new List<Entity>())
                if (!CollideCheck(e) && CollideCheck(e, at)) return (JumpThru)e;
            return null;
        }

        public bool HasPlayerRider() => GetPlayerRider() != null;

        public abstract Player GetPlayerRider();
    }

    [Tracked(true)]
    public class Solid : Platform
    {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe)
        {
            Collider = new Hitbox(width, height);
        }

        public override Player GetPlayerRider() =>
            HookChain<On.Celeste.Solid.hook_GetPlayerRider, On.Celeste.Solid.orig_GetPlayerRider>.Run(static self => self.orig_GetPlayerRider())(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Player orig_GetPlayerRider()
        {
            Player player = Scene?.Tracker.GetEntity<Player>();
            return player != null && player.IsRiding(this) ? player : null;
        }

        private List<Actor> Riders() =>
            Scene == null ? new List<Actor>() : Scene.Tracker.GetEntities<Actor>().Cast<Actor>().Where(a => a.IsRiding(this)).ToList();

        public override void MoveHExact(int move) => MoveExact(move * Vector2.UnitX);

        public override void MoveVExact(int move) => MoveExact(move * Vector2.UnitY);

        /// <summary>Moves by whole pixels on one axis, carrying its riders and pushing the actors it runs into.</summary>
        private void MoveExact(Vector2 step)
        {
            if (step == Vector2.Zero) return;
            List<Actor> riders = Collidable ? Riders() : new List<Actor>();
            Position += step;
            MoveStaticMovers(step);
            if (!Collidable || Scene == null) return;
            foreach (Actor actor in Scene.Tracker.GetEntities<Actor>().Cast<Actor>().ToList())
            {
                bool pushed = actor.CollideCheck(this);
                if (!actor.AllowPushing || !pushed && !riders.Contains(actor)) continue;
                Collidable = false;
                if (step.X != 0f)
                {
                    int push = step.X > 0f ? (int)(Right - actor.Left) : (int)(Left - actor.Right);
                    actor.MoveHExact(pushed ? push : (int)step.X, pushed ? actor.SquishCallback : null, pushed ? this : null);
                }
                else
                {
                    int push = step.Y > 0f ? (int)(Bottom - actor.Top) : (int)(Top - actor.Bottom);
                    actor.MoveVExact(pushed ? push : (int)step.Y, pushed ? actor.SquishCallback : null, pushed ? this : null);
                }
                Collidable = true;
            }
        }
    }

    [Tracked(true)]
    public class JumpThru : Platform
    {
        public JumpThru(Vector2 position, int width, bool safe) : base(position, safe)
        {
            Collider = new Hitbox(width, 5f);
        }

        public override Player GetPlayerRider() =>
            HookChain<On.Celeste.JumpThru.hook_GetPlayerRider, On.Celeste.JumpThru.orig_GetPlayerRider>.Run(static self => self.orig_GetPlayerRider())(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Player orig_GetPlayerRider()
        {
            Player player = Scene?.Tracker.GetEntity<Player>();
            return player != null && player.IsRiding(this) ? player : null;
        }

        public override void MoveHExact(int move) => Carry(move * Vector2.UnitX);

        public override void MoveVExact(int move) => Carry(move * Vector2.UnitY);

        private void Carry(Vector2 step)
        {
            List<Actor> riders = Scene == null ? new List<Actor>() : Scene.Tracker.GetEntities<Actor>().Cast<Actor>().Where(a => a.IsRiding(this)).ToList();
            Position += step;
            MoveStaticMovers(step);
            foreach (Actor actor in riders)
            {
                actor.MoveHExact((int)step.X);
                actor.MoveVExact((int)step.Y);
            }
        }
    }

    /// <summary>The room's own solid rectangles, drawn as plain blocks.</summary>
    public class SolidTiles : Solid
    {
        /// <summary>
        /// Built from a list of rectangles and filled with one flat colour; the game's SolidTiles
        /// is built from the room's tile grid and draws its tileset.
        /// </summary>
        public SolidTiles(Vector2 position, IEnumerable<Rectangle> rects) : base(position, 0f, 0f, true)
        {
            Collider = new ColliderList(rects.Select(r => (Collider)new Hitbox(r.Width, r.Height, r.X, r.Y)).ToArray());
            Tag = 0;
            Depth = -10000;
        }

        public override void Render()
        {
            foreach (Collider c in ((ColliderList)Collider).colliders) Draw.Rect(c.AbsoluteLeft, c.AbsoluteTop, c.Width, c.Height, new Color(72, 60, 90));
        }
    }

    [Tracked]
    public class StaticMover : Component
    {
        public Func<Solid, bool> SolidChecker;
        public Func<JumpThru, bool> JumpThruChecker;
        public Action<Vector2> OnMove;
        public Action<Vector2> OnShake;
        public Action<Platform> OnAttach;
        public Action OnDisable;
        public Action OnEnable;
        public Platform Platform;

        public StaticMover() : base(false, false) { }

        public bool IsRiding(Platform platform) => platform switch
        {
            Solid solid => SolidChecker != null ? SolidChecker(solid) : Entity.CollideCheck(solid, Entity.Position + Vector2.UnitY),
            JumpThru jumpThru => JumpThruChecker != null && JumpThruChecker(jumpThru),
            _ => false,
        };

        public void Move(Vector2 amount)
        {
            if (OnMove != null) OnMove(amount);
            else Entity.Position += amount;
        }

        public void Shake(Vector2 amount) => OnShake?.Invoke(amount);

        public void TriggerPlatform() => Platform?.OnStaticMoverTrigger(this);

        public void Disable()
        {
            if (OnDisable != null) OnDisable();
            else Entity.Active = Entity.Visible = Entity.Collidable = false;
        }

        public void Enable()
        {
            if (OnEnable != null) OnEnable();
            else Entity.Active = Entity.Visible = Entity.Collidable = true;
        }

        /// <summary>
        /// The entity is always removed here; the game's StaticMover first checks for an OnDestroy
        /// callback and calls that instead when one is set, and this stub has no such field.
        /// </summary>
        public void Destroy()
        {
            Entity.RemoveSelf();
        }

        public override void Removed(Entity entity)
        {
            Platform?.staticMovers.Remove(this);
            Platform = null;
            base.Removed(entity);
        }
    }
}
