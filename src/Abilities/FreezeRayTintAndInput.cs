/*
 * Gives freeze-ray guns an icy particle tint and blocks a frozen player's controls. After a
 * ShootScaleChange wakes and FreezeRayMarker.IsFreezeRay accepts it, the start colour of its ray,
 * ray child and hit particle systems becomes a pale blue gradient. The input postfixes run after
 * the game's Player queries and, while StatusEffects reports Freeze for that player's id, replace
 * movement and aim with zero and the jump press and ability hold with false.
 */
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.Awake))]
    internal static class ShootScaleChange_Awake_Freeze
    {
        private static void Postfix(ShootScaleChange __instance)
        {
            if (!FreezeRayMarker.IsFreezeRay(__instance)) return;
            var t = Traverse.Create(__instance);
            foreach (string f in new[] { "rayParticle", "rayParticleChild", "hitParticle" })
            {
                // Fields are read by name through Traverse, and a field that yields null is
                // skipped, so a gun lacking one of the three systems still gets the others tinted.
                ParticleSystem ps = t.Field(f).GetValue<ParticleSystem>();
                if (ps == null) continue;
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.9f, 1f), new Color(0.9f, 0.98f, 1f));
            }
        }
    }

    [HarmonyPatch]
    internal static class FrozenInputPatches
    {
        /// <summary>
        /// A null player counts as not frozen, so its input passes through unchanged.
        /// </summary>
        private static bool Frozen(Player p) => p != null && StatusEffects.Has(p.Id, Effect.Freeze);

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.InputVector))]
        private static void InputVector(Player __instance, ref Vec2 __result)
        {
            if (Frozen(__instance)) __result = Vec2.zero;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AimVector))]
        private static void AimVector(Player __instance, ref Vec2 __result)
        {
            if (Frozen(__instance)) __result = Vec2.zero;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.jumpButton_PressedThisFrame))]
        private static void Jump(Player __instance, ref bool __result)
        {
            if (Frozen(__instance)) __result = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AbilityButtonIsDown))]
        private static void Ability(Player __instance, ref bool __result)
        {
            if (Frozen(__instance)) __result = false;
        }
    }

}
