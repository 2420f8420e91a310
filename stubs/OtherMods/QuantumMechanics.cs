// Stand-in for the Quantum Mechanics mod's wonky cassette controller, its listener component and its
// module's session, as DsidesHelper reaches them by name. A controller placed in a map drives the
// shared beat while enabled: each frame, and each frozen frame, its music advances beat by beat.
using System;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Celeste.Mod.QuantumMechanics.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.QuantumMechanics
{
    public class QuantumMechanicsModuleSession
    {
        public int MusicWonkyBeatIndex;
        public int CassetteWonkyBeatIndex;
        public float MusicBeatTimer;
        public bool CassetteBlocksDisabled;
    }

    public static class QuantumMechanicsModule
    {
        private static readonly ConditionalWeakTable<global::Celeste.Session, QuantumMechanicsModuleSession> sessions = new();

        /// <summary>The mod's session of the current level's game session, made on first use.</summary>
        public static QuantumMechanicsModuleSession Session =>
            (Engine.Scene as Level)?.Session is global::Celeste.Session session ? sessions.GetValue(session, _ => new QuantumMechanicsModuleSession()) : null;
    }
}

namespace Celeste.Mod.QuantumMechanics.Entities
{
    [Tracked]
    public class WonkyCassetteListener : Component
    {
        public Action FreezeUpdate;

        public WonkyCassetteListener() : base(false, false) { }
    }

    [Tracked]
    [CustomEntity("QuantumMechanics/WonkyCassetteBlockController")]
    public class WonkyCassetteBlockController : Entity
    {
        private readonly float beatLength;
        private readonly int maxBeats;
        private bool enabled = true;

        static WonkyCassetteBlockController() => Engine.OnFrozenUpdate += FreezeUpdate;

        public WonkyCassetteBlockController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            beatLength = 60f / data.Float("bpm", 90f);
            maxBeats = Math.Max(1, data.Int("maxBeats", 16));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            base.Update();
            if (enabled && Scene is Level level) AdvanceMusic(Engine.DeltaTime, level, QuantumMechanicsModule.Session);
        }

        /// <summary>Moves the beat timer on; each full beat steps both beat indices, wrapping at maxBeats.</summary>
        private void AdvanceMusic(float time, Level level, QuantumMechanicsModuleSession session)
        {
            if (session.CassetteBlocksDisabled) return;
            session.MusicBeatTimer += time;
            while (session.MusicBeatTimer >= beatLength)
            {
                session.MusicBeatTimer -= beatLength;
                session.MusicWonkyBeatIndex = (session.MusicWonkyBeatIndex + 1) % maxBeats;
                session.CassetteWonkyBeatIndex = (session.CassetteWonkyBeatIndex + 1) % maxBeats;
            }
        }

        public void DisableAndReset(Level level, QuantumMechanicsModuleSession session)
        {
            if (enabled) Logger.Log(LogLevel.Info, "QuantumMechanics", $"wonky cassette controller at ({X:0},{Y:0}) off");
            enabled = false;
            session.CassetteBlocksDisabled = true;
            session.MusicWonkyBeatIndex = session.CassetteWonkyBeatIndex = 0;
            session.MusicBeatTimer = 0f;
        }

        public void PrepareEnable(Level level, QuantumMechanicsModuleSession session)
        {
            if (session.CassetteBlocksDisabled) return;
            if (!enabled) Logger.Log(LogLevel.Info, "QuantumMechanics", $"wonky cassette controller at ({X:0},{Y:0}) on");
            enabled = true;
        }

        /// <summary>On a frozen frame: the enabled controllers' music goes on, then each listener's FreezeUpdate runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FreezeUpdate()
        {
            if (!(Engine.Scene is Level level) || QuantumMechanicsModule.Session is not QuantumMechanicsModuleSession session) return;
            foreach (WonkyCassetteBlockController controller in level.Tracker.GetEntities<WonkyCassetteBlockController>())
                if (controller.enabled) controller.AdvanceMusic(Engine.DeltaTime, level, session);
            foreach (WonkyCassetteListener listener in level.Tracker.GetComponents<WonkyCassetteListener>())
                listener.FreezeUpdate?.Invoke();
        }
    }
}
