// Stand-in for the SpeedrunTool mod's save states, as far as DsidesHelper reaches them: the
// "SpeedrunTool.SaveLoad" interop export that registers save and load actions, and a plain save and
// load of a level's state that calls every registered action.
using System;
using System.Collections.Generic;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeedrunTool
{
    public class SaveLoadAction
    {
        public Action<Dictionary<Type, Dictionary<string, object>>, Level> SaveState, LoadState;
        public Action<Level> BeforeSaveState, BeforeLoadState;
        public Action PreCloneEntities;
        internal readonly Dictionary<Type, Dictionary<string, object>> Values = new Dictionary<Type, Dictionary<string, object>>();
    }

    public static class StateManager
    {
        internal static readonly List<SaveLoadAction> Actions = new List<SaveLoadAction>();

        /// <summary>Saves the level's state: each action's values are taken anew.</summary>
        public static void SaveState(Level level)
        {
            foreach (SaveLoadAction action in Actions.ToArray())
            {
                action.BeforeSaveState?.Invoke(level);
                action.PreCloneEntities?.Invoke();
                action.Values.Clear();
                action.SaveState?.Invoke(action.Values, level);
            }
        }

        /// <summary>Puts the saved state back into the level through each action.</summary>
        public static void LoadState(Level level)
        {
            foreach (SaveLoadAction action in Actions.ToArray())
            {
                action.BeforeLoadState?.Invoke(level);
                action.LoadState?.Invoke(action.Values, level);
            }
        }
    }

    [ModExportName("SpeedrunTool.SaveLoad")]
    public static class SaveLoadExports
    {
        public static object RegisterSaveLoadAction(Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
            Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState, Action clearState,
            Action<Level> beforeSaveState, Action<Level> beforeLoadState, Action preCloneEntities)
        {
            SaveLoadAction action = new SaveLoadAction
            {
                SaveState = saveState, LoadState = loadState,
                BeforeSaveState = beforeSaveState, BeforeLoadState = beforeLoadState, PreCloneEntities = preCloneEntities,
            };
            StateManager.Actions.Add(action);
            return action;
        }

        public static void Unregister(object action) => StateManager.Actions.Remove(action as SaveLoadAction);
    }
}
