/*
 * Hooks player methods so that overlapping RefillCancelSpace zones change the refill, dash and
 * stamina rules. Load attaches the hooks and Unload removes them. Each hook reads the zones the
 * player currently collides with, then either skips the original method or adjusts the player
 * around it. Stamina freezing rests on a per-player component, attached on first use, that keeps a
 * floor stamina may fall below but never rise above. The climb, update and wall-jump hooks call
 * the clamp after the original runs, and the update hook also shows or removes the marker, blocks
 * dashing and toggles the session's no-refill flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DsidesHelper
{
    /// <summary>
    /// Per-player memory for the stamina freeze, held as a component on the player so each player
    /// carries its own floor.
    /// </summary>
    public sealed class RefillCancelPlayerState : Component
    {
        /// <summary>
        /// Highest stamina allowed while the lock is active; outside restricting zones it simply
        /// follows the current stamina.
        /// </summary>
        public float staminaFloor = 0f;
        /// <summary>
        /// True if the player was inside a stamina-restricting zone at the last clamp; while false,
        /// the next in-zone clamp takes the current stamina as the new floor.
        /// </summary>
        public bool staminaLockActive = false;

        /// <summary>
        /// Passes active true and visible false to the Monocle base component.
        /// </summary>
        public RefillCancelPlayerState() : base(true, false)
        {
        }
    }

    /// <summary>
    /// Marker shown while the player stands in any refill-cancel zone: it stays above the player's
    /// head and draws a small cross there.
    /// </summary>
    [Tracked]
    public class RefillCancelIndicator : Entity
    {
        public RefillCancelIndicator()
        {
            Depth = -13000;
        }

        public override void Update()
        {
            base.Update();
            Player player = Scene?.Tracker.GetEntity<Player>();
            if (player != null)
            {
                Position = player.TopCenter - Vector2.UnitY * 6f;
            }
        }

        public override void Render()
        {
            Draw.Rect(X - 1f, Y - 3f, 2f, 6f, Color.White);
            Draw.Rect(X - 3f, Y - 1f, 6f, 2f, Color.White);
        }
    }

    public static class RefillCancel
    {
        /// <summary>
        /// Stamina charged per wall jump inside a stamina-restricting zone; 30 stamina leaves 2.5,
        /// while 20 leaves 0 because the result is clamped at zero.
        /// </summary>
        private const float ClimbJumpStaminaCost = 27.5f;
        /// <summary>
        /// The session whose no-refill flag a zone turned on; only that is turned off again, so a
        /// level's own no-refill setting stays, while one a zone set is still undone after a player
        /// who died in the zone respawns.
        /// </summary>
        private static Session noRefillsSetByZone;
        /// <summary>
        /// Returns the player's existing state component, or creates and attaches one on the first
        /// call, so a non-null player never yields null.
        /// </summary>
        private static RefillCancelPlayerState GetState(Player self)
        {
            if (self == null)
            {
                return null;
            }

            if (self.Components != null)
            {
                foreach (Component component in self.Components)
                {
                    RefillCancelPlayerState state = component as RefillCancelPlayerState;
                    if (state != null)
                    {
                        return state;
                    }
                }
            }

            RefillCancelPlayerState newState = new RefillCancelPlayerState();
            self.Add(newState);
            return newState;
        }

        private static bool InNoStaminaRefill(Player self)
        {
            if (self == null || self.Scene == null)
            {
                return false;
            }

            // Only zones overlapping the player's hitbox right now count, and one restricting zone
            // is enough.
            foreach (RefillCancelSpace space in self.CollideAll<RefillCancelSpace>())
            {
                if (space.StaminaRefillRestrict)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lets stamina fall but never rise inside a restricting zone. Example: entering with 80
        /// sets the floor to 80; climbing drains stamina to 60, so the floor drops to 60; a later
        /// refill to 110 is cut back to 60.
        /// </summary>
        private static void ClampStaminaToFloor(Player self)
        {
            if (self == null)
            {
                return;
            }

            RefillCancelPlayerState state = GetState(self);
            if (state == null)
            {
                return;
            }

            if (InNoStaminaRefill(self))
            {
                // The floor is taken fresh on entry, when the lock was off, and lowered whenever
                // stamina has dropped, so while inside it only moves down.
                if (!state.staminaLockActive || self.Stamina < state.staminaFloor)
                {
                    state.staminaFloor = self.Stamina;
                }

                state.staminaLockActive = true;

                if (self.Stamina > state.staminaFloor)
                {
                    self.Stamina = state.staminaFloor;
                }
            }
            else
            {
                // Outside, the floor follows stamina on every call, so re-entering starts from the
                // current value.
                state.staminaFloor = self.Stamina;
                state.staminaLockActive = false;
            }
        }

        public static bool InNoCDashRefill(Player self)
        {
            if (self == null || self.Scene == null)
            {
                return false;
            }

            foreach (RefillCancelSpace space in self.CollideAll<RefillCancelSpace>())
            {
                if (space.NoCDashRefill)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unload detaches exactly these handlers; a second Load without an Unload in between would
        /// run each hook twice.
        /// </summary>
        public static void Load()
        {
            On.Celeste.Player.UseRefill += Player_UseRefill;
            On.Celeste.Player.RefillStamina += Player_RefillStamina;
            On.Celeste.Player.ClimbUpdate += Player_ClimbUpdate;
            On.Celeste.Player.Update += Player_Update;
            On.Celeste.Player.Render += Player_Render;
            On.Celeste.Player.WallJump += Player_WallJump;
            On.Celeste.Player.SuperWallJump += Player_SuperWallJump;
            On.Celeste.Player.Die += Player_Die;
            Everest.Events.Level.OnExit += Level_OnExit;
        }

        public static void Unload()
        {
            On.Celeste.Player.UseRefill -= Player_UseRefill;
            On.Celeste.Player.RefillStamina -= Player_RefillStamina;
            On.Celeste.Player.ClimbUpdate -= Player_ClimbUpdate;
            On.Celeste.Player.Update -= Player_Update;
            On.Celeste.Player.Render -= Player_Render;
            On.Celeste.Player.WallJump -= Player_WallJump;
            On.Celeste.Player.SuperWallJump -= Player_SuperWallJump;
            On.Celeste.Player.Die -= Player_Die;
            Everest.Events.Level.OnExit -= Level_OnExit;
        }

        private static void Level_OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
        {
        }

        private static PlayerDeadBody Player_Die(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            return orig(self, direction, evenIfInvincible, registerDeathInStats);
        }

        private static void Player_RefillStamina(On.Celeste.Player.orig_RefillStamina orig, Player self)
        {
            // Inside a stamina-restricting zone the original refill is skipped entirely, whatever
            // called it.
            if (InNoStaminaRefill(self))
            {
                return;
            }
            orig(self);
        }

        private static void Player_Render(On.Celeste.Player.orig_Render orig, Player self)
        {
            if (self?.Scene != null)
            {
                // Draws every tracked zone's field before the player's own render in the same
                // call, so the fields sit beneath the player.
                foreach (RefillCancelSpace space in self.Scene.Tracker.GetEntities<RefillCancelSpace>())
                {
                    if (space != null)
                    {
                        space.RenderField();
                    }
                }
            }
            orig(self);
        }

        private static int Player_ClimbUpdate(On.Celeste.Player.orig_ClimbUpdate orig, Player self)
        {
            // The clamp runs after the original so any stamina the climb logic added this frame is
            // cut back to the floor.
            int result = orig(self);
            ClampStaminaToFloor(self);
            return result;
        }
/// <summary>
/// 冲刺与刷新有关的逻辑
/// </summary>
        private static void Player_Update(On.Celeste.Player.orig_Update orig, Player self)
        {
            // Skips all zone handling when the tracker holds no entry for the zone type.
            if (!self.Scene.Tracker.Entities.ContainsKey(typeof(RefillCancelSpace)))
            {
                orig(self);
                return;
            }

            List<Entity> spaces = self.CollideAll<RefillCancelSpace>();
            bool noRefillCancel = spaces.Count > 0;
            bool dashRestrict = false;
            bool dashRefillRestrict = false;
            bool noCDashRefill = false;
            bool staminaRefillRestrict = false;

            // Flags from overlapping zones are OR-ed, so one zone setting a rule applies it; the
            // loop stops early once all four are set.
            foreach (RefillCancelSpace item in spaces)
            {
                dashRestrict |= item.DashRestrict;
                dashRefillRestrict |= item.DashRefillRestrict;
                noCDashRefill |= item.NoCDashRefill;
                staminaRefillRestrict |= item.StaminaRefillRestrict;
                if (dashRestrict && dashRefillRestrict && noCDashRefill && staminaRefillRestrict)
                {
                    break;
                }
            }

            // Looks up at most one existing marker; a marker is added while any zone overlaps and
            // removed once none does.
            RefillCancelIndicator indicator = null;
            if (self.Scene != null && self.Scene.Tracker != null && self.Scene.Tracker.Entities.ContainsKey(typeof(RefillCancelIndicator)))
            {
                foreach (Entity entity in self.Scene.Tracker.Entities[typeof(RefillCancelIndicator)])
                {
                    indicator = entity as RefillCancelIndicator;
                    if (indicator != null)
                    {
                        break;
                    }
                }
            }

            if (noRefillCancel && indicator == null)
            {
                self.Scene.Add(new RefillCancelIndicator());
            }
            else if (!noRefillCancel && indicator != null)
            {
                indicator.RemoveSelf();
            }

            // The clamp follows the original update so stamina changed during that update is
            // capped before the restrictions below run.
            orig(self);
            ClampStaminaToFloor(self);

            if (self.SceneAs<Level>() == null)
            {
                return;
            }

            bool noRefills = self.SceneAs<Level>().Session.Inventory.NoRefills;

            // NoRefills ends each update true while an overlapping zone has DashRefillRestrict;
            // otherwise a true value that a zone set is set back to false, and one the level set
            // stays.
            if (noRefillCancel)
            {
                if (dashRestrict)
                {
                    // Rewritten on every update to one frame's delta plus 0.02 seconds, so the
                    // private cooldown never runs out while the player is inside.
                    FieldInfo field = typeof(Player).GetField("dashCooldownTimer", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        field.SetValue(self, Engine.DeltaTime + 0.02f);
                    }
                }

                if (dashRefillRestrict)
                {
                    // Writes the session flag only when it differs.
                    if (!noRefills)
                    {
                        self.SceneAs<Level>().Session.Inventory.NoRefills = true;
                        noRefillsSetByZone = self.SceneAs<Level>().Session;
                    }
                }
                else if (noRefills && noRefillsSetByZone == self.SceneAs<Level>().Session)
                {
                    self.SceneAs<Level>().Session.Inventory.NoRefills = false;
                    noRefillsSetByZone = null;
                }
            }
            else if (noRefills && noRefillsSetByZone == self.SceneAs<Level>().Session)
            {
                self.SceneAs<Level>().Session.Inventory.NoRefills = false;
                noRefillsSetByZone = null;
            }
        }

        private static void Player_WallJump(On.Celeste.Player.orig_WallJump orig, Player self, int dir)
        {
            // Inside a restricting zone a wall jump is refused at zero stamina and otherwise
            // charged before the original runs; the clamp afterward lowers the floor to the
            // charged value, so the cost sticks.
            if (InNoStaminaRefill(self))
            {
                if (self.Stamina <= 0f)
                {
                    return;
                }

                self.Stamina = Math.Max(0f, self.Stamina - ClimbJumpStaminaCost);
            }

            orig(self, dir);
            ClampStaminaToFloor(self);
        }

        private static void Player_SuperWallJump(On.Celeste.Player.orig_SuperWallJump orig, Player self, int dir)
        {
            // Applies the same refusal and charge as the plain wall jump.
            if (InNoStaminaRefill(self))
            {
                if (self.Stamina <= 0f)
                {
                    return;
                }

                self.Stamina = Math.Max(0f, self.Stamina - ClimbJumpStaminaCost);
            }

            orig(self, dir);
            ClampStaminaToFloor(self);
        }
/// <summary>
/// 无体力刷新
/// </summary>
        private static bool Player_UseRefill(On.Celeste.Player.orig_UseRefill orig, Player self, bool twoDashes)
        {
            // A false result reports the refill as unused; inside a stamina-restricting zone no
            // refill works at all.
            if (InNoStaminaRefill(self))
            {
                return false;
            }

            List<Entity> spaces = self.CollideAll<RefillCancelSpace>();
            if (spaces.Count > 0)
            {
                bool dashRefillRestrict = false;
                bool staminaRefillRestrict = false;
                bool noCDashRefill = false;
                foreach (RefillCancelSpace item in spaces)
                {
                    dashRefillRestrict |= item.DashRefillRestrict;
                    staminaRefillRestrict |= item.StaminaRefillRestrict;
                    noCDashRefill |= item.NoCDashRefill;
                    if (dashRefillRestrict && staminaRefillRestrict && noCDashRefill)
                    {
                        break;
                    }
                }

                // With NoCDashRefill set, a refill restores only stamina and only when stamina is
                // below 20, leaving dashes untouched. Example: at 15 stamina the refill is used,
                // at 50 it returns false.
                if (noCDashRefill)
                {
                    if (staminaRefillRestrict)
                    {
                        return false;
                    }

                    if (self.Stamina < 20f)
                    {
                        // Goes through the RefillStamina hook, which passes on to the original
                        // here because the stamina-restricting zones were already ruled out above.
                        self.RefillStamina();
                        return true;
                    }
                    return false;
                }

                if (dashRefillRestrict && staminaRefillRestrict)
                {
                    return false;
                }

                // Zones that only restrict dash refills get the same stamina-only behaviour.
                if (dashRefillRestrict && !staminaRefillRestrict)
                {
                    if (self.Stamina < 20f)
                    {
                        self.RefillStamina();
                        return true;
                    }
                    return false;
                }
            }

            // With no zones, or zones setting none of these rules, the game's own refill logic
            // decides.
            return orig(self, twoDashes);
        }
    }
}
