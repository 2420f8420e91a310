// Stand-in for the game engine's (Monocle) colliders: hitboxes, circles and collider lists with
// real overlap tests. Written from the mod's callers.
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public abstract class Collider
    {
        public Entity Entity { get; private set; }
        public Vector2 Position;

        internal virtual void Added(Entity entity) => Entity = entity;
        internal virtual void Removed() => Entity = null;

        public abstract float Width { get; }
        public abstract float Height { get; }
        public abstract float Left { get; }
        public abstract float Top { get; }
        public float Right { get => Left + Width; }
        public float Bottom { get => Top + Height; }
        public float CenterX { get => Left + Width / 2f; }
        public float CenterY { get => Top + Height / 2f; }
        public Vector2 AbsolutePosition => Entity != null ? Entity.Position + Position : Position;
        public float AbsoluteLeft => Entity != null ? Entity.X + Left : Left;
        public float AbsoluteTop => Entity != null ? Entity.Y + Top : Top;
        public float AbsoluteRight => AbsoluteLeft + Width;
        public float AbsoluteBottom => AbsoluteTop + Height;
        public Rectangle Bounds => new Rectangle((int)Math.Floor(AbsoluteLeft), (int)Math.Floor(AbsoluteTop), (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));

        /// <summary>
        /// A collider of a type other than Hitbox, Circle or ColliderList gives false in this stub.
        /// Monocle throws instead, saying that collisions against that collider type are not
        /// implemented.
        /// </summary>
        public bool Collide(Collider collider) => collider switch
        {
            Hitbox h => Collide(h),
            Circle c => Collide(c),
            ColliderList l => Collide(l),
            _ => false,
        };

        public abstract bool Collide(Vector2 point);
        public abstract bool Collide(Hitbox hitbox);
        public abstract bool Collide(Circle circle);
        public bool Collide(ColliderList list) => list.colliders.Any(Collide);
    }

    public class Hitbox : Collider
    {
        private float width;
        private float height;

        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        public override float Width { get => width; }
        public override float Height { get => height; }
        public override float Left { get => Position.X; }
        public override float Top { get => Position.Y; }

        public bool Intersects(float x, float y, float w, float h) =>
            AbsoluteRight > x && AbsoluteBottom > y && AbsoluteLeft < x + w && AbsoluteTop < y + h;

        public override bool Collide(Vector2 point) =>
            point.X >= AbsoluteLeft && point.Y >= AbsoluteTop && point.X < AbsoluteRight && point.Y < AbsoluteBottom;

        public override bool Collide(Hitbox hitbox) => Intersects(hitbox.AbsoluteLeft, hitbox.AbsoluteTop, hitbox.Width, hitbox.Height);
        public override bool Collide(Circle circle) => circle.Collide(this);
    }

    public class Circle : Collider
    {
        public float Radius;

        public Circle(float radius, float x = 0f, float y = 0f)
        {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        public override float Width { get => Radius * 2f; }
        public override float Height { get => Radius * 2f; }
        public override float Left { get => Position.X - Radius; }
        public override float Top { get => Position.Y - Radius; }

        public override bool Collide(Vector2 point) => Vector2.DistanceSquared(AbsolutePosition, point) < Radius * Radius;

        public override bool Collide(Hitbox hitbox)
        {
            Vector2 c = AbsolutePosition;
            Vector2 closest = new Vector2(Math.Clamp(c.X, hitbox.AbsoluteLeft, hitbox.AbsoluteRight), Math.Clamp(c.Y, hitbox.AbsoluteTop, hitbox.AbsoluteBottom));
            return Vector2.DistanceSquared(c, closest) < Radius * Radius;
        }

        public override bool Collide(Circle circle)
        {
            float r = Radius + circle.Radius;
            return Vector2.DistanceSquared(AbsolutePosition, circle.AbsolutePosition) < r * r;
        }
    }

    public class ColliderList : Collider
    {
        public Collider[] colliders;

        public ColliderList(params Collider[] colliders) { this.colliders = colliders; }


        internal override void Added(Entity entity)
        {
            base.Added(entity);
            foreach (Collider c in colliders) c.Added(entity);
        }

        internal override void Removed()
        {
            base.Removed();
            foreach (Collider c in colliders) c.Removed();
        }

        public void Add(params Collider[] toAdd)
        {
            colliders = colliders.Concat(toAdd).ToArray();
            if (Entity != null) foreach (Collider c in toAdd) c.Added(Entity);
        }

        public override float Left { get => colliders.Length == 0 ? 0 : colliders.Min(c => c.Left); }
        public override float Top { get => colliders.Length == 0 ? 0 : colliders.Min(c => c.Top); }
        public override float Width { get => colliders.Length == 0 ? 0 : colliders.Max(c => c.Right) - Left; }
        public override float Height { get => colliders.Length == 0 ? 0 : colliders.Max(c => c.Bottom) - Top; }

        public override bool Collide(Vector2 point) => colliders.Any(c => c.Collide(point));
        public override bool Collide(Hitbox hitbox) => colliders.Any(c => c.Collide(hitbox));
        public override bool Collide(Circle circle) => colliders.Any(c => c.Collide(circle));
    }

    public static class Collide
    {
        public static bool Check(Entity a, Entity b) =>
            a != b && a.Collider != null && b.Collider != null && b.Collidable && a.Collider.Collide(b.Collider);
    }
}
