using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;
using HarmonyLib;

namespace BoplModKit.Status
{
    /// <summary>
    /// Timed per-player status effects (shield, freeze, speed, hover, goo, bat swing). Stored in
    /// our own tables keyed by Player.Id; we tick the timers, and patches read them to decide the
    /// effects, among them Player's input members (FrozenInputPatches) and PlayerPhysics' run
    /// speed, acceleration, gravity and jump strength (StatusMovementPatches).
    /// </summary>
    internal static class StatusEffects
    {
        /// <summary>
        /// Entries are removed on expiry, so a key present here with a positive value means the
        /// effect is active.
        /// </summary>
        private static readonly Dictionary<(int, Effect), Fix> Timers = new Dictionary<(int, Effect), Fix>();
        /// <summary>
        /// Never pruned by Clear, ClearAll or expiry, so Duration keeps reporting the last applied
        /// length.
        /// </summary>
        private static readonly Dictionary<(int, Effect), Fix> Durations = new Dictionary<(int, Effect), Fix>();
        /// <summary>
        /// Tick only counts down the effects listed here; an Effect value missing from this array
        /// would never expire.
        /// </summary>
        private static readonly Effect[] AllEffects = { Effect.Shield, Effect.Freeze, Effect.Speed, Effect.Hover, Effect.Goo, Effect.BatSwing };

        /// <summary>
        /// Reapplying overwrites instead of stacking: Freeze with 0.4s left, applied again for
        /// 1.5s, restarts at 1.5s.
        /// </summary>
        public static void Apply(int playerId, Effect e, Fix seconds)
        {
            StatusVisuals.Ensure();
            Timers[(playerId, e)] = seconds;
            Durations[(playerId, e)] = seconds;
        }

        public static void Clear(int playerId, Effect e) => Timers.Remove((playerId, e));

        /// <summary>
        /// The positive check matters only when Apply was given zero or negative seconds; that
        /// entry counts as inactive and the next Tick removes it.
        /// </summary>
        public static bool Has(int playerId, Effect e)
            => Timers.TryGetValue((playerId, e), out var t) && t > Fix.Zero;

        /// Remaining and original duration of an effect, in seconds (remaining is 0 when inactive, duration defaults to 1).
        public static float Remaining(int playerId, Effect e)
            => Timers.TryGetValue((playerId, e), out var t) && t > Fix.Zero ? (float)t : 0f;

        public static float Duration(int playerId, Effect e)
            => Durations.TryGetValue((playerId, e), out var t) ? (float)t : 1f;

        /// <summary>
        /// Only the timers are cleared; stored durations survive.
        /// </summary>
        public static void ClearAll() => Timers.Clear();

        /// <summary>
        /// Runs once per player update. For example, 0.5s remaining minus a 0.02s step leaves
        /// 0.48s; reaching 0 or below removes the entry.
        /// </summary>
        internal static void Tick(Player player, Fix deltaTime)
        {
            int id = player.Id;
            Fix dt = GameTime.FixedDeltaTime(id, deltaTime);
            foreach (var e in AllEffects)
            {
                var key = (id, e);
                if (Timers.TryGetValue(key, out var t))
                {
                    t -= dt;
                    if (t <= Fix.Zero) Timers.Remove(key);
                    else Timers[key] = t;
                }
            }
            // Checked after the countdown, so a shield that expired this update no longer
            // deflects.
            if (Has(id, Effect.Shield)) Abilities.ShortShield.DeflectProjectiles(player);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlayer))]
    internal static class Player_UpdatePlayer_Patch
    {
        /// <summary>
        /// A postfix, so timers advance after the game's own update for this player.
        /// </summary>
        static void Postfix(Player __instance, Fix deltaTime) => StatusEffects.Tick(__instance, deltaTime);
    }

    /// Match start: clear leftover status data (player ids are reused per round).
    [HarmonyPatch(typeof(GameSessionHandler), nameof(GameSessionHandler.Init))]
    internal static class GameSessionHandler_Init_ClearStatus
    {
        static void Postfix()
        {
            StatusEffects.ClearAll();
            Abilities.GooManager.Clear();
            Abilities.Disarm.Clear();
            // Runs after the clears, so the visuals start from empty data.
            StatusVisuals.Ensure();
        }
    }
}
