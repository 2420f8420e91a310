// Stand-in for the game engine's (Monocle) entity and component model: written from the mod's
// callers; entities and their components update and render each frame, and collide for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Entity : IEnumerable<Component>
    {
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public Scene Scene { get; private set; }
        public ComponentList Components { get; private set; }
        public int Tag;
        internal int depth;
        private Collider collider;

        public Entity(Vector2 position)
        {
            Position = position;
            Components = new ComponentList(this);
        }

        public Entity() : this(Vector2.Zero) { }

        public int Depth
        {
            get => depth;
            set
            {
                if (depth == value) return;
                depth = value;
                Scene?.Entities.MarkUnsorted();
            }
        }

        public Collider Collider
        {
            get => collider;
            set
            {
                // This stub accepts a collider that another entity still holds, with no complaint.
                // Monocle throws when the new collider is already in use by another object.
                if (value == collider) return;
                collider?.Removed();
                collider = value;
                collider?.Added(this);
            }
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left { get => collider == null ? X : Position.X + collider.Left; }
        public float Right { get => collider == null ? X : Position.X + collider.Right; }
        public float Top { get => collider == null ? Y : Position.Y + collider.Top; }
        public float Bottom { get => collider == null ? Y : Position.Y + collider.Bottom; }
        public float CenterX { get => collider == null ? X : Position.X + collider.CenterX; }
        public float CenterY { get => collider == null ? Y : Position.Y + collider.CenterY; }
        public Vector2 Center { get => new Vector2(CenterX, CenterY); }
        public Vector2 TopCenter { get => new Vector2(CenterX, Top); }
        public Vector2 BottomCenter { get => new Vector2(CenterX, Bottom); }
        public Vector2 CenterLeft { get => new Vector2(Left, CenterY); }
        public Vector2 CenterRight { get => new Vector2(Right, CenterY); }

        public virtual void SceneBegin(Scene scene) { }
        public virtual void SceneEnd(Scene scene)
        {
            foreach (Component component in Components.ToArray()) component.SceneEnd(scene);
        }

        public virtual void Awake(Scene scene)
        {
            foreach (Component component in Components.ToArray()) component.EntityAwake();
        }

        public virtual void Added(Scene scene)
        {
            Scene = scene;
            foreach (Component component in Components.ToArray()) component.EntityAdded(scene);
        }

        public virtual void Removed(Scene scene)
        {
            foreach (Component component in Components.ToArray()) component.EntityRemoved(scene);
            Scene = null;
        }

        public virtual void Update()
        {
            Components.Update();
        }

        public virtual void Render()
        {
            Components.Render();
        }

        public void RemoveSelf()
        {
            Scene?.Entities.Remove(this);
        }

        public void Add(Component component) => Components.Add(component);
        public void Remove(Component component) => Components.Remove(component);
        public T Get<T>() where T : Component => Components.Get<T>();

        public bool TagCheck(int tag) => (Tag & tag) != 0;
        public void AddTag(int tag) => Tag |= tag;
        public void RemoveTag(int tag) => Tag &= ~tag;

        public T SceneAs<T>() where T : Scene => Scene as T;

        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Collision checks against other entities; tracked types are looked up through the tracker.
        private IEnumerable<Entity> Candidates(Type type)
        {
            if (Scene == null) return Enumerable.Empty<Entity>();
            // An untracked type falls back here to scanning every entity in the scene with a type
            // test, and having no scene gives no candidates. Monocle reads the tracker's list for
            // the type directly, so an untracked type fails there.
            if (Scene.Tracker.Entities.TryGetValue(type, out List<Entity> list)) return list;
            return Scene.Entities.Where(type.IsInstanceOfType);
        }

        public bool CollideCheck(Entity other) => Collide.Check(this, other);
        public bool CollideCheck(Entity other, Vector2 at)
        {
            Vector2 old = Position;
            Position = at;
            bool result = Collide.Check(this, other);
            Position = old;
            return result;
        }

        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
        public bool CollideCheckOutside<T>(Vector2 at) where T : Entity
        {
            foreach (Entity e in Candidates(typeof(T)).ToList())
                if (!Collide.Check(this, e) && CollideCheck(e, at)) return true;
            return false;
        }

        public T CollideFirst<T>() where T : Entity
        {
            foreach (Entity e in Candidates(typeof(T)).ToList())
                if (Collide.Check(this, e)) return (T)e;
            return null;
        }

        public T CollideFirst<T>(Vector2 at) where T : Entity
        {
            Vector2 old = Position;
            Position = at;
            T result = CollideFirst<T>();
            Position = old;
            return result;
        }

        public List<Entity> CollideAll<T>() where T : Entity
        {
            List<Entity> result = new List<Entity>();
            foreach (Entity e in Candidates(typeof(T)).ToList())
                if (Collide.Check(this, e)) result.Add(e);
            return result;
        }
    }

    public class Component
    {
        public bool Active;
        public bool Visible;
        public Entity Entity { get; private set; }

        public Component(bool active, bool visible)
        {
            Active = active;
            Visible = visible;
        }

        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity)
        {
            Entity = entity;
            Scene?.Tracker.ComponentAdded(this);
        }

        public virtual void Removed(Entity entity)
        {
            Scene?.Tracker.ComponentRemoved(this);
            Entity = null;
        }

        public virtual void EntityAdded(Scene scene) => scene.Tracker.ComponentAdded(this);
        public virtual void EntityRemoved(Scene scene) => scene.Tracker.ComponentRemoved(this);
        public virtual void SceneEnd(Scene scene) { }
        public virtual void EntityAwake() { }
        public virtual void Update() { }
        public virtual void Render() { }

        public void RemoveSelf() => Entity?.Remove(this);
    }

    /// <summary>
    /// The components of an entity; adds and removes made while the list is updating take effect
    /// once the pass is over.
    /// </summary>
    public class ComponentList : IEnumerable<Component>
    {
        public Entity Entity { get; private set; }
        private readonly List<Component> components = new List<Component>();
        private readonly List<Component> toAdd = new List<Component>();
        private readonly List<Component> toRemove = new List<Component>();
        private bool locked;

        internal ComponentList(Entity entity) { Entity = entity; }

        public void Add(Component component)
        {
            if (locked)
            {
                if (!components.Contains(component) && !toAdd.Contains(component)) toAdd.Add(component);
                toRemove.Remove(component);
                return;
            }
            if (components.Contains(component)) return;
            components.Add(component);
            component.Added(Entity);
        }

        public void Remove(Component component)
        {
            if (locked)
            {
                if (components.Contains(component) && !toRemove.Contains(component)) toRemove.Add(component);
                toAdd.Remove(component);
                return;
            }
            if (!components.Remove(component)) return;
            component.Removed(Entity);
        }

        internal void Update()
        {
            locked = true;
            foreach (Component component in components)
                if (component.Active && component.Entity == Entity) component.Update();
            locked = false;
            Flush();
        }

        internal void Render()
        {
            // Components can be added or removed while they render, because the loop runs over a
            // copied array. Monocle locks the list during render and throws on such a change.
            foreach (Component component in components.ToArray())
                if (component.Visible) component.Render();
        }

        private void Flush()
        {
            foreach (Component c in toRemove.ToArray()) Remove(c);
            toRemove.Clear();
            foreach (Component c in toAdd.ToArray()) Add(c);
            toAdd.Clear();
        }

        public T Get<T>() where T : Component
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }

        public IEnumerable<T> GetAll<T>() where T : Component => components.OfType<T>();
        public Component[] ToArray() => components.ToArray();
        public IEnumerator<Component> GetEnumerator() => components.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
