/*
 * Runs a tile-textured solid block through a sequence of movement operations read from map data.
 * Each operation gives a velocity, an optional shake before and after the move, and whether the
 * player must ride the block to start it. Update steps the state machine Waiting, BeforeShake,
 * Fall, AfterShake and back to Waiting. It advances to the next operation after each impact, and
 * what happens after the last one depends on the configured end behavior. Other code can pause the
 * block for a two-stage portal teleport (BeginPortalTeleport) or relaunch it directly
 * (LaunchThroughPortal). A block that leaves the level either wraps to the opposite edge or is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.DsidesHelper;
using Monocle;

namespace Celeste.Mod.DsidesHelper {
    /// <summary>
    /// Registers the entity with Everest under this name, so level data using it is built through
    /// the (EntityData, Vector2, EntityID) constructor.
    /// </summary>
    [CustomEntity("DsidesHelper/CustomFallingBlock")]
    public class CustomFallingBlock : Solid {
        /// <summary>
        /// One step of the movement sequence: the velocity to approach while falling, whether the
        /// player must ride the block to start it, and the shake time used both before the move and
        /// after its impact.
        /// </summary>
        private struct MovementOperator {
            public Vector2 speed;
            public bool needsTrigger;
            public float shakeTime;
        }
        /// <summary>
        /// Teleport stages: the block is held at the source for one wait, then at the destination
        /// for a second wait of the same length, and then launched.
        /// </summary>
        private enum PortalTeleportPhase {
            None,
            WaitingOnSource,
            WaitingOnDestination
        }

        private readonly char tile;
        private readonly char fallTile;
        internal TileGrid tiles;
        internal TileGrid fallTiles;
        private States state;
        private bool thruDashBlocks;
        private bool affectedBySpring;
        private float springLaunchMultiplier;
        private Vector2 speed;
        private String shakeSFX;
        private String impactSFX;
        /// <summary>
        /// Once set, Update stops after base.Update. Components such as the removal and shatter
        /// alarms still tick, but the state machine no longer runs.
        /// </summary>
        private bool @lock;
        private PortalTeleportPhase portalTeleportPhase;
        private float portalWaitTimer;
        private float portalTeleportCooldownTimer;
        private float portalWaitDuration;
        private Vector2 portalDestination;
        private Vector2 portalLaunchDirection;
        private Matrix portalLaunchTransform;
        private bool portalRedirectDirection;
        private float portalSpeedMultiplier;
        private Holdable holdable;
        private float shakeTimer;
        /// <summary>
        /// Set by the first StartFalling. Until then, firstTrigger (when present) decides whether
        /// riding is required, instead of the active operation's flag.
        /// </summary>
        private Boolean triggered;
        /// <summary>
        /// Index of the active operation. AdvanceOperator moves it forward and applies the end
        /// behavior after the last entry.
        /// </summary>
        private int triggerIndex;
        /// <summary>
        /// Stays null when the attribute is empty or not a boolean, so the first operation's own
        /// needsTrigger applies.
        /// </summary>
        private bool? firstTrigger;
        private MovementOperator[] movementOperators;
        private EndBehavior endBehavior;
        private readonly Wraparound wraparound;
        private bool phaseThroughEverything;

        internal Vector2 Speed {
            get { return speed; }
            set { speed = value; }
        }

        /// <summary>
        /// The launch speed keeps the current magnitude, falling back to the active operation's
        /// magnitude and then to 160. For example, a block at rest with operation (0,180),
        /// multiplier 1.5 and direction (1,0) leaves at (270,0). A zero direction changes nothing.
        /// </summary>
        internal void LaunchThroughPortal(Vector2 direction, Matrix portalTransform, bool redirectFallingDirection, float speedMultiplier) {
            if (direction == Vector2.Zero) {
                return;
            }

            float launchSpeed = speed.Length();
            if (launchSpeed <= 0f && triggerIndex >= 0 && triggerIndex < movementOperators.Length) {
                launchSpeed = movementOperators[triggerIndex].speed.Length();
            }
            if (launchSpeed <= 0f) {
                launchSpeed = 160f;
            }
            launchSpeed *= speedMultiplier;

            Vector2 launchVelocity = CleanVector(direction * launchSpeed);
            // Without redirecting, the Fall state keeps approaching the old operation's velocity
            // at 500 px/s² and gradually turns the block back. Rewriting the operation makes the
            // new velocity the target.
            if (redirectFallingDirection && triggerIndex >= 0 && triggerIndex < movementOperators.Length) {
                MovementOperator op = movementOperators[triggerIndex];
                op.speed = launchVelocity;
                movementOperators[triggerIndex] = op;
            }

            speed = launchVelocity;
            LiftSpeed = Vector2.Transform(LiftSpeed, portalTransform);
            if (state != States.Fall) {
                state = States.Fall;
            }
        }

        /// <summary>
        /// Update finishes the teleport, not this call. The raw wait goes into the timer, so a zero
        /// or negative wait advances on the next frame. The divisor is clamped to 0.01 so Render's
        /// fade never divides by zero.
        /// </summary>
        internal void BeginPortalTeleport(Vector2 sourcePosition, Vector2 destinationPosition, Vector2 direction, Matrix portalTransform, bool redirectFallingDirection, float speedMultiplier, float waitDuration) {
            portalTeleportPhase = PortalTeleportPhase.WaitingOnSource;
            portalWaitTimer = waitDuration;
            portalWaitDuration = Math.Max(waitDuration, 0.01f);
            portalTeleportCooldownTimer = 0f;
            portalDestination = destinationPosition;
            portalLaunchDirection = direction;
            portalLaunchTransform = portalTransform;
            portalRedirectDirection = redirectFallingDirection;
            portalSpeedMultiplier = speedMultiplier;

            MoveTo(sourcePosition);
            speed = Vector2.Zero;
        }

        private MovementOperator ActiveOperator => movementOperators[triggerIndex];

        /// <summary>
        /// Tile grids are generated under a temporarily pushed random seed and popped afterward, so
        /// autotiling does not consume the level's shared random sequence beyond one draw.
        /// </summary>
        public CustomFallingBlock(EntityData data, Vector2 offset, EntityID id)
            : base(data.Position + offset, data.Width, data.Height, data.Bool("safe", false)) {
            tile = data.Char("tiletype", '3');
            fallTile = data.Char("fallTiletype", '\0');
            Calc.PushRandom(Calc.Random.Next());
            Add(tiles = GFX.FGAutotiler.GenerateBox(tile, (int) Width / 8, (int) Height / 8).TileGrid);
            if (fallTile != '\0') {
                Add(fallTiles = GFX.FGAutotiler.GenerateBox(fallTile, (int) Width / 8, (int) Height / 8).TileGrid);
                // The alternate tile grid is created fully transparent and only drawn over the
                // normal tiles when its alpha is raised.
                fallTiles.Alpha = 0.0f;
            }
            Calc.PopRandom();
            state = States.Waiting;
            Add(new LightOcclude());
            Add(new TileInterceptor(tiles, highPriority: false));
            SurfaceSoundIndex = SurfaceIndex.TileToIndex[tile];
            Depth = data.Int("Depth", -9000);
            if (bool.TryParse(data.Attr("firstTrigger", ""), out var triggerValue)) {
                firstTrigger = triggerValue;
            }
            thruDashBlocks = data.Bool("thruDashBlocks", true);
            affectedBySpring = data.Bool("affectedBySpring", false);
            springLaunchMultiplier = data.Float("springLaunchMultiplier", 1f);
            phaseThroughEverything = data.Bool("phaseThroughEverything", false);
            endBehavior = data.Enum("finalBehavior", EndBehavior.RepeatLast);
            wraparound = data.Enum("wraparound", Wraparound.None);
            shakeSFX = data.Attr("shakeSFX", "event:/game/general/fallblock_shake");
            impactSFX = data.Attr("impactSFX", "event:/game/general/fallblock_impact");
            Add(holdable = new Holdable() {
                OnHitSpring = HitSpring
            });
            var operatorSequence = data.Attr("operations", "270,180,0.4,true");
            // An empty or whitespace attribute falls back to the same single downward operation as
            // the default.
            if (string.IsNullOrWhiteSpace(operatorSequence)) {
                operatorSequence = "270,180,0.4,true";
            }

            movementOperators = ParseMovementOperators(operatorSequence, id);
        }

        /// <summary>
        /// Input is "angle,speed,shakeTime,needsTrigger" entries separated by '|', for example
        /// "270,180,0.4,true|0,90,0,false". Numbers use invariant culture, so '.' is the decimal
        /// mark. Malformed entries are logged and skipped. If none survive, a single downward
        /// operation at 180 with no shake that needs a trigger is used.
        /// </summary>
        private static MovementOperator[] ParseMovementOperators(string input, EntityID id) {
            List<MovementOperator> operators = new List<MovementOperator>();
            foreach (string rawOperator in input.Split('|')) {
                if (string.IsNullOrWhiteSpace(rawOperator)) {
                    continue;
                }

                string[] parts = rawOperator.Split(',');
                if (parts.Length != 4 || !float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float angleDegrees) || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float speedMagnitude) || !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float shakeTime) || !bool.TryParse(parts[3].Trim(), out bool needsTrigger)) {
                    Logger.Log(LogLevel.Warn, "CustomFallingBlock", $"CustomFallingBlock in room {id.Level} ID {id.ID} has invalid `operations` entry: {rawOperator}");
                    continue;
                }

                // The angle is negated because screen Y points down. For 270°, the radians are
                // -270°, cos gives a near-zero X and sin gives 1, so the speed becomes (≈0, 180),
                // straight down. CleanVector then zeroes the leftover X.
                Vector2 speed = Calc.AngleToVector(-angleDegrees * 0.0174532924f, speedMagnitude);
                operators.Add(new MovementOperator() {
                    speed = CleanVector(speed),
                    needsTrigger = needsTrigger,
                    shakeTime = shakeTime
                });
            }

            if (operators.Count == 0) {
                // -4.712389 rad is -270°, the same straight-down direction the default string
                // produces.
                operators.Add(new MovementOperator() {
                    speed = CleanVector(Calc.AngleToVector(-4.712389f, 180f)),
                    needsTrigger = true,
                    shakeTime = 0f
                });
            }

            return operators.ToArray();
        }

        /// <summary>
        /// Snaps float residue from cos/sin to exactly zero. A pure vertical move then skips
        /// horizontal movement and collision, wraparound ignores that axis, and no sub-pixel drift
        /// builds up.
        /// </summary>
        private static Vector2 CleanVector(Vector2 v) {
            if (Math.Abs(v.X) < 0.01f) {
                v.X = 0f;
            }

            if (Math.Abs(v.Y) < 0.01f) {
                v.Y = 0f;
            }

            return v;
        }

        public override void Update() {
            // While teleporting, the whole update is replaced: no base.Update, no shaking and no
            // state machine. The source wait ends with a jump to the destination. The destination
            // wait ends with the launch and a 0.1 s cooldown that IsPortalTeleportBlocked reports.
            if (portalTeleportPhase != PortalTeleportPhase.None) {
                portalWaitTimer -= Engine.DeltaTime;
                if (portalWaitTimer <= 0f) {
                    if (portalTeleportPhase == PortalTeleportPhase.WaitingOnSource) {
                        portalTeleportPhase = PortalTeleportPhase.WaitingOnDestination;
                        portalWaitTimer = portalWaitDuration;
                        MoveTo(portalDestination);
                    } else {
                        portalTeleportPhase = PortalTeleportPhase.None;
                        LaunchThroughPortal(portalLaunchDirection, portalLaunchTransform, portalRedirectDirection, portalSpeedMultiplier);
                        portalTeleportCooldownTimer = 0.1f;
                    }
                }
                return;
            }

            if (portalTeleportCooldownTimer > 0f) {
                portalTeleportCooldownTimer -= Engine.DeltaTime;
            }

            // This runs even when locked, so the alarms added on removal or shatter still count
            // down.
            base.Update();
            if (@lock) {
                return;
            }

            if (shakeTimer > 0.0) {
                shakeTimer -= Engine.DeltaTime;
            }
            // Before the first trigger, firstTrigger overrides the active operation's flag if it
            // was set. Afterward, each operation's own flag decides.
            bool needTriggerToFall = triggered ? ActiveOperator.needsTrigger : (firstTrigger ?? ActiveOperator.needsTrigger);
            switch (state) {
                case States.Waiting:
                    // Zeroing speed here makes each fall start from rest, which is also what lets
                    // the Fall state detect its first frame.
                    speed = Vector2.Zero;
                    if (needTriggerToFall && !HasPlayerRider()) {
                        break;
                    }
                    StartFalling();
                    break;

                case States.BeforeShake:
                    if (shakeTimer <= 0.0) {
                        StopShaking();
                        state = States.Fall;
                    }
                    break;

                case States.Fall:
                    // Speed is zero only at the start of a fall segment, so dust is emitted once
                    // per launch.
                    if (speed == Vector2.Zero) {
                        ProduceFallParticles(ActiveOperator.speed);
                    }
                    // Accelerates toward the target at 500 px/s². Reaching (0,180) from rest takes
                    // 0.36 s. After a spring bounce, the same approach pulls the speed back toward
                    // the operation's velocity.
                    speed = Calc.Approach(speed, ActiveOperator.speed, 500f * Engine.DeltaTime);
                    Vector2 moveAmount = speed * Engine.DeltaTime;
                    MoveWithCollision(moveAmount);
                    HandleOutOfBounds();
                    if (affectedBySpring) {
                        holdable.CheckAgainstColliders();
                    }

                    break;

                case States.AfterShake:
                    if (shakeTimer <= 0.0) {
                        StopShaking();
                        state = States.Waiting;
                        // The next operation starts on the following Waiting frame, at once if it
                        // needs no trigger.
                        AdvanceOperator();
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws a white overlay over the block during a teleport. It fades in while waiting at the
        /// source and out at the destination. For example, with a 0.5 s wait and 0.2 s left at the
        /// source, the alpha is 0.6.
        /// </summary>
        public override void Render() {
            base.Render();
            if (portalTeleportPhase == PortalTeleportPhase.None) {
                return;
            }

            float cueAlpha;
            if (portalTeleportPhase == PortalTeleportPhase.WaitingOnSource) {
                cueAlpha = 1f - portalWaitTimer / portalWaitDuration;
            } else {
                cueAlpha = portalWaitTimer / portalWaitDuration;
            }
            cueAlpha = MathHelper.Clamp(cueAlpha, 0f, 1f);
            Draw.Rect(new Rectangle((int) Math.Floor(Left), (int) Math.Floor(Top), (int) Math.Ceiling(Width), (int) Math.Ceiling(Height)), Color.White * cueAlpha);
        }

        /// <summary>
        /// True during both wait stages and for 0.1 s after the launch.
        /// </summary>
        internal bool IsPortalTeleportBlocked => portalTeleportPhase != PortalTeleportPhase.None || portalTeleportCooldownTimer > 0f;

        /// <summary>
        /// Starts the active operation without checking whether the player rides the block, but
        /// only from Waiting and while unlocked.
        /// </summary>
        internal void TriggerFromDashSwitch() {
            if (state == States.Waiting && !@lock) {
                StartFalling();
            }
        }

        /// <summary>
        /// Splits the block bounds minus the portal slice into at most four non-overlapping pieces.
        /// Full-width strips above and below come first, then side strips limited to the slice's
        /// rows. For example, block (0,0,32,32) with slice (8,8,8,8) gives (0,0,32,8),
        /// (0,16,32,16), (0,8,8,8) and (16,8,16,8). Without overlap, the whole block is returned.
        /// </summary>
        private IEnumerable<Rectangle> GetPortalVisibleSourceRegions(Rectangle blockBounds, Rectangle portalSlice) {
            Rectangle intersection = Rectangle.Intersect(blockBounds, portalSlice);
            if (intersection.IsEmpty) {
                yield return blockBounds;
                yield break;
            }

            if (intersection.Top > blockBounds.Top) {
                yield return new Rectangle(blockBounds.Left, blockBounds.Top, blockBounds.Width, intersection.Top - blockBounds.Top);
            }

            if (intersection.Bottom < blockBounds.Bottom) {
                yield return new Rectangle(blockBounds.Left, intersection.Bottom, blockBounds.Width, blockBounds.Bottom - intersection.Bottom);
            }

            if (intersection.Left > blockBounds.Left) {
                yield return new Rectangle(blockBounds.Left, intersection.Top, intersection.Left - blockBounds.Left, intersection.Height);
            }

            if (intersection.Right < blockBounds.Right) {
                yield return new Rectangle(intersection.Right, intersection.Top, blockBounds.Right - intersection.Right, intersection.Height);
            }
        }

        /// <summary>
        /// Skips drawing when the transformed area is off screen. The current renderer's blend,
        /// sampler and effect are reused so the restarted batch matches it, with AlphaBlend and
        /// LinearClamp as fallbacks. Afterward the batch is reopened with the plain camera matrix
        /// so later draws are not transformed.
        /// </summary>
        private void RenderTilesWithClip(Rectangle worldClip, Matrix transform) {
            Rectangle clipRect = GetScreenClipRect(worldClip, transform);
            if (clipRect.Width <= 0 || clipRect.Height <= 0) {
                return;
            }

            EverythingRenderer everythingRenderer = Draw.Renderer as EverythingRenderer;
            BlendState spriteBlendState = everythingRenderer?.BlendState ?? BlendState.AlphaBlend;
            SamplerState samplerState = everythingRenderer?.SamplerState ?? SamplerState.LinearClamp;
            Effect spriteEffect = everythingRenderer?.Effect;
            Matrix matrix = (everythingRenderer?.Camera.Matrix ?? Matrix.Identity) * Engine.ScreenMatrix;

            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, spriteBlendState, samplerState, DepthStencilState.Default, RasterizerState.CullNone, spriteEffect, transform * matrix);
            if (tiles != null) {
                tiles.Render();
            }

            if (fallTiles != null) {
                fallTiles.Render();
            }
            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, spriteBlendState, samplerState, DepthStencilState.Default, RasterizerState.CullNone, spriteEffect, matrix);
        }

        /// <summary>
        /// All four corners are transformed because the matrix may rotate or mirror. Their bounding
        /// box is rounded outward and clipped to the viewport, and the result is empty when nothing
        /// is visible.
        /// </summary>
        private Rectangle GetScreenClipRect(Rectangle worldClip, Matrix transform) {
            EverythingRenderer everythingRenderer = Draw.Renderer as EverythingRenderer;
            Matrix matrix = (everythingRenderer?.Camera.Matrix ?? Matrix.Identity) * Engine.ScreenMatrix;
            Matrix worldToScreen = transform * matrix;

            Vector2 topLeft = Vector2.Transform(new Vector2(worldClip.Left, worldClip.Top), worldToScreen);
            Vector2 topRight = Vector2.Transform(new Vector2(worldClip.Right, worldClip.Top), worldToScreen);
            Vector2 bottomLeft = Vector2.Transform(new Vector2(worldClip.Left, worldClip.Bottom), worldToScreen);
            Vector2 bottomRight = Vector2.Transform(new Vector2(worldClip.Right, worldClip.Bottom), worldToScreen);

            float minX = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X));
            float minY = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y));
            float maxX = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X));
            float maxY = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y));
            Rectangle screenBounds = new Rectangle((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX - minX), (int)Math.Ceiling(maxY - minY));

            return Rectangle.Intersect(screenBounds, Engine.Graphics.GraphicsDevice.Viewport.Bounds);
        }

        /// <summary>
        /// A positive shake time inserts BeforeShake for that long, with shaking and sound.
        /// Otherwise the block enters Fall immediately.
        /// </summary>
        private void StartFalling() {
            triggered = true;
            if (ActiveOperator.shakeTime > 0.0) {
                state = States.BeforeShake;
                shakeTimer = ActiveOperator.shakeTime;
                StartShaking(shakeTimer);
                PlayShakeSound();
            }
            else {
                state = States.Fall;
            }
        }

        /// <summary>
        /// Phasing moves without solid checks, so it never triggers an impact. Otherwise horizontal
        /// movement is resolved before vertical. Each axis that hits a solid records its sign, and
        /// a diagonal move can record both.
        /// </summary>
        private void MoveWithCollision(Vector2 moveAmount) {
            Vector2 direction = Vector2.Zero;
            if (phaseThroughEverything) {
                MoveH(moveAmount.X);
                MoveV(moveAmount.Y);
                return;
            }
            if (moveAmount.X != 0 && MoveHCollideSolids(moveAmount.X, thruDashBlocks)) {
                direction.X = Math.Sign(moveAmount.X);
            }

            if (moveAmount.Y != 0 && MoveVCollideSolids(moveAmount.Y, thruDashBlocks)) {
                direction.Y = Math.Sign(moveAmount.Y);
            }

            if (direction != Vector2.Zero) {
                HandleCollision(direction);
            }
        }

        /// <summary>
        /// Speed is not cleared here. Waiting clears it on the next frame. With no shake time the
        /// operation ends at once. Otherwise AfterShake holds the block shaking before advancing.
        /// </summary>
        private void HandleCollision(Vector2 direction) {
            PlayImpactSound(direction);
            if (ActiveOperator.shakeTime <= 0.0) {
                state = States.Waiting;
                AdvanceOperator();
                return;
            }

            state = States.AfterShake;
            shakeTimer = ActiveOperator.shakeTime;
            StartShaking(shakeTimer);
        }

        /// <summary>
        /// With any wraparound mode the block is never removed, even on frames where it doesn't
        /// wrap. Otherwise, once it is more than 8 px outside the level, it is hidden and locked,
        /// and 0.3 s later it shakes the screen, rumbles, and removes itself and its static movers.
        /// The Collidable/Visible guard keeps the alarm from being added twice.
        /// </summary>
        private void HandleOutOfBounds() {
            Level level = Scene as Level;
            if (level == null) {
                return;
            }

            if (TryWrapAround(level)) {
                return;
            }
            if (wraparound != Wraparound.None) {
                return;
            }
            if (!level.IsInBounds(Position, 8f) && (Collidable || Visible)) {
                Collidable = Visible = false;
                Add(Alarm.Create(Alarm.AlarmMode.Oneshot, () => {
                    level.Shake(0.3f);
                    Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
                    RemoveSelf();
                    DestroyStaticMovers();
                }, 0.3f, start: true));
                @lock = true;
            }
        }

        /// <summary>
        /// Wraps only after the block has fully left the level, and only on an enabled axis where
        /// it is moving away. It is placed just outside the opposite edge so it slides back in. For
        /// example, with bounds 0–320 and a 16-wide block moving right at Left 320, X becomes -16.
        /// </summary>
        private bool TryWrapAround(Level level) {
            if (wraparound == Wraparound.None) {
                return false;
            }

            Rectangle bounds = level.Bounds;
            Rectangle blockRect = new Rectangle((int) Math.Floor(Left), (int) Math.Floor(Top), (int) Math.Ceiling(Width), (int) Math.Ceiling(Height));
            if (bounds.Intersects(blockRect)) {
                return false;
            }

            Vector2 wrappedPosition = Position;
            bool wrapped = false;
            if (wraparound == Wraparound.Horizontal || wraparound == Wraparound.All) {
                if (speed.X != 0f) {
                    if (blockRect.Right <= bounds.Left && speed.X < 0f) {
                        wrappedPosition.X = bounds.Right;
                        wrapped = true;
                    } else if (blockRect.Left >= bounds.Right && speed.X > 0f) {
                        wrappedPosition.X = bounds.Left - Width;
                        wrapped = true;
                    }
                }
            }
            if (wraparound == Wraparound.Vertical || wraparound == Wraparound.All) {
                if (speed.Y != 0f) {
                    if (blockRect.Bottom <= bounds.Top && speed.Y < 0f) {
                        wrappedPosition.Y = bounds.Bottom;
                        wrapped = true;
                    } else if (blockRect.Top >= bounds.Bottom && speed.Y > 0f) {
                        wrappedPosition.Y = bounds.Top - Height;
                        wrapped = true;
                    }
                }
            }

            if (wrapped) {
                MoveTo(wrappedPosition);
            }
            return wrapped;
        }

        /// <summary>
        /// Past the last operation: Stop locks on the last entry, RepeatLast keeps reusing it, Loop
        /// restarts from the first, and Shatter shakes for 0.25 s, then breaks the block. Callers
        /// set Waiting before calling, so a stopped block stays Waiting.
        /// </summary>
        private void AdvanceOperator() {
            triggerIndex++;
            if (triggerIndex < movementOperators.Length) {
                return;
            }

            switch (endBehavior) {
                case EndBehavior.Stop:
                    triggerIndex = movementOperators.Length - 1;
                    @lock = true;
                    break;
                case EndBehavior.RepeatLast:
                    triggerIndex = movementOperators.Length - 1;
                    break;
                case EndBehavior.Loop:
                    triggerIndex = 0;
                    break;
                case EndBehavior.Shatter:
                    shakeTimer = 0.25f;
                    StartShaking(shakeTimer);
                    Add(Alarm.Create(Alarm.AlarmMode.Oneshot, () => {
                        Break(Center, playSound: true, playDebrisSound: true);
                    }, 0.25f, start: true));
                    @lock = true;
                    break;
            }
        }

        private void PlayShakeSound() {
            Audio.Play(shakeSFX, Center);
        }

        private void PlayImpactSound(Vector2 direction) {
            Audio.Play(impactSFX, GetImpactCenter(direction));
        }

        /// <summary>
        /// Horizontal impacts take precedence, so a diagonal hit with direction (1,1) plays at
        /// CenterRight.
        /// </summary>
        private Vector2 GetImpactCenter(Vector2 direction) {
            if (direction.X > 0f) {
                return CenterRight;
            }

            if (direction.X < 0f) {
                return CenterLeft;
            }

            if (direction.Y < 0f) {
                return TopCenter;
            }

            return BottomCenter;
        }

        /// <summary>
        /// Dust comes from the trailing edge: the top when moving down, the left when moving right.
        /// It is spaced every 4 px, so a 16-wide block emits at x = 2, 6, 10 and 14, two particles
        /// each.
        /// </summary>
        private void ProduceFallParticles(Vector2 direction) {
            if (direction != Vector2.Zero) {
                direction.Normalize();
            }

            if (Math.Abs(direction.Y) > 0.1f) {
                for (float x = 2f; x <= Width - 2f; x += 4f) {
                    ((Level)Scene).Particles.Emit(FallingBlock.P_FallDustB, 2, new Vector2(Left + x, Math.Sign(direction.Y) < 0 ? Bottom : Top), new Vector2(2f, 2f));
                }
            }

            if (Math.Abs(direction.X) > 0.1f) {
                for (float y = 2f; y <= Height - 2f; y += 4f) {
                    ((Level)Scene).Particles.Emit(FallingBlock.P_FallDustB, 2, new Vector2(Math.Sign(direction.X) > 0 ? Left : Right, Top + y), new Vector2(2f, 2f));
                }
            }
        }

        /// <summary>
        /// Shifts both tile grids along with the shake so the visuals jitter while the collider
        /// stays put.
        /// </summary>
        public override void OnShake(Vector2 amount) {
            base.OnShake(amount);
            tiles.Position += amount;
            if (fallTiles != null) {
                fallTiles.Position += amount;
            }
        }

        /// <summary>
        /// Picks a break sound by tile character, with stone as the fallback. Then it spawns one
        /// debris piece at the center of every 8×8 cell, blasted away from the given point. A 16×8
        /// block yields pieces at offsets (4,4) and (12,4).
        /// </summary>
        private void Break(Vector2 from, bool playSound = true, bool playDebrisSound = true) {
            if (playSound) {
                if (tile == '1') {
                    Audio.Play("event:/game/general/wall_break_dirt", Position);
                } else if (tile == '3') {
                    Audio.Play("event:/game/general/wall_break_ice", Position);
                } else if (tile == '9') {
                    Audio.Play("event:/game/general/wall_break_wood", Position);
                } else {
                    Audio.Play("event:/game/general/wall_break_stone", Position);
                }
            }

            for (int tileX = 0; tileX < Width; tileX += 8) {
                for (int tileY = 0; tileY < Height; tileY += 8) {
                    Vector2 position = Position + new Vector2(4 + tileX, 4 + tileY);
                    Scene.Add(Engine.Pooler.Create<Debris>().Init(position, tile, playDebrisSound).BlastFrom(from));
                }
            }

            Collidable = false;
            RemoveSelf();
        }

        /// <summary>
        /// Reacts only when moving into the spring, and returns true when it launches. Floor
        /// springs halve X and send the block up at 160 times the multiplier, so 1.5 gives -240.
        /// Wall springs push it sideways at 220 and up at 80. The Fall approach then steers back
        /// toward the operation's velocity.
        /// </summary>
        private bool HitSpring(Spring spring) {
            if (spring.Orientation == Spring.Orientations.Floor && speed.Y >= 0f) {
                speed.X *= 0.5f;
                speed.Y = -160f * springLaunchMultiplier;
                return true;
            }

            if (spring.Orientation == Spring.Orientations.WallLeft && speed.X <= 0f) {
                speed.X = 220f * springLaunchMultiplier;
                speed.Y = -80f * springLaunchMultiplier;
                return true;
            }

            if (spring.Orientation == Spring.Orientations.WallRight && speed.X >= 0f) {
                speed.X = -220f * springLaunchMultiplier;
                speed.Y = -80f * springLaunchMultiplier;
                return true;
            }

            return false;
        }

        /// <summary>
        /// What AdvanceOperator does after the last operation. RepeatLast is the default when the
        /// attribute is absent.
        /// </summary>
        private enum EndBehavior {
            RepeatLast,
            Stop,
            Loop,
            Shatter
        }

        /// <summary>
        /// Axes on which a block that leaves the level reappears at the opposite edge instead of
        /// being removed.
        /// </summary>
        private enum Wraparound {
            None,
            Vertical,
            Horizontal,
            All
        }

        /// <summary>
        /// Waiting may require a rider. BeforeShake and AfterShake hold the block shaking around a
        /// Fall.
        /// </summary>
        private enum States {
            Waiting,
            BeforeShake,
            Fall,
            AfterShake
        }
    }
}
