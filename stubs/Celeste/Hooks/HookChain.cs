// Stand-in for the mod loader's generated hook events (On.Celeste.*): each hooked stand-in method
// runs through its chain of hooks. The hook added last runs first, its orig continues down the
// chain, and the chain ends in the stand-in's own body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Celeste
{
    public static class HookChain<THook, TOrig> where THook : Delegate where TOrig : Delegate
    {
        private static readonly List<THook> hooks = new List<THook>();
        private static TOrig cached;
        private static TOrig cachedBase;

        public static void Add(THook hook)
        {
            if (hook == null) return;
            lock (hooks) { hooks.Add(hook); cached = null; }
        }

        public static void Remove(THook hook)
        {
            lock (hooks)
            {
                int index = hooks.LastIndexOf(hook);
                if (index >= 0) hooks.RemoveAt(index);
                cached = null;
            }
        }

        /// <summary>The body wrapped in every hook, the last added outermost.</summary>
        public static TOrig Run(TOrig body)
        {
            lock (hooks)
            {
                if (cached != null && ReferenceEquals(cachedBase, body)) return cached;
                TOrig chain = body;
                foreach (THook hook in hooks) chain = Wrap(hook, chain);
                cachedBase = body;
                return cached = chain;
            }
        }

        private static TOrig Wrap(THook hook, TOrig next)
        {
            ParameterExpression[] parameters = typeof(TOrig).GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(hook), new Expression[] { Expression.Constant(next) }.Concat(parameters));
            return Expression.Lambda<TOrig>(call, parameters).Compile();
        }
    }
}

namespace On.Celeste
{
    using global::Celeste;
    using Microsoft.Xna.Framework;
    using H = global::Celeste;

    /// <summary>
    /// Only these Player methods can be hooked in this stub; the loader's generated hooks cover far
    /// more of the game's Player methods.
    /// </summary>
    public static class Player
    {
        public delegate void orig_Update(H.Player self);
        public delegate void hook_Update(orig_Update orig, H.Player self);
        public static event hook_Update Update { add => HookChain<hook_Update, orig_Update>.Add(value); remove => HookChain<hook_Update, orig_Update>.Remove(value); }

        public delegate void orig_Render(H.Player self);
        public delegate void hook_Render(orig_Render orig, H.Player self);
        public static event hook_Render Render { add => HookChain<hook_Render, orig_Render>.Add(value); remove => HookChain<hook_Render, orig_Render>.Remove(value); }

        public delegate bool orig_UseRefill(H.Player self, bool twoDashes);
        public delegate bool hook_UseRefill(orig_UseRefill orig, H.Player self, bool twoDashes);
        public static event hook_UseRefill UseRefill { add => HookChain<hook_UseRefill, orig_UseRefill>.Add(value); remove => HookChain<hook_UseRefill, orig_UseRefill>.Remove(value); }

        public delegate void orig_RefillStamina(H.Player self);
        public delegate void hook_RefillStamina(orig_RefillStamina orig, H.Player self);
        public static event hook_RefillStamina RefillStamina { add => HookChain<hook_RefillStamina, orig_RefillStamina>.Add(value); remove => HookChain<hook_RefillStamina, orig_RefillStamina>.Remove(value); }

        public delegate int orig_ClimbUpdate(H.Player self);
        public delegate int hook_ClimbUpdate(orig_ClimbUpdate orig, H.Player self);
        public static event hook_ClimbUpdate ClimbUpdate { add => HookChain<hook_ClimbUpdate, orig_ClimbUpdate>.Add(value); remove => HookChain<hook_ClimbUpdate, orig_ClimbUpdate>.Remove(value); }

        public delegate void orig_WallJump(H.Player self, int dir);
        public delegate void hook_WallJump(orig_WallJump orig, H.Player self, int dir);
        public static event hook_WallJump WallJump { add => HookChain<hook_WallJump, orig_WallJump>.Add(value); remove => HookChain<hook_WallJump, orig_WallJump>.Remove(value); }

        public delegate void orig_SuperWallJump(H.Player self, int dir);
        public delegate void hook_SuperWallJump(orig_SuperWallJump orig, H.Player self, int dir);
        public static event hook_SuperWallJump SuperWallJump { add => HookChain<hook_SuperWallJump, orig_SuperWallJump>.Add(value); remove => HookChain<hook_SuperWallJump, orig_SuperWallJump>.Remove(value); }

        public delegate PlayerDeadBody orig_Die(H.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate PlayerDeadBody hook_Die(orig_Die orig, H.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die Die { add => HookChain<hook_Die, orig_Die>.Add(value); remove => HookChain<hook_Die, orig_Die>.Remove(value); }

        public delegate void orig_OnCollideH(H.Player self, CollisionData data);
        public delegate void hook_OnCollideH(orig_OnCollideH orig, H.Player self, CollisionData data);
        public static event hook_OnCollideH OnCollideH { add => HookChain<hook_OnCollideH, orig_OnCollideH>.Add(value); remove => HookChain<hook_OnCollideH, orig_OnCollideH>.Remove(value); }

        public delegate void orig_OnCollideV(H.Player self, CollisionData data);
        public delegate void hook_OnCollideV(orig_OnCollideV orig, H.Player self, CollisionData data);
        public static event hook_OnCollideV OnCollideV { add => HookChain<hook_OnCollideV, orig_OnCollideV>.Add(value); remove => HookChain<hook_OnCollideV, orig_OnCollideV>.Remove(value); }
    }

    public static class Level
    {
        public delegate void orig_LoadLevel(H.Level self, H.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, H.Level self, H.Player.IntroTypes playerIntro, bool isFromLoader);
        public static event hook_LoadLevel LoadLevel { add => HookChain<hook_LoadLevel, orig_LoadLevel>.Add(value); remove => HookChain<hook_LoadLevel, orig_LoadLevel>.Remove(value); }
    }

    public static class Solid
    {
        public delegate H.Player orig_GetPlayerRider(H.Solid self);
        public delegate H.Player hook_GetPlayerRider(orig_GetPlayerRider orig, H.Solid self);
        public static event hook_GetPlayerRider GetPlayerRider { add => HookChain<hook_GetPlayerRider, orig_GetPlayerRider>.Add(value); remove => HookChain<hook_GetPlayerRider, orig_GetPlayerRider>.Remove(value); }
    }

    public static class JumpThru
    {
        public delegate H.Player orig_GetPlayerRider(H.JumpThru self);
        public delegate H.Player hook_GetPlayerRider(orig_GetPlayerRider orig, H.JumpThru self);
        public static event hook_GetPlayerRider GetPlayerRider { add => HookChain<hook_GetPlayerRider, orig_GetPlayerRider>.Add(value); remove => HookChain<hook_GetPlayerRider, orig_GetPlayerRider>.Remove(value); }
    }
}
