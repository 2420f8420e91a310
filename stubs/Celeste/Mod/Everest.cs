// Stand-in for the mod loader (Everest): the module and settings base classes, settings
// attributes, button bindings read from the keyboard, the logger, the level-exit event, and the
// [CustomEntity] registry that builds a map's entities by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste
{
    public class LevelExit : Scene
    {
        /// <summary>
        /// An empty enum here; the game's LevelExit.Mode names the ways of leaving a level, such as
        /// giving up or saving and quitting.
        /// </summary>
        public enum Mode { }
    }

    public class HiresSnow : Entity { }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class CustomEntityAttribute : Attribute
    {
        public string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod
{
    using global::Celeste.Mod.Entities;

    public abstract class EverestModule
    {
        public virtual Type SettingsType => null;
        public EverestModuleSettings _Settings { get; set; }
        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public class SettingNameAttribute : Attribute
    {
        /// <summary>
        /// The name is dropped in this stub; Everest keeps it to label the setting in its mod
        /// options menu.
        /// </summary>
        public SettingNameAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public class SettingSubTextAttribute : Attribute
    {
        public SettingSubTextAttribute(string description) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultButtonBindingAttribute : Attribute
    {
        public DefaultButtonBindingAttribute(Buttons button, Keys key) { }
    }

    /// <summary>A rebindable control: held while any of its keys is down.</summary>
    public class ButtonBinding
    {
        public List<Keys> Keys = new List<Keys>();

        /// <summary>
        /// The gamepad buttons are ignored, so Check reads only the keyboard; Everest's bindings
        /// also respond to controller buttons.
        /// </summary>
        public ButtonBinding(Buttons buttons, params Keys[] keys)
        {
            Keys.AddRange(keys);
        }

        public bool Check => Keys.Any(MInput.Keyboard.Check);
    }

    /// <summary>
    /// Everest's LogLevel also has Debug and Error levels, which this stub lacks.
    /// </summary>
    public enum LogLevel { Verbose, Info, Warn }

    public static class Logger
    {
        /// <summary>Every line logged, for a run or a test to read.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Log(LogLevel level, string tag, string message)
        {
            string line = $"[{level}] {tag}: {message}";
            Lines.Add(line);
            Console.Error.WriteLine(line);
        }

        public static void Log(string tag, string message) => Log(LogLevel.Verbose, tag, message);
    }

    public static class Everest
    {
        /// <summary>Gives a module its settings object, of the type it names, then loads it.</summary>
        public static T LoadModule<T>(T module) where T : EverestModule
        {
            if (module.SettingsType != null) module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            module.Load();
            return module;
        }

        public static class Events
        {
            public static class Level
            {
                public delegate void ExitHandler(global::Celeste.Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow);
                public static event ExitHandler OnExit;
            }
        }
    }

    /// <summary>Builds a map's entities by name from the [CustomEntity] classes of every loaded assembly.</summary>
    public static class EntityLoader
    {
        private static readonly Dictionary<string, Func<Level, LevelData, Vector2, EntityData, EntityID, Entity>> loaders = new Dictionary<string, Func<Level, LevelData, Vector2, EntityData, EntityID, Entity>>();
        private static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        private static void Scan()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    CustomEntityAttribute attr = type.GetCustomAttribute<CustomEntityAttribute>();
                    if (attr == null) continue;
                    // Only these two constructor shapes are found here. Everest also accepts other
                    // constructors, and an ID written as "name=Method" for a static generator
                    // method.
                    ConstructorInfo withId = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
                    ConstructorInfo plain = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
                    foreach (string id in attr.IDs)
                    {
                        if (withId != null) loaders[id.Trim()] = (level, levelData, offset, data, entityId) => (Entity)withId.Invoke(new object[] { data, offset, entityId });
                        else if (plain != null) loaders[id.Trim()] = (level, levelData, offset, data, entityId) => (Entity)plain.Invoke(new object[] { data, offset });
                    }
                }
            }
        }

        public static Entity Create(Level level, LevelData levelData, Vector2 offset, EntityData data, EntityID id)
        {
            Scan();
            return loaders.TryGetValue(data.Name, out var loader) ? loader(level, levelData, offset, data, id) : null;
        }
    }
}
