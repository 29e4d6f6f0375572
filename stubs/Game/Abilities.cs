// Stand-in for the game's abilities: the ability components (body-carrying, instant and ray),
// the Dash, Invisibility and Teleport abilities and the shrink ray, written from the mod's calls only.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.Events;

/// <summary>What an ability component does when its ability is entered, left or rescaled.</summary>
public interface IAbilityComponent
{
    void OnEnterAbility();
    void ExitAbility(AbilityExitInfo exitInfo);
    void OnScaleChanged(Fix scaleMultiplier);
}

/// <summary>How the player's body comes out of a body-carrying ability.</summary>
public class AbilityExitInfo
{
    public Vec2 position;
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;
    public Fix groundedSpeed;
    public Fix radius;
    public bool isFacingRight;
    public bool isGrounded;
    public bool isDead;
    public StickyRoundedRectangle currentlyAttachedGround;
    public Vec2 groundedLocalPosition;
    public object topAttachment;
    public object ropeAttachment;
}

/// <summary>Base of every ability object the player uses.</summary>
public class AbilityMonoBehaviour : MonoBehaviour
{
    public SlimeController slimeController;

    public SlimeController GetSlimeController() { return slimeController; }
}

/// <summary>
/// An ability that carries the player's body while it runs (Dash, Rocket Hop).
/// </summary>
public class Ability : AbilityMonoBehaviour, IPlayerIdHolder
{
    public Fix Cooldown = Fix.One;
    private PlayerInfo playerInfo;

    public int GetPlayerId() { return playerInfo != null ? playerInfo.playerId : -1; }

    public PlayerInfo GetPlayerInfo() { return playerInfo; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(PlayerInfo playerInfo)
    {
        this.playerInfo = playerInfo;
        IAbilityComponent component = GetComponent<IAbilityComponent>();
        if (component != null) component.OnEnterAbility();
    }

    /// <summary>Hands the body back to the player's slime and removes this ability object.</summary>
    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        SlimeController slime = GetSlimeController();
        if (slime != null)
        {
            slime.gameObject.SetActive(true);
            PlayerBody body = slime.playerPhysics.GetPlayerBody();
            body.position = exitInfo.position;
            body.selfImposedVelocity = exitInfo.selfImposedVelocity;
            body.externalVelocity = exitInfo.externalVelocity;
            slime.isFacingRight = exitInfo.isFacingRight;
            if (!exitInfo.isGrounded) slime.playerPhysics.UnGround(true, false);
        }
        Destroy(gameObject);
    }
}

/// <summary>An ability whose effect happens at once (Invisibility and the mod's instant effects).</summary>
public class InstantAbility : AbilityMonoBehaviour, IPlayerIdHolder
{
    public UnityEvent funcOnEnter = new UnityEvent();
    public bool isInvisibilty;
    public GameObject EffectOnEnter;
    private Fix cooldown = Fix.One;
    private int playerId = -1;

    public int GetPlayerId() { return playerId; }

    public void SetCoolDown(Fix seconds) { cooldown = seconds; }

    public Fix GetCoolDown() { return cooldown; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(PlayerInfo playerInfo)
    {
        playerId = playerInfo.playerId;
        funcOnEnter.Invoke();
        if (isInvisibilty)
        {
            Invisibility invisibility = GetComponent<Invisibility>();
            if (invisibility != null) invisibility.MakeInvisible(playerId);
        }
    }
}

public class Invisibility : MonoBehaviour
{
    public int invisiblePlayer = -1;

    public void MakeInvisible(int playerId) { invisiblePlayer = playerId; }
}

/// <summary>Launches the player along the aim (right without aim) and exits at its speed.</summary>
public class Dash : MonoUpdatable, IAbilityComponent
{
    public Sprite anticipationSprite;
    public Fix speed = (Fix)100;
    public Fix duration = (Fix)0.15f;
    private Ability ability;
    private PlayerBody body;
    private Fix timeLeft;
    private bool dashing;

    private void Awake()
    {
        Updater.RegisterUpdatable(this);
        ability = GetComponent<Ability>();
        body = GetComponent<PlayerBody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterAbility()
    {
        PlayerInfo info = ability.GetPlayerInfo();
        GetComponent<PlayerPhysics>().SyncPhysicsTo(info);
        Vec2 aim = PlayerHandler.Get().GetPlayer(info.playerId).AimVector();
        Vec2 direction = Vec2.Magnitude(aim) > Constants.DEADZONE ? Vec2.Normalized(aim) : Vec2.right;
        body.selfImposedVelocity = direction * speed;
        body.externalVelocity = Vec2.zero;
        timeLeft = duration;
        dashing = true;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!dashing) return;
        body.position = body.position + body.selfImposedVelocity * simDeltaTime;
        timeLeft = timeLeft - simDeltaTime;
        if (timeLeft > Fix.Zero) return;
        ExitAbility(new AbilityExitInfo { position = body.position, selfImposedVelocity = body.selfImposedVelocity });
    }

    public void ExitAbility(AbilityExitInfo exitInfo)
    {
        if (!dashing) return;
        dashing = false;
        ability.ExitAbility(exitInfo);
    }

    public void OnScaleChanged(Fix scaleMultiplier) { }
}

/// <summary>Moves the player a fixed distance along the aim (up without aim) and exits there at once.</summary>
public class Teleport : MonoBehaviour, IAbilityComponent
{
    public Fix distance = (Fix)6;

    public void OnEnterAbility()
    {
        Player player = PlayerHandler.Get().GetPlayer(GetComponent<Ability>().GetPlayerId());
        Vec2 aim = player.AimVector();
        Vec2 direction = Vec2.Magnitude(aim) > Constants.DEADZONE ? Vec2.Normalized(aim) : Vec2.up;
        ExitAbility(new AbilityExitInfo { position = player.Position + direction * distance });
    }

    public void ExitAbility(AbilityExitInfo exitInfo) { GetComponent<Ability>().ExitAbility(exitInfo); }

    public void OnScaleChanged(Fix scaleMultiplier) { }
}

/// <summary>
/// The shrink ray: a beam whose hit changes the hit player's scale.
/// </summary>
public class ShootScaleChange : AbilityMonoBehaviour
{
    private ParticleSystem rayParticle;
    private ParticleSystem rayParticleChild;
    private ParticleSystem hitParticle;
    public Fix scaleChange = (Fix)0.7f;
    public Fix cooldown = (Fix)2;
    public Fix range = (Fix)40;
    public int beamsShown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // The beam's particle systems sit on the children, in this order.
        ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
        rayParticle = systems[0];
        rayParticleChild = systems[1];
        hitParticle = systems[2];
    }

    /// <summary>Shows the beam from firepoint along direction for dist units.</summary>
    public void spawnRayCastEffect(Vec2 firepoint, Vec2 direction, float dist, bool hit, bool reflected)
    {
        beamsShown++;
    }

    /// <summary>Fires the beam: the first body, platform or water along it is hit.</summary>
    public void Shoot(Vec2 firepoint, Vec2 direction)
    {
        SlimeController shooter = GetSlimeController();
        RaycastInformation hit = DetPhysics.Get().Raycast(firepoint, direction, range, shooter != null ? shooter.GetComponent<FixTransform>() : null);
        if (hit == null) spawnRayCastEffect(firepoint, direction, (float)range, false, false);
        else ApplyScaleChange(hit, firepoint, direction);
    }

    /// <summary>
    /// A water hit mirrors the beam back up off the surface; any other hit changes the hit
    /// player's scale.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyScaleChange(RaycastInformation hit, Vec2 firepoint, Vec2 direction)
    {
        bool water = hit.layer == LayerMask.NameToLayer("Water");
        spawnRayCastEffect(firepoint, direction, (float)hit.nearDist, true, water);
        if (water)
        {
            Shoot(new Vec2(hit.nearPos.x, SceneBounds.WaterHeight), new Vec2(direction.x, -direction.y));
            return;
        }
        FixTransform ft = hit.pp.fixTrans;
        if (ft == null) return;
        SlimeController slime = ft.GetComponent<SlimeController>();
        AbilityMonoBehaviour ability = ft.GetComponent<AbilityMonoBehaviour>();
        if (slime == null && ability != null) slime = ability.GetSlimeController();
        if (slime == null) return;
        Player p = PlayerHandler.Get().GetPlayer(slime.GetPlayerId());
        if (p != null) p.Scale = p.Scale * scaleChange;
    }
}
