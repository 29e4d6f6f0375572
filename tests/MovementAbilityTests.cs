/*
 * Drives Rocket Hop, Super Speed and Glue Gun through whole simulation steps, and checks
 * velocities, positions and status effects against numbers worked out from the configured values.
 * Each test first calls Setup, which loads the game, lays one platform and adds players to the
 * shared list. Each test ends with Cleanup in a finally block, so the next test starts with no
 * players, statuses or goo left over. Inputs set with Hold stay in force over every later step
 * until changed, so helpers that press a button release it straight after one step.
 */
using System.Collections.Generic;
using BoplFixedMath;
using BoplModKit.Abilities;
using BoplModKit.Status;
using BoplModKit.Stubs;
using UnityEngine;
using Xunit;

namespace BoplModKit.Tests
{
    /// <summary>
    /// Jobs 4, 7 and 9: Rocket Hop, Super Speed and Glue Gun, driven by simulation steps, with the
    /// default config (LaunchSpeed 75, LaunchMomentum 55, HoverSeconds 2, Super Speed x2 for 2 s,
    /// gooed gravity x2 and Dash x0.5, on a splat speed x0.35 and jump x0.6) and the stand-in's
    /// run speed 12, gravity 40, jump 20, Dash 100.
    /// </summary>
    public class MovementAbilityTests
    {
        /// <summary>
        /// One simulation step at sixty per second; expected velocities take off one step of
        /// gravity as rate × Dt, for example 40 × Dt ≈ 0.667.
        /// </summary>
        private const float Dt = 1f / 60f;
        /// <summary>
        /// Shared by Setup, the tests and Cleanup; xUnit builds a new instance for each test, so
        /// the list starts empty and player ids begin at 1.
        /// </summary>
        private readonly List<Player> players = new List<Player>();
        /// <summary>
        /// The platform made by Setup; Cleanup destroys it, and the splat test moves it and counts
        /// its children.
        /// </summary>
        private StickyRoundedRectangle ground;

        /// <summary>A wide platform with its top at y = 1, and the players standing on it at x.</summary>
        private Player[] Setup(params (float x, string[] abilities)[] defs)
        {
            // Runs before any content is added, because AddPlayer takes its abilities from
            // LoadedGame.Abilities.
            LoadedGame.Ensure();
            ground = GameContent.AddPlatform("Ground", new Vec2(Fix.Zero, Fix.Zero), (Fix)40, Fix.One);
            // Ids follow the list's count, so players given in order get ids 1, 2 and 3; each
            // starts half a unit above the platform top.
            foreach (var d in defs)
                players.Add(GameContent.AddPlayer(players.Count + 1, players.Count + 1, new Vec2((Fix)d.x, (Fix)1.5f), LoadedGame.Abilities, d.abilities));
            // Two steps run before any test input is given.
            Steps(2);
            return players.ToArray();
        }

        private void Cleanup()
        {
            // Each player is unregistered from the game content before its slime object is
            // destroyed.
            foreach (Player p in players)
            {
                GameContent.RemovePlayer(p);
                Object.DestroyImmediate(p.slime.gameObject);
            }
            if (ground != null) Object.DestroyImmediate(ground.gameObject);
            // Status and goo records are cleared as well, so a Goo, Hover or Speed status cannot
            // carry into the next test; a frame then runs after the destruction.
            StatusEffects.ClearAll();
            GooManager.Clear();
            Engine.Frame();
        }

        /// <summary>
        /// Packs ability names into an array, so a Setup entry reads as (x, A("...")).
        /// </summary>
        private static string[] A(params string[] names) => names;

        /// <summary>This step's input: the first ability button, jump, and the stick.</summary>
        private static void Hold(Player p, bool ability = false, bool jump = false, float dx = 0, float dy = 0)
            => p.ForceSetInputProfile(false, false, jump, ability, false, false,
                Player.InputProfile.JoyStickAngleByteFromVector(new Vec2((Fix)dx, (Fix)dy)), false, false, false, false);

        /// <summary>
        /// Each call advances the updater by a fixed step; a larger dt jumps time in one step, as
        /// Shoot does with 2 s.
        /// </summary>
        private static void Steps(int n, float dt = Dt)
        {
            for (int i = 0; i < n; i++) Updater.Step((Fix)dt);
        }

        private static PlayerBody Body(Player p) => p.slime.playerPhysics.GetPlayerBody();

        /// <summary>
        /// Inclusive check of expected ± tolerance, 0.01 by default.
        /// </summary>
        private static void Near(float expected, Fix actual, float tolerance = 0.01f)
            => Assert.InRange((float)actual, expected - tolerance, expected + tolerance);

        /// <summary>Waits out the gun's cooldown, then fires it along (dx, dy).</summary>
        private static void Shoot(Player shooter, float dx, float dy)
        {
            // One 2-second step lets the cooldown run out before the press, so back-to-back Shoot
            // calls each fire.
            Steps(1, 2f);
            Hold(shooter, true, false, dx, dy);
            Steps(1);
            // Releasing all input right after the firing step keeps the held button from firing
            // again on later steps.
            Hold(shooter);
        }

        /// <summary>Uses the first ability, then steps until the player's slime is back.</summary>
        private static void UseAndWait(Player p, float dx = 0, float dy = 0)
        {
            // The button is pressed for one step, then released while the stick keeps the aim.
            Hold(p, true, false, dx, dy);
            Steps(1);
            Hold(p, false, false, dx, dy);
            // Steps while the slime object is hidden, at most 60 times, so the wait ends even if
            // the slime never comes back.
            for (int n = 0; n < 60 && !p.slime.gameObject.activeSelf; n++) Steps(1);
        }

        [Fact]
        public void RocketHop_HoldsStillThroughWindup_LaunchesAlongAim_ThenHoversWithoutGravity()
        {
            Player p = Setup((0, A("Rocket Hop")))[0];
            try
            {
                Vec2 start = p.Position;
                // With the button held and the stick up-right, the ability stays in its windup:
                // over ten steps the slime is hidden and the position does not change.
                Hold(p, true, false, 1, 1);
                Steps(10);
                Assert.False(p.slime.gameObject.activeSelf);
                Assert.Equal(start, p.Position);

                // Releasing the button while keeping the aim launches; the slime reappears within
                // five steps.
                Hold(p, false, false, 1, 1);
                for (int i = 0; i < 5 && !p.slime.gameObject.activeSelf; i++) Steps(1);
                Vec2 aim = Vec2.Normalized(p.AimVector());
                Vec2 v = Body(p).selfImposedVelocity, m = Body(p).externalVelocity;
                // Aim (1, 1) normalises to about (0.707, 0.707), so each axis of the launch is
                // about 53.0, and the upward momentum in externalVelocity is about 55 × 0.707 ≈
                // 38.9; x and momentum get wider tolerances than y.
                Near((float)aim.x * 75f, v.x, 1.1f);
                Near((float)aim.y * 75f, v.y, 0.1f);
                Near((float)aim.y * 55f, m.y, 3f);
                // A rightward aim turns the slime to face right.
                Assert.True(p.slime.isFacingRight);

                // Sixty steps are one second, inside the two-second hover, so Hover is still on
                // and the vertical velocity is unchanged: no gravity has been applied.
                Steps(60);
                Assert.True(StatusEffects.Has(p.Id, Effect.Hover));
                Assert.Equal(v.y, Body(p).selfImposedVelocity.y);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void RocketHop_WithoutAim_GoesStraightUp_GravityBackAfterHover_GluedHopWeakerWithoutHover()
        {
            // The glue shooter at x = -6 fires right, toward the player at x = 0, with the free
            // player further along at x = 10.
            Player[] ps = Setup((10, A("Rocket Hop")), (0, A("Rocket Hop")), (-6, A("Glue Gun")));
            Player free = ps[0], glued = ps[1], shooter = ps[2];
            try
            {
                Shoot(shooter, 1, 0);
                // Glued: half the launch, no hover, and gravity x2 already in the launch step.
                UseAndWait(glued);
                Assert.False(StatusEffects.Has(glued.Id, Effect.Hover));
                // 75 × 0.5 = 37.5, less one step of doubled gravity, 80 × Dt ≈ 1.333, gives about
                // 36.17.
                Near(37.5f - 80f * Dt, Body(glued).selfImposedVelocity.y);

                // Without aim: straight up at LaunchSpeed, hovering.
                UseAndWait(free);
                // With no stick input the launch is compared exactly: zero across and the full 75
                // up.
                Assert.Equal(0f, (float)Body(free).selfImposedVelocity.x);
                Assert.Equal(75f, (float)Body(free).selfImposedVelocity.y);

                // 121 steps go past the 120 steps of a two-second hover, so Hover has ended.
                Steps(121);
                Assert.False(StatusEffects.Has(free.Id, Effect.Hover));
                Fix vy = Body(free).selfImposedVelocity.y;
                Steps(1);
                // The next step then takes off one step of normal gravity, 40 × Dt ≈ 0.667.
                Near((float)vy - 40f * Dt, Body(free).selfImposedVelocity.y);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void SuperSpeed_SpeedStatusForItsDuration_CoversDoubleGround_ThenNormal()
        {
            Player p = Setup((-20, A("Super Speed")))[0];
            try
            {
                // One pressed step starts Super Speed; the next Hold releases the button.
                Hold(p, true);
                Steps(1);
                Fix x0 = p.Position.x;
                // Measures one second (60 steps) of running right with the boost on.
                Hold(p, false, false, 1, 0);
                Steps(60);
                float boosted = (float)(p.Position.x - x0);
                Hold(p);
                // Counting from activation, 1 + 60 + 50 = 111 steps (1.85 s) is still inside the
                // two seconds.
                Steps(50);
                Assert.True(StatusEffects.Has(p.Id, Effect.Speed));
                // Ten more make 121 steps, about 2.02 s, past the duration.
                Steps(10);
                Assert.False(StatusEffects.Has(p.Id, Effect.Speed));

                x0 = p.Position.x;
                Hold(p, false, false, 1, 0);
                Steps(60);
                float normal = (float)(p.Position.x - x0);
                // The same one-second run without the boost covers half the distance, so the ratio
                // must be 2 within 1%.
                Assert.InRange(boosted / normal, 1.98f, 2.02f);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void GlueGun_HitPlayerIsGooed_Heavier_DashesShorter_AndTheBeamIsTinted()
        {
            // The target with Dash stands at x = 0, and the shooter stands six units left of it,
            // firing right.
            Player[] ps = Setup((0, A("Dash")), (-6, A("Glue Gun")));
            Player target = ps[0], shooter = ps[1];
            try
            {
                Shoot(shooter, 1, 0);
                Assert.True(StatusEffects.Has(target.Id, Effect.Goo));

                // A gooed jump keeps the jump speed of 20 but loses one step of doubled gravity:
                // 20 − 1.333 ≈ 18.67.
                Hold(target, false, true);
                Steps(1);
                Near(20f - 80f * Dt, Body(target).selfImposedVelocity.y);

                // Dashing right gives 100 × 0.5 = 50 across, and the dash does not remove the goo.
                UseAndWait(target, 1, 0);
                Near(50f, Body(target).selfImposedVelocity.x, 1.1f);
                Assert.True(StatusEffects.Has(target.Id, Effect.Goo));

                // The gun's prefab is copied only to read its particle colour; the inner finally
                // destroys the copy.
                GameObject gun = Object.Instantiate(LoadedGame.Abilities.sprites[LoadedGame.Abilities.IndexOf("Glue Gun")].associatedGameObject);
                try { Assert.Equal(new Color(0.45f, 0.95f, 0.2f), gun.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.colorMin); }
                finally { Object.DestroyImmediate(gun); }
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void GlueGun_WorldHits_SplatOnSurfaceFollowsPlatform_OldestDroppedOverMax_SlowsAndLowersJumpWhileTouched()
        {
            // The configured limit is saved and restored in finally, because the config value
            // outlives the test.
            int max = Plugin.GlueMaxSplats.Value;
            Plugin.GlueMaxSplats.Value = 2;
            Player shooter = Setup((-20, A("Glue Gun")))[0];
            try
            {
                // Three shots straight down from x = -20, -12 and -4 make three splats; with the
                // limit at 2, the oldest, from -20, is dropped.
                foreach (float x in new[] { -20f, -12f, -4f })
                {
                    shooter.slime.ReSpawn(new Vec2((Fix)x, (Fix)1.5f));
                    Shoot(shooter, 0, -1);
                }
                // Moving the platform six units right carries its child splats along: -12 and -4
                // become -6 and 2, still on the top at y = 1.
                ground.GetComponent<FixTransform>().position = new Vec2((Fix)6, Fix.Zero);
                Engine.Frame();
                Assert.Equal(2, ground.transform.childCount);
                for (int i = 0; i < 2; i++)
                {
                    Vector3 splat = ground.transform.GetChild(i).position;
                    // Positions are compared rounded to one decimal place for x and two for y.
                    Assert.Equal(i == 0 ? -6f : 2f, splat.x, 1);
                    Assert.Equal(1f, splat.y, 2);
                }

                // The walker gets id 2 and no ability names, and starts on the splat now at x = 2;
                // adding it to the list makes Cleanup remove it.
                Player walker = GameContent.AddPlayer(2, 2, new Vec2((Fix)2, (Fix)1.5f), LoadedGame.Abilities);
                players.Add(walker);
                Steps(2);
                Hold(walker, false, false, 1, 0);
                Steps(6);
                // Six steps of running right on the splat settle at 12 × 0.35 = 4.2.
                Near(12f * 0.35f, Body(walker).selfImposedVelocity.x);
                Hold(walker, false, true, 1, 0);
                Steps(1);
                // Jumping from the splat gives 20 × 0.6 = 12, less one step of normal gravity,
                // about 11.33, because the walker is not gooed.
                Near(20f * 0.6f - 40f * Dt, Body(walker).selfImposedVelocity.y);
                Steps(60);
                // After a second of moving right the walker is off the splat and runs at the full
                // 12.
                Near(12f, Body(walker).selfImposedVelocity.x);
            }
            finally
            {
                Plugin.GlueMaxSplats.Value = max;
                Cleanup();
            }
        }

        [Fact]
        public void Goo_NoneOnShieldedTarget_ZeroSecondsLasts_UntilTeleportOrDeathCleanses()
        {
            // The shooter stands between the two: shooting right reaches the Bubble user at x = 6,
            // and shooting left reaches the teleporter at x = -6.
            Player[] ps = Setup((-6, A("Teleport")), (0, A("Glue Gun")), (6, A("Bubble")));
            Player target = ps[0], shooter = ps[1], shielded = ps[2];
            try
            {
                // The Bubble goes up one step before Shoot's cooldown step and is still up when
                // the shot lands.
                Hold(shielded, true);
                Steps(1);
                Shoot(shooter, 1, 0);
                Assert.True(StatusEffects.Has(shielded.Id, Effect.Shield));
                Assert.False(StatusEffects.Has(shielded.Id, Effect.Goo));

                Hold(shielded);
                Shoot(shooter, -1, 0);
                Steps(1, 1000f); // GooedPlayerSeconds 0: the rest of the round
                Assert.True(StatusEffects.Has(target.Id, Effect.Goo));

                // Teleport (up, without aim) cleanses, and the game's own gravity is back at once.
                UseAndWait(target);
                Assert.False(StatusEffects.Has(target.Id, Effect.Goo));
                // One step after the teleport the velocity holds only normal gravity, -40 × Dt ≈
                // -0.667, not the doubled -1.333.
                Near(-40f * Dt, Body(target).selfImposedVelocity.y);
                Engine.Frame();

                // A second passes before the target is gooed again for the death check.
                Steps(60);
                Shoot(shooter, -1, 0);
                Assert.True(StatusEffects.Has(target.Id, Effect.Goo));
                // KillPlayerOnCollision reports a kill, and afterwards the target no longer has
                // Goo.
                Assert.True(target.slime.GetPlayerCollision().KillPlayerOnCollision());
                Assert.False(StatusEffects.Has(target.Id, Effect.Goo));
            }
            finally { Cleanup(); }
        }
    }
}
