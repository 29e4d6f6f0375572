// Stand-in for the game's in-world slime: its controller, physics, body, collision and ability
// indicators, written from the mod's calls only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// A player's slime in the level. Shares its GameObject with its FixTransform, PlayerPhysics,
/// PlayerBody and PlayerCollision.
/// </summary>
public class SlimeController : MonoBehaviour, IPlayerIdHolder
{
    public int playerNumber;
    public PlayerPhysics playerPhysics;
    /// <summary>The ability in each slot (the prefab's AbilityMonoBehaviour).</summary>
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[0];
    public bool isAbilitylessClone;
    public SpriteRenderer playerSprite;
    /// <summary>Which way the slime faces, as the last ability it came out of left it.</summary>
    public bool isFacingRight = true;
    /// <summary>Seconds until each slot can be used again.</summary>
    public Fix[] cooldowns = new Fix[3];

    public bool IsDestroyed { get { return this == null; } }

    public int GetPlayerId() { return playerNumber; }

    public SpriteRenderer GetPlayerSprite() { return playerSprite; }

    public PlayerCollision GetPlayerCollision() { return GetComponent<PlayerCollision>(); }

    /// <summary>The collision in use right now; null while no collision is active.</summary>
    public PlayerCollision GetActivePlayerCollision()
    {
        PlayerCollision c = GetComponent<PlayerCollision>();
        return c != null && c.enabled ? c : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool isAbilityReady(int abilityIndex)
    {
        return abilityIndex >= 0 && abilityIndex < abilities.Count && abilities[abilityIndex] != null
            && !(cooldowns[abilityIndex] > Fix.Zero);
    }

    /// <summary>Throws the slime, out of the player's control, at velocity for the given seconds.</summary>
    public void ApplyRagDoll(Fix seconds, Vec2 velocity, bool unground, bool resetRotation, object instigator)
    {
        playerPhysics.UnGround(true, false);
        PlayerBody body = playerPhysics.GetPlayerBody();
        body.selfImposedVelocity = Vec2.zero;
        body.externalVelocity = velocity;
        playerPhysics.ragdollTime = seconds;
    }

    public void ReSpawn(Vec2 position)
    {
        playerPhysics.GetPlayerBody().position = position;
        playerPhysics.GetPlayerBody().selfImposedVelocity = Vec2.zero;
        playerPhysics.GetPlayerBody().externalVelocity = Vec2.zero;
    }

    public void Spawn()
    {
        gameObject.SetActive(true);
    }

    /// <summary>Sends the slime off the ground in the given direction.</summary>
    public void PopIntoAir(Vec2 direction)
    {
        playerPhysics.UnGround(true, false);
        playerPhysics.GetPlayerBody().externalVelocity = Vec2.NormalizedSafe(direction) * (Fix)20;
    }

    internal void OnScaleChanged(Fix scale)
    {
        transform.localScale = new Vector3((float)scale, (float)scale, 1f);
        playerPhysics.radius = playerPhysics.baseRadius * scale;
    }

    /// <summary>
    /// Uses the ability in the slot when the slot is ready: the ability's object is created for
    /// the player and entered. A body-carrying ability takes the player's place until it exits.
    /// </summary>
    public void UseAbility(int abilityIndex)
    {
        if (!isAbilityReady(abilityIndex)) return;
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        PlayerInfo info = new PlayerInfo { playerId = playerNumber, playerMaterial = player != null ? player.Color : null };
        Vec2 position = playerPhysics.GetPlayerBody().position;
        GameObject go = Instantiate(abilities[abilityIndex].gameObject);
        go.GetComponent<FixTransform>().position = position;
        AbilityMonoBehaviour used = go.GetComponent<AbilityMonoBehaviour>();
        used.slimeController = this;
        if (used is Ability ability)
        {
            cooldowns[abilityIndex] = ability.Cooldown;
            gameObject.SetActive(false);
            ability.EnterAbility(info);
            return;
        }
        if (used is InstantAbility instant)
        {
            cooldowns[abilityIndex] = instant.GetCoolDown();
            instant.EnterAbility(info);
        }
        else if (used is ShootScaleChange ray)
        {
            cooldowns[abilityIndex] = ray.cooldown;
            Vec2 aim = player != null ? player.AimVector() : Vec2.zero;
            ray.Shoot(position, Vec2.Magnitude(aim) > Constants.DEADZONE ? Vec2.Normalized(aim) : Vec2.right);
        }
        Destroy(go);
    }

    /// <summary>One simulation step: cooldowns run down, held ability buttons use their slots and the body moves.</summary>
    internal void UpdateSim(Fix dt)
    {
        for (int i = 0; i < cooldowns.Length; i++)
            if (cooldowns[i] > Fix.Zero) cooldowns[i] = cooldowns[i] - dt;
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        if (player != null && player.CanUseAbilities && !isAbilitylessClone)
        {
            for (int i = 0; i < abilities.Count && gameObject.activeSelf; i++)
                if (player.AbilityButtonIsDown(i)) UseAbility(i);
            if (!gameObject.activeSelf) return;
        }
        playerPhysics.UpdateSim(dt);
    }
}

/// <summary>
/// The slime's movement: run speed, acceleration, gravity and jump strength, and the step that
/// moves the body with them from the player's input.
/// </summary>
public class PlayerPhysics : MonoBehaviour
{
    public Fix radius = (Fix)0.5f;
    public Fix baseRadius = (Fix)0.5f;
    public Fix Speed = (Fix)12;
    public Fix accel = (Fix)60;
    public Fix gravity = (Fix)40;
    public Fix jumpStrength = (Fix)20;
    public Fix ragdollTime;
    public Vec2 LocalPlatformPos;
    private bool grounded;
    private StickyRoundedRectangle attachedGround;

    public PlayerBody GetPlayerBody() { return GetComponent<PlayerBody>(); }

    public bool IsGrounded() { return grounded; }

    public StickyRoundedRectangle getAttachedGround() { return attachedGround; }

    public void UnGround(bool resetVelocity, bool keepAttachment)
    {
        grounded = false;
        if (!keepAttachment) attachedGround = null;
    }

    /// <summary>Places this body where the player is.</summary>
    public void SyncPhysicsTo(PlayerInfo info)
    {
        Player p = PlayerHandler.Get().GetPlayer(info.playerId);
        if (p != null) GetPlayerBody().position = p.Position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix dt)
    {
        PlayerBody body = GetPlayerBody();
        Player player = PlayerHandler.Get().GetPlayer(GetComponent<SlimeController>().GetPlayerId());
        if (ragdollTime > Fix.Zero)
        {
            ragdollTime = ragdollTime - dt;
            body.externalVelocity = body.externalVelocity - Vec2.up * (gravity * dt);
        }
        else if (player != null)
        {
            Fix target = player.InputVector().x * Speed;
            Fix dv = target - body.selfImposedVelocity.x;
            Fix step = accel * dt;
            body.selfImposedVelocity.x = body.selfImposedVelocity.x + (dv > step ? step : dv < -step ? -step : dv);
            if (grounded && player.jumpButton_PressedThisFrame())
            {
                body.selfImposedVelocity.y = jumpStrength;
                UnGround(true, false);
            }
            if (!grounded) body.selfImposedVelocity.y = body.selfImposedVelocity.y - gravity * dt;
            // Knockback decays.
            body.externalVelocity = body.externalVelocity * Fix.Max(Fix.Zero, Fix.One - dt * (Fix)3);
        }
        body.position = body.position + (body.selfImposedVelocity + body.externalVelocity) * dt;
        Land(body);
    }

    /// <summary>Rests the body on the platform it touches from above.</summary>
    private void Land(PlayerBody body)
    {
        foreach (StickyRoundedRectangle platform in FindObjectsOfType<StickyRoundedRectangle>())
        {
            Vec2 p = platform.GetClosestPoint(body.position);
            if (Vec2.Magnitude(body.position - p) > radius) continue;
            Vec2 normal = platform.currentNormal(body.position);
            if (normal.y < (Fix)0.5f || body.selfImposedVelocity.y + body.externalVelocity.y > Fix.Zero) continue;
            body.position = p + normal * radius;
            body.selfImposedVelocity.y = Fix.Zero;
            body.externalVelocity.y = Fix.Zero;
            grounded = true;
            attachedGround = platform;
            LocalPlatformPos = body.position - platform.GetComponent<FixTransform>().position;
            return;
        }
    }
}

/// <summary>The body of a slime or of an ability that carries the player.</summary>
public class PlayerBody : MonoBehaviour
{
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;
    public Fix rotation;
    public object ropeBody;
    public object topAttachment;

    public Vec2 position
    {
        get { return GetComponent<FixTransform>().position; }
        set { GetComponent<FixTransform>().position = value; }
    }
}

/// <summary>Kills and clones for the slime it sits on.</summary>
public class PlayerCollision : MonoBehaviour
{
    /// <summary>The most slimes one player may have at once, clones included.</summary>
    public static int MaxSlimesPerPlayer = 6;

    public int GetPlayerId() { return GetComponent<SlimeController>().GetPlayerId(); }

    /// <summary>Kills the slime's player; true when the kill happened.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool killPlayer(bool ignoreInvulnerability)
    {
        Player p = PlayerHandler.Get().GetPlayer(GetPlayerId());
        if (p == null || !p.IsAlive) return false;
        p.Kill();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KillPlayerOnCollision()
    {
        return killPlayer(false);
    }

    /// <summary>A new slime for the same player, without abilities; null at the clone cap.</summary>
    public SlimeController SpawnAbilityLessClone(Player owner, SlimeController original, Vec2 position)
    {
        int count = 0;
        foreach (SlimeController s in FindObjectsOfType<SlimeController>())
            if (s.GetPlayerId() == owner.Id) count++;
        if (count >= MaxSlimesPerPlayer) return null;
        GameObject copy = Instantiate(original.gameObject, original.transform.parent);
        SlimeController clone = copy.GetComponent<SlimeController>();
        clone.abilities = new List<AbilityMonoBehaviour>();
        clone.GetComponent<FixTransform>().position = position;
        return clone;
    }
}

/// <summary>The icon over a slime that shows whether an ability slot is ready.</summary>
public class AbilityReadyIndicator : MonoBehaviour
{
    public SpriteRenderer spriteRen;

    public SpriteRenderer GetSpriteRen() { return spriteRen; }
}
