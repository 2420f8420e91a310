// Stand-in for the game's player: an Actor driven by the keyboard (Celeste.Input) that runs, jumps,
// falls, dashes, climbs and wall jumps, refills on the ground, enters triggers and dies. Its hooked
// methods run through the On.Celeste.Player chains. Written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using HP = On.Celeste.Player;

namespace Celeste
{
    public enum Facings { Right = 1, Left = -1 }

    [Tracked]
    public class Player : Actor
    {
        public enum IntroTypes { Transition, Respawn }

        /// <summary>
        /// Only these three states exist here, switched by plain assignments to State; the game's
        /// Player runs many more states, such as swimming, boosting and dream dashing, through a
        /// state machine.
        /// </summary>
        public const int StNormal = 0, StClimb = 1, StDash = 2;
        public const float MaxRun = 90f, RunAccel = 1000f, RunReduce = 400f, AirMult = 0.65f;
        public const float Gravity = 900f, MaxFall = 160f, JumpSpeed = -105f, JumpHBoost = 40f, VarJumpTime = 0.2f;
        public const float DashSpeed = 240f, EndDashSpeed = 160f, DashTime = 0.15f, DashCooldown = 0.2f, DashRefillCooldown = 0.1f;
        public const float ClimbMaxStamina = 110f, ClimbUpCost = 100f / 2.2f, ClimbStillCost = 100f / 10f, ClimbJumpCost = 110f / 4f;
        public const float ClimbUpSpeed = -45f, ClimbDownSpeed = 80f, WallJumpHSpeed = 130f, SuperWallJumpSpeed = -160f, SuperWallJumpH = 170f;

        public Vector2 Speed;
        public int Dashes;
        public float Stamina = ClimbMaxStamina;
        public Facings Facing = Facings.Right;
        public bool Dead { get; private set; }
        /// <summary>Gravity and friction in the game's cutscene (dummy) state, which the stand-in doesn't have.</summary>
        public bool DummyGravity = true;
        public bool DummyFriction = true;
        public bool AutoJump;
        public float AutoJumpTimer;
        public Color? OverrideHairColor;
        public Vector2 DashDir;
        public int State;
        public PlayerSprite Sprite;
        public Leader Leader;

        private float dashCooldownTimer;
        private float dashRefillCooldownTimer;
        private float dashTimer;
        private float jumpGraceTimer;
        private float varJumpTimer;
        private float varJumpSpeed;
        private DreamBlock dreamBlock;
        private SoundSource dreamSfxLoop;
        private bool dreamJump;
        private float dreamDashCanEndTimer;
        private bool onGround;
        private readonly HashSet<Trigger> triggersInside = new HashSet<Trigger>();

        public Player(Vector2 position, PlayerSpriteMode spriteMode) : base(Calc.Round(position))
        {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Add(Sprite = new PlayerSprite(spriteMode));
            Add(Leader = new Leader(new Vector2(0f, -8f)));
            Add(dreamSfxLoop = new SoundSource());
            Depth = 0;
        }

        public Level Level => Scene as Level;
        public PlayerInventory Inventory => Level?.Session.Inventory ?? new PlayerInventory();
        public int MaxDashes => Inventory.Dashes;
        public bool CanDash => Input.Dash.Pressed && Dashes > 0 && dashCooldownTimer <= 0f;

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Dashes = MaxDashes;
        }

        public override void Update() => HookChain<HP.hook_Update, HP.orig_Update>.Run(static self => self.orig_Update())(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_Update()
        {
            float dt = Engine.DeltaTime;
            if (dashCooldownTimer > 0f) dashCooldownTimer -= dt;
            if (dashRefillCooldownTimer > 0f) dashRefillCooldownTimer -= dt;
            if (jumpGraceTimer > 0f) jumpGraceTimer -= dt;
            if (varJumpTimer > 0f) varJumpTimer -= dt;
            if (AutoJumpTimer > 0f) AutoJumpTimer -= dt;
            if (dreamDashCanEndTimer > 0f) dreamDashCanEndTimer -= dt;

            onGround = Speed.Y >= 0f && OnGround();
            if (onGround)
            {
                jumpGraceTimer = 0.1f;
                dreamJump = false;
                if (State != StDash)
                {
                    AutoJump = false;
                    if (!Inventory.NoRefills && dashRefillCooldownTimer <= 0f) RefillDash();
                    RefillStamina();
                }
            }

            int moveX = Input.MoveX.Value;
            if (moveX != 0 && State != StClimb && State != StDash) Facing = (Facings)moveX;

            if (State != StDash && CanDash) StartDash();
            else if (State == StDash) DashUpdate();
            else if (State == StClimb) State = ClimbUpdate();
            else NormalUpdate(moveX);

            MoveH(Speed.X * dt, OnCollideH);
            MoveV(Speed.Y * dt, OnCollideV);

            base.Update();
            UpdateTriggers();
            foreach (PlayerCollider pc in Scene.Tracker.GetComponents<PlayerCollider>().Cast<PlayerCollider>().ToList())
            {
                if (Dead || Scene == null) break;
                pc.Check(this);
            }

            if (!Dead && Level != null && Top > Level.Bounds.Bottom + 8) Die(Vector2.Zero);
        }

        private void NormalUpdate(int moveX)
        {
            float dt = Engine.DeltaTime;
            if (Input.Grab.Check && Stamina > 0f && !onGround && CollideCheck<Solid>(Position + Vector2.UnitX * (int)Facing) && Speed.Y >= 0f)
            {
                State = StClimb;
                Speed = Vector2.Zero;
                return;
            }
            float mult = onGround ? 1f : AirMult;
            if (Math.Abs(Speed.X) > MaxRun && Math.Sign(Speed.X) == moveX) Speed.X = Calc.Approach(Speed.X, MaxRun * moveX, RunReduce * mult * dt);
            else Speed.X = Calc.Approach(Speed.X, MaxRun * moveX, RunAccel * mult * dt);
            if (!onGround) Speed.Y = Calc.Approach(Speed.Y, MaxFall, Gravity * dt);
            if (varJumpTimer > 0f)
            {
                if (Input.Jump.Check || AutoJump) Speed.Y = Math.Min(Speed.Y, varJumpSpeed);
                else varJumpTimer = 0f;
            }
            if (Input.Jump.Pressed)
            {
                if (jumpGraceTimer > 0f) Jump();
                else if (CollideCheck<Solid>(Position + Vector2.UnitX * 3f)) WallJump(-1);
                else if (CollideCheck<Solid>(Position - Vector2.UnitX * 3f)) WallJump(1);
            }
        }

        public void Jump()
        {
            Input.Jump.ConsumeBuffer();
            jumpGraceTimer = 0f;
            varJumpTimer = VarJumpTime;
            // No lift boost is added here, so a jump off a moving platform gains none of that
            // platform's speed; the game's Jump adds the platform's lift speed to Speed before it
            // stores varJumpSpeed.
            Speed.X += JumpHBoost * Input.MoveX.Value;
            Speed.Y = JumpSpeed;
            varJumpSpeed = Speed.Y;
            Play(dreamJump ? "event:/char/madeline/jump_dreamblock" : "event:/char/madeline/jump");
        }

        public void WallJump(int dir) => HookChain<HP.hook_WallJump, HP.orig_WallJump>.Run(static (self, dir) => self.orig_WallJump(dir))(this, dir);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_WallJump(int dir)
        {
            Input.Jump.ConsumeBuffer();
            State = StNormal;
            varJumpTimer = VarJumpTime;
            Speed.X = WallJumpHSpeed * dir;
            Speed.Y = JumpSpeed;
            varJumpSpeed = Speed.Y;
            Facing = (Facings)dir;
            Play("event:/char/madeline/jump_wall_" + (dir < 0 ? "left" : "right"));
        }

        public void SuperWallJump(int dir) => HookChain<HP.hook_SuperWallJump, HP.orig_SuperWallJump>.Run(static (self, dir) => self.orig_SuperWallJump(dir))(this, dir);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_SuperWallJump(int dir)
        {
            Input.Jump.ConsumeBuffer();
            State = StNormal;
            varJumpTimer = 0.25f;
            Speed.X = SuperWallJumpH * dir;
            Speed.Y = SuperWallJumpSpeed;
            varJumpSpeed = Speed.Y;
            Play("event:/char/madeline/jump_superwall");
        }

        private void StartDash()
        {
            Input.Dash.ConsumeBuffer();
            Dashes = Math.Max(0, Dashes - 1);
            Vector2 aim = Input.Aim.Value;
            DashDir = aim == Vector2.Zero ? Vector2.UnitX * (int)Facing : Vector2.Normalize(aim);
            Speed = DashDir * DashSpeed;
            dashTimer = DashTime;
            dashCooldownTimer = DashCooldown;
            dashRefillCooldownTimer = DashRefillCooldown;
            State = StDash;
            if (DashDir.X != 0f) Facing = (Facings)Math.Sign(DashDir.X);
            Play("event:/char/madeline/dash_" + (Dashes == 0 ? "red" : "pink") + "_right");
        }

        private void DashUpdate()
        {
            dashTimer -= Engine.DeltaTime;
            Speed = DashDir * DashSpeed;
            if (dashTimer > 0f) return;
            State = StNormal;
            if (DashDir.Y <= 0f) Speed = DashDir * EndDashSpeed;
            if (Speed.Y < 0f) Speed.Y *= 0.75f;
            DashDir = Vector2.Zero;
        }

        public int ClimbUpdate() => HookChain<HP.hook_ClimbUpdate, HP.orig_ClimbUpdate>.Run(static self => self.orig_ClimbUpdate())(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int orig_ClimbUpdate()
        {
            float dt = Engine.DeltaTime;
            int wall = (int)Facing;
            if (!Input.Grab.Check || !CollideCheck<Solid>(Position + Vector2.UnitX * wall)) return StNormal;
            if (Input.Jump.Pressed)
            {
                if (Input.MoveX.Value == -wall) WallJump(-wall);
                else
                {
                    Stamina -= ClimbJumpCost;
                    Jump();
                }
                return StNormal;
            }
            int moveY = Math.Sign(Input.Aim.Value.Y);
            Speed.X = 0f;
            Speed.Y = moveY < 0 ? ClimbUpSpeed : moveY > 0 ? ClimbDownSpeed : 0f;
            Stamina -= (moveY < 0 ? ClimbUpCost : moveY == 0 ? ClimbStillCost : 0f) * dt;
            if (Stamina <= 0f)
            {
                Stamina = 0f;
                return StNormal;
            }
            return StClimb;
        }

        public void OnCollideH(CollisionData data) => HookChain<HP.hook_OnCollideH, HP.orig_OnCollideH>.Run(static (self, data) => self.orig_OnCollideH(data))(this, data);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_OnCollideH(CollisionData data)
        {
            if (State == StDash && data.Hit?.OnDashCollide != null && data.Direction.X == Math.Sign(DashDir.X))
            {
                DashCollisionResults result = data.Hit.OnDashCollide(this, data.Direction);
                if (result == DashCollisionResults.Rebound) { Speed = new Vector2(-Math.Sign(DashDir.X) * 120f, -120f); State = StNormal; DashDir = Vector2.Zero; return; }
                if (result == DashCollisionResults.Ignore) return;
            }
            Speed.X = 0f;
        }

        public void OnCollideV(CollisionData data) => HookChain<HP.hook_OnCollideV, HP.orig_OnCollideV>.Run(static (self, data) => self.orig_OnCollideV(data))(this, data);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_OnCollideV(CollisionData data)
        {
            if (State == StDash && data.Hit?.OnDashCollide != null && data.Direction.Y == Math.Sign(DashDir.Y))
            {
                DashCollisionResults result = data.Hit.OnDashCollide(this, data.Direction);
                if (result == DashCollisionResults.Rebound) { Speed = new Vector2(0f, -Math.Sign(DashDir.Y) * 120f); State = StNormal; DashDir = Vector2.Zero; return; }
                if (result == DashCollisionResults.Ignore) return;
            }
            if (Speed.Y > 0f) varJumpTimer = 0f;
            Speed.Y = 0f;
        }

        private void UpdateTriggers()
        {
            if (Scene == null) return;
            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().Cast<Trigger>().ToList())
            {
                if (CollideCheck(trigger))
                {
                    if (triggersInside.Add(trigger))
                    {
                        trigger.OnEnter(this);
                    }
                    trigger.OnStay(this);
                }
                else if (triggersInside.Remove(trigger))
                {
                    trigger.OnLeave(this);
                }
            }
            triggersInside.RemoveWhere(t => t.Scene != Scene);
        }

        public bool UseRefill(bool twoDashes) => HookChain<HP.hook_UseRefill, HP.orig_UseRefill>.Run(static (self, two) => self.orig_UseRefill(two))(this, twoDashes);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool orig_UseRefill(bool twoDashes)
        {
            int amount = twoDashes ? 2 : MaxDashes;
            if (Dashes < amount || Stamina < 20f)
            {
                Dashes = Math.Max(Dashes, amount);
                RefillStamina();
                return true;
            }
            return false;
        }

        public bool RefillDash()
        {
            if (Dashes >= MaxDashes) return false;
            Dashes = MaxDashes;
            return true;
        }

        public void RefillStamina() => HookChain<HP.hook_RefillStamina, HP.orig_RefillStamina>.Run(static self => self.orig_RefillStamina())(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_RefillStamina() => Stamina = ClimbMaxStamina;

        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            HookChain<HP.hook_Die, HP.orig_Die>.Run(static (self, d, e, r) => self.orig_Die(d, e, r))(this, direction, evenIfInvincible, registerDeathInStats);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerDeadBody orig_Die(Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            // evenIfInvincible and registerDeathInStats are ignored here, so every first call
            // kills; the game skips the death under its invincibility assist unless
            // evenIfInvincible is set, and counts the death in the session only when
            // registerDeathInStats is set.
            if (Dead || Scene == null) return null;
            Dead = true;
            Speed = Vector2.Zero;
            Play("event:/char/madeline/death");
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            Scene.Add(body);
            Scene.Remove(this);
            return body;
        }

        public override void Render() => HookChain<HP.hook_Render, HP.orig_Render>.Run(static self => self.orig_Render())(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_Render()
        {
            // Only a flat rectangle in the hair colour is drawn, not the game's sprite and hair.
            // The colour switches from the normal hair colour to the no-dash colour once Dashes
            // reaches zero.
            Color hair = OverrideHairColor ?? (Dashes > 0 ? new Color(172, 50, 50) : new Color(68, 183, 255));
            Draw.Rect(Left, Top, Width, Height, hair);
            base.Render();
        }

        public EventInstance Play(string sound, string param = null, float value = 0f) => Audio.Play(sound, Center, param, value);

        private void Loop(SoundSource sfx, string sound) => sfx.Play(sound);

        private void Stop(SoundSource sfx) => sfx.Stop();
    }

    public class PlayerDeadBody : Entity
    {
        private float timer = 1f;

        /// <summary>
        /// The player and direction are used only for the start position, so the body stays where
        /// the player died; the game's dead body is knocked in that direction before its death
        /// effect plays.
        /// </summary>
        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position)
        {
            Depth = -1000000;
        }

        public override void Update()
        {
            base.Update();
            timer -= Engine.DeltaTime;
            if (timer > 0f) return;
            RemoveSelf();
            SceneAs<Level>()?.Reload();
        }

        public override void Render() => Draw.Rect(X - 4f, Y - 11f, 8f, 11f, Color.White * Math.Max(0f, timer));
    }
}
