/*
 * A dream block that the player passes through without dashing. Its own collision is turned off,
 * so hooks on Player.Update scan the level each frame for an overlapping block, mark it in the
 * player's private dreamBlock field, save the player's speed and dummy gravity and friction, and
 * reset the speed to that saved value every frame while the overlap lasts. When the overlap ends,
 * ExitPlayer gives the usual exit effects and restores the saved state. With boing on, the
 * collision hooks mirror the frame's speed on the hit axis, and Update keeps the mirrored speed as
 * the new saved one. Load and Unload must be paired; Unload also clears per-player state for
 * tracked blocks in the current level.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using System.Reflection;

namespace Celeste.Mod.DsidesHelper {
    [CustomEntity("DsidesHelper/DashlessDreamBlock")]
    [Tracked]
    public class DashlessDreamBlock : DreamBlock {
        /// <summary>
        /// Speed at entry, later replaced by any bounced speed. A key here also marks the player as
        /// inside, so EnterPlayer runs again only after RestorePlayerMovement removes it.
        /// </summary>
        private readonly Dictionary<Player, Vector2> OriginalSpeeds = [];
        private readonly Dictionary<Player, bool> OriginalDummyGravity = [];
        private readonly Dictionary<Player, bool> OriginalDummyFriction = [];
        /// <summary>
        /// Holds the speed forced at the start of the frame, only while orig(self) runs, so the
        /// collision hooks can read the speed from before collision handling changed it.
        /// </summary>
        private readonly Dictionary<Player, Vector2> FrameSpeeds = [];
        /// <summary>
        /// Mirrored speed written by a collision hook during orig(self) and taken back out right
        /// after it in Player_Update.
        /// </summary>
        private readonly Dictionary<Player, Vector2> BouncedSpeeds = [];
        private readonly bool Boing = false;
        /// <summary>
        /// Extra PlayerSprite added to each player inside, one per player; removed on exit.
        /// </summary>
        private readonly Dictionary<Player, PlayerSprite> OverlaySprites = [];

        /// <summary>
        /// Handles to private Player members, null if a name is not found; most uses guard with
        /// null checks or try blocks.
        /// </summary>
        private static readonly FieldInfo PlayerDreamBlockField = typeof(Player).GetField("dreamBlock", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerDreamSfxLoopField = typeof(Player).GetField("dreamSfxLoop", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerDreamJumpField = typeof(Player).GetField("dreamJump", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerJumpGraceTimerField = typeof(Player).GetField("jumpGraceTimer", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerDashDirField = typeof(Player).GetField("DashDir", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerDreamDashCanEndTimerField = typeof(Player).GetField("dreamDashCanEndTimer", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo PlayerLoopMethod = typeof(Player).GetMethod("Loop", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly MethodInfo PlayerStopMethod = typeof(Player).GetMethod("Stop", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly MethodInfo PlayerDreamDashBeginMethod = typeof(Player).GetMethod("DreamDashBegin", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo PlayerDreamDashEndMethod = typeof(Player).GetMethod("DreamDashEnd", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Set to false in both the constructor and Added, after base.Added, so any value the base
        /// assigns there is overwritten.
        /// </summary>
        private static readonly FieldInfo DreamBlockPlayerHasDreamDashField = typeof(DreamBlock).GetField("playerHasDreamDash", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Collidable is false so the player is not stopped or handled as by a solid; the hitbox is
        /// still set because ContainsPlayer relies on Left, Right, Top and Bottom.
        /// </summary>
        public DashlessDreamBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, data.FirstNodeNullable(offset), false, false, data.Bool("below", false)) {
            SurfaceSoundIndex = 11;
            Boing = data.Bool("boing", false);
            Collidable = false;
            Collider = new Hitbox(data.Width, data.Height);
            if (DreamBlockPlayerHasDreamDashField != null) DreamBlockPlayerHasDreamDashField.SetValue(this, false);
        }

        /// <summary>
        /// Repeats the constructor's settings after base.Added, and rebuilds the hitbox only if it
        /// was removed.
        /// </summary>
        public override void Added(Scene scene) {
            base.Added(scene);
            Collidable = false;
            if (Collider == null) {
                Collider = new Hitbox(Width, Height);
            }
            if (DreamBlockPlayerHasDreamDashField != null) DreamBlockPlayerHasDreamDashField.SetValue(this, false);
        }

        public static void Load() {
            On.Celeste.Player.Update += Player_Update;
            On.Celeste.Player.OnCollideH += Player_OnCollideH;
            On.Celeste.Player.OnCollideV += Player_OnCollideV;
        }

        /// <summary>
        /// Removes the hooks first, then returns every tracked block in the current level to a
        /// clean state; any exception here is swallowed.
        /// </summary>
        public static void Unload() {
            On.Celeste.Player.Update -= Player_Update;
            On.Celeste.Player.OnCollideH -= Player_OnCollideH;
            On.Celeste.Player.OnCollideV -= Player_OnCollideV;
            try {
                Level lvl = Engine.Scene as Level;
                if (lvl != null) {
                    foreach (Entity e in lvl.Tracker.GetEntities<DashlessDreamBlock>()) {
                        try {
                            DashlessDreamBlock d = e as DashlessDreamBlock;
                            if (d != null) d.CleanupBlock();
                        } catch {
                            // ignore
                        }
                    }
                }
            } catch {
                // ignore
            }
        }

        /// <summary>
        /// The block is read before orig because orig may change the player's state. With boing, a
        /// frame speed of (120, -40) against a wall becomes (-120, -40), which is both applied now
        /// and kept for Player_Update.
        /// </summary>
        private static void Player_OnCollideH(On.Celeste.Player.orig_OnCollideH orig, Player self, CollisionData data) {
            DashlessDreamBlock current_block = GetCurrentDashlessDreamBlock(self);
            orig(self, data);
            if (current_block != null && current_block.Boing && current_block.FrameSpeeds.TryGetValue(self, out var speed) && speed.X != 0f) {
                Vector2 speedOut = speed;
                speedOut.X = -speedOut.X;
                current_block.BouncedSpeeds[self] = speedOut;
                self.Speed = speedOut;
            }
        }

        /// <summary>
        /// Same as the horizontal hook but flips Y: a frame speed of (120, -40) hitting a floor or
        /// ceiling becomes (120, 40). A collision with X and Y both mirrored in one frame keeps
        /// only the last write.
        /// </summary>
        private static void Player_OnCollideV(On.Celeste.Player.orig_OnCollideV orig, Player self, CollisionData data) {
            DashlessDreamBlock current_block = GetCurrentDashlessDreamBlock(self);
            orig(self, data);
            if (current_block != null && current_block.Boing && current_block.FrameSpeeds.TryGetValue(self, out var speed) && speed.Y != 0f) {
                Vector2 speedOut = speed;
                speedOut.Y = -speedOut.Y;
                current_block.BouncedSpeeds[self] = speedOut;
                self.Speed = speedOut;
            }
        }

        /// <summary>
        /// Each frame, either runs a player already inside one of these blocks at a fixed speed and
        /// returns, or handles exit and entry before calling orig.
        /// </summary>
        private static void Player_Update(On.Celeste.Player.orig_Update orig, Player self) {
            DashlessDreamBlock block = GetDashlessDreamBlock(self);
            bool is_in_our_block = PlayerDreamBlockField?.GetValue(self) is DashlessDreamBlock;

            if (is_in_our_block) {
                DashlessDreamBlock current_block = PlayerDreamBlockField?.GetValue(self) as DashlessDreamBlock;
                // The overlap test is rechecked every frame; leaving the bounds triggers
                // ExitPlayer, and control falls through to the entry check.
                if (current_block == null || !current_block.ContainsPlayer(self)) {
                    current_block?.ExitPlayer(self);
                }
                else {
                    self.DummyGravity = false;
                    self.DummyFriction = false;
                    // Resetting the speed every frame makes the player move in a straight line at
                    // a constant speed despite gravity or friction in orig.
                    if (current_block.OriginalSpeeds.TryGetValue(self, out var originalSpeed)) {
                        self.Speed = originalSpeed;
                        current_block.FrameSpeeds[self] = originalSpeed;
                    }
                    current_block.BouncedSpeeds.Remove(self);
                    // The timer is refreshed to 0.12 every frame while inside.
                    if (PlayerDreamDashCanEndTimerField != null) PlayerDreamDashCanEndTimerField.SetValue(self, 0.12f);
                    try {
                        self.Depth = -12000;
                        if (self.Sprite.CurrentAnimationID != "dreamDashLoop" && self.Sprite.CurrentAnimationID != "dreamDashIn") {
                            self.Sprite.Play("dreamDashLoop", false, false);
                        }
                    } catch { }
                    // Collision hooks fire inside this call and may fill BouncedSpeeds.
                    orig(self);
                    // A bounce becomes the new saved speed, so later frames and the speed restored
                    // on exit use the mirrored value.
                    if (current_block.BouncedSpeeds.TryGetValue(self, out var bounced)) {
                        self.Speed = bounced;
                        current_block.OriginalSpeeds[self] = bounced;
                        current_block.BouncedSpeeds.Remove(self);
                    }
                    // Clearing this ends the window, so collisions outside the block's update
                    // never bounce.
                    current_block.FrameSpeeds.Remove(self);
                    return;
                }
            }
            // After an exit in this same frame, block cannot be the block just left, since both
            // tests use ContainsPlayer at the same position; it can only be another overlapping
            // block, which is entered at once.
            if (block != null && !self.Dead) {
                block.EnterPlayer(self);
            }
            orig(self);
        }

        /// <summary>
        /// Scans every entity in the level on each call and returns the first overlapping block in
        /// entity order.
        /// </summary>
        private static DashlessDreamBlock GetDashlessDreamBlock(Player player) {
            if (player == null) return null;
            if (!(player.Scene is Level level)) return null;
            foreach (Entity e in level.Entities) {
                DashlessDreamBlock candidate = e as DashlessDreamBlock;
                if (candidate != null && candidate.ContainsPlayer(player)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Prefers the block already stored in the player's dreamBlock field and falls back to the
        /// overlap scan.
        /// </summary>
        private static DashlessDreamBlock GetCurrentDashlessDreamBlock(Player player) {
            if (player == null) return null;
            var current = PlayerDreamBlockField?.GetValue(player) as DashlessDreamBlock;
            if (current != null) return current;
            return GetDashlessDreamBlock(player);
        }

        /// <summary>
        /// Strict comparisons: a player whose Right equals the block's Left is only touching and
        /// does not count as inside.
        /// </summary>
        private bool ContainsPlayer(Player player) {
            if (player == null) return false;
            return player.Left < Right && player.Right > Left && player.Top < Bottom && player.Bottom > Top;
        }

        /// <summary>
        /// Entry runs once per stay: the OriginalSpeeds key check makes repeat calls no-ops. The
        /// speed is kept as it was on entry.
        /// </summary>
        private void EnterPlayer(Player player) {
            if (player == null || player.Dead) return;
            if (OriginalSpeeds.ContainsKey(player)) return;
            OriginalSpeeds[player] = player.Speed;
            OriginalDummyGravity[player] = player.DummyGravity;
            OriginalDummyFriction[player] = player.DummyFriction;

            // Register as current dream block
            SetDreamBlock(player, this);

            player.DummyGravity = false;
            player.DummyFriction = false;
            player.Speed = OriginalSpeeds[player];

            // add overlay dream sprites
                try {
                    if (!OverlaySprites.ContainsKey(player)) {
                        // The overlay uses the player's current sprite mode and starts on the loop
                        // animation.
                        PlayerSprite dreamSprite = new PlayerSprite(player.Sprite.Mode);
                        dreamSprite.Play("dreamDashLoop", false, false);
                        player.Add(dreamSprite);
                    OverlaySprites[player] = dreamSprite;
                }
            } catch { }

                // dream travel sound, ensure SoundSource exists
            try {
                    // Creates and stores a SoundSource when the player has none, so the reflected
                    // Loop call always has a target.
                    object soundSourceObj = PlayerDreamSfxLoopField?.GetValue(player);
                    if (soundSourceObj == null) {
                        SoundSource ss = new SoundSource();
                        player.Add(ss);
                        PlayerDreamSfxLoopField?.SetValue(player, ss);
                        soundSourceObj = ss;
                }
                    PlayerLoopMethod?.Invoke(player, new object[] { soundSourceObj, "event:/char/madeline/dreamblock_travel" });
            } catch { }

                // set dash direction
                if (PlayerDashDirField != null) {
                    // Dash direction follows the entry speed, for example (0, 90) gives (0, 1);
                    // zero speed falls back to (1, 0).
                    Vector2 dir = player.Speed != Vector2.Zero ? Vector2.Normalize(player.Speed) : Vector2.UnitX;
                    PlayerDashDirField.SetValue(player, dir);
                }
            try {
                player.Depth = -12000;
                    if (player.Sprite.CurrentAnimationID != "dreamDashIn" && player.Sprite.CurrentAnimationID != "dreamDashLoop") {
                        player.Sprite.Play("dreamDashIn", false, false);
                    }
            } catch { }
        }

            /// <summary>
            /// Grants the exit effects, clears the dreamBlock field, stops the travel sound, and
            /// restores the saved state and sprite.
            /// </summary>
            private void ExitPlayer(Player player) {
            if (player == null) return;

            // jump grace timer
            try {
                PlayerJumpGraceTimerField?.SetValue(player, 0.1f);
                } catch { }

                player.Depth = 0;

            // powers of exiting
            bool dream_jump = false;
            try {
                if (PlayerDreamJumpField?.GetValue(player) is bool dj) dream_jump = dj;
            } catch { }

            try { player.AutoJump = !dream_jump; } catch { }
            try { player.AutoJumpTimer = 0f; } catch { }

            // The dash is refilled unless the inventory forbids refills; stamina is always
            // refilled.
            if (!player.Inventory.NoRefills) player.RefillDash();
            player.RefillStamina();

            player.TreatNaive = false;

            try {
                // A DashDir with a horizontal part, for example (1, 0), sets grace to 0.1 and
                // dreamJump to true; a purely vertical one such as (0, 1) sets grace to 0. DashDir
                // here is the one set on entry.
                var fieldVal = PlayerDreamBlockField?.GetValue(player) as DreamBlock;
                Vector2 dir = Vector2.Zero;
                try { dir = (Vector2)(PlayerDashDirField?.GetValue(player) ?? Vector2.Zero); } catch { }
                // When the field no longer holds a block, OnPlayerExit is skipped and the field is
                // left alone.
                if (fieldVal != null) {
                    if (dir.X != 0f) {
                        try { PlayerJumpGraceTimerField?.SetValue(player, 0.1f); } catch { }
                        try { PlayerDreamJumpField?.SetValue(player, true); } catch { }
                    }
                    else {
                        try { PlayerJumpGraceTimerField?.SetValue(player, 0f); } catch { }
                    }
                    try { fieldVal.OnPlayerExit(player); } catch { }
                    SetDreamBlock(player, null);
                }
            } catch { }

            // stop sound
            StopDreamTravelSound(player);

            // play exit sound
            player.Play("event:/char/madeline/dreamblock_exit", null, 0f);

            // anim
            try {
                player.Sprite.Play("dreamDashOut", false, false);
                player.Depth = 0;
            } catch { }

            // rumble
            try {
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
                } catch {
                    // ignore
                }

                // restore player movement variables
                RestorePlayerMovement(player);

            // remove the overlay dream sprite to prevent duplicates
            try {
                    // Removing the overlay here lets the next entry add a fresh one.
                    if (OverlaySprites.TryGetValue(player, out PlayerSprite overlay)) {
                        player.Remove(overlay);
                        OverlaySprites.Remove(player);
                    }
                } catch { }
            }

            /// <summary>
            /// Each saved value is restored and its key removed; removing the OriginalSpeeds key is
            /// what allows EnterPlayer to run again.
            /// </summary>
            private void RestorePlayerMovement(Player player) {
            if (player == null) return;
            if (OriginalDummyGravity.TryGetValue(player, out bool g)) {
                player.DummyGravity = g;
                OriginalDummyGravity.Remove(player);
            }
            if (OriginalDummyFriction.TryGetValue(player, out bool f)) {
                player.DummyFriction = f;
                OriginalDummyFriction.Remove(player);
            }
            if (OriginalSpeeds.TryGetValue(player, out Vector2 origSpeed)) {
                player.Speed = origSpeed;
                OriginalSpeeds.Remove(player);
            }
        }

            private static void SetDreamBlock(Player player, DreamBlock dreamBlock) {
            if (PlayerDreamBlockField == null || player == null) return;
            PlayerDreamBlockField.SetValue(player, dreamBlock);
        }

        /// <summary>
        /// Used by Unload; keys are copied first because RestorePlayerMovement removes entries from
        /// OriginalSpeeds during the loop.
        /// </summary>
        private void CleanupBlock() {
            // Restore any players currently in this block
            try {
                var keys = new List<Player>(OriginalSpeeds.Keys);
                foreach (Player player in keys) {
                    try {
                        RestorePlayerMovement(player);
                    } catch { }
                    try {
                        // Clear the player's active dream block
                        SetDreamBlock(player, null);
                    } catch { }
                    try {
                        if (OverlaySprites.TryGetValue(player, out PlayerSprite overlay)) {
                            player.Remove(overlay);
                        }
                    } catch { }
                }
            } catch { }
            // All six dictionaries are emptied even if a step above threw.
            OriginalSpeeds.Clear();
            OriginalDummyGravity.Clear();
            OriginalDummyFriction.Clear();
            FrameSpeeds.Clear();
            BouncedSpeeds.Clear();
            OverlaySprites.Clear();
        }

        /// <summary>
        /// Does the same as the sound block in EnterPlayer but logs each step and failure.
        /// </summary>
        private static void StartDreamTravelSound(Player player) {
            if (player == null) return;
            object soundSource = PlayerDreamSfxLoopField?.GetValue(player);
            try {
                Logger.Log("DsidesHelper", $"StartDreamTravelSound: PlayerLoopMethod={(PlayerLoopMethod == null ? "NULL" : "OK")}, PlayerDreamSfxLoopField={(PlayerDreamSfxLoopField == null ? "NULL" : "OK")}");
            } catch { }
            if (soundSource == null) {
                // create a SoundSource and attach it so vanilla Player loop helpers work
                try {
                    SoundSource ss = new SoundSource();
                    player.Add(ss);
                    PlayerDreamSfxLoopField?.SetValue(player, ss);
                    soundSource = ss;
                    try { Logger.Log("DsidesHelper", "StartDreamTravelSound: created and attached SoundSource"); } catch { }
                } catch (Exception ex) {
                    try { Logger.Log("DsidesHelper", $"StartDreamTravelSound: failed to create SoundSource: {ex.Message}"); } catch { }
                }
            }

            try {
                if (PlayerLoopMethod != null && soundSource != null) {
                    PlayerLoopMethod.Invoke(player, new object[] { soundSource, "event:/char/madeline/dreamblock_travel" });
                    try { Logger.Log("DsidesHelper", "StartDreamTravelSound: invoked Loop successfully"); } catch { }
                } else {
                    try { Logger.Log("DsidesHelper", "StartDreamTravelSound: cannot invoke Loop (method or loop object null)"); } catch { }
                }
            } catch (Exception ex) {
                try { Logger.Log("DsidesHelper", $"StartDreamTravelSound: exception invoking Loop: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Stops the loop only when the player's sound field holds an object; exceptions are
        /// logged, not rethrown.
        /// </summary>
        private static void StopDreamTravelSound(Player player) {
            if (player == null) return;
            if (PlayerDreamSfxLoopField == null) return;
            object loopObj = PlayerDreamSfxLoopField.GetValue(player);
            try { Logger.Log("DsidesHelper", $"StopDreamTravelSound: PlayerStopMethod={(PlayerStopMethod == null ? "NULL" : "OK")}, loopObj={(loopObj == null ? "NULL" : "EXISTS")} "); } catch { }
            if (loopObj != null) {
                try {
                    PlayerStopMethod?.Invoke(player, new object[] { loopObj });
                    try { Logger.Log("DsidesHelper", "StopDreamTravelSound: invoked Stop successfully"); } catch { }
                } catch (Exception ex) {
                    try { Logger.Log("DsidesHelper", $"StopDreamTravelSound: exception invoking Stop: {ex.Message}"); } catch { }
                }
            }
        }

        /// <summary>
        /// Collidable is reset after base.Update so this block never gets the base block's own
        /// collision handling.
        /// </summary>
        public override void Update() {
            base.Update();
            // Ensure block never register native dream collisions
            Collidable = false;
        }

        public override void Render() {
                base.Render();
            }
        }

}
