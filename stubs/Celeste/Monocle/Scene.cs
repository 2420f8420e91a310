// Stand-in for the game engine's (Monocle) scene, entity list, tracker and tags: written from the
// mod's callers. Adds and removes take effect at UpdateLists; entities update and render in depth order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Scene : IEnumerable<Entity>
    {
        public float TimeActive;
        public EntityList Entities { get; private set; }
        public Tracker Tracker { get; private set; }
        public Entity HelperEntity { get; private set; }
        public event Action OnEndOfFrame;

        public Scene()
        {
            Tracker = new Tracker();
            Entities = new EntityList(this);
            HelperEntity = new Entity();
            Entities.Add(HelperEntity);
        }

        public virtual void Begin()
        {
            foreach (Entity entity in Entities.ToArray()) entity.SceneBegin(this);
        }

        public virtual void End()
        {
            foreach (Entity entity in Entities.ToArray()) entity.SceneEnd(this);
        }

        public virtual void BeforeUpdate()
        {
            TimeActive += Engine.DeltaTime;
            Entities.UpdateLists();
        }

        public virtual void Update()
        {
            Entities.Update();
        }

        public virtual void AfterUpdate()
        {
            // This stub clears OnEndOfFrame before running it, so a handler added during the call
            // waits for the next frame; Monocle runs the handlers first and then clears the event,
            // dropping any handler added meanwhile.
            if (OnEndOfFrame != null)
            {
                Action actions = OnEndOfFrame;
                OnEndOfFrame = null;
                actions();
            }
        }

        /// <summary>
        /// Empty here, like AfterRender; in Monocle these and Render forward to the scene's
        /// renderer list, which this stub does not have.
        /// </summary>
        public virtual void BeforeRender() { }

        public virtual void Render()
        {
            // Draws the visible entities inside one sprite batch using RenderMatrix, where
            // Monocle's Scene.Render instead hands drawing to its renderers.
            Draw.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend,
                Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp, null, null, null, RenderMatrix);
            Entities.Render();
            Draw.SpriteBatch.End();
        }

        public virtual void AfterRender() { }

        protected virtual Matrix RenderMatrix => Matrix.Identity;

        public bool OnInterval(float interval) =>
            (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);

        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);

        public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EntityList : IEnumerable<Entity>
    {
        public Scene Scene { get; private set; }
        private readonly List<Entity> entities = new List<Entity>();
        private readonly List<Entity> toAdd = new List<Entity>();
        private readonly List<Entity> toRemove = new List<Entity>();
        private readonly List<Entity> toAwake = new List<Entity>();
        private bool unsorted;

        internal EntityList(Scene scene) { Scene = scene; }

        internal void MarkUnsorted() => unsorted = true;

        public void Add(Entity entity)
        {
            if (!toAdd.Contains(entity) && !entities.Contains(entity)) toAdd.Add(entity);
            toRemove.Remove(entity);
        }

        public void Remove(Entity entity)
        {
            if (!toRemove.Contains(entity) && entities.Contains(entity)) toRemove.Add(entity);
            toAdd.Remove(entity);
        }

        public void UpdateLists()
        {
            if (toAdd.Count > 0)
            {
                Entity[] adding = toAdd.ToArray();
                toAdd.Clear();
                foreach (Entity entity in adding)
                {
                    if (entities.Contains(entity)) continue;
                    entities.Add(entity);
                    Scene.Tracker.EntityAdded(entity);
                    entity.Added(Scene);
                    toAwake.Add(entity);
                }
                unsorted = true;
            }
            if (toRemove.Count > 0)
            {
                Entity[] removing = toRemove.ToArray();
                toRemove.Clear();
                foreach (Entity entity in removing)
                {
                    if (!entities.Remove(entity)) continue;
                    Scene.Tracker.EntityRemoved(entity);
                    entity.Removed(Scene);
                }
            }
            if (unsorted)
            {
                unsorted = false;
                List<Entity> sorted = entities.OrderByDescending(e => e.Depth).ToList();
                entities.Clear();
                entities.AddRange(sorted);
            }
            if (toAwake.Count > 0)
            {
                Entity[] awaking = toAwake.ToArray();
                toAwake.Clear();
                foreach (Entity entity in awaking) if (entity.Scene == Scene) entity.Awake(Scene);
            }
        }

        internal void Update()
        {
            foreach (Entity entity in entities.ToArray())
                if (entity.Active && entity.Scene == Scene) entity.Update();
        }

        internal void Render()
        {
            foreach (Entity entity in entities.ToArray())
                if (entity.Visible && entity.Scene == Scene) entity.Render();
        }

        public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();
        public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();
        public Entity[] ToArray() => entities.ToArray();
        public IEnumerator<Entity> GetEnumerator() => entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class Tracked : Attribute
    {
        public bool Inherited;
        public Tracked(bool inherited = false) { Inherited = inherited; }
    }

    /// <summary>
    /// Keeps per-type lists of the entities and components whose types carry [Tracked], read from
    /// every loaded assembly; with Inherited, subclasses are listed under the tracked type too.
    /// </summary>
    public class Tracker
    {
        private static readonly Dictionary<Type, List<Type>> trackedEntityTypes = new Dictionary<Type, List<Type>>();
        private static readonly Dictionary<Type, List<Type>> trackedComponentTypes = new Dictionary<Type, List<Type>>();
        private static readonly HashSet<Type> storedEntityTypes = new HashSet<Type>();
        private static readonly HashSet<Type> storedComponentTypes = new HashSet<Type>();
        private static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public Dictionary<Type, List<Entity>> Entities { get; } = new Dictionary<Type, List<Entity>>();
        public Dictionary<Type, List<Component>> Components { get; } = new Dictionary<Type, List<Component>>();

        public Tracker()
        {
            Initialize();
            foreach (Type type in storedEntityTypes) Entities[type] = new List<Entity>();
            foreach (Type type in storedComponentTypes) Components[type] = new List<Component>();
        }

        /// <summary>Reads the [Tracked] types of every assembly loaded so far.</summary>
        public static void Initialize()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.All(scanned.Contains)) return;
            List<Type> all = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                scanned.Add(assembly);
                try { all.AddRange(assembly.GetTypes()); }
                catch (ReflectionTypeLoadException e) { all.AddRange(e.Types.Where(t => t != null)); }
            }
            all = all.Where(t => typeof(Entity).IsAssignableFrom(t) || typeof(Component).IsAssignableFrom(t)).ToList();
            trackedEntityTypes.Clear();
            trackedComponentTypes.Clear();
            storedEntityTypes.Clear();
            storedComponentTypes.Clear();
            foreach (Type type in all)
            {
                bool isEntity = typeof(Entity).IsAssignableFrom(type);
                Dictionary<Type, List<Type>> map = isEntity ? trackedEntityTypes : trackedComponentTypes;
                HashSet<Type> stored = isEntity ? storedEntityTypes : storedComponentTypes;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    Tracked attr = t.GetCustomAttribute<Tracked>(false);
                    if (attr == null || (t != type && !attr.Inherited)) continue;
                    if (!map.TryGetValue(type, out List<Type> list)) map[type] = list = new List<Type>();
                    if (!list.Contains(t)) list.Add(t);
                    stored.Add(t);
                }
            }
        }

        public bool IsEntityTracked<T>() where T : Entity => Entities.ContainsKey(typeof(T));

        public T GetEntity<T>() where T : Entity
        {
            // An untracked T gives null here, while Monocle indexes the dictionary directly and
            // throws KeyNotFoundException.
            if (Entities.TryGetValue(typeof(T), out List<Entity> list) && list.Count > 0) return (T)list[0];
            return null;
        }

        /// <summary>
        /// Likewise an untracked T gives a new empty list here, not the exception Monocle throws,
        /// and items added to that list are not kept.
        /// </summary>
        public List<Entity> GetEntities<T>() where T : Entity =>
            Entities.TryGetValue(typeof(T), out List<Entity> list) ? list : new List<Entity>();

        public List<Component> GetComponents<T>() where T : Component =>
            Components.TryGetValue(typeof(T), out List<Component> list) ? list : new List<Component>();

        internal void EntityAdded(Entity entity) => Track(Entities, trackedEntityTypes, entity, true);
        internal void EntityRemoved(Entity entity) => Track(Entities, trackedEntityTypes, entity, false);
        internal void ComponentAdded(Component component) => Track(Components, trackedComponentTypes, component, true);
        internal void ComponentRemoved(Component component) => Track(Components, trackedComponentTypes, component, false);

        /// <summary>Adds an item to, or takes it from, the list of each tracked type it is listed under.</summary>
        private static void Track<T>(Dictionary<Type, List<T>> lists, Dictionary<Type, List<Type>> tracked, T item, bool add)
        {
            if (!tracked.TryGetValue(item.GetType(), out List<Type> types)) return;
            foreach (Type t in types)
            {
                if (!lists.TryGetValue(t, out List<T> list)) lists[t] = list = new List<T>();
                if (!add) list.Remove(item);
                else if (!list.Contains(item)) list.Add(item);
            }
        }
    }

    public class BitTag
    {
        private static int totalTags;
        public int ID;
        public int Value;

        /// <summary>
        /// The name is ignored; unlike Monocle, this stub keeps no lookup of tags by name or ID.
        /// </summary>
        public BitTag(string name)
        {
            ID = totalTags++;
            Value = 1 << ID;
        }

        public static implicit operator int(BitTag tag) => tag.Value;
    }
}
