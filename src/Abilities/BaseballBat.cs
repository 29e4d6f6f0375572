/*
 * Runs a bat swing for one player and affects both players and loose physics objects around them.
 * OnCast finds the wielder and turns the aim into a unit vector, or into no aim at all inside the
 * deadzone. It stores the swing direction for that player id and applies a short BatSwing status.
 * It then runs two hit passes with the configured reach, launch speed and lift, and both passes
 * use the same InCone test. HitPlayers ragdolls enemy slimes found by a scene-wide search, and
 * HitObjects sets the velocity of bodies found by a circle cast. The Slimes list and the hits
 * array are static and are reused on every swing.
 */
using BoplFixedMath;
using BoplModKit.Status;
using UnityEngine;

namespace BoplModKit.Abilities
{
    /// <summary>
    /// Bat swing: launches nearby enemies up and away from the swinger and knocks
    /// physics objects in the swing direction; hit projectiles change owner.
    /// </summary>
    public class BaseballBat : InstantEffect
    {
        public override void OnCast(int playerId)
        {
            Player wielder = PlayerHandler.Get().GetPlayer(playerId);
            // An unknown player id ends the cast before any status, swing direction or sound is
            // set.
            if (wielder == null) return;

            Vec2 center = wielder.Position;
            Vec2 aimDir = wielder.AimVector();
            // An aim no longer than DEADZONE counts as no aim, so aimUnit stays zero and every
            // target direction passes InCone.
            bool hasAim = Vec2.Magnitude(aimDir) > Constants.DEADZONE;
            Vec2 aimUnit = hasAim ? Vec2.Normalized(aimDir) : Vec2.zero;

            StatusEffects.Apply(playerId, Effect.BatSwing, (Fix)0.3f);
            // This overwrites the entry from the player's previous swing, and it falls back to
            // facing right when there is no aim.
            SwingDirection[playerId] = hasAim ? (Vector2)aimUnit : Vector2.right;
            AudioManager.Get().Play("menuWhoosh1");

            // Reach grows with the wielder's size: a BatReach of 2 at scale 1.5 gives a reach of
            // 3.
            Fix reach = (Fix)Plugin.BatReach.Value * wielder.Scale;
            Fix power = (Fix)Plugin.BatLaunchSpeed.Value;
            Fix lift = (Fix)Plugin.BatUpwardAngle.Value;

            // Both passes always run; the impact sound plays if either hit something.
            bool hitAnything = HitPlayers(wielder, center, aimUnit, hasAim, reach, power, lift);
            hitAnything |= HitObjects(wielder, center, aimUnit, hasAim, reach, power);
            if (hitAnything) AudioManager.Get().Play("hookshotHitPlayer");
        }

        /// <summary>
        /// Both vectors given to InCone are unit length, so a target straight behind (dot -1) is
        /// skipped and one directly to the side (dot 0) is hit.
        /// </summary>
        private static readonly Fix ConeDot = (Fix)(-0.25f); // cos(~105 deg)
        /// <summary>
        /// Fixed 64-slot buffer that CircleCastAll fills by ref, and HitObjects never reads past
        /// its length.
        /// </summary>
        private static PhysicsParent[] hits = new PhysicsParent[64];
        internal static readonly System.Collections.Generic.Dictionary<int, Vector2> SwingDirection
            = new System.Collections.Generic.Dictionary<int, Vector2>();

        // Reused list for the slimes found on each swing.
        private static readonly System.Collections.Generic.List<SlimeController> Slimes
            = new System.Collections.Generic.List<SlimeController>();

        // Generous cone: anything roughly on the swing side counts; without aim, everything does.
        private static bool InCone(Vec2 dir, Vec2 aimDir, bool hasAim)
        {
            // Example: with the aim pointing right, a target up and to the right at (0.6, 0.8)
            // gives dot 0.6 and is hit, while one at (-0.8, -0.6) gives dot -0.8 and is skipped.
            return !hasAim || Vec2.Dot(dir, aimDir) >= ConeDot;
        }

        private static bool HitPlayers(Player owner, Vec2 center, Vec2 aimDir, bool hasAim, Fix reach, Fix power, Fix lift)
        {
            bool hit = false;
            Slimes.Clear();
            // The list is cleared first so that slimes from an earlier swing are not hit again,
            // and it is then refilled from a search of the whole scene.
            Slimes.AddRange(Object.FindObjectsOfType<SlimeController>());

            foreach (SlimeController slime in Slimes)
            {
                if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy) continue;
                int id = slime.GetPlayerId();
                // The wielder and any shielded player are never launched.
                if (id == owner.Id || StatusEffects.Has(id, Effect.Shield)) continue;

                PlayerPhysics physics = slime.playerPhysics;
                if (physics == null) continue;
                PlayerBody body = physics.GetPlayerBody();

                Vec2 toTarget = body.position - center;
                Fix dist = Vec2.Magnitude(toTarget);
                // The target's radius is added so that touching the edge counts: with reach 3 and
                // radius 0.5, a centre up to 3.5 away is hit.
                if (dist > reach + physics.radius) continue;

                // A target at exactly the wielder's position would divide by zero, so it takes the
                // aim direction, or straight up when there is no aim.
                Vec2 dir = dist > Fix.Zero ? toTarget / dist : (hasAim ? aimDir : Vec2.up);
                if (!InCone(dir, aimDir, hasAim)) continue;

                // Toward the target, blended with the aim when there is one, then steered up by `lift`.
                Vec2 launch = Vec2.NormalizedSafe((hasAim ? Vec2.NormalizedSafe(dir + aimDir) : dir) + Vec2.up * lift);

                // Unground the target and clear its stale external velocity before the launch.
                if (physics.IsGrounded()) physics.UnGround(true, false);
                body.externalVelocity = Vec2.zero;

                // Example: launch (0.6, 0.8) at power 10 gives (6, 8), and the next line widens it
                // to (9, 8).
                Vec2 impact = launch * power;
                // Pop away from you: horizontal speed +50%, vertical unchanged.
                impact.x = impact.x * ((Fix)3 / (Fix)2);
                // Ragdolls the target for the configured tumble time, using the widened impact as
                // its launch velocity.
                slime.ApplyRagDoll(
                    (Fix)Plugin.BatTumbleSeconds.Value, impact,
                    true, true,
                    null
                );
                hit = true;
            }

            return hit;
        }

        private static bool HitObjects(Player owner, Vec2 center, Vec2 aimDir, bool hasAim, Fix reach, Fix power)
        {
            bool hit = false;
            // CircleCastAll returns how many bodies on the BounceMask layers it found; the loop
            // also stops at the buffer length in case that count is larger.
            int hitCount = DetPhysics.Get().CircleCastAll(center, reach, ShortShield.BounceMask(), ref hits);
            for (int i = 0; i < hitCount && i < hits.Length; i++)
            {
                FixTransform fixTrans = hits[i].fixTrans;
                if (fixTrans == null || fixTrans.IsDestroyed) continue;
                // Sticky rounded rectangles are never knocked.
                if (fixTrans.GetComponent<StickyRoundedRectangle>() != null) continue;

                IPlayerIdHolder holder = fixTrans.GetComponent<IPlayerIdHolder>();

                // The owner and shield checks only apply to abilities and slimes, so other objects
                // that carry a player id are hit whatever their owner.
                if (fixTrans.GetComponent<Ability>() != null || fixTrans.GetComponent<SlimeController>() != null)
                {
                    if (holder != null && (holder.GetPlayerId() == owner.Id || StatusEffects.Has(holder.GetPlayerId(), Effect.Shield)))
                        continue;
                }

                BoplBody body = fixTrans.GetComponent<BoplBody>();
                // Bodies that are destroyed or currently held are skipped.
                if (body == null || body.IsDestroyed || body.IsBeingHeld()) continue;

                Vec2 toTarget = body.position - center;
                Fix dist = Vec2.Magnitude(toTarget);
                Vec2 dir = dist > Fix.Zero ? toTarget / dist : (hasAim ? aimDir : Vec2.up);
                if (!InCone(dir, aimDir, hasAim)) continue;

                Vec2 reflectDir = hasAim ? Vec2.NormalizedSafe(dir + aimDir) : dir;
                // The velocity is replaced, not added to; with power 10 and a unit direction the
                // object leaves at speed 8.
                body.velocity = reflectDir * power * (Fix)0.8f;

                Projectile projectile = fixTrans.GetComponent<Projectile>();
                // A hit projectile now belongs to the wielder.
                if (projectile != null) projectile.SetPlayerId(owner.Id);

                hit = true;
            }

            return hit;
        }
    }
}
