// Stand-in for the game's players: the per-player record with its input profile, the player
// list, the in-world slime with its physics and collision, and the input updater, written from
// the mod's calls only.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public interface IPlayerIdHolder
{
    int GetPlayerId();
}

/// <summary>
/// One player of the match: identity, team, colour, abilities and this frame's input.
/// </summary>
public class Player
{
    public int Id;
    public int Team;
    public Material Color;
    public List<GameObject> Abilities = new List<GameObject>(3);
    public List<Sprite> AbilityIcons = new List<Sprite>(3);
    public bool UsesKeyboardAndMouse;
    public bool CanUseAbilities = true;
    /// <summary>The controller this player joined with; null for none.</summary>
    public PlayerDevice inputDevice;
    public object CustomKeyBinding;
    public bool IsAlive = true;
    /// <summary>The slime this player controls in the level; null outside a match.</summary>
    public SlimeController slime;

    private Fix scale = Fix.One;
    private bool jumpDown, jumpDownBefore;
    private readonly bool[] abilityDown = new bool[3];
    private byte joystickAngle;
    private bool up, left, down, right;

    public Player(int id, int team)
    {
        Id = id;
        Team = team;
    }

    public Vec2 Position
    {
        get { return slime != null ? slime.playerPhysics.GetPlayerBody().position : Vec2.zero; }
    }

    /// <summary>The player's size; the slime's transform and collision radius follow it.</summary>
    public Fix Scale
    {
        get { return scale; }
        set
        {
            scale = value;
            if (slime != null) slime.OnScaleChanged(value);
        }
    }

    /// <summary>Sets this frame's input, as a device or a remote player's packet would.</summary>
    public void ForceSetInputProfile(bool startDown, bool selectDown, bool jump, bool firstAbility, bool secondAbility, bool thirdAbility,
        byte joystickAngle, bool w, bool a, bool s, bool d)
    {
        jumpDownBefore = jumpDown;
        jumpDown = jump;
        abilityDown[0] = firstAbility;
        abilityDown[1] = secondAbility;
        abilityDown[2] = thirdAbility;
        this.joystickAngle = joystickAngle;
        up = w;
        left = a;
        down = s;
        right = d;
    }

    /// <summary>The movement direction from the stick, or else from the four direction keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 InputVector()
    {
        if (joystickAngle != 0) return InputProfile.VectorFromJoyStickAngleByte(joystickAngle);
        Fix x = (right ? Fix.One : Fix.Zero) - (left ? Fix.One : Fix.Zero);
        Fix y = (up ? Fix.One : Fix.Zero) - (down ? Fix.One : Fix.Zero);
        return Vec2.NormalizedSafe(new Vec2(x, y));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 AimVector() { return InputVector(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool jumpButton_PressedThisFrame() { return jumpDown && !jumpDownBefore; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButtonIsDown(int abilityIndex) { return abilityIndex >= 0 && abilityIndex < 3 && abilityDown[abilityIndex]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerHasValidGamepad() { return inputDevice != null && !UsesKeyboardAndMouse; }

    /// <summary>One simulation step of this player: its slime moves from its input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayer(Fix deltaTime)
    {
        if (slime != null && slime.gameObject.activeInHierarchy) slime.UpdateSim(deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill()
    {
        IsAlive = false;
        if (slime != null) slime.gameObject.SetActive(false);
    }

    /// <summary>The stick direction packed into a byte: 0 is no direction, 1-255 an angle.</summary>
    public static class InputProfile
    {
        public static byte JoyStickAngleByteFromVector(Vec2 v)
        {
            if (v.x == Fix.Zero && v.y == Fix.Zero) return 0;
            double a = Math.Atan2((double)v.y, (double)v.x);
            if (a < 0) a += 2 * Math.PI;
            return (byte)(1 + (int)Math.Round(a / (2 * Math.PI) * 254) % 255);
        }

        public static Vec2 VectorFromJoyStickAngleByte(byte b)
        {
            if (b == 0) return Vec2.zero;
            double a = (b - 1) / 254.0 * 2 * Math.PI;
            return new Vec2((Fix)Math.Cos(a), (Fix)Math.Sin(a));
        }
    }
}

/// <summary>A player's controller as the game reads it: stick direction, jump and the three ability buttons.</summary>
public class PlayerDevice
{
    public Vec2 stick;
    public bool jump;
    public bool[] abilities = new bool[3];
}

/// <summary>The match's player list.</summary>
public class PlayerHandler
{
    private static readonly PlayerHandler instance = new PlayerHandler();
    private readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() { return instance; }

    public List<Player> PlayerList() { return players; }

    public Player GetPlayer(int id) { return players.Find(p => p.Id == id); }
}

public class PlayerInfo
{
    public int playerId;
    public Material playerMaterial;
    public object ropeBody;
    public object topAttachment;
}

public class PlayerColor
{
    public Material playerMaterial;
}

public class PlayerColors
{
    private readonly PlayerColor[] colors;

    public PlayerColors(params PlayerColor[] colors) { this.colors = colors; }

    public int Length { get { return colors.Length; } }
    public PlayerColor this[int i] { get { return colors[i]; } }
}
