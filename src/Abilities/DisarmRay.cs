/*
 * Runs a beam that takes ability slots away from players. The prefix on ApplyScaleChange acts only
 * for rays marked with DisarmRayMarker. It draws the beam, finds the hit slime and asks
 * Disarm.TakeOne to disable one random slot. Disarm keeps a static set of disabled slot indices
 * for each player until Clear is called. The isAbilityReady prefix reads that record, so a
 * disabled slot never reports ready, and the Awake postfix tints marked rays red.
 */
using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    // Disarm Ray: a long-range beam that removes one random ability slot from a
    // hit enemy. Its ShootScaleChange hit is intercepted below: the prefix
    // applies the disarm and skips the scale change.

    /// <summary>Marker component added to the <c>DisarmRay</c> prefab.</summary>
    public class DisarmRayMarker : MonoBehaviour
    {
        internal static void Build(GameObject prefab, GameObject basePrefab)
        {
            prefab.AddComponent<DisarmRayMarker>();
        }

        internal static bool Is(Component c)
        {
            // GetComponentInParent also looks at the component's own object, so any part of a
            // marked prefab counts as a disarm ray.
            return c != null && c.GetComponentInParent<DisarmRayMarker>() != null;
        }
    }

    /// <summary>Record of ability slots disarmed by Disarm Ray.</summary>
    internal static class Disarm
    {
        /// <summary>
        /// Player id mapped to the zero-based ability slot indices that have been disabled.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<int>> Disabled
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<int>>();

        public static void Clear()
        {
            Disabled.Clear();
        }

        public static bool IsDisabled(int playerId, int slot)
        {
            System.Collections.Generic.HashSet<int> set;
            // For a player with no entry this returns false and does not create an entry.
            return Disabled.TryGetValue(playerId, out set) && set.Contains(slot);
        }

        /// <summary>Takes one more ability away; false when no more can be taken.</summary>
        public static bool TakeOne(int playerId, int slotCount)
        {
            System.Collections.Generic.HashSet<int> set;
            if (!Disabled.TryGetValue(playerId, out set))
            {
                // The empty set is created on the first call, even when that call then returns
                // false.
                Disabled[playerId] = set = new System.Collections.Generic.HashSet<int>();
            }

            // A configured value of 0 still allows one slot to be removed, and 5 is held to 3.
            int cap = UnityEngine.Mathf.Clamp(Plugin.DisarmMaxRemoved.Value, 1, 3);
            // The limit is the smaller of cap and slotCount: with cap 2 and three slots, the third
            // call returns false; with zero slots, every call returns false.
            if (set.Count >= UnityEngine.Mathf.Min(cap, slotCount)) return false;

            // Only the slots that are still enabled are candidates, so the same slot is never
            // picked twice.
            System.Collections.Generic.List<int> pool = new System.Collections.Generic.List<int>();
            for (int i = 0; i < slotCount; i++)
                if (!set.Contains(i)) pool.Add(i);
            if (pool.Count == 0) return false;

            // The random value is scaled by the pool size, turned into an integer and clamped, so
            // the result is always a valid index: with three candidates, 0.5 gives 1.5 and so
            // index 1.
            int pick = UnityEngine.Mathf.Clamp(
                (int)(long)(Updater.RandomFix(Fix.Zero, Fix.One) * (Fix)pool.Count), 0, pool.Count - 1);
            set.Add(pool[pick]);
            // Slots are logged from 1, while they are stored from 0.
            Plugin.Log.LogInfo($"Disarm Ray: player {playerId} lost ability slot {pool[pick] + 1}.");
            return true;
        }
    }

    // Disarm behaviour: intercept the clone's beam hit.
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.ApplyScaleChange))]
    internal static class ShootScaleChange_ApplyScaleChange_Disarm
    {
        private static bool Prefix(ShootScaleChange __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction)
        {
            // Rays without the marker go on to the game's method and to the other prefixes.
            if (!DisarmRayMarker.Is(__instance)) return true;
            // Water hits keep the game's normal handling.
            if (hit.layer == UnityEngine.LayerMask.NameToLayer("Water")) return true;

            // The game's method is skipped, so the beam effect is drawn here.
            __instance.spawnRayCastEffect(firepoint, direction, (float)hit.nearDist, true, false);

            SlimeController slime = RayHits.HitSlime(hit, out int playerId);
            // Every path from here returns false, so a disarm ray never changes anyone's scale.
            if (slime == null || StatusEffects.Has(playerId, Effect.Shield)) return false;

            // A slime with no ability list counts as having zero slots, so TakeOne fails and the
            // error sound plays.
            int slotCount = slime.abilities != null ? slime.abilities.Count : 0;
            if (Disarm.TakeOne(playerId, slotCount))
            {
                // This sound plays only when a slot was actually taken.
                AudioManager.Get().Play("magnetCancel");
            }
            else
            {
                AudioManager.Get().Play("smallError");
            }

            return false;
        }
    }

    // Red beam for Disarm rays.
    [HarmonyPatch(typeof(ShootScaleChange), "Awake")]
    internal static class ShootScaleChange_Awake_Disarm
    {
        private static void Postfix(ShootScaleChange __instance)
        {
            // Only marked rays are recoloured; other scale-change rays keep their own look.
            if (DisarmRayMarker.Is(__instance))
                RayHits.Tint(__instance, new Color(1f, 0.25f, 0.25f), new Color(1f, 0.6f, 0.4f));
        }
    }

    // A disarmed slot is never ready, so its ability cannot be used.
    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.isAbilityReady))]
    internal static class SlimeController_isAbilityReady_Disarm
    {
        private static bool Prefix(SlimeController __instance, int abilityIndex, ref bool __result)
        {
            // The check is per slot, so a player's other abilities still go through the game's
            // readiness check.
            if (!Disarm.IsDisabled(__instance.GetPlayerId(), abilityIndex)) return true;
            __result = false;
            return false;
        }
    }
}
