// Stand-in for the auspicioushelper mod's template system, which the mod reaches by name at run
// time: TemplateIop's delegates, ITemplateTriggerable, TemplateIopExp.ExternInfo, Template and
// TemplateZipmover. Written from the mod's callers.
// A map places "auspicioushelper/Template" or "auspicioushelper/TemplateZipmover" (which zips to its
// first node and back when triggered). Its children are in the attribute "children": a JSON array of
// entities in the map's own form (name, x, y, width, height, nodes, attributes), placed in the room
// like the template. A child whose name has a builder (customClarify) is built by it and handled
// through its component's callbacks; any other is built by the entity loader and moved along.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.auspicioushelper.iop;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.auspicioushelper.iop
{
    public static class TemplateIop
    {
        internal static readonly Dictionary<string, Func<Level, LevelData, Vector2, EntityData, Component>> builders = new();

        public static Action<string, Func<Level, LevelData, Vector2, EntityData, Component>> customClarify = (name, builder) => builders[name] = builder;
        public static Action<Entity, Entity> registerEntity = (template, child) => (template as Template)?.AddChild(new List<Entity> { child }, null);
        public static Action<Entity, Entity> triggerTemplate = (template, source) => (template as ITemplateTriggerable)?.OnTrigger(new TemplateIopExp.ExternInfo(source));
        public static Func<Entity, Vector2> getTemplateLiftspeed = entity => (entity as Template)?.liftspeed ?? Vector2.Zero;
        public static Func<Entity, Entity> getParentTemplate = Template.ParentOf;
        public static Func<Entity, Player, Vector2, DashCollisionResults> registerDashhit = (template, player, dir) =>
        {
            triggerTemplate(template, player);
            return DashCollisionResults.NormalCollision;
        };
    }

    public static class TemplateIopExp
    {
        /// <summary>What set a template off.</summary>
        public class ExternInfo
        {
            public ExternInfo(Entity source) { }
        }
    }
}

namespace Celeste.Mod.auspicioushelper
{
    public interface ITemplateTriggerable
    {
        void OnTrigger(TemplateIopExp.ExternInfo info);
    }

    [CustomEntity("auspicioushelper/Template")]
    public class Template : Entity
    {
        /// <summary>How far GetChildren looks: All takes in the children of templates inside.</summary>
        public enum Propagation { All }

        private class Child
        {
            public List<Entity> Entities;
            public Component Component;
            public Vector2 Offset;
        }

        private static readonly Dictionary<Entity, Template> parents = new();
        private readonly List<Child> children = new();
        private readonly EntityData data;
        private readonly Vector2 roomOffset;
        private bool shownVisible = true, shownCollidable = true;
        public Vector2 liftspeed;

        public Template(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            this.data = data;
            roomOffset = offset;
        }

        public Vector2 virtLoc => Position;

        public static Entity ParentOf(Entity entity) => parents.TryGetValue(entity, out Template t) && t.Scene != null ? t : null;

        public override void Added(Scene scene)
        {
            base.Added(scene);
            string rooms = "{\"rooms\":[{\"name\":\"" + data.Level?.Name + "\",\"entities\":" + data.Attr("children", "[]") + "}]}";
            foreach (EntityData child in MapData.Parse(rooms).Levels[0].Entities)
            {
                child.Level = data.Level;
                if (TemplateIop.builders.TryGetValue(child.Name, out var build))
                {
                    Component component = build(scene as Level, data.Level, roomOffset, child);
                    component.GetType().GetField("parent")?.SetValue(component, this);
                    List<Entity> list = new();
                    Callback<Action<List<Entity>>>(component, "AddSelf")?.Invoke(list);
                    AddChild(list, component);
                }
                else if (EntityLoader.Create(scene as Level, data.Level, roomOffset, child, new EntityID(data.Level?.Name, child.ID)) is Entity entity)
                    AddChild(new List<Entity> { entity }, null);
            }
        }

        internal void AddChild(List<Entity> entities, Component component)
        {
            if (entities.Count == 0) return;
            foreach (Entity entity in entities)
            {
                parents[entity] = this;
                if (entity.Scene == null) Scene?.Add(entity);
            }
            Child child = new Child { Entities = entities, Component = component, Offset = entities[0].Position - virtLoc };
            children.Add(child);
            if (component == null) return;
            Callback<Action<Vector2>>(component, "SetOffsetCB")?.Invoke(virtLoc + child.Offset);
            Callback<Action<int, int, int>>(component, "ChangeStatusCB")?.Invoke(1, 1, 1);
        }

        public IList GetChildren(Type type, Propagation propagation)
        {
            List<Entity> found = new();
            foreach (Entity entity in children.SelectMany(c => c.Entities))
            {
                if (type.IsInstanceOfType(entity)) found.Add(entity);
                if (propagation == Propagation.All && entity is Template inner) found.AddRange(inner.GetChildren(type, propagation).Cast<Entity>());
            }
            return found;
        }

        public IList GetChildren(Type type) => GetChildren(type, Propagation.All);

        /// <summary>Moves the template and carries its children along, with its speed as their lift speed.</summary>
        public void MoveTo(Vector2 to)
        {
            liftspeed = (to - Position) / Engine.DeltaTime;
            Position = to;
            foreach (Child child in children)
            {
                Vector2 at = virtLoc + child.Offset;
                if (child.Component != null) Callback<Action<Vector2, Vector2>>(child.Component, "RepositionCB")?.Invoke(at, liftspeed);
                else if (child.Entities[0] is Template inner) inner.MoveTo(at);
                else if (child.Entities[0] is Platform platform) platform.MoveTo(at, liftspeed);
                else child.Entities[0].Position = at;
            }
        }

        public override void Update()
        {
            liftspeed = Vector2.Zero;
            base.Update();
            if (Visible == shownVisible && Collidable == shownCollidable) return;
            shownVisible = Visible;
            shownCollidable = Collidable;
            int vis = Visible ? 1 : -1, col = Collidable ? 1 : -1;
            foreach (Child child in children)
            {
                if (child.Component != null) Callback<Action<int, int, int>>(child.Component, "ChangeStatusCB")?.Invoke(vis, col, 0);
                else foreach (Entity entity in child.Entities) { entity.Visible = Visible; entity.Collidable = Collidable; }
            }
        }

        public override void Removed(Scene scene)
        {
            foreach (Child child in children)
            {
                foreach (Entity entity in child.Entities) parents.Remove(entity);
                if (child.Component != null) Callback<Action<bool>>(child.Component, "DestroyCB")?.Invoke(true);
                else foreach (Entity entity in child.Entities) entity.RemoveSelf();
            }
            children.Clear();
            base.Removed(scene);
        }

        private static T Callback<T>(Component component, string name) where T : Delegate =>
            component.GetType().GetField(name)?.GetValue(component) as T;
    }

    [CustomEntity("auspicioushelper/TemplateZipmover")]
    public class TemplateZipmover : Template, ITemplateTriggerable
    {
        private readonly Vector2 start;
        private readonly Vector2 target;
        private bool moving;

        public TemplateZipmover(EntityData data, Vector2 offset) : base(data, offset)
        {
            start = Position;
            target = data.Nodes.Length > 0 ? data.Nodes[0] + offset : Position;
        }

        public void OnTrigger(TemplateIopExp.ExternInfo info)
        {
            if (moving) return;
            moving = true;
            Add(new Coroutine(Sequence()));
        }

        private IEnumerator Sequence()
        {
            yield return Move(start, target, 2f);
            yield return 0.5f;
            yield return Move(target, start, 0.5f);
            moving = false;
        }

        private IEnumerator Move(Vector2 from, Vector2 to, float rate)
        {
            for (float t = 0f; t < 1f;)
            {
                t = Calc.Approach(t, 1f, rate * Engine.DeltaTime);
                MoveTo(Vector2.Lerp(from, to, Ease.SineIn(t)));
                yield return null;
            }
        }
    }
}
