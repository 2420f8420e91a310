/*
 * Stops cassette-block music by reaching into the level's CassetteBlockManager through reflection:
 * it sets the manager's private isLevelMusic flag, then stops and clears any sfx instance and ends
 * any snapshot the manager holds. Awake applies this once and Update repeats it every frame, so
 * whatever the manager holds at that moment is cleared again. Nothing happens when
 * disableCassetteMusic is false, the session or its area is null, or no manager is tracked.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using FMOD.Studio;

namespace Celeste.Mod.DsidesHelper
{
    [CustomEntity("DsidesHelper/BackgroundCassetteController")]
    public class BackgroundCassetteController : Entity
    {
        private readonly bool disableCassetteMusic;
        private readonly string cassetteMusic;

        public BackgroundCassetteController(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            this.disableCassetteMusic = data.Bool("disableCassetteMusic", true);
            this.cassetteMusic = data.Attr("cassetteMusic", "event:/game/05_mirror_temple/cassette_block");
            // TransitionUpdate keeps Update running while the level transitions between rooms.
            Tag = Tags.TransitionUpdate;
            Depth = -10000;
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);

            if (scene is Level level)
            {
                Apply(level);
            }
        }

        public override void Update()
        {
            base.Update();

            if (Scene is Level level)
            {
                Apply(level);
            }
        }

        private void Apply(Level level)
        {
            if (level.Session == null || level.Session.Area == null)
            {
                return;
            }

            if (!this.disableCassetteMusic)
            {
                return;
            }

            this.TryDisableCassetteMusic(level);
        }

        private bool TryDisableCassetteMusic(Level level)
        {
            // When no manager is tracked, this frame does nothing and the next Update tries again.
            CassetteBlockManager manager = level.Tracker.GetEntity<CassetteBlockManager>();
            if (manager == null) return false;

            ForceManagerToLevelMusic(manager);
            return true;
        }

        private static void ForceManagerToLevelMusic(CassetteBlockManager manager)
        {
            if (manager == null) return;
            SetPrivateField(manager, "isLevelMusic", true);

            // After stopping, each field is set to null, so the next pass reads null and doesn't
            // stop or end the same instance again.
            EventInstance sfx = GetPrivateEventInstance(manager, "sfx");
            if (sfx != null)
            {
                Audio.Stop(sfx, false);
                SetPrivateField(manager, "sfx", null);
            }

            EventInstance snapshot = GetPrivateEventInstance(manager, "snapshot");
            if (snapshot != null)
            {
                Audio.EndSnapshot(snapshot);
                SetPrivateField(manager, "snapshot", null);
            }
        }

        private static void SetPrivateField(object target, string fieldName, object value)
        {
            // GetField searches only non-public instance fields visible on the runtime type, and
            // when the name isn't found the null-conditional skips the write silently.
            target.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(target, value);
        }

        private static EventInstance GetPrivateEventInstance(object target, string fieldName)
        {
            // This yields null when the field is missing, holds null or isn't an EventInstance,
            // and the callers then skip stopping it.
            return target.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(target) as EventInstance;
        }
    }
}
