/*
 * Chains several foreign wonky cassette controllers so only one drives the beat at a time, moving
 * to the next when the active one's beat wraps. Load finds the foreign types and members by
 * reflection and IL-hooks the controller's Update and static FreezeUpdate so each first asks this
 * class whether to run. Each level maps to one instance whose chain matches its nodes to the
 * nearest foreign controllers. The level's first foreign controller then dispatches to the active
 * member, and CheckForLoop sets a switch that the next dispatch applies. Save-state callbacks keep
 * the active index and pending flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.ModInterop;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.DsidesHelper {
    /// <summary>
    /// Placed from map data with nodes; each node picks one foreign controller for the chain, in
    /// node order.
    /// </summary>
    [Tracked(false)]
    [CustomEntity("DsidesHelper/ShatteringCassetteController")]
    public class ShatteringCassetteController : Entity {
        /// <summary>
        /// Full type names are looked up across all loaded assemblies by FindType; if a type is
        /// absent it resolves to null and no hook is installed.
        /// </summary>
        private const string QuantumControllerName =
            "Celeste.Mod.QuantumMechanics.Entities.WonkyCassetteBlockController";
        private const string QuantumModuleName = "Celeste.Mod.QuantumMechanics.QuantumMechanicsModule";
        private const string QuantumSessionName = "Celeste.Mod.QuantumMechanics.QuantumMechanicsModuleSession";
        /// <summary>
        /// One sequence per level; adding a second instance to the same level overwrites the first
        /// in this map, and removing the first then leaves the second in place.
        /// </summary>
        private static readonly Dictionary<Level, ShatteringCassetteController> Controllers =
            new Dictionary<Level, ShatteringCassetteController>();
        private static readonly List<ShatteringCassetteController> ActiveControllers =
            new List<ShatteringCassetteController>();
        /// <summary>
        /// Non-null only after every reflected member was found; ResolveQuantumHook treats it as
        /// the installed flag, so a failed resolve is tried again on each Added.
        /// </summary>
        private static ILHook quantumUpdateHook;
        private static ILHook quantumFreezeUpdateHook;
        private static Type quantumControllerType;
        private static Type quantumSessionType;
        private static Type quantumListenerType;
        private static object saveLoadRegistration;
        /// <summary>
        /// These are filled before the null check in ResolveQuantumHook, so some may be set even
        /// when no hook is installed.
        /// </summary>
        private static MethodInfo update;
        private static MethodInfo advanceMusic;
        private static MethodInfo freezeUpdate;
        private static MethodInfo disableAndReset;
        private static MethodInfo prepareEnable;
        private static FieldInfo musicWonkyBeatIndex;
        private static FieldInfo cassetteWonkyBeatIndex;
        private static FieldInfo maxBeats;
        private static PropertyInfo quantumSession;
        /// <summary>
        /// Node positions in world space; their count is the target chain length, and most paths
        /// act only when chain.Count equals it.
        /// </summary>
        private readonly List<Vector2> nodes = new List<Vector2>();
        /// <summary>
        /// Foreign controllers matched to nodes, in node order; rebuilt while it is shorter than
        /// nodes or a member has left the level.
        /// </summary>
        private List<Entity> chain;
        /// <summary>
        /// Index into chain of the controller that currently drives the beat; kept across rebuilds
        /// and save-states.
        /// </summary>
        private int activeIndex;
        /// <summary>
        /// Set by CheckForLoop when the active controller's beat wraps; the next dispatch clears it
        /// and advances activeIndex modulo the chain length.
        /// </summary>
        private bool switchPending;
        /// <summary>
        /// The controller last enabled through SetActiveController, so a switch can disable it
        /// before the next one is prepared.
        /// </summary>
        private Entity lastActiveController;
        /// <summary>
        /// True while this class invokes a foreign Update or AdvanceMusic, so the hooked Update
        /// entered by that call runs its own body instead of redirecting again.
        /// </summary>
        private bool dispatching;
        private int lastLoggedChainCount = -1;
        /// <summary>
        /// Beat index and beat timer seen on the previous frame, used to spot the music moving
        /// backwards; -1 and NaN mean nothing has been seen yet.
        /// </summary>
        private int lastObservedBeat = -1;
        private float lastObservedTimer = float.NaN;

        /// <summary>
        /// Nodes get the same room offset as the position; TransitionUpdate keeps Update running
        /// during room transitions.
        /// </summary>
        public ShatteringCassetteController(EntityData data, Vector2 offset) : base(data.Position + offset) {
            foreach(Vector2 node in data.Nodes) {
                nodes.Add(node + offset);
            }
            Tag = Tags.TransitionUpdate;
            Depth = -10000;
        }

        /// <summary>
        /// If the foreign types are not found here, Added tries the resolution again.
        /// </summary>
        public static void Load() {
            ResolveQuantumHook();
            SetupSaveLoadInterop();
        }

        /// <summary>
        /// Disposing the IL hooks removes the guards from the foreign methods; the save-state
        /// registration is released only if the unregister import was bound.
        /// </summary>
        public static void Unload() {
            quantumUpdateHook?.Dispose();
            quantumFreezeUpdateHook?.Dispose();
            quantumUpdateHook = null;
            quantumFreezeUpdateHook = null;
            Controllers.Clear();
            ActiveControllers.Clear();
            quantumControllerType = null;
            quantumSessionType = null;
            quantumListenerType = null;
            if(saveLoadRegistration != null && SaveLoadImports.Unregister != null) {
                SaveLoadImports.Unregister(saveLoadRegistration);
            }
            saveLoadRegistration = null;
        }

        /// <summary>
        /// Hook resolution is retried before the chain is built, because matching needs the
        /// resolved controller type.
        /// </summary>
        public override void Added(Scene scene) {
            base.Added(scene);
            if(scene is Level level) {
                Controllers[level] = this;
                ActiveControllers.Add(this);
                ResolveQuantumHook();
                RebuildChain(level);
            }
        }

        public override void Removed(Scene scene) {
            if(scene is Level level) {
                if(Controllers.TryGetValue(level, out ShatteringCassetteController current) && current == this) {
                    Controllers.Remove(level);
                }
                ActiveControllers.Remove(this);
            }
            base.Removed(scene);
        }

        public override void Update() {
            base.Update();

            // Foreign controllers added after this one are picked up here on later frames, since
            // an incomplete chain is rebuilt every frame.
            if(Scene is Level sceneLevel && (chain == null || chain.Count < nodes.Count || chain.Any((controller) => controller.Scene != sceneLevel))) {
                RebuildChain(sceneLevel);
            }

            // Rewind detection only runs on a full chain.
            if(Scene is Level level && chain != null && chain.Count == nodes.Count && chain.Count > 0) {
                DetectRestoredQuantumState(level);
            }
        }

        /// <summary>
        /// Example: a beat of 8 last frame and 6 now (below 8 - 1) counts as a restore, while 7
        /// does not, so a one-beat step back is tolerated, nor does 0, where the beat wraps or a
        /// switch resets it; a timer more than 0.05 lower within the same beat also counts, while
        /// the timer starting again with a new beat does not. On a restore the pending switch and
        /// dispatch guard are cleared and the active chain member is enabled again.
        /// </summary>
        private void DetectRestoredQuantumState(Level level) {
            object session = quantumSession?.GetValue(null, null);
            if(session == null || musicWonkyBeatIndex == null) {
                return;
            }

            int beat = (int)musicWonkyBeatIndex.GetValue(session);
            // The timer field is looked up on the session's runtime type every frame; if it is
            // missing the timer counts as 0.
            FieldInfo musicBeatTimerField = session.GetType().GetField("MusicBeatTimer", BindingFlags.Instance | BindingFlags.Public);
            float beatTimer = musicBeatTimerField == null ? 0f : (float)musicBeatTimerField.GetValue(session);
            if((lastObservedBeat >= 0 && ((beat != 0 && beat < lastObservedBeat - 1) || (beat == lastObservedBeat && !float.IsNaN(lastObservedTimer) && beatTimer < lastObservedTimer - 0.05f)))) {
                switchPending = false;
                dispatching = false;
                lastActiveController = null;
                RestoreActiveController(level);
            }

            // Recorded every frame, including right after a restore, so the next comparison starts
            // from the restored values.
            lastObservedBeat = beat;
            lastObservedTimer = beatTimer;
        }

        /// <summary>
        /// Each node, in order, takes the nearest remaining candidate by squared distance, which is
        /// then removed, so no controller is used twice. Example: two nodes but one controller in
        /// the level gives a chain of length 1, which most callers treat as incomplete.
        /// </summary>
        private void RebuildChain(Level level) {
            chain = new List<Entity>();
            // An unresolved controller type or no nodes leaves an empty, non-null chain.
            if(quantumControllerType == null || nodes.Count == 0) {
                return;
            }

            List<Entity> candidates = GetQuantumControllers(level).ToList();
            foreach(Vector2 node in nodes) {
                Entity match = candidates.OrderBy((candidate) => Vector2.DistanceSquared(candidate.Position, node)).FirstOrDefault();
                if(match != null && !chain.Contains(match)) {
                    chain.Add(match);
                    candidates.Remove(match);
                }
            }

            // Example: index 2 with a new chain of 2 becomes 1; an empty chain gives 0.
            activeIndex = Math.Min(activeIndex, Math.Max(0, chain.Count - 1));
            if(chain.Count > 0) {
                SetActiveController(level, chain[activeIndex]);
            }

            // Logs only when the count changes, since Update may rebuild every frame while the
            // chain is incomplete.
            if(lastLoggedChainCount != chain.Count) {
                lastLoggedChainCount = chain.Count;
                Logger.Log(LogLevel.Info, "DsidesHelper", $"ShatteringCassetteController found {chain.Count}/{nodes.Count} Quantum controllers in {level.Session?.Level ?? "unknown room"}.");
            }
        }

        /// <summary>
        /// Both IL hooks are installed only if every foreign member resolves by name; otherwise it
        /// logs a warning and leaves no hook, so the next call tries again.
        /// </summary>
        private static void ResolveQuantumHook() {
            if(quantumUpdateHook != null) {
                return;
            }

            quantumControllerType = FindType(QuantumControllerName);
            quantumSessionType = FindType(QuantumSessionName);
            quantumListenerType = FindType("Celeste.Mod.QuantumMechanics.Entities.WonkyCassetteListener");
            Type moduleType = FindType(QuantumModuleName);
            if(quantumControllerType == null || quantumSessionType == null || moduleType == null) {
                return;
            }

            update = quantumControllerType.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public);
            advanceMusic = quantumControllerType.GetMethod("AdvanceMusic", BindingFlags.Instance | BindingFlags.NonPublic);
            freezeUpdate = quantumControllerType.GetMethod("FreezeUpdate", BindingFlags.Static | BindingFlags.NonPublic);
            disableAndReset = quantumControllerType.GetMethod("DisableAndReset", BindingFlags.Instance | BindingFlags.Public);
            prepareEnable = quantumControllerType.GetMethod("PrepareEnable", BindingFlags.Instance | BindingFlags.Public);
            maxBeats = quantumControllerType.GetField("maxBeats", BindingFlags.Instance | BindingFlags.NonPublic);
            musicWonkyBeatIndex = quantumSessionType.GetField("MusicWonkyBeatIndex", BindingFlags.Instance | BindingFlags.Public);
            cassetteWonkyBeatIndex = quantumSessionType.GetField("CassetteWonkyBeatIndex", BindingFlags.Instance | BindingFlags.Public);
            quantumSession = moduleType.GetProperty("Session", BindingFlags.Static | BindingFlags.Public);
            if(update == null || advanceMusic == null || freezeUpdate == null || quantumListenerType == null || disableAndReset == null || prepareEnable == null || maxBeats == null ||
                musicWonkyBeatIndex == null || cassetteWonkyBeatIndex == null || quantumSession == null) {
                Logger.Log(LogLevel.Warn, "DsidesHelper", "ShatteringCassetteController could not resolve Quantum Mechanics hooks.");
                return;
            }

            quantumUpdateHook = new ILHook(update, PatchQuantumUpdate);
            quantumFreezeUpdateHook = new ILHook(freezeUpdate, PatchQuantumFreezeUpdate);
            Logger.Log(LogLevel.Info, "DsidesHelper", "ShatteringCassetteController installed Quantum Mechanics hooks.");
        }

        /// <summary>
        /// ModInterop binds the import fields to exports of the named module when present; unbound
        /// fields stay null and registration is skipped, and the handle check prevents registering
        /// twice.
        /// </summary>
        private static void SetupSaveLoadInterop() {
            typeof(SaveLoadImports).ModInterop();
            if(SaveLoadImports.RegisterSaveLoadAction == null || saveLoadRegistration != null) {
                return;
            }

            // Only the save and load callbacks are supplied; the remaining four slots are null.
            saveLoadRegistration = SaveLoadImports.RegisterSaveLoadAction(SaveState, LoadState, null, null, null, null);
        }

        /// <summary>
        /// Only the active index and pending flag are stored; everything else is derived again on
        /// load.
        /// </summary>
        private static void SaveState(Dictionary<Type, Dictionary<string, object>> values, Level level) {
            if(level == null || !Controllers.TryGetValue(level, out ShatteringCassetteController controller)) {
                return;
            }

            values[typeof(ShatteringCassetteController)] = new Dictionary<string, object> {
                ["activeIndex"] = controller.activeIndex,
                ["switchPending"] = controller.switchPending
            };
        }

        /// <summary>
        /// Convert accepts any boxed number or bool stored under these keys. After restoring, the
        /// chain is rebuilt against the restored level's entities and the active member is enabled
        /// again.
        /// </summary>
        private static void LoadState(Dictionary<Type, Dictionary<string, object>> values, Level level) {
            if(level == null || !Controllers.TryGetValue(level, out ShatteringCassetteController controller)) {
                return;
            }

            if(values.TryGetValue(typeof(ShatteringCassetteController), out Dictionary<string, object> saved)) {
                if(saved.TryGetValue("activeIndex", out object activeIndexValue)) {
                    controller.activeIndex = Convert.ToInt32(activeIndexValue);
                }
                if(saved.TryGetValue("switchPending", out object switchPendingValue)) {
                    controller.switchPending = Convert.ToBoolean(switchPendingValue);
                }
            }

            // With lastActiveController cleared, the SetActiveController call inside RebuildChain
            // disables and resets the active member itself before preparing it.
            controller.dispatching = false;
            controller.lastActiveController = null;
            controller.RebuildChain(level);
            controller.RestoreActiveController(level);
        }

        /// <summary>
        /// Prepends a guard to the foreign Update: this is cast to Entity and passed to
        /// BeforeWonkyUpdate, and a false result returns before the original body runs.
        /// </summary>
        private static void PatchQuantumUpdate(ILContext context) {
            ILCursor cursor = new ILCursor(context);
            ILLabel runVanilla = cursor.DefineLabel();

            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Castclass, typeof(Entity));
            cursor.EmitDelegate<Func<Entity, bool>>(BeforeWonkyUpdate);
            cursor.Emit(OpCodes.Brtrue, runVanilla);
            cursor.Emit(OpCodes.Ret);
            cursor.MarkLabel(runVanilla);
        }

        /// <summary>
        /// Same guard for the static FreezeUpdate, which has no instance; a false result from
        /// HandleQuantumFreezeUpdate skips the original.
        /// </summary>
        private static void PatchQuantumFreezeUpdate(ILContext context) {
            ILCursor cursor = new ILCursor(context);
            ILLabel runVanilla = cursor.DefineLabel();

            cursor.EmitDelegate<Func<bool>>(HandleQuantumFreezeUpdate);
            cursor.Emit(OpCodes.Brtrue, runVanilla);
            cursor.Emit(OpCodes.Ret);
            cursor.MarkLabel(runVanilla);
        }

        /// <summary>
        /// With a full chain in the current level, it applies a pending switch, advances only the
        /// active controller's music by the frame delta, runs the listeners' freeze callbacks and
        /// suppresses the original; in any other case the original runs.
        /// </summary>
        private static bool HandleQuantumFreezeUpdate() {
            Level level = Engine.Scene as Level;
            ShatteringCassetteController controller = level != null && Controllers.TryGetValue(level, out ShatteringCassetteController value) ? value : null;
            if(controller == null || controller.chain == null || controller.chain.Count != controller.nodes.Count || controller.chain.Count == 0) {
                return true;
            }

            if(controller.switchPending) {
                controller.switchPending = false;
                // Example: with three controllers, index 2 wraps to 0.
                controller.activeIndex = (controller.activeIndex + 1) % controller.chain.Count;
                SetActiveController(level, controller.chain[controller.activeIndex]);
            }

            controller.AdvanceActiveController(level, Engine.DeltaTime);
            InvokeListenerFreezeUpdates(level);
            return false;
        }

        /// <summary>
        /// Closes the tracker's parameterless generic GetComponents over the listener type and
        /// calls each component's FreezeUpdate field; a field that is null or not an Action is
        /// skipped.
        /// </summary>
        private static void InvokeListenerFreezeUpdates(Level level) {
            if(level == null || quantumListenerType == null) {
                return;
            }

            FieldInfo freezeUpdateField = quantumListenerType.GetField("FreezeUpdate", BindingFlags.Instance | BindingFlags.Public);
            if(freezeUpdateField == null) {
                return;
            }

            MethodInfo getComponents = level.Tracker.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault((method) => method.IsGenericMethodDefinition && method.Name == "GetComponents" && method.GetParameters().Length == 0);
            if(getComponents == null) {
                return;
            }

            if(!(getComponents.MakeGenericMethod(quantumListenerType).Invoke(level.Tracker, null) is IEnumerable components)) {
                return;
            }

            foreach(object component in components) {
                (freezeUpdateField.GetValue(component) as Action)?.Invoke();
            }
        }

        /// <summary>
        /// Without a full chain every controller runs normally, and during this class's own
        /// dispatch the call passes through. Otherwise only the first foreign controller in the
        /// level's entity list drives: it applies a pending switch, updates the active chain member
        /// with dispatching set, then checks for a loop. Every other call is suppressed, including
        /// controllers outside the chain and a first controller that is not chained.
        /// </summary>
        private static bool BeforeWonkyUpdate(Entity controller) {
            Level level = controller.Scene as Level;
            ShatteringCassetteController sequence = level == null || !Controllers.TryGetValue(level, out ShatteringCassetteController value) ? null : value;
            if(sequence == null || sequence.chain == null || sequence.chain.Count != sequence.nodes.Count || sequence.chain.Count == 0) {
                return true;
            }

            Entity first = GetQuantumControllers(level).ToList().FirstOrDefault();
            int controllerIndex = sequence.chain.IndexOf(controller);
            if(sequence.dispatching) {
                return true;
            }

            if(controllerIndex < 0 || controller != first) {
                return false;
            }

            if(sequence.switchPending) {
                sequence.switchPending = false;
                sequence.activeIndex = (sequence.activeIndex + 1) % sequence.chain.Count;
                SetActiveController(level, sequence.chain[sequence.activeIndex]);
            }

            object session = quantumSession.GetValue(null, null);
            // Reading the beat before the update lets CheckForLoop see a wrap that happens inside
            // the call.
            int previousBeat = (int)cassetteWonkyBeatIndex.GetValue(session);
            sequence.dispatching = true;
            // The finally clears the guard even if the reflected call throws, so later frames do
            // not keep passing through.
            try {
                update.Invoke(sequence.chain[sequence.activeIndex], null);
            } finally {
                sequence.dispatching = false;
            }

            sequence.CheckForLoop(level, previousBeat);
            return false;
        }

        /// <summary>
        /// Freeze-path counterpart of the dispatch in BeforeWonkyUpdate, passing the delta, level
        /// and session to AdvanceMusic; it returns early while a dispatch is already running.
        /// </summary>
        private void AdvanceActiveController(Level level, float deltaTime) {
            object session = quantumSession?.GetValue(null, null);
            if(level == null || session == null || advanceMusic == null || chain == null || chain.Count == 0 || dispatching) {
                return;
            }

            if(switchPending) {
                switchPending = false;
                activeIndex = (activeIndex + 1) % chain.Count;
                SetActiveController(level, chain[activeIndex]);
            }

            Entity active = chain[activeIndex];
            int previousBeat = (int)cassetteWonkyBeatIndex.GetValue(session);
            dispatching = true;
            try {
                advanceMusic.Invoke(active, new object[] { deltaTime, level, session });
            } finally {
                dispatching = false;
            }

            CheckForLoop(level, previousBeat);
        }

        /// <summary>
        /// Example: maxBeats 16 gives a last beat of 15; a step starting at 15, or one going from
        /// 14 to 0, sets switchPending. Without previousBeat only the last-beat test can match, and
        /// a chain of one never switches.
        /// </summary>
        private void CheckForLoop(Level level, int? previousBeat = null) {
            object session = quantumSession?.GetValue(null, null);
            if(session == null || chain == null || chain.Count <= 1 || activeIndex < 0 || activeIndex >= chain.Count) {
                return;
            }

            int previous = previousBeat ?? (int)cassetteWonkyBeatIndex.GetValue(session);
            int current = (int)cassetteWonkyBeatIndex.GetValue(session);
            int maxBeat = (int)maxBeats.GetValue(chain[activeIndex]) - 1;
            if(previous >= maxBeat || current < previous) {
                switchPending = true;
            }
        }

        /// <summary>
        /// When the target differs from the sequence's last active controller, the previous one is
        /// disabled and reset, or the target itself if none was set yet. Controllers outside the
        /// chain skip that step but are still prepared.
        /// </summary>
        private static void SetActiveController(Level level, Entity activeController) {
            object session = quantumSession?.GetValue(null, null);
            if(session == null || level == null || disableAndReset == null || prepareEnable == null) {
                return;
            }

            ShatteringCassetteController coordinator = coordinatorFor(level, activeController);
            if(coordinator != null && coordinator.lastActiveController != activeController) {
                if(coordinator.lastActiveController != null) {
                    disableAndReset.Invoke(coordinator.lastActiveController, new object[] { level, session });
                } else {
                    disableAndReset.Invoke(activeController, new object[] { level, session });
                }
                coordinator.lastActiveController = activeController;
            }

            // The flag field is looked up by name and skipped if absent; it is set false before
            // every PrepareEnable.
            session.GetType().GetField("CassetteBlocksDisabled", BindingFlags.Instance | BindingFlags.Public)?.SetValue(session, false);
            prepareEnable.Invoke(activeController, new object[] { level, session });
        }

        /// <summary>
        /// Re-enables the active member without disabling any other, and records it so the next
        /// switch disables it.
        /// </summary>
        private void RestoreActiveController(Level level) {
            if(level == null || chain == null || chain.Count == 0 || quantumSession == null || prepareEnable == null) {
                return;
            }

            object session = quantumSession.GetValue(null, null);
            if(session == null) {
                return;
            }

            // Example: a saved index 4 with a chain of 3 becomes 2; a negative index becomes 0.
            activeIndex = Math.Max(0, Math.Min(activeIndex, chain.Count - 1));
            session.GetType().GetField("CassetteBlocksDisabled", BindingFlags.Instance | BindingFlags.Public)?.SetValue(session, false);
            prepareEnable.Invoke(chain[activeIndex], new object[] { level, session });
            lastActiveController = chain[activeIndex];
        }

        /// <summary>
        /// Returns the level's sequence only when its chain contains the given controller.
        /// </summary>
        private static ShatteringCassetteController coordinatorFor(Level level, Entity activeController) {
            if(level == null || !Controllers.TryGetValue(level, out ShatteringCassetteController controller) || controller.chain == null || !controller.chain.Contains(activeController)) {
                return null;
            }

            return controller;
        }

        /// <summary>
        /// Passing false makes GetType return null instead of throwing, so the first assembly that
        /// defines the name wins.
        /// </summary>
        private static Type FindType(string fullName) {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select((assembly) => assembly.GetType(fullName, false))
                .FirstOrDefault((type) => type != null);
        }

        /// <summary>
        /// Matches the exact type, so subclasses are left out; results follow the level's entity
        /// order, which decides the driver in BeforeWonkyUpdate.
        /// </summary>
        private static IEnumerable<Entity> GetQuantumControllers(Level level) {
            if(level == null || quantumControllerType == null) {
                return Enumerable.Empty<Entity>();
            }

            return level.Entities.Where((entity) => entity != null && entity.GetType() == quantumControllerType);
        }

        /// <summary>
        /// RegisterSaveLoadAction takes save and load callbacks followed by four optional ones and
        /// returns a handle that Unregister accepts.
        /// </summary>
        [ModImportName("SpeedrunTool.SaveLoad")]
        private static class SaveLoadImports {
            public static Func<Action<Dictionary<Type, Dictionary<string, object>>, Level>,
                Action<Dictionary<Type, Dictionary<string, object>>, Level>, Action, Action<Level>, Action<Level>, Action, object>
                RegisterSaveLoadAction;

            public static Action<object> Unregister;
        }
    }
}
