/*
 * Exercises the status abilities by adding players with chosen ability slots, pressing slots for
 * one simulation step with Use, then reading velocities, scales, status effects, disabled slots
 * and clones. Each test calls LoadedGame.Ensure first. Each ends in a finally block that restores
 * any Plugin config value it changed and calls End, which destroys the used objects and players
 * and runs a new round's Init so the mod's records are cleared. Players are mostly placed along
 * the x axis, so a shooter at the origin aiming (1, 0) fires at a target standing at x = 5.
 */
using System;
using System.Linq;
using BoplFixedMath;
using BoplModKit.Abilities;
using BoplModKit.Status;
using BoplModKit.Stubs;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplModKit.Tests
{
    /// <summary>Bubble, Freeze Ray, Baseball Bat, Disarm Ray and Splitter, used as players use them.</summary>
    public class StatusAbilityTests
    {
        /// <summary>
        /// One step at sixty per second, as a fixed-point value passed straight to Updater.Step.
        /// </summary>
        private static readonly Fix Dt = (Fix)(1f / 60f);

        private static Player Add(int id, float x, float y, params string[] abilities)
        {
            // The id is passed as both of AddPlayer's first two arguments, and tests use the same
            // number for StatusEffects and Disarm checks.
            return GameContent.AddPlayer(id, id, new Vec2((Fix)x, (Fix)y), LoadedGame.Abilities, abilities);
        }

        private static void Input(Player p, bool jump, float aimX, float aimY, params int[] slots)
        {
            // The aim becomes a single stick byte; slot buttons 0 to 2 are down only when listed,
            // so a call with no slots releases them all.
            byte stick = Player.InputProfile.JoyStickAngleByteFromVector(new Vec2((Fix)aimX, (Fix)aimY));
            p.ForceSetInputProfile(false, false, jump, slots.Contains(0), slots.Contains(1), slots.Contains(2), stick, false, false, false, false);
        }

        /// <summary>One simulation step with the slots held and the stick at the aim, then all released.</summary>
        private static void Use(Player p, float aimX, float aimY, params int[] slots)
        {
            Input(p, false, aimX, aimY, slots);
            Updater.Step(Dt);
            // Releasing right after the step means later steps run with no buttons held and the
            // stick centred.
            Input(p, false, 0f, 0f);
        }

        private static void Steps(int n)
        {
            for (int i = 0; i < n; i++) Updater.Step(Dt);
        }

        /// <summary>Used ability objects destroyed, players removed, then a new round clears the mod's records.</summary>
        private static void End(params Player[] players)
        {
            Engine.Frame();
            foreach (Player p in players)
            {
                GameContent.RemovePlayer(p);
                if (p.slime != null) Object.DestroyImmediate(p.slime.gameObject);
            }
            // Init is called directly on a handler whose object is inactive, and the object is
            // destroyed straight after, leaving only Init's effect.
            GameObject go = new GameObject("GameSessionHandler");
            go.SetActive(false);
            go.AddComponent<GameSessionHandler>().Init();
            Object.DestroyImmediate(go);
        }

        private static void Near(float x, float y, Vec2 v, float tolerance = 0.01f)
        {
            // Each component is checked against the same absolute tolerance, 0.01 by default.
            Assert.Equal(x, (float)v.x, tolerance);
            Assert.Equal(y, (float)v.y, tolerance);
        }

        private static PlayerBody Body(Player p) { return p.slime.playerPhysics.GetPlayerBody(); }

        private static int[] DisabledSlots(Player p)
        {
            // Slots are tested from 0 upward, so the result is in ascending order and compares
            // directly with arrays such as {0, 1, 2}.
            return Enumerable.Range(0, p.slime.abilities.Count).Where(i => !p.slime.isAbilityReady(i)).ToArray();
        }

        private static SlimeController[] Clones(Player p)
        {
            // Every SlimeController in the scene with the player's id, apart from the player's own
            // slime; tests index the result in the order it is returned.
            return Object.FindObjectsOfType<SlimeController>().Where(s => s.GetPlayerId() == p.Id && s != p.slime).ToArray();
        }

        [Fact]
        public void Bubble_BouncesProjectiles_PushesPlayersOut_AndBlocksUnforcedKills()
        {
            LoadedGame.Ensure();
            // The platform sits below the players; the other player is one unit right of the
            // owner, and the projectile starts two units left, heading right at 10.
            StickyRoundedRectangle ground = GameContent.AddPlatform("Ground", new Vec2(Fix.Zero, (Fix)(-1)), (Fix)20, (Fix)0.5f);
            Player other = Add(2, 1f, 0f);
            Player owner = Add(1, 0f, 0f, "Bubble");
            Projectile shot = GameContent.AddProjectile(new Vec2((Fix)(-2), Fix.Zero), new Vec2((Fix)10, Fix.Zero));
            try
            {
                Use(owner, 0f, 0f, 0);

                BoplBody body = shot.GetComponent<BoplBody>();
                // The projectile's velocity is reversed to (-10, 0), it ends at x = -2.75 turned
                // to face left (rotation π), and it now belongs to player 1, the owner.
                Near(-10f, 0f, body.velocity);
                Near(-2.75f, 0f, body.position);
                Assert.Equal(MathF.PI, (float)shot.GetComponent<FixTransform>().rotation, 0.01f);
                Assert.Equal(1, shot.ownerId);

                // The other player, one unit away, is moved out to x = 3.05 and given an outward
                // push of 40.
                Near(3.05f, 0f, other.Position);
                Near(40f, 0f, Body(other).externalVelocity);

                PlayerCollision collision = owner.slime.GetPlayerCollision();
                // While shielded, unforced kills and collision kills are refused; killPlayer(true)
                // still kills the owner.
                Assert.False(collision.killPlayer(false));
                Assert.False(collision.KillPlayerOnCollision());
                Assert.True(owner.IsAlive);
                Assert.True(collision.killPlayer(true));
                Assert.False(owner.IsAlive);
            }
            finally
            {
                Object.DestroyImmediate(shot.gameObject);
                Object.DestroyImmediate(ground.gameObject);
                End(owner, other);
            }
        }

        [Fact]
        public void Bubble_LastsDurationSeconds_ThenNothingOfItRemains()
        {
            LoadedGame.Ensure();
            // A 0.09 s shield spans five and a half steps; finally sets the value back to 5.
            Plugin.ShieldDuration.Value = 0.09f;
            Player owner = Add(1, 0f, 0f, "Bubble");
            Projectile shot = null;
            try
            {
                Use(owner, 0f, 0f, 0);
                // The pressing step plus four more make 5 steps, about 0.083 s, so collision kills
                // are still blocked; the next step reaches 0.1 s and the Shield status is gone.
                Steps(4);
                Assert.False(owner.slime.GetPlayerCollision().KillPlayerOnCollision());
                Steps(1);
                Assert.False(StatusEffects.Has(1, Effect.Shield));

                // A projectile sent at the owner afterward keeps its velocity of 10 and its owner
                // id of -1, and collision kills work again.
                shot = GameContent.AddProjectile(owner.Position + new Vec2((Fix)(-2), Fix.Zero), new Vec2((Fix)10, Fix.Zero));
                Steps(1);
                Near(10f, 0f, shot.GetComponent<BoplBody>().velocity);
                Assert.Equal(-1, shot.ownerId);
                Assert.True(owner.slime.GetPlayerCollision().KillPlayerOnCollision());
            }
            finally
            {
                Plugin.ShieldDuration.Value = 5f;
                if (shot != null) Object.DestroyImmediate(shot.gameObject);
                End(owner);
            }
        }

        [Fact]
        public void FreezeRay_FreezesTheHitPlayersInputForFreezeSeconds_AndClearsItsSpeed()
        {
            LoadedGame.Ensure();
            // Freeze lasts 0.09 s here; finally restores 1.5.
            Plugin.FreezeDuration.Value = 0.09f;
            Player target = Add(2, 5f, 0f, "Super Speed");
            Player shooter = Add(1, 0f, 0f, "Freeze Ray");
            try
            {
                // The target, five units right, starts Super Speed before it is hit.
                Use(target, 0f, 0f, 0);
                Assert.True(StatusEffects.Has(2, Effect.Speed));
                Use(shooter, 1f, 0f, 0);

                // The hit removes Speed and leaves the scale at 1.
                Assert.False(StatusEffects.Has(2, Effect.Speed));
                Assert.Equal(Fix.One, target.Scale);
                Input(target, false, 1f, 0f, 0);
                // The target holds right, jump and slot 0 through the steps that follow.
                Input(target, true, 1f, 0f, 0);
                Steps(5);
                // For five steps after the hit, stick, aim, jump and ability all read as released.
                Assert.Equal(Vec2.zero, target.InputVector());
                Assert.Equal(Vec2.zero, target.AimVector());
                Assert.False(target.jumpButton_PressedThisFrame());
                Assert.False(target.AbilityButtonIsDown(0));

                // One more step ends the freeze, and the same held input comes through.
                Steps(1);
                Near(1f, 0f, target.InputVector());
                Assert.True(target.jumpButton_PressedThisFrame());
                Assert.True(target.AbilityButtonIsDown(0));
            }
            finally
            {
                Plugin.FreezeDuration.Value = 1.5f;
                End(target, shooter);
            }
        }

        [Fact]
        public void FreezeRay_IsIcy_LeavesTheShrinkRayAlone_AndWaterRunsTheGamesOwnHit()
        {
            LoadedGame.Ensure();
            Player target = Add(2, 5f, 0f);
            Player beyondWater = Add(3, 23.7f, 0f);
            // The Shrink ray is in slot 0 and the Freeze Ray in slot 1; the first target is at x =
            // 5, and the second is beyond water at x = 23.7.
            Player shooter = Add(1, 0f, 0f, "Shrink ray", "Freeze Ray");
            GameObject freeze = Object.Instantiate(LoadedGame.Abilities.sprites[LoadedGame.Abilities.IndexOf("Freeze Ray")].associatedGameObject);
            GameObject shrink = Object.Instantiate(LoadedGame.Abilities.sprites[LoadedGame.Abilities.IndexOf("Shrink ray")].associatedGameObject);
            try
            {
                // Prefab copies are made only to read particle colours: every Freeze Ray system
                // starts with red 0.55, every Shrink ray system with red 0.
                Assert.All(freeze.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.Equal(0.55f, ps.main.startColor.colorMin.r));
                Assert.All(shrink.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.Equal(0f, ps.main.startColor.colorMin.r));

                // Slot 0, the shrink ray, shrinks the target to 0.7 and does not freeze it.
                Use(shooter, 1f, 0f, 0);
                Assert.Equal((Fix)0.7f, target.Scale);
                Assert.False(StatusEffects.Has(2, Effect.Freeze));

                // Aimed into the water, the beam comes back up to the player beyond it.
                Use(shooter, 1f, -1f, 1);
                Assert.True(StatusEffects.Has(3, Effect.Freeze));
                // The player reached through the water is frozen but keeps scale 1.
                Assert.Equal(Fix.One, beyondWater.Scale);
            }
            finally
            {
                Object.DestroyImmediate(freeze);
                Object.DestroyImmediate(shrink);
                End(target, beyondWater, shooter);
            }
        }

        [Fact]
        public void BaseballBat_LaunchesAnEnemyOnTheSwingSide_AndTakesAProjectile()
        {
            LoadedGame.Ensure();
            StickyRoundedRectangle ground = GameContent.AddPlatform("Ground", new Vec2(Fix.Zero, (Fix)(-1)), (Fix)20, (Fix)0.5f);
            Player enemy = Add(2, -2f, 0f);
            Player batter = Add(1, 0f, 0f, "Baseball Bat");
            // A still projectile at (-2, 1) sits on the swing side; the Played count is taken
            // first so only sounds from the swing are searched.
            Projectile shot = GameContent.AddProjectile(new Vec2((Fix)(-2), Fix.One), Vec2.zero);
            int played = AudioManager.Get().Played.Count;
            try
            {
                Use(batter, -1f, 0f, 0);

                // 1.36 is 1² + 0.6², so n ≈ 0.8575 and the expected launch is about (-77.2, 30.9),
                // within 0.05.
                float n = 1f / MathF.Sqrt(1.36f);
                Near(-1.5f * 60f * n, 0.6f * 60f * n, Body(enemy).externalVelocity, 0.05f);
                // The enemy ragdolls for 0.45 s, while the batter gets no push and no ragdoll.
                Assert.Equal((Fix)0.45f, enemy.slime.playerPhysics.ragdollTime);
                Assert.Equal(Vec2.zero, Body(batter).externalVelocity);
                Assert.Equal(Fix.Zero, batter.slime.playerPhysics.ragdollTime);

                // The projectile is sent left at speed 48 and now belongs to the batter, id 1.
                Vec2 v = shot.GetComponent<BoplBody>().velocity;
                Assert.True(v.x < Fix.Zero);
                Assert.Equal(48f, (float)Vec2.Magnitude(v), 0.05f);
                Assert.Equal(1, shot.ownerId);

                Assert.Contains("menuWhoosh1", AudioManager.Get().Played.Skip(played));
                // The swing direction is stored under the batter's id 1 as (-1, 0).
                Assert.Equal(new Vector2(-1f, 0f), BaseballBat.SwingDirection[1]);
            }
            finally
            {
                Object.DestroyImmediate(shot.gameObject);
                Object.DestroyImmediate(ground.gameObject);
                End(enemy, batter);
            }
        }

        [Fact]
        public void BaseballBat_SparesShieldedPlayersAndThoseBehind_UnlessThereIsNoAim()
        {
            LoadedGame.Ensure();
            // A shield radius of 0.5 is used here; finally sets it back to 2.5.
            Plugin.ShieldRadius.Value = 0.5f;
            Player shielded = Add(2, 0f, 2f, "Bubble");
            Player behind = Add(3, 2f, 0f);
            // The shielded player is above the batter at (0, 2) and the other is to its right at
            // (2, 0); the batter has bats in two slots.
            Player batter = Add(1, 0f, 0f, "Baseball Bat", "Baseball Bat");
            try
            {
                Use(shielded, 0f, 0f, 0);
                // A left swing spares both: one is shielded, the other is on the far side.
                Use(batter, -1f, 0f, 0);
                Assert.Equal(Fix.Zero, shielded.slime.playerPhysics.ragdollTime);
                Assert.Equal(Fix.Zero, behind.slime.playerPhysics.ragdollTime);

                // Slot 1 with no aim hits the player behind, pushing it right and ragdolling it,
                // while the shielded one is still spared.
                Use(batter, 0f, 0f, 1);
                Assert.Equal(Fix.Zero, shielded.slime.playerPhysics.ragdollTime);
                Assert.True(Body(behind).externalVelocity.x > Fix.Zero);
                Assert.True(behind.slime.playerPhysics.ragdollTime > Fix.Zero);
            }
            finally
            {
                Plugin.ShieldRadius.Value = 2.5f;
                End(shielded, behind, batter);
            }
        }

        [Fact]
        public void DisarmRay_DisablesOneRandomSlotPerHit_UntilANewRound()
        {
            LoadedGame.Ensure();
            Player target = Add(2, 5f, 0f, "Bubble", "Bubble", "Bubble");
            Player shooter = Add(1, 0f, 0f, "Disarm Ray", "Disarm Ray", "Disarm Ray");
            try
            {
                // One hit disables exactly one of the three slots, chosen at random, so the test
                // reads which one it was.
                Use(shooter, 1f, 0f, 0);
                int[] off = DisabledSlots(target);
                Assert.Single(off);
                // Pressing the disabled slot does not raise a bubble.
                Use(target, 0f, 0f, off[0]);
                Assert.False(StatusEffects.Has(2, Effect.Shield));

                // Two rays fired in the same step disable the two slots still on, leaving all
                // three off.
                Use(shooter, 1f, 0f, 1, 2);
                Assert.Equal(new[] { 0, 1, 2 }, DisabledSlots(target));

                // End with no players only starts a new round, which re-enables every slot while
                // the players remain.
                End();
                Assert.Empty(DisabledSlots(target));
            }
            finally
            {
                End(target, shooter);
            }
        }

        [Fact]
        public void DisarmRay_TakesAtLeastOne_AndNeverMoreThanThePlayerHas()
        {
            LoadedGame.Ensure();
            // DisarmMaxRemoved is 0 for the first hit and is set back to 3 for the second hit and
            // in finally.
            Plugin.DisarmMaxRemoved.Value = 0;
            Player target = Add(2, 5f, 0f, "Dash", "Dash", "Dash");
            // The second pair repeats the layout ten units higher.
            Player oneSlot = Add(3, 5f, 10f, "Dash");
            Player shooter = Add(1, 0f, 0f, "Disarm Ray", "Disarm Ray", "Disarm Ray");
            Player shooter2 = Add(4, 0f, 10f, "Disarm Ray", "Disarm Ray", "Disarm Ray");
            try
            {
                // Three rays in one step with the limit at 0 leave exactly one slot disabled.
                Use(shooter, 1f, 0f, 0, 1, 2);
                Assert.Single(DisabledSlots(target));

                Plugin.DisarmMaxRemoved.Value = 3;
                Use(shooter2, 1f, 0f, 0, 1, 2);
                // With the limit at 3, three hits on a player with one slot disable only slot 0.
                Assert.Equal(new[] { 0 }, DisabledSlots(oneSlot));
            }
            finally
            {
                Plugin.DisarmMaxRemoved.Value = 3;
                End(target, oneSlot, shooter, shooter2);
            }
        }

        [Fact]
        public void Splitter_PopsAbilityLessClonesInAFan_ThenShrinksThePlayer()
        {
            LoadedGame.Ensure();
            Player target = Add(2, 5f, 0f, "Dash");
            Player shooter = Add(1, 0f, 0f, "Splitter", "Splitter");
            Projectile item = null;
            try
            {
                Use(shooter, 1f, 0f, 0);

                SlimeController[] clones = Clones(target);
                Assert.Equal(3, clones.Length);
                // h = √0.5 ≈ 0.707, so the fan is up-left and up-right at 45° and then straight
                // up, matched against clones in returned order.
                float h = MathF.Sqrt(0.5f);
                Vec2[] fan = { new Vec2((Fix)(-h), (Fix)h), new Vec2((Fix)h, (Fix)h), Vec2.up };
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(clones[i].isAbilitylessClone);
                    Assert.Empty(clones[i].abilities);
                    // Every clone starts at the target's position and has no abilities.
                    Near((float)target.Position.x, (float)target.Position.y, clones[i].GetComponent<FixTransform>().position);
                    Vec2 v = clones[i].playerPhysics.GetPlayerBody().externalVelocity;
                    Near((float)fan[i].x, (float)fan[i].y, Vec2.NormalizedSafe(v));
                }
                // One hit halves the target's scale.
                Assert.Equal((Fix)0.5f, target.Scale);

                // A beam that hits an item the player holds splits the player where it stands.
                item = GameContent.AddProjectile(new Vec2((Fix)2.5f, Fix.Zero), Vec2.zero);
                // The projectile is marked as held and is tied to the target's slime through its
                // AbilityMonoBehaviour.
                item.GetComponent<BoplBody>().held = true;
                item.gameObject.AddComponent<AbilityMonoBehaviour>().slimeController = target.slime;
                Use(shooter, 1f, 0f, 1);
                // Clones after the first three come from the second hit, and each appears at the
                // target's position.
                SlimeController[] more = Clones(target).Skip(3).ToArray();
                Assert.NotEmpty(more);
                foreach (SlimeController c in more)
                    Near((float)target.Position.x, (float)target.Position.y, c.GetComponent<FixTransform>().position);
            }
            finally
            {
                if (item != null) Object.DestroyImmediate(item.gameObject);
                End(target, shooter);
            }
        }

        [Fact]
        public void Splitter_ClampsCopies_StopsAtTheGamesCloneCap_AndCompoundsTheShrink()
        {
            LoadedGame.Ensure();
            Player target = Add(2, 5f, 0f);
            Player shooter = Add(1, 0f, 0f, "Splitter", "Splitter", "Splitter");
            try
            {
                // Asking for 0 copies still yields one clone.
                Plugin.SplitterClones.Value = 0;
                Use(shooter, 1f, 0f, 0);
                Assert.Single(Clones(target));

                PlayerCollision.MaxSlimesPerPlayer = 10;
                Plugin.SplitterClones.Value = 9;
                // Clone counts add up across hits: with a cap of 10 and 9 copies asked for, the
                // total is 6.
                Use(shooter, 1f, 0f, 1);
                Assert.Equal(6, Clones(target).Length);

                PlayerCollision.MaxSlimesPerPlayer = 8;
                Plugin.SplitterClones.Value = 3;
                // With a cap of 8 and 3 asked for, the third hit adds only one more, 7 in total.
                Use(shooter, 1f, 0f, 2);
                Assert.Equal(7, Clones(target).Length);
                // Each of the three hits halves the scale: 0.5³ = 0.125.
                Assert.Equal(0.125f, (float)target.Scale, 0.001f);
            }
            finally
            {
                // The clone cap and copy count go back to 6 and 3.
                PlayerCollision.MaxSlimesPerPlayer = 6;
                Plugin.SplitterClones.Value = 3;
                End(target, shooter);
            }
        }

        [Fact]
        public void Rays_LeaveAShieldedTargetAlone()
        {
            LoadedGame.Ensure();
            Player target = Add(2, 5f, 0f, "Bubble", "Dash");
            Player shooter = Add(1, 0f, 0f, "Freeze Ray", "Disarm Ray", "Splitter");
            try
            {
                // The target raises its Bubble from slot 0 before all three rays are fired in one
                // step.
                Use(target, 0f, 0f, 0);
                Use(shooter, 1f, 0f, 0, 1, 2);

                Assert.False(StatusEffects.Has(2, Effect.Freeze));
                // Neither of the target's slots is disabled.
                Assert.False(Disarm.IsDisabled(2, 0) || Disarm.IsDisabled(2, 1));
                Assert.Empty(Clones(target));
                Assert.Equal(Fix.One, target.Scale);
            }
            finally
            {
                End(target, shooter);
            }
        }
    }
}
