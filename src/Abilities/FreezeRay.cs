using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    // Freeze Ray: a long-range beam that briefly freezes a hit player and removes
    // their speed boost. The effect is custom (StatusEffects framework); the prefix
    // below replaces the shrink with the freeze.

    /// <summary>Marker component added to the <c>FreezeRay</c> prefab.</summary>
    public class FreezeRayMarker : MonoBehaviour
    {
        internal static void BuildFromShrinkRay(GameObject prefab, GameObject basePrefab)
        {
            prefab.AddComponent<FreezeRayMarker>();
        }

        internal static bool IsFreezeRay(Component c)
        {
            return c != null && c.GetComponentInParent<FreezeRayMarker>() != null;
        }
    }

    // the replaced behavior: intercept ALL the game's scale-change ray hits here,
    // but only act on FreezeRay-marked instances. Everything else passes through.
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.ApplyScaleChange))]
    internal static class ShootScaleChange_ApplyScaleChange_Freeze
    {
        private static bool Prefix(ShootScaleChange __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction)
        {
            if (!FreezeRayMarker.IsFreezeRay(__instance))
            {
                // not our ray: let the game's shrink/growth behavior run untouched
                return true;
            }

            if (hit.layer == UnityEngine.LayerMask.NameToLayer("Water"))
            {
                return true;
            }

            // keep the beam visual so the ray is visible
            __instance.spawnRayCastEffect(firepoint, direction, (float)hit.nearDist, true, false);

            // Only components on the hit object itself count, and an Ability takes precedence over
            // a SlimeController.
            GameObject go = (hit.pp.fixTrans != null) ? hit.pp.fixTrans.gameObject : null;
            int playerId = -1;
            if (go != null)
            {
                Ability ab = go.GetComponent<Ability>();
                SlimeController sc = go.GetComponent<SlimeController>();
                if (ab != null) playerId = ab.GetPlayerId();
                else if (sc != null) playerId = sc.GetPlayerId();
            }

            // Misses and shielded targets get nothing, yet the shrink is still skipped.
            if (playerId >= 0 && !StatusEffects.Has(playerId, Effect.Shield))
            {
                // Duration comes from config on each hit. Speed is cleared after the freeze is
                // applied.
                StatusEffects.Apply(playerId, Effect.Freeze, (Fix)Plugin.FreezeDuration.Value);

                // also clear an active speed boost
                StatusEffects.Clear(playerId, Effect.Speed);

                AudioManager.Get().Play("shrink");
            }

            // never shrink the target: skip the vanilla scale change entirely
            return false;
        }
    }
}
