using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    // Splitter Ray: a long-range beam that spawns ability-less clones of the hit
    // player, each popped into the air, and then shrinks the player. Uses the
    // game's SpawnAbilityLessClone + PopIntoAir.

    /// <summary>Marker component added to the <c>SplitterRay</c> prefab.</summary>
    public class SplitterMarker : MonoBehaviour
    {
        internal static void Build(GameObject prefab, GameObject basePrefab)
        {
            prefab.AddComponent<SplitterMarker>();
        }

        internal static bool Is(Component c)
        {
            // The marker may be on a parent of the checked component.
            return c != null && c.GetComponentInParent<SplitterMarker>() != null;
        }
    }

    // Replicating behaviour: intercept the clone's beam hit instead of shrinking.
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.ApplyScaleChange))]
    internal static class ShootScaleChange_ApplyScaleChange_Split
    {
        // How the clones scatter, in order: up-left and up-right come first, so
        // even a small split fans out.
        private static readonly Vec2[] PopDirections = new Vec2[]
        {
            new Vec2((Fix)(-0.7f), (Fix)0.7f),
            new Vec2((Fix)0.7f, (Fix)0.7f),
            new Vec2(Fix.Zero, Fix.One),
            new Vec2((Fix)(-0.95f), (Fix)0.3f),
            new Vec2((Fix)0.95f, (Fix)0.3f),
        };

        private static bool Prefix(ShootScaleChange __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction)
        {
            if (!SplitterMarker.Is(__instance)) return true;
            if (hit.layer == UnityEngine.LayerMask.NameToLayer("Water")) return true;

            __instance.spawnRayCastEffect(firepoint, direction, (float)hit.nearDist, true, false);

            // A miss or a shielded target still skips the shrink.
            SlimeController slime = RayHits.HitSlime(hit, out int playerId);
            if (slime == null || StatusEffects.Has(playerId, Effect.Shield)) return false;
            Player owner = PlayerHandler.Get().GetPlayer(playerId);
            // Uses the active collision if there is one, otherwise the default.
            PlayerCollision collision = slime.GetActivePlayerCollision() ?? slime.GetPlayerCollision();
            if (owner == null || collision == null) return false;

            // Clones spawn where the hit player is, also when the beam hit one of its abilities.
            Vec2 hitPos = owner.Position;
            // Clamped to 1..5 so that PopDirections[i] stays in range.
            int count = UnityEngine.Mathf.Clamp(Plugin.SplitterClones.Value, 1, PopDirections.Length);
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                SlimeController clone = collision.SpawnAbilityLessClone(owner, slime, hitPos);
                // Stops at the first failed spawn, so spawned counts only real clones.
                if (clone == null) break;

                // Marked as an ability-less clone before it is respawned and popped.
                clone.isAbilitylessClone = true;
                clone.ReSpawn(hitPos);
                clone.Spawn();
                // Each clone has its own direction so they scatter into a fan.
                clone.PopIntoAir(PopDirections[i]);
                spawned++;
            }

            // The original also shrinks, after the clones are made.
            owner.Scale = owner.Scale * (Fix)Plugin.SplitterTinyScale.Value;

            // The scale multiplies the current one, so repeated hits compound, for example 1 x 0.5
            // x 0.5 = 0.25. The log's count includes the original.
            AudioManager.Get().Play("duplicatePlatform");
            Plugin.Log.LogInfo($"Splitter: player {playerId} split into {spawned + 1} tiny copies (scale {(float)owner.Scale:F2}).");
            return false;
        }
    }

    // Pink beam for Splitter rays.
    [HarmonyPatch(typeof(ShootScaleChange), "Awake")]
    internal static class ShootScaleChange_Awake_Split
    {
        private static void Postfix(ShootScaleChange __instance)
        {
            if (SplitterMarker.Is(__instance))
                RayHits.Tint(__instance, new Color(1f, 0.45f, 0.9f), new Color(0.75f, 0.5f, 1f));
        }
    }
}
