/*
 * Bubble shield built on the instant-ability base. OnCast grants the Shield status for the
 * configured time. DeflectProjectiles, given a living owner, uses the owner's scaled bubble radius
 * to reflect bodies moving into the bubble and to shove other players out of it. Two
 * PlayerCollision prefixes report no kill and skip the original while the player has Shield,
 * except when the kill ignores invulnerability.
 */
using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    public class ShortShield : InstantEffect
    {
        public override void OnCast(int playerId)
        {
            StatusEffects.Apply(playerId, Effect.Shield, (Fix)Plugin.ShieldDuration.Value);
            AudioManager.Get().Play("abilityPickup");
            Plugin.Log.LogInfo($"Bubble cast by player {playerId}");
        }

        /// <summary>World radius of the bubble for this player.</summary>
        internal static Fix Radius(Player p)
        {
            // The radius grows with player size: a configured 2 at scale 1.5 gives 3.
            return (Fix)Plugin.ShieldRadius.Value * p.Scale;
        }

        private static int bounceMask = -1;
        internal static int BounceMask()
        {
            if (bounceMask >= 0) return bounceMask;
            // Starting from all bits set, each named layer that exists has its bit cleared; names
            // that resolve to -1 are skipped.
            int m = -1;
            // excluded: walls, water, explosions, killer terrain, UI, ignored and rope layers
            foreach (string n in new[] { "wall", "Water", "Explosion", "LethalTerrain", "UI", "Ignore Raycast", "Rope" })
            {
                int l = LayerMask.NameToLayer(n);
                if (l >= 0) m &= ~(1 << l);
            }
            bounceMask = m;
            return m;
        }

        /// <summary>
        /// Reused result buffer; the loop stops at the hit count or the buffer's 64 slots,
        /// whichever is smaller.
        /// </summary>
        private static PhysicsParent[] Hits = new PhysicsParent[64];
        private static readonly System.Collections.Generic.List<SlimeController> Slimes = new System.Collections.Generic.List<SlimeController>();

        internal static void DeflectProjectiles(Player owner)
        {
            // nothing to do without a living owner
            if (owner == null || !owner.IsAlive) return;
            Vec2 center = owner.Position;
            Fix radius = Radius(owner);
            BounceObjects(owner, center, radius);
            PushPlayers(owner, center, radius);
        }
        private static void BounceObjects(Player owner, Vec2 center, Fix radius)
        {
            int n = DetPhysics.Get().CircleCastAll(center, radius, BounceMask(), ref Hits);
            for (int i = 0; i < n && i < Hits.Length; i++)
            {
                FixTransform ft = Hits[i].fixTrans;
                if (ft == null || ft.IsDestroyed) continue;
                if (ft.GetComponent<StickyRoundedRectangle>() != null) continue; // platforms stay put

                // skip the owner's own ability body
                IPlayerIdHolder holder = ft.GetComponent<IPlayerIdHolder>();
                // Bodies of the owner's own ability or slime are skipped, so the bubble never
                // bounces its caster.
                if ((ft.GetComponent<Ability>() != null || ft.GetComponent<SlimeController>() != null)
                    && holder != null && holder.GetPlayerId() == owner.Id) continue;

                BoplBody body = ft.GetComponent<BoplBody>();
                if (body == null || body.IsDestroyed || body.IsBeingHeld()) continue;

                Vec2 d = body.position - center;
                Fix dist = Vec2.Magnitude(d);
                // A body exactly at the centre is pushed upward.
                Vec2 normal = dist > Fix.Zero ? d / dist : Vec2.up;
                Vec2 vel = body.velocity;
                Fix into = Vec2.Dot(vel, normal);
                if (into >= Fix.Zero) continue; // already moving outward

                // Reflection about the normal: velocity (-4,0) with normal (1,0) gives into = -4
                // and reflected (4,0).
                Vec2 reflected = vel - normal * (into * (Fix)2);
                body.velocity = reflected;
                // The body is placed 0.25 beyond the bubble's edge, so it starts outside it.
                body.position = center + normal * (radius + (Fix)0.25f);

                // turn the body with the deflection so its rotation matches the new direction
                if (Vec2.Magnitude(vel) > Fix.Zero && Vec2.Magnitude(reflected) > Fix.Zero)
                {
                    Fix delta = Tools.GetRotationFromDirection(reflected, Vec2.up) - Tools.GetRotationFromDirection(vel, Vec2.up);
                    ft.rotation = ft.rotation + delta;
                }

                // a deflected projectile now belongs to the bubble's owner
                Projectile proj = ft.GetComponent<Projectile>();
                // Re-owning the projectile credits its later hits to the shield's caster.
                if (proj != null) proj.SetPlayerId(owner.Id);

                AudioManager.Get().Play("rockBounce");
            }
        }

        private static void PushPlayers(Player owner, Vec2 center, Fix radius)
        {
            Slimes.Clear();
            // The list is cleared and refilled with every SlimeController in the scene on each
            // call.
            Slimes.AddRange(Object.FindObjectsOfType<SlimeController>());
            Fix push = (Fix)Plugin.ShieldPush.Value;
            foreach (SlimeController sc in Slimes)
            {
                if (sc == null || sc.IsDestroyed || !sc.gameObject.activeInHierarchy) continue;
                if (sc.GetPlayerId() == owner.Id) continue;
                PlayerPhysics pp = sc.playerPhysics;
                if (pp == null) continue;
                PlayerBody body = pp.GetPlayerBody();
                Vec2 d = body.position - center;
                Fix dist = Vec2.Magnitude(d);
                Fix minDist = radius + pp.radius;
                // Only slimes whose circle overlaps the bubble are pushed.
                if (dist >= minDist) continue;
                Vec2 normal = dist > Fix.Zero ? d / dist : Vec2.up;
                // detached from their platform so they actually slide off it
                if (pp.IsGrounded()) pp.UnGround(true, false);
                // Set just 0.05 past touching, with own movement zeroed and an outward push of the
                // configured strength.
                body.position = center + normal * (minDist + (Fix)0.05f);
                body.selfImposedVelocity = Vec2.zero;
                body.externalVelocity = normal * push;
                AudioManager.Get().Play("abilityPickup");
            }
        }
    }

    /// <summary>While shielded, a player survives kills that respect invulnerability.</summary>
    [HarmonyPatch(typeof(PlayerCollision), nameof(PlayerCollision.killPlayer))]
    internal static class PlayerCollision_killPlayer_Shield
    {
        private static bool Prefix(PlayerCollision __instance, bool ignoreInvulnerability, ref bool __result)
        {
            // Kills that ignore invulnerability skip the shield check entirely.
            if (ignoreInvulnerability) return true; // forced kills still go through
            if (!StatusEffects.Has(__instance.GetPlayerId(), Effect.Shield)) return true;
            // Reporting false tells the caller no kill happened, and returning false skips the
            // original.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), nameof(PlayerCollision.KillPlayerOnCollision))]
    internal static class PlayerCollision_KillPlayerOnCollision_Shield
    {
        private static bool Prefix(PlayerCollision __instance, ref bool __result)
        {
            // This kill path has no invulnerability flag, so Shield blocks it in every case.
            if (!StatusEffects.Has(__instance.GetPlayerId(), Effect.Shield)) return true;
            __result = false;
            return false;
        }
    }

}
