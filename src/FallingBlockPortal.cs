/*
 * Places a pair of rectangular portals in a level and teleports CustomFallingBlock entities
 * between them. Each frame it scans the scene for blocks whose rounded bounds match either the
 * entry rectangle (the entity position) or the exit rectangle (the first node). It hands each
 * matching block to BeginPortalTeleport with a centred target position, the opposite end's
 * direction and the configured speed and wait settings. A reference-keyed set stops a block from
 * being sent back while it still sits on either end. A one-use portal plays burst effects at both
 * ends and removes itself on its first teleport, and Render draws both outlines with direction
 * arrows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DsidesHelper
{
    /// <summary>
    /// Portal entity that handles falling block portal transitions.
    /// </summary>
    [CustomEntity("DsidesHelper/FallingBlockPortal")]
    public class FallingBlockPortal : Entity
    {
        /// <summary>
        /// Shared by all instances: the first constructor loads it, and DrawPortalArrow checks its
        /// Texture before using it.
        /// </summary>
        private static MTexture arrowSprite;
        private Color color;

        /// <summary>
        /// Used as the outgoing direction when a block arrives on the exit rectangle, while
        /// exitDirection is used for blocks arriving on the entry rectangle.
        /// </summary>
        private readonly PortalDirection entryDirection;
        private readonly PortalDirection exitDirection;
        /// <summary>
        /// Absolute top-left of the exit rectangle, taken from the first node plus the level
        /// offset; it is Vector2.Zero and unused for teleporting when hasDestination is false.
        /// </summary>
        private readonly Vector2 destination;
        private readonly bool hasDestination;
        private readonly bool changeDirection;
        private readonly float exitSpeedMultiplier;
        private readonly float waitTime;
        private readonly bool oneUse;
        /// <summary>
        /// Guards the one-use removal so the effects and RemoveSelf run at most once, even if
        /// several blocks match during the same Update pass.
        /// </summary>
        private bool oneUseTriggered;
        /// <summary>
        /// Both rectangles share this size, because GetExitPortalRect reuses PortalWidth and
        /// PortalHeight.
        /// </summary>
        public int PortalWidth;
        public int PortalHeight;
        /// <summary>
        /// Holds blocks that have already teleported and have not yet left both rectangles. The
        /// reference comparer bases membership on object identity, not on any Equals override.
        /// </summary>
        private readonly HashSet<CustomFallingBlock> teleportedBlocks = new HashSet<CustomFallingBlock>(ReferenceEqualityComparer<CustomFallingBlock>.Default);

        /// <summary>
        /// Initializes a new entity of type <see cref="FallingBlockPortal"/>.
        /// </summary>
        /// <param name="data">The entity level data.</param>
        /// <param name="offset">Level offsets.</param>
        public FallingBlockPortal(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            // The string is read as RRGGBBAA hex, or as RRGGBB with opaque alpha; any malformed
            // value gives the explicit fallback colour.
            color = ParseColor(data.Attr("color_hex", "80ffffff"), new Color(204, 255, 255, 255));
            PortalWidth = data.Width;
            PortalHeight = data.Height;
            // Missing or unrecognised direction strings become Down, because ParseDirection
            // defaults to it.
            this.entryDirection = ParseDirection(data.Attr("entryDirection", "Down"));
            this.exitDirection = ParseDirection(data.Attr("exitDirection", "Down"));
            changeDirection = data.Bool("changeDirection");
            exitSpeedMultiplier = data.Float("exitSpeedMultiplier", 1f);
            waitTime = data.Float("waitTime", .2f);
            oneUse = data.Bool("oneUse");

            // The first portal constructed fills the static cache, and later instances reuse it.
            if (arrowSprite == null)
            {
                arrowSprite = LoadArrowSprite();
            }

            // Only the first node is read. Without one, the portal still renders its entry
            // rectangle but Update never teleports.
            if (data.Nodes.Length > 0)
            {
                this.destination = data.Nodes[0] + offset;
                this.hasDestination = true;
            }
            else
            {
                this.destination = Vector2.Zero;
                this.hasDestination = false;
            }

            // The TransitionUpdate tag keeps this entity updating while the level transitions
            // between rooms.
            Tag = Tags.TransitionUpdate;
            Depth = -9998;
        }

        /// <inheritdoc/>
        public override void Update()
        {
            base.Update();

            // With no node there is no exit rectangle, so there is nothing to match against.
            if (Scene == null || !this.hasDestination) return;

            Rectangle sourceRect = GetPortalRect();
            Rectangle destinationRect = GetExitPortalRect();

            // Each block is tested against both ends; onEntry is tested first, so a block that
            // somehow matches both is treated as entering.
            foreach (Entity entity in Scene.Entities)
            {
                if (!(entity is CustomFallingBlock block)) continue;

                bool onEntry = IsExactMatch(block, sourceRect);
                bool onExit = IsExactMatch(block, destinationRect);
                if (!onEntry && !onExit)
                {
                    // Once a block has left both rectangles, its mark is cleared so it can use the
                    // portal again later.
                    teleportedBlocks.Remove(block);
                    continue;
                }

                // Skips blocks that report themselves as blocked from teleporting and blocks still
                // resting on the end they just arrived at, which would otherwise be sent straight
                // back.
                if (block.IsPortalTeleportBlocked || teleportedBlocks.Contains(block))
                    continue;

                if (onEntry)
                {
                    TeleportBlock(block, fromEntry: true);
                    teleportedBlocks.Add(block);
                }
                else if (onExit)
                {
                    TeleportBlock(block, fromEntry: false);
                    teleportedBlocks.Add(block);
                }
            }
        }

        /// <summary>
        /// Block bounds are floored at the top-left and rounded up in size before comparing with
        /// the portal rectangle. Example: Left 40.6, Top 100.2 and size 16x16 give (40, 100, 16,
        /// 16).
        /// </summary>
        private bool IsExactMatch(CustomFallingBlock block, Rectangle portalRect)
        {
            Rectangle blockRect = new Rectangle(
                (int)Math.Floor(block.Left),
                (int)Math.Floor(block.Top),
                (int)Math.Ceiling(block.Width),
                (int)Math.Ceiling(block.Height));

            if (blockRect == portalRect)
            {
                return true;
            }

            // Allow a tiny deadband around the exact portal bounds so a block embedding by a fraction of a pixel still counts.
            int tolerance = GetTeleportTolerance(block);
            // Width and height must match exactly; only the position may drift, by up to the
            // tolerance on each axis. Example: with tolerance 3 and portal X 40, block X 42
            // matches but 44 does not.
            return blockRect.Width == portalRect.Width &&
                   blockRect.Height == portalRect.Height &&
                   Math.Abs(blockRect.X - portalRect.X) <= tolerance &&
                   Math.Abs(blockRect.Y - portalRect.Y) <= tolerance;
        }

        /// <summary>
        /// The tolerance is twice the distance the block travels in one frame, rounded up and
        /// clamped to between 1 and 8 pixels. Example: 160 px/s at 1/60 s gives 5.33, so 6; a
        /// resting block gets 1; 300 px/s gives 10, which clamps to 8.
        /// </summary>
        private static int GetTeleportTolerance(CustomFallingBlock block)
        {
            int tolerance = (int)Math.Ceiling(block.Speed.Length() * Engine.DeltaTime * 2f);
            return Math.Max(1, Math.Min(tolerance, 8));
        }

        private void TeleportBlock(CustomFallingBlock block, bool fromEntry)
        {
            if (block == null || !hasDestination) return;

            // The source and destination rectangles swap depending on which end the block was
            // found on, so one portal pair works in both directions.
            Rectangle sourceRect = fromEntry ? GetPortalRect() : GetExitPortalRect();
            Rectangle destinationRect = fromEntry ? GetExitPortalRect() : GetPortalRect();
            PortalDirection destinationDirection = fromEntry ? this.exitDirection : this.entryDirection;
            // Both positions centre the block on the rectangle, so a block that matched within the
            // tolerance is snapped onto the exact portal spot.
            Vector2 sourcePosition = GetCenteredTeleportPosition(block, sourceRect);
            Vector2 destinationPosition = GetCenteredTeleportPosition(block, destinationRect);

            // The portal removes itself before the block's teleport starts; the teleport still
            // proceeds using the positions already computed above.
            if (oneUse && !oneUseTriggered)
            {
                oneUseTriggered = true;
                SpawnPortalDeathEffects(Position, destination);
                RemoveSelf();
            }

            // From here the block takes over the movement. The portal passes the unit direction of
            // the far end and the changeDirection, speed multiplier and wait values as configured.
            block.BeginPortalTeleport(
                sourcePosition,
                destinationPosition,
                GetDirectionVector(destinationDirection),
                Matrix.Identity,
                this.changeDirection,
                this.exitSpeedMultiplier,
                this.waitTime
            );
        }

        /// <summary>
        /// Plays one burst at the centre of each portal rectangle, preferring the game's own
        /// DeathEffect and falling back to PortalDeathEffect when that cannot be built.
        /// </summary>
        private void SpawnPortalDeathEffects(Vector2 portalPosition, Vector2 nodePosition)
        {
            if (Scene == null) return;

            // Position is the top-left of the entry rectangle, so adding half the size gives its
            // centre; the node is handled the same way below.
            Vector2 portalCenter = portalPosition + new Vector2(PortalWidth, PortalHeight) / 2f;
            Entity portalFx = TryCreateBuiltInDeathEffect(portalCenter);
            if (portalFx != null)
            {
                Scene.Add(portalFx);
            }
            else
            {
                Scene.Add(new PortalDeathEffect(portalCenter));
            }

            Vector2 nodeCenter = nodePosition + new Vector2(PortalWidth, PortalHeight) / 2f;
            Entity nodeFx = TryCreateBuiltInDeathEffect(nodeCenter);
            if (nodeFx != null)
            {
                Scene.Add(nodeFx);
            }
            else
            {
                Scene.Add(new PortalDeathEffect(nodeCenter));
            }
        }

        /// <summary>
        /// Looks up Celeste.DeathEffect by name in the assembly that defines Player. It invokes the
        /// first public constructor shaped (Vector2), (Vector2, bool) or (Vector2, bool, bool),
        /// filling the extra flags with true and then false. It returns null if the type or a
        /// matching constructor is not found, or if any call throws.
        /// </summary>
        private Entity TryCreateBuiltInDeathEffect(Vector2 position)
        {
            try
            {
                Assembly celesteAssembly = typeof(Player).Assembly;
                Type deathEffectType = celesteAssembly.GetType("Celeste.DeathEffect");
                if (deathEffectType == null) return null;

                // GetConstructors without binding flags lists only public instance constructors,
                // so non-public overloads are never tried.
                foreach (ConstructorInfo ctor in deathEffectType.GetConstructors())
                {
                    ParameterInfo[] parameters = ctor.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Vector2))
                    {
                        return (Entity)ctor.Invoke(new object[] { position });
                    }

                    if (parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(Vector2) &&
                        parameters[1].ParameterType == typeof(bool))
                    {
                        return (Entity)ctor.Invoke(new object[] { position, true });
                    }

                    if (parameters.Length == 3 &&
                        parameters[0].ParameterType == typeof(Vector2) &&
                        parameters[1].ParameterType == typeof(bool) &&
                        parameters[2].ParameterType == typeof(bool))
                    {
                        return (Entity)ctor.Invoke(new object[] { position, true, false });
                    }
                }
            }
            catch
            {
                // Game version differences shouldn't hard-fail portal teleports.
            }

            return null;
        }

        /// <summary>
        /// Returns the top-left that puts the block's centre on the rectangle's centre. Example:
        /// rect (40, 100, 16, 16) with a 16x16 block gives (40, 100); with an 8x8 block it gives
        /// (44, 104).
        /// </summary>
        private Vector2 GetCenteredTeleportPosition(CustomFallingBlock block, Rectangle portalRect)
        {
            return new Vector2(
                portalRect.X + portalRect.Width / 2f,
                portalRect.Y + portalRect.Height / 2f
            ) - new Vector2(block.Width / 2f, block.Height / 2f);
        }

        /// <summary>
        /// The position is floored so it lines up with the floored block rectangles built in
        /// IsExactMatch.
        /// </summary>
        private Rectangle GetPortalRect()
        {
            return new Rectangle(
                (int)Math.Floor(Position.X),
                (int)Math.Floor(Position.Y),
                PortalWidth,
                PortalHeight
            );
        }

        private Rectangle GetExitPortalRect()
        {
            return new Rectangle(
                (int)Math.Floor(destination.X),
                (int)Math.Floor(destination.Y),
                PortalWidth,
                PortalHeight
            );
        }

        /// <summary>
        /// Keeps the block's offset along the source edge: the horizontal offset of Left for Up and
        /// Down sources, otherwise the vertical offset of Top. It then places the block at the
        /// destination. For Right and Down the block goes at the rectangle's top-left plus that
        /// offset, and for Left and Up it sits just outside the rectangle, one block width or
        /// height before it. Other values return the block's current position.
        /// </summary>
        private Vector2 GetTeleportPosition(
            CustomFallingBlock block,
            Rectangle sourceRect,
            PortalDirection sourceDirection,
            Rectangle destinationRect,
            PortalDirection destinationDirection)
        {
            Vector2 localOffset;

            if (sourceDirection == PortalDirection.Up || sourceDirection == PortalDirection.Down)
            {
                localOffset = new Vector2(block.Left - sourceRect.X, 0);
            }
            else
            {
                localOffset = new Vector2(0, block.Top - sourceRect.Y);
            }

            switch (destinationDirection)
            {
                case PortalDirection.Right:
                    return new Vector2(destinationRect.X, destinationRect.Y + localOffset.Y);
                case PortalDirection.Down:
                    return new Vector2(destinationRect.X + localOffset.X, destinationRect.Y);
                case PortalDirection.Left:
                    return new Vector2(destinationRect.X - block.Width, destinationRect.Y + localOffset.Y);
                case PortalDirection.Up:
                    return new Vector2(destinationRect.X + localOffset.X, destinationRect.Y - block.Height);
                default:
                    return block.Position;
            }
        }

        /// <inheritdoc/>
        public override void Render()
        {
            // The entry outline and arrow are always drawn; the exit pair is drawn only when a
            // node exists.
            Rectangle portalRect = GetPortalRect();
            DrawPortalOutline(portalRect, color);
            DrawPortalArrow(portalRect, entryDirection, color);

            if (hasDestination)
            {
                Rectangle exitPortalRect = GetExitPortalRect();
                DrawPortalOutline(exitPortalRect, color);
                DrawPortalArrow(exitPortalRect, exitDirection, color);
            }
        }

        /// <summary>
        /// Right and Bottom are X+Width and Y+Height, so the outline runs along the rectangle's far
        /// edges rather than inside them.
        /// </summary>
        private void DrawPortalOutline(Rectangle rect, Color color)
        {
            Vector2 topLeft = new Vector2(rect.X, rect.Y);
            Vector2 topRight = new Vector2(rect.Right, rect.Y);
            Vector2 bottomRight = new Vector2(rect.Right, rect.Bottom);
            Vector2 bottomLeft = new Vector2(rect.X, rect.Bottom);

            Draw.Line(topLeft, topRight, color);
            Draw.Line(topRight, bottomRight, color);
            Draw.Line(bottomRight, bottomLeft, color);
            Draw.Line(bottomLeft, topLeft, color);
        }

        /// <summary>
        /// Draws the atlas sprite when it loaded. Otherwise it draws a three-line arrow whose head
        /// half-width is 30% of the shorter side, with a stem reaching 65% of that from the centre.
        /// Example: a 16x24 portal gives 4.8 and 3.12.
        /// </summary>
        private void DrawPortalArrow(Rectangle portalRect, PortalDirection direction, Color color)
        {
            if (arrowSprite?.Texture != null)
            {
                DrawPortalArrowSprite(portalRect, direction, color);
                return;
            }

            // Rectangle.Center is an integer point, so the line-drawn arrow is centred on whole
            // pixels.
            Vector2 center = portalRect.Center.ToVector2();
            float arrowSize = Math.Min(portalRect.Width, portalRect.Height) * 0.3f;
            float stemLength = arrowSize * 0.65f;

            switch (direction)
            {
                case PortalDirection.Up:
                    Draw.Line(new Vector2(center.X, center.Y + stemLength), new Vector2(center.X, center.Y - stemLength), color);
                    Draw.Line(new Vector2(center.X, center.Y - stemLength), new Vector2(center.X - arrowSize, center.Y), color);
                    Draw.Line(new Vector2(center.X, center.Y - stemLength), new Vector2(center.X + arrowSize, center.Y), color);
                    break;
                case PortalDirection.Down:
                    Draw.Line(new Vector2(center.X, center.Y - stemLength), new Vector2(center.X, center.Y + stemLength), color);
                    Draw.Line(new Vector2(center.X, center.Y + stemLength), new Vector2(center.X - arrowSize, center.Y), color);
                    Draw.Line(new Vector2(center.X, center.Y + stemLength), new Vector2(center.X + arrowSize, center.Y), color);
                    break;
                case PortalDirection.Left:
                    Draw.Line(new Vector2(center.X + stemLength, center.Y), new Vector2(center.X - stemLength, center.Y), color);
                    Draw.Line(new Vector2(center.X - stemLength, center.Y), new Vector2(center.X, center.Y - arrowSize), color);
                    Draw.Line(new Vector2(center.X - stemLength, center.Y), new Vector2(center.X, center.Y + arrowSize), color);
                    break;
                case PortalDirection.Right:
                    Draw.Line(new Vector2(center.X - stemLength, center.Y), new Vector2(center.X + stemLength, center.Y), color);
                    Draw.Line(new Vector2(center.X + stemLength, center.Y), new Vector2(center.X, center.Y - arrowSize), color);
                    Draw.Line(new Vector2(center.X + stemLength, center.Y), new Vector2(center.X, center.Y + arrowSize), color);
                    break;
            }
        }

        /// <summary>
        /// Loads the arrow sprite used for portal direction from the atlas key
        /// <c>objects/bullshitarrowhead/arrow</c>, falling back to <c>Gameplay/objects/bullshitarrowhead/arrow</c>.
        /// </summary>
        private static MTexture LoadArrowSprite()
        {
            // Tries the first atlas path, then the path with the Gameplay prefix, if the first
            // lookup yields no usable texture.
            MTexture texture = GFX.Game["objects/bullshitarrowhead/arrow"];
            if (texture == null || texture.Texture == null)
            {
                texture = GFX.Game["Gameplay/objects/bullshitarrowhead/arrow"];
            }

            // Runs even if both lookups fail; SetTexturePointFilter returns early on a null
            // texture or a null inner texture.
            SetTexturePointFilter(texture);
            return texture;
        }

        /// <summary>
        /// Tries to switch both the MTexture's texture object and, if present, its inner "Texture"
        /// property to point filtering, so a scaled arrow keeps hard pixel edges.
        /// </summary>
        private static void SetTexturePointFilter(MTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            object monocleTexture = texture.Texture;
            if (monocleTexture == null)
            {
                return;
            }

            TrySetPointFilter(monocleTexture);
            PropertyInfo innerTextureProperty = monocleTexture.GetType().GetProperty("Texture", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (innerTextureProperty != null)
            {
                TrySetPointFilter(innerTextureProperty.GetValue(monocleTexture));
            }
        }

        /// <summary>
        /// Looks for a writable filterMode or FilterMode property first, then a field with either
        /// name. It sets the member to the enum value named "Point", parsed from that member's own
        /// type.
        /// </summary>
        private static void TrySetPointFilter(object textureObject)
        {
            if (textureObject == null)
            {
                return;
            }

            Type textureType = textureObject.GetType();
            PropertyInfo filterModeProperty = textureType.GetProperty("filterMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? textureType.GetProperty("FilterMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (filterModeProperty != null && filterModeProperty.CanWrite)
            {
                object point = Enum.Parse(filterModeProperty.PropertyType, "Point");
                filterModeProperty.SetValue(textureObject, point);
                return;
            }

            FieldInfo filterModeField = textureType.GetField("filterMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? textureType.GetField("FilterMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (filterModeField != null)
            {
                object point = Enum.Parse(filterModeField.FieldType, "Point");
                filterModeField.SetValue(textureObject, point);
            }
        }

        /// <summary>
        /// Scales by the largest whole multiple of the sprite that fits the portal, but at least 1.
        /// Example: an 8x8 sprite in a 32x24 portal gives min(4, 3) = 3, so it draws at 24x24.
        /// </summary>
        private void DrawPortalArrowSprite(Rectangle portalRect, PortalDirection direction, Color color)
        {
            float width = arrowSprite.Width;
            float height = arrowSprite.Height;
            int scale = Math.Max(1, (int)Math.Floor(Math.Min(portalRect.Width / width, portalRect.Height / height)));
            Vector2 scaleVector = new Vector2(scale);
            Vector2 scaledSize = new Vector2(width * scale, height * scale);
            Vector2 spritePosition = portalRect.Center.ToVector2() - scaledSize / 2f;
            // The origin is in unscaled sprite pixels at the sprite's centre, so rotation and
            // scaling both pivot about the middle.
            Vector2 rotationOrigin = new Vector2(width / 2f, height / 2f);

            // Match the base arrow sprite orientation (which naturally points right).
            float rotation;
            switch (direction)
            {
                case PortalDirection.Up:
                    rotation = -MathHelper.PiOver2;
                    break;
                case PortalDirection.Down:
                    rotation = MathHelper.PiOver2;
                    break;
                case PortalDirection.Left:
                    rotation = MathHelper.Pi;
                    break;
                case PortalDirection.Right:
                default:
                    rotation = 0f;
                    break;
            }

            // Keep the sprite anchored in a snapped position while scaling to an integer multiple; it is drawn about its centre.
            spritePosition = new Vector2(
                (float)Math.Round(spritePosition.X),
                (float)Math.Round(spritePosition.Y)
            ) + scaledSize / 2f;

            // The top-left was rounded before half the scaled size was added back, so the position
            // passed is the centre, matching the centre origin. Example: 24x24 in a portal centred
            // at (56, 112) gives top-left (44, 100), then centre (56, 112).
            arrowSprite.Draw(spritePosition, rotationOrigin, color, scaleVector, rotation);
        }

        /// <summary>
        /// Returns unit vectors in screen space, where positive Y points down; the default of UnitY
        /// matches the Down default used elsewhere.
        /// </summary>
        private static Vector2 GetDirectionVector(PortalDirection direction)
        {
            switch (direction)
            {
                case PortalDirection.Up:
                    return new Vector2(0, -1);
                case PortalDirection.Down:
                    return new Vector2(0, 1);
                case PortalDirection.Left:
                    return new Vector2(-1, 0);
                case PortalDirection.Right:
                    return new Vector2(1, 0);
                default:
                    return Vector2.UnitY;
            }
        }

        /// <summary>
        /// Matching is case-insensitive and null-tolerant through the null-conditional call;
        /// anything else maps to Down.
        /// </summary>
        private static PortalDirection ParseDirection(string value)
        {
            switch (value?.ToLowerInvariant())
            {
                case "up": return PortalDirection.Up;
                case "down": return PortalDirection.Down;
                case "left": return PortalDirection.Left;
                case "right": return PortalDirection.Right;
                default: return PortalDirection.Down;
            }
        }

        /// <summary>
        /// Accepts an optional leading '#' and six or eight hex digits. Example: "#336699" becomes
        /// "336699FF", giving r=0x33, g=0x66, b=0x99 and a=0xFF.
        /// </summary>
        private static Color ParseColor(string value, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;

            string normalized = value.Trim();
            if (normalized.StartsWith("#")) normalized = normalized.Substring(1);
            // Only six-digit input gets an alpha appended; other lengths, such as three digits,
            // fall through to the fallback below.
            if (normalized.Length == 6) normalized += "FF";

            if (normalized.Length != 8 ||
                !uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
            {
                return fallback;
            }

            // The bytes are taken from most to least significant as red, green, blue and alpha,
            // matching the RRGGBBAA text order.
            byte r = (byte)((rgba >> 24) & 0xFF);
            byte g = (byte)((rgba >> 16) & 0xFF);
            byte b = (byte)((rgba >> 8) & 0xFF);
            byte a = (byte)(rgba & 0xFF);

            return new Color(r, g, b, a);
        }

        private enum PortalDirection
        {
            Up,
            Down,
            Left,
            Right
        }

        /// <summary>
        /// A fallback burst: an expanding, fading pair of circles that lasts 0.35 seconds. It plays
        /// its sound once at construction and removes itself when the timer runs out.
        /// </summary>
        private class PortalDeathEffect : Entity
        {
            private float timer;
            private readonly float duration = 0.35f;
            private readonly float maxRadius = 28f;
            private readonly float startRadius = 4f;

            public PortalDeathEffect(Vector2 position)
            {
                Position = position;
                timer = duration;
                Depth = -10000;
                Audio.Play("event:/game/05_mirror_temple/seeker_death", position);
            }

            public override void Update()
            {
                timer -= Engine.DeltaTime;
                if (timer <= 0f)
                {
                    RemoveSelf();
                }
            }

            public override void Render()
            {
                // t rises from 0 to 1 as the timer runs down, so the radius grows from 4 to 32
                // while alpha falls to 0. Example: with 0.175 s left, t = 0.5, the radius is 18
                // and alpha is 0.5.
                float t = 1f - timer / duration;
                float radius = startRadius + t * maxRadius;
                float alpha = 1f - t;
                Color ringColor = Color.White * alpha;
                Color fillColor = new Color(0.7f, 0.9f, 1f, alpha);

                Draw.Circle(Position, radius, ringColor, 24);
                Draw.Circle(Position, radius * 0.5f, fillColor, 16);
            }
        }

        /// <summary>
        /// Compares by object identity, so the teleported set cannot merge two distinct blocks that
        /// an overridden Equals might call equal.
        /// </summary>
        private class ReferenceEqualityComparer<T> : IEqualityComparer<T>
            where T : class
        {
            public static ReferenceEqualityComparer<T> Default { get; } = new ReferenceEqualityComparer<T>();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                // RuntimeHelpers.GetHashCode returns the identity hash, ignoring any GetHashCode
                // override, which keeps it consistent with ReferenceEquals above.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
