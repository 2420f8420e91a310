using System;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DsidesHelper;
using Celeste.Mod.Entities;
using FMOD.Studio;

namespace Celeste.Mod.DsidesHelper
{
    /// <summary>
    /// Arbitrary-angle spring. Uses Celeste.Spring's sprite folder and the same
    /// PlayerCollider/HoldableCollider/PufferCollider/SeekerCollider registrations,
    /// but launches along an arbitrary direction and visually rotates to point that way.
    ///
    /// Direction source, in priority order:
    ///   1. forcedAngle attribute, if set and parseable (degrees, 0 = right, 90 = down).
    ///   2. First node direction, if useNodeDirection is true and a node exists.
    ///   3. Fallback Vector2.UnitY.
    ///
    /// Usage: place a node anywhere off-axis to point the spring toward it.
    /// </summary>
    [CustomEntity("DsidesHelper/AngleSpring")]
    public class AngleSpring : Entity
    {
        private readonly bool playerCanUse;
        private readonly Vector2? forcedDirection;   // normalised, or null
        private readonly bool rotateToNode;

        // When true AND a node exists, the node direction is used unless forcedAngle is set
        private readonly bool useNodeDirection;

        private Sprite sprite;
        private Wiggler wiggler;
        private StaticMover staticMover;

        private Vector2? node;                       // raw node position (already offset)
        private Vector2 launchDirection;             // normalised, what ApplyLaunch uses
        private Vector2 visualDirection;             // same as launchDirection, kept for clarity
        private float rotation;                      // radians, applied to sprite

        public AngleSpring(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            playerCanUse = data.Bool("playerCanUse", true);
            rotateToNode = data.Bool("rotateToNode", true);
            useNodeDirection = data.Bool("useNodeDirection", true);

            // forcedAngle in degrees, 0 = right / 90 = down / 180 = left / 270 = up.
            // Empty or missing = no forced angle, falls through to node-driven direction below.
            string forcedRaw = data.Attr("forcedAngle", "").Trim();
            if (!string.IsNullOrWhiteSpace(forcedRaw) && float.TryParse(forcedRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out float forcedDeg))
                forcedDirection = new Vector2((float)Math.Cos(MathHelper.ToRadians(forcedDeg)),
                                              (float)Math.Sin(MathHelper.ToRadians(forcedDeg)));

            node = data.Nodes.Length > 0 ? data.Nodes[0] + offset : null;

            // Player, Holdable, Puffer, Seeker all bounce.
            Add(new PlayerCollider(OnCollide));
            Add(new HoldableCollider(OnHoldable));
            Add(new PufferCollider(OnPuffer));
            Add(new SeekerCollider(OnSeeker));

            // Sprite: same folder and animation timings as Celeste.Spring.
            sprite = new Sprite(GFX.Game, "objects/spring/");
            sprite.Add("idle", "", 0f, new int[1]);
            sprite.Add("bounce", "", 0.07f, "idle", new int[]{0,1,2,2,2,2,2,2,2,2,2,3,4,5});
            sprite.Add("disabled", "white", 0.07f);
            sprite.Play("idle", false, false);
            sprite.Origin.X = sprite.Width / 2f;
            sprite.Origin.Y = sprite.Height;          // bottom-centre anchor, so rotation swings around the contact point
            Add(sprite);

            Depth = -8501;

            Collider = new Hitbox(16f, 6f, -8f, -6f);
            staticMover = new StaticMover();
            // Draw just behind the platform we are attached to.
            staticMover.OnAttach = delegate(Platform platform)
            {
                Depth = platform.Depth + 1;
            };
            staticMover.OnEnable = OnEnable;
            staticMover.OnDisable = OnDisable;
            Add(staticMover);

            wiggler = Wiggler.Create(1f, 4f, delegate(float v)
            {
                sprite.Scale.Y = 1f + v * 0.2f;
            });
            Add(wiggler);

            UpdateLaunchDirection();
        }

        public override void Update()
        {
            base.Update();
            UpdateLaunchDirection();
        }

        public override void Render()
        {
            if (Collidable)
                sprite.DrawOutline(1);
            base.Render();
        }

        /// <summary>
        /// Recomputes launchDirection, rotation and the hitbox. Called every frame from Update so the
        /// direction, visual rotation and hitbox track if anything moves the entity.
        /// </summary>
        private void UpdateLaunchDirection()
        {
            // Priority 1: forced angle always wins if set.
            if (forcedDirection.HasValue)
            {
                visualDirection = forcedDirection.Value;
            }
            // Priority 2: node direction, when useNodeDirection is true and a node exists.
            else if (useNodeDirection && node.HasValue)
            {
                Vector2 toNode = node.Value - Position;
                if (toNode != Vector2.Zero)
                    visualDirection = Calc.SafeNormalize(toNode);
                else
                    visualDirection = Vector2.UnitY;       // node overlaps the spring, fall back
            }
            else
            {
                visualDirection = Vector2.UnitY;
            }

            launchDirection = visualDirection;

            // Rotation: make the sprite's artwork axis point along launchDirection when a forced
            // angle is set, or when rotating toward the node is enabled; otherwise flip by PI.
            if (forcedDirection.HasValue)
                rotation = (float)Math.Atan2(visualDirection.Y, visualDirection.X)
                         - MathHelper.PiOver2 + MathHelper.Pi;
            else if (rotateToNode && useNodeDirection && node.HasValue)
                rotation = (float)Math.Atan2(visualDirection.Y, visualDirection.X)
                         - MathHelper.PiOver2 + MathHelper.Pi;
            else
                rotation = MathHelper.Pi;

            sprite.Rotation = rotation;

            // The hitbox lies across the way the rotated sprite points, at its base by the anchor.
            Vector2 pointing = new Vector2((float)Math.Sin(rotation), -(float)Math.Cos(rotation));
            bool sideways = Math.Abs(pointing.X) > Math.Abs(pointing.Y);
            if (sideways != Collider.Width < Collider.Height)
                Collider = sideways ? new Hitbox(6f, 16f) : new Hitbox(16f, 6f);
            Collider.Position = pointing * 3f - new Vector2(Collider.Width, Collider.Height) / 2f;
        }

        private void OnEnable()
        {
            Visible = Collidable = true;
            sprite.Color = Color.White;
            sprite.Play("idle", false, false);
        }

        private void OnDisable()
        {
            Collidable = false;
            Visible = false;
        }

        private void BounceAnimate()
        {
            Audio.Play("event:/game/general/spring", BottomCenter);
            staticMover.TriggerPlatform();
            sprite.Play("bounce", true, false);
            wiggler.Start();
        }

        private void OnCollide(Player player)
        {
            if (!playerCanUse)
                return;
            BounceAnimate();
            ApplyLaunch(player);
        }

        private void OnHoldable(Holdable holdable)
        {
            BounceAnimate();
            ApplyLaunch(holdable);
        }

        private void OnPuffer(Puffer puffer)
        {
            // Puffers bounce as if off a regular floor spring at our position.
            if (puffer.HitSpring(new Spring(Position, Spring.Orientations.Floor, playerCanUse)))
                BounceAnimate();
        }

        private void OnSeeker(Seeker seeker)
        {
            // Bounce only if the seeker is not moving upward fast.
            if (seeker.Speed.Y >= -120f)
            {
                BounceAnimate();
                seeker.HitSpring();
            }
        }

        /// <summary>
        /// Launch speed = launchDirection * 380, then X stretched by 1.2f.
        /// </summary>
        private Vector2 GetLaunchVector()
        {
            Vector2 value = launchDirection * 380f;
            value.X *= 1.2f;
            return value;
        }

        private void ApplyLaunch(Entity entity)
        {
            Vector2 speed = GetLaunchVector();
            if (entity is Player player)
            {
                player.Speed = speed;
                player.RefillDash();
                player.RefillStamina();
            }
        }

        private void ApplyLaunch(Holdable holdable)
        {
            Vector2 speed = GetLaunchVector();
            holdable.SetSpeed(speed);
            if (holdable.Entity is CustomFallingBlock customFallingBlock)
                customFallingBlock.Speed = speed;
        }
    }
}
