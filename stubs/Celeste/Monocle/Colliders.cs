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

        public abstract float Width { get; set; }
        public abstract float Height { get; set; }
        public abstract float Left { get; set; }
        public abstract float Top { get; set; }
        public float Right { get => Left + Width; set => Left = value - Width; }
        public float Bottom { get => Top + Height; set => Top = value - Height; }
        public float CenterX { get => Left + Width / 2f; set => Left = value - Width / 2f; }
        public float CenterY { get => Top + Height / 2f; set => Top = value - Height / 2f; }
        public Vector2 Center => new Vector2(CenterX, CenterY);
        public Vector2 TopLeft => new Vector2(Left, Top);
        public Vector2 Size => new Vector2(Width, Height);
        public Vector2 AbsolutePosition => Entity != null ? Entity.Position + Position : Position;
        public float AbsoluteLeft => Entity != null ? Entity.X + Left : Left;
        public float AbsoluteTop => Entity != null ? Entity.Y + Top : Top;
        public float AbsoluteRight => AbsoluteLeft + Width;
        public float AbsoluteBottom => AbsoluteTop + Height;
        public float AbsoluteX => AbsolutePosition.X;
        public float AbsoluteY => AbsolutePosition.Y;
        public Rectangle Bounds => new Rectangle((int)Math.Floor(AbsoluteLeft), (int)Math.Floor(AbsoluteTop), (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));

        public bool Collide(Entity entity) => entity.Collider != null && Collide(entity.Collider);

        public bool Collide(Collider collider) => collider switch
        {
            Hitbox h => Collide(h),
            Circle c => Collide(c),
            ColliderList l => Collide(l),
            _ => false,
        };

        public abstract bool Collide(Vector2 point);
        public abstract bool Collide(Rectangle rect);
        public abstract bool Collide(Hitbox hitbox);
        public abstract bool Collide(Circle circle);
        public bool Collide(ColliderList list) => list.colliders.Any(Collide);
        public abstract Collider Clone();
        public abstract void Render(Camera camera, Color color);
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

        public override float Width { get => width; set => width = value; }
        public override float Height { get => height; set => height = value; }
        public override float Left { get => Position.X; set => Position.X = value; }
        public override float Top { get => Position.Y; set => Position.Y = value; }

        public bool Intersects(float x, float y, float w, float h) =>
            AbsoluteRight > x && AbsoluteBottom > y && AbsoluteLeft < x + w && AbsoluteTop < y + h;

        public override bool Collide(Vector2 point) =>
            point.X >= AbsoluteLeft && point.Y >= AbsoluteTop && point.X < AbsoluteRight && point.Y < AbsoluteBottom;

        public override bool Collide(Rectangle rect) => Intersects(rect.X, rect.Y, rect.Width, rect.Height);
        public override bool Collide(Hitbox hitbox) => Intersects(hitbox.AbsoluteLeft, hitbox.AbsoluteTop, hitbox.Width, hitbox.Height);
        public override bool Collide(Circle circle) => circle.Collide(this);
        public override Collider Clone() => new Hitbox(width, height, Position.X, Position.Y);
        public override void Render(Camera camera, Color color) => Draw.HollowRect(AbsoluteLeft, AbsoluteTop, Width, Height, color);
    }

    public class Circle : Collider
    {
        public float Radius;

        public Circle(float radius, float x = 0f, float y = 0f)
        {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        public override float Width { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Height { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Left { get => Position.X - Radius; set => Position.X = value + Radius; }
        public override float Top { get => Position.Y - Radius; set => Position.Y = value + Radius; }

        public override bool Collide(Vector2 point) => Vector2.DistanceSquared(AbsolutePosition, point) < Radius * Radius;

        public override bool Collide(Rectangle rect)
        {
            Vector2 c = AbsolutePosition;
            Vector2 closest = new Vector2(Math.Clamp(c.X, rect.Left, rect.Right), Math.Clamp(c.Y, rect.Top, rect.Bottom));
            return Vector2.DistanceSquared(c, closest) < Radius * Radius;
        }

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

        public override Collider Clone() => new Circle(Radius, Position.X, Position.Y);
        public override void Render(Camera camera, Color color) => Draw.Circle(AbsolutePosition, Radius, color, 4);
    }

    public class ColliderList : Collider
    {
        internal Collider[] colliders;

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

        public override float Left { get => colliders.Length == 0 ? 0 : colliders.Min(c => c.Left); set { float d = value - Left; foreach (Collider c in colliders) c.Position.X += d; } }
        public override float Top { get => colliders.Length == 0 ? 0 : colliders.Min(c => c.Top); set { float d = value - Top; foreach (Collider c in colliders) c.Position.Y += d; } }
        public override float Width { get => colliders.Length == 0 ? 0 : colliders.Max(c => c.Right) - Left; set => throw new NotSupportedException(); }
        public override float Height { get => colliders.Length == 0 ? 0 : colliders.Max(c => c.Bottom) - Top; set => throw new NotSupportedException(); }

        public override bool Collide(Vector2 point) => colliders.Any(c => c.Collide(point));
        public override bool Collide(Rectangle rect) => colliders.Any(c => c.Collide(rect));
        public override bool Collide(Hitbox hitbox) => colliders.Any(c => c.Collide(hitbox));
        public override bool Collide(Circle circle) => colliders.Any(c => c.Collide(circle));
        public override Collider Clone() => new ColliderList(colliders.Select(c => c.Clone()).ToArray());
        public override void Render(Camera camera, Color color) { foreach (Collider c in colliders) c.Render(camera, color); }
    }

    public static class Collide
    {
        public static bool Check(Entity a, Entity b) =>
            a != b && a.Collider != null && b.Collider != null && b.Collidable && a.Collider.Collide(b.Collider);
    }
}
