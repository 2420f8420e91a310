/*
 * Teleports the player into another room with a short screen glitch when they enter the trigger,
 * either for good or for about a tenth of a second before sending them back. OnEnter checks its
 * guards, ramps the glitch effect up and then queues PerformTeleportation at the end of the frame.
 * PerformTeleportation captures the player's dashes, stamina and facing and hands them to the
 * permanent or the temporary path. Both paths swap rooms the same way: they shift the player and
 * camera into room-local coordinates, unload, load the target room and shift back, carrying
 * followers across as global entities. With useDelay, OnStay calls OnEnter again once the
 * countdown kept by Update has gone below zero.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.DsidesHelper
{
    [Tracked(false)]
    [CustomEntity("DsidesHelper/GlitchTeleportTrigger")]
    public class GlitchTeleportTrigger : Trigger
    {
        /// <summary>
        /// Name of the room to load; when it is empty, OnEnter does nothing.
        /// </summary>
        public string targetRoom;
        public bool useDelay;
        /// <summary>
        /// Update counts this down every frame while the trigger is in the scene, not from when the
        /// player enters. While it is zero or above and useDelay is set, entering does nothing.
        /// </summary>
        public float delayDuration;
        /// <summary>
        /// Makes the session flag name unique to this placement, so removeTrigger disables only
        /// this trigger.
        /// </summary>
        public EntityID entityId;
        public bool customSpawnPoint;
        public float spawnX;
        public float spawnY;
        /// <summary>
        /// When set, firing writes a session flag that blocks this trigger for the rest of the
        /// session.
        /// </summary>
        public bool removeTrigger;
        public bool silencedTransition;
        /// <summary>
        /// When set, glitchAmount is used as the peak glitch strength; otherwise the peak is half
        /// of it.
        /// </summary>
        public bool glitchIntensity;
        public float glitchAmount;
        public bool permanentTeleport;
        /// <summary>
        /// Set on the first firing and never cleared in this class, so one instance teleports at
        /// most once while it exists.
        /// </summary>
        private bool teleportStarted;

        public GlitchTeleportTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset)
        {
            targetRoom = data.Attr("targetRoom", "");
            useDelay = data.Bool("useDelay", false);
            delayDuration = data.Float("delayDuration", 0f);
            entityId = id;
            customSpawnPoint = data.Bool("customSpawnPoint", false);
            spawnX = data.Float("spawnX", 0f);
            spawnY = data.Float("spawnY", 0f);
            removeTrigger = data.Bool("removeTrigger", false);
            silencedTransition = data.Bool("silencedTransition", false);
            glitchIntensity = data.Bool("glitchIntensity", false);
            glitchAmount = data.Float("glitchAmount", 0.5f);
            permanentTeleport = data.Bool("permanentTeleport", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            var level = SceneAs<Level>();
            Session session = level.Session;
            // Session flags outlive room reloads, so a trigger disabled through removeTrigger
            // stays disabled when its room is loaded again.
            string flagName = "GlitchTeleportDisabled_" + entityId.ToString();

            // Returns early if the trigger has already fired, is disabled by its flag, or still
            // has a delay running. With useDelay, the firing happens through OnStay.
            if (teleportStarted || session.GetFlag(flagName) || (useDelay && delayDuration >= 0f))
            {
                return;
            }

            if (targetRoom.Length == 0)
            {
                return;
            }

            // Set before the tween starts, so further OnEnter or OnStay calls during the 0.15 s
            // ramp are ignored.
            teleportStarted = true;
            if (removeTrigger)
            {
                session.SetFlag(flagName);
            }

            Audio.Play("event:/new_content/game/10_farewell/glitch_short");

            // Example: with glitchAmount 0.5 the peak is 0.5 when glitchIntensity is set, and 0.25
            // otherwise.
            float glitchPower = glitchIntensity ? glitchAmount : 0.5f * glitchAmount;

            // Ramps Glitch.Value from 0 up to glitchPower over 0.15 s. The tween is attached to
            // the player, which the room swap keeps alive by removing and re-adding it.
            var glitchTween = Tween.Create(Tween.TweenMode.Oneshot, null, 0.15f, start: true);
            glitchTween.OnUpdate = (Tween t) =>
            {
                Glitch.Value = glitchPower * t.Eased;
            };
            glitchTween.OnComplete = (Tween t) =>
            {
                // The room swap is deferred to the end of the frame, so entities are not unloaded
                // while the scene is still updating.
                level.OnEndOfFrame += () => PerformTeleportation(player, level);
            };
            player.Add(glitchTween);
        }

        private void PerformTeleportation(Player player, Level level)
        {
            // These values are captured before any swap. originalPosition is in absolute world
            // space; both paths use it, either to return the player or to offset followers.
            Vector2 originalPosition = player.Position;
            LevelData currentLevelData = level.Session.LevelData;
            int playerDashes = player.Dashes;
            float playerStamina = player.Stamina;
            Facings playerFacing = player.Facing;

            if (permanentTeleport)
            {
                PerformPermanentTeleportation(player, level, originalPosition, currentLevelData, playerDashes, playerStamina, playerFacing);
            }
            else
            {
                PerformTemporaryGlitch(player, level, originalPosition, currentLevelData, playerDashes, playerStamina, playerFacing);
            }
        }

        private void PerformTemporaryGlitch(Player player, Level level, Vector2 originalPosition, LevelData currentLevelData, int playerDashes, float playerStamina, Facings playerFacing)
        {
            // Followers are tagged Global so that UnloadLevel keeps them. Their parent IDs go into
            // DoNotLoad so the loaded room does not spawn a second copy. Both changes are undone
            // after the swap.
            var leader = player.Get<Leader>();
            foreach (Follower follower in leader.Followers)
            {
                if (follower.Entity != null)
                {
                    follower.Entity.AddTag(Tags.Global);
                    level.Session.DoNotLoad.Add(follower.ParentEntityID);
                }
            }

            string originalRoom = level.Session.Level;
            level.Session.Level = targetRoom;
            // Converting to room-local coordinates and back keeps the same offset in the new room.
            // Example: a player at (1040,560) in a room at (1000,500) is local (40,60) and lands
            // at (2040,60) in a room at (2000,0).
            player.Position -= currentLevelData.Position;
            level.Camera.Position -= currentLevelData.Position;
            // The player is removed before the unload and added back before LoadLevel, so the same
            // Player instance outlives the unload and is present when the target room loads.
            level.Remove(player);
            level.UnloadLevel();
            level.Add(player);
            level.LoadLevel(Player.IntroTypes.Transition);

            LevelData newLevelData = level.Session.LevelData;
            if (customSpawnPoint)
            {
                // spawnX and spawnY are offsets from the target room's origin, not world
                // coordinates.
                player.Position = newLevelData.Position + new Vector2(spawnX, spawnY);
            }
            else
            {
                player.Position = player.Position + newLevelData.Position;
            }
            level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);

            // After 0.1 s the player is sent back; the return is again deferred to the end of the
            // frame.
            var tween = Tween.Create(Tween.TweenMode.Oneshot, null, 0.1f, start: true);
            tween.OnComplete = (Tween t) =>
            {
                level.OnEndOfFrame += () =>
                {
                    level.Session.Level = originalRoom;
                    // The local-coordinate step runs in reverse: the player is made local to the
                    // original room, and the camera loses the target room's offset. After the
                    // reload, the player is put back at the exact absolute position held before
                    // the teleport.
                    player.Position = originalPosition - currentLevelData.Position;
                    level.Camera.Position -= newLevelData.Position;
                    level.Remove(player);
                    level.UnloadLevel();
                    level.Add(player);
                    level.LoadLevel(Player.IntroTypes.Transition);
                    currentLevelData = level.Session.LevelData;
                    player.Position = originalPosition;
                    // Dashes, stamina and facing used in the other room are discarded; the values
                    // from before the glitch are restored.
                    player.Dashes = playerDashes;
                    player.Stamina = playerStamina;
                    player.Facing = playerFacing;
                    level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);

                    // The respawn point moves to the original room's spawn nearest the player. If
                    // ClosestTo yields no value, the respawn point is left unchanged.
                    Vector2? closestSpawn = level.Session.LevelData.Spawns.ClosestTo(player.Position);
                    if (closestSpawn.HasValue)
                    {
                        level.Session.RespawnPoint = closestSpawn;
                    }

                    foreach (Follower follower in leader.Followers)
                    {
                        if (follower.Entity != null)
                        {
                            // Followers and every recorded trail point are collapsed onto the
                            // return position, so no follower trails from points in the other
                            // room.
                            follower.Entity.Position = originalPosition;
                            follower.Entity.RemoveTag(Tags.Global);
                            level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                        }
                    }

                    for (int i = 0; i < leader.PastPoints.Count; i++)
                    {
                        leader.PastPoints[i] = originalPosition;
                    }

                    leader.TransferFollowers();

                    // The glitch fades from its peak to zero over 0.25 s, mirroring the ramp-in.
                    float glitchPowerOut = glitchIntensity ? glitchAmount : 0.5f * glitchAmount;
                    var glitchTweenOut = Tween.Create(Tween.TweenMode.Oneshot, null, 0.25f, start: true);
                    glitchTweenOut.OnUpdate = (Tween t) =>
                    {
                        Glitch.Value = glitchPowerOut * (1f - t.Eased);
                    };
                    player.Add(glitchTweenOut);
                };
            };
            player.Add(tween);
        }

        private void PerformPermanentTeleportation(Player player, Level level, Vector2 originalPosition, LevelData currentLevelData, int playerDashes, float playerStamina, Facings playerFacing)
        {
            var leader = player.Get<Leader>();
            foreach (Follower follower in leader.Followers)
            {
                if (follower.Entity != null)
                {
                    follower.Entity.AddTag(Tags.Global);
                    level.Session.DoNotLoad.Add(follower.ParentEntityID);
                }
            }

            level.Session.Level = targetRoom;
            player.Position -= currentLevelData.Position;
            level.Camera.Position -= currentLevelData.Position;
            level.Remove(player);
            level.UnloadLevel();
            level.Add(player);
            level.LoadLevel(Player.IntroTypes.Transition);

            LevelData newLevelData = level.Session.LevelData;

            if (customSpawnPoint)
            {
                player.Position = newLevelData.Position + new Vector2(spawnX, spawnY);
            }
            else
            {
                player.Position = player.Position + newLevelData.Position;
            }

            // Dash count, stamina and facing from before the swap carry over into the new room.
            player.Dashes = playerDashes;
            player.Stamina = playerStamina;
            player.Facing = playerFacing;
            // With a custom spawn, the camera is re-centred on the new position. Otherwise it
            // keeps the same view relative to the room, because only the new room's offset is
            // added back.
            if (customSpawnPoint)
            {
                level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);
            }
            else
            {
                level.Camera.Position = level.Camera.Position + newLevelData.Position;
            }

            Vector2? closestSpawn = level.Session.LevelData.Spawns.ClosestTo(player.Position);
            if (closestSpawn.HasValue)
            {
                level.Session.RespawnPoint = closestSpawn;
            }

            // Followers and trail points move by the player's total displacement, so the follower
            // chain keeps its shape relative to the player.
            foreach (Follower follower in leader.Followers)
            {
                if (follower.Entity != null)
                {
                    follower.Entity.Position += player.Position - originalPosition;
                    follower.Entity.RemoveTag(Tags.Global);
                    level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                }
            }

            for (int i = 0; i < leader.PastPoints.Count; i++)
            {
                leader.PastPoints[i] += player.Position - originalPosition;
            }

            leader.TransferFollowers();

            // Only the permanent path changes the music; the temporary glitch never reads
            // silencedTransition.
            if (silencedTransition)
            {
                Audio.SetMusic("", true, false);
            }

            float glitchPowerOut = glitchIntensity ? glitchAmount : 0.5f * glitchAmount;
            var glitchTweenOut = Tween.Create(Tween.TweenMode.Oneshot, null, 0.25f, start: true);
            glitchTweenOut.OnUpdate = (Tween t) =>
            {
                Glitch.Value = glitchPowerOut * (1f - t.Eased);
            };
            player.Add(glitchTweenOut);
        }

        /// <summary>
        /// For delayed triggers this is how the trigger fires. Once Update has pushed delayDuration
        /// below zero, standing in the trigger calls OnEnter, whose own guards then let it through.
        /// Without useDelay, OnStay adds nothing.
        /// </summary>
        public override void OnStay(Player player)
        {
            base.OnStay(player);
            if (useDelay && delayDuration >= 0f)
            {
                return;
            }

            if (useDelay)
            {
                OnEnter(player);
            }
        }

        public override void Update()
        {
            base.Update();
            // Counting stops once the value goes negative. Example: with delayDuration 0, the
            // first OnEnter returns because 0 >= 0, the next Update makes the value negative, and
            // OnStay can fire on a later frame.
            if (delayDuration >= 0f)
            {
                delayDuration -= Engine.DeltaTime;
            }
        }
    }
}
