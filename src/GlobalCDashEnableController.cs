/*
 * Lets the player charge and fire a straight-line dash with a bound key in any room of a map, once
 * a session flag is set. Hooks on Level.LoadLevel, Player.Update and Player.UseRefill find or
 * create one controller per level. Controllers are kept in a static map and built from the first
 * controller placement found anywhere in the map data. The controller's Update runs a small state
 * machine: idle, then charging while the key is held, then superdashing after a full charge is
 * released. Jump, solids, NoCrystalField entities, death or the flag turning off each drop it back
 * to idle. While it is charging or superdashing, the Player.Update hook freezes the player's own
 * movement and zeroes horizontal input. After a launch, charging stays locked until the player
 * lands or uses a refill.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;
using FMOD.Studio;

namespace Celeste.Mod.DsidesHelper
{
    [Tracked]
    [CustomEntity("DsidesHelper/GlobalCDashEnableController")]
    public class GlobalCDashEnableController : Entity
    {
        /// <summary>
        /// Radius of the circle drawn at full charge and throughout the superdash.
        /// </summary>
        private const float MaxChargeRadius = 24f;
        /// <summary>
        /// Progress gained per second; the charge fills from 0 to 1 in 1/1.15 s, about 0.87 s.
        /// </summary>
        private const float ChargeRate = 1.15f;
        /// <summary>
        /// Launch speed in pixels per second, before any decay.
        /// </summary>
        private const float LaunchSpeed = 400f;
        private const string DefaultFlagName = "GlobalCDashEnabled";
        private readonly string flagName;
        private float chargeProgress;
        private bool charging;
        private bool superdashing;
        /// <summary>
        /// Set at launch. It blocks a new charge until the player is on the ground outside the
        /// refill check, or uses a refill. ResetState does not clear it.
        /// </summary>
        private bool chargeLockedUntilGround;
        private bool chargeSfxPlayed;
        /// <summary>
        /// Fallback hair color for ResetState, used when OriginalHairColors has no entry for the
        /// player.
        /// </summary>
        private Color? previousHairColor;
        private bool previousDummyGravity;
        public static readonly Color ChargeHairColor = new Color(171, 96, 255);
        /// <summary>
        /// Velocity of the current superdash, decayed each Update. The Player.Update hook also
        /// forces player.Speed to this value.
        /// </summary>
        private Vector2 launchVelocity;
        private bool hasCapturedMoveX;
        private int previousMoveXValue;
        private EventInstance airLoopInstance;
        /// <summary>
        /// One controller per Level; entries are dropped in Removed and SceneEnd.
        /// </summary>
        private static readonly Dictionary<Level, GlobalCDashEnableController> ControllersByLevel = new Dictionary<Level, GlobalCDashEnableController>();
        /// <summary>
        /// Hair override the player had before charging began, keyed by player. ResetState restores
        /// it and removes the entry.
        /// </summary>
        private static readonly Dictionary<Player, Color?> OriginalHairColors = new Dictionary<Player, Color?>();

        /// <summary>
        /// Without these hooks, no controller is created on level load, player movement is not
        /// frozen during a charge, and refills do not clear the launch lock.
        /// </summary>
        public static void Load()
        {
            On.Celeste.Level.LoadLevel += Level_LoadLevel;
            On.Celeste.Player.Update += Player_Update;
            On.Celeste.Player.UseRefill += Player_UseRefill;
        }

        public static void Unload()
        {
            On.Celeste.Level.LoadLevel -= Level_LoadLevel;
            On.Celeste.Player.Update -= Player_Update;
            On.Celeste.Player.UseRefill -= Player_UseRefill;
        }

        private static void Level_LoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            // Runs after orig, so the level is loaded before a controller is looked up or added.
            orig(self, playerIntro, isFromLoader);
            EnsureController(self);
        }

        private static void Player_Update(On.Celeste.Player.orig_Update orig, Player self)
        {
            Level level = self.Scene as Level;
            GlobalCDashEnableController controller = level != null ? GetController(level) : null;
            // blockInput is evaluated before orig, so the lock applies for the whole of this
            // player update.
            bool blockInput = controller != null && (controller.charging || controller.superdashing);
            bool levelTransitioning = level?.Transitioning ?? false;
            Vector2 lockedPosition = self.Position;

            if (blockInput && Input.MoveX != null)
            {
                Input.MoveX.Value = 0;
            }

            orig(self);

            if (controller != null)
            {
                // A death during the frame ends any charge or dash and skips the position lock.
                if (self.Dead)
                {
                    controller.ResetState();
                    return;
                }
                else
                {
                    // The air-loop sound is stopped whenever the player updates without a
                    // superdash running.
                    if (!controller.superdashing)
                    {
                        controller.StopAirLoop();
                    }
                }
            }

            if (blockInput && !levelTransitioning)
            {
                // Restoring the position from before orig cancels any movement from the player's
                // own update. During a superdash, the controller's Update moves the player
                // directly instead. This step is skipped while the level is transitioning.
                self.Position = lockedPosition;
                self.DummyGravity = false;

                if (controller.charging)
                {
                    self.Speed = Vector2.Zero;
                }
                else if (controller.superdashing)
                {
                    self.Speed = controller.launchVelocity;
                }
            }
        }

        private static bool Player_UseRefill(On.Celeste.Player.orig_UseRefill orig, Player self, bool twoDashes)
        {
            Level level = self.Scene as Level;
            GlobalCDashEnableController controller = level != null ? GetController(level) : null;
            bool result = orig(self, twoDashes);

            // A refill that orig refused still counts as used while the post-launch lock is on, so
            // touching one re-enables charging.
            if (!result && controller != null && controller.chargeLockedUntilGround)
            {
                result = true;
            }

            // Any refill that counts as used clears the lock.
            if (result && controller != null)
            {
                controller.chargeLockedUntilGround = false;
            }

            return result;
        }

        /// <summary>
        /// Looks in the static cache first, then in the level's tracker, caching a hit there, and
        /// only then tries to create a controller.
        /// </summary>
        private static GlobalCDashEnableController GetController(Level level)
        {
            if (level == null)
            {
                return null;
            }

            if (ControllersByLevel.TryGetValue(level, out GlobalCDashEnableController controller) && controller != null)
            {
                return controller;
            }

            if (level.Tracker.IsEntityTracked<GlobalCDashEnableController>())
            {
                var entities = level.Tracker.GetEntities<GlobalCDashEnableController>();
                if (entities.Count > 0 && entities[0] is GlobalCDashEnableController found)
                {
                    ControllersByLevel[level] = found;
                    return found;
                }
            }

            return EnsureController(level);
        }

        private static GlobalCDashEnableController EnsureController(Level level)
        {
            // No controller is made during a room transition or without map data. Callers then get
            // null and skip their controller logic for that call.
            if (level == null || level.Transitioning || level.Session?.MapData == null)
            {
                return null;
            }

            if (ControllersByLevel.TryGetValue(level, out GlobalCDashEnableController existing) && existing != null)
            {
                return existing;
            }

            EntityData data = FindControllerData(level);

            if (data == null)
            {
                return null;
            }

            // The offset has no effect on behaviour: Update never reads Position, and Render draws
            // around the player.
            GlobalCDashEnableController controller = new GlobalCDashEnableController(data, Vector2.Zero);
            ControllersByLevel[level] = controller;
            level.Add(controller);
            // UpdateLists makes the new entity and its tracker entry available at once, rather
            // than on the next list update.
            level.Entities.UpdateLists();

            return controller;
        }

        /// <summary>
        /// Scans every room of the map in order and returns the first matching entity. One
        /// placement anywhere therefore enables the controller map-wide, and its Flag attribute is
        /// the one used.
        /// </summary>
        private static EntityData FindControllerData(Level level)
        {
            if (level?.Session?.MapData?.Levels == null)
            {
                return null;
            }

            foreach (LevelData levelData in level.Session.MapData.Levels)
            {
                if (levelData?.Entities == null)
                {
                    continue;
                }

                foreach (EntityData entity in levelData.Entities)
                {
                    if (entity != null && entity.Name == "DsidesHelper/GlobalCDashEnableController")
                    {
                        return entity;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True if the player's collider overlaps the collider of any tracked NoCrystalField; false
        /// when there is no level or no player collider.
        /// </summary>
        private static bool IsPlayerInNoCrystalField(Player player)
        {
            Level level = player?.Scene as Level;
            if (level == null)
            {
                return false;
            }

            if (player.Collider == null)
            {
                return false;
            }

            foreach (NoCrystalField noCrystal in level.Tracker.GetEntities<NoCrystalField>())
            {
                if (noCrystal.Collider != null && player.Collider.Collide(noCrystal.Collider))
                {
                    return true;
                }
            }

            return false;
        }

        public GlobalCDashEnableController(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            // Name of the session flag that must be set for charging to work.
            flagName = data.Attr("Flag", DefaultFlagName);
            // Global and Persistent keep the entity alive across room loads. TransitionUpdate lets
            // Update run during transitions, where it returns at once.
            Tag = Tags.Global | Tags.Persistent | Tags.TransitionUpdate;
            Depth = -10000;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // If another controller is tracked first, this one removes itself, so a placed
            // controller and one created by EnsureController do not both run.
            if (scene.Tracker.GetEntity<GlobalCDashEnableController>() != this)
            {
                RemoveSelf();
            }
        }

        public override void Update()
        {
            base.Update();

            Level level = Scene as Level;
            if (level == null)
            {
                return;
            }

            if (level.Transitioning)
            {
                return;
            }

            // With the flag off or unnamed, any charge or dash is cancelled on every frame.
            if (string.IsNullOrEmpty(flagName) || !level.Session.GetFlag(flagName))
            {
                ResetState();
                return;
            }

            Player player = level.Tracker.GetEntity<Player>();
            if (player == null || player.Dead)
            {
                ResetState();
                return;
            }

            bool inRefill = RefillCancel.InNoCDashRefill(player);
            bool inNoCrystalField = IsPlayerInNoCrystalField(player);

            // Touching a NoCrystalField cancels an active charge or dash, and the check below also
            // stops a new one from starting.
            if (inNoCrystalField && (superdashing || charging))
            {
                ResetState();
            }

            // Landing clears the launch lock, but only when idle and not in the state that
            // InNoCDashRefill reports.
            if (chargeLockedUntilGround && !superdashing && !charging && !inRefill && player.OnGround())
            {
                chargeLockedUntilGround = false;
            }

            // Each frame runs exactly one of the superdash step, the charge step or a charge
            // start, in that priority.
            if (superdashing)
            {
                UpdateSuperdash(player);
                return;
            }

            if (charging)
            {
                UpdateCharging(player);
                return;
            }

            if (!chargeLockedUntilGround && !inNoCrystalField && IsKeyHeld())
            {
                BeginCharging(player);
            }
        }

        public override void Render()
        {
            base.Render();

            Level level = Scene as Level;
            if (level == null)
            {
                return;
            }

            Player player = level.Tracker.GetEntity<Player>();
            if (player == null)
            {
                return;
            }

            // Example: at chargeProgress 0.5 the radius is 0.35 + 0.5 × 23.65 = 12.175 px.
            float radius = charging
                ? MathHelper.Lerp(0.35f, MaxChargeRadius, chargeProgress)
                : (superdashing ? MaxChargeRadius : 0f);

            if (radius <= 0f)
            {
                return;
            }

            Color color = new Color(216, 104, 255) * 0.65f;
            Draw.Circle(player.Center, radius, color, 1.5f, 20);
        }

        public override void Removed(Scene scene)
        {
            // Scene is still set at this point, which is why base.Removed runs last.
            if (Scene is Level level)
            {
                ControllersByLevel.Remove(level);
            }

            ResetState();
            base.Removed(scene);
        }

        public override void SceneEnd(Scene scene)
        {
            if (scene is Level level)
            {
                ControllersByLevel.Remove(level);
            }

            ResetState();
            base.SceneEnd(scene);
        }

        /// <summary>
        /// Saves the hair and gravity state, locks horizontal input and stops the player;
        /// ResetState puts the saved values back.
        /// </summary>
        private void BeginCharging(Player player)
        {
            if (charging || superdashing || player.Dead)
            {
                return;
            }

            charging = true;
            chargeProgress = 0f;
            chargeSfxPlayed = false;
            launchVelocity = Vector2.Zero;

            if (!OriginalHairColors.ContainsKey(player))
            {
                OriginalHairColors[player] = player.OverrideHairColor;
            }

            previousHairColor = OriginalHairColors[player];
            previousDummyGravity = player.DummyGravity;
            CaptureMoveXLock();
            player.OverrideHairColor = ChargeHairColor;
            player.DummyGravity = false;
            player.Speed.X = 0f;
            player.Speed.Y = 0f;
        }

        /// <summary>
        /// Player state is restored only if a charge or dash was active. The fields, the input lock
        /// and the sound are cleared in every case. chargeLockedUntilGround is left alone, so a
        /// dash that was cut short still needs a landing or a refill.
        /// </summary>
        private void ResetState()
        {
            Player player = null;
            if (Scene is Level level)
            {
                player = level.Tracker.GetEntity<Player>();
            }

            if (player != null && (charging || superdashing))
            {
                // The entry in OriginalHairColors is preferred and then removed; previousHairColor
                // is the fallback.
                if (OriginalHairColors.TryGetValue(player, out Color? originalHair))
                {
                    player.OverrideHairColor = originalHair;
                    OriginalHairColors.Remove(player);
                }
                else
                {
                    player.OverrideHairColor = previousHairColor;
                }

                player.DummyGravity = previousDummyGravity;
            }

            ReleaseMoveXLock();
            charging = false;
            superdashing = false;
            chargeProgress = 0f;
            chargeSfxPlayed = false;
            launchVelocity = Vector2.Zero;
            previousHairColor = null;
            previousDummyGravity = false;
            StopAirLoop();
        }

        private void StopAirLoop()
        {
            if (airLoopInstance != null)
            {
                Audio.Stop(airLoopInstance, false);
                airLoopInstance = null;
            }
        }

        private void UpdateCharging(Player player)
        {
            // Jump cancels the charge without launching.
            if (Input.Jump.Pressed)
            {
                ResetState();
                return;
            }

            // Releasing the key launches only at full charge; an earlier release just cancels.
            if (!IsKeyHeld())
            {
                if (chargeProgress >= 1f)
                {
                    Launch(player);
                }
                else
                {
                    ResetState();
                }
                return;
            }

            // Example: at 60 fps each frame adds 1.15/60 ≈ 0.0192, so the charge fills in 53
            // frames.
            chargeProgress = Math.Min(1f, chargeProgress + ChargeRate * Engine.DeltaTime);
            player.Speed.X = 0f;
            player.Speed.Y = 0f;
            if (Input.MoveX != null)
            {
                Input.MoveX.Value = 0;
            }
            player.DummyGravity = false;

            // The charge sound plays once per charge; BeginCharging and ResetState clear
            // chargeSfxPlayed.
            if (!chargeSfxPlayed)
            {
                Audio.Play("event:/Cdashchargeup", player.Position);
                chargeSfxPlayed = true;
            }
        }

        private void UpdateSuperdash(Player player)
        {
            if (Input.Jump.Pressed)
            {
                ResetState();
                return;
            }

            // The player is moved by hand, one step ahead. If the next position overlaps a Solid,
            // the dash ends in place instead of moving.
            Vector2 displacement = launchVelocity * Engine.DeltaTime;
            if (displacement != Vector2.Zero && player.CollideCheck<Solid>(player.Position + displacement))
            {
                launchVelocity = Vector2.Zero;
                ResetState();
                return;
            }

            player.Position += displacement;
            player.Speed = launchVelocity;
            player.Speed.Y = launchVelocity.Y;
            // Decay is applied per Update call and is not scaled by time. From 400 px/s the speed
            // falls to 1 after about 1196 calls (400 × 0.995^n ≤ 1), close to 20 s at 60 fps,
            // unless a wall or a jump ends the dash first.
            launchVelocity *= 0.995f;

            if (launchVelocity.LengthSquared() <= 1f)
            {
                ResetState();
                return;
            }

            player.DummyGravity = false;
        }

        /// <summary>
        /// Hands over from charging to superdashing and sets the lock, so another charge needs a
        /// landing or a refill. The captured horizontal input is released here, but the
        /// Player.Update hook keeps zeroing it until the dash ends.
        /// </summary>
        private void Launch(Player player)
        {
            charging = false;
            superdashing = true;
            chargeLockedUntilGround = true;
            chargeProgress = 1f;

            Vector2 direction = GetLaunchDirection(player);
            if (direction == Vector2.Zero)
            {
                direction = player.Facing == Facings.Right ? Vector2.UnitX : -Vector2.UnitX;
            }

            launchVelocity = direction * LaunchSpeed;
            ReleaseMoveXLock();
            player.Speed = launchVelocity;
            player.DummyGravity = false;
            player.OverrideHairColor = ChargeHairColor;
            Audio.Play("event:/Cdashtakeoff", player.Position);
            StopAirLoop();
            // Any earlier air loop is stopped before a new one starts, so only one instance is
            // tracked.
            airLoopInstance = Audio.Loop("event:/Cdashairloop", player.Position);
        }

        /// <summary>
        /// Aim input wins, then the player's current speed, then facing. The result is a unit
        /// vector, so diagonal launches have the same 400 px/s speed.
        /// </summary>
        private Vector2 GetLaunchDirection(Player player)
        {
            Vector2 aim = Input.Aim.Value;
            if (aim != Vector2.Zero)
            {
                return Calc.SafeNormalize(aim);
            }

            if (player.Speed != Vector2.Zero)
            {
                return Calc.SafeNormalize(player.Speed);
            }

            return player.Facing == Facings.Right ? Vector2.UnitX : -Vector2.UnitX;
        }

        private bool IsKeyHeld()
        {
            // Only the mod setting's GlobalCDashKey binding is read; missing settings count as not
            // held.
            if (DsideshelperModule.Settings?.GlobalCDashKey?.Check == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the current horizontal input so ReleaseMoveXLock can put it back, then zeroes it.
        /// </summary>
        private void CaptureMoveXLock()
        {
            if (Input.MoveX != null)
            {
                previousMoveXValue = Input.MoveX.Value;
                hasCapturedMoveX = true;
                Input.MoveX.Value = 0;
            }
        }

        private void ReleaseMoveXLock()
        {
            // Restores only what CaptureMoveXLock stored; without a capture, the call just clears
            // the saved value.
            if (hasCapturedMoveX && Input.MoveX != null)
            {
                Input.MoveX.Value = previousMoveXValue;
            }

            hasCapturedMoveX = false;
            previousMoveXValue = 0;
        }
    }
}
