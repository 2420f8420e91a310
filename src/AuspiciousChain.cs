/*
 * Draws a rope-and-cog chain through the entity's position and its nodes, and spins the cogs and
 * slides the rope highlights in step with a zip mover from another loaded assembly, which it finds
 * by type name through reflection. Added resolves that type, picks the nearest instance and
 * records its virtLoc as a baseline. Update then turns each change in that location into rotation.
 * With alwaysRotate set, it spins at a fixed rate and never looks at the mover. Render walks each
 * pair of consecutive points and draws it as one segment, and rope and cogs share the same
 * rotation field.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.DsidesHelper
{
    [CustomEntity("DsidesHelper/AuspiciousChain")]
    public class AuspiciousChain : Entity
    {
        private static readonly Color RopeColor = Calc.HexToColor("663931");
        private static readonly Color RopeLightColor = Calc.HexToColor("9b6157");

        private readonly MTexture cog;
        private readonly bool moon;
        private readonly bool alwaysRotate;

        /// <summary>
        /// These fields are static, so the reflection lookup and its results are shared by every
        /// chain and the lookup runs at most once.
        /// </summary>
        private static bool resolvedTypes;
        private static Type templateZipmoverType;
        private static PropertyInfo virtLocProperty;
        private Entity nearestZipMover;
        private Vector2 lastVirtLoc;
        private bool hasLastVirtLoc;

        /// <summary>
        /// The entity's own position is the first point, followed by the offset nodes in order, and
        /// each adjacent pair becomes one drawn segment.
        /// </summary>
        private System.Collections.Generic.List<Vector2> nodes = new System.Collections.Generic.List<Vector2>();
        private float rotation;

        public AuspiciousChain(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            nodes.Add(Position);
            if (data.Nodes != null)
            {
                foreach (Vector2 vector in data.Nodes)
                {
                    nodes.Add(vector + offset);
                }
            }

            string theme = data.Attr("theme", "Normal");
            moon = theme.Equals("Moon", StringComparison.OrdinalIgnoreCase);
            alwaysRotate = data.Bool("alwaysRotate");

            Depth = 5000;
            cog = GFX.Game[moon ? "objects/zipmover/moon/cog" : "objects/zipmover/cog"];
        }

        private static void ResolveAuspiciousTypes()
        {
            if (resolvedTypes) return;
            // The flag is set before searching, so a type that isn't loaded is not searched for
            // again by later chains.
            resolvedTypes = true;

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // With throwOnError false, GetType returns null for assemblies without the type,
                // and the first assembly that has it wins.
                templateZipmoverType = asm.GetType("Celeste.Mod.auspicioushelper.TemplateZipmover", throwOnError: false);
                if (templateZipmoverType != null) break;
            }

            if (templateZipmoverType != null)
            {
                // This can stay null, in which case GetVirtLoc falls back to the entity position.
                virtLocProperty = templateZipmoverType.GetProperty("virtLoc",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            }
        }

        private Vector2 GetVirtLoc(Entity zipMover)
        {
            if (virtLocProperty != null)
            {
                object value = virtLocProperty.GetValue(zipMover);
                if (value is Vector2 virtLoc) return virtLoc;
            }
            // This is used when the property was not found or returned something other than a
            // Vector2.
            return zipMover.Position;
        }

        private Entity FindNearestZipMover()
        {
            if (templateZipmoverType == null || Scene == null) return null;

            Entity nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Entity entity in Scene.Entities)
            {
                // The type must match exactly, so subclasses of the zip mover type are never
                // tracked.
                if (entity.GetType() != templateZipmoverType) continue;
                float distance = Vector2.DistanceSquared(entity.Position, Position);
                // The strict comparison keeps the first entity found when two lie at the same
                // squared distance.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = entity;
                }
            }
            return nearest;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            ResolveAuspiciousTypes();
            if (templateZipmoverType != null)
            {
                nearestZipMover = FindNearestZipMover();
                if (nearestZipMover != null)
                {
                    lastVirtLoc = GetVirtLoc(nearestZipMover);
                    hasLastVirtLoc = true;
                }
            }
        }

        public override void Update()
        {
            base.Update();

            if (alwaysRotate)
            {
                // This adds pi radians per second, half a turn each second; at 60 fps each frame
                // adds about 0.052 rad.
                rotation += Engine.DeltaTime * MathHelper.Pi * 2f * 0.5f;
                return;
            }

            if (templateZipmoverType == null) return;

            // When the tracked mover has left this scene, another is found and the baseline is
            // dropped, so the next reading only seeds lastVirtLoc and the jump between movers is
            // not counted as motion.
            if (nearestZipMover == null || nearestZipMover.Scene != Scene)
            {
                nearestZipMover = FindNearestZipMover();
                hasLastVirtLoc = false;
            }

            if (nearestZipMover != null)
            {
                Vector2 currentVirtLoc = GetVirtLoc(nearestZipMover);
                if (hasLastVirtLoc)
                {
                    // Distance travelled, not direction, drives rotation: moving 3 px any way adds
                    // 6 rad, so the cogs never turn backward.
                    float delta = (currentVirtLoc - lastVirtLoc).Length();
                    if (delta > 0.0001f)
                    {
                        rotation += delta * 2f;
                    }
                }
                else
                {
                    hasLastVirtLoc = true;
                }
                lastVirtLoc = currentVirtLoc;
            }
        }

        public override void Render()
        {
            base.Render();
            // A chain without nodes has only one point and draws nothing.
            if (nodes.Count < 2) return;

            for (int i = 0; i < nodes.Count - 1; i++)
            {
                DrawSegment(nodes[i], nodes[i + 1]);
            }
        }

        private void DrawSegment(Vector2 from, Vector2 to)
        {
            // A zero-length segment is skipped entirely, cogs included, since its direction can't
            // be normalised.
            if (to - from == Vector2.Zero) return;

            Vector2 dir = Calc.SafeNormalize(to - from);
            // The two rope strands sit 3 px to one side and 4 px to the other side of the line
            // between the points.
            Vector2 sep0 = Calc.Perpendicular(dir) * 3f;
            Vector2 sep1 = -Calc.Perpendicular(dir) * 4f;

            // This wraps rotation into [0, 2π); rotation only grows here, so the result is never
            // negative.
            float visualRot = rotation % (MathHelper.Pi * 2f) / (MathHelper.Pi * 2f) * (MathHelper.Pi * 2f);

            Draw.Line(from + sep0, to + sep0, RopeColor);
            Draw.Line(from + sep1, to + sep1, RopeColor);

            // The dash offset falls in (0, 4]. For example, visualRot 0.3 gives 2.4 % 4 = 2.4, so
            // dashes start at 1.6 px and repeat every 4 px. As rotation grows the offset shrinks,
            // so the dashes slide along the rope.
            float corner = 4f - (visualRot * 8f % 4f);
            if (corner < 0f) corner += 4f;

            float len = (to - from).Length();
            for (float f = corner; f < len; f += 4f)
            {
                // Dashes on the first strand step forward from the start, one pixel further out
                // than its line, while those on the second step back from the end, so the two sets
                // move in opposite directions like a belt around the cogs.
                Vector2 p = from + sep0 + Calc.Perpendicular(dir) + dir * f;
                Vector2 plight = to + sep1 - dir * f;
                Draw.Line(p, p + dir * 2f, RopeLightColor);
                Draw.Line(plight, plight - dir * 2f, RopeLightColor);
            }

            // Cogs are drawn after the rope so they cover its ends, and a cog at an inner node is
            // drawn twice, once by each segment that meets there.
            cog.DrawCentered(from, Color.White, 1f, visualRot);
            cog.DrawCentered(to, Color.White, 1f, visualRot);
        }

        private void DrawCog(Vector2 position, int index)
        {
            Vector2 separation;
            if (index == 0)
            {
                separation = nodes.Count > 1 ? nodes[1] - position : Vector2.UnitY;
            }
            else if (index == nodes.Count - 1)
            {
                separation = nodes.Count > 1 ? position - nodes[index - 1] : Vector2.UnitY;
            }
            else
            {
                separation = nodes[index + 1] - nodes[index - 1];
            }

            if (separation == Vector2.Zero) separation = Vector2.UnitY;
            separation = Calc.SafeNormalize(separation);
            Vector2 sep0 = Calc.Perpendicular(separation) * 3f;
            Vector2 sep1 = -Calc.Perpendicular(separation) * 4f;
            cog.DrawCentered(position + sep0, Color.Black, 1f, rotation);
            cog.DrawCentered(position + sep1, Color.Black, 1f, rotation);
            cog.DrawCentered(position, Color.White, 1f, rotation);
        }
    }
}
