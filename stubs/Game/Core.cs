// Stand-in for the game's shared core types (constants, time, the simulation updater, tools,
// sound, settings and lobby state), written from the mod's calls only.
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public static class Constants
{
    /// <summary>Stick input at or below this magnitude counts as none.</summary>
    public static Fix DEADZONE = (Fix)0.2f;
    public static bool isSpaceLevel;
    public static string version = "2.5.0";
}

public static class GameTime
{
    /// <summary>The simulation step as the given player experiences it.</summary>
    public static Fix FixedDeltaTime(int playerId, Fix dt) { return dt; }
}

public static class SceneBounds
{
    public static Fix WaterHeight = (Fix)(-12);
}

public static class GameLobby
{
    public static bool isOnlineGame;
}

public class Settings
{
    private static Settings instance;
    public int NumberOfAbilities = 3;

    public static Settings Get() { return instance ?? (instance = new Settings()); }
}

public static class Tools
{
    /// <summary>The angle in radians that turns reference onto direction, counter-clockwise.</summary>
    public static Fix GetRotationFromDirection(Vec2 direction, Vec2 reference)
    {
        double a = Math.Atan2((double)direction.y, (double)direction.x) - Math.Atan2((double)reference.y, (double)reference.x);
        return (Fix)a;
    }
}

/// <summary>
/// Runs the fixed-step simulation: every registered MonoUpdatable's UpdateSim, then each living
/// player's UpdatePlayer.
/// </summary>
public static class Updater
{
    private static readonly List<MonoUpdatable> Updatables = new List<MonoUpdatable>();
    private static readonly System.Random Rng = new System.Random(1);

    public static void RegisterUpdatable(MonoUpdatable updatable)
    {
        if (!Updatables.Contains(updatable)) Updatables.Add(updatable);
        updatable.Init();
    }

    public static Fix RandomFix(Fix min, Fix max)
    {
        return min + (max - min) * (Fix)Rng.NextDouble();
    }

    /// <summary>Removes a simulated object and everything on it from the game.</summary>
    public static void DestroyFix(GameObject go)
    {
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>One simulation step of dt seconds.</summary>
    public static void Step(Fix dt)
    {
        Updatables.RemoveAll(u => u == null);
        foreach (MonoUpdatable u in Updatables.ToArray())
            if (u != null && u.gameObject.activeInHierarchy) u.UpdateSim(dt);
        PlayerHandler handler = PlayerHandler.Get();
        foreach (Player p in handler.PlayerList().ToArray())
            if (p.IsAlive) p.UpdatePlayer(dt);
    }
}

public class MonoUpdatable : MonoBehaviour
{
    public int HierarchyNumber;

    public virtual void Init() { }
    public virtual void UpdateSim(Fix simDeltaTime) { }
}

/// <summary>
/// Plays the game's sounds by name; the stand-in records what was played.
/// </summary>
public class AudioManager
{
    private static readonly AudioManager instance = new AudioManager();
    public readonly List<string> Played = new List<string>();

    public static AudioManager Get() { return instance; }

    public void Play(string sound) { Played.Add(sound); }
    public void PlayInterruptable(string sound) { Played.Add(sound); }
}
