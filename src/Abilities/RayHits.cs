/*
 * Provides two helpers for the custom rays: HitSlime finds the slime behind a ray hit, whether the
 * beam struck the slime itself or one of its ability objects, and Tint recolours a ray gun's
 * particles by reading its fields through Harmony's Traverse.
 */
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    /// <summary>Shared helpers for the custom scale-change rays.</summary>
    internal static class RayHits
    {
        /// <summary>The slime a ray hit, directly or through one of its abilities; null if none.</summary>
        public static SlimeController HitSlime(RaycastInformation hit, out int playerId)
        {
            // Every return that finds no slime leaves playerId at -1.
            playerId = -1;
            FixTransform fixTrans = hit.pp.fixTrans;
            if (fixTrans == null || fixTrans.IsDestroyed) return null;

            SlimeController slime = fixTrans.GetComponent<SlimeController>();
            AbilityMonoBehaviour ability = fixTrans.GetComponent<AbilityMonoBehaviour>();
            // A slime on the object itself takes priority; otherwise an ability object leads to
            // its owner's controller.
            if (slime == null && ability != null) slime = ability.GetSlimeController();
            if (slime == null) return null;

            playerId = slime.GetPlayerId();
            return slime;
        }

        /// <summary>Recolours the ray's particle systems.</summary>
        public static void Tint(ShootScaleChange gun, Color a, Color b)
        {
            Traverse traverse = Traverse.Create(gun);
            foreach (string field in new string[] { "rayParticle", "rayParticleChild", "hitParticle" })
            {
                ParticleSystem particles = traverse.Field(field).GetValue<ParticleSystem>();
                // Fields that are missing or not set yield null and are skipped.
                if (particles == null) continue;
                ParticleSystem.MainModule main = particles.main;
                // Particles start with a colour chosen between a and b; setting it on the copied
                // MainModule still changes the particle system.
                main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            }
        }
    }
}
