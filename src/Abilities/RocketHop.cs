/*
 * Replaces a dash with a windup-then-launch hop. BuildFromDash swaps the prefab's Dash for this
 * component, keeping its anticipation sprite and update slot and taking timings, speeds and
 * cooldown from the config. OnEnterAbility syncs the body with the player, records the aim and
 * stills the body; UpdateSim, run by the Updater once registered in Awake, keeps it still, follows
 * the aim and, once the windup has passed, calls ExitAbility. ExitAbility builds the launch
 * velocities, applies Hover unless the player is glued, and hands control back through
 * Ability.ExitAbility.
 */
using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    /// <summary>
    /// Short windup, then a launch along the aim. On exit the player gets a hover status, unless
    /// glued (glue also weakens the launch). Replaces the Dash component on its prefab.
    /// </summary>
    [RequireComponent(typeof(Ability))]
    public class RocketHop : MonoUpdatable, IAbilityComponent
    {
        public Sprite windupSprite;
        public Fix windup = (Fix)0.2f;
        public Fix launchSpeed = (Fix)75f;
        public Fix launchMomentum = (Fix)55f;

        private Ability ability;
        private PlayerBody body;
        private PlayerPhysics physics;
        private SpriteRenderer spriteRen;
        private DPhysicsBox hitbox;
        private Player player;
        private PlayerInfo playerInfo;
        private Vec2 aim;
        private Fix timePassed;
        /// <summary>
        /// Reset on each entry; set by the first ExitAbility so later calls and further UpdateSim
        /// ticks do nothing.
        /// </summary>
        private bool exited;

        internal static void BuildFromDash(GameObject prefab, GameObject dashPrefab)
        {
            Dash d = prefab.GetComponent<Dash>();
            Sprite windup = d != null ? d.anticipationSprite : null;
            // take over the dash's update slot (hierarchyNumber)
            int slot = d != null ? d.HierarchyNumber : 0;
            if (d != null) GameObject.DestroyImmediate(d);
            RocketHop r = prefab.AddComponent<RocketHop>();
            r.HierarchyNumber = slot;
            r.windupSprite = windup;
            r.windup = (Fix)Plugin.RocketHopWindup.Value;
            r.launchSpeed = (Fix)Plugin.RocketHopSpeed.Value;
            r.launchMomentum = (Fix)Plugin.RocketHopKnockback.Value;
            prefab.GetComponent<Ability>().Cooldown = (Fix)Plugin.RocketHopCooldown.Value;
        }

        private void Awake()
        {
            Updater.RegisterUpdatable(this);
            ability = GetComponent<Ability>();
            body = GetComponent<PlayerBody>();
            physics = GetComponent<PlayerPhysics>();
            spriteRen = GetComponent<SpriteRenderer>();
            hitbox = GetComponent<DPhysicsBox>();
        }

        public override void Init() { }
        public void OnScaleChanged(Fix scaleMultiplier) { } // IAbilityComponent

        public void OnEnterAbility()
        {
            playerInfo = ability.GetPlayerInfo();
            // UpdateSim does nothing until this player lookup has run.
            player = PlayerHandler.Get().GetPlayer(playerInfo.playerId);
            // sync position and scale with the player first
            physics.SyncPhysicsTo(playerInfo);
            hitbox.UpdatePhysicsPositions();
            spriteRen.enabled = true;
            spriteRen.material = playerInfo.playerMaterial;
            if (windupSprite != null) spriteRen.sprite = windupSprite;
            body.rotation = Fix.Zero;
            transform.rotation = Quaternion.identity;
            body.ropeBody = playerInfo.ropeBody;
            body.topAttachment = playerInfo.topAttachment;
            physics.UnGround(true, false);

            aim = player.AimVector();
            // hold still during the windup
            body.selfImposedVelocity = Vec2.zero;
            body.externalVelocity = Vec2.zero;
            timePassed = Fix.Zero;
            exited = false;

            AudioManager.Get().PlayInterruptable("dash");
        }

        public override void UpdateSim(Fix simDeltaTime)
        {
            if (exited || player == null) return;
            // Time is advanced through GameTime per player id rather than using the raw step
            // directly.
            timePassed += GameTime.FixedDeltaTime(player.Id, simDeltaTime);
            body.selfImposedVelocity = Vec2.zero;
            body.externalVelocity = Vec2.zero;
            Vec2 a = player.AimVector();
            // Aim changes only when the stick is outside the deadzone, so letting go keeps the
            // last direction.
            if (Vec2.Magnitude(a) > Constants.DEADZONE) aim = a;
            if (timePassed >= windup) ExitAbility(new AbilityExitInfo());
        }

        public void ExitAbility(AbilityExitInfo exitInfo)
        {
            if (exited) return;
            exited = true;
            // With no usable aim, the hop goes straight up.
            Vec2 dir = Vec2.Magnitude(aim) < Constants.DEADZONE ? Vec2.up : Vec2.Normalized(aim);
            // Space levels halve the launch, and glue multiplies it again: a multiplier of 0.5 on
            // a space level gives 0.25, turning a speed of 75 into 18.75.
            Fix space = Constants.isSpaceLevel ? (Fix)0.5f : Fix.One;
            // glue weakens the launch and cancels the hover
            bool glued = StatusEffects.Has(playerInfo.playerId, Effect.Goo);
            if (glued) space *= (Fix)Plugin.GlueDashMultiplier.Value;
            exitInfo.groundedSpeed = Fix.Zero;
            // Straight up counts as facing right, since the dot product is then 0.
            exitInfo.isFacingRight = Vec2.Dot(dir, Vec2.right) >= 0;
            exitInfo.selfImposedVelocity = dir * launchSpeed * space;
            exitInfo.externalVelocity = dir * launchMomentum * space;
            exitInfo.isGrounded = false;
            exitInfo.currentlyAttachedGround = physics.getAttachedGround();
            exitInfo.position = body.position;
            exitInfo.radius = physics.radius;
            exitInfo.groundedLocalPosition = physics.LocalPlatformPos;
            exitInfo.topAttachment = body.topAttachment;
            exitInfo.ropeAttachment = body.ropeBody;

            // Hover needs a living player, no Goo and a positive configured duration.
            if (!exitInfo.isDead && !glued && Plugin.RocketHopHover.Value > 0f)
                StatusEffects.Apply(playerInfo.playerId, Effect.Hover, (Fix)Plugin.RocketHopHover.Value);

            ability.ExitAbility(exitInfo);
        }
    }
}
