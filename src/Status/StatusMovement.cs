using BoplFixedMath;
using BoplModKit.Abilities;
using HarmonyLib;

namespace BoplModKit.Status
{
    /// <summary>
    /// The movement side of the status effects. For one movement step of a player's slime, its
    /// run speed, acceleration, gravity and jump strength are scaled by the effects it has and the
    /// goo it touches, then set back to the game's own values, so each effect lasts exactly as
    /// long as its status or contact.
    /// </summary>
    [HarmonyPatch]
    internal static class StatusMovementPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.UpdateSim))]
        private static void Scale(PlayerPhysics __instance, out (Fix, Fix, Fix, Fix) __state)
        {
            __state = (__instance.Speed, __instance.accel, __instance.gravity, __instance.jumpStrength);
            SlimeController slime = __instance.GetComponent<SlimeController>();
            if (slime == null) return;
            int id = slime.GetPlayerId();
            if (StatusEffects.Has(id, Effect.Speed))
            {
                __instance.Speed *= (Fix)Plugin.SpeedMultiplier.Value;
                __instance.accel *= (Fix)Plugin.SpeedMultiplier.Value;
            }
            // Hover wins over goo: a hovering player feels no gravity at all.
            if (StatusEffects.Has(id, Effect.Hover)) __instance.gravity = Fix.Zero;
            else if (StatusEffects.Has(id, Effect.Goo)) __instance.gravity *= (Fix)Plugin.GlueGravityMultiplier.Value;
            if (GooManager.IsTouching(__instance.GetPlayerBody().position, __instance.radius))
            {
                __instance.Speed *= (Fix)Plugin.GlueSlowMultiplier.Value;
                __instance.jumpStrength *= (Fix)Plugin.GlueJumpMultiplier.Value;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.UpdateSim))]
        private static void Restore(PlayerPhysics __instance, (Fix, Fix, Fix, Fix) __state)
        {
            (__instance.Speed, __instance.accel, __instance.gravity, __instance.jumpStrength) = __state;
        }

        /// <summary>
        /// Dash exits at the velocity it launched with, so scaling the launch shortens the whole
        /// dash. Rocket Hop scales its own launch.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Dash), nameof(Dash.OnEnterAbility))]
        private static void DashLaunch(Dash __instance)
        {
            Ability ability = __instance.GetComponent<Ability>();
            if (ability != null && StatusEffects.Has(ability.GetPlayerId(), Effect.Goo))
                __instance.GetComponent<PlayerBody>().selfImposedVelocity *= (Fix)Plugin.GlueDashMultiplier.Value;
        }
    }
}
